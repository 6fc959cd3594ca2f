/*
 * Builds the single HUD notifications cluster: unlocks and problems tabs and a routes button in a
 * row, with the shared list panel below. The constructor stores itself in static `main`, and the
 * static methods forward to that instance. Most of them do nothing until Get has built it. The
 * cluster starts transparent and ignores the mouse. It becomes visible either when built, if world
 * limitations allow HUD notifications, or later through Show. Relocate moves it down 40 while
 * debug info is open.
 */
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using STVisual.Utility;
using System;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	public class HudNotificationsUI
	{
		public const float Main_margin = 16f;

		private static HudNotificationsUI main = null;
		private static IControl control = null;

		internal ControlCollection main_control;
		private HudUnlocksUI unlocks;
		private HudProblemsUI problems;
		internal Button routes;
		internal HudNotificationsList list;

		public static bool Opened
		{
			get
			{
				return control != null && !control.Closing && control.Ui != null;
			}
		}

		/// <summary>
		/// Throws if Get has not run yet, since `main` is still null.
		/// </summary>
		public static IControl Main_control => main.main_control;

		private HudNotificationsUI()
		{
			main = this;
			GetMainControl();
			GetItems();
		}

		public static IControl Get()
		{
			return new HudNotificationsUI().main_control;
		}

		public static void Show()
		{
			main?.SetMainControlAnimation();
		}

		public static void Hide()
		{
			main?.HideUI();
		}

		public static void Relocate()
		{
			if (!Opened)
			{
				return;
			}

			if (DebugDrawInfo.Opened)
			{
				control.SetAnimation(AnimationPresets.Location(new(0f, 40f), 0.2f));
				return;
			}

			control.SetAnimation(AnimationPresets.Location(new(0f, 0f), 0.2f));
		}

		internal void UpdateSize()
		{
			// Width is the larger of three tab widths plus one margin and the list width. Height
			// is the tab height plus the list height. For example, 64-wide tabs give 64 × 3 + 16 =
			// 208.
			float _direction_size = unlocks.Main_control.Size_local.X * 3f + Main_margin;
			main_control.Size_local = new
			(
				MathF.Max(_direction_size, list.Main_control.Size_local.X),
				unlocks.Main_control.Size_local.Y + list.Main_control.Size_local.Y
			);
		}

		public static void SelectUnlocks()
		{
			// Opened can only be true after the constructor has set `main`, so `main` is usable
			// here.
			if (Opened && !main.unlocks.Selected)
			{
				main.unlocks.Select();
			}
		}

		public static void SelectProblems()
		{
			if (Opened && !main.problems.Selected)
			{
				main.problems.Select();
			}
		}

		public static byte GetSelected()
		{
			// Returns 0 when unlocks is selected or the HUD is not shown, and 1 when problems is
			// selected.
			if (main == null || !Opened || main.unlocks.Selected)
			{
				return 0;
			}

			return 1;
		}

		public static void SetSelected(byte id)
		{
			if (main == null)
			{
				return;
			}

			// Any id other than 0 selects problems.
			if (id == 0)
			{
				SelectUnlocks();
				return;
			}

			SelectProblems();
		}

		public static int GetUnlocked()
		{
			if (main == null)
			{
				return 0;
			}

			return main.unlocks.GetUnlocked();
		}

		private void GetMainControl()
		{
			main_control = new ControlCollection(ContentRectangle.Zero);
			main_control.Opacity = 0f;
			main_control.Margin_local = new(Main_margin);
			main_control.Mouse_visible = false;

			if (DebugDrawInfo.Opened)
			{
				main_control.Location_local = new(0f, 40f);
			}

			control = main_control;

			if (Main.World.Limitations.Hud_notifications)
			{
				SetMainControlAnimation();
			}

			main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
			main_control.OnMouseActionPress += delegate
			{
				// Clicking the cluster raises it above the other GUI controls.
				Main.ui_gui.MoveToTop(main_control);
			};
		}

		private void SetMainControlAnimation()
		{
			main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
			main_control.Mouse_visible = true;
		}

		private void HideUI()
		{
			main_control.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
			main_control.Mouse_visible = false;
		}

		private void GetItems()
		{
			unlocks = new HudUnlocksUI(this);
			main_control.Transfer(unlocks.Main_control);

			problems = new HudProblemsUI(this);
			main_control.Transfer(problems.Main_control);
			// Tabs are placed one width plus one margin apart. The list starts just under them,
			// overlapping by 3.5.
			problems.Main_control.Location_local = new(problems.Main_control.Size_local.X + Main_margin, 0f);

			list = new HudNotificationsList();
			main_control.Transfer(list.Main_control);
			list.Main_control.Location_local = new(0f, problems.Main_control.Size_local.Y - 3.5f);

			// A container with `mouse_pass` off, the size of the routes icon, placed at the
			// button's position and added just before it.
			var _back = new ControlContainer(ContentRectangle.Zero);
			_back.Size_local = new(GraphicsCollection.Icon_routes.Width, GraphicsCollection.Icon_routes.Height);
			_back.mouse_pass = false;
			main_control.Transfer(_back);

			routes = ButtonPresets.Float(GraphicsCollection.Icon_routes);
			// Routes sits in the third slot of the tab row, 4 lower. It must be the last child
			// added, which Selected relies on.
			routes.Location_local = new((problems.Main_control.Size_local.X + Main_margin) * 2f, 4f);
			_back.Location_local = routes.Location_local;
			main_control.Transfer(routes);

			routes.OnButtonPress += delegate
			{
				RoutesUI.Open(null);
			};

			routes.OnUpdate += delegate
			{
				// Recomputed each frame: the button is enabled only when the world allows routes
				// and the routes window is not already open.
				routes.Enabled = Main.World.Limitations.Routes && !RoutesUI.Opened;
			};

			routes.OnMouseStillTime += delegate
			{
				TooltipPreset.AttachSimpleRight(routes, Main.data.Localization.GetTrainUI("routes"));
			};

			// Selecting only after every child is added sets the z-order, with routes on top and
			// unlocks below it, that Selected depends on.
			unlocks.Select();
		}
	}
}
