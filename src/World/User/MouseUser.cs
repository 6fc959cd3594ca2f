/*
 * Follows the mouse's world position on each Update and draws a chosen sprite there, with mouse
 * buttons cycling direction and variation. Sprites come from either SetSprites overload: a
 * SpriteEntity with optional reflection and light, or a DynamicSprite. DoDraw draws whichever of
 * them are set. When the mouse enters a different tile, the object leaves the old tile's dynamic
 * list and joins the new one, keeping tile_id in step. Nothing is saved or loaded.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
    public class MouseUser : WorldUser
    {
        int tile_id;
        public int direction, variation;
        SpriteEntity sprite;
        DynamicSprite draw_sprite;
        IDrawSprite reflection;
        LightEntity light;
        float light_zoom;

        public override EntityWithCost Cost_entity => null;

        public MouseUser() { }
        public void SetSprites(SpriteEntity sprite, IDrawSprite reflection, LightEntity light, float light_zoom)
        {
            this.sprite = sprite;
            this.reflection = reflection;
            this.light = light;
            this.light_zoom = light_zoom;
        }
        public void SetSprites(DynamicSprite sprite)
        {
            this.draw_sprite = sprite;
        }
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 screen_pos = camera.WorldToScreen(position);
            if(sprite != null)
            {
                IDrawSpriteEntity entity = sprite.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite);
                entity.Draw(layers, screen_pos, Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
                if(entity.Has_lights)
                entity.DrawLights(layers, screen_pos, 23, 8, 0, camera.Zoom, 0f, DrawFlag.None);
            }

            if(draw_sprite != null)
            {
                draw_sprite.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], screen_pos, Color.White, camera.Zoom, 0f, DrawFlag.None);
            }

            if (reflection != null)
            {
                // The reflection is drawn on layer 10, apart from the main sprite on layer 23.
                reflection.Draw(layers[10], screen_pos, Color.White, camera.Zoom, 0f, DrawFlag.None);
            }

            if (light != null)
            {
                // The light is scaled by light_zoom on top of the camera zoom.
                light.Draw(screen_pos, camera.Zoom * light_zoom, layers, variation, direction, 0f);
            }
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            DoDraw(camera, layers);
        }
        public override void Update()
        {
            Vector3 mouse = Main.mouse.mouse_world;
            // Position follows every mouse move, but tile membership changes only when the tile
            // under the mouse differs from the current one.
            if(mouse != position)
            {
                position = mouse;
                TileUser help = WorldChunkHandler.GetUser(mouse);

                if(help == tile)
                    return;

                // Removal uses the index from the previous Add, and on the first move tile may
                // still be null, in which case nothing is removed.
                tile?.dynamic_objects.RemoveAt(tile_id);
                tile = help;
                tile_id = tile.dynamic_objects.Add(this);
            }
           
            // Only one button acts per update, checked in the order left, right, middle.
            if(Main.mouse.left == KeyState.Pressed)
            {
                direction++;
            }
            else if(Main.mouse.right == KeyState.Pressed)
            {
                direction--;
                if(direction < 0)
                {
                    // Going below 0 wraps to the sprite entity's last direction, or to 0 when no
                    // SpriteEntity is set.
                    direction = sprite == null ? 0 : sprite.Sprite.Directions - 1;
                }
            }
            else if(Main.mouse.middle == KeyState.Pressed)
            {
                variation++;
            }
        }
        protected override void DoDestroy()
        {
            // Clearing tile makes a second DoDestroy remove nothing.
            tile?.dynamic_objects.RemoveAt(tile_id);
            tile = null;
        }

        public override bool CheckIfValid()
        {
            return true;
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            
        }
    }
}
