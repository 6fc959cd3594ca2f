/*
 * Drives the basics tutorial as a sequence of Steps. Prepare applies world limitations and the
 * basics threshold for the current step, then SelectStep builds the sub-tutorial that covers it.
 * Update closes that sub-tutorial once it reports finished and calls Prepare again for whatever
 * step it left behind. Sub-tutorials move the shared step field forward by one or back by two, and
 * last_finished_step records how far the player has already been. Progress and the two tutorial
 * trains are saved and restored through GetData and SetData.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.Tutorial
{
	public class BasicsTutorialSystem : TutorialSystem
	{
		/// <summary>
		/// Order matters: SelectStep and SetLimitations compare steps with &lt; and &lt;=, so
		/// BuildIntro through BuildRoad map to one sub-tutorial, TrainsIntro through TrainsFollow
		/// to another and RouteUI through RouteAssign to a third.
		/// </summary>
		internal enum Steps
		{
			Introduction,
			Navigation,
			HUD,
			BuildIntro,
			BuildMenu,
			BuildContext,
			BuildResidences,
			BuildRoad,
			TrainsIntro,
			TrainsInfo,
			TrainsNavigation,
			TrainsFollow,
			RouteUI,
			RouteNew,
			RouteName,
			RouteDestinations,
			RouteActions,
			RouteConditions,
			RouteAssign,
			End
		}
		//public
		public Train train_a;
		/// <summary>
		/// Saved by Global_id like train_a; a null or destroyed train is written as -1 and stays
		/// null when loaded.
		/// </summary>
		public Train train_b;
		//internal
		internal Steps step;
		/// <summary>
		/// Highest step already completed; it is raised to step - 1 whenever step has moved ahead
		/// of it, e.g. step TrainsInfo with last_finished_step HUD becomes TrainsIntro.
		/// </summary>
		internal Steps last_finished_step;
		//constructor
		public BasicsTutorialSystem()
		{
			Curation = CuratedBuild.GetBasics();
		}
		//
		public override void Update()
		{
			if (!Enabled)
				return;

			//Skipped steps
			if (last_finished_step < step - 1)
				last_finished_step = step - 1;


			//Current task update
			current.Update();

			//Start if task has ended
			if (current == null || !current.Finished())
				return;
			// Closing first lets the finished sub-tutorial tear down before Prepare builds the
			// next one from the step it changed.
			current.Close();
			Prepare();
		}
		//
		public override void Prepare()
		{
			Main.World.tutorial = true;
			Enabled = true;

			//Limitations
			SetLimitations();
			GetUnlockables();

			//Start
			SelectStep();
		}
		#region Save_Loading
		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// Tutorial type code 3: GameWorldData reads it to create this system, then calls
			// SetData, which starts at step.
			stream += 3;
			// Write order must match SetData: step, last_finished_step, then the two train ids.
			stream += (int)step;
			stream += (int)last_finished_step;

			//Tutorial trains
			stream += train_a == null || train_a.destroyed ? -1 : train_a.Global_id;
			stream += train_b == null || train_b.destroyed ? -1 : train_b.Global_id;
		}
		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			step = (Steps)(int)stream;
			last_finished_step = (Steps)(int)stream;

			// Saves older than 0.1.74 end after the two steps, so both trains stay null.
			if (header.version < new STVisual.Utility.Version(0, 1, 74))
				return;

			//Tutorial trains
			int steam_id = stream;
			// -1 means no train; any non-negative id indexes Main.World.trains directly.
			if (steam_id >= 0)
				train_a = Main.World.trains[steam_id];
			steam_id = stream;
			if (steam_id >= 0)
				train_b = Main.World.trains[steam_id];
		}
		#endregion
		//
		public void SetLimitations()
		{
			//Limitations
			Main.World.Limitations.SetSelection(false);
			Main.World.Limitations.SetDestruction(false);
			// Each gate opens only once the player is past the step that teaches it; at step HUD
			// the time panel stays hidden, and from BuildIntro on it is shown.
			Main.World.Limitations.SetHudTime(step > Steps.HUD);
			Main.World.Limitations.SetHudInfo(step > Steps.HUD);
			Main.World.Limitations.SetHudNotifications(step > Steps.HUD);
			Main.World.Limitations.SetHudBM(step > Steps.BuildMenu);
			// The routes UI unlocks from RouteNew onward.
			Main.World.Limitations.SetRoutes(step > Steps.RouteUI);

			//Limitations Extra
			Main.World.Limitations.SetTrainPresets(false);
			Main.World.Limitations.Problem_city = step > Steps.HUD;
			Main.World.Limitations.Problem_factory = step > Steps.HUD;

			//Unlockables
			Main.World.Limitations.D_warehouse = false;
			Main.World.Limitations.D_city = false;
			Main.World.Limitations.D_factories = false;
			Main.World.Limitations.D_stations = false;
			Main.World.Limitations.D_rails = false;
			Main.World.Limitations.S_trains = step > Steps.TrainsIntro;
			Main.World.Limitations.S_warehouse = step > Steps.HUD;
			// City building unlocks from BuildResidences, the step after BuildContext.
			Main.World.Limitations.S_city = step > Steps.BuildContext;
			Main.World.Limitations.S_factories = step > Steps.HUD;
			Main.World.Limitations.S_stations = false;

			//Details
			Main.World.routes[0].can_edit = false;
		}
		internal void GoBack()
		{
			// Moves back two steps, e.g. TrainsInfo becomes BuildRoad.
			step -= 2;
		}
		void GetUnlockables()
		{
			// Replaces the world's threshold with the basics entry from game data;
			// BuildHud.OnUnlock then applies the build-menu unlocks.
			Main.World.threshold.Change(Main.data.Thresholds["basics_threshold"]);

			//Apply BM Unlocks
			BuildHud.OnUnlock();
		}
		void SelectStep()
		{
			//Skipped steps
			if (last_finished_step < step - 1)
				last_finished_step = step - 1;


			//Introduction
			if (step == Steps.Introduction)
				current = new BasicsIntroductionTutorial(this);

			//Navigation
			else if (step == Steps.Navigation)
			{
				// Clears the shared navigation progress flags before NavigationTutorial is
				// created, so its progress starts from the beginning.
				GlobalTutorial.navigation = false;
				GlobalTutorial.navigation_intro = false;
				GlobalTutorial.navigation_move = false;
				GlobalTutorial.navigation_zoom = false;
				GlobalTutorial.navigation_rotate = false;

				//Begin
				current = new NavigationTutorial(() => step++, GoBack);
			}
			//HUD
			else if (step == Steps.HUD)
			{
				// Same reset for the HUD progress flags before HudTutorial is created.
				GlobalTutorial.hud = false;
				GlobalTutorial.hud_intro = false;
				GlobalTutorial.hud_time = false;
				GlobalTutorial.hud_time_toggle = false;
				GlobalTutorial.hud_info = false;
				GlobalTutorial.hud_unlockables = false;
				GlobalTutorial.hud_problems = false;

				//Begin
				current = new HudTutorial(() => step++, GoBack)
				{
					finish_with_task = true
				};
			}

			//Build Mode
			else if (step <= Steps.BuildRoad)
				current = new BasicsBMTutorial(this);

			//Trains
			else if (step <= Steps.TrainsFollow)
				current = new BasicsTrainsTutorial(this);

			//Routes
			else if (step <= Steps.RouteAssign)
				current = new BasicsRoutesTutorial(this);

			//End
			else if (step == Steps.End)
				current = new BasicsEndTutorial(this);

			//End tutorial
			else
			{
				// Reached only when step has passed End; the tutorial switches itself off and
				// hands over to an AdvisorTutorialSystem.
				Disable();
				Main.World.SetTutorial(new AdvisorTutorialSystem());
			}
		}
	}
}
