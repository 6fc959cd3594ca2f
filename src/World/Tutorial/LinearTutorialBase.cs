/*
 * Shared driver for step-by-step tutorials. A subclass puts a TutorialBoxUI in tooltip, and the
 * per-frame Update advances it. Once the box reports finished, Update closes and drops it, then
 * asks GetNextTask for the next one. Helpers place boxes, check build limitations, spawn trains
 * and record finished tutorials as bits in a data file.
 */
using System.IO;
using STMG.Utility;
using STVisual.IO;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
	public abstract class LinearTutorialBase : ILinearTutorial
	{
		protected TutorialBoxUI tooltip;

		public abstract bool Finished();

		protected abstract void GetNextTask();

		public void Close()
		{
			this.tooltip?.Close();
		}

		public void Update()
		{
			if (this.tooltip == null)
				return;

			this.tooltip.Update();

			if (this.tooltip != null && this.tooltip.Finished())
			{
				this.tooltip.Close();
				this.tooltip = null;
				this.GetNextTask();
			}
		}

		protected void StartAtACenter()
		{
			// Only a zero position is replaced, so a box moved earlier keeps its place; on a
			// 1920x1080 back buffer the default is (960, 360).
			if (TutorialBoxUI.last_position == Microsoft.Xna.Framework.Vector2.Zero)
				TutorialBoxUI.last_position = new(Main.graphics.PreferredBackBufferWidth / 2f, (Main.graphics.PreferredBackBufferHeight / 3f));
		}

		protected bool LimitationIsBuilt()
		{
			// Returns true when the list is empty or every entry is a dummy, and only then drops
			// the list and clears build history.
			if (Main.World.build_data.limitation.Count > 0)
			{
				for (int i = 0; i < Main.World.build_data.limitation.Count; i++)
				{
					if (Main.World.build_data.limitation[i].dummy)
						continue;

					return false;
				}
			}

			Main.World.build_data.limitation = null;
			Main.World.build_data.ClearHistory();

			return true;
		}

		protected Train SpawnATrain(CuratedBuild curation, string train, string route = null)
		{
			// Spawn TRAIN
			curation.Build(train);
			if (curation.last_train != null && route != null)
				curation.last_train?.Navigation.SetRoute(curation.GetRoute(route));
			
			return curation.last_train;
		}

		protected static void MarkTutorial(int id)
		{
			var data_path = Sweet_Transit.GameData.Data.GetAppDataPath() + "d3.dat";

			if (File.Exists(data_path))
			{
				var complete = new STMG.Utility.ReadingStream(data_path);
				int c = (int)complete;

				// Ids act as bit flags: stored 0b1101 combined with id 0b0010 gives 0b1111, all
				// four low bits, which sets the tutorial achievement.
				c |= id;

				File.WriteAllBytes(data_path, STVisual.IO.SavingStream.GetBytes(c));

				if ((c & 0b1111) == 0b1111)
					Main.World.Achievements.flags.Tutorial = true;
			}
			else
				File.WriteAllBytes(data_path, STVisual.IO.SavingStream.GetBytes(id));
		}
	}
}
