/*
 * Draws a light shape on the ground once the world is dark enough. Get builds an instance only
 * when a definition exists and lights are not switched off. The constructor queues the shape
 * sprite on the thread worker and precomputes a bounds rectangle from size and offset. Draw and
 * DrawHeight each take the next slot of a sprite collection and fill its four corner vertices;
 * DrawHeight also lifts them by a height derived from the position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Threading;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity
{
    public class GroundLightEntity
    {
        public SpriteDirectional Shape
        {
            get; private set;
        }

        public Color Color_shape
        {
            get; private set;
        }

        public Vector2 Offset
        {
            get; private set;
        }

        public Vector2 Size
        {
            get; private set;
        }

        public float Light_darkness_threshold
        {
            get; private set;
        }

        /// <summary>
        /// Rectangle of Size moved by Offset, passed to GetWorldSprite on every draw.
        /// </summary>
        private VectorRectangle bounds;

        private GroundLightEntity(DefValueArray definition, Data data)
        {
            // Shape is set inside a queued ThreadWorker task rather than directly, so it is null
            // until that task runs.
            ThreadWorker.Tasks.Add(() =>
            {
                Shape = SpriteDirectional.Get(SpriteLayer.LightShape, definition.GetChild("Shape"), data, null);
            }, true);

            Color_shape = DefValueUtility.GetColor(definition, "color_shape");

            Offset = DefValueUtility.GetVector2(definition, "offset");
            Size = DefValueUtility.GetVector2(definition, "size");

            // Default 0.9: the light draws only while the day-time darkness is at least this
            // value.
            Light_darkness_threshold = definition.GetFloat("light_darkness_threshold", 0.9f);

            bounds = new VectorRectangle(Size.X, Size.Y);
            bounds.Offset(Offset.X, Offset.Y);
        }

        /// <summary>
        /// Gets a new entity from the definition, might return null if none was found or 
        /// lights are disabled.
        /// </summary>
        public static GroundLightEntity Get(DefValueArray definition, Data data)
        {
            if (definition == null || Main.settings.lights == ShadowsResolution.Off)
            {
                return null;
            }

            return new GroundLightEntity(definition, data);
        }

        /// <summary>
        /// Draws the shape texture to the layer.
        /// </summary>
        public void Draw(Camera camera, Vector3 position, float angle, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, int variation = 0)
        {
            if (Light_darkness_threshold > Main.World.day_time.Darkness)
                return;

            var draw = layer.GetNext();
            var verts = Shape.GetWorldSprite(camera, position, Color_shape, variation, 0, bounds, angle);

            draw.texture = Shape.Texture;
            draw.vert_lt = verts[0];
            draw.vert_rt = verts[1];
            draw.vert_lb = verts[2];
            draw.vert_rb = verts[3];
        }

        /// <summary>
        /// Draws the shape texture to the layer with the raise map height taken into account.
        /// </summary>
        public void DrawHeight(Camera camera, Vector3 position, float angle, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, float zoom, int variation = 0)
        {
            if (Light_darkness_threshold > Main.World.day_time.Darkness)
                return;

            // Height in screen units from the world Y: Y = 2 at zoom 0.5 gives 2 × 91 × 0.5 = 91.
            // Y is then zeroed on this local copy, so the sprite is placed at ground level and
            // lifted afterwards.
            float height = position.Y * 91f * zoom;
            position.Y = 0;

            var draw = layer.GetNext();
            var verts = Shape.GetWorldSprite(camera, position, Color_shape, variation, 0, bounds, angle);

            // Subtracting moves all four corners up the screen by the same amount.
            verts[0].Position.Y -= height;
            verts[1].Position.Y -= height;
            verts[2].Position.Y -= height;
            verts[3].Position.Y -= height;

            draw.texture = Shape.Texture;
            draw.vert_lt = verts[0];
            draw.vert_rt = verts[1];
            draw.vert_lb = verts[2];
            draw.vert_rb = verts[3];
            // The sort position is raised by the same height, shifting the draw order of lifted
            // lights.
            draw.sort_position += height;
        }
    }
}
