/*
 * Kinds of world users, from 0 (Rails) to 30 (ManMade). The list overlaps BuildID but adds Wagon,
 * Structure, Mountain, RailBridgeRamp and BridgeRamp, and it has no Train, Blueprint, Upgrade,
 * Pollution or Tile.
 */
namespace Sweet_Transit.World.User
{
    public enum UserID
    {
        Rails,
        Wagon,
        StationPlatform,
        Structure,
        Station,
        Factory,
        RailSignal,
        TrainDepot,
        Road,
        CityHall,
        CityBuilding,
        Tree,
        Deposit,
        FactoryExpansion,
        Plantation,
        ResidentialBuilding,
        CommercialBuilding,
        ServiceBuilding,
        CityDecoration,
        Mountain,
        RailBridgeRamp,
        RailBridge,
        Warehouse,
        WarehouseExpansion,
        Bridge,
        BridgeRamp,
        Deco,
        CityStorage,
        DistributionCenter,
        TrainSpawner,
        ManMade
    }
}
