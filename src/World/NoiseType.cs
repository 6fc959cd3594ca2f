/*
 * Noise kinds. Perlin is the only member, with the value 0.
 */
namespace Sweet_Transit.World
{
    public enum NoiseType
    {
        Perlin
    }
}
