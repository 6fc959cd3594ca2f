/*
 * Maps a definition type name to the entity class that loads it, and creates an empty instance of
 * that class. GetType does the lookup with a string switch. GetEntity reflects over the returned
 * Type to call its parameterless constructor, so the two work together when a definition names its
 * kind and a fresh object is needed before Load fills it. Any name not listed ends in a loading
 * exception rather than a null result.
 */
using System;

namespace Sweet_Transit.Entity
{
    public static class EntityByName
    {
        /// <summary>
        /// Builds a blank entity for the given type name by looking up the Type and invoking its
        /// public parameterless constructor through reflection. The object comes back unloaded, so
        /// the caller still has to run Load with the definition. Every mapped class needs such a
        /// constructor, because GetConstructor yields null when none matches the empty parameter
        /// list.
        /// </summary>
        public static EntityBase GetEntity(string name)
        {
            return (EntityBase)GetType(name).GetConstructor(Array.Empty<Type>()).Invoke(null);
        }

        /// <summary>
        /// Resolves a type name to a Type. Matching is exact and case-sensitive, so "tile", or "
        /// Tile" with a leading space, does not find TileEntity.
        /// </summary>
        public static Type GetType(string name)
        {
            // Several keys differ from their class names: "TrainWagon" gives WagonEntity,
            // "TileOutOfMap" gives OutOfMapEntity and "CargoGraphics" gives CargoDrawEntity.
            // Supporting a new kind means adding a case here with the exact key that callers pass.
            switch (name)
            {
                case "Tile":
                    return typeof(TileEntity);
                case "UI":
                    return typeof(UIEntity);
                case "DayTime":
                    return typeof(DayTimeEntity);
                // The key and the class name differ here; "AdvancedTerrain" resolves to
                // ATGenerationEntity.
                case "AdvancedTerrain":
                    return typeof(ATGenerationEntity);
                case "TileOutOfMap":
                    return typeof(OutOfMapEntity);
                case "Rails":
                    return typeof(RailsEntity);
                case "TrainWagon":
                    return typeof(WagonEntity);
                case "RailsUI":
                    return typeof(RailsUIEntity);
                case "StationPlatform":
                    return typeof(StationPlatformEntity);
                case "ManMadeDecor":
                    return typeof(ManMadeDecorEntity);
                case "Structure":
                    return typeof(StructureEntity);
                case "Station":
                    return typeof(StationEntity);
                case "Factory":
                    return typeof(FactoryEntity);
                case "Goods":
                    return typeof(GoodsEntity);
                case "RailSignal":
                    return typeof(RailSignalEntity);
                case "Panel":
                    return typeof(PanelEntity);
                case "TrainDepot":
                    return typeof(TrainDepotEntity);
                case "CityBuilding":
                    return typeof(CityBuildingEntity);
                case "CityHall":
                    return typeof(CityHallEntity);
                case "Tree":
                    return typeof(TreeEntity);
                case "Deco":
                    return typeof(DecoEntity);
                case "Texture":
                    return typeof(TextureEntity);
                case "Deposit":
                    return typeof(DepositEntity);
                case "FactoryUpgrade":
                    return typeof(FactoryUpgradeEntity);
                case "FactoryExpansion":
                    return typeof(FactoryExpansionEntity);
                case "Plantation":
                    return typeof(PlantationEntity);
                case "ResidentialBuilding":
                    return typeof(ResidentialBuildingEntity);
                case "CommercialBuilding":
                    return typeof(CommercialBuildingEntity);
                case "ServiceBuilding":
                    return typeof(ServiceBuildingEntity);
                case "Road":
                    return typeof(RoadEntity);
                case "Service":
                    return typeof(ServiceEntity);
                case "CityDecoration":
                    return typeof(CityDecorationEntity);
                case "CityStorage":
                    return typeof(CityStorageEntity);
                case "Mountain":
                    return typeof(MountainEntity);
                case "RailBridge":
                    return typeof(RailBridgeEntity);
                case "Font":
                    return typeof(FontEntity);
                case "FreeFont":
                    return typeof(FreeFontEntity);
                case "People":
                    return typeof(PeopleEntity);
                case "Warehouse":
                    return typeof(WarehouseEntity);
                case "WarehouseExpansion":
                    return typeof(WarehouseExpansionEntity);
                case "DistributionCenter":
                    return typeof(DistributionCenterEntity);
                case "Shader":
                    return typeof(ShaderEntity);
                case "Filter":
                    return typeof(FilterEntity);
                case "Bridge":
                    return typeof(BridgeEntity);
                case "Threshold":
                    return typeof(ThresholdEntity);
                case "GameRules":
                    return typeof(GameRulesEntity);
                case "CargoGraphics":
                    return typeof(CargoDrawEntity);
                case "Biome":
                    return typeof(BiomeEntity);
                case "Song":
                    return typeof(SongEntity);
                case "Sound":
                    return typeof(SoundEntity);
                case "AmbienceSound":
                    return typeof(AmbienceSoundEntity);
                case "EngineSound":
                    return typeof(EngineSoundEntity);
                case "Particle":
                    return typeof(ParticleEntity);
                case "CityNames":
                    return typeof(CityNamesEntity);
                case "PopWorker":
                    return typeof(PopWorkerEntity);
                case "Animal":
                    return typeof(AnimalEntity);
                case "Blueprint":
                    return typeof(BlueprintEntity);
                case "SaveGame":
                    return typeof(SaveGameEntity);
                case "Scenario":
                    return typeof(ScenarioEntity);
            }
            // Reached for any unlisted name, including null, since a null switch value matches no
            // case. The message carries the name so the failing definition can be found; with null
            // it simply ends after the dash.
            throw new GameData.LoadingException("No type exists with this name - " + name);
        }
    }
}
