/*
 * Runs the expansion part of a tutorial as a chain of tooltip boxes, one per step from Problem
 * through Separate, with the current step held in a shared ExpansionTutorialSystem. GetNextTask
 * reads that step and builds the matching box; each box's continue callback increments
 * system.step. A box shows text and images, and on a step's first visit (last_finished_step below
 * step) it also restricts building through build_data.limitation and attaches a task: a text
 * function paired with a completion check. Once the rails are built, the world is saved into
 * system.save, which enables a restart button on the later rail steps that reloads that save.
 */
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial {
    class ExpansionRailsTutorial : LinearTutorialBase {
        /// <summary>
        /// Shared with the rest of the expansion tutorial; step, last_finished_step, save and
        /// Curation are all read and written here.
        /// </summary>
        ExpansionTutorialSystem system;

        public ExpansionRailsTutorial(ExpansionTutorialSystem system) {
            this.system = system;
            StartAtACenter();
            // Builds the box for whatever step the shared system is already on, so a tutorial
            // resumed mid-way starts at the right box.
            GetNextTask();
        }

        /// <summary>
        /// Relies on the numeric order of the Steps enum: true only when step lies outside
        /// Problem..Separate and no box remains. For example, step Separate gives false even with
        /// no tooltip, and a step past Separate still gives false until tooltip is null.
        /// </summary>
        public override bool Finished() {
            return (system.step < ExpansionTutorialSystem.Steps.Problem 
                || system.step > ExpansionTutorialSystem.Steps.Separate)
                && tooltip == null;
        }

        /// <summary>
        /// Steps outside the handled range match no branch and leave tooltip as it was, which may
        /// be null, hence the null-conditional Show.
        /// </summary>
        protected override void GetNextTask() {
            if (system.step == ExpansionTutorialSystem.Steps.Problem) GetProblem();
            else if (system.step == ExpansionTutorialSystem.Steps.Station) GetStation();
            else if (system.step == ExpansionTutorialSystem.Steps.Platforms) GetPlatforms();
            else if (system.step == ExpansionTutorialSystem.Steps.Rails) GetRails();
            else if (system.step == ExpansionTutorialSystem.Steps.RailsStart) GetRailsStart();
            else if (system.step == ExpansionTutorialSystem.Steps.RailsEnd) GetRailsEnd();
            else if (system.step == ExpansionTutorialSystem.Steps.Separate) GetSeparate();
            tooltip?.Show();
        }

        void GetProblem() {
            // Leaves build mode first, so the Problem box is read with no build tool active.
            if (Main.World.Build_mode) {
                Main.World.ToggleBuildMode();
            }

            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_problem"));
            // Only this first box uses the unconditional next/back buttons; the later steps use
            // AddNextBackButtonsIfInvalid.
            tooltip.AddNextBackButtons(system.GoBack);
        }

        void GetStation() {
            BuildHud.List_type = BuildHud.ListType.Logistics;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            // Points the box at x = 100 and the vertical middle of the window; for a 1080-high
            // window that is (100, 540).
            var aim = new Microsoft.Xna.Framework.Vector2(100, Main.window.GHeight / 2f);
            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200, aim);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_station"));
            tooltip.AddFakeGif(1, 0.2f,
                GameData.Loading.GetTutorialImage("station_village_01.png"),
                GameData.Loading.GetTutorialImage("station_village_02.png")
            );
            // Only a step not yet finished gets the build limitation and a task, so going back to
            // a completed step shows just the explanation.
            if (system.last_finished_step < system.step) {
                Main.World.build_data.limitation = system.Curation.Get("station", out _);
                tooltip.AddCurationHelp(BuildID.Station, Main.data.Stations["small_station"]);
                tooltip.SetTasks(
                    new TutorialTask(GetStationText, StationCompleted)
                );
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        string GetStationText() {
            // The zoom hint takes priority over the task text whenever the camera zoom is below
            // the map threshold; the other text functions below follow the same order.
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            }
            return Main.data.Localization.GetTutorial("village_station_reach_task");
        }

        /// <summary>
        /// Once the limited build exists, the newest station is named and selected, which puts it
        /// in place for the Platforms step that follows.
        /// </summary>
        bool StationCompleted() {
            if (!LimitationIsBuilt()) return false;
            Main.World.stations.GetLast().SetName("Wood 2");
            Main.World.selected.Deselect();
            Main.World.selected.Select(Main.World.stations.GetLast());
            return true;
        }

        void GetPlatforms() {
            if (system.last_finished_step < system.step) {
                // Re-selects the newest station if the selection has moved, then opens the
                // Selection list, where the platform build is offered.
                if (Main.World.selected.User_parent != Main.World.stations.GetLast()) {
                    Main.World.selected.Select(Main.World.stations.GetLast());
                }
                BuildHud.List_type = BuildHud.ListType.Selection;
                BuildHud.Reopen();
                BuildListUI.FinishAnimation();
            }

            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_platforms"));
            tooltip.AddFakeGif(1, 0.2f,
                GameData.Loading.GetTutorialImage("station_load_01.png"),
                GameData.Loading.GetTutorialImage("station_load_02.png")
            );
            if (system.last_finished_step < system.step) {
                Main.World.build_data.limitation = system.Curation.Get("station_platforms", out _);
                tooltip.AddCurationHelp(BuildID.StationPlatform, Main.data.StationPlatforms["small_station_platform"]);
                // Unlike the station step, the check is LimitationIsBuilt alone, with no side
                // effects on completion.
                tooltip.SetTasks(
                    new TutorialTask(GetPlatformsText, LimitationIsBuilt)
                );
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        string GetPlatformsText() {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            }
            StationUser station = Main.World.stations.GetLast();
            if (Main.World.selected.User_parent != station) {
                // Fills the {name} placeholder with the newest station's name, telling the player
                // which station to select.
                return Main.data.Localization.GetTutorial("village_station_select").Replace("{name}", station.Name);
            }
            return Main.data.Localization.GetTutorial("village_station_platforms_task");
        }

        void GetRails() {
            BuildHud.List_type = BuildHud.ListType.Logistics;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_rails_middle"));
            if (system.last_finished_step < system.step) {
                Main.World.build_data.limitation = system.Curation.Get("station_rails", out _);
                tooltip.AddCurationHelp(BuildID.Rails, Main.data.Rails["rails"]);
                tooltip.SetTasks(
                    new TutorialTask(GetRailsText, RailsCompleted)
                );
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        string GetRailsText() {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            }
            return Main.data.Localization.GetTutorial("expansion_rails_task");
        }

        /// <summary>
        /// On completion, records the "rails" build in the curation and stores a save of the
        /// current world; that save is what enables the restart buttons in the later rail steps.
        /// </summary>
        bool RailsCompleted() {
            if (!LimitationIsBuilt()) return false;
            system.Curation.Build("rails");
            system.save = WorldMaker.GetSave(Main.World);
            return true;
        }

        void GetRailsStart() {
            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_rails_start"));                
            if (system.last_finished_step < system.step) {
                // Finds rail pieces at fixed map positions; if either one is null, the task counts
                // as done at once (see RailsStartCompleted).
                IRailsUser _rail_start = WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(155, 162)).GetRailsUser(1);
                IRailsUser _rail_end = WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(157, 151)).GetRailsUser();

                TutorialTask task = new(GetRailsText, () => {
                    return RailsStartCompleted(_rail_start, _rail_end);
                });
                // Arrows mark the two connection points the player has to join; each arrow is
                // added only when its rail was found.
                if (_rail_start != null) tooltip.AttachArrow(_rail_start.Connection_end.Position);
                if (_rail_end != null) tooltip.AttachArrow(_rail_end.Connection_end.Position, false);

                tooltip.SetTasks(task);
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            // The restart button appears only after a save exists. Its click does not reload
            // directly; it queues RestartRails on Main.OnUpdateStart.
            if (system.save != null) {
                tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => {
                    Main.OnUpdateStart += RestartRails;
                });
            }
        }

        /// <summary>
        /// Done when the pathfinder finds a route from start's Connection_end to end. Until then,
        /// the limitation is an empty array while build mode is on with a tool other than rails,
        /// and null otherwise.
        /// </summary>
        bool RailsStartCompleted(IRailsUser start, IRailsUser end) {
            if (start == null || end == null) return true;
            var nodes = TrainData.TrainPathFinding.PathFind(null, start.Connection_end, end, null);
            if (nodes != null) {
                return true;
            }

            if (Main.World.Build_mode && Main.World.build_data.Build_id != BuildID.Rails) {
                Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(0);
            } else Main.World.build_data.limitation = null;
            return false;
        }

        void GetRailsEnd() {
            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_rails_end"));
            if (system.last_finished_step < system.step) {
                IRailsUser _rail_start = WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(157, 146)).GetRailsUser();
                IRailsUser _rail_end = WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(148, 146)).GetRailsUser(1);

                TutorialTask task = new(GetRailsText, () => {
                    return RailsEndCompleted(_rail_start, _rail_end);
                });
                if (_rail_start != null) tooltip.AttachArrow(_rail_start.Connection_start.Position);
                if (_rail_end != null) tooltip.AttachArrow(_rail_end.Connection_end.Position, false);

                tooltip.SetTasks(task);
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            if (system.save != null) {
                tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => {
                    Main.OnUpdateStart += RestartRails;
                });
            }
        }

        /// <summary>
        /// Same as RailsStartCompleted, except that the search starts from start's
        /// Connection_start, so the route is checked leaving the other side of the first rail.
        /// </summary>
        bool RailsEndCompleted(IRailsUser start, IRailsUser end) {
            if (start == null || end == null) return true;
            var nodes = TrainData.TrainPathFinding.PathFind(null, start.Connection_start, end, null);
            if (nodes != null) {
                return true;
            }

            if (Main.World.Build_mode && Main.World.build_data.Build_id != BuildID.Rails) {
                Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(0);
            } else Main.World.build_data.limitation = null;
            return false;
        }

        void GetSeparate() {
            BuildHud.List_type = BuildHud.ListType.Logistics;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            tooltip = new TutorialBoxUI(() => {
                system.step++;
            }, 200);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_separate"));            
            tooltip.AddFakeGif(1, 0.2f,
                GameData.Loading.GetTutorialImage("separate_01.png"),
                GameData.Loading.GetTutorialImage("separate_02.png")
            );

            if (system.last_finished_step < system.step) {
                // Three rail pieces in order, first, middle and last; the check below compares
                // them in pairs.
                IRailsUser[] _rails = {
                    WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(155, 162)).GetRailsUser(1),
                    WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(157, 148)).GetRailsUser(),
                    WorldChunkHandler.GetUser(new Microsoft.Xna.Framework.Point(148, 146)).GetRailsUser(1)
                };

                // Turns on the display of signal segments while this step runs; it is turned off
                // again only when the separation succeeds.
                RailsUser.Show_segments = true;

                TutorialTask task = new(GetSeparateText, () => {
                    return SeparateCompleted(_rails);
                });
                tooltip.AddCurationHelp(BuildID.RailSignal, Main.data.RailSignals["rail_signal"]);
                tooltip.SetTasks(task);
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            if (system.save != null) {
                tooltip.AddSkipButton(Main.data.Localization.GetTutorial("restart"), () => {
                    Main.OnUpdateStart += RestartRails;
                });
            }
        }

        string GetSeparateText() {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) {
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            }
            return Main.data.Localization.GetTutorial("expansion_separate_task");
        }

        /// <summary>
        /// A null rail ends the check as passed. Otherwise the Connection_end segments of each
        /// neighbouring pair must differ. For example, with signals only between rails[0] and
        /// rails[1], rails[1] and rails[2] still share a segment, so the check fails. Routes from
        /// rails[0] to rails[1] and from rails[1] to rails[2] must also exist, so a signal layout
        /// that cuts the track also fails.
        /// </summary>
        bool SeparateCompleted(IRailsUser[] rails) {
            bool separated = true;

            for (int i = 0; i < rails.Length; i++) {
                if (rails[i] == null) return true;
                if (i > 0) {
                    if (rails[i].Connection_end.signal_segment == rails[i - 1].Connection_end.signal_segment) {
                        separated = false;
                    }
                }
            }

            if (separated) {
                var nodes = TrainData.TrainPathFinding.PathFind(null, rails[0].Connection_end, rails[1], null);

                if (nodes == null) separated = false;
                else {
                    nodes = TrainData.TrainPathFinding.PathFind(null, rails[1].Connection_start, rails[2], null);
                    if (nodes == null) separated = false;
                }
            }

            // On success, the segment display is switched off and the build history is cleared
            // before reporting completion.
            if (separated) {
                RailsUser.Show_segments = false;
                rails[1].Connection_start.signal_segment.Segment.GetColor();

                Main.World.build_data.history.Clear();
                return separated;
            }

            // On failure, the middle rail's segment is highlighted, and the limitation follows the
            // same rule as the rail steps, but for the signal tool.
            rails[1].Connection_start.signal_segment.Segment.HighlightColor();

            if (Main.World.Build_mode && Main.World.build_data.Build_id != BuildID.RailSignal) {
                Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(0);
            } else Main.World.build_data.limitation = null;
            return separated;
        }

        /// <summary>
        /// Sets step to RailsStart and last_finished_step to Rails, so RailsStart counts as
        /// unfinished and its task and arrows are attached again. The decoded save is then loaded
        /// and the shared system handed to the new world through SetTutorial.
        /// </summary>
        void RestartRails() {
            system.step = ExpansionTutorialSystem.Steps.RailsStart;
            system.last_finished_step = ExpansionTutorialSystem.Steps.Rails;

            WorldMaker.Load(new STMG.Utility.ReadingStream(
                WorldMaker.Decode(system.save)
            ));
            Main.World.SetTutorial(system);
        }
    }
}
