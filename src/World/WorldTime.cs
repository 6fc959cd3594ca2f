/*
 * Advances real and game time each frame from the elapsed milliseconds, counts whole real seconds,
 * game seconds and days, and raises OnSecondGametimePassed once for each game second that passes.
 * Game time moves only while the world is in Play. GetData and SetData save and restore the clocks
 * in a fixed order.
 */
using Sweet_Transit.GameData;
using STMG.Utility;
using System;

namespace Sweet_Transit.World
{
    public class WorldTime
    {
        /// <summary>
        /// Converts milliseconds to frames at 60 fps: 16.67 ms gives about 1.0.
        /// </summary>
        public const float MilisecondToSecond = 0.0599988f; // for 60fps

        public float update_speed;
        public float tick_speed;
        public float day_time_speed;
        public float real_time_of_day;
        public float fake_time_of_day = 0.5f;
        public bool use_fake_time_of_day;

        public static float day_time_speed_original => Defaults.day_speed;
        public float Frame_speed => update_speed * tick_speed;
        /// <summary>
        /// A fake time of day overrides everything. Otherwise, with lights off or not loaded, the
        /// day cycle's no-lights value is used instead of the running clock.
        /// </summary>
        public float Time_of_day => use_fake_time_of_day ? fake_time_of_day : Main.settings.lights == ShadowsResolution.Off || !GameSettings.Lights_loaded ? Main.World.day_time.Entity.Time_of_day_no_lights : real_time_of_day;
        public event Action OnSecondGametimePassed;

        public float Second_factor { get; private set; }
        public int Seconds_passed { get; private set; } // real seconds
        public int Second_gametime { get; private set; }
        public float Second_gametime_factor { get; private set; }
        public int Day { get; private set; } // gametime
        public bool New_second { get; private set; }

        public WorldTime()
        {
            update_speed = 1;
            day_time_speed = 1;
        }

        public void Update(Microsoft.Xna.Framework.GameTime game_time)
        {
            New_second = false;

            // Frame
            tick_speed = (float)(game_time.ElapsedGameTime.TotalMilliseconds * MilisecondToSecond);

            // Real time
            Second_factor += tick_speed / 60;
            // Real seconds are counted before tick_speed is clamped, so a long frame still adds
            // its full time.
            while (Second_factor > 1) // real time (sec)
            {
                Seconds_passed++;
                Second_factor--;
            }

            // Game time moves at most two 60 fps frames per update, whatever the real frame
            // length.
            if (tick_speed > 2)
                tick_speed = 2;

            // Game time
            if (Main.World.state != GameWorld.State.Play) return;

            real_time_of_day += Frame_speed * day_time_speed * day_time_speed_original;

            // real_time_of_day is a fraction of a day. Each time it passes 1, it wraps and Day
            // increases.
            while (real_time_of_day > 1) // day time
            {
                real_time_of_day--;
                Day++;
            }

            Second_gametime_factor += Frame_speed / 60;
            // A long frame can cross several game seconds, and the event fires once for each.
            while (Second_gametime_factor > 1) // gametime (sec)
            {
                Second_gametime_factor--;
                Second_gametime++;

                OnSecondGametimePassed?.Invoke();
                New_second = true;
            }
        }

        public void ClearPlayTime()
        {
            Second_factor = 0;
            Seconds_passed = 0;
            Day = 0;
        }

        #region Serialization

        /// <summary> Returns data to be serialized. </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Second_factor;
            stream += Seconds_passed;
            stream += Day;
            stream += real_time_of_day;
            stream += fake_time_of_day;
            stream += use_fake_time_of_day;
            stream += day_time_speed;
            stream += update_speed;
        }

        /// <summary> Sets data after serialization. </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Second_factor = stream;
            Seconds_passed = stream;
            Day = stream;
            real_time_of_day = stream;
            fake_time_of_day = stream;
            use_fake_time_of_day = stream;
            day_time_speed = stream;
            update_speed = stream;
        }

        #endregion
    }
}
