/*
 * Drives the first six steps of the signals tutorial, Introduction through TwoWay, as one linear
 * tutorial object. The shared SignalsTutorialSystem holds the step counter. GetNextTask switches
 * on that counter and calls one Get method. That method rebuilds the curated rails, signals,
 * trains and routes only when SetBuildStep reports a new step, then builds a tooltip box whose
 * callback advances the step. Steps with a player task attach a text function and a completion
 * check, both of which read train distances each time they are polled. Once the step is past
 * TwoWay and no box remains, Finished reports true and the system moves on to the chain lesson.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tutorial;
using System;

namespace Sweet_Transit.World.Tutorial
{
    public class SignalsRailTutorial : LinearTutorialBase
    {
        /// <summary>
        /// Shared with the system that created this object; step, last_built_step and
        /// last_finished_step are read and changed through it, so this lesson and the system work
        /// from the same current step.
        /// </summary>
        private SignalsTutorialSystem system;

        public SignalsRailTutorial(SignalsTutorialSystem system)
        {
            this.system = system;

            StartAtACenter();
            // Builds the box for whatever step the system already holds, so a system restored
            // through SetData resumes at its saved step rather than at Introduction.
            GetNextTask();
        }

        public override bool Finished()
        {
            // For example, when TwoWay's box raises step to ChainIntro, this returns true once the
            // tooltip is cleared; the system then closes this object, and Prepare's SelectStep
            // creates a SignalsChainTutorial because ChainIntro is no later than Station.
            if (system.step > SignalsTutorialSystem.Steps.TwoWay && tooltip == null)
            {
                return true;
            }

            return false;
        }

        protected override void GetNextTask()
        {
            switch (system.step)
            {
                case SignalsTutorialSystem.Steps.Introduction: GetIntro(); break;
                case SignalsTutorialSystem.Steps.TwoTrains: GetTwoTrains(); break;
                case SignalsTutorialSystem.Steps.FirstSignal: GetFirstSignal(); break;
                case SignalsTutorialSystem.Steps.Segment: GetSegment(); break;
                case SignalsTutorialSystem.Steps.Circle: GetCircle(); break;
                case SignalsTutorialSystem.Steps.TwoWay: GetTwoWay(); break;
            }

            // Show runs only after the Get method has finished assembling the box, so its header,
            // buttons and tasks are already in place.
            tooltip?.Show();
        }

        private void GetIntro()
        {
            // SetBuildStep returns false when this step's layout was the last one built, for
            // example after a save restored it, and the scene is then left as is; when it returns
            // true it has already left build mode and cleared man-made objects and build history.
            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Introduction))
            {
                system.LoadRails("intro_rails");
                system.Curation.Build("intro_signals");
                system.Curation.Build("intro_train");

                var route = system.Curation.GetRoute("intro_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            // The callback only raises system.step; the next box is built from that new value.
            tooltip = new TutorialBoxUI(() => system.step++, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_intro"));
            tooltip.AddNextButton("next");
            tooltip.MoveToScreenCenter();

            if(system.Has_save)
            {
                // Adding 100 pushes step far past End, so the system's Finished becomes true;
                // SelectStep then calls Disable, which reloads the game stored in tutorial_save.
                // The button is added only when such a save exists.
                tooltip.AddSkipButton(Main.data.Localization.GetMainMenu("return"), () => system.step += 100);
            }
        }

        private void GetTwoTrains()
        {
            if (system.SetBuildStep(SignalsTutorialSystem.Steps.TwoTrains))
            {
                system.LoadRails("two_rails");
                system.Curation.Build("two_signals");
                system.Curation.Build("two_train_a");
                system.Curation.Build("two_train_b");

                var route = system.Curation.GetRoute("two_route_a");
                Main.World.trains[0].Navigation.SetRoute(route);
                route = system.Curation.GetRoute("two_route_b");
                Main.World.trains[1].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            // Reuses the previous box's position but pins X to 200, so this box keeps the earlier
            // vertical placement instead of being centred.
            var pos = TutorialBoxUI.last_position;
            pos.X = 200;
            tooltip = new TutorialBoxUI(() => system.step++, 200, pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_two_trains"));
            // GoBack lowers step by two and sets last_built_step to End, which makes the earlier
            // step's SetBuildStep return true and rebuild its scene.
            tooltip.AddNextBackButtons(system.GoBack);
        }

        private void GetFirstSignal()
        {
            // Build mode, the build-mode HUD and the basic rail signal are enabled on every entry,
            // not only when the scene is rebuilt. Prepare's SetLimitations and GetUnlockables also
            // enable them from FirstSignal on, but those run only when the system prepares.
            Main.World.build_data.UnblockBuild();
            Main.World.Limitations.SetHudBM(true);
            Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Unlock();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.FirstSignal))
            {
                system.LoadRails("first_rails");
                system.Curation.Build("first_signals");
                system.Curation.Build("first_train_a");
                system.Curation.Build("first_train_b");

                var route = system.Curation.GetRoute("first_route");
                Main.World.trains[1].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            tooltip = new TutorialBoxUI(() => system.step++, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_first_signal"));
            tooltip.AddFakeGif(1f, 0.2f,
                Loading.GetTutorialImage("signals_block_01.png"),
                Loading.GetTutorialImage("signals_block_02.png"),
                Loading.GetTutorialImage("signals_block_03.png"),
                Loading.GetTutorialImage("signals_block_04.png"));

            // The task is attached only while this step lies beyond the last finished one. Once a
            // later step has been reached, last_finished_step is at least this step, so revisiting
            // it shows no task.
            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(FirstSignalText, FirstSignalCompleted));
            }

            // RestartTask lowers step by one and resets last_built_step to End, so the next
            // SetBuildStep rebuilds this step's scene.
            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask);
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private bool FirstSignalCompleted()
        {
            // Train index 1 must cover more than 30 distance units.
            return Main.World.trains[1].Navigation.Distance_traveled > 30f;
        }

        private string FirstSignalText()
        {
            // Returns null once the step has moved on, so a task function that is still polled
            // after the change yields no text.
            if (system.step != SignalsTutorialSystem.Steps.FirstSignal)
            {
                return null;
            }

            // Progress is distance over 30; for example, 15 units gives 0.5, shown as 50%.
            return Main.data.Localization.GetTutorial("signals_t_first_signal_task")
                .Replace("{percent}", StrConversions.PercentClamped(Main.World.trains[1].Navigation.Distance_traveled / 30f));
        }

        private void GetSegment()
        {
            Main.World.build_data.UnblockBuild();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Segment))
            {
                system.LoadRails("segment_rails");
                system.Curation.Build("segment_signals");
                system.Curation.Build("segment_train_a");
                system.Curation.Build("segment_train_b");

                var route = system.Curation.GetRoute("segment_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                Main.World.trains[1].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            tooltip = new TutorialBoxUI(() => system.step++, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_segment"));
            tooltip.AddFakeGif(0.6f, 0.2f,
                Loading.GetTutorialImage("signals_drag_01.png"),
                Loading.GetTutorialImage("signals_drag_02.png"),
                Loading.GetTutorialImage("signals_drag_03.png"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(SegmentText, SegmentCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask);
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private bool SegmentCompleted()
        {
            // In build mode, a selection of exactly one item is flagged invalid, so only
            // placements of two or more items stay valid in this step.
            if(Main.World.Build_mode && Main.World.build_data.Items.Count == 1)
            {
                Main.World.build_data.Items[0].invalid = true;
            }

            // With exactly two rail signals built, the task cannot complete however far the train
            // has travelled; any other count falls through to the distance check.
            if(Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Built == 2)
            {
                return false;
            }

            // Train index 1 needs more than 15 units.
            return Main.World.trains[1].Navigation.Distance_traveled > 15f;
        }

        private string SegmentText()
        {
            if (system.step != SignalsTutorialSystem.Steps.Segment)
            {
                return null;
            }

            var text = Main.data.Localization.GetTutorial("signals_t_segment_task");
            // Below 2 units the placeholder is removed, so no percentage is shown.
            if (Main.World.trains[1].Navigation.Distance_traveled < 2f)
            {
                return text.Replace("{percent}", "");
            }

            var dist = Main.World.trains[1].Navigation.Distance_traveled;
            // (dist - 1) / 14 reaches 1 at 15, the completion threshold; for example, dist 8 gives
            // 0.5, or 50%, and dist 2 already shows about 7%.
            return text.Replace("{percent}", StrConversions.PercentClamped((dist - 1) / 14f));
        }

        private void GetCircle()
        {
            Main.World.build_data.UnblockBuild();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.Circle))
            {
                system.LoadRails("circle_rails");
                system.Curation.Build("circle_signals");
                system.Curation.Build("circle_train_a");
                system.Curation.Build("circle_train_b");
                system.Curation.Build("circle_train_c");

                var route = system.Curation.GetRoute("circle_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                // All three trains share circle_route.
                Main.World.trains[1].Navigation.SetRoute(route);
                Main.World.trains[2].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            // The key bound to resetting statistics is fetched here and placed into the
            // description's {keys} placeholder.
            var keys = Main.keys.GetKey(Keybinds.RESET_STATISTICS);
            tooltip = new TutorialBoxUI(() => system.step++, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_circle").Replace("{keys}", keys));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(CircleText, CircleCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask);
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private bool CircleCompleted()
        {
            // Each of the three trains must pass 40 units, so one slow train holds the task back.
            return Main.World.trains[0].Navigation.Distance_traveled > 40f
                && Main.World.trains[1].Navigation.Distance_traveled > 40f
                && Main.World.trains[2].Navigation.Distance_traveled > 40f;
        }

        private string CircleText()
        {
            if (system.step != SignalsTutorialSystem.Steps.Circle)
            {
                return null;
            }

            // The text tracks the lesser distance of trains 1 and 2; train 0 is not reflected
            // here, although CircleCompleted also requires it.
            var distance = Main.World.trains[1].Navigation.Distance_traveled < Main.World.trains[2].Navigation.Distance_traveled ?
                Main.World.trains[1].Navigation.Distance_traveled : Main.World.trains[2].Navigation.Distance_traveled;
            var text = Main.data.Localization.GetTutorial("signals_t_circle_task");
            if (distance < 2f)
            {
                return text.Replace("{percent}", "");
            }

            // (distance - 2) / 38 covers 2 to 40 units; for example, distance 21 gives 50%.
            return text.Replace("{percent}", StrConversions.PercentClamped((distance - 2) / 38f));
        }

        private void GetTwoWay()
        {
            Main.World.build_data.UnblockBuild();

            if (system.SetBuildStep(SignalsTutorialSystem.Steps.TwoWay))
            {
                system.LoadRails("twoway_rails");
                system.Curation.Build("twoway_signals");
                system.Curation.Build("twoway_train");

                var route = system.Curation.GetRoute("twoway_route");
                Main.World.trains[0].Navigation.SetRoute(route);
                BuildHud.Reopen();
                system.ColorTrainsBasedOnSegments();
            }

            tooltip = new TutorialBoxUI(() => system.step++, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("signals"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("signals_t_two_way"));
            tooltip.AddFakeGif(0.6f, 0.2f,
                Loading.GetTutorialImage("signals_twoway_01.png"),
                Loading.GetTutorialImage("signals_twoway_02.png"),
                Loading.GetTutorialImage("signals_twoway_03.png"));

            if (system.last_finished_step < system.last_built_step)
            {
                tooltip.SetTasks(new TutorialTask(TwoWayText, TwoWayCompleted));
            }

            tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), system.RestartTask);
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private bool TwoWayCompleted()
        {
            // Train index 0 must pass 15 units.
            return Main.World.trains[0].Navigation.Distance_traveled > 15f;
        }

        private string TwoWayText()
        {
            if (system.step != SignalsTutorialSystem.Steps.TwoWay)
            {
                return null;
            }

            var text = Main.data.Localization.GetTutorial("signals_t_two_way_task");
            // No percentage is shown under 9 units.
            if (Main.World.trains[0].Navigation.Distance_traveled < 9f)
            {
                return text.Replace("{percent}", "");
            }

            var dist = Main.World.trains[0].Navigation.Distance_traveled;
            // (dist - 9) / 6 spans 9 to 15 units; for example, dist 12 gives 0.5, or 50%.
            return text.Replace("{percent}", StrConversions.PercentClamped((dist - 9) / 6f));
        }
    }
}
