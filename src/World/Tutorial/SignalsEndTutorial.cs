/*
 * Runs the closing objective stages of the signals tutorial, ObjRail, ObjChain and ObjMix, and
 * then the End screen, all driven by the shared system.step. GetNextTask calls one builder per
 * step. Each builder sets which signal types are unlocked, builds the scene when SetBuildStep
 * allows it, routes trains by list index and creates a tooltip whose callback advances step. The
 * objective stages attach a polled task that measures distance traveled against 30, and for
 * ObjChain and ObjMix the trains are rebuilt when they stall. GetEnd records the step as finished
 * and marks the tutorial.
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
    internal class SignalsEndTutorial : LinearTutorialBase
    {
        private SignalsTutorialSystem system;

        public SignalsEndTutorial(SignalsTutorialSystem system)
        {
            this.system = system;
            StartAtACenter();
            GetNextTask();
        }

        public override bool Finished()
        {
            // This class owns steps ObjRail through End; Finished is true only when step lies
            // outside that range and the tooltip has been cleared.
            if (system.step > SignalsTutorialSystem.Steps.End
            || system.step < SignalsTutorialSystem.Steps.ObjRail)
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
            if (system.step == SignalsTutorialSystem.Steps.ObjRail)
            {
                GetObjRail();
            }
            else if (system.step == SignalsTutorialSystem.Steps.ObjChain)
            {
                GetObjChain();
            }
            else if (system.step == SignalsTutorialSystem.Steps.ObjMix)
            {
                GetObjMix();
            }
            else if (system.step == SignalsTutorialSystem.Steps.End)
            {
                GetEnd();
            }
            // Show is skipped when no builder matched and tooltip is null.
            tooltip?.Show();
        }

        private void GetObjRail()
        {
            Main.World.build_data.UnblockBuild();
            // The plain rail signal is unlocked and the chain signal locked, the reverse of
            // ObjChain, and OnUnlock lets the build HUD reflect it.
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Unlock();
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_chain_signal"].Threshold_id].Lock();
            BuildHud.OnUnlock();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.ObjRail))
            {
                system.LoadRails("obj_rail_rails");
                system.Curation.Build("obj_rail_signals");
                // Cleared before the trains are built, so they are built with no selection dummy,
                // whatever earlier code left in it.
                Main.World.build_data.selection_dummy = null;
                system.Curation.Build("obj_rail_train_a");
                system.Curation.Build("obj_rail_train_b");
                system.Curation.Build("obj_rail_train_c");

                // Three trains are built but only index 0 gets the route, and only train 0 is
                // measured by ObjRailCompleted and ObjRailText.
                TrainRoute route = system.Curation.GetRoute("obj_rail_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                // Adding one to step lets GetNextTask dispatch to the next objective.
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_test_rail"));
            tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("signals_block_01.png"), Loading.GetTutorialImage("signals_block_02.png"), Loading.GetTutorialImage("signals_block_03.png"), Loading.GetTutorialImage("signals_block_04.png"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(ObjRailText, ObjRailCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Passes once train 0 has traveled more than 30; unlike the other objectives it neither
        /// calls AllowOnlySignalReplace nor tries a restart.
        /// </summary>
        private bool ObjRailCompleted()
        {
            return Main.World.trains[0].Navigation.Distance_traveled > 30;
        }

        private string ObjRailText()
        {
            if (system.step != SignalsTutorialSystem.Steps.ObjRail)
            {
                return null;
            }
            // Example: train 0 at 15 gives 15/30 = 0.5 for the {percent} placeholder.
            return Main.data.Localization.GetTutorial("signals_t_test_task").Replace("{percent}", StrConversions.PercentClamped(Main.World.trains[0].Navigation.Distance_traveled / 30f));
        }

        private void GetObjChain()
        {
            Main.World.build_data.UnblockBuild();
            // Reverses ObjRail's setup: the chain signal is unlocked and the plain rail signal
            // locked.
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_chain_signal"].Threshold_id].Unlock();
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Lock();
            BuildHud.OnUnlock();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.ObjChain))
            {
                system.LoadRails("obj_chain_rails", 1);
                system.Curation.Build("obj_chain_signals");
                Main.World.build_data.selection_dummy = null;
                system.Curation.Build("obj_chain_train_a");
                system.Curation.Build("obj_chain_train_b");
                system.Curation.Build("obj_chain_train_c");

                TrainRoute route = system.Curation.GetRoute("obj_chain_route");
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
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_test_chain"));
            tooltip.AddFakeGif(1, 0.2f, Loading.GetTutorialImage("signals_chainres_01.png"), Loading.GetTutorialImage("signals_chainres_02.png"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(ObjChainText, ObjChainCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Each poll reapplies AllowOnlySignalReplace, then requires trains 0, 1 and 2 all above
        /// 30; otherwise TryRestartObjChain decides whether to rebuild.
        /// </summary>
        private bool ObjChainCompleted()
        {
            system.AllowOnlySignalReplace();
            if (Main.World.trains[0].Navigation.Distance_traveled > 30
            && Main.World.trains[1].Navigation.Distance_traveled > 30
            && Main.World.trains[2].Navigation.Distance_traveled > 30)
            {
                return true;
            }
            TryRestartObjChain();
            return false;
        }

        private string ObjChainText()
        {
            if (system.step != SignalsTutorialSystem.Steps.ObjChain)
            {
                return null;
            }
            // Progress counts trains 1 and 2 only, each capped at 30, over a total of 60. Example:
            // 45 and 15 give 30 + 15 = 45, and 45/60 = 0.75.
            float distance = 0;
            if (Main.World.trains[1].Navigation.Distance_traveled >= 30)
            {
                distance += 30;
            }
            else
            {
                distance += Main.World.trains[1].Navigation.Distance_traveled;
            }
            if (Main.World.trains[2].Navigation.Distance_traveled >= 30)
            {
                distance += 30;
            }
            else
            {
                distance += Main.World.trains[2].Navigation.Distance_traveled;
            }
            return Main.data.Localization.GetTutorial("signals_t_test_task").Replace("{percent}", StrConversions.PercentClamped(distance / 60f));
        }

        private void TryRestartObjChain()
        {
            // Rebuilds only when Needs_restart is set, or when no train has positive speed, train
            // 0 has moved off 0 and the world is in Play; otherwise it returns at once.
            if (!system.Needs_restart 
            && (Main.World.trains[0].Navigation.Speed > 0 || Main.World.trains[1].Navigation.Speed > 0 || Main.World.trains[2].Navigation.Speed > 0 || Main.World.trains[0].Navigation.Distance_traveled == 0 || Main.World.state != GameWorld.State.Play))
            {
                return;
            }

            Main.World.Limitations.D_trains = true; // temporarily allow destroying trains
            Main.World.trains.Destroy();
            Main.World.Limitations.D_trains = false;
            system.Curation.Build("obj_chain_train_a");
            system.Curation.Build("obj_chain_train_b");
            system.Curation.Build("obj_chain_train_c");

            TrainRoute route = system.Curation.GetRoute("obj_chain_route");
            Main.World.trains[0].Navigation.SetRoute(route);
            Main.World.trains[1].Navigation.SetRoute(route);
            Main.World.trains[2].Navigation.SetRoute(route);
            system.ColorTrainsBasedOnSegments();
        }

        private void GetObjMix()
        {
            Main.World.build_data.UnblockBuild();
            // Only the plain rail signal is unlocked here; the chain signal's lock state is not
            // touched, so it stays as it was left.
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Unlock();
            BuildHud.OnUnlock();
            // D_rails is enabled and Problem_city disabled on every visit, before the SetBuildStep
            // check, and nothing in this class sets them back.
            Main.World.Limitations.D_rails = true;
            Main.World.Limitations.Problem_city = false;

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.ObjMix))
            {
                system.LoadRails("obj_mix_rails", 1);
                system.Curation.Build("obj_mix_station");
                // The station is the selection dummy while both its platforms and its bridge are
                // built, and is cleared before the trains.
                Main.World.build_data.selection_dummy = Main.World.stations[0];
                system.Curation.Build("obj_mix_station_platforms");
                system.Curation.Build("obj_mix_station_bridge");
                Main.World.build_data.selection_dummy = null;
                // avoid_validation is set before the five trains are built, TryRestartObjMix sets
                // it again before rebuilding them, and this class never clears it.
                BuildTrain.avoid_validation = true;
                system.Curation.Build("obj_mix_train_a");
                system.Curation.Build("obj_mix_train_b");
                system.Curation.Build("obj_mix_train_c");
                system.Curation.Build("obj_mix_train_d");
                system.Curation.Build("obj_mix_train_e");

                TrainRoute route = system.Curation.GetRoute("obj_mix_route");
                // All five indexes get the same route, so five trains must be in the list here.
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                Main.World.trains[2].Navigation.SetRoute(route);
                Main.World.trains[3].Navigation.SetRoute(route);
                Main.World.trains[4].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_test_mix"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(ObjMixText, ObjMixCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask); // restart
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);

            // The finish button appears only while the task is unfinished and adds 100 to step
            // instead of 1; GetEnd, which sets last_finished_step and calls MarkTutorial, is
            // dispatched only when step equals End, so this jump reaches it only if step lands
            // exactly on End.
            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.AddSkipButton(Main.data.Localization.GetTutorial("finish"), () => // finish
                {
                    system.step += 100;
                });
            }
        }

        /// <summary>
        /// Requires exactly five trains, each above 30; any other count fails and goes straight to
        /// TryRestartObjMix.
        /// </summary>
        private bool ObjMixCompleted()
        {
            if (Main.World.trains.count == 5
            && Main.World.trains[0].Navigation.Distance_traveled > 30
            && Main.World.trains[1].Navigation.Distance_traveled > 30
            && Main.World.trains[2].Navigation.Distance_traveled > 30
            && Main.World.trains[3].Navigation.Distance_traveled > 30
            && Main.World.trains[4].Navigation.Distance_traveled > 30)
            {
                return true;
            }
            TryRestartObjMix();
            return false;
        }

        private string ObjMixText()
        {
            if (system.step != SignalsTutorialSystem.Steps.ObjMix)
            {
                return null;
            }
            float distance = 0;
            // Loops over the actual train count, caps each train at 30 and divides by 30 per
            // train. Example: five trains at 10, 30, 45, 0 and 20 give 10 + 30 + 30 + 0 + 20 = 90,
            // and 90/150 = 0.6.
            for (int i = 0; i < Main.World.trains.count; i++)
            {
                if (Main.World.trains[i].Navigation.Distance_traveled >= 30)
                {
                    distance += 30;
                }
                else
                {
                    distance += Main.World.trains[i].Navigation.Distance_traveled;
                }
            }

            return Main.data.Localization.GetTutorial("signals_t_test_task").Replace("{percent}", StrConversions.PercentClamped(distance / (30 * Main.World.trains.count)));
        }

        private void TryRestartObjMix()
        {
            // Same rule as the other restarts but over five trains: any positive speed among
            // indexes 0 to 4 holds off the rebuild unless Needs_restart is set.
            if (!system.Needs_restart
            && (Main.World.trains[0].Navigation.Speed > 0 || Main.World.trains[1].Navigation.Speed > 0 || Main.World.trains[2].Navigation.Speed > 0 || Main.World.trains[3].Navigation.Speed > 0 || Main.World.trains[4].Navigation.Speed > 0 || Main.World.trains[0].Navigation.Distance_traveled == 0 || Main.World.state != GameWorld.State.Play))
            {
                return;
            }

            Main.World.Limitations.D_trains = true; // temporarily allow destroying trains
            Main.World.trains.Destroy();
            Main.World.Limitations.D_trains = false;
            BuildTrain.avoid_validation = true;
            system.Curation.Build("obj_mix_train_a");
            system.Curation.Build("obj_mix_train_b");
            system.Curation.Build("obj_mix_train_c");
            system.Curation.Build("obj_mix_train_d");
            system.Curation.Build("obj_mix_train_e");

            TrainRoute route = system.Curation.GetRoute("obj_mix_route");
            Main.World.trains[0].Navigation.SetRoute(route);
            Main.World.trains[1].Navigation.SetRoute(route);
            Main.World.trains[2].Navigation.SetRoute(route);
            Main.World.trains[3].Navigation.SetRoute(route);
            Main.World.trains[4].Navigation.SetRoute(route);
            system.ColorTrainsBasedOnSegments();
        }

        private void GetEnd()
        {
            // Recording End as the last finished step feeds the last_finished_step <
            // last_built_step checks that decide whether objective tasks and the finish button are
            // attached.
            system.last_finished_step = SignalsTutorialSystem.Steps.End;
            MarkTutorial(8); // finish

            // tooltip
            tooltip = new TutorialBoxUI(() =>
            {
                system.step++;
            });

            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_end"));
            // The End tooltip has no restart button and no task; its next button uses the got_it
            // label key, and its callback advances step past End, which Finished treats as outside
            // this class's range.
            tooltip.AddNextBackButtons(system.GoBack, "got_it");
        }
    }
}
