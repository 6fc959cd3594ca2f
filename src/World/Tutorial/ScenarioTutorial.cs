/*
 * Walks a player through their first scenario in four steps: intro, selecting a train spawner,
 * connecting it, and testing. Each box's action advances step, and the base Update calls
 * GetNextTask once the box finishes. Past Test no box is built, so Finished reports true. The
 * scenario flag is saved while the Test step is shown, and again after it.
 */
using System.Security;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;
using STVisual.IO;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Tutorial
{
	public class ScenarioTutorial : LinearTutorialBase
	{
		enum Step { Intro, Select, Connect, Test }

		ScenarioSystem system;
		Step step = Step.Intro;

		public ScenarioTutorial(ScenarioSystem system)
		{
			this.system = system;
            this.GetNextTask();
		}

		/// <summary>
		/// Past Test, every step is done.
		/// </summary>
		public override bool Finished() => tooltip == null && step > Step.Test;

		protected override void GetNextTask()
		{
			if (step == Step.Intro)
				GetIntro();
			else if (step == Step.Select)
				GetSelect();
			else if (step == Step.Connect)
                GetConnect();
			else if (step == Step.Test)
				GetTest();
			else
			{
                GlobalTutorial.scenario = true;
                GlobalTutorial.Save();
			}

			tooltip?.Show();
		}

		void GetIntro()
		{
			tooltip = new(() => { step++; });
			tooltip.AddHeader(Main.data.Localization.GetMainMenu("scenarios"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("scenario_intro"));
			tooltip.AddNextButton("next");
			tooltip.MoveToScreenCenter();
		}

		void GetSelect()
		{
			tooltip = new(() => { step++; });
			tooltip.AddHeader(Main.data.Localization.GetMainMenu("scenarios"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("scenario_select"));
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("scenario_select_task"), GetSelectTask));
			tooltip.AddNextBackButtonsIfInvalid(() => { step -= 2; });

			// Arrows point at every train spawner so the player can find one to select.
			for (int i = 0; i < Main.World.train_spawners.Count; i++)
				tooltip.AttachArrow(Main.World.train_spawners[i].position);
		}
		
		bool GetSelectTask()
		{
			return Main.World.selected.User is TrainSpawnerUser;
		}

		void GetConnect()
		{
			tooltip = new(() => { step++; });
			tooltip.AddHeader(Main.data.Localization.GetMainMenu("scenarios"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("scenario_connect"));
			tooltip.SetTasks(new TutorialTask(GetConnectText, GetConnectTask));
			tooltip.AddNextBackButtonsIfInvalid(() => { step -= 2; });
		}

		string GetConnectText()
		{
			// The task text asks for a spawner selection again whenever none is selected, and only
			// then asks for the connection.
			if (!GetSelectTask())
				return Main.data.Localization.GetTutorial("scenario_select_task");
			else
				return Main.data.Localization.GetTutorial("scenario_connect_task");
		}

		bool GetConnectTask()
		{
			var selected = Main.World.selected.User as TrainSpawnerUser;
			
			if (selected == null)
				return false;
			
			// Passes only while a selected spawner reports Valid() above zero; with nothing or
			// something else selected it fails.
			return selected.Valid() > 0;
		}

		void GetTest()
		{
			UIFocus.TryShow(UITag.scenarios);
            
			tooltip = new(() => { step++; });
			tooltip.AddHeader(Main.data.Localization.GetMainMenu("scenarios"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("scenario_test"));
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("scenario_test_task"), GetTestTask));
			tooltip.AddNextBackButtons(() => { step -= 2; }, "got_it");

			// The flag is saved as soon as the last step is shown, so the tutorial counts as done
			// even if this box is never completed.
			GlobalTutorial.scenario = true;
			GlobalTutorial.Save();
		}

		bool GetTestTask()
		{
			// True only when no spawner is enabled, and at once when there are no spawners.
			for (int i = 0; i < Main.World.train_spawners.Count; i++)
			{
                if (Main.World.train_spawners[i].enabled)
                    return false;
            }

			return true;
		}
	}
}
