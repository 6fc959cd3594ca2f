/*
 * Runs the build-mode section of the basics tutorial, steps BuildIntro through BuildRoad, with one
 * box per step chosen from the shared system.step. Each box's callback increments the step, and
 * the back buttons call system.GoBack. The residences and road steps set a build limitation from
 * system.Curation and add a task tracked by LimitationIsBuilt. They do this only while
 * system.last_finished_step is below the current step.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using static Sweet_Transit.World.Tutorial.BasicsTutorialSystem;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
	public class BasicsBMTutorial : LinearTutorialBase
	{
		private BasicsTutorialSystem system;

		public BasicsBMTutorial(BasicsTutorialSystem system)
		{
			this.system = system;
			StartAtACenter();
			GetNextTask();
		}

		public override bool Finished()
		{
			// Finished once the step moves past BuildRoad or back before BuildIntro, and no box
			// remains.
			if ((system.step > Steps.BuildRoad || system.step < Steps.BuildIntro) && tooltip == null)
				return true;
			return false;
		}

		protected override void GetNextTask()
		{
			if (system.step == Steps.BuildIntro)
				GetIntro();
			else if (system.step == Steps.BuildMenu)
				GetMenu();
			else if (system.step == Steps.BuildContext)
				GetContext();
			else if (system.step == Steps.BuildResidences)
				GetResidences();
			else if (system.step == Steps.BuildRoad)
				GetRoad();
			tooltip?.Show();
		}

		private void GetIntro()
		{
			Main.World.selected.Deselect();
			Main.World.camera.look_at_position = Main.World.cities.GetFirst().position;
			Main.World.camera.Zoom = 0.5f;
			// Placed 200 scaled units right of the screen centre, at half its height.
			Vector2 _p = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f + 200 * Main.ui_gui.Zoom, Main.graphics.PreferredBackBufferHeight / 2f);
			tooltip = new TutorialBoxUI(() => { system.step++; }, 200, _p);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("build_intro"));
			tooltip.AddNextBackButtons(system.GoBack);
		}

		private void GetMenu()
		{
			Main.World.Limitations.SetHudBM(true);
			Main.World.selected.Deselect();
			// Below map_zoom_threshold the camera is reset to 0.5. The task texts show a zoom
			// message in that same state.
			if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
				Main.World.camera.Zoom = 0.5f;
			// Records that the build menu was seen and saves it at once.
			GlobalTutorial.build_menu = true;
			GlobalTutorial.Save();
			tooltip = new TutorialBoxUI(() => { system.step++; }, 200, GetBMTipPos());
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(GetBMTipText());
			tooltip.AddNextBackButtons(system.GoBack);
		}

		/// <summary>
		/// Anchored 900 and 300 scaled units in from the bottom-right corner of the back buffer.
		/// </summary>
		public static Vector2 GetBMTipPos() => new Vector2(Main.graphics.PreferredBackBufferWidth - 900 * Main.settings.ui_zoom_base, Main.graphics.PreferredBackBufferHeight - 300 * Main.settings.ui_zoom_base);

		/// <summary>
		/// The {keys} placeholder is filled with the bound key's text.
		/// </summary>
		public static string GetBMTipText() => Main.data.Localization.GetTutorial("build_menu").Replace("{keys}", Main.keys.GetKey(27));

		private void GetContext()
		{
			Main.World.Limitations.S_city = true;
			Main.World.selected.Deselect();
			tooltip = new TutorialBoxUI(() => { system.step++; });
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("build_context"));
			// The task completes when the selected object's parent is a city hall.
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("build_context_task"), ContextCompleted));
			tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		}

		private bool ContextCompleted() => Main.World.selected.User_parent is CityHallUser;

		private void GetResidences()
		{
			if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
				Main.World.camera.Zoom = 0.5f;
			// Selects the first city when the context task is not satisfied, so the build list
			// opens in selection mode for it.
			if (!ContextCompleted())
				Main.World.selected.Select(Main.World.cities.GetFirst());
			BuildHud.List_type = BuildHud.ListType.Selection;
			BuildHud.Reopen();
			BuildListUI.FinishAnimation();
			string _t = Main.data.Localization.GetTutorial("build_residences");
			// When the limitation is set, {count} shows its size; otherwise the placeholder is
			// blanked and no task or curation help is added.
			if (system.last_finished_step < system.step)
			{
				Main.World.build_data.limitation = system.Curation.Get("residences", out _);
				_t = _t.Replace("{count}", Main.World.build_data.limitation.Count.ToString());
			}
			else
				_t = _t.Replace("{count}", "");
			tooltip = new TutorialBoxUI(() => { system.step++; });
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(_t);
			if (system.last_finished_step < system.step)
			{
				tooltip.AddCurationHelp(BuildID.ResidentialBuilding, Main.data.ResidentialBuildings["laborer_residential"]);
				tooltip.SetTasks(new TutorialTask(GetResidencesText, LimitationIsBuilt));
			}
			tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		}

		private string GetResidencesText()
		{
			if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
				return Main.data.Localization.GetTutorial("zoom_out_of_map");
			if (!ContextCompleted())
				return Main.data.Localization.GetTutorial("build_context_task");
			string _t = Main.data.Localization.GetTutorial("build_residences_task");
			// With no limitation, the count shows 0.
			return (Main.World.build_data.limitation == null ? _t.Replace("{count}", "0") : _t.Replace("{count}", Main.World.build_data.limitation.Count.ToString()));
		}

		private void GetRoad()
		{
			if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
				Main.World.camera.Zoom = 0.5f;
			if (!ContextCompleted())
				Main.World.selected.Select(Main.World.cities.GetFirst());
			BuildHud.List_type = BuildHud.ListType.Selection;
			BuildHud.Reopen();
			BuildListUI.FinishAnimation();
			tooltip = new TutorialBoxUI(() => { system.step++; });
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("build_road"));
			if (system.last_finished_step < system.step)
			{
				// Without a limitation or task, the step can be passed with the buttons alone.
				Main.World.build_data.limitation = system.Curation.Get("roads", out _);
				tooltip.AddCurationHelp(BuildID.Road, Main.data.Roads["dirt_road"]);
				tooltip.SetTasks(new TutorialTask(GetRoadText, LimitationIsBuilt));
			}
			tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		}

		private string GetRoadText()
		{
			if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
				return Main.data.Localization.GetTutorial("zoom_out_of_map");
			if (!ContextCompleted())
				return Main.data.Localization.GetTutorial("build_context_task");
			return Main.data.Localization.GetTutorial("build_road_task");
		}
	}
}
