/*
 * Identifiers for UI controls, stored as short. The distinct members are numbered from 0 to 25 in
 * order. The second block only adds extra names for existing values, so it creates no new tags.
 */
namespace Sweet_Transit.UIPresets
{
    public enum UITag : short
    {
        SelectionUI,
        SelectionName,
        TrainColor,
        TrainRoute,
        RouteNew,
        RouteName,
        RouteAddDestination,
        RouteAction,
        RouteAddCondition,
        ContextUI,
        ResidenceServices,
        ResidenceGoods,
        Attractiveness,
        WarehouseGoods,
        FactoryOutput,
        DepotAddTrain,
        DepotEditTrain,
        PresetsRoute,
        PresetsBuild,
        PresetsNew,
        InfoWealth,
        TravelToggle,
        Upgrade,
        ScenarioPlay,
        // Tags the tutorials look for; the game tags no people-transfer control.
        StationPeopleTransfer,
        // The build list's upgrade tool.
        building_city_hall,
        // The tutorials' names for the controls tagged above.
        AboutTrainsPresets = SelectionUI,
        /// <summary>
        /// building_desk shares the value 9 with ContextUI, so a check for either name matches the
        /// same control.
        /// </summary>
        building_desk = ContextUI,
        building_desk_can_curate = Attractiveness,
        building_placement = SelectionUI,
        Goods = WarehouseGoods,
        hud_info = InfoWealth,
        /// <summary>
        /// SelectionUI (0) also goes by AboutTrainsPresets, building_placement, List and UIBar. A
        /// switch cannot have case labels for two of these names, because they are the same
        /// constant.
        /// </summary>
        List = SelectionUI,
        ProductionPanels = FactoryOutput,
        scenarios = ScenarioPlay,
        StationContext = ContextUI,
        TPresetsUis1 = DepotAddTrain,
        TPresetsUis2 = DepotEditTrain,
        TPresetsUis3 = PresetsRoute,
        TPresetsUis4 = PresetsBuild,
        /// <summary>
        /// TPresetsUis1 and TPresetsUis9 both equal DepotAddTrain (15).
        /// </summary>
        TPresetsUis9 = DepotAddTrain,
        Trains = TrainRoute,
        TRoute2 = RouteNew,
        TRoute3 = RouteName,
        TRoute4 = RouteAddDestination,
        TRoute7 = RouteAction,
        TRoute8 = RouteAddCondition,
        UIBar = SelectionUI,
        UIProblemSelection = ContextUI,
        /// <summary>
        /// ContextUI (9) has four aliases here. Converting such a value to a string returns one of
        /// its names, which need not be the one written in the code.
        /// </summary>
        CityPopup = ContextUI
    }
}
