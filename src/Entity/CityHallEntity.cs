/*
 * Defines a city hall type: how far its city spreads, which building, road and bridge types it may
 * build, its upgrade path, population classes, storage and map icon colours. Load reads and clamps
 * the numbers and stores names as unresolved references. OnLoadEnd resolves them, flags the
 * upgrade target, and drops Build_next when it is not one of the hall's own types. CheckIntegrity
 * then validates the linked threshold, and the cost checks use the world's built count for this
 * hall type.
 */
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.Native;
using Sweet_Transit.World;
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using System.Text;

namespace Sweet_Transit.Entity
{
    public class CityHallEntity : StructureEntity
    {
        public bool can_be_upgraded_to = false;

        public float Chunk_radius { get; private set; }
        public float Chunk_radius_growth { get; private set; }
        public float Chunk_block_radius { get; private set; }

        public bool Block_cities { get; private set; }

        public EntityReference<CityHallEntity> Upgrade{ get; private set; }
        public int Upgrade_population { get; private set; }
        public EntityReference<ThresholdEntity> Threshold { get; private set; }

        public EntityReference<ResidentialBuildingEntity>[] Residences { get; private set; }
        public EntityReference<CommercialBuildingEntity>[] Commercial { get; private set; }
        public EntityReference<CityDecorationEntity>[] Decorations { get; private set; }
        public EntityReference<CityStorageEntity>[] Storages { get; private set; }
        public EntityReference<ServiceBuildingEntity>[] Services { get; private set; }
        public EntityReference<BridgeEntity>[] Bridges { get; private set; }
        public EntityReference<RoadEntity>[] Roads { get; private set; }

        public EntityReference<EntityWithCost> Build_next { get; private set; }

        public PopulationClass[] Population_classes { get; private set; }

        public GoodsContainerEntity[] Storage { get; private set; }

        public Color Map_color_icon_back { get; private set; }
        public Color Map_color_icon_trim { get; private set; }
        public Color Map_color_icon { get; private set; }

        public int Initial_people { get; private set; }
        public int Max_walkers { get; private set; }
        public int Attractiveness { get; private set; }

        public int Inhabitants_capacity { get; private set; }

        public ColorState State_tile { get; private set; }

        public CityHallEntity() { }

        /// <summary>
        /// Copies the threshold of the first city hall in Main.data, so city hall data must already
        /// be loaded; storage starts empty.
        /// </summary>
        public CityHallEntity(int width, int height) : base(width, height)
        {
            Storage = new GoodsContainerEntity[0];
            Threshold = Main.data.CityHalls[0].Threshold;
        }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            // Each of the three radii is clamped so that a negative definition value becomes zero.
            Chunk_radius = definition.GetFloat("chunk_radius", 0f);
            if(Chunk_radius < 0)
                Chunk_radius = 0;
            Chunk_radius_growth = definition.GetFloat("chunk_radius_growth", 0f);
            if(Chunk_radius_growth < 0)
                Chunk_radius_growth = 0;
            Chunk_block_radius = definition.GetFloat("chunk_block_radius", 0f);
            if(Chunk_block_radius < 0)
                Chunk_block_radius = 0;

            Block_cities = definition.GetBool("block_cities", false);

            Upgrade = new EntityReference<CityHallEntity>(definition.GetString("upgrade"));
            // Without upgrade_population, the value is 100.
            Upgrade_population = definition.GetInt("upgrade_population", 100);
            Threshold = new EntityReference<ThresholdEntity>(definition.GetString("threshold", ""));

            Residences = EntityReference<ResidentialBuildingEntity>.GetReferenceArray(definition.GetChild("Residences"));
            Commercial = EntityReference<CommercialBuildingEntity>.GetReferenceArray(definition.GetChild("Commercial"));
            Decorations = EntityReference<CityDecorationEntity>.GetReferenceArray(definition.GetChild("Decorations"));
            Storages = EntityReference<CityStorageEntity>.GetReferenceArray(definition.GetChild("StorageStructures"));
            Services = EntityReference<ServiceBuildingEntity>.GetReferenceArray(definition.GetChild("Services"));
            Bridges = EntityReference<BridgeEntity>.GetReferenceArray(definition.GetChild("Bridges"));
            Roads = EntityReference<RoadEntity>.GetReferenceArray(definition.GetChild("Roads"));

