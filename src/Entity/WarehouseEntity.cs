/*
 * Describes a warehouse structure: its chunk radii, storage containers, linked expansion, bridge
 * and road types, and map icon colors. Load reads them from the definition, and OnLoadEnd then
 * resolves the containers and references against the loaded data. IsFree and IsFreeRemove consult
 * the world's warehouse threshold table.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class WarehouseEntity : StructureEntity
    {
        public float Chunk_radius { get; private set; }
        public float Chunk_block_radius { get; private set; }
        public GoodsContainerEntity[] Storage { get; private set; }
        public EntityReference<WarehouseExpansionEntity>[] Expansions { get; private set; }
        public EntityReference<BridgeEntity>[] Bridges { get; private set; }
        public EntityReference<RoadEntity>[] Roads { get; private set; }
        public Color Map_color_icon_back { get; private set; }
        public Color Map_color_icon_trim { get; private set; }
        public Color Map_color_icon { get; private set; }

        /* Constructor */

        public WarehouseEntity()
        {
        }

        public WarehouseEntity(int width, int height) : base(width, height)
        {
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Chunk_radius = definition.GetFloat("chunk_radius");
            // A negative radius is clamped to 0 rather than rejected, so -2 becomes 0.
            if (Chunk_radius < 0) Chunk_radius = 0;
            Chunk_block_radius = definition.GetFloat("chunk_block_radius");
            // Same clamp as for Chunk_radius.
            if (Chunk_block_radius < 0) Chunk_block_radius = 0;
            Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));
            // Only the names are stored for expansions, bridges and roads; OnLoadEnd resolves each
            // one.
            Expansions = EntityReference<WarehouseExpansionEntity>.GetReferenceArray(definition.GetChild("Expansions"));
            Bridges = EntityReference<BridgeEntity>.GetReferenceArray(definition.GetChild("Bridges"));
            Roads = EntityReference<RoadEntity>.GetReferenceArray(definition.GetChild("Roads"));
            // Each icon color falls back to white when the definition omits it.
            Map_color_icon_back = definition.GetColor("map_color_icon_back", Color.White);
            Map_color_icon_trim = definition.GetColor("map_color_icon_trim", Color.White);
            Map_color_icon = definition.GetColor("map_color_icon", Color.White);
        }

        /* Logic */

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            // These loops walk the arrays built in Load, so Load must have run first.
            for (int i = 0; i < Storage.Length; i++)
                Storage[i].OnLoadEnd(data);

            for (int i = 0; i < Expansions.Length; i++)
                Expansions[i].Get(data);

            for (int i = 0; i < Bridges.Length; i++)
                Bridges[i].Get(data);

            for (int i = 0; i < Roads.Length; i++)
                Roads[i].Get(data);
        }

        /* Locals */

        public override bool IsFree()
        {
            // True only while First_is_free is set and the warehouse threshold entry at
            // Threshold_id has Built equal to 0. IsFreeRemove checks for 1 instead.
            return First_is_free && Main.World.threshold.Warehouses[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.Warehouses[Threshold_id].Built == 1;
        }
    }
}
