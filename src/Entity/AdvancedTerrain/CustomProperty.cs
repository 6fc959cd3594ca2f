/*
 * Wraps a tunable float that has a default, clamping bounds and a callback that pushes each change
 * back into the owning object's field. The static Get reads one named value from a definition. A
 * child node turns the value into an adjustable property filed under a named group in the shared
 * list, while a plain entry is read once as a fixed float.
 */
using System;
using STVisual.DefReader;
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Allows to define a value between a min and max bounds.
    /// </summary>
    public class CustomProperty
    {
        private Action<float> set;
        public float Value { get; private set; }
        public float Default { get; private set; }
        public float Min { get; private set; }
        public float Max { get; private set; }

        public CustomProperty(float value, float min, float max, Action<float> set)
        {
            Value = Default = value;
            Min = min;
            Max = max;
            this.set = set;
        }

        public void Set(float value)
        {
            // Math.Clamp throws if Min exceeds Max, and the callback receives the clamped value,
            // so a request of 5 with bounds 0 to 1 stores and forwards 1.
            Value = Math.Clamp(value, Min, Max);
            set(Value);
        }

        /// <summary>
        /// Just gets a value of a child DefValueArray if it was there. Otherwise defualt is returned
        /// </summary>
        public static float Get(DefValueArray definition, string name, float default_value, GrowArray<CustomPropertyGroup> properties, Action<float> set)
        {
            DefValueArray value = definition.GetChild(name);
            if (value != null)
            {
                CustomProperty property = new CustomProperty(value.GetFloat("default", default_value), value.GetFloat("min", default_value), value.GetFloat("max", default_value), set);

                // Properties whose child nodes give the same name share one group, so one value
                // can drive them together; the first group with a matching name receives the
                // property.
                string group_name = value.GetString("name", "");
                for (int i = 0; i < properties.Count; i++)
                    if (properties[i].Name == group_name)
                    {
                        properties[i].Add(property);
                        return property.Default;
                    }

                properties.Add(new CustomPropertyGroup(group_name, property));
                return property.Default;
            }
            return definition.GetFloat(name, default_value);
        }
    }
}
