/*
 * Places a decoration on a tile and keeps it drawn, on the minimap, in collision and in saves. The
 * constructor takes its entity, direction and variation from build settings. Draw calls render the
 * ground patch, body and top sprites and register ambience sounds. OnCreate adds a collision entry
 * to the world's first collision list, and DoDestroy removes that same entry, so OnCreate has to
 * run first. GetData writes a type tag and then fields that SetData reads back in the same order,
 * and a missing entity becomes a dummy that CheckIfValid rejects.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.Build;
using STMG.Drawing;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// Deco user
    /// </summary>
    public class DecoUser : WorldUser, ICollisionCheckUser
    {
        /// <summary>
        /// Entity of built deco
        /// </summary>
        public DecoEntity entity;

        /// <summary>
        /// Direction of this deco
        /// </summary>
        public byte direction;

        /// <summary>
        /// Variation of this deco
        /// </summary>
        public byte variation;

        /// <summary>
        /// Icollision of deco
        /// </summary>
        public ICollision Collision => entity.collision;

        /// <summary>
        /// Color id of foliage
        /// </summary>
        private int Color_id => variation + tile.Variation;

        /// <summary>
        /// Collision position of this entity
        /// </summary>
        public CollisionPosition collision_position;

        /// <inheritdoc />
        public override EntityWithCost Cost_entity => entity;

        /// <summary>
        /// Creates new DecoUser instance
        /// </summary>
        public DecoUser() { }

        /// <summary>
        /// Creates new DecoUser instance
        /// </summary>
        public DecoUser(TileUser tile, BuildItemSettings settings) : base(settings.position, tile)
        {
            // The cast throws if the settings carry an entity that is not a DecoEntity.
            entity = (DecoEntity)settings.entity;
            // The modulo keeps values in byte range, so a frame of 300 gives variation 44 (300 -
            // 256).
            direction = (byte)(settings.direction % 256);
            variation = (byte)(settings.frame % 256);
        }

        /// <inheritdoc />
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Below zoom 0.4 each variation gets its own cutoff in the range 0 to 1. Variation 2
            // gives 0.4354 % 0.4 = 0.0354, divided by 0.4 is 0.0885, so it hides only below zoom
            // 0.0885. Variation 1 gives 0.544 and hides at every zoom under 0.4. Variation 0 gives
            // 0. A culled deco also registers no ambience.
            if (camera.Zoom < 0.4f && camera.Zoom < variation * 0.2177f % 0.4f / 0.4f) return;

            Vector2 screen_pos = camera.WorldToScreen(position);
            // The ground patch goes untinted on layer 14, apart from the tinted sprite layers.
            if (entity.Ground_patch != null) entity.Ground_patch.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[14], screen_pos, Color.White, camera.Zoom, 0, DrawFlag.None);

            if (entity.Sprite != null)
            {
                IDrawSpriteEntity sprite = entity.Sprite.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite);
                // Offset 0 draws the body on the base layer indices.
                DrawSprite(sprite, screen_pos, camera, layers, 0);
            }

            if (entity.Sprite_top != null)
            {
                IDrawSpriteEntity sprite = entity.Sprite_top.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite);
                // Offset 1 moves the top sprite one layer up (23 and 8) and sets the third layer
                // argument to 5 instead of 0.
                DrawSprite(sprite, screen_pos, camera, layers, 1);
            }

            // Ambience is added on every draw of a visible deco at volume 0.5, so off-screen or
            // culled decos contribute none.
            if (entity.Ambience_day.Entity != null) layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, 0.5f);
            if (entity.Ambience_night.Entity != null) layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, 0.5f);
        }

        /// <summary>
        /// Draws sprite
        /// </summary>
        private void DrawSprite(IDrawSpriteEntity sprite, Vector2 screen_pos, Camera camera, DrawSpriteCollectionLayers layers, int offset)
        {
            // The leaf tint is picked by variation modulo the palette size, so variation 5 with 3
            // colors uses index 2. An empty Leaf_colors array throws on the modulo.
            sprite.Draw(layers, screen_pos, entity.Leaf_colors[variation % entity.Leaf_colors.Length], (byte)(22 + offset), 
                (byte)(7 + offset), (byte)(offset == 0 ? 0 : 5), camera.Zoom, 0, DrawFlag.None);

            // Lights use the tile's variation rather than the deco's variation, and they share the
            // sprite's layer indices.
            if (sprite.Has_lights) sprite.DrawLights(layers, screen_pos, (byte)(22 + offset), (byte)(7 + offset), tile.Variation, camera.Zoom, 0, DrawFlag.None);
        }

        /// <inheritdoc />
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Vector2 screen_pos = camera.WorldToScreen(position);
            // Build mode draws both sprites in the muted build colour on layers 22 and 23, without
            // the ground patch or lights.
            if (entity.Sprite != null) entity.Sprite.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[22], screen_pos, BuildData.Color_world_not_important, camera.Zoom, 0, DrawFlag.None);
            if (entity.Sprite_top != null) entity.Sprite_top.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], screen_pos, BuildData.Color_world_not_important, camera.Zoom, 0, DrawFlag.None);

            if (entity.Ambience_day.Entity != null) layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, 0.5f);
            if (entity.Ambience_night.Entity != null) layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, 0.5f);
        }

        /// <inheritdoc />
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            Vector2 screen_pos = camera.WorldToScreen(position);
            // The ghost preview puts both sprites on layer 2 in the caller's colour.
            if (entity.Sprite != null) entity.Sprite.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], camera.WorldToScreen(position), color, camera.Zoom, 0, DrawFlag.None);
            if (entity.Sprite_top != null) entity.Sprite_top.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[2], camera.WorldToScreen(position), color, camera.Zoom, 0, DrawFlag.None);
        }

        /// <inheritdoc />
        public void DrawCollision(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color) => collision_position.Draw(camera, layer, color);

        /// <inheritdoc />
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            // The deco tints one pixel of a 2x2 block: offset is top-left, +1 is to the right, and
            // +length is the next row. With X >= tile.X and Z >= tile.Y, it writes offset + length
            // + 1.
            if (position.X < tile.X)
            {
                if (position.Z < tile.Y) buffer[offset] = ColorUtility.Blend(entity.Map_color, buffer[offset]);
                else buffer[offset + length] = ColorUtility.Blend(entity.Map_color, buffer[offset + length]);
            }
            else
            {
                if(position.Z < tile.Y) buffer[offset + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + 1]);
                else buffer[offset + length + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + length + 1]);
            }
        }

        /// <inheritdoc />
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            //Collision
            collision_position = new CollisionPosition(position, Collision, this);
            // This exact instance is removed in DoDestroy, so replacing collision_position
            // elsewhere would leave a stale entry in the list.
            Chunk.World.collisions[0].Add(collision_position);
        }

        /// <inheritdoc />
        protected override void DoDestroy()
        {
            //Remove from tile
            tile.RemoveUser(ref id);

            //Remove collision
            Chunk.World.collisions[0].Remove(collision_position);
        }

        /// <inheritdoc />
        public override bool CheckIfValid() => !entity.Dummy;

        /// <inheritdoc />
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // The type tag comes first, followed by X, Z, the entity reference, variation and
            // direction. SetData reads these from X onward, so the two orders must match.
            stream += (byte)UserType.Deco;

            // Y is not saved, and SetData restores it as 0.
            stream += position.X;
            stream += position.Z;
            stream += header.AddEntity(entity);
            stream += variation;
            stream += direction;
        }

        /// <inheritdoc />
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // C# evaluates arguments left to right, so the first implicit read is X and the second
            // is Z.
            position = new Vector3(stream, 0, stream);
            entity = header.GetEntity<DecoEntity>(stream);
            variation = stream;
            direction = stream;

            // An unresolved entity becomes a dummy, which makes CheckIfValid return false.
            if (entity == null) entity = new DecoEntity(true);
        }
    }
}
