/*
 * Shows the closing box of the basics tutorial while the step is End. It reports the tutorial time
 * and marks the tutorial done. The box offers continue and back, plus a skip button that starts
 * the village building tutorial. Finished is true once the step leaves End and no box remains.
 */
using STMG.UI.Control;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using static Sweet_Transit.World.Tutorial.BasicsTutorialSystem;

namespace Sweet_Transit.World.Tutorial
{
	internal class BasicsEndTutorial : LinearTutorialBase
	{
		private BasicsTutorialSystem system;

		public BasicsEndTutorial(BasicsTutorialSystem system)
		{
			this.system = system;
			StartAtACenter();
			GetNextTask();
		}

		public override bool Finished() => system.step != Steps.End && tooltip == null;

		protected override void GetNextTask()
		{
			if (system.step == Steps.End) GetEnd();
			tooltip?.Show();
		}

		private void GetEnd()
		{
			Main.connection.SendTime(Helper.Connection.ClientDataCode.TimeTutBasic);
			MarkTutorial(1);
			tooltip = new TutorialBoxUI(() => { system.step++; });
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("basics_end"));
			tooltip.AddNextBackButtons(system.GoBack, "continue");
			tooltip.AddSkipButton(Main.data.Localization.GetTutorial("next"), Finish);
			tooltip.MoveToScreenCenter();
		}

		private void Finish() => MainMenu.StartVillageBuildingTutorial();
	}
}
