/*
 * Shows a sprite that rises and fades above a world position for a fixed span of real time, then
 * removes itself. The constructor adds the object to its tile's dynamic object list and records
 * the start time. Both draw paths share DrawInternal, which turns elapsed real time into progress
 * and queues DoDestroy once the lifetime has passed. Nothing is saved or loaded.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
    public class FloatAwayUser : WorldUser
    {
        //Draw
        private SpriteSingle sprite;
        /// <summary>
        /// Lifetime in the same units as Real_time_total; DrawInternal divides elapsed time by it
        /// to get progress from 0 to 1.
        /// </summary>
        const float Life = 2f;
        /// <summary>
        /// World-space vertical offset at the start and the extra rise reached at the end, both
        /// added to the Y axis of position.
        /// </summary>
        const float Height_start = 0f, Height_float = 2f;

        //Tile
        private int tile_id;

        //Update
        private float timer;

        public override EntityWithCost Cost_entity => null;

        public FloatAwayUser(Vector3 position, TileUser tile, SpriteSingle sprite) : base(position, tile)
        {
            OnCreate(tile);
            timer = Main.World.Real_time_total;
            this.sprite = sprite;
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
           DrawInternal(camera, layers);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            DrawInternal(camera, layers);
        }
        private void DrawInternal(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Once the lifetime is over, destruction is queued on remove_tasks instead of running
            // inline, and nothing is drawn.
            if(timer + Life < Main.World.Real_time_total)
            {
                Main.World.remove_tasks.Add(DoDestroy, true);
                return;
            }

            // Example: 0.5 after the start with Life 2 gives progress 0.25, so the sprite sits 0.5
            // units up and is drawn at 75% opacity.
            float progress = (Main.World.Real_time_total - timer) / Life;

            Vector2 screen = camera.WorldToScreen(position + new Vector3(0, Height_start + Height_float * progress, 0));
            sprite.Draw(layers[24], 0,0,screen, Color.White * (1f - progress), Main.settings.ui_zoom_base, 0, 0);
        }

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            tile_id = tile.dynamic_objects.Add(this);
        }
        protected override void DoDestroy()
        {
            // Guards against a second removal, because after the first call tile_id is -1.
            if (tile_id == -1)
                return;
            tile.dynamic_objects.RemoveAt(tile_id);
            tile_id = -1;
        }
        public override bool CheckIfValid()
        {
            return true;
        }
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            
        }
        public override void GetData(SavingHeader header, SavingStream stream)
        {

        }
    }
}
