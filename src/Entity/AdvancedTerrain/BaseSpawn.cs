/*
 * Turns a terrain cell's richness and height into an integer spawn amount. Each channel is read
 * from a definition with defaults and gated to an inclusive [min, max] window. It is then shifted
 * and divided, optionally inverted, offset by a base plus a random share, and scaled. GetAmount
 * adds the two channel scores and truncates the sum, and the setters let each parameter be changed
 * after construction.
 */
using STVisual.DefReader;
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Abstract base holding two parallel parameter sets, one for richness and one for height, each
    /// used by GetFactor in the same way.
    /// </summary>
    public abstract class BaseSpawn
    {
        public float Richness_min { get; private set; }
        public float Richness_max { get; private set; }
        public float Richness_base { get; private set; }
        public float Richness_random { get; private set; }
        public float Richness_factor { get; private set; }
        public bool Richness_invert { get; private set; }

        public float Height_min { get; private set; }
        public float Height_max { get; private set; }
        public float Height_base { get; private set; }
        public float Height_random { get; private set; }
        public float Height_factor { get; private set; }
        public bool Height_invert { get; private set; }

        public BaseSpawn(DefValueArray definition)
        {
            Richness_min = definition.GetFloat("richness_min", 0f);
            Richness_max = definition.GetFloat("richness_max", 1f);
            Richness_base = definition.GetFloat("richness_base", 0f);
            Richness_random = definition.GetFloat("richness_random", 0f);
            Richness_factor = definition.GetFloat("richness_factor", 1f);
            Richness_invert = definition.GetBool("richness_invert", false);

            // Height min, max, base and random from the definition are halved on read, but
            // height_factor is not; richness values are kept as written.
            Height_min = definition.GetFloat("height_min", 0f) * 0.5f;
            Height_max = definition.GetFloat("height_max", 1f) * 0.5f;
            Height_base = definition.GetFloat("height_base", 0f) * 0.5f;
            Height_random = definition.GetFloat("height_random", 0f) * 0.5f;
            Height_factor = definition.GetFloat("height_factor", 1f);
            Height_invert = definition.GetBool("height_invert", false);
        }

        /// <summary>
        /// Draws exactly two values from random, richness first, so the order fixes which draw each
        /// channel gets for a given hash state. The int cast truncates toward zero: a = 2.7 and b =
        /// 1.6 give 4.
        /// </summary>
        public int GetAmount(CHash16Bit random, TerrainData.Item item)
        {
            float a = GetFactor(item.richness, Richness_min, Richness_max, Richness_base, Richness_random * random.NextFloat(), Richness_factor, Richness_invert);
            float b = GetFactor(item.height, Height_min, Height_max, Height_base, Height_random * random.NextFloat(), Height_factor, Height_invert);
            return (int)(a + b);
        }

        /// <summary>
        /// Returns 0 when value lies outside [min, max], bounds included. Otherwise it subtracts
        /// min, divides by max, inverts with 1 - value if asked, adds start and random, and
        /// multiplies by factor. Example: value 0.6, min 0.2, max 0.8, start 0.1, random 0.05,
        /// factor 10 gives 0.4 / 0.8 = 0.5, then 0.65, then 6.5.
        /// </summary>
        private float GetFactor(float value, float min, float max, float start, float random, float factor, bool invert)
        {
            if (value < min || value > max)
                return 0;
            value = (value - min) / max;
            if (invert)
                value = 1f - value;
            value += start + random;
            return value * factor;
        }

        public void SetRichnessMin(float value)
        {
            Richness_min = value;
        }

        public void SetRichnessMax(float value)
        {
            Richness_max = value;
        }

        public void SetRichnessBase(float value)
        {
            Richness_base = value;
        }

        public void SetRichnessRandom(float value)
        {
            Richness_random = value;
        }

        public void SetRichnessFactor(float value)
        {
            Richness_factor = value;
        }

        public void SetRichnessInvert(bool value)
        {
            Richness_invert = value;
        }

        public void ToggleRichnessInvert()
        {
            Richness_invert = !Richness_invert;
        }

        /// <summary>
        /// The height setters store the value as given, without the halving the constructor applies
        /// to definition values.
        /// </summary>
        public void SetHeightMin(float value)
        {
            Height_min = value;
        }

        public void SetHeightMax(float value)
        {
            Height_max = value;
        }

        public void SetHeightBase(float value)
        {
            Height_base = value;
        }

        public void SetHeightRandom(float value)
        {
            Height_random = value;
        }

        public void SetHeightFactor(float value)
        {
            Height_factor = value;
        }

        public void SetHeightInvert(bool value)
        {
            Height_invert = value;
        }

        public void ToggleHeightInvert()
        {
            Height_invert = !Height_invert;
        }
    }
}
