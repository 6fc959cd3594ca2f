/*
 * Runs the three station steps, StationInfo through StationPlatforms, the same way as the
 * residence steps: each tooltip's action increments system.step and GetNextTask builds the next
 * tooltip. The info step only explains. The reach step asks for a small station. The platforms
 * step asks for a platform and, once it is built, rewires two existing routes to call at
 * stations[0].
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using STMG;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.Tutorial
{
    class VillageStationTutorial : LinearTutorialBase
    {
        VillageTutorialSystem system;

        public VillageStationTutorial(VillageTutorialSystem system)
        {
            this.system = system;
            StartAtACenter();
            GetNextTask();
        }

        public override bool Finished()
        {
            // Same rule as the residence tutorial, applied to the station range.
            return (system.step < VillageTutorialSystem.Steps.StationInfo || system.step > VillageTutorialSystem.Steps.StationPlatforms) ? tooltip == null : false;
        }

        protected override void GetNextTask()
        {
            // These are separate ifs rather than else-if. None of these methods changes step, so
            // at most one of them runs.
            if (system.step == VillageTutorialSystem.Steps.StationInfo) GetInfo();
            if (system.step == VillageTutorialSystem.Steps.StationReach) GetReach();
            if (system.step == VillageTutorialSystem.Steps.StationPlatforms) GetPlatforms();

            tooltip?.Show();
        }

        void GetInfo()
        {
            Main.World.build_data.BlockBuild();
            // Station selection is switched on here, ahead of SetLimitations, which only enables
            // it after StationInfo.
            Main.World.Limitations.S_stations = true;

            tooltip = new(() =>
            {
                system.step++;
            }, 200);

            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_station_info"));
            // This step has no task and adds the next/back buttons unconditionally.
            tooltip.AddNextBackButtons(system.GoBack);
        }

        void GetReach()
        {
            BuildHud.List_type = BuildHud.ListType.Logistics;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            if (system.last_finished_step < system.step)
                Main.World.build_data.limitation = system.Curation.Get("station_village", out _);

            // Places this tooltip at x 100 and half the window height instead of the default
            // position.
            var point = new Vector2(100,Main.window.GHeight/2f);
            tooltip = new(() =>
            {
                system.step++;
            }, 200, point);

            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_station_reach"));

            tooltip.AddFakeGif(1, 0.2f, new string[]
                {
                    Loading.GetTutorialImage("station_village_01.png"),
                    Loading.GetTutorialImage("station_village_02.png"),
                });

            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.Station, Main.data.Stations["small_station"]);
                tooltip.SetTasks(new TutorialTask(GetReachText, LimitationIsBuilt));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        string GetReachText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) return Main.data.Localization.GetTutorial("zoom_out_of_map");

            return Main.data.Localization.GetTutorial("village_station_reach_task");
        }

        void GetPlatforms()
        {
            // Selects and tracks stations[0] unless it is already the selected parent.
            if (Main.World.selected.User_parent != Main.World.stations[0]) Main.World.selected.SelectAndTrack(Main.World.stations[0]);
            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            if (system.last_finished_step < system.step)
                Main.World.build_data.limitation = system.Curation.Get("station_village_platforms", out _);

            tooltip = new(() =>
            {
                system.step++;
            }, 200);
            
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_station_platforms"));

            tooltip.AddFakeGif(1, 0.2f, new string[]
                {
                    Loading.GetTutorialImage("station_load_01.png"),
                    Loading.GetTutorialImage("station_load_02.png"),
                });

            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.StationPlatform, Main.data.StationPlatforms["small_station_platform"]);
                tooltip.SetTasks(new TutorialTask(GetPlatformsText, PlatformsCompleted));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        bool PlatformsCompleted()
        {
            // The route edits happen in the same call that first reports the platform limitation
            // as built.
            if (!LimitationIsBuilt()) return false;

            var route = Main.World.routes[1];
            // Route 1 gets the station as an unload stop with CargoCondition(0, true). That
            // condition passes once the counted wagons average zero fill, or when no wagon is
            // counted. The node at index 2 also gets a WaitCondition(20).
            route.AddRoutePoint(Main.World.stations[0], new World.TrainData.CargoCondition(0,true),World.TrainData.TrainRouteNode.Action.Unload);
            route[2].AddCondition(new World.TrainData.WaitCondition(20));

            route = Main.World.routes[2];
            route.AddRoutePoint(Main.World.stations[0], new World.TrainData.WaitCondition(20),World.TrainData.TrainRouteNode.Action.Swap);
            // Example: a two-stop route [A, B] becomes [A, B, S] after the append. Swap(0,2) gives
            // [S, B, A] and Swap(1,2) gives [S, A, B], which moves the station to the front and
            // keeps A before B. The first user is then set to node 0.
            route.Swap(0,2);
            route.Swap(1,2);
            route.Users[0].SetRouteNode(0);

            return true;
        }

        string GetPlatformsText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) return Main.data.Localization.GetTutorial("zoom_out_of_map");
            // Until stations[0] is selected, the text names it through {name}.
            if (Main.World.selected.User_parent != Main.World.stations[0]) return Main.data.Localization.GetTutorial("village_station_select")
                    .Replace("{name}",Main.World.stations[0].Name);

            return Main.data.Localization.GetTutorial("village_station_platforms_task");
        }
    }
}
