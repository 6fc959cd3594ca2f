/*
 * Runs the advisor. It holds the current tutorial step and the shared AdvisorData, and replaces
 * the step once it reports finished. SelectStep first shows the navigation and HUD intros while no
 * city exists. Otherwise it asks each advisor class in turn and keeps the first non-null tip.
 */
using STMG.Utility;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.TrainAndRoute;

namespace Sweet_Transit.World.Tutorial
{
	public class AdvisorTutorialSystem : ITutorialSystem
	{
		public bool Enabled { get; protected set; }
		private ILinearTutorial current = null;
		internal AdvisorData data;

		public AdvisorTutorialSystem()
		{
			data = new AdvisorData();
		}

		public void Disable()
		{
			if (!Enabled) return;
			Enabled = false;
			current?.Close();
			current = null;
		}

		public void PrepareTimings() => data.PrepareTimings();

		public void Enable()
		{
			if (Enabled || !Main.settings.advisor)
				return;
			Prepare();
		}

		public void Update()
		{
			data.UpdateTimings();
			// Timings update even when the advisor is disabled or in edit mode; everything after
			// this line pauses.
			if (!Enabled || !Main.settings.advisor || Main.World.edit_mode) return;
			data.Update();
			current?.Update();
			// The current step is kept until it finishes. If no step was found, current stays
			// null, so Prepare runs again on the next update.
			if (current != null && !current.Finished()) return;
			current?.Close();
			Prepare();
		}

		public void Prepare()
		{
			if (!Main.settings.advisor)
			{
				Enabled = false;
				return;
			}
			Enabled = true;
			SelectStep();
		}

		private void SelectStep()
		{
			//First-time
			if (!GlobalTutorial.navigation && Main.World.cities.count == 0)
			{
				current = new NavigationTutorial(null, null);
				return;
			}
			if (!GlobalTutorial.hud && Main.World.cities.count == 0)
			{
				current = new HudTutorial(null, null);
				return;
			}

			//Regular advisor
			current = AdvisorBasics.Get(this) ?? AdvisorCity.Get(this) ?? AdvisorFactories.Get(this) ?? AdvisorTrains.Get(this) ?? AdvisorLogistics.Get(this) ?? AdvisorAdvanced.Get(this) ?? AdvisorTrainComposition.Get(this);
		}

		public void GetData(SavingHeader header, SavingStream stream)
		{
			stream += 6;
			data.GetData(stream);
		}

		public void SetData(SavingHeader header, ReadingStream stream)
		{
			data.SetData(header, stream);
		}
	}
}
