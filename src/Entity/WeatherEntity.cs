/*
 * Holds one weather type read from a definition: its transition speed, chance, darkness, wind,
 * clouds, atmosphere color, duration range, and the names of the weathers that may follow it. The
 * constructor fills every value at once. IsInNextList then checks a candidate name against the
 * follow list.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class WeatherEntity
    {
        /* IDs */

        public string Name { get; private set; }
        public float Transition_speed { get; private set; }
        public float Chance { get; private set; }
        public float Darkness { get; private set; }

        /* Variables */

        public float Wind_direction { get; private set; }
        public Vector3 Clouds_coverage { get; private set; }
        public float Wind_speed { get; private set; }
        public Color Clouds_color { get; private set; }
        public float Clouds_color_override { get; private set; }
        public Color Atmosphere_color { get; private set; }
        public float Atmosphere_color_override { get; private set; }
        public float Duration_min { get; private set; }
        public float Duration_max { get; private set; }
        public string[] Next { get; private set; }

        /* Constructor */

        public WeatherEntity(DefValueArray definition, Data data)
        {
            // The weather is identified by its definition node name, which other weathers' next
            // lists refer to.
            Name = definition.Name;
            Transition_speed = definition.GetFloat("transition_speed", 0.001f);
            Chance = definition.GetFloat("chance", 1);
            Darkness = definition.GetFloat("darkness");
            // Stored in radians; the default of -20 degrees becomes about -0.349.
            Wind_direction = MathHelper.ToRadians(definition.GetFloat("wind_direction", -20));
            Wind_speed = definition.GetFloat("wind_speed", 0.00015f);
            // Defaults to (0.3, 0.7, 0) when the definition omits it.
            Clouds_coverage = definition.GetVector3("clouds_coverage", new Vector3(0.3f, 0.7f, 0));
            Clouds_color = definition.GetColor("clouds_color", Color.Black);
            Clouds_color_override = definition.GetFloat("clouds_color_override");
            Atmosphere_color = definition.GetColor("atmosphere_color", Color.Black);
            Atmosphere_color_override = definition.GetFloat("atmosphere_color_override");
            Duration_min = definition.GetFloat("duration_min");
            // With the defaults the duration range runs from the GetFloat default for duration_min
            // up to 1.
            Duration_max = definition.GetFloat("duration_max", 1);
            // These are plain names, not resolved entities.
            Next = definition.GetArray("next");
        }

        /* Locals */

        public bool IsInNextList(string name)
        {
            // Linear scan using string equality, which is ordinal and case-sensitive. An empty
            // Next list always returns false.
            for (int i = 0; i < Next.Length; i++)
            {
                if (name == Next[i]) return true;
            }
            return false;
        }
    }
}
