/*
 * Declares how sprite entities are drawn, on top of IDrawSprite. Each call takes a world center
 * and draws into one of two targets. The first is a layered collection, with separate byte indexes
 * for the main, shape and shadow layers. The second is a single vertex collection. Zoom defaults
 * to 1 and sort offset to 0 in every overload, and the DrawFlag defaults to None where one is
 * taken.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public interface IDrawSpriteEntity : IDrawSprite
    {
        /// <summary>
        /// Pairs with DrawLights and DrawLightsHeight, which take a variation index instead of a
        /// color.
        /// </summary>
        bool Has_lights { get; }

        void Draw(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows,
            float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);

        /// <summary>
        /// The angle overloads take no DrawFlag. The layered form still needs all three layer
        /// indexes, while the single-collection form draws only into the collection it is given.
        /// </summary>
        void DrawAngle(DrawSpriteCollectionLayers layers, Vector2 center, Color color, byte layer, byte layer_shape, byte layer_shadows,
            float angle, float zoom = 1, float sort_offset = 0);
        void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color,
            float angle, float zoom = 1, float sort_offset = 0);

        /// <summary>
        /// The height variants add a height value next to the 2D center, in both the layered and
        /// the single-collection form.
        /// </summary>
        void DrawHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, Color color, byte layer, byte layer_shape, byte layer_shadows,
            float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);
        void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color,
            float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);

        /// <summary>
        /// The lighting passes take only a main and a shape layer, with no color and no shadow
        /// layer.
        /// </summary>
        void DrawLights(DrawSpriteCollectionLayers layers, Vector2 center, byte layer, byte layer_shape, int variation,
            float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);

        void DrawLightsHeight(DrawSpriteCollectionLayers layers, Vector2 center, float height, byte layer, byte layer_shape, int variation,
            float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None);
    }
}
