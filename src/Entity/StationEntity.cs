/*
 * Station structure definition. It adds a catchment radius, a road range, the platforms, decor and
 * bridges that may be built with it, a suggested next build and map icon colours. The references
 * are resolved in OnLoadEnd, and Build_next is replaced by an empty reference when it doesn't
 * resolve or isn't in those lists. Free placement and removal depend on how many stations of this
 * threshold are built.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity
{
    public class StationEntity : StructureEntity
    {
        public float Chunk_radius { get; private set; }
        public int Road_range { get; private set; }
        public EntityReference<StationPlatformEntity>[] Platforms { get; private set; }
        public EntityReference<ManMadeDecorEntity>[] ManMade { get; private set; }
        public EntityReference<BridgeEntity>[] Bridges { get; private set; }
        public EntityReference<EntityWithCost> Build_next { get; private set; }

        public Color Map_color_icon_back { get; private set; }
        public Color Map_color_icon_trim { get; private set; }
        public Color Map_color_icon { get; private set; }


        public StationEntity() { }
        /// <summary>
        /// Dummy constructor that forwards the size to StructureEntity's dummy constructor.
        /// </summary>
        public StationEntity(int width, int height) : base(width, height) { }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            Chunk_radius = definition.GetFloat("chunk_radius");
            Road_range = definition.GetInt("road_range", 1);
            // A negative radius is clamped to 0.
            if (Chunk_radius < 0) Chunk_radius = 0;
            Platforms = EntityReference<StationPlatformEntity>.GetReferenceArray(definition.GetChild("Platforms"));
            ManMade = EntityReference<ManMadeDecorEntity>.GetReferenceArray(definition.GetChild("ManMade"));
            Bridges = EntityReference<BridgeEntity>.GetReferenceArray(definition.GetChild("Bridges"));

            Build_next = new(definition.GetString("build_next"));

            Map_color_icon_back = definition.GetColor("map_color_icon_back", Color.White);
            Map_color_icon_trim = definition.GetColor("map_color_icon_trim", Color.White);
            Map_color_icon = definition.GetColor("map_color_icon", Color.White);
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            for (int i = 0; i < Platforms.Length; i++)
                Platforms[i].Get(data);
            for (int i = 0; i < ManMade.Length; i++)
                ManMade[i].Get(data);
            for (int i = 0; i < Bridges.Length; i++)
                Bridges[i].Get(data);

            Build_next.Get(data);
            // Build_next must resolve to an entry in Platforms, ManMade or Bridges; otherwise it
            // is replaced with an empty reference.
            if (Build_next.Entity == null || !Valid(Build_next.Entity))
                Build_next = new("");
        }

        /// <summary>
        /// True when the entity appears in any of the three lists, checked in the order Platforms,
        /// ManMade, Bridges.
        /// </summary>
        public bool Valid(EntityWithIcon entity)
        {
            return FactoryEntity.Valid(entity, Platforms) || FactoryEntity.Valid(entity, ManMade) || FactoryEntity.Valid(entity, Bridges);
        }

        /// <summary>
        /// Free only when first-build-free is set and no station of this threshold has been built
        /// yet.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.Stations[Threshold_id].Built == 0;
        }

        /// <summary>
        /// Removal is free only while exactly one such station is built, which is the free one.
        /// </summary>
        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.Stations[Threshold_id].Built == 1;
        }
    }
}
