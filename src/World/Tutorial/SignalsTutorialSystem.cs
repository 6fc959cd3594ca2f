using STMG.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
    /// <summary>
    /// Controls everything about the signals tutorial.
    /// </summary>
    public class SignalsTutorialSystem : ITutorialSystem
    {
        /// <summary>
        /// Holds the named sample layouts, signals, trains and routes that each stage builds.
        /// </summary>
        public CuratedBuild Curation { get; private set; }
        public bool Enabled { get; private set; }
        /// <summary> Delegates internal control over the body to the tutorial. When true, normal control methods are blocked. </summary>
        public bool Can_control { get { return false; } }
        /// <summary> Indicates that the tutorial can be finished (return to the game, for example). It's used by the Update method. </summary>
        public bool Finished { get { return step > Steps.End; } }
        /// <summary> Indicates if the tutorial has a save to return to the game. </summary>
        public bool Has_save { get { return tutorial_save != null; } }
        /// <summary> Inticates that the need to restart the current task. </summary>
        public bool Needs_restart { get; private set; }

        /// <summary>
        /// The current stage. UI callbacks change it directly with ++, --, -2 or +100, and Prepare
        /// turns it into a stage class.
        /// </summary>
        internal Steps step;
        private ILinearTutorial current;
        private byte[] tutorial_save;
        /// <summary>
        /// End here means nothing is built yet, so the next SetBuildStep call always rebuilds the
        /// scene.
        /// </summary>
        internal Steps last_built_step;
        /// <summary>
        /// The highest stage known to be finished. A task is offered only while this is below
        /// last_built_step.
        /// </summary>
        internal Steps last_finished_step;
        private bool last_valid_build;

        /// <summary>
        /// Creates an instance of the signals tutorial system.
        /// </summary>
        /// <param name="last"> A reference to the last instance of the tutorial, useful for passing tutorial_save to the next iteration. </param>
        public SignalsTutorialSystem(SignalsTutorialSystem last)
        {
            // End forces the first SetBuildStep to rebuild, because no scene exists yet.
            last_built_step = Steps.End;
            Curation = CuratedBuild.GetSignals();

            if(last != null)
            {
                // Only the return save carries over; step starts again at Introduction.
                tutorial_save = last.tutorial_save;
            }
        }

        /// <summary>
        /// Creates an instance of the signals tutorial system.
        /// </summary>
        public SignalsTutorialSystem(byte[] tutorial_save = null)
        {
            last_built_step = Steps.End;
            Curation = CuratedBuild.GetSignals();
            this.tutorial_save = tutorial_save;
        }

        /// <summary>
        /// The main update method. It checks if the current step was completed and update it.
        /// </summary>
        public void Update()
        {
            if (!Enabled)
            {
                return;
            }

            CalculateRestartNeed();
            // current is only null after Disable, which also clears Enabled, so the Enabled check
            // above protects this call.
            current.Update();

            if (current == null || !current.Finished())
            {
                return;
            }

            current.Close();
            // Prepare re-applies limits and unlocks for the new step, then picks the stage class.
            // A step past End leads to Disable.
            Prepare();
        }

        /// <summary>
        /// Disable the tutorial and close the current step. This method does not end the tutorial.
        /// </summary>
        public void Disable()
        {
            if (!Enabled)
            {
                return;
            }

            Enabled = false;
            current?.Close();
            current = null;

            // Leaving the world is done only when the tutorial was completed; a plain Disable just
            // closes the box.
            if (Main.World != null && Main.World.chunks != null && Finished)
            {
                Main.connection.SendTime(Connection.ClientDataCode.TimeTutSignals);

                if(tutorial_save != null)
                {
                    // The save is decoded before loading, so the stored bytes are in WorldMaker's
                    // encoded form.
                    WorldMaker.Load(new ReadingStream(WorldMaker.Decode(tutorial_save)));
                }
                else
                {
                    Main.GoToMainMenu(MainMenu.State.Main);
                }
            }
        }

        /// <summary>
        /// Enable the tutorial and open the current step. This method assumes the data was already loaded.
        /// </summary>
        public void Enable()
        {
            if (!Enabled)
            {
                Prepare();
            }
        }

        /// <summary>
        /// Prepare the tutorial for this iteration. Should be called before any initialization.
        /// </summary>
        public void Prepare()
        {
            Main.World.tutorial = true;
            Enabled = true;
            SetLimitations();
            GetUnlockables();
            SelectStep();
        }

        /// <summary>
        /// Get signals tutorial data.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The layout is 2, then step, then length, then the bytes. SetData reads from step
            // onward, so the 2 must be consumed by its caller.
            stream += 2;
            stream += (int)step;

            if (tutorial_save != null)
            {
                stream += tutorial_save.Length;
                stream.AddBytes(tutorial_save);
            }
            else
            {
                // A zero length means no save. SetData treats 0 the same way and leaves
                // tutorial_save null.
                stream += 0;
            }
        }

        /// <summary>
        /// Read signals tutorial data.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            step = (Steps)(int)stream;
            // After loading, the step counts as already built, so its scene is not rebuilt over
            // the loaded world.
            last_built_step = step;

            int length = (int)stream;

            if (length == 0)
            {
                return;
            }
            
            tutorial_save = new byte[length];

            for (int i = 0; i < tutorial_save.Length; i++)
            {
                tutorial_save[i] = (byte)stream;
            }
        }

        //----------------------------

        /// <summary>
        /// Set limitations for the signals tutorial.
        /// </summary>
        public void SetLimitations()
        {
            Main.World.Limitations.SetSelection(false);
            Main.World.Limitations.SetDestruction(false);
            Main.World.Limitations.SetHudTime(true);
            Main.World.Limitations.SetHudInfo(false);
            Main.World.Limitations.SetHudNotifications(false);
            // Build mode is offered only from FirstSignal on; earlier stages are for watching
            // only.
            Main.World.Limitations.SetHudBM(step >= Steps.FirstSignal);
            Main.World.Limitations.SetRoutes(false);
            Main.World.Limitations.SetTrainPresets(false);
            Main.World.Limitations.D_trains = false;
            Main.World.Limitations.D_warehouse = false;
            Main.World.Limitations.D_city = false;
            Main.World.Limitations.D_factories = false;
            Main.World.Limitations.D_stations = false;
            Main.World.Limitations.D_rails = false;
            Main.World.Limitations.S_trains = false;
            Main.World.Limitations.S_warehouse = false;
            Main.World.Limitations.S_city = false;
            Main.World.Limitations.S_factories = false;
            Main.World.Limitations.S_stations = false;
            RailsUser.Show_segments = true;
            Main.World.resource_cheats = true;
        }

        /// <summary>
        /// Restart the current task.
        /// </summary>
        internal void RestartTask()
        {
            // Going back one step means the box's ++ on close lands on the same step again.
            // Setting End forces a rebuild.
            step--;
            last_built_step = Steps.End;
        }

        /// <summary>
        /// Checks if it is necessary to restart the tasks, and set it.
        /// </summary>
        private void CalculateRestartNeed()
        {
            // A restart request is reported for exactly one update and then cleared.
            if (Needs_restart)
            {
                Needs_restart = false;
                return;
            }

            if (!Main.World.Build_mode)
            {
                last_valid_build = false;
                return;
            }

            if(Main.mouse.left == STMG.Utility.KeyState.DOWN)
            {
                // A new press right after a drag that had a buildable item flags a restart, since
                // that placement changed the scene.
                Needs_restart = last_valid_build;
                last_valid_build = false;
                return;
            }

            if(Main.mouse.left == STMG.Utility.KeyState.HOLD || Main.mouse.left == STMG.Utility.KeyState.HELD)
            {
                last_valid_build = false;
                
                for(int i = 0; i < Main.World.build_data.Items.Count; i++)
                {
                    if(Main.World.build_data.Items[i].Can_build)
                    {
                        last_valid_build = true;
                        return;
                    }
                }
            }
        }

        /// <summary> A metod for checking. </summary>
        internal bool NeedsRestart() { return Needs_restart; }

        //----------------------------

        /// <summary>
        /// Go back two steps.
        /// </summary>
        internal void GoBack()
        {
            // This goes back two because the box's ++ on close follows, which leaves the player on
            // the previous step.
            step -= 2;
            last_built_step = Steps.End;
            Main.World.build_data.ClearHistory();
        }

        /// <summary>
        /// Tint every train with its random color.
        /// </summary>
        public void ColorTrainsBasedOnSegments()
        {
            Main.World.trains.Invoke(train => train.tint = train.Random_color);
        }

        /// <summary>
        /// Set the build step based on the number.
        /// </summary>
        /// <returns> True if a change was made. </returns>
        internal bool SetBuildStep(Steps step)
        {
            // Reaching a later step marks everything before it as finished, which makes task
            // display depend on order.
            if(step > last_finished_step)
            {
                last_finished_step = step - 1;
            }

            if (last_built_step == step)
            {
                return false;
            }

            // Build mode is left before clearing the world so no pending placement survives the
            // rebuild.
            if(Main.World.Build_mode)
            {
                Main.World.ToggleBuildMode();
            }

            last_built_step = step;
            Main.World.ClearManMade();
            Main.World.build_data.ClearHistory();
            return true;
        }

        /// <summary>
        /// Load rails also centralizes the camera in the building.
        /// </summary>
        internal void LoadRails(string name, float zoom = 1f)
        {
            // Build returns the layout's position, which becomes the camera target.
            Main.World.camera.look_at_position = Curation.Build(name);
            Main.World.camera.Zoom = zoom;
            Main.World.camera.Rotation = 1;
        }

        /// <summary>
        /// Allow the user to build only signals; any other selection is marked invalid.
        /// </summary>
        internal void AllowOnlySignalReplace()
        {
            if(Main.World.Build_mode && Main.World.build_data.Items.Count > 0 && Main.World.build_data.Items[0].world_user is not RailSignalUser)
            {
                for (int i = 0; i < Main.World.build_data.Items.Count; i++)
                {
                    Main.World.build_data.Items[i].invalid = true;
                }
            }
        }

        /// <summary>
        /// Get all the unlockables for the current step.
        /// </summary>
        private void GetUnlockables()
        {
            for (int i = 0; i < Main.World.threshold.Warehouses.Length; i++)
            {
                Main.World.threshold.Warehouses[i].Lock();
            }

            // The basic signal is unlocked from FirstSignal through Intersection and in the
            // ObjRail and ObjMix stages.
            if ((step >= Steps.FirstSignal && step < Steps.ChainTest) || step == Steps.ObjRail || step == Steps.ObjMix)
            {
                Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Unlock();
            }
            else
            {
                Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_signal"].Threshold_id].Lock();
            }

            // The chain signal is unlocked from ChainIntro on, except in ObjRail.
            if (step >= Steps.ChainIntro && step != Steps.ObjRail)
            {
                Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_chain_signal"].Threshold_id].Unlock();
            }
            else
            {
                Main.World.threshold.Rail_signals[Main.data.RailSignals["rail_chain_signal"].Threshold_id].Lock();
            }

            BuildHud.OnUnlock();
        }

        /// <summary>
        /// Select the step class to display.
        /// </summary>
        private void SelectStep()
        {
            // The stage classes take ranges in the enum order, so adding a step means checking
            // these bounds.
            if (step <= Steps.TwoWay)
            {
                current = new SignalsRailTutorial(this);
            }
            else if (step <= Steps.Station)
            {
                current = new SignalsChainTutorial(this);
            }
            else if (step <= Steps.End)
            {
                current = new SignalsEndTutorial(this);
            }
            else
            {
                Disable();
            }
        }

        /// <summary>
        /// The signals tutorial system steps enumerator.
        /// </summary>
        internal enum Steps
        {
            /// <summary>
            /// Order matters: comparisons such as step &lt;= TwoWay and step &gt; End depend on
            /// these positions.
            /// </summary>
            Introduction, TwoTrains, FirstSignal, Segment, Circle, TwoWay,
            ChainIntro, Chaining, Intersection, ChainTest,
            Station, ObjRail, ObjChain, ObjMix,
            End
        }
    }
}