            Build_next = new EntityReference<EntityWithCost>(definition.GetString("build_next"));

            Population_classes = PopulationClass.Get(definition.GetChild("PopulationClasses"));

            Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));

            Map_color_icon_back = GameData.DefReader.DefValueUtility.GetColor(definition, "map_color_icon_back", Color.White);
            Map_color_icon_trim = GameData.DefReader.DefValueUtility.GetColor(definition, "map_color_icon_trim", Color.White);
            Map_color_icon = GameData.DefReader.DefValueUtility.GetColor(definition, "map_color_icon", Color.White);

            Initial_people = definition.GetInt("initial_people", 0);
            Max_walkers = definition.GetInt("max_walkers", 1024);
            // Rounded to nearest after scaling by 100, so 0.257 gives 26, while CityBuildingEntity
            // truncates the same input to 25.
            Attractiveness = (int)(definition.GetFloat("attractiveness", 0f) * 100 + 0.5f);
            Inhabitants_capacity = definition.GetInt("inhabitants_capacity", 0);

            State_tile = ColorState.GetStack(definition.GetString("state_tile", ""), data);

            // Clamped after the other reads: a negative max_walkers becomes zero, and a missing
            // one becomes 1024.
            if (Max_walkers < 0)
                Max_walkers = 0;
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);

            Upgrade.Get(data);
            Threshold.Get(data);

            // Sets the flag on the target hall, not on this one.
            if (Upgrade.Entity != null)
                Upgrade.Entity.can_be_upgraded_to = true;

            for (int i = 0; i < Storage.Length; i++)
                Storage[i].OnLoadEnd(data);

            // All seven lists are resolved before Build_next is checked, since Valid compares
            // against them.
            for (int i = 0; i < Residences.Length; i++)
                Residences[i].Get(data);
            for (int i = 0; i < Commercial.Length; i++)
                Commercial[i].Get(data);
            for (int i = 0; i < Decorations.Length; i++)
                Decorations[i].Get(data);
            for (int i = 0; i < Storages.Length; i++)
                Storages[i].Get(data);
            for (int i = 0; i < Services.Length; i++)
                Services[i].Get(data);
            for (int i = 0; i < Bridges.Length; i++)
                Bridges[i].Get(data);
            for (int i = 0; i < Roads.Length; i++)
                Roads[i].Get(data);

            Build_next.Get(data);

            // An unresolved Build_next, or one not listed by this hall, is replaced with a
            // reference to an empty name.
            if(Build_next.Entity == null || !Valid(Build_next.Entity))
                Build_next = new EntityReference<EntityWithCost>("");
        }

        /// <summary>
        /// Is the entity used in this city hall?
        /// </summary>
        public bool Valid(EntityWithIcon entity)
        {
            // True when FactoryEntity.Valid finds the entity in any of the seven lists, checked in
            // this order and stopping at the first match.
            return FactoryEntity.Valid<ResidentialBuildingEntity>(entity, Residences) ||
            FactoryEntity.Valid<CommercialBuildingEntity>(entity, Commercial) ||
            FactoryEntity.Valid<CityDecorationEntity>(entity, Decorations) ||
            FactoryEntity.Valid<CityStorageEntity>(entity, Storages) ||
            FactoryEntity.Valid<ServiceBuildingEntity>(entity, Services) ||
            FactoryEntity.Valid<RoadEntity>(entity, Roads) ||
            FactoryEntity.Valid<BridgeEntity>(entity, Bridges);
        }

        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            // Relies on Threshold having been resolved in OnLoadEnd; the city-specific checks live
            // on the threshold entity.
            Threshold.Entity.CheckIntegrityCity();
        }

        /// <summary>
        /// Same first-copy rule as the other city types, counted in the City_halls list by
        /// Threshold_id.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.City_halls[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.City_halls[Threshold_id].Built == 1;
        }
    }
}
