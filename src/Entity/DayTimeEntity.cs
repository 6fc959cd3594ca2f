/*
 * Holds the day–night cycle and the cloud, water and ambience settings read from a definition, and
 * answers time-of-day queries from them. LoadCycle turns each child of the Cycle block into one
 * keyframe spread across parallel arrays that share an index (Time_values, Darkness, the colour
 * arrays and Shadow_direction), and a keyframe that leaves out a value takes it from the keyframe
 * before it. GetStep finds the keyframe segment that contains a time. GetColor and GetDarkness
 * blend linearly between that keyframe and the next, while GetShadowDirection uses the value at
 * the start of the segment. Texture and sound references are created by name in Load and resolved
 * in OnLoadEnd, after all entities exist.
 */
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using DefReader = Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class DayTimeEntity : EntityWithIcon
{
    //All steps of cycles
    public float[] Time_values { get; private set; }
    public float[] Darkness { get; private set; }

    public Color[] Day_colors { get; private set; }
    public Color[] Shadows_colors { get; private set; }
    public Color[] Atmosphere_colors { get; private set; }
    public Color[] Clouds_colors { get; private set; }
    public Color[] Visualization_colors { get; private set; }
    public int[] Shadow_direction { get; private set; }

    public WeatherEntity[] Weather { get; private set; }

    //Darkness with zero lights
    public float Time_of_day_no_lights { get; private set; }

    //zbytek
    public EntityReference<TextureEntity> Clouds { get; private set; }
    public float Clouds_scale { get; private set; }
    public float Clouds_speed { get; private set; }

    public EntityReference<TextureEntity> Water { get; private set; }
    public float Water_scale { get; private set; }
    public Vector3 Water_color { get; private set; }
    public Vector3 Water_shore_color { get; private set; }
    public Vector3 Water_deep_color { get; private set; }
    public Vector3 Water_reflection_color { get; private set; }

    public Color Map_water_color { get; private set; }
    public Color Map_water_shore_color { get; private set; }
    public Color Map_water_deep_color { get; private set; }

    public EntityReference<TextureEntity> Water_caustics { get; private set; }
    public float Water_caustics_scale { get; private set; }

    public Native.ColorState State_water { get; private set; }
    public Native.ColorState State_water_bm { get; private set; }

    public EntityReference<AmbienceSoundEntity> Ambience_ocean { get; private set; }
    public EntityReference<AmbienceSoundEntity> Ambience_river { get; private set; }
    public EntityReference<AmbienceSoundEntity> Ambience_wind { get; private set; }
    public float Ambience_wind_max_zoom { get; private set; }
    public float Ambience_wind_min_zoom { get; private set; }
    public float Ambience_min_zoom { get; private set; }
    public float Ambience_max_zoom { get; private set; }

    public override void Load(DefValueArray definition, GameData.Data data)
    {
        base.Load(definition, data);

        LoadCycle(definition);
        LoadWeather(definition.GetChild("Weather"), data);

        Time_of_day_no_lights = definition.GetFloat("time_of_day_no_lights", 0.5f);

        // These references hold only a name here; Get in OnLoadEnd resolves them once every entity
        // has been loaded.
        Clouds = new EntityReference<TextureEntity>(definition.GetString("clouds"));
        MathHelper.ToRadians(definition.GetFloat("clouds_direction", 0));
        Clouds_scale = definition.GetFloat("clouds_scale", 16);
        Clouds_speed = definition.GetFloat("clouds_speed", 0.00015f);

        Water = new EntityReference<TextureEntity>(definition.GetString("water"));
        Water_scale = definition.GetFloat("water_scale", 1f);
        // Colours are written on a 0–255 scale and divided by 255, so both the default and any
        // configured value end up as 0–1 vectors; the default (23, 62, 105) becomes about (0.09,
        // 0.24, 0.41).
        Water_color = DefReader.DefValueUtility.GetVector3(definition, "water_color", new Vector3(23, 62, 105)) / 255;
        Water_shore_color = DefReader.DefValueUtility.GetVector3(definition, "water_shore_color", new Vector3(48, 83, 121)) / 255;
        Water_deep_color = DefReader.DefValueUtility.GetVector3(definition, "water_deep_color", new Vector3(28, 45, 65)) / 255;
        Water_reflection_color = DefReader.DefValueUtility.GetVector3(definition, "water_reflection_color", new Vector3(5, 18, 28)) / 255;

        Map_water_color = DefReader.DefValueUtility.GetColor(definition, "map_water_color", Color.White);
        Map_water_shore_color = DefReader.DefValueUtility.GetColor(definition, "map_water_shore_color", Color.White);
        Map_water_deep_color = DefReader.DefValueUtility.GetColor(definition, "map_water_deep_color", Color.White);

        Water_caustics = new EntityReference<TextureEntity>(definition.GetString("water_caustics"));
        Water_caustics_scale = definition.GetFloat("water_caustics_scale", 1f);
        State_water = Native.ColorState.Get(definition.GetString("state_water", ""), data);
        State_water_bm = Native.ColorState.Get(definition.GetString("state_water_bm", ""), data);

        Ambience_ocean = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience_ocean", ""));
        Ambience_river = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience_river", ""));
        Ambience_wind = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience_wind", ""));
        Ambience_wind_max_zoom = definition.GetFloat("ambience_wind_max_zoom", 5.5f);
        Ambience_wind_min_zoom = definition.GetFloat("ambience_wind_min_zoom", 0.2f);
        Ambience_min_zoom = definition.GetFloat("ambience_min_zoom", 0.5f);
        Ambience_max_zoom = definition.GetFloat("ambience_max_zoom", 3f);
    }

    /// <summary>
    /// Builds one keyframe per child of Cycle, in child order; the later lookups assume the
    /// children are listed with ascending times.
    /// </summary>
    private void LoadCycle(DefValueArray definition)
    {
        DefValueArray cycle_array = definition.GetChild("Cycle");
        Time_values = new float[cycle_array.Children.Count];
        Darkness = new float[cycle_array.Children.Count];
        Day_colors = new Color[cycle_array.Children.Count];
        Shadows_colors = new Color[cycle_array.Children.Count];
        Atmosphere_colors = new Color[cycle_array.Children.Count];
        Clouds_colors = new Color[cycle_array.Children.Count];
        Visualization_colors = new Color[cycle_array.Children.Count];
        Shadow_direction = new int[cycle_array.Children.Count];

        // Starting values for the first keyframe's missing keys; each later keyframe inherits from
        // the one before it instead.
        float time_value = -1;
        float darkness_value = 0;
        Color day_value = Color.White;
        Color shadow_value = Color.Black;
        Color atmosphere_value = Color.Transparent;
        Color clouds_value = shadow_value;
        Color visualization_value = Color.White;
        int shadow_direction_value = 1;

        for (int i = 0; i < cycle_array.Children.Count; i++)
        {
            // A keyframe's time comes from the child's name, not from a field, and is turned into
            // a float by EquationParser.GetFloat.
            time_value = STVisual.Utility.EquationParser.GetFloat(cycle_array.Children[i].Name);
            // Each getter falls back to the previous keyframe's value, so a darkness of 0.8 set
            // once stays in force until a later child sets a new one.
            darkness_value = cycle_array.Children[i].GetFloat("darkness", darkness_value);
            day_value = DefReader.DefValueUtility.GetColor(cycle_array.Children[i], "color_day", day_value);
            shadow_value = DefReader.DefValueUtility.GetColor(cycle_array.Children[i], "color_shadows", shadow_value);
            atmosphere_value = DefReader.DefValueUtility.GetColor(cycle_array.Children[i], "color_atmosphere", atmosphere_value);
            clouds_value = DefReader.DefValueUtility.GetColor(cycle_array.Children[i], "color_clouds", clouds_value);
            visualization_value = DefReader.DefValueUtility.GetColor(cycle_array.Children[i], "color_visualization", clouds_value);
            // The modulo keeps the direction within -3..3, because C# keeps the sign of the
            // dividend: 5 becomes 1, 4 becomes 0 and -1 stays -1.
            shadow_direction_value = cycle_array.Children[i].GetInt("shadow_direction", shadow_direction_value) % 4;

            Time_values[i] = time_value;
            Darkness[i] = darkness_value;
            Day_colors[i] = day_value;
            Shadows_colors[i] = shadow_value;
            Atmosphere_colors[i] = atmosphere_value;
            Clouds_colors[i] = clouds_value;
            Visualization_colors[i] = visualization_value;
            Shadow_direction[i] = shadow_direction_value;
        }
    }

    private void LoadWeather(DefValueArray definition, GameData.Data data)
    {
        // Creates one WeatherEntity per child of the Weather block, in child order.
        Weather = new WeatherEntity[definition.Children.Count];
        for (int i = 0; i < Weather.Length; i++)
        {
            Weather[i] = new WeatherEntity(definition.Children[i], data);
        }
    }

    public override void OnLoadEnd(GameData.Data data)
    {
        base.OnLoadEnd(data);

        // Resolution happens here and not in Load because the referenced textures and sounds may
        // be loaded after this entity.
        Clouds.Get(data);
        Water.Get(data);
        Water_caustics.Get(data);
        Ambience_ocean.Get(data);
        Ambience_river.Get(data);
        Ambience_wind.Get(data);
    }

    /// <summary>
    /// Returns the index of the keyframe that starts the segment containing time_value; times below
    /// 0 go to the first keyframe and times above 1 go to the last.
    /// </summary>
    private int GetStep(float time_value)
    {
        if (time_value < 0)
        {
            return 0;
        }
        else if (time_value > 1)
        {
            return Time_values.Length - 1;
        }

        int i = 0;
        // Stops at the first keyframe whose successor is later than the time. With Time_values {0,
        // 0.5, 1}, a time of 0.7 stops at index 1, while a time of exactly 1 runs to the end of
        // the loop and leaves i at the last index, 2.
        for (; i < Time_values.Length - 1; i++)
        {
            if (Time_values[i + 1] > time_value)
            {
                break;
            }
        }

        // Reached only when Time_values is empty, because then the loop never runs and i stays 0,
        // equal to the length; otherwise the loop leaves i at most Length - 1.
        if (i >= Time_values.Length)
        {
            return 0;
        }

        return i;
    }

    /// <summary>
    /// Blends the given colour array between the keyframe at the found step and the next one;
    /// colors must be one of the arrays indexed in parallel with Time_values.
    /// </summary>
    public Color GetColor(Color[] colors, float time_value)
    {
        int step_a = GetStep(time_value);

        // At the last keyframe there is no next one to blend with, so its colour is returned
        // unchanged.
        if (step_a == Time_values.Length - 1)
        {
            return colors[Time_values.Length - 1];
        }

        // Rescales the time to a 0–1 fraction of its segment; with keys 0.5 and 1, a time of 0.75
        // gives 0.5.
        time_value -= Time_values[step_a];
        time_value /= Time_values[step_a + 1] - Time_values[step_a];

        // Each channel is mixed on the 0–255 scale and then divided by 255f, because this Color
        // constructor takes float components in the 0–1 range; mixing R values of 0 and 200 at
        // fraction 0.25 gives 50/255.
        return new Color(
            (colors[step_a].R * (1 - time_value) + colors[step_a + 1].R * time_value) / 255f,
            (colors[step_a].G * (1 - time_value) + colors[step_a + 1].G * time_value) / 255f,
            (colors[step_a].B * (1 - time_value) + colors[step_a + 1].B * time_value) / 255f,
            (colors[step_a].A * (1 - time_value) + colors[step_a + 1].A * time_value) / 255f
        );
    }

    public Color GetDayColor(float time_value)
    {
        return GetColor(Day_colors, time_value);
    }

    public Color GetShadowsColor(float time_value)
    {
        return GetColor(Shadows_colors, time_value);
    }

    /// <summary>
    /// The blended atmosphere alpha is then scaled by a zoom factor, so the atmosphere tint drops
    /// to zero alpha at a zoom of 1 or more.
    /// </summary>
    public Color GetAtmoshpereColor(float time_value, float zoom)
    {
        Color color = GetColor(Atmosphere_colors, time_value);
        color.A = GetAtmosphereAlpha(color.A, zoom);
        return color;
    }

    public float GetDarkness(float time_value)
    {
        int step_a = GetStep(time_value);

        // Unlike GetColor, a time at or below 0 also returns the step's value directly instead of
        // blending.
        if (step_a == Time_values.Length - 1 || time_value <= 0)
        {
            return Darkness[step_a];
        }

        time_value -= Time_values[step_a];
        time_value /= Time_values[step_a + 1] - Time_values[step_a];

        // The same linear blend as GetColor, applied to a single float: darkness values of 0.2 and
        // 0.8 at fraction 0.5 give 0.5.
        return
            Darkness[step_a] * (1 - time_value) +
            Darkness[step_a + 1] * time_value;
    }

    /// <summary>
    /// Returns the factor that multiplies the atmosphere alpha. It is 0 for a zoom of 1 and above;
    /// below that it is 1 minus the EaseOut curve evaluated at zoom + 0.1.
    /// </summary>
    public static float GetAtmoshpereAlpha(float zoom)
    {
        if (zoom < 1)
        {
            return 1 - STMG.UI.Keyframe.EaseOut.Invoke(zoom + 0.1f);
        }
        return 0;
    }

    /// <summary>
    /// Scales a byte alpha by the zoom factor. A factor of 0 gives 0, a factor of 0.5 roughly
    /// halves the alpha, and the cast back to byte drops any fraction.
    /// </summary>
    public static byte GetAtmosphereAlpha(byte alpha, float zoom)
    {
        return (byte)((alpha / 255f) * GetAtmoshpereAlpha(zoom) * 255);
    }

    public Color GetCloudsColor(float time_value)
    {
        return GetColor(Clouds_colors, time_value);
    }

    /// <summary>
    /// Shadow direction is not blended: the search from GetStep is repeated and the direction of
    /// the keyframe that starts the segment is returned, so a time of 0.7 with keys {0, 0.5, 1}
    /// takes the direction of the 0.5 keyframe.
    /// </summary>
    public int GetShadowDirection(float time_value)
    {
        if (time_value < 0)
        {
            return Shadow_direction[0];
        }
        else if (time_value > 1)
        {
            return Shadow_direction[Time_values.Length - 1];
        }

        int i = 0;
        for (; i < Time_values.Length - 1; i++)
        {
            if (Time_values[i + 1] > time_value)
            {
                break;
            }
        }

        return Shadow_direction[i];
    }
}
