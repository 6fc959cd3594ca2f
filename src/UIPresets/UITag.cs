namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// Tags used to find UI elements. The enum is short-based, so there is room for at most 32767
    /// positive tags.
    /// </summary>
    public enum UITag : short
    {
        /// <summary>
        /// The member order sets the numeric values, so appending is safer than inserting.
        /// </summary>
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
        // Tags the tutorials look for.
        AboutTrainsPresets,
        building_city_hall,
        building_desk,
        building_desk_can_curate,
        building_placement,
        Goods,
        hud_info,
        List,
        ProductionPanels,
        scenarios,
        StationContext,
        StationPeopleTransfer,
        TPresetsUis1,
        TPresetsUis2,
        TPresetsUis3,
        TPresetsUis4,
        TPresetsUis9,
        Trains,
        TRoute2,
        TRoute3,
        TRoute4,
        TRoute7,
        TRoute8,
        UIBar,
        UIProblemSelection,
        CityPopup
    }
}
