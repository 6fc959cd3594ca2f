/*
 * Describes a looping particle effect attached to a placed object and draws it without keeping
 * per-particle state. Each particle's position, colour, scale and opacity are computed every call
 * from game time, its index and a hash. The constructor reads the definition and stores copies of
 * all offset vectors rotated for the four 90° directions, so Draw only indexes by direction. Load
 * and LoadArray return null when particles are turned off in settings, so owners must handle null.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.Entity
{
    public class StaticParticleEntity
    {
        private readonly SpriteEntity sprite;
        /// <summary>
        /// Particles drawn per Draw call. Each one is shifted in time by i/count of the life.
        /// </summary>
        private readonly int count;
        private readonly float life;
        /// <summary>
        /// After construction this holds variations × 4 entries, where block d (0 to 3) is the
        /// defined positions rotated by d × 90°.
        /// </summary>
        private readonly Vector3[] positions;
        /// <summary>
        /// Holds rotated copies per direction, as with positions; Draw reads the entry at index
        /// dir.
        /// </summary>
        private readonly Vector3[] move_vector;
        private readonly Vector3[] variation_vector;
        private readonly int variations;
        private readonly float variation_step;
        private readonly float wind_strength;
        private readonly float sort_offset;
        private readonly float fade_in;
        private readonly float fade_out;
        private readonly float scale_start;
        private readonly float scale_end;
        private readonly Color color_start;
        private readonly Color color_end;

        private StaticParticleEntity(DefValueArray definition, Data data)
        {
            sprite = SpriteEntity.Get(definition.GetChild("Graphics"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            count = definition.GetInt("count", 1);
            life = definition.GetFloat("life", 1f);
            positions = definition.GetVector3Array("positions", new Vector3[] { Vector3.Zero });
            move_vector = definition.GetVector3Array("move_vector", new Vector3[] { Vector3.Up });
            variation_vector = definition.GetVector3Array("variation_vector", new Vector3[] { Vector3.Zero });
            variation_step = definition.GetFloat("variation_step", 0.4f);
            wind_strength = definition.GetFloat("wind_strength", 100);
            sort_offset = definition.GetFloat("sort_offset", 0);
            fade_in = definition.GetFloat("fade_in", 0f);
            fade_out = definition.GetFloat("fade_out", 1f);
            scale_start = definition.GetFloat("scale_start", 1f);
            scale_end = definition.GetFloat("scale_end", 1f);
            color_start = definition.GetColor("color_start", Color.White);
            color_end = definition.GetColor("color_end", Color.White);
            // Taken before rotation, so it counts the defined positions, not the four-fold array.
            variations = positions.Length;
            positions = Rotate(positions);
            move_vector = Rotate(move_vector);
            variation_vector = Rotate(variation_vector);
        }

        /// <summary>
        /// Lays out four copies back to back. With 2 input vectors, entries 0–1 are unrotated, 2–3
        /// are at 90°, 4–5 at 180° and 6–7 at 270°.
        /// </summary>
        public static Vector3[] Rotate(Vector3[] vectors)
        {
            int l = vectors.Length;
            Vector3[] new_data = new Vector3[vectors.Length * 4];
            for (int i = 0; i < vectors.Length; i++)
            {
                new_data[i] = vectors[i];
                new_data[l + i] = Rotate(vectors[i], MathHelper.ToRadians(90));
                new_data[l*2 + i] = Rotate(vectors[i], MathHelper.ToRadians(180));
                new_data[l*3 + i] = Rotate(vectors[i], MathHelper.ToRadians(270));
            }
            return new_data;
        }

        /// <summary>
        /// Rotates around the vertical Y axis. At 90°, cos is about 0 and sin is 1, so (X, Y, Z)
        /// becomes about (Z, Y, −X), and (1, 0, 0) turns into about (0, 0, −1).
        /// </summary>
        public static Vector3 Rotate(Vector3 vector, float angle)
        {
            return new Vector3((float)Math.Cos(angle) * vector.X + (float)Math.Sin(angle) * vector.Z, vector.Y,
                -(float)Math.Sin(angle) * vector.X + (float)Math.Cos(angle) * vector.Z);
        }

        /// <summary>
        /// Load the specified definition and data.
        /// </summary>
        public static StaticParticleEntity Load(DefValueArray definition, Data data)
        {
            if (definition != null && Main.settings.particles) return new StaticParticleEntity(definition, data);
            return null;
        }

        /// <summary>
        /// Load the specified children.
        /// </summary>
        public static StaticParticleEntity[] LoadArray(DefValueArray definition, Data data)
        {
            // Builds one particle entity per child definition, in child order.
            if (definition == null || !Main.settings.particles) return null;
            var result = new StaticParticleEntity[definition.Children.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = new StaticParticleEntity(definition.Children[i], data);
            return result;
        }

        /// <summary>
        /// Draw particles at object position
        /// </summary>
        public void Draw(Camera camera, DrawSpriteCollectionLayers layers, Vector3 position, byte direction, int variation, float opacity)
        {
            // Direction is reduced mod 4 and variation picks a position inside that direction's
            // block. With 3 variations, variation 7 and direction 5, dir is 1 and the index is 7 %
            // 3 + 1 × 3 = 4.
            int dir = direction % 4;
            Vector3 init_position = positions[variation % variations + dir * variations];
            // A position with negative Y suppresses the whole effect for that variation and
            // direction.
            if (init_position.Y < 0) return;
            init_position += position;

            for (int i = 0; i < count; i++)
            {
                // Particle age combines game time, its fraction, an even phase of i/count × life
                // and a hashed jitter scaled by variation_step, then wraps by life. With life 2
                // and count 4, particle 1 runs 0.5 behind particle 0.
                float time = Main.World.time.Second_gametime + Main.World.time.Second_gametime_factor + (float)i / count * life + variation_step * CHash16Bit.GetFloat(i + variation);
                time %= life;
                float time_life_step = time / life;
                float alpha = 1f;

                //Positioning
                Vector3 pos = init_position + move_vector[dir] * time;
                pos += new Vector3(variation_vector[dir].X * CHash16Bit.GetFloat(i + variation),
                                    variation_vector[dir].Y * CHash16Bit.GetFloat(i + variation + 1),
                                    variation_vector[dir].Z * CHash16Bit.GetFloat(i + variation + 2)) * time;
                // Wind drift grows with the cube of the life fraction. At half life the factor is
                // 0.125 of the full value, so particles rise first and then bend with the wind.
                float ws = Main.World.day_time.Clouds_speed * time_life_step * time_life_step * time_life_step * wind_strength;
                pos += Main.World.day_time.Weather.Wind_vector * ws;
                Vector2 screen_position = camera.WorldToScreenFlat(pos);

                //Opacity
                if (time < fade_in) alpha = time / fade_in;
                else if (time > fade_out) alpha = 1f - (time - fade_out) / (life - fade_out);
                alpha *= opacity;

                // The sprite frame cycles by particle index. Colour and scale interpolate linearly
                // over the life, and scale and sort offset are multiplied by the camera zoom.
                sprite.Draw_sprites[i % sprite.Draw_sprites.Length].DrawParticleHeight(layers, screen_position, pos.Y,
                    Color.Lerp(color_start, color_end, time_life_step) * alpha, 23, 8, 5,
                    camera.Zoom, (scale_start * (1 - time_life_step) + scale_end * time_life_step) * camera.Zoom, sort_offset * camera.Zoom, DrawFlag.None);
            }
        }
    }
}
