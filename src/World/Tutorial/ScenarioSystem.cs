using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Challenge;
using Sweet_Transit.World.Tutorial;
using STMG.Utility;

namespace Sweet_Transit.World.Tutorial
{
    /// <summary>This tutorial appears every time a scenario is play for the first time. This is a time line that shows the overall instructions of a challenge. The current use of this class is for scenarios only, so the 'Scenario' name was given. If in case we want a tutorial for the challegens instead of scenarios, just rename this class.</summary>
    public class ScenarioSystem : ITutorialSystem
    {
        /// <summary>
        /// The tutorial running now; null when none remains or while disabled.
        /// </summary>
        ILinearTutorial current;

        public bool Enabled { get; protected set; } = false;

        /// <summary>Entity for the current complete scenario played.</summary>
        public ScenarioEntity Entity { get; private set; }

        public ScenarioSystem(ScenarioEntity entity) 
        {
            Entity = entity;
        }

        /// <summary>Disable the tutorial prompt without savings its data.</summary>
        public void Disable()
        {
            if (Enabled == false)
                return;

            Enabled = false;
            current?.Close();
            current = null;
        }

        /// <summary>Enable the tutorial prompt.</summary>
        public void Enable()
        {
            if (Enabled == false)
                this.Prepare();
        }

        public void Update()
        {
            // Runs on every update, even while disabled, so building is never left blocked.
            Main.World.build_data.UnblockBuild();

            if (Enabled == false)
                return;

            current?.Update();

            // Waits for the current tutorial; once it finishes it is closed and the next step is
            // chosen.
            if (current != null && current.Finished() == false)
                return;

            current?.Close();
            
            this.SelectStep();
        }

        public void Prepare()
        {
            // Prepares the scenario world: empty threshold, limitations off except the chosen HUD
            // parts and train, rail and station tools, and resource cheats on.
            Enabled = true;

            Main.World.threshold.Change(Main.data.Thresholds["empty_threshold"]);
            Main.World.Limitations.Set(false);
            Main.World.Limitations.SetHudBM(true);
            Main.World.Limitations.SetHudTime(true);
            Main.World.Limitations.S_trains = true;
            Main.World.Limitations.D_trains = true;
            Main.World.Limitations.D_rails = true;
            Main.World.Limitations.S_stations = true;
            Main.World.Limitations.D_stations = true;
            Main.World.resource_cheats = true;

            Main.ui_gui.Transfer(ChallengeUI.Get(Entity));

            // Unlock BPs
            for (int i = 0; i < Main.World.threshold.Blueprints.Length; i++)
                Main.World.threshold.Blueprints[i].Unlock();
            // A scenario with no Unlock list unlocks nothing extra; unknown unlock names are
            // skipped.
            for (int i = 0; i < (Entity.Unlock == null ? 0 : Entity.Unlock.Length); i++)
                Main.World.threshold.GetUnlock(Entity.Unlock[i])?.Unlock();

            // Always deploy items
            for (int i = 0; i < Main.World.train_spawners.Count; i++)
            {
                // Spawners without items are skipped.
                if (Main.World.train_spawners[i].items == null)
                    continue;

                for (int j = 0; j < Main.World.train_spawners[i].items.Count; j++)
                    Main.World.train_spawners[i].items[j].deploy = true;
            }

            this.SelectStep();
        }

        void SelectStep()
        {
            current = null;

            if (GlobalTutorial.navigation == false)
            {
                // Navigation runs first, with an empty end callback so the HUD is left as the
                // scenario set it.
                current = new NavigationTutorial(() => { });
                return;
            }

            if (GlobalTutorial.scenario == false)
            {
                // When both flags are set, current stays null and SelectStep runs again on each
                // update.
                current = new ScenarioTutorial(this);
            }
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The type tag is written before the name; reading must consume the tag before SetData
            // takes the name.
            stream += 7;

            stream += Entity.name;
        }

        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // An unknown saved name keeps the present entity.
            Entity = Main.data.Scenarios[(string)stream] ?? Entity;
        }
    }
}
