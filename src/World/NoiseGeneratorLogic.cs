/*
 * GetValue adds seed_offset to the seed and position_offset to the grid position, then returns
 * Perlin noise with the set size and power. Any other noise type returns 0.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace Sweet_Transit.World
{
    /// <summary>
    /// customizable noise generator that returns rounded values
    /// </summary>
    public class NoiseGeneratorLogic
    {
        public NoiseType noise_type;
        public uint seed_offset;
        public Vector2 position_offset = Vector2.Zero;
        public float size = 1f;
        public float power = 2f;
        public string name = "no_name";

        public float GetValue(uint seed, int x, int y) => noise_type switch
        {
            NoiseType.Perlin => NoiseGenerator.PerlinNoise(seed_offset + seed, position_offset.X + x, position_offset.Y + y, size, power),
            _ => 0,
        };
    }
}
