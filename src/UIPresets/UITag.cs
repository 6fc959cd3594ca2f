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
        ScenarioPlay
    }
}
