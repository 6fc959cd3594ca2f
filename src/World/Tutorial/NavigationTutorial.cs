/*
 * Teaches camera control in four ordered stages: intro, moving, zooming and rotating, each tracked
 * by a GlobalTutorial flag. GetNextTask builds the box for the first stage whose flag is still
 * false, and the action handed to each box flips that flag. The base Update calls GetNextTask
 * again once a box finishes, and after the last stage navigation is marked complete. Finished then
 * ends the tutorial by running on_end or, without one, turning HUD parts back on.
 */
using System;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Tutorial;
using STMG.Utility;

namespace Sweet_Transit.World.Tutorial
{
	public class NavigationTutorial : LinearTutorialBase, ILinearTutorial
	{
		Action on_end, on_back;

		/// <summary>
		/// Set only by the intro's back button; once true, GetNextTask builds nothing and Finished
		/// ends the tutorial as soon as no box is open.
		/// </summary>
		bool invalid;

		public NavigationTutorial(Action on_end = null, Action on_back = null)
		{
			if (TutorialBoxUI.last_position == Microsoft.Xna.Framework.Vector2.Zero)
				TutorialBoxUI.last_position = new(Main.graphics.PreferredBackBufferWidth / 2f, (Main.graphics.PreferredBackBufferHeight / 3f));

			this.on_end = on_end;
			this.on_back = on_back;
			GetNextTask();

			Main.World.selected.Deselect();
		}

		public override bool Finished()
		{
			// Finished waits until no box is left open; with an on_end action the HUD flags are
			// left untouched and on_end runs instead.
			if (invalid || GlobalTutorial.navigation)
			{
				if (tooltip == null)
				{
					{
						if (on_end == null)
						{
							Main.World.Limitations.SetHudTime(true);
							Main.World.Limitations.SetHudNotifications(true);
							Main.World.Limitations.SetHudInfo(true);
						}
						else
							on_end();

						return true;
					}
				}
			}

			return false;
		}

		protected override void GetNextTask()
		{
			if (invalid)
				return;

			if (!GlobalTutorial.navigation_intro)
				this.GetIntro();
			else if (!GlobalTutorial.navigation_move)
				this.GetMoveTask();
			else if (!GlobalTutorial.navigation_zoom)
				this.GetZoomTask();
			else if (!GlobalTutorial.navigation_rotate)
				this.GetRotateTask();
			else
				GlobalTutorial.navigation = true;

			// Null after the last stage because no new box was built, so nothing is shown.
			this.tooltip?.Show();
		}

		void GetIntro()
		{
			tooltip = new(() => GlobalTutorial.navigation_intro = !GlobalTutorial.navigation_intro);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("navigation"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("navigation_intro"));
			// With on_back the intro gets a back button that leaves the tutorial through invalid
			// instead of going back a stage.
			if (on_back != null)
				tooltip.AddNextBackButtons(() =>
				{
					on_back();
					invalid = true;
					GlobalTutorial.navigation_intro = true; // To close the tutorial, make true
				}, "next");
			else
				tooltip.AddNextButton("next");
		}

		void GetMoveTask()
		{
			tooltip = new(() => GlobalTutorial.navigation_move = !GlobalTutorial.navigation_move);

			// Bound key names are joined in up, left, down, right order, e.g. "W, A, S, D" for
			// those bindings, and fill the {keys} placeholder.
			string keys = Main.keys.GetKey(KM.MOVE_UP);
			keys += ", " + Main.keys.GetKey(KM.MOVE_LEFT);
			keys += ", " + Main.keys.GetKey(KM.MOVE_DOWN);
			keys += ", " + Main.keys.GetKey(KM.MOVE_RIGHT);

			var text = Main.data.Localization.GetTutorial("navigation_move");
			text = text.Replace("{keys}", keys);

			tooltip.AddHeader(Main.data.Localization.GetTutorial("navigation"));
			tooltip.AddDescription(text);
			// Each task pairs a localized label with a check function: one per movement key plus a
			// middle-button drag.
			tooltip.SetTasks(new TutorialTask(GetKey("navigation_move_left", KM.MOVE_LEFT), MovedLeft), new TutorialTask(GetKey("navigation_move_right", KM.MOVE_RIGHT), MovedRight), new TutorialTask(GetKey("navigation_move_up", KM.MOVE_UP), MovedUp), new TutorialTask(GetKey("navigation_move_down", KM.MOVE_DOWN), MovedDown), new TutorialTask(Main.data.Localization.GetTutorial("navigation_move_mouse"), MovedWithMouse));
			// Back marks this stage done and the intro undone, so GetNextTask, checking stages in
			// order, picks the intro next.
			tooltip.AddNextBackButtons(() =>
			{
				GlobalTutorial.navigation_move = true;
                GlobalTutorial.navigation_intro = false;
            }, "next");
		}

