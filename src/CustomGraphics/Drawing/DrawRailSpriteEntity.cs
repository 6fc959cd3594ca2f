/*
 * Builds a rail piece's ground, middle and top sprites and its three optional shadow-shape pairs
 * once, for a fixed variation and direction, then draws them. The layered draw sends each part to
 * its own rail layer and each shape pair to the matching rail shadow layer. The single-layer draws
 * stack ground, middle and top into one target. Build-mode drawing skips the ground and shadows
 * and tints middle and top in a selection or collision color.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.World.Build;
using Sweet_Transit.Entity;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing;

/// <summary>
/// Each sprite part is resolved in the constructor, so later changes to the entity's sprites do not
/// reach an existing instance.
/// </summary>
public class DrawRailSpriteEntity : IDrawSprite
{
    public RailSpriteEntity Entity { get; private set; }

    private IDrawSpriteDirectional ground;
    private IDrawSpriteDirectional middle;
    private IDrawSpriteDirectional top;
    private IDrawSpriteDirectional[] ground_shape;
    private IDrawSpriteDirectional[] middle_shape;
    private IDrawSpriteDirectional[] top_shape;

    /// <summary>
    /// Size comes from the ground sprite only, so the ground part must not be null.
    /// </summary>
    public int Width => ground.Width;
    public int Height => ground.Height;

    public DrawRailSpriteEntity(RailSpriteEntity entity, int variation, int direction)
    {
        Entity = entity;

        ground = entity.Ground.GetDrawSprite(variation, direction);
        middle = entity.Middle.GetDrawSprite(variation, direction);
        top = entity.Top.GetDrawSprite(variation, direction);
        ground_shape = GetShape(variation, direction, entity.Ground_shape);
        middle_shape = GetShape(variation, direction, entity.Middle_shape);
        top_shape = GetShape(variation, direction, entity.Top_shape);
    }

    /// <summary>
    /// Splits the sprite's frames into two halves and picks the same offset in each, giving a pair
    /// for the drawing helper. For example, with 6 frames and variation 4, half is 3 and the frames
    /// are 1 and 4. A null sprite gives null instead of an array.
    /// </summary>
    internal static IDrawSpriteDirectional[] GetShape(int variation, int direction, SpriteDirectional sprite)
    {
        if (sprite == null) return null;
        int half = sprite.Frames / 2;

        // With 0 or 1 frames, the integer half is 0, and the modulo below would divide by zero.
        if (half == 0) half = 1;
        return new[]
        {
            sprite.GetDrawSprite(variation % half, direction),
            sprite.GetDrawSprite(half + (variation % half), direction)
        };
    }
    
    public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layer, center, color, zoom, sort_offset, flag);
        middle.Draw(layer, center, color, zoom, sort_offset, flag);
        top.Draw(layer, center, color, zoom, sort_offset, flag);
    }
    /// <summary>
    /// Only this overload draws the shadow shapes. They go through the shared entity helper, which
    /// takes no color.
    /// </summary>
    public virtual void Draw(DrawSpriteCollectionLayers layers, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layers[(int)DrawLayers.RailsGround], center, color, zoom, sort_offset, flag);
        middle.Draw(layers[(int)DrawLayers.RailsMiddle], center, color, zoom, sort_offset, flag);
        top.Draw(layers[(int)DrawLayers.RailsTop], center, color, zoom, sort_offset, flag);
        DrawSpriteEntity.DrawShape(ground_shape, layers[(int)DrawLayers.ShadowsRailsGround], center, zoom, sort_offset, flag);
        DrawSpriteEntity.DrawShape(middle_shape, layers[(int)DrawLayers.ShadowsRailsMiddle], center, zoom, sort_offset, flag);
        DrawSpriteEntity.DrawShape(top_shape, layers[(int)DrawLayers.ShadowsRailsTop], center, zoom, sort_offset, flag);
    }
    public virtual void DrawBuildMode(DrawSpriteCollectionLayers layers, Vector2 center, BuildID build_id, int signals, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        Color color = BuildData.Color_world_selection;
        // && binds tighter than ||, so collision color is used when any of these holds: outside
        // remove mode and building at or above StationPlatform; outside remove mode and placing
        // Rails where signals is above zero; placing a RailSignal where signals is exactly 2; or
        // in remove mode with signals above zero.
        if (build_id >= BuildID.StationPlatform && Main.World.build_data.Remove_mode == false || (build_id == BuildID.Rails && signals > 0 && Main.World.build_data.Remove_mode == false ||
                                                                                 (build_id == BuildID.RailSignal && signals == 2 || Main.World.build_data.Remove_mode && signals > 0)))
        {
            color = BuildData.Color_world_collision;
        }
        middle.Draw(layers[(int)DrawLayers.RailsMiddle], center, color, zoom, sort_offset, flag);
        top.Draw(layers[(int)DrawLayers.RailsTop], center, color, zoom, sort_offset, flag);
    }
    public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layer, center, color, zoom, sort_offset, flag);
        middle.Draw(layer, center, color, zoom, sort_offset, flag);
        top.Draw(layer, center, color, zoom, sort_offset, flag);
    }
}
