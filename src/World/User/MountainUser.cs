/*
 * Places mountain scenery on a tile as one of four shapes packed into size_code: bit 0 marks a
 * medium mountain, which also covers the tiles up and left to form a 2×2 block, and bit 1 marks a
 * tall one. The position-only constructor derives the code from tile.Variation and the
 * neighbouring mountain tiles, destroying objects locked on the three extra tiles a medium
 * mountain takes. OnCreate locks the covered tiles and raises low ones, DoDestroy unlocks and
 * lowers them, and SetSprites picks the draw sprite from the code. Saves hold the entity index and
 * size_code, and loading rebuilds the position from the tile and the medium bit.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using STMG.Drawing;
using STMG.Utility;
using static Sweet_Transit.World.User.MountainUser;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
    public class MountainUser : WorldUser
    {
        public enum Size : int
        {
            Small = 0,
            Medium = 1
        }

        /*MemberData*/
        private IDrawSpriteEntity draw_sprite;

        /*Size*/
        private byte size_code;

        public MountainUser() { }
        public MountainUser(Vector3 position, TileUser tile, MountainEntity entity) : base(position, tile) 
        { 
            Entity = entity;
            GetSizeCode();
        }
        /// <summary>
        /// An explicit size skips the neighbour checks: Medium sets size_code to 1 and Small leaves
        /// it 0, neither is tall, and the position is not shifted here.
        /// </summary>
        public MountainUser(Vector3 position, TileUser tile, MountainEntity entity, Size size) : base(position, tile)
        {
            Entity = entity;
            if(size == Size.Medium)
            size_code = 1;
        }

        /*Getsets*/
        public MountainEntity Entity { get; private set; }

        /// <summary>
        /// size_code values are 0 small, 1 medium, 2 small and tall, 3 medium and tall.
        /// </summary>
        public bool Is_medium => (size_code & 1) == 1;

        public bool Is_tall => (size_code & 2) == 2;
        public override EntityWithCost Cost_entity => null;

        /// <summary>
        /// The tile shows the entity's replacement tile entity in place of its own.
        /// </summary>
        public override TileEntity Get_tile_entity => Entity.Tile_replace;
        /*Draw*/
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 screen = camera.WorldToScreen(position);
            draw_sprite.Draw(layers, screen, Color.White, 23, 8, 5, camera.Zoom, 0f, DrawFlag.None);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Vector2 screen = camera.WorldToScreen(position);
            draw_sprite.Draw(layers[23], screen, BuildData.Color_world_not_important, camera.Zoom, 0f, DrawFlag.None);
        }

        /*Set_sprites*/
        public override void SetSprites()
        {
            SpriteEntity entity = null;

            if (Is_medium)
            {
                entity = Is_tall ? Entity.Medium_tall : Entity.Medium;
            }
            else
            {
                entity = Is_tall ? Entity.Small_tall : Entity.Small;
            }

            // The tile variation is passed both as the variation and, divided by the sprite's
            // frame count, as the direction.
            draw_sprite = entity.GetDrawSprite(tile.Variation, tile.Variation / entity.Sprite.Frames, ChunkDrawHelper.direction_sprite);

            if (Is_medium)
            {
                entity = Is_tall ? Entity.Medium_tall_top : Entity.Medium_top;
            }
            else
            {
                entity = Is_tall ? Entity.Small_tall_top : Entity.Small_top;
            }
        }
 
        /*Helpers*/
        private void GetSizeCode()
        {
            // The low 8 bits of the variation are scaled to 0 to 1; for example 300 gives 44/255,
            // about 0.17, which stays small when Medium_chance is 0.5.
            bool medium = (tile.Variation % 256) / 255f > Entity.Medium_chance; //Medium
            
            // Medium needs the top-left, top and left tiles to be mountain tiles that no medium
            // mountain already holds.
            if(medium && CanBeUsed(tile.ConnectionTopLeft) 
                && CanBeUsed(tile.ConnectionTop) 
                && CanBeUsed(tile.ConnectionLeft))
            {
                // Shifting half a tile up and left centres the sprite on the 2×2 block.
                position -= new Vector3(0.5f, 0, 0.5f);
                size_code = 1; //Sets size to medium

                //Destroys overlapping mountains
                tile.ConnectionTopLeft.objects.Locked?.Destroy();
                tile.ConnectionTop.objects.Locked?.Destroy();
                tile.ConnectionLeft.objects.Locked?.Destroy();

                // Tall needs mountain tiles diagonally around the 2×2 block; null neighbours count
                // as mountain, so blocks at the map edge can still qualify.
                if (IsMountain(tile.ConnectionTopLeft.ConnectionTopLeft) 
                    && IsMountain(tile.ConnectionTop.ConnectionTopRight) 
                    && IsMountain(tile.ConnectionLeft.ConnectionBottomLeft) 
                    && IsMountain(tile.ConnectionBottomRight))
                {
                    size_code = 3; //Makes size tall
                }
            }
            else if (IsMountain(tile.ConnectionTopLeft)
                && IsMountain(tile.ConnectionTopRight)
                && IsMountain(tile.ConnectionBottomLeft)
                && IsMountain(tile.ConnectionBottomRight))
            {
                size_code = 2; // Sets size to tall & small
            }
        }
        private static bool CanBeUsed(TileUser tile)
        {
            if (tile == null || !tile.Is_mountain)
                return false;
            // A tile already held by a medium mountain is refused, so medium mountains can't claim
            // each other's tiles.
            return !(tile.objects.Locked is MountainUser mountain 
                && mountain.Is_medium);
        }
        private static bool IsMountain(TileUser tile)
        {
            return tile == null || tile.Is_mountain;
        }

        /*Set_tile*/
        protected override void DoDestroy()
        {
            tile.RemoveUser(ref id);
            UnlockTile(tile);

            // A medium mountain also releases the three extra tiles it locked in OnCreate.
            if(Is_medium)
            {
                UnlockTile(tile.ConnectionTopLeft);
                UnlockTile(tile.ConnectionTop);
                UnlockTile(tile.ConnectionLeft);
            }
        }
        private void UnlockTile(TileUser tile)
        {
            tile.objects.Unlock(this);
            // Released tiles are set to 0.4 whatever their height was before locking.
            tile.SetHeight(0.4f, false);
        }
        /*Initials*/
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            LockTile(tile);

            if (Is_medium)
            {
                LockTile(tile.ConnectionTopLeft);
                LockTile(tile.ConnectionTop);
                LockTile(tile.ConnectionLeft);
            }
        }
        private void LockTile(TileUser tile)
        {
            tile.objects.Locked = this;
            // Only tiles at or below 0.5 are raised to 0.8, and higher tiles keep their height.
            if (tile.Height <= 0.5f)
            {
                tile.SetHeight(0.8f, false);
            }
        }

        public override bool CheckIfValid()
        {
            return Entity != null;
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // Record layout is tag byte 19, the entity index, then size_code; SetData reads the
            // last two in that order.
            stream += (byte)19;
            stream += header.AddEntity(Entity);
            stream += size_code;
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            Entity = header.GetEntity<MountainEntity>((int)stream);
            size_code = (byte)stream;

            // Position is rebuilt from tile coordinates with the same half-tile shift that
            // GetSizeCode applies to medium mountains.
            position = new Vector3(tile.X, 0, tile.Y);

            if(Is_medium)
            {
                position -= new Vector3(0.5f, 0, 0.5f);
            }
        }
    }
}
