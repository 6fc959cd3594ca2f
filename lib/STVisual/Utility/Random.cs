using System;

namespace STVisual.Utility
{
    /// <summary>Fixed table of 65536 pseudo-random 16-bit values, the same on every run.</summary>
    public static class Hash16Bit
    {
        public static readonly int[] Hash = Make();

        private static int[] Make()
        {
            int[] hash = new int[65536];
            uint state = 0x9E3779B9;
            for (int i = 0; i < hash.Length; i++)
            {
                // xorshift32
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                hash[i] = (int)(state >> 16);
            }
            return hash;
        }
    }

    /// <summary>
    /// Deterministic random numbers walking the Hash16Bit table from a seed. Not thread-safe:
    /// each thread takes its own copy.
    /// </summary>
    public class CHash16Bit
    {
        private int position;

        public int Seed { get; private set; }

        public CHash16Bit(int seed)
        {
            SetSeed(seed);
        }

        public void SetSeed(int seed)
        {
            Seed = seed;
            position = seed;
        }

        public CHash16Bit GetThreadCopy()
        {
            CHash16Bit copy = new CHash16Bit(Seed);
            copy.position = position;
            return copy;
        }

        /// <summary>0 to 65535.</summary>
        public int NextInt()
        {
            // The step mixes in a second table value so sequences of near seeds drift apart.
            int value = Hash16Bit.Hash[position & 0xFFFF] ^ Hash16Bit.Hash[(position >> 16) & 0xFFFF];
            position++;
            return value;
        }
        /// <summary>0 (included) to 1 (excluded).</summary>
        public float NextFloat() => NextInt() / 65536f;

        /// <summary>Table value at the index as 0 (included) to 1 (excluded).</summary>
        public static float GetFloat(int index) => Hash16Bit.Hash[index & 0xFFFF] / 65536f;
    }

    public static class NoiseGenerator
    {
        /// <summary>
        /// Fractal Perlin noise in 0..1 at (x, y): size is the feature size in units, and the
        /// result is raised to power (above 1 flattens the low values).
        /// </summary>
        public static float PerlinNoise(uint seed, float x, float y, float size, float power)
        {
            float total = 0, weight = 1, weights = 0, frequency = 1f / Math.Max(size, 0.0001f);
            for (int i = 0; i < 4; i++)
            {
                total += Noise(seed + (uint)i * 1013u, x * frequency, y * frequency) * weight;
                weights += weight;
                weight *= 0.5f;
                frequency *= 2f;
            }
            float value = Math.Clamp((total / weights + 1f) / 2f, 0f, 1f);
            return power == 1f ? value : MathF.Pow(value, power);
        }

        // Classic 2D gradient noise, -1..1.
        private static float Noise(uint seed, float x, float y)
        {
            int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
            float fx = x - x0, fy = y - y0;
            float u = Fade(fx), v = Fade(fy);
            float a = Gradient(seed, x0, y0, fx, fy);
            float b = Gradient(seed, x0 + 1, y0, fx - 1, fy);
            float c = Gradient(seed, x0, y0 + 1, fx, fy - 1);
            float d = Gradient(seed, x0 + 1, y0 + 1, fx - 1, fy - 1);
            float top = a + (b - a) * u;
            float bottom = c + (d - c) * u;
            return (top + (bottom - top) * v) * 1.4142f;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

        private static float Gradient(uint seed, int x, int y, float dx, float dy)
        {
            uint h = seed * 0x27d4eb2du ^ (uint)x * 0x85ebca6bu ^ (uint)y * 0xc2b2ae35u;
            h ^= h >> 15;
            h *= 0x2c1b3c6du;
            h ^= h >> 12;
            float angle = (h & 0xFFFF) / 65536f * MathF.PI * 2f;
            return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
        }
    }
}
