/*
 * Shows the opening basics box while the step is Introduction. Its callback advances the shared
 * step. Finished reports true once the step has moved past Introduction and the box is gone.
 */
using static Sweet_Transit.World.Tutorial.BasicsTutorialSystem;

namespace Sweet_Transit.World.Tutorial
{
	public class BasicsIntroductionTutorial : LinearTutorialBase
	{
		private BasicsTutorialSystem system;

		public BasicsIntroductionTutorial(BasicsTutorialSystem system)
		{
			this.system = system;
			StartAtACenter();
			GetNextTask();
		}

		public override bool Finished()
		{
			if (system.step > Steps.Introduction && tooltip == null)
				return true;
			return false;
		}

		protected override void GetNextTask()
		{
			if (system.step == Steps.Introduction)
				GetIntro();
			tooltip?.Show();
		}

		private void GetIntro()
		{
			tooltip = new UIPresets.Tutorial.TutorialBoxUI(() => { system.step++; });
			tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
			tooltip.AddDescription(Main.data.Localization.GetTutorial("basics_intro"));
			tooltip.AddNextButton("next", true);
			tooltip.MoveToScreenCenter();
		}
	}
}
