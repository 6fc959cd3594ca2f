/*
 * Moves the world's weather from its current values toward a target WeatherEntity. Darkness, wind
 * direction and speed, cloud coverage and colour, and atmosphere colour are delta values that
 * Update advances each frame. SetTarget starts a smooth transition with a random duration,
 * ApplyTarget snaps values to the target at once, and Needs_change reports when the duration has
 * run out so a caller can pick the next target. Wind direction drifts randomly and drives
 * Clouds_vector and the opposite Wind_vector. GetData and SetData save the target by name plus
 * each value in a fixed order.
 */
using Microsoft.Xna.Framework;

using STMG.Utility;

using Sweet_Transit.Entity;
using Sweet_Transit.Helper;

using System;



namespace Sweet_Transit.World
{
    public class Weather
    {
        public WeatherEntity Target { get; private set; }




        public DeltaFloat Darkness { get; private set; }

        // Wind
        DeltaFloat wind_direction;
        public Vector3 Wind_vector { get; private set; }
        public DeltaFloat Wind_speed { get; private set; }

        // Clouds
        public DeltaVector3 Clouds_coverage { get; private set; }
        public DeltaColor Clouds_color { get; private set; }
        public DeltaFloat Clouds_color_override { get; private set; }
        public DeltaColor Atmosphere_color { get; private set; }
        public DeltaFloat Atmosphere_color_override { get; private set; }




        /// <summary>
        /// transition_speed scales how fast each value moves toward its target, while duration
        /// counts down in Update.
        /// </summary>
        float transition_speed;
        float duration;
        public bool Needs_change { get => duration <= 0; }


        /// <summary>
        /// Unit vector from the wind direction read as an angle through Sin and Cos; a direction of
        /// 0 gives (0, 1).
        /// </summary>
        public Vector2 Clouds_vector
        {
            get
            {
                return new Vector2((float)Math.Sin((float)wind_direction), (float)Math.Cos((float)wind_direction));
            }
        }




        /// <summary>
        /// Leaves the values unset; SetData calls ApplyTarget before reading to fill them.
        /// </summary>
        public Weather() { }
        public Weather(WeatherEntity target)
        {
            Target = target;
            ApplyTarget();
        }




        /// <summary>
        /// The transition step and the countdown both scale with frame speed and day_time_speed.
        /// The step also uses transition_speed, and the countdown uses
        /// WorldTime.day_time_speed_original. Wind_vector is rebuilt after the wind update as the
        /// negated Clouds_vector placed on X and Z.
        /// </summary>
        public void Update(WorldTime time)
        {
            float progress = time.Frame_speed * transition_speed * time.day_time_speed;
            duration -= time.Frame_speed * time.day_time_speed * WorldTime.day_time_speed_original;

            Darkness.Update(progress);

            UpdateWind(progress);
            Wind_speed.Update(progress);
            Wind_vector = new Vector3(-Clouds_vector.X, 0, -Clouds_vector.Y);

            UpdateCloudsCoverage(progress);
            Clouds_color.Update(progress);
            Clouds_color_override.Update(progress);
            Atmosphere_color.Update(progress);
            Atmosphere_color_override.Update(progress);

        }

        public void SetTarget(WeatherEntity target)
        {
            Target = target;
            // Duration is uniform between Duration_min and Duration_max: with 10 and 30 and a
            // random value of 0.25, it is 15.
            duration = (target.Duration_max - target.Duration_min) * Main.World.random.NextFloat() + target.Duration_min;

            transition_speed = target.Transition_speed;

            Darkness.SetTarget(target.Darkness);

            // A Wind_direction of -1 keeps the current direction.
            if (target.Wind_direction != -1)
                wind_direction.SetTarget(target.Wind_direction);
            Wind_speed.SetTarget(target.Wind_speed);

            Clouds_coverage.SetTarget(target.Clouds_coverage);
            Clouds_color.SetTarget(target.Clouds_color);
            Clouds_color_override.SetTarget(target.Clouds_color_override);
            Atmosphere_color.SetTarget(target.Atmosphere_color);
            Atmosphere_color_override.SetTarget(target.Atmosphere_color_override);
        }

        public void ApplyTarget()
        {
            // Takes the midpoint of the range without randomness, for example 20 for a range of 10
            // to 30.
            duration = (Target.Duration_max - Target.Duration_min) / 2f + Target.Duration_min;

            Darkness = Target.Darkness;

            if (Target.Wind_direction != -1)
                wind_direction = Target.Wind_direction;
            Wind_speed = Target.Wind_speed;

            Clouds_coverage = Target.Clouds_coverage;
            Clouds_color = Target.Clouds_color;
            Clouds_color_override = Target.Clouds_color_override;
            Atmosphere_color = Target.Atmosphere_color;
            Atmosphere_color_override = Target.Atmosphere_color_override;
        }

        void UpdateWind(float progress)
        {
            wind_direction.Update(progress);
            // When the direction reaches its target, a new target is picked within 0.5 either side
            // of the current value, so the wind keeps wandering.
            if (wind_direction.Progress == 1)
                wind_direction.SetTarget(Main.World.random.NextFloat() - 0.5f + wind_direction.Value);

        }

        void UpdateCloudsCoverage(float progress)
        {
            Clouds_coverage.Update(progress);
        }




        internal void GetData(SavingHeader header, SavingStream stream)
        {
            // Target
            stream += Target.Name;
            // The target is stored by Name only, and SetData reads these fields back in the same
            // order.
            stream += transition_speed;
            stream += duration;
            // Darkness
            Darkness.GetData(header, stream);
            // Wind
            wind_direction.GetData(header, stream);
            Wind_speed.GetData(header, stream);
            // Clouds
            Clouds_coverage.GetData(header, stream);
            Clouds_color.GetData(header, stream);
            Clouds_color_override.GetData(header, stream);
            Atmosphere_color.GetData(header, stream);
            Atmosphere_color_override.GetData(header, stream);
        }
        internal void SetData(SavingHeader header, ReadingStream stream, WeatherEntity[] weather)
        {
            // Target
            string target_name = (string)stream;
            // Falls back to the first entry when no name matches, so the array must not be empty.
            Target = weather[0];
            for (int a = 0; a < weather.Length; a++)
                if (weather[a].Name == target_name)
                {
                    Target = weather[a];
                    break;
                }
            // Sets the values from the target first; the saved transition_speed, duration and
            // value states read next then overwrite them.
            ApplyTarget();
            transition_speed = (float)stream;
            duration = (float)stream;
            // Darkness
            Darkness.SetData(header, stream);
            // Wind
            wind_direction.SetData(header, stream);
            Wind_speed.SetData(header, stream);
            // Recomputed here because Wind_vector itself is not saved.
            Wind_vector = new Vector3(-Clouds_vector.X, 0, -Clouds_vector.Y);
            // Clouds
            Clouds_coverage.SetData(header, stream);
            Clouds_color.SetData(header, stream);
            Clouds_color_override.SetData(header, stream);
            Atmosphere_color.SetData(header, stream);
            Atmosphere_color_override.SetData(header, stream);
        }
    }
}
