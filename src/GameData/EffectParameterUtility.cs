/*
 * Extension methods that push one value into every effect parameter held in a growable array, so a
 * single call updates the same role in several loaded effects. Each overload loops over the array
 * and calls SetValue on each parameter in turn. An empty array leaves every effect unchanged. The
 * arrays are filled elsewhere, by registering parameters from individual effects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Array = STVisual.Utility.GrowArray<Microsoft.Xna.Framework.Graphics.EffectParameter>;

namespace Sweet_Transit.GameData
{
    public static class EffectParameterUtility
    {
        /// <summary>
        /// Indexes from 0 to Count, so only the filled slots are visited and not any spare capacity
        /// the array may hold.
        /// </summary>
        public static void Apply(this Array array, bool value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, float value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        /// <summary>
        /// The same array instance is handed to every parameter, and each SetValue call reads it
        /// again. Filling one array therefore sets all the registered effects to the same contents.
        /// </summary>
        public static void Apply(this Array array, float[] value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, int value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Matrix value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Matrix[] value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Quaternion value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector2 value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector2[] value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector3 value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector3[] value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector4 value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        public static void Apply(this Array array, Vector4[] value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }

        /// <summary>
        /// Every parameter in the array is bound to the same texture.
        /// </summary>
        public static void Apply(this Array array, Texture value)
        {
            for (int i = 0; i < array.Count; i++)
                array[i].SetValue(value);
        }
    }
}
