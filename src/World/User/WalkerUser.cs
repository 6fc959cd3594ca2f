/*
 * Represents a walking person as a dynamic object on the tile below it. The constructor registers
 * the walker in that tile's dynamic_objects list and keeps the returned id for later removal.
 * CheckIfNewTile moves the walker between tile lists as its position changes, and SetPosition
 * updates the facing direction from each step. Drawing advances the animation only while the world
 * is in Play state. Walkers write and read nothing when the game is saved.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Walkers;

namespace Sweet_Transit.World.User
{
    public class WalkerUser : WorldUser
    {

        private PopWorkerEntity entity;
        /// <summary>
        /// A negative value hides the walker.
        /// </summary>
        public float animation;
        private byte direction;
        public int creation_time;
        public int last_shop;
        public WalkerDataRef child;

        public override EntityWithCost Cost_entity
        {
            get { return null; }
        }

        public WalkerUser(Vector3 position, PopWorkerEntity entity) : base(position, WorldChunkHandler.GetUser(position))
        {
            this.entity = entity;
            // The id is only valid within the current tile's list; it is replaced whenever the
            // tile changes.
            id = tile.dynamic_objects.Add(this);
            creation_time = Main.World.time.Second_gametime;
            // The start time is shifted by 20 times (random - 0.5); a draw of 0.75 shifts it by 5,
            // so last_shop lies 5 seconds in the past.
            last_shop = Main.World.time.Second_gametime - (int)(20f * (Main.World.random.NextFloat() - 0.5f));
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            if (animation < 0 || camera.Zoom < Defaults.people_draw_zoom)
            {
                return;
            }
            if (Main.World.state == GameWorld.State.Play)
            {
                // The animation advances per drawn frame, scaled by game speed, and freezes
                // outside Play state.
                animation += Main.World.time.Frame_speed / 60f;
            }
            int frame = entity.Animation.Sprite.GetAnimationFrame(animation);
            IDrawSpriteEntity draw = entity.Animation.GetDrawSprite(frame, direction, ChunkDrawHelper.direction_sprite);
            if (position.Y > 0)
            {
                draw.DrawHeight(layers, camera.WorldToScreenFlat(position), position.Y, Color.White, 23, 8, 5, camera.Zoom, position.Y * 10 * camera.Zoom, DrawFlag.None);
            }
            else
            {
                // A walker on a bridge ramp is drawn with a sort offset of -35 times the zoom.
                if (tile.objects.Locked is BridgeRampUser)
                {
                    draw.Draw(layers, camera.WorldToScreen(position), Color.White, 23, 8, 5, camera.Zoom, -35 * camera.Zoom);
                }
                else
                {
                    draw.Draw(layers, camera.WorldToScreen(position), Color.White, 23, 8, 5, camera.Zoom);
                }
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
        }

        public void CheckIfNewTile()
        {
            TileUser new_tile = WorldChunkHandler.GetUserOrNull(position);
            if (new_tile == tile)
            {
                return;
            }
            // Outside the map there is no tile, and the walker stays registered on the old one.
            if (new_tile == null)
            {
                return;
            }
            // The walker is removed from the old list before the add, so it is never held by two
            // tiles at once.
            tile?.dynamic_objects.RemoveAt(id);
            tile = new_tile;
            this.id = tile.dynamic_objects.Add(this);
        }

        public void SetPosition(Vector3 position)
        {
            // Must run before position is overwritten, because the facing comes from the old and
            // new points; with 8 directions, an angle of 0.5 gives byte 4.
            float angle = UserBase.GetAngle(new Vector2(position.X, position.Z), new Vector2(this.position.X, this.position.Z));
            direction = (byte)(entity.Animation.Sprite.Directions * angle + 0.5f);
            this.position = position;
        }

        public override bool CheckIfValid()
        {
            return true;
        }

        protected override void DoDestroy()
        {
            tile?.dynamic_objects.RemoveAt(id);
            tile = null;
        }

        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            return;
        }

        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            return;
        }
    }

}