		bool MovedLeft()
		{
			// Presses made while a UI element has focus are not counted; the other key checks
			// follow the same rule.
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.MOVE_LEFT, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool MovedRight()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.MOVE_RIGHT, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool MovedUp()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.MOVE_UP, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool MovedDown()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.MOVE_DOWN, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool MovedWithMouse()
		{
			// Passes only while the middle button is held and the cursor is over 200 pixels from
			// mouse_screen_middle; a 150-pixel drag does not pass.
			if (Main.mouse.middle == KeyState.Hold && Microsoft.Xna.Framework.Vector2.Distance(Main.mouse.mouse_screen, Main.mouse.mouse_screen_middle) > 200)
				return true;

			return false;
		}

		void GetZoomTask()
		{
			tooltip = new(() => GlobalTutorial.navigation_zoom = !GlobalTutorial.navigation_zoom);

			string keys = Main.keys.GetKey(KM.ZOOM_IN);
			keys += ", " + Main.keys.GetKey(KM.ZOOM_OUT);

			var text = Main.data.Localization.GetTutorial("navigation_zoom");
			text = text.Replace("{keys}", keys);
			text = text.Replace("{key_reset}", Main.keys.GetKey(KM.RESET_ZOOM));

			tooltip.AddHeader(Main.data.Localization.GetTutorial("navigation"));
			tooltip.AddDescription(text);
			tooltip.SetTasks(new TutorialTask(GetKey("navigation_zoom_in", KM.ZOOM_IN), ZoomIn), new TutorialTask(GetKey("navigation_zoom_out", KM.ZOOM_OUT), ZoomOut), new TutorialTask(Main.data.Localization.GetTutorial("navigation_zoom_mouse"), ZoomWithMouse), new TutorialTask(Main.data.Localization.GetTutorial("navigation_zoom_map"), ZoomMap));
			// As in the move stage, back marks zoom done and move undone so the move stage is
			// shown again.
			tooltip.AddNextBackButtons(() =>
			{
				GlobalTutorial.navigation_zoom = true;
                GlobalTutorial.navigation_move = false;
            }, "next");
		}

		bool ZoomIn()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.ZOOM_IN, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool ZoomOut()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.ZOOM_OUT, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool ZoomWithMouse()
		{
			// Scrolling over UI or while something has focus is ignored; any nonzero wheel value
			// passes.
			if (Main.mouse.on_ui || Main.ui.Focused != null)
				return false;

			return Main.mouse.scroll_wheel != 0;
		}

		bool ZoomMap()
		{
			// Passes once the camera zoom falls below GameWorld.map_zoom_threshold, whatever input
			// got it there.
			return Main.World.camera.Zoom < GameWorld.map_zoom_threshold;
		}

		void GetRotateTask()
		{
			tooltip = new(() => GlobalTutorial.navigation_rotate = !GlobalTutorial.navigation_rotate);

			var text = Main.data.Localization.GetTutorial("navigation_rotate");
			text = text.Replace("{rotate_left}", Main.keys.GetKey(KM.ROTATE_LEFT));
			text = text.Replace("{rotate_right}", Main.keys.GetKey(KM.ROTATE_RIGHT));

			tooltip.AddHeader(Main.data.Localization.GetTutorial("navigation"));
			tooltip.AddDescription(text);
			tooltip.SetTasks(new TutorialTask(GetKey("navigation_rotate_left", KM.ROTATE_LEFT), RotatedLeft), new TutorialTask(GetKey("navigation_rotate_right", KM.ROTATE_RIGHT), RotatedRight));
			tooltip.AddNextBackButtons(() =>
			{
				GlobalTutorial.navigation_rotate = true;
                GlobalTutorial.navigation_zoom = false;
			}, "next");
		}

		bool RotatedLeft()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.ROTATE_LEFT, STMG.Utility.KeyState.FIRST_PRESS);
		}

		bool RotatedRight()
		{
			if (Main.ui.Focused != null)
				return false;

			return Main.keys.GetKey(KM.ROTATE_RIGHT, STMG.Utility.KeyState.FIRST_PRESS);
		}

		/// <summary>
		/// Localizes the tutorial string and puts the name of the key bound to key into its {keys}
		/// placeholder.
		/// </summary>
		string GetKey(string text, int key)
		{
			text = Main.data.Localization.GetTutorial(text);
			return text.Replace("{keys}", Main.keys.GetKey(key));
		}
	}
}
