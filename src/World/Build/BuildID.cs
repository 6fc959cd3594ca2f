/*
 * Kinds of things the build system handles, from trains and rails to city buildings, tiles, trees
 * and decorations, numbered 0 to 30 in declaration order.
 */
namespace Sweet_Transit.World.Build
{
    public enum BuildID
    {
        /// <summary>
        /// The order differs from UserID, so casting one enum to the other by number mismatches
        /// them. For example, BuildID.Train is 0 while UserID 0 is Rails.
        /// </summary>
        Train,
        RailSignal,
        TrainSpawner,
        Rails,
        RailBridge,
        Blueprint,
        StationPlatform,
        ManMade,
        Station,
        TrainDepot,
        Deposit,
        Factory,
        FactoryExpansion,
        Plantation,
        DistributionCenter,
        CityHall,
        CityBuilding,
        ResidentialBuilding,
        CommercialBuilding,
        ServiceBuilding,
        Road,
        CityStorage,
        CityDecoration,
        Upgrade,
        Warehouse,
        WarehouseExpansion,
        Bridge,
        Pollution,
        Tile,
        Tree,
        Deco
    }
}
