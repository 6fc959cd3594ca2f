/*
 * Simulates and draws one emitter's particles, kept in a fixed ring buffer sized by the entity's
 * count. Each public Update first ages every live particle and drops expired ones from the front
 * of the ring. Then, if the next slot is free and enough time has passed, it spawns spawn_count
 * particles with offsets hashed from the slot index and seed, rotated into world space by the
 * emitter's yaw (and pitch, in the second overload). Draw walks the same live range and fades,
 * tints and scales each particle by its remaining life.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using STVisual.Utility;
using Sweet_Transit.World.User;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.World
{
    /// <summary>
    /// Being a struct, a copy shares the items array but keeps its own start, count and timer, so
    /// it must be updated in place.
    /// </summary>
    public struct DynamicParticleUser
    {
        /// <summary>
        /// Ring buffer: the live particles are the count slots starting at start, wrapping at the
        /// array length.
        /// </summary>
        private Item[] items;
        private ushort start, count;
        /// <summary>
        /// Time since the last emission. Starting it at max_emission_time lets the first update
        /// emit at once when strength is at least 1.
        /// </summary>
        private float last_emission;

        public byte seed;

        public DynamicParticleUser(DynamicParticleEntity entity, byte seed)
        {
            items = new Item[entity.count];
            start = 0;
            count = 0;

            this.seed = seed;
            this.last_emission = entity.max_emission_time;
        }

        public void Update(DynamicParticleEntity entity, Vector3 position, float angle, float strength, float speed)
        {
            Update(entity, strength);

            int next = (start + count) % items.Length;
            // Emission needs the slot after the newest particle to be free and last_emission times
            // strength to reach max_emission_time, so a strength of 2 halves the wait.
            if (items[next].Alive || last_emission * strength < entity.max_emission_time)
                return;

            // Only emitters at ground height check the tile at the spawn point. A tile that blocks
            // particles resets the timer, so the next try waits a full interval.
            if (position.Y == 0f)
            {
                TileUser tile_next = WorldChunkHandler.GetUserOrNull(position + Rotate(entity.position, angle));
                if (tile_next != null && tile_next.objects.Block_particles)
                {
                    last_emission = 0f;
                    return;
                }
            }

            for (int i = 0; i < entity.spawn_count; i++)
            {
                // The hash inputs are the slot index plus offsets 0 to 5 plus the seed, so a given
                // slot always gets the same variation for a given seed.
                Vector3 s_position = new Vector3(entity.position.X + entity.variation_position.X * CHash16Bit.GetFloat(next + seed), entity.position.Y + entity.variation_position.Y * CHash16Bit.GetFloat(next + 1 + seed), entity.position.Z + entity.variation_position.Z * CHash16Bit.GetFloat(next + 2 + seed));
                Vector3 s_vector = new Vector3(entity.move_vector.X + entity.variation_vector.X * CHash16Bit.GetFloat(next + 3 + seed), entity.move_vector.Y + entity.variation_vector.Y * CHash16Bit.GetFloat(next + 4 + seed), entity.move_vector.Z + entity.variation_vector.Z * CHash16Bit.GetFloat(next + 5 + seed));

                // Speed is added along local Z before rotation, so it follows the emitter's
                // facing.
                items[next++] = new Item(position + Rotate(s_position, angle), Rotate(s_vector + Vector3.UnitZ * speed, angle), entity.life);
                next %= items.Length;
            }

            count += entity.spawn_count;
            last_emission = 0f;
        }

        public void Update(DynamicParticleEntity entity, Vector3 position, float angle, float pitch_angle, float strength, float speed)
        {
            Update(entity, strength);

            int next = (start + count) % items.Length;
            if (items[next].Alive || last_emission * strength < entity.max_emission_time)
                return;

            // Same emission rule as the yaw-only overload, but without the ground-tile check.
            for (int i = 0; i < entity.spawn_count; i++)
            {
                Vector3 s_position = new Vector3(entity.position.X + entity.variation_position.X * CHash16Bit.GetFloat(next + seed), entity.position.Y + entity.variation_position.Y * CHash16Bit.GetFloat(next + 1 + seed), entity.position.Z + entity.variation_position.Z * CHash16Bit.GetFloat(next + 2 + seed));
                Vector3 s_vector = new Vector3(entity.move_vector.X + entity.variation_vector.X * CHash16Bit.GetFloat(next + 3 + seed), entity.move_vector.Y + entity.variation_vector.Y * CHash16Bit.GetFloat(next + 4 + seed), entity.move_vector.Z + entity.variation_vector.Z * CHash16Bit.GetFloat(next + 5 + seed));

                items[next++] = new Item(position + Rotate(s_position, angle, pitch_angle), Rotate(s_vector + Vector3.UnitZ * speed, angle, pitch_angle), entity.life);
                next %= items.Length;
            }

            count += entity.spawn_count;
            last_emission = 0f;
        }

        private void Update(DynamicParticleEntity entity, float strength)
        {
            // Frame_speed/60 is the time step for both the emission timer and particle motion.
            last_emission += Main.World.time.Frame_speed / 60f;
            float speed = Main.World.time.Frame_speed / 60f;
            Vector3 wind = Main.World.day_time.Weather.Wind_vector * entity.wind_strength * Main.World.day_time.Clouds_speed;

            for (int i = 0; i < count; i++)
            {
                int next = (start + i) % items.Length;
                items[next].Update(entity, strength, speed, wind);
            }

            // Only particles at the front are removed. An expired particle behind a live one stays
            // counted until every particle before it has expired.
            while (!items[start].Alive && count > 0)
            {
                count--;
                start = (ushort)((start + 1) % items.Length);
            }
        }

        /// <summary>
        /// Rotates about the Y axis by mixing X and Z; Y is unchanged.
        /// </summary>
        private static Vector3 Rotate(Vector3 vector, float angle)
        {
            return new Vector3(
                        (float)(Math.Cos(angle) * vector.X + Math.Sin(angle) * vector.Z),
                        vector.Y,
                        (float)(Math.Cos(angle) * vector.Z - Math.Sin(angle) * vector.X));
        }

        /// <summary>
        /// Pitch is applied first about the X axis (mixing Y and Z), then yaw through the other
        /// overload.
        /// </summary>
        private static Vector3 Rotate(Vector3 vector, float angle, float pitch_angle)
        {
            vector = new Vector3(
                        vector.X,
                        (float)(Math.Cos(pitch_angle) * vector.Y + Math.Sin(pitch_angle) * vector.Z),
                        (float)(Math.Cos(pitch_angle) * vector.Z - Math.Sin(pitch_angle) * vector.Y));

            return Rotate(vector, angle);
        }

        /// <summary>
        /// Identical to Draw except for the layer pair it passes.
        /// </summary>
        public void DrawBottom(Camera camera, DrawSpriteCollectionLayers layers, DynamicParticleEntity entity, float sort_offset)
        {
            Draw(camera, layers, entity, 22, 7, sort_offset, DrawFlag.None, 1f);
        }

        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, DynamicParticleEntity entity, float sort_offset, DrawFlag flag = DrawFlag.None, float opacity = 1f)
        {
            Draw(camera, layers, entity, 23, 8, sort_offset, flag, opacity);
        }

        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, DynamicParticleEntity entity, byte layer, byte layer_shape, float sort_offset, DrawFlag flag = DrawFlag.None, float opacity = 1f)
        {
            for (int i = 0; i < count; i++)
            {
                int next = (start + i) % items.Length;
                // progress runs from 0 at spawn to 1 at the end of life and drives both the colour
                // and scale blends.
                float progress = 1f - items[next].Life / entity.life;
                float fader = 1f;

                // Life counts down, so fade_in is a remaining-life threshold. With life 4, fade_in
                // 3 and fade_out 1, Life 3.5 gives 1 - 0.5/1 = 0.5 and Life 0.5 gives 0.5/1 = 0.5;
                // between 3 and 1 the fader stays at 1.
                if (items[next].Life > entity.fade_in)
                    fader = 1f - (items[next].Life - entity.fade_in) / (entity.life - entity.fade_in);
                else if (items[next].Life < entity.fade_out)
                    fader = items[next].Life / entity.fade_out;

                fader *= opacity;

                // Particles whose alpha would truncate to 5 or less out of 255 are skipped.
                if ((int)(fader * 255f) <= 5)
                    continue;

                // The sprite variant is picked by slot index, and the sort key grows by height
                // times 30 times zoom.
                entity.sprite.Draw_sprites[next % entity.sprite.Draw_sprites.Length].DrawParticleHeight(layers, camera.WorldToScreenFlat(items[next].Position), items[next].Position.Y, Color.Lerp(entity.color_start, entity.color_end, progress) * fader, layer, layer_shape, 5, camera.Zoom, (entity.scale_start * (1f - progress) + entity.scale_end * progress) * camera.Zoom, sort_offset + items[next].Position.Y * 30f * camera.Zoom, flag);
            }
        }

        private struct Item
        {
            private Vector3 position, vector;
            private float life;

            public Vector3 Position { readonly get => position; private set => position = value; }
            public float Life { readonly get => life; private set => life = value; }

            public bool Alive => Life > 0f;

            public Item(Vector3 position, Vector3 vector, float life)
            {
                this.Position = position;
                this.vector = vector;
                this.Life = life;
            }

            /// <summary>
            /// Integrates one step: move by the current vector, shrink the vector by damping, then
            /// add wind. Strength above 1 shortens life proportionally, while strength below 1
            /// still ages particles at the normal rate.
            /// </summary>
            public void Update(DynamicParticleEntity entity, float strength, float speed, Vector3 wind)
            {
                Position += vector * speed;
                vector -= vector * entity.damping * speed;
                vector += wind * speed;
                if (strength > 1f)
                    Life -= speed * strength;
                else
                    Life -= speed;
            }
        }
    }
}
