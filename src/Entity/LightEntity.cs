/*
 * Holds a light's base sprite and optional light shape and draws both on chunk layers. Get returns
 * null for a missing definition. The constructor queues the Base sprite load, queues the Shape
 * load only when lights are not switched off, and reads both colours. Draw and DrawHeight put the
 * base on the EntityMiddle layer and the shape on ShadowsEntityMiddle, skipping whichever sprite
 * is null. The CanDraw helpers compare world darkness to a threshold set by the variation, so
 * lights switch on at staggered darkness levels.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.Threading;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity
{
    public class LightEntity
    {
        public SpriteDirectional Sprite
        {
            get; private set;
        }

        public SpriteDirectional Shape
        {
            get; private set;
        }

        public Color Color_sprite
        {
            get; private set;
        }

        public Color Color_shape
        {
            get; private set;
        }

        private LightEntity(DefValueArray definition, Data data)
        {
            // Sprite is assigned inside a queued ThreadWorker task, so it is null until that task
            // runs.
            ThreadWorker.Tasks.Add(() =>
            {
                Sprite = SpriteDirectional.Get(SpriteLayer.Entity, definition.GetChild("Base"), data, null);
            }, true);

            // With lights off Shape stays null, so the ?. in the draw methods skips the shape
            // draw.
            if (Main.settings.lights != ShadowsResolution.Off)
            {
                ThreadWorker.Tasks.Add(() =>
                {
                    Shape = SpriteDirectional.Get(SpriteLayer.LightShape, definition.GetChild("Shape"), data, null);
                }, true);
            }

            Color_sprite = DefValueUtility.GetColor(definition, "color_sprite");
            Color_shape = DefValueUtility.GetColor(definition, "color_shape");
        }

        /// <summary>
        /// Gets a new entity from the definition, might return null if none was found.
        /// </summary>
        public static LightEntity Get(DefValueArray definition, Data data)
        {
            //Return if we don't have a light.
            if (definition == null)
            {
                return null;
            }

            return new LightEntity(definition, data);
        }

        /// <summary>
        /// Draws the entity to the layer. <br></br>
        /// <paramref name="screen_position"/> should be the chunk's screen position.<br></br>
        /// </summary>
        public void Draw(Vector2 screen_position, float zoom, DrawSpriteCollectionLayers layers, int variation = 0, int direction = 0, float sort_offset = 0)
        {
            // Sorts one unit after the caller's offset; both sprites share this value.
            sort_offset += 1;

            //Draw light base, the thing whose texture is a sprite.
            Sprite?
                .GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[(int)DrawLayers.EntityMiddle], screen_position, Color_sprite, zoom, sort_offset, DrawFlag.None);

            //Draw any light shape if set.
            Shape?
                .GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[(int)DrawLayers.ShadowsEntityMiddle], screen_position, Color_shape, zoom, sort_offset, DrawFlag.None);
        }

        /// <summary>
        /// Draws the entity to the layer with the Height maps applied. <br></br>
        /// <paramref name="screen_position"/> should be the chunk's screen position.<br></br>
        /// </summary>
        public void DrawHeight(Vector2 screen_position, float height, float zoom, DrawSpriteCollectionLayers layers, int variation = 0, int direction = 0, float sort_offset = 0)
        {
            sort_offset += 1;

            Sprite?
                .GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite)
                .DrawHeight(layers[(int)DrawLayers.EntityMiddle], screen_position, height, Color_sprite, zoom, sort_offset, DrawFlag.None);

            Shape?
                .GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite)
                .DrawHeight(layers[(int)DrawLayers.ShadowsEntityMiddle], screen_position, height, Color_shape, zoom, sort_offset, DrawFlag.None);
        }

        public static bool CanDraw(LightEntity entity, int variation)
        {
            // Uses <, so darkness exactly at the threshold counts as drawable, while the overload
            // below uses > and does not.
            if (entity == null || Main.World.day_time.Darkness < GetDarknessRequired(variation))
                return false;

            return true;
        }

        public static bool CanDraw(int variation)
        {
            return Main.World.day_time.Darkness > GetDarknessRequired(variation);
        }

        private static float GetDarknessRequired(int variation)
        {
            // Maps the variation into 0.8 to just under 1.0: variation 0 needs 0.8, 64 needs 0.9
            // and 127 needs about 0.998. A negative variation gives a negative remainder and a
            // threshold below 0.8.
            float value = (variation % 128) / 128f;
            return 0.8f + (value * 0.2f);
        }
    }
}
