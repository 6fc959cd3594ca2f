/*
 * Loads a ground tile type: its base, big and transition sprites, water edge masks, mountain and
 * ambience references, decorations, map colour and the resources it allows. Most sprites are
 * loaded by actions queued on ThreadWorker.Tasks, so their properties stay null until those
 * actions run. OnLoadEnd resolves the entity references and CheckIntegrity checks the decorations.
 * RunAfterLoad turns the loaded sprites into the DrawTile and DrawTileTransition arrays, so it
 * only sees sprites whose queued actions have already run. TileWaterMaskEntity groups the sprites
 * for one water mask definition and queues its own loads the same way.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;

using Sweet_Transit.Native;
using Sweet_Transit.Threading;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.User.Tile;

using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class TileEntity : EntityWithIcon
    {
        /// <summary>
        /// Base tile sprite. Sides, Outer, Inner, U and O are loaded on the mask layer and each
        /// *_top sprite on the background layer; RunAfterLoad pairs each mask with this sprite and
        /// its top sprite.
        /// </summary>
        public SpriteDirectional Sprite { get; private set; }
        public SpriteDirectional Big { get; private set; }
        public SpriteDirectional Sides { get; private set; }
        public SpriteDirectional Outer { get; private set; }
        public SpriteDirectional Inner { get; private set; }
        public SpriteDirectional U { get; private set; }
        public SpriteDirectional O { get; private set; }
        public SpriteDirectional Sides_top { get; private set; }
        public SpriteDirectional Outer_top { get; private set; }
        public SpriteDirectional Inner_top { get; private set; }
        public SpriteDirectional U_top { get; private set; }
        public SpriteDirectional O_top { get; private set; }
        public TileWaterMaskEntity Water_sides { get; private set; }
        public TileWaterMaskEntity Water_sides_to_land { get; private set; }
        public TileWaterMaskEntity Water_outer { get; private set; }
        public TileWaterMaskEntity Water_outer_to_land { get; private set; }
        public TileWaterMaskEntity Water_inner { get; private set; }
        public TileWaterMaskEntity Water_inner_to_land { get; private set; }
        public TileWaterMaskEntity Water_u { get; private set; }
        public TileWaterMaskEntity Water_o { get; private set; }
        public EntityReference<MountainEntity> Mountain { get; private set; }
        public EntityReference<AmbienceSoundEntity> Ambience { get; private set; }

        public TileDeco[] Decoration { get; private set; }
        public TileDeco RailsDecoration { get; private set; }

        public ushort Layer { get; private set; }
        public bool Top { get; private set; }
        public Color Map_color { get; private set; }
        public float Big_chance { get; private set; }

        public ColorState State_tile { get; private set; }

        /// <summary>
        /// Built by RunAfterLoad; each stays null when its source sprite or mask is absent.
        /// </summary>
        public DrawTile[] Draw_sprites { get; private set; }
        public DrawTile[] Draw_sprites_big { get; private set; }
        public DrawTileTransition[] Draw_sprites_sides { get; private set; }
        public DrawTileTransition[] Draw_sprites_outer { get; private set; }
        public DrawTileTransition[] Draw_sprites_inner { get; private set; }
        public DrawTileTransition[] Draw_sprites_u { get; private set; }
        public DrawTileTransition[] Draw_sprites_o { get; private set; }

        /// <summary>
        /// Null when the Resources section is missing or empty, in which case GetResource returns
        /// resource_value_default for every name.
        /// </summary>
        private string[] resources;
        private bool resource_value_default;

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            // Each closure captures definition and data and sets its property only when the worker
            // runs it; nothing here orders these tasks against each other.
            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Sprite = SpriteDirectional.Get(
                    SpriteLayer.Background,
                    definition.GetChild("Graphics:Base"), data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Big = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Background, "Graphics:Big", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Sides = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Masks, "Graphics:Sides", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Outer = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Masks, "Graphics:Outer", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Inner = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Masks, "Graphics:Inner", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                U = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Masks, "Graphics:U", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                O = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Masks, "Graphics:O", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Sides_top = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Background, "Graphics:SidesTop", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Outer_top = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Background, "Graphics:OuterTop", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Inner_top = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Background, "Graphics:InnerTop", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                U_top = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Background, "Graphics:UTop", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                O_top = DefValueUtility.GetSpriteDirectional(
                definition, SpriteLayer.Background, "Graphics:OTop", data);
            }));

            // The water mask objects exist at once, but each constructor queues its own sprite
            // loads, so their sprites also arrive later.
            Water_sides = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterSides"), data);

            Water_sides_to_land = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterSidesToLand"), data);

            Water_outer = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterOuter"), data);

            Water_outer_to_land = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterOuterToLand"), data);

            Water_inner = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterInner"), data);

            Water_inner_to_land = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterInnerToLand"), data);

            Water_u = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterU"), data);

            Water_o = new TileWaterMaskEntity(
                definition.GetChild("Graphics:WaterO"), data);

            Mountain = new EntityReference<MountainEntity>(
                definition.GetString("mountain", null));

            Ambience = new EntityReference<AmbienceSoundEntity>(
                definition.GetString("ambience", ""));

            // Null when foliage is off or the section is missing, which is why OnLoadEnd and
            // CheckIntegrity test for null.
            Decoration = TileDeco.Get(definition.GetChild("Decoration"));
            RailsDecoration = TileDeco.GetSingle(definition.GetChild("RailsDecoration"));

            Layer = (ushort)definition.GetInt("layer", 0);
            Top = definition.GetBool("top", false);
            Map_color = DefValueUtility.GetColor(definition, "map_color", Color.White);

            Big_chance = definition.GetFloat("big_chance", 1);

            resource_value_default = definition.GetBool("resource_value_default", false);
            State_tile = ColorState.Get(definition.GetString("state_tile", ""), data);

            // The local shadows the field, hence this.resources below.
            DefValueArray resources = definition.GetChild("Resources");
            if (resources != null && resources.Children.Count > 0)
            {
                this.resources = resources.GetChildNameArray();
            }
        }

        /// <summary>
        /// A listed name returns true; any other name returns resource_value_default. Example: with
        /// one listed name and default false, that name gives true and every other gives false;
        /// with default true every name gives true.
        /// </summary>
        public bool GetResource(string name)
        {
            if (resources == null)
            {
                return resource_value_default;
            }

            for (int i = 0; i < resources.Length; i++)
            {
                if (resources[i] == name)
                {
                    return true;
                }
            }
            return resource_value_default;
        }

        /// <summary>
        /// Each decoration check reads its Deco entity, so OnLoadEnd must have resolved Deco first.
        /// </summary>
        public override void CheckIntegrity()
        {
            base.CheckIntegrity();

            if (Decoration != null)
            {
                for (int i = 0; i < Decoration.Length; i++)
                {
                    Decoration[i].CheckIntegrity(this);
                }
            }

            if (RailsDecoration != null)
            {
                RailsDecoration.CheckIntegrity(this);
            }
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);
            // Get is called on Mountain and Ambience unconditionally, even when their names were
            // missing from the definition; decorations are resolved only when present.
            Mountain.Get(data);
            Ambience.Get(data);

            if (Decoration != null)
            {
                for (int i = 0; i < Decoration.Length; i++)
                {
                    Decoration[i].OnLoadEnd(data);
                }
            }

            if (RailsDecoration != null)
            {
                RailsDecoration.OnLoadEnd(data);
            }
        }

        /// <summary>
        /// Every transition array combines the base Sprite with one mask and its matching top
        /// sprite.
        /// </summary>
        public void RunAfterLoad()
        {
            Draw_sprites = GetDrawSprites(Sprite, 1);
            Draw_sprites_big = GetDrawSprites(Big, 2);
            Draw_sprites_sides = GetDrawSprites(Sprite, Sides, Sides_top);
            Draw_sprites_outer = GetDrawSprites(Sprite, Outer, Outer_top);
            Draw_sprites_inner = GetDrawSprites(Sprite, Inner, Inner_top);
            Draw_sprites_u = GetDrawSprites(Sprite, U, U_top);
            Draw_sprites_o = GetDrawSprites(Sprite, O, O_top);
        }

        /// <summary>
        /// One DrawTile per frame of the sprite, with size 1 for the base tile and 2 for the big
        /// one; Top picks the GroundTop layer over Ground.
        /// </summary>
        private DrawTile[] GetDrawSprites(SpriteDirectional sprite, int size)
        {
            if (sprite == null)
            {
                return null;
            }

            DrawTile[] tiles = new DrawTile[sprite.Frames];
            for (int i = 0; i < tiles.Length; i++)
            {
                tiles[i] = new DrawTile(sprite, i, 0, size, null, 
                    Top ? DrawLayers.GroundTop : DrawLayers.Ground);
            }
            return tiles;
        }

        /// <summary>
        /// Returns null without a mask. The array is direction-major: index = direction * Frames +
        /// frame. Example: 4 directions and 3 frames give 12 entries, and direction 2, frame 1
        /// lands at index 7.
        /// </summary>
        private DrawTileTransition[] GetDrawSprites(SpriteDirectional sprite, 
            SpriteDirectional mask, SpriteDirectional sprite_top)
        {
            if (mask == null)
            {
                return null;
            }

            DrawTileTransition[] tiles =
                new DrawTileTransition[mask.Frames * mask.Directions];

            int dir_id = 0;
            int element_id = 0;
            for (; dir_id < mask.Directions; dir_id++)
            {
                for (int id = 0; id < mask.Frames; id++)
                {
                    tiles[element_id++] = DrawTileTransition.Get(sprite, 
                        mask, sprite_top, id, dir_id, Top);
                }
            }
            return tiles;
        }
    }

    public class TileWaterMaskEntity
    {
        public SpriteDirectional Sprite { get; private set; }
        public SpriteDirectional Sprite_top { get; private set; }
        public SpriteDirectional Mask { get; private set; }
        public SpriteDirectional Color_mask { get; private set; }

        /// <summary>
        /// A null definition leaves all four sprites null and queues nothing.
        /// </summary>
        public TileWaterMaskEntity(DefValueArray definition, Data data)
        {
            if (definition == null)
            {
                return;
            }

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Sprite = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Background, "Sprite", data);
            }));

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Sprite_top = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Background, "SpriteTop", data);
            }));

            // Mask is queued only when GameShaders.Water_shader_full is set, so otherwise it stays
            // null.
            if (GameShaders.Water_shader_full)
            {
                ThreadWorker.Tasks.Add(new Action(() =>
                {
                    Mask = DefValueUtility.GetSpriteDirectional(
                        definition, SpriteLayer.Water, "Mask", data);
                }));
            }

            ThreadWorker.Tasks.Add(new Action(() =>
            {
                Color_mask = DefValueUtility.GetSpriteDirectional(
                    definition, SpriteLayer.Masks, "ColorMask", data);
            }));
        }
    }
}
