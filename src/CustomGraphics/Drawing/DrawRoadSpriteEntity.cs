/*
 * Holds a road piece's ground decal, optional top entity sprite and a separate visualization
 * sprite, all resolved once for a variation and direction. The ground is drawn on the decal layer
 * and tinted by the entity's blend color. The top is drawn with its own entity and shadow layers,
 * and light drawing is left to it. The visualization is drawn only through its own methods, onto
 * the top decal layer.
 */
using STMG.Drawing;
using STMG.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Entity;


namespace Sweet_Transit.CustomGraphics.Drawing;

public class DrawRoadSpriteEntity : IDrawSprite
{
    private Color ground_blend;
    private IDrawSpriteDirectional ground;
    /// <summary>
    /// May be null when the entity has no top, so every use of it is null-guarded.
    /// </summary>
    private IDrawSpriteEntity top;
    private IDrawSpriteDirectional visualization;

    public int Width => ground.Width;
    public int Height => ground.Height;

    public DrawRoadSpriteEntity(RoadSpriteEntity entity, int variation, int direction)
    {
        // The blend is multiplied into the caller's color in the layered and batch draws, but not
        // in build mode or the single-collection draw.
        this.ground_blend = entity.Blend;
        ground = entity.Ground.GetDrawSprite(variation, direction);
        visualization = entity.Visualization.GetDrawSprite(variation, direction);
        if (entity.Top != null) top = entity.Top.GetDrawSprite(variation, direction);
    }
    public bool Has_lights()
    {
        return top != null && top.Has_lights;
    }
    /// <summary>
    /// Lights come from the top sprite, placed on the middle entity layer and the ground light
    /// shadow layer. Without a top, nothing is drawn.
    /// </summary>
    public void DrawLights(DrawSpriteCollectionLayers layers, Vector2 center, int variation, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        top?.DrawLights(layers, center, (int)DrawLayers.EntityMiddle, (int)DrawLayers.ShadowsGroundLight, variation, zoom, sort_offset, flag);
    }

    public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layer, center, color, zoom, sort_offset, flag);
        top?.Draw(layer, center, color, zoom, sort_offset, flag);
    }
    public virtual void Draw(DrawSpriteCollectionLayers layers, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layers[(int)DrawLayers.Decals], center, color.Multiply(ground_blend), zoom, sort_offset, flag);
        top?.Draw(layers, center, color, (int)DrawLayers.EntityMiddle, (int)DrawLayers.ShadowsEntityMiddle, (int)DrawLayers.ShadowsGroundEntity, zoom, sort_offset, flag);
    }
    /// <summary>
    /// Unlike Draw, this uses the caller's color unblended, so build-mode tints show as given.
    /// </summary>
    public virtual void DrawBuildMode(DrawSpriteCollectionLayers layers, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layers[(int)DrawLayers.Decals], center, color, zoom, sort_offset, flag);
        top?.Draw(layers, center, color, (int)DrawLayers.EntityMiddle, (int)DrawLayers.ShadowsEntityMiddle, (int)DrawLayers.ShadowsGroundEntity, zoom, sort_offset, flag);
    }
    public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = 0)
    {
        ground.Draw(layer, center, color.Multiply(ground_blend), zoom, sort_offset, flag);
        top?.Draw(layer, center, color, zoom, sort_offset, flag);
    }

    public virtual void DrawVisualization(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0)
    {
        visualization.Draw(layer, center, color, zoom, sort_offset);
    }
    public virtual void DrawVisualization(DrawSpriteCollectionLayers layers, Vector2 center, Color color, float zoom = 1, float sort_offset = 0)
    {
        visualization.Draw(layers[(int)DrawLayers.DecalsTop], center, color, zoom, sort_offset);
    }
}
