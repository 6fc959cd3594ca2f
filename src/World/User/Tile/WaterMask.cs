/*
 * Resolves one shore transition piece for a given variation and direction into up to three draw
 * parts: a shore sprite, a mask, and a ground-colour transition built from the neighbour's sprite.
 * Any part whose source is null stays null, and Draw skips it.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using STMG.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.World.User.Tile;

internal class WaterMask
{
    private readonly IDrawSpriteDirectional sprite;
    private readonly IDrawSpriteDirectional mask;
    private readonly DrawTileTransition color_mask;

    public WaterMask(SpriteDirectional color_sprite, TileWaterMaskEntity entity, int variation, int direction)
    {
        if (entity.Sprite != null)
        {
            sprite = entity.Sprite.GetDrawSprite(variation, direction);
        }

        if (entity.Mask != null)
        {
            mask = entity.Mask.GetDrawSprite(variation, direction);
        }

        if (color_sprite != null)
        {
            color_mask = DrawTileTransition.Get(color_sprite, entity.Color_mask, entity.Sprite_top, variation, direction, false);
        }
    }

    /// <summary>
    /// The shore sprite goes to layer_shore (12 unless given), the mask to layer 10, and the colour
    /// part to the ground transition layer.
    /// </summary>
    public void Draw(DrawSpriteCollectionLayers layers, Vector2 center, float zoom, int layer_shore = 12)
    {
        sprite?.Draw(layers[layer_shore], center, Color.White, zoom, 0);
        mask?.Draw(layers[10], center, Color.White, zoom, 0);

        color_mask?.Draw(layers.ground_transitions, center, Color.White, zoom);
    }
}
