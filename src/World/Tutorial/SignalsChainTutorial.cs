/*
 * Runs the chain-signal stages of the signals tutorial, ChainIntro through Station, all driven by
 * the step value on the shared SignalsTutorialSystem. GetNextTask reads system.step and calls one
 * builder. When SetBuildStep allows it, that builder loads rails, signals and trains for the
 * stage, routes the trains by list index and recolors them, and in every case it creates a tooltip
 * whose callback advances step. The ChainTest and Station stages also attach a polled task that
 * measures progress by distance traveled and rebuilds the trains when they stall. Finished reports
 * true only once step has left this range and no tooltip remains.
 */
using STMG.UI;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.World.Tutorial
{
    internal class SignalsChainTutorial : LinearTutorialBase
    {
        /// <summary>
        /// Holds the step counter, the build and finish markers and the restart flag that this
        /// class reads and advances; it is set once in the constructor and never replaced.
        /// </summary>
        private SignalsTutorialSystem system;

        public SignalsChainTutorial(SignalsTutorialSystem system)
        {
            this.system = system;
            // The constructor builds the stage for whatever system.step already is; if step lies
            // outside ChainIntro..Station no builder runs and tooltip is left as it was.
            StartAtACenter();
            GetNextTask();
        }

        public override bool Finished()
        {
            // A step below ChainIntro or above Station belongs to another stage class, but even
            // then this stays unfinished while a tooltip is still set. Example: Station's callback
            // leaves step one past Station, so once tooltip is null this returns true.
            if (system.step > SignalsTutorialSystem.Steps.Station
            || system.step < SignalsTutorialSystem.Steps.ChainIntro)
            {
                if (tooltip == null)
                {
                    return true;
                }
            }
            return false;
        }

        protected override void GetNextTask()
        {
            // One builder runs per call, chosen by system.step; an unmatched step leaves tooltip
            // untouched, and the null-conditional below then shows nothing if it is null.
            if (system.step == SignalsTutorialSystem.Steps.ChainIntro)
            {
                GetIntro();
            }
            else if (system.step == SignalsTutorialSystem.Steps.Chaining)
            {
                GetChaining();
            }
            else if (system.step == SignalsTutorialSystem.Steps.Intersection)
            {
                GetIntersection();
            }
            else if (system.step == SignalsTutorialSystem.Steps.ChainTest)
            {
                GetChainTest();
            }
            else if (system.step == SignalsTutorialSystem.Steps.Station)
            {
                GetStation();
            }
            tooltip?.Show();
        }

        private void GetIntro()
        {
            // SetBuildStep decides whether the stage's world is built; when it returns false only
            // the tooltip is recreated, and the rails, signals and trains already on the map stay
            // as they are.
            if (system.SetBuildStep(SignalsTutorialSystem.Steps.ChainIntro))
            {
                system.LoadRails("chain_rails", 0.75f);
                system.Curation.Build("chain_signals");
                system.Curation.Build("chain_train_a1");
                system.Curation.Build("chain_train_a2");
                system.Curation.Build("chain_train_a3");
                system.Curation.Build("chain_train_b1");
                system.Curation.Build("chain_train_b2");
                system.Curation.Build("chain_train_b3");

                // Routes are assigned by index into the world's train list: route a goes to
                // indexes 0 to 2 and route b to 3 to 5, so at least six trains must be in the list
                // here.
                TrainRoute route = system.Curation.GetRoute("chain_route_a");
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                Main.World.trains[2].Navigation.SetRoute(route);

                route = system.Curation.GetRoute("chain_route_b");
                Main.World.trains[3].Navigation.SetRoute(route);
                Main.World.trains[4].Navigation.SetRoute(route);
                Main.World.trains[5].Navigation.SetRoute(route);
                // Only train 3 is asked for its next path at once, with false as argument; the
                // other five only get their route set.
                Main.World.trains[3].Navigation.GetNextPath(false);
                BuildHud.Reopen();

                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                // Adding one to step is what moves GetNextTask to the next stage; Station's
                // increment takes step past this class's range, which Finished checks for.
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_chain"));
            tooltip.AddImage(Loading.GetValidFile("Base\\Graphics\\UI\\Tutorial\\signals_railchain.png"));
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtons(system.GoBack);
        }

        private void GetChaining()
        {
            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Chaining))
            {
                system.LoadRails("chaining_rails");
                system.Curation.Build("chaining_signals");
                system.Curation.Build("chaining_train_a1");
                system.Curation.Build("chaining_train_a2");
                system.Curation.Build("chaining_train_b1");
                system.Curation.Build("chaining_train_b2");

                // Only indexes 1 and 3 receive routes here; trains 0 and 2 are built without a
                // route set by this method.
                TrainRoute route = system.Curation.GetRoute("chaining_route_a");
                Main.World.trains[1].Navigation.SetRoute(route);
                route = system.Curation.GetRoute("chaining_route_b");
                Main.World.trains[3].Navigation.SetRoute(route);
                BuildHud.Reopen();

                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_chaining"));
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtons(system.GoBack);
        }

        private void GetIntersection()
        {
            // UnblockBuild runs on every visit, before and regardless of SetBuildStep; the Intro
            // and Chaining builders never call it.
            Main.World.build_data.UnblockBuild();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Intersection))
            {
                system.LoadRails("intersection_rails", 1);
                system.Curation.Build("intersection_signals");
                system.Curation.Build("intersection_train_a1");
                system.Curation.Build("intersection_train_a2");
                system.Curation.Build("intersection_train_b1");
                system.Curation.Build("intersection_train_b2");

                TrainRoute route = system.Curation.GetRoute("intersection_route_a");
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                route = system.Curation.GetRoute("intersection_route_b");
                Main.World.trains[2].Navigation.SetRoute(route);
                Main.World.trains[3].Navigation.SetRoute(route);
                BuildHud.Reopen();

                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_intersection"));
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtons(system.GoBack);
        }

        private void GetChainTest()
        {
            Main.World.build_data.UnblockBuild();
            // The chain signal is unlocked and the plain rail signal locked, then OnUnlock lets
            // the build HUD reflect the change, so for this test the chain signal is available and
            // the plain one is not.
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_chain_signal"].Threshold_id].Unlock();
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Lock();
            BuildHud.OnUnlock();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.ChainTest))
            {
                system.LoadRails("chain_test_rails", 1);
                system.Curation.Build("chain_test_signals");
                system.Curation.Build("chain_test_train_a");
                system.Curation.Build("chain_test_train_b");
                system.Curation.Build("chain_test_train_c");

                TrainRoute route = system.Curation.GetRoute("chain_test_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                Main.World.trains[2].Navigation.SetRoute(route);
                BuildHud.Reopen();

                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_chain_test"));
            tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("signals_chainres_01.png"), Loading.GetTutorialImage("signals_chainres_02.png"));

            // A task is attached only while last_finished_step is below last_built_step; otherwise
            // the tooltip is built without one.
            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(ChainTestText, ChainTestCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            // The IfInvalid variant is used for task steps: while the task is unfinished only a
            // back button shows, and next and back replace it when the task completes.
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Polled as the task's completion check. Each call reapplies AllowOnlySignalReplace, then
        /// passes only when all three trains have traveled more than 30; otherwise
        /// TryRestartChainTest may rebuild them. Example: distances 31, 31 and 30 fail, since 30 is
        /// not above 30.
        /// </summary>
        private bool ChainTestCompleted()
        {
            system.AllowOnlySignalReplace();
            if (Main.World.trains[0].Navigation.Distance_traveled > 30
            && Main.World.trains[1].Navigation.Distance_traveled > 30
            && Main.World.trains[2].Navigation.Distance_traveled > 30)
            {
                return true;
            }
            TryRestartChainTest();
            return false;
        }

        private string ChainTestText()
        {
            // Returns null outside ChainTest or with fewer than three trains, which guards the
            // indexes used below.
            if (system.step != SignalsTutorialSystem.Steps.ChainTest || Main.World.trains.count < 3)
            {
                return null;
            }
            // Progress is the smaller of trains 0 and 2's distances; train 1 is not counted.
            // Example: 12 and 18 give 12, and 12/30 = 0.4 goes to PercentClamped to fill the
            // {percent} placeholder.
            float distance = (Main.World.trains[0].Navigation.Distance_traveled < Main.World.trains[2].Navigation.Distance_traveled) ? Main.World.trains[0].Navigation.Distance_traveled : Main.World.trains[2].Navigation.Distance_traveled;
            return Main.data.Localization.GetTutorial("signals_t_chain_test_task").Replace("{percent}", StrConversions.PercentClamped(distance / 30f));
        }

        private void TryRestartChainTest()
        {
            // Returns early unless Needs_restart is set or, failing that, none of the three trains
            // has positive speed, train 0 has moved off 0 and the world is in Play. Example: all
            // three stopped at 25, 20 and 10 during Play passes this check, so the trains are
            // destroyed and rebuilt.
            if (!system.Needs_restart 
            && (Main.World.trains[0].Navigation.Speed > 0 || Main.World.trains[1].Navigation.Speed > 0 || Main.World.trains[2].Navigation.Speed > 0 || Main.World.trains[0].Navigation.Distance_traveled == 0 || Main.World.state != GameWorld.State.Play))
            {
                return;
            }

            Main.World.Limitations.D_trains = true; // temporarily allow destroying trains
            Main.World.trains.Destroy();
            // D_trains goes back to false, not to whatever value it held before.
            Main.World.Limitations.D_trains = false;
            // After unblocking build, the three trains are rebuilt and rerouted the same way
            // GetChainTest builds them, and their distances start over.
            Main.World.build_data.UnblockBuild();
            system.Curation.Build("chain_test_train_a");
            system.Curation.Build("chain_test_train_b");
            system.Curation.Build("chain_test_train_c");

            TrainRoute route = system.Curation.GetRoute("chain_test_route");
            Main.World.trains[0].Navigation.SetRoute(route);
            Main.World.trains[1].Navigation.SetRoute(route);
            Main.World.trains[2].Navigation.SetRoute(route);
            system.ColorTrainsBasedOnSegments();
        }

        private void GetStation()
        {
            Main.World.build_data.UnblockBuild();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Station))
            {
                system.LoadRails("station_rails");
                system.Curation.Build("station_signals");
                system.Curation.Build("station");
                // selection_dummy points at the first station only while the platforms are built
                // and is cleared straight after, so the train builds that follow run with it null;
                // stations[0] relies on the station build just above.
                Main.World.build_data.selection_dummy = Main.World.stations[0];
                system.Curation.Build("station_platforms");
                Main.World.build_data.selection_dummy = null;
                system.Curation.Build("station_train_a");
                system.Curation.Build("station_train_b");
                system.Curation.Build("station_train_c");

                TrainRoute route = system.Curation.GetRoute("station_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                Main.World.trains[2].Navigation.SetRoute(route);
                BuildHud.Reopen();

                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_station"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(StationText, StationCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Same shape as ChainTestCompleted but with a threshold of 40: all three trains must
        /// exceed 40, else TryRestartStation may rebuild them.
        /// </summary>
        private bool StationCompleted()
        {
            system.AllowOnlySignalReplace();
            if (Main.World.trains[0].Navigation.Distance_traveled > 40
            && Main.World.trains[1].Navigation.Distance_traveled > 40
            && Main.World.trains[2].Navigation.Distance_traveled > 40)
            {
                return true;
            }
            TryRestartStation();
            return false;
        }

        private string StationText()
        {
            if (system.step != SignalsTutorialSystem.Steps.Station)
            {
                return null;
            }
            // Progress is the smaller of trains 1 and 2, not train 0, over 40. Example: 20 and 30
            // give 20/40 = 0.5. Unlike ChainTestText, no train count is checked before indexing.
            float distance = (Main.World.trains[1].Navigation.Distance_traveled < Main.World.trains[2].Navigation.Distance_traveled) ? Main.World.trains[1].Navigation.Distance_traveled : Main.World.trains[2].Navigation.Distance_traveled;
            return Main.data.Localization.GetTutorial("signals_t_station_task").Replace("{percent}", StrConversions.PercentClamped(distance / 40f));
        }

        private void TryRestartStation()
        {
            // Same restart rule as TryRestartChainTest; this rebuild does not call UnblockBuild
            // before building the trains.
            if (!system.Needs_restart
            && (Main.World.trains[0].Navigation.Speed > 0 || Main.World.trains[1].Navigation.Speed > 0 || Main.World.trains[2].Navigation.Speed > 0 || Main.World.trains[0].Navigation.Distance_traveled == 0 || Main.World.state != GameWorld.State.Play))
            {
                return;
            }

            Main.World.Limitations.D_trains = true; // temporarily allow destroying trains
            Main.World.trains.Destroy();
            Main.World.Limitations.D_trains = false;
            system.Curation.Build("station_train_a");
            system.Curation.Build("station_train_b");
            system.Curation.Build("station_train_c");

            TrainRoute route = system.Curation.GetRoute("station_route");
            Main.World.trains[0].Navigation.SetRoute(route);
            Main.World.trains[1].Navigation.SetRoute(route);
            Main.World.trains[2].Navigation.SetRoute(route);
            system.ColorTrainsBasedOnSegments();
        }
    }
}
