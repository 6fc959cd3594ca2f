/*
 * Shows the closing box of the expansion tutorial on its End step. The constructor centres the map
 * and builds the box. Arriving at the step for the first time sends a timing code, marks tutorial
 * 4, closes the train-preset and route panels and clears the selection. The box's next action
 * advances system.step, its back action calls system.GoBack, and its skip button starts the
 * signals tutorial from the main menu.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.Debug;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
	class ExpansionEndTutorial : LinearTutorialBase
	{
		ExpansionTutorialSystem system;

		public ExpansionEndTutorial(ExpansionTutorialSystem system)
		{
			//Values
			this.system = system;

			//Set in the map
			StartAtACenter();

			//Start tasks
			GetNextTask();
		}
		//
		public override bool Finished()
		{
			// Stays unfinished while step is End or a box is still held; it finishes once the next
			// action has pushed step past End and no box remains.
			if (system.step == ExpansionTutorialSystem.Steps.End || tooltip != null)
				return false;

			return true;
		}
		protected override void GetNextTask()
		{
			//End
			if (system.step == ExpansionTutorialSystem.Steps.End)
				GetEnd();

			//Current task
			tooltip?.Show();
		}
		void GetEnd()
		{
			//Time
			Main.connection.SendTime(Helper.Connection.ClientDataCode.TimeTutExpansion);
			MarkTutorial(4);

			//Update the selected panels
			if (system.last_finished_step < system.step)
			{
				//Close Train preset and route UI
				if (UIPresets.TrainDepot.TrainPresetUI.Opened)
					UIPresets.TrainDepot.TrainPresetUI.Close();
				if (UIPresets.TrainAndRoute.RoutesUI.Opened)
					UIPresets.TrainAndRoute.RoutesUI.Close();

				//Deselect
				if (Main.World.selected.User != null)
					Main.World.selected.Deselect();

				//
				system.last_finished_step = system.step;

			}

			//End tooltip
			tooltip = new TutorialBoxUI(() => system.step++, 200);
			tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_end"));
			tooltip.AddNextBackButtons(system.GoBack, "continue");
			// The skip button, labelled with the localized "next" text, leaves this tutorial for
			// the signals tutorial instead of advancing step.
			tooltip.AddSkipButton(Main.data.Localization.GetTutorial("next"), Finish);
			tooltip.MoveToScreenCenter();
		}
		void Finish()
		{
			MainMenu.StartSignalsTutorial(null);
		}
	}
}
