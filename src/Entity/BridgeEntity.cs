/*
 * Defines a bridge or ramp type: sprites for bridge and ramp pieces, water masks, map colour,
 * length limits, layout, walking entrances, and the tile and road it uses. Load reads the
 * definition, and OnLoadEnd resolves the tile and road references. The cost checks look up the
 * world's built count for this type by Threshold_id. When First_is_free is set, only the first
 * placement and its removal are free.
 */
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.CustomGraphics;
using SharpDX.Direct3D11;
using STVisual.DefReader;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// Used for bridges and ramps.
    /// </summary>
    public class BridgeEntity : EntityWithCost
    {
        public SpriteEntity Bridge_bottom { get; private set; }
        public SpriteEntity Bridge_top { get; private set; }
        public SpriteEntity Bridge_front { get; private set; }
        public SpriteEntity Ramp_bottom { get; private set; }
        public SpriteEntity Ramp_top { get; private set; }
        public SpriteEntity Ramp_front { get; private set; }

        public WaterMaskEntity Bridge_water_mask { get; private set; }
        public WaterMaskEntity Ramp_water_mask { get; private set; }

        public Color Map_color { get; private set; }

        public float Range_factor { get; private set; }
        public int Max_length { get; private set; }
        public int Min_length { get; private set; }
        public bool Block_particles { get; private set; }

        public BridgeLayout Bridge_layout { get; private set; }

        public WalkingNodeEntrances Entrances { get; private set; }

        public int[] Entrance_connections { get; private set; }

        /// <summary>
        /// Shares the collision shape of station platforms instead of defining its own.
        /// </summary>
        public static ICollision Collision { get { return StationPlatformEntity.Collision; } }

        public EntityReference<TileEntity> Tile_replace { get; private set; }
        public EntityReference<RoadEntity> Road { get; private set; }

        public BridgeEntity() { }
        /// <summary>
        /// Passing false leaves the object as the parameterless constructor does. Passing true
        /// prepares a dummy with an empty tile reference and entrances read from an empty
        /// definition.
        /// </summary>
        public BridgeEntity(bool dummy)
        {
            if (!dummy)
                return;
            PrepareADummy();
            Tile_replace = new EntityReference<TileEntity>("");
            Entrances = new WalkingNodeEntrances(new DefValueArray());
        }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            // Each of the six sprite slots is read from its own path under Graphics, split into
            // Bridge and Ramp groups, all with the same two layers.
            Bridge_bottom = SpriteEntity.Get(definition.GetChild("Graphics:Bridge:Bottom"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Bridge_top = SpriteEntity.Get(definition.GetChild("Graphics:Bridge:Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Bridge_front = SpriteEntity.Get(definition.GetChild("Graphics:Bridge:Front"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            Ramp_bottom = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Bottom"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Ramp_top = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Ramp_front = SpriteEntity.Get(definition.GetChild("Graphics:Ramp:Front"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            Bridge_water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask:Bridge"), data);
            Ramp_water_mask = WaterMaskEntity.Get(definition.GetChild("WaterMask:Ramp"), data);

            // A missing map_color falls back to white.
            Map_color = GameData.DefReader.DefValueUtility.GetColor(definition, "map_color", Color.White);

            // Read and stored as a float, so fractional factors in the definition are kept.
            Range_factor = definition.GetFloat("range_factor", 1f);
            // The int.MaxValue default leaves the length unbounded when max_length is missing;
            // min_length defaults to zero.
            Max_length = definition.GetInt("max_length", int.MaxValue);
            Min_length = definition.GetInt("min_length", 0);
            Bridge_layout = GetLayout(definition.GetString("layout"));
            Entrances = new WalkingNodeEntrances(definition);
            // Particles are blocked unless the definition turns this off.
            Block_particles = definition.GetBool("block_particles", true);

            // Entrance connections are read only when GameSettings.People_loaded is set; otherwise
            // the array stays null.
            if (GameSettings.People_loaded)
                Entrance_connections = definition.GetIntArray("bridge_entrance_connections");

            Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace"));
            Road = new EntityReference<RoadEntity>(definition.GetString("road"));
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);

            Tile_replace.Get(data);
            Road.Get(data);
        }

        /// <summary>
        /// Any name other than "blend", including null or a missing value, gives Simple.
        /// </summary>
        public static BridgeLayout GetLayout(string name)
        {
            if (name == null)
                return BridgeLayout.Simple;

            switch (name)
            {
                case "blend":
                    return BridgeLayout.Blend;
                default:
                    return BridgeLayout.Simple;
            }
        }

        /// <summary>
        /// Free only while First_is_free is set and none of this type is built yet.
        /// </summary>
        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.Bridges[Threshold_id].Built == 0;
        }

        /// <summary>
        /// Removal is free when exactly one is built, matching the single copy that IsFree allowed
        /// at no cost.
        /// </summary>
        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.Bridges[Threshold_id].Built == 1;
        }
    }
}
