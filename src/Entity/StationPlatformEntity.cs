/*
 * Platform piece of a station: its sprite, map colour, the tile placed under it, fuel storage
 * containers, walking entrances and, when people are enabled, waiting positions. Tile_replace and
 * the storage containers are resolved in OnLoadEnd. IsFree and IsFreeRemove apply the station's
 * first-is-free rule using the platform threshold counters.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity
{
    public class StationPlatformEntity : EntityWithCost
    {
        /// <summary>
        /// A single rectangle is shared by every platform, unlike StructureEntity's per-rotation
        /// rectangles.
        /// </summary>
        public static readonly ICollision Collision = new CollisionRectangle(new VectorRectangle(0.99f));

        public SpriteEntity Sprite { get; private set; }
        public Color Map_color { get; private set; }
        public EntityReference<TileEntity> Tile_replace { get; private set; }

        public GoodsContainerEntity[] Storage { get; private set; }
        public WalkingNodeEntrances Entrances { get; private set; }
        public Vector3[] Waiting_positions { get; private set; }

        public StationPlatformEntity() { }
        /// <summary>
        /// Builds a placeholder with an empty tile reference and an empty entrance set; the bool
        /// argument is not read.
        /// </summary>
        public StationPlatformEntity(bool dummy)
        {
            PrepareADummy();
            Tile_replace = new("");
            Entrances = new(new());
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            Sprite = SpriteEntity.Get(definition.GetChild("Graphics"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Map_color = definition.GetColor("map_color", Color.White);
            Tile_replace = new(definition.GetString("tile_replace"));
            // Containers come from the "FuelStorage" child and are each finished in OnLoadEnd.
            Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("FuelStorage"));
            Entrances = new(definition);

            // Waiting_positions stays null when people are disabled in settings.
            if (Main.settings.people)
            {
                Waiting_positions = definition.GetVector3Array("waiting_positions");
            }
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            Tile_replace.Get(data);
            for (int i = 0; i < Storage.Length; i++)
            {
                Storage[i].OnLoadEnd(data);
            }
        }

        public override bool IsFree()
        {
            // Free only when first-is-free is set and no platform of this threshold has been built
            // yet.
            return First_is_free && Main.World.threshold.Station_platforms[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            // Removal is free only while exactly one such platform is built.
            return First_is_free && Main.World.threshold.Station_platforms[Threshold_id].Built == 1;
        }
    }
}
