/*
 * Defines a placeable decoration with a sprite, map colour and replacement tile, and decides when
 * placing or removing it costs nothing, based on how many are built.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity
{
    public class ManMadeDecorEntity : EntityWithCost
    {
        public SpriteEntity Sprite
        {
            get; private set;
        }

        public Color Map_color
        {
            get; private set;
        }

        public EntityReference<TileEntity> Tile_replace
        {
            get; private set;
        }

        public ManMadeDecorEntity()
        {
        }

        /// <summary>
        /// Builds a placeholder via PrepareADummy with an empty tile_replace reference instead of
        /// reading a definition.
        /// </summary>
        public ManMadeDecorEntity(bool dummy)
        {
            PrepareADummy();
            Tile_replace = new EntityReference<TileEntity>("");
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Sprite = SpriteEntity.Get(definition.GetChild("Graphics"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            Map_color = DefValueUtility.GetColor(definition, "map_color");
            Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace"));
        }

        public override bool IsFree()
        {
            // Free only for the first one: First_is_free must be set and none may be built yet.
            return First_is_free && Main.World.threshold.Man_made_decor[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            // Removal is free while exactly one is built, mirroring IsFree for the first
            // placement.
            return First_is_free && Main.World.threshold.Man_made_decor[Threshold_id].Built == 1;
        }
    }
}
