/*
 * Chooses one city-building advice tooltip, covering city halls, first houses, roads, services,
 * city production, storage and attractiveness. Get runs the Can checks in a fixed priority order
 * and wraps the first match in an AdvisorBasics, which runs the setup and shows the tooltip. Most
 * checks look only at the first city in Main.World.cities. Most setups call Prepare first, so that
 * this city is selected and the build HUD shows its selection list. Each tooltip's callback sets
 * its flag in system.data, and the storage tip also needs the city production flag.
 */
using STVisual.Shapes;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Tutorial
{
    public static class AdvisorCity
    {
        public static ILinearTutorial Get(AdvisorTutorialSystem system)
        {
            if (CanGetHall(system)) return new AdvisorBasics(system, GetHall);
            if (CanGetResidence(system)) return new AdvisorBasics(system, GetResidence);
            if (CanGetRoad(system)) return new AdvisorBasics(system, GetRoad);
            if (CanGetServices(system)) return new AdvisorBasics(system, GetServices);
            if (CanGetCityProduction(system)) return new AdvisorBasics(system, GetCityProduction);
            if (CanGetStorage(system)) return new AdvisorBasics(system, GetStorage);
            if (CanGetAttractiveness(system)) return new AdvisorBasics(system, GetAttractiveness);
            return null;
        }

        /// <summary>
        /// Fires when the city hall build tool is active for placing, not for removing.
        /// </summary>
        private static bool CanGetHall(AdvisorTutorialSystem system) =>
            !system.data.hall &&
            Main.World.Build_mode && 
            Main.World.build_data.Build_id == BuildID.CityHall && 
            !Main.World.build_data.Remove_mode;
        private static void GetHall(AdvisorBasics advisor)
        {
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.hall = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_hall"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
        }

        /// <summary>
        /// Applies only when there is exactly one city and it has no buildings yet.
        /// </summary>
        private static bool CanGetResidence(AdvisorTutorialSystem system) => 
            !system.data.residence &&
            Main.World.cities.count == 1 &&
            Main.World.cities.GetFirst().Buildings == 0;
        private static void GetResidence(AdvisorBasics advisor)
        {
            Prepare();
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.residence = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_residence"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            // Passes the residential build ID and the "laborer_residential" entity to the curation
            // help.
            advisor.Tooltip.AddCurationHelp(BuildID.ResidentialBuilding,
                Main.data.ResidentialBuildings["laborer_residential"]);
        }

        /// <summary>
        /// Needs exactly one city with at least 30 buildings and at least one reported road
        /// problem.
        /// </summary>
        private static bool CanGetRoad(AdvisorTutorialSystem system) =>
            !system.data.road && 
            Main.World.cities.count == 1 &&
            Main.World.cities.GetFirst().Buildings >= 30 &&
            Main.World.Problems.Road.Count() > 0;
        private static void GetRoad(AdvisorBasics advisor)
        {
            Prepare();
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.road = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("build_road"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            advisor.Tooltip.AddCurationHelp(BuildID.Road,
                Main.data.Roads["dirt_road"]);
        }

        private static bool CanGetServices(AdvisorTutorialSystem system)
        {
            // The count check runs before GetFirst is called. The tip also needs the water tower
            // data to exist, be unlocked for the first city, and have none built yet.
            if (system.data.services || Main.World.cities.count == 0) return false;
            ServiceBuildingEntity water = Main.data.ServiceBuildings["water_tower"];
            CityHallUser city = Main.World.cities.GetFirst();
            // water != null is tested before its Threshold_id is used to index the table.
            return water != null && city.Threshold.Service_buildings[water.Threshold_id].Unlocked &&
                city.Threshold.Service_buildings[water.Threshold_id].Built == 0;
        }
        private static void GetServices(AdvisorBasics advisor)
        {
            Prepare();
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.services = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_services"));
            advisor.Tooltip.AddFakeGif(1, 0.2f, new string[] { 
                Loading.GetTutorialImage("service_01.png"), Loading.GetTutorialImage("service_02.png") });
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            advisor.Tooltip.AddCurationHelp(BuildID.ServiceBuilding,
                Main.data.ServiceBuildings["water_tower"]);
        }

        private static bool CanGetCityProduction(AdvisorTutorialSystem system)
        {
            // Held back during build mode. Otherwise it applies the same unlocked-but-unbuilt test
            // as the services tip, using the fishing dock.
            if (Main.World.Build_mode || system.data.city_prod || Main.World.cities.count == 0) return false;
            CommercialBuildingEntity fishing_dock = Main.data.CommercialBuildings["fishing_dock"];
            CityHallUser city = Main.World.cities.GetFirst();
            return fishing_dock != null && city.Threshold.Commercial_buildings[fishing_dock.Threshold_id].Unlocked && 
                city.Threshold.Commercial_buildings[fishing_dock.Threshold_id].Built == 0;
        }
        private static void GetCityProduction(AdvisorBasics advisor)
        {
            Prepare();
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.city_prod = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_city_prod"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            advisor.Tooltip.AddCurationHelp(BuildID.CommercialBuilding,
                Main.data.CommercialBuildings["fishing_dock"]);
        }

        /// <summary>
        /// Waits for the city production flag, so it can only follow that tip, and also needs a
        /// storage problem.
        /// </summary>
        private static bool CanGetStorage(AdvisorTutorialSystem system) =>
            system.data.city_prod && !system.data.storage &&
            Main.World.Problems.Storage.Count() > 0;
        private static void GetStorage(AdvisorBasics advisor)
        {
            Prepare();
            string text = Main.data.Localization.GetTutorial("village_storage");
            // Fills both hotkey placeholders with the keys bound to build options P and O.
            text = text.Replace("{hotkey_a}", Main.keys.GetKey(GameOptions.TagID.BuildOption_P));
            text = text.Replace("{hotkey_b}", Main.keys.GetKey(GameOptions.TagID.BuildOption_O));
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.storage = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(text);
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();

            // The count check keeps GetTheNextProblem from being called on an empty problem list.
            if (Main.World.Problems.Storage.Count() > 0) advisor.Tooltip.AttachArrow(Main.World.Problems.Storage.GetTheNextProblem());
            advisor.Tooltip.AddCurationHelp(BuildID.CityStorage,
                Main.data.CityStorage["storage_small"]);
        }

        /// <summary>
        /// Fires while the first city's attractiveness is negative. An attractiveness of exactly
        /// zero does not count.
        /// </summary>
        private static bool CanGetAttractiveness(AdvisorTutorialSystem system) =>
            !system.data.attractiveness && Main.World.cities.count > 0 &&
            Main.World.cities.GetFirst().attractiveness < 0;
        private static void GetAttractiveness(AdvisorBasics advisor)
        {
            Prepare();

            // Clears the placement animation and highlights the curation part of the building
            // desk.
            Main.ui.GetTagged((short)UITag.building_placement)?.ClearAnimation();
            UIFocus.TryShow(UITag.building_desk_can_curate);

            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.attractiveness = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_attractiveness"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            // The arrow points at the first city, with the count check guarding GetFirst.
            if (Main.World.cities.count > 0) advisor.Tooltip.AttachArrow(Main.World.cities.GetFirst());
        }

        /// <summary>
        /// Public helper used by the setups here. It returns without changes when there is no city.
        /// </summary>
        public static void Prepare()
        {
            if (Main.World.cities.count == 0) return;
            CityHallUser city = Main.World.cities.GetFirst();
            // Selects the first city only when it is not already the selected parent, which avoids
            // a redundant Select call.
            if (Main.World.selected.User_parent != city) Main.World.selected.Select(city);
            // Switches the build HUD to its selection list and reopens it, then finishes the
            // build-list animation.
            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();
        }
    }
}
