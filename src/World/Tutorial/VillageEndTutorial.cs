/*
 * Runs the closing stretch of the village tutorial as one linear sequence driven by the shared
 * VillageTutorialSystem: attractiveness, decorations, market, population, then the end screen.
 * GetNextTask reads system.step and builds a TutorialBoxUI for that step. Each box's completion
 * callback increments system.step, which selects the next builder. Setup that unlocks content or
 * attaches a task is guarded by last_finished_step < step, so it runs only on a step's first
 * visit; a return through Back shows the text again without the task. The attractiveness step
 * stores a world snapshot in system.save, and the restart buttons reload it through RestartEnd to
 * replay the tutorial from the decorations step.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
    class VillageEndTutorial : LinearTutorialBase
    {
        /// <summary>
        /// Inhabitant target for the population step. PopulationCompleted compares against it, and
        /// it replaces {count} in both the description and the task text.
        /// </summary>
        public const int Pop = 400;
        private VillageTutorialSystem system;

        public VillageEndTutorial(VillageTutorialSystem system)
        {
            this.system = system;
            // The first box is built at construction, so whatever system.step holds when this
            // tutorial is created decides which step it opens on.
            StartAtACenter(); GetNextTask();
        }

        public override bool Finished()
        {
            // Reports finished only when the shared step has left the Attractiveness..End range
            // and no box is open. After End's box advances the step past End and the box is gone,
            // this turns true. Any step inside the range keeps it false, even with no box.
            if (system.step < VillageTutorialSystem.Steps.Attractiveness || system.step > VillageTutorialSystem.Steps.End)
                if (tooltip == null) return true;
            return false;
        }

        protected override void GetNextTask()
        {
            if (system.step == VillageTutorialSystem.Steps.Attractiveness)
                GetAttractiveness();
            else if (system.step == VillageTutorialSystem.Steps.Decorations)
                GetDecorations();
            else if (system.step == VillageTutorialSystem.Steps.Market)
                GetMarket();
            else if (system.step == VillageTutorialSystem.Steps.Population)
                GetPopulation();
            else if (system.step == VillageTutorialSystem.Steps.End)
                GetEnd();

            // No branch runs for a step outside this range, so the null-conditional skips the call
            // when no box exists.
            tooltip?.Show();
        }

        private void GetAttractiveness()
        {
            Main.World.build_data.BlockBuild();
            var city = Main.World.cities.GetFirst();
            if (Main.World.selected.User_parent != city) Main.World.selected.SelectAndTrack(city);

            // First visit only. Attractiveness is forced to -100 so the decorations task, which
            // needs a value above 0, starts from a known deficit. Moving last_finished_step up
            // makes later visits skip this block. The snapshot is taken after the change, so a
            // restart reloads the city at -100.
            if (system.last_finished_step < system.step)
            {
                city.attractiveness = -100;
                system.last_finished_step = system.step;
                // Only the first snapshot is kept. RestartEnd decodes and loads it.
                if (system.save == null) system.save = WorldMaker.GetSave(Main.World);
            }

            Main.ui.GetTagged((short)UITag.UIBar)?.ClearAnimation();
            UIFocus.TryShow(UITag.Attractiveness);

            // The completion callback advances the shared step, and that step decides what the
            // next GetNextTask dispatch builds.
            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_attractiveness"));
            tooltip.AddNextBackButtons(system.GoBack);
        }

        private void GetDecorations()
        {
            Main.World.build_data.UnblockBuild();
            var city = Main.World.cities.GetFirst();
            if (Main.World.selected.User_parent != city) Main.World.selected.SelectAndTrack(city);

            if (system.last_finished_step < system.step)
            {
                // Unlocks the same threshold id both in the world-level table and in the first
                // city's own table.
                int t_id = Main.data.CityDecorations["decor_fir"].Threshold_id;
                Main.World.threshold.City_decorations[t_id].Unlock();
                city.Threshold.City_decorations[t_id].Unlock();
            }

            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen(); BuildListUI.FinishAnimation();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_decorations"));
            // The placement help and the task are attached only on the first visit. On a revisit
            // the box carries the description alone.
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.CityDecoration, Main.data.CityDecorations["decor_fir"]);
                tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("village_decorations_task"), DecorationsCompleted));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            // The restart does not run inside the button handler. It is queued on
            // Main.OnUpdateStart, so RestartEnd's world reload happens from the update hook.
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => Main.OnUpdateStart += RestartEnd);
        }

        private bool DecorationsCompleted()
        {
            // True once the first city's attractiveness climbs from the -100 set in
            // GetAttractiveness to above 0.
            return Main.World.cities[0].attractiveness > 0;
        }

        private void GetMarket()
        {
            Main.World.build_data.UnblockBuild();
            var city = Main.World.cities.GetFirst();
            if (Main.World.selected.User_parent != city) Main.World.selected.SelectAndTrack(city);

            // Unlocks the market building and the market service, then InvalidateRoads marks the
            // road of each of the city's commercial buildings for a new check.
            if (system.last_finished_step < system.step)
            {
                int t_id = Main.data.ServiceBuildings["market"].Threshold_id;
                Main.World.threshold.Service_buildings[t_id].Unlock();
                city.Threshold.Service_buildings[t_id].Unlock();

                t_id = Main.data.Services["service_market"].Threshold_id;
                city.Threshold.Services[t_id].Unlock();

                Main.World.cities.GetFirst().Threshold.InvalidateRoads();
            }

            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen(); BuildListUI.FinishAnimation();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_market"));
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.ServiceBuilding, Main.data.ServiceBuildings["market"]);
                tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("village_market_task"), MarketCompleted));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => Main.OnUpdateStart += RestartEnd);
        }

        private bool MarketCompleted()
        {
            var city = Main.World.cities.GetFirst();
            var ent = Main.data.Services["service_market"];

            // Walks every slot up to the collection's Capacity. Slots holding neither a
            // residential nor a commercial building, empty ones included, fail both type patterns
            // and are skipped. The first residence or commercial building without the market
            // service fails the task. If there are no such buildings, the loop falls through to
            // true.
            for (int i = 0; i < city.buildings.Capacity; i++)
                if (city.buildings[i] is ResidentialBuildingUser res)
                {
                    if (!res.IsServiceProvided(ent)) return false;
                }
                else if (city.buildings[i] is CommercialBuildingUser com)
                {
                    if (!com.IsServiceProvided(ent)) return false;
                }
            return true;
        }

        private void GetPopulation()
        {
            Main.World.build_data.UnblockBuild();
            Main.World.Limitations.D_city = true;
            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            // With Pop = 400, the localized {count} placeholder becomes "400".
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_population").Replace("{count}", Pop.ToString()));
            if (system.last_finished_step < system.step)
            {
                string task = Main.data.Localization.GetTutorial("village_population_task").Replace("{count}", Pop.ToString());
                tooltip.SetTasks(new TutorialTask(task, PopulationCompleted));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => Main.OnUpdateStart += RestartEnd);
        }

        private bool PopulationCompleted()
        {
            // The count is checked before GetFirst, so a world without a city reports false. Every
            // call that finds the target met also clears the build history.
            if (Main.World.cities.count > 0 && Main.World.cities.GetFirst().Inhabitants >= Pop)
            {
                Main.World.build_data.history.Clear();
                return true;
            }
            return false;
        }

        private void GetEnd()
        {
            // Reaching the end step sends the village tutorial time code and calls
            // MarkTutorial(2). Both run again whenever this step's box is rebuilt, for example
            // after Back.
            Main.connection.SendTime(Helper.Connection.ClientDataCode.TimeTutVillage);
            MarkTutorial(2);
            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_end"));
            tooltip.AddNextBackButtons(system.GoBack, "continue");
            // The skip button goes to the expansion tutorial through Finish. The main button
            // advances the step past End, after which Finished can report true.
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("next"), Finish);
            tooltip.MoveToScreenCenter();
        }

        private void Finish()
        {
            MainMenu.StartExpansionTutorial();
        }

        private void RestartEnd()
        {
            // The step is reset to Decorations with last_finished_step one behind it, so
            // GetDecorations treats the step as unseen and unlocks the fir and attaches its task
            // again. The snapshot saved at the attractiveness step is then decoded and loaded.
            // SetTutorial attaches this system to the newly loaded world.
            system.step = VillageTutorialSystem.Steps.Decorations;
            system.last_finished_step = VillageTutorialSystem.Steps.Attractiveness;
            WorldMaker.Load(new STMG.Utility.ReadingStream(WorldMaker.Decode(system.save)));
            Main.World.SetTutorial(system);
        }
    }
}
