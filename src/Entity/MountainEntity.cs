/*
 * Defines a mountain type by eight sprite variants, four map colours, a medium-size chance and a
 * replacement tile. Load reads each variant from its own Graphics child, covering small and medium
 * sizes in plain, top, tall and tall-top forms. OnLoadEnd resolves the replacement tile reference
 * once all entities are loaded.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity
{
    public class MountainEntity : EntityWithIcon
    {
        public SpriteEntity Small
        {
            get; private set;
        }

        public SpriteEntity Small_top
        {
            get; private set;
        }

        public SpriteEntity Small_tall
        {
            get; private set;
        }

        public SpriteEntity Small_tall_top
        {
            get; private set;
        }

        public SpriteEntity Medium
        {
            get; private set;
        }

        public SpriteEntity Medium_top
        {
            get; private set;
        }

        public SpriteEntity Medium_tall
        {
            get; private set;
        }

        public SpriteEntity Medium_tall_top
        {
            get; private set;
        }

        public float Medium_chance
        {
            get; private set;
        }

        public Color Map_color_a
        {
            get; private set;
        }

        public Color Map_color_b
        {
            get; private set;
        }

        public Color Map_color_tall_a
        {
            get; private set;
        }

        public Color Map_color_tall_b
        {
            get; private set;
        }

        public EntityReference<TileEntity> Tile_replace
        {
            get; private set;
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            // Each variant comes from a separate child definition and is loaded with the Entity
            // and Shape sprite layers.
            Small = SpriteEntity.Get(definition.GetChild("Graphics:Small"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Small_top = SpriteEntity.Get(definition.GetChild("Graphics:SmallTop"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Small_tall = SpriteEntity.Get(definition.GetChild("Graphics:SmallTall"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Small_tall_top = SpriteEntity.Get(definition.GetChild("Graphics:SmallTallTop"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            Medium = SpriteEntity.Get(definition.GetChild("Graphics:Medium"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Medium_top = SpriteEntity.Get(definition.GetChild("Graphics:MediumTop"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Medium_tall = SpriteEntity.Get(definition.GetChild("Graphics:MediumTall"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Medium_tall_top = SpriteEntity.Get(definition.GetChild("Graphics:MediumTallTop"), data, SpriteLayer.Entity, SpriteLayer.Shape);

            // Stored as the complement of the configured chance: the default 0.5 stays 0.5, while
            // medium_chance 0.3 is stored as 0.7.
            Medium_chance = 1 - definition.GetFloat("medium_chance", 0.5f);

            // The a and b colours are read separately for normal and tall mountains.
            Map_color_a = DefValueUtility.GetColor(definition, "map_color_a");
            Map_color_b = DefValueUtility.GetColor(definition, "map_color_b");
            Map_color_tall_a = DefValueUtility.GetColor(definition, "map_color_tall_a");
            Map_color_tall_b = DefValueUtility.GetColor(definition, "map_color_tall_b");
            // Only the name is stored in Load; OnLoadEnd resolves it.
            Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace"));
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            // Resolved after loading, so the reference can find its TileEntity among all loaded
            // entities.
            Tile_replace.Get(data);
        }
    }
}
