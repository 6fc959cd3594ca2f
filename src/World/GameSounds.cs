/*
 * Drives the shared train sounds: looping lists for tracks, braking and bells, one list per engine
 * type from Main.data.Engines, and a single horn. Update runs each frame. It derives a volume from
 * the settings and a pitch multiplier from game speed, positions the lists through the camera,
 * caps how many engine lists play and mutes the bells outside their time windows. TryPlayHorn
 * starts the horn for one wagon when the cooldown, screen position and previous horn allow, and
 * Update then keeps it following that wagon.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Sweet_Transit.GameData;
using STMG.Utility;
using STVisual.Utility;

namespace Sweet_Transit.World
{
    public class GameSounds
    {
        public SoundEffectList Tracks { get; private set; }
        public SoundEffectList Braking { get; private set; }
        public SoundEffectList Bells { get; private set; }
        public SoundEffectList[] Engines { get; private set; }

        /// <summary>
        /// Maximum number of engine lists that may have samples at once; LimitEngineSounds stops
        /// the rest.
        /// </summary>
        public int engine_sound_limit = 5;

        private SoundRequest horn;
        private SoundEntity horn_entity;
        private WagonUser horn_user;
        /// <summary>
        /// Grows by time/60 on every Update and is reset when a horn starts; a new horn needs it to
        /// reach horn_limit.
        /// </summary>
        public float horn_time;

        private const float horn_limit = 15f;

        public GameSounds()
        {
            Tracks = new SoundEffectList(Defaults.sound_train_tracks.Sound.CreateInstance(), 0, Defaults.sound_train_tracks.Volume, true);
            Braking = new SoundEffectList(Defaults.sound_train_braking.Sound.CreateInstance(), 0, Defaults.sound_train_braking.Volume, true);
            Bells = new SoundEffectList(Defaults.sound_bells.Sound.CreateInstance(), 0, Defaults.sound_bells.Volume, true);
            // Only braking and bells have pitch adjustment turned off here.
            Braking.samples_adjuct_pitch = false;
            Bells.samples_adjuct_pitch = false;
            horn = new SoundRequest();

            // Engines is indexed like Main.data.Engines, so an engine type's list is found by its
            // index there.
            Engines = new SoundEffectList[Main.data.Engines.Length];
            for (int i = 0; i < Engines.Length; i++)
                Engines[i] = new SoundEffectList(Main.data.Engines[i].Sound.CreateInstance(), Main.data.Engines[i].Priority, Main.data.Engines[i].Volume, true);
        }

        public void Update(float time, Camera camera)
        {
            Vector2 screen = new Vector2(Main.game_view.Width, Main.game_view.Height);
            float volume = Main.settings.ambience * Main.settings.volume;
            // Maps game speed to a multiplier from 1 to 2: update_speed 4 gives 1 + 0.3 = 1.3,
            // speeds of 1 or less give 1, and 11 or more give 2.
            float speed_multiplier = Math.Clamp((Main.World.time.update_speed - 1f) * 0.1f, 0f, 1f) + 1f;
            // Build mode quarters every volume set below.
            if (Main.World.DrawBuildMode())
                volume *= 0.25f;

            Tracks.Update(time * AmbienceSounds.Fade_speed, camera.matrix_to_screen, screen, volume, speed_multiplier);
            Braking.Update(time * AmbienceSounds.Fade_speed, camera.matrix_to_screen, screen, volume, speed_multiplier);

            horn_time += time / 60f;
            // The horn keeps tracking the wagon it started for. Its last argument gets only the
            // speed increase, from 0 to 1.
            if (horn_user != null)
                horn.Update(Main.World.camera.WorldToScreen(horn_user.position), camera.Zoom * camera.Zoom * volume * horn_entity.Volume, screen, speed_multiplier - 1f);

            LimitEngineSounds();
            for (int i = 0; i < Engines.Length; i++)
                Engines[i].Update(time * 0.008f, time * 0.003f, camera.matrix_to_screen, screen, volume, speed_multiplier);

            // Bells still get updated outside their windows, but at zero volume.
            if (!TimeForBells())
                volume = 0f;

            Bells.Update(time * AmbienceSounds.Fade_speed, camera.matrix_to_screen, screen, volume, speed_multiplier);
        }

        public void TryPlayHorn(WagonUser user, SoundEntity entity)
        {
            // These checks run before the lock; inside it, only one caller at a time can claim the
            // horn.
            if (horn_time < horn_limit || MainMenu.Opened)
                return;

            lock (this)
            {
                if (!horn.IsFinished())
                    return;

                Vector2 screen_position = Main.World.camera.WorldToScreen(user.position);
                Vector2 screen = new Vector2(Main.game_view.Width, Main.game_view.Height);

                // Wagons within 200 pixels of any screen edge, or off screen, never start a horn.
                if (screen_position.X < 200f || screen_position.X > screen.X - 200f || screen_position.Y < 200f || screen_position.Y > screen.Y - 200f)
                    return;

                horn_time = 0f;
                horn_user = user;
                horn_entity = entity;

                // Volume scales with zoom squared, so a zoom of 0.5 gives a quarter of the volume.
                float volume = Main.World.camera.Zoom * Main.World.camera.Zoom * Main.settings.ambience * Main.settings.volume * entity.Volume;
                horn.PlayRequest(entity.Sound.CreateInstance(), screen_position, volume, screen);
            }
        }

        public void Stop()
        {
            Tracks.Stop();
            Braking.Stop();
            for (int i = 0; i < Engines.Length; i++)
                Engines[i].Stop();

            Bells.Stop();
        }

        /// <summary>
        /// Bells ring in three windows starting at 0.375, 0.5 and 0.625 of the day, each lasting
        /// Defaults.bells_time. A positive offset only shifts the start test, so the check turns
        /// true that much earlier: with offset 0.01, time 0.37 already falls in the first window.
        /// </summary>
        public static bool TimeForBells(float offset = 0f)
        {
            if (Main.World.state != GameWorld.State.Play)
                return false;

            float time = Defaults.bells_time;

            if (Main.World.time.real_time_of_day + offset >= 0.375f && Main.World.time.real_time_of_day < 0.375f + time)
                return true;
            if (Main.World.time.real_time_of_day + offset >= 0.5f && Main.World.time.real_time_of_day < 0.5f + time)
                return true;
            if (Main.World.time.real_time_of_day + offset >= 0.625f && Main.World.time.real_time_of_day < 0.625f + time)
                return true;

            return false;
        }

        private void LimitEngineSounds()
        {
            int count = 0;
            for (int i = 0; i < Engines.Length; i++)
            {
                if (Engines[i].Samples > 0)
                    count++;
            }

            if (count <= engine_sound_limit)
                return;

            // Sorting a copy keeps Engines aligned with Main.data.Engines.
            SoundEffectList[] sorted = new SoundEffectList[Engines.Length];
            for (int i = 0; i < sorted.Length; i++)
                sorted[i] = Engines[i];

            InsertionSort.Sort(sorted, 0, sorted.Length, (a, b) => { return a.Samples < b.Samples; });
            // Active lists are stopped in sorted order until no more than engine_sound_limit
            // remain.
            for (int i = 0; i < sorted.Length; i++)
            {
                if (sorted[i].Samples > 0)
                {
                    sorted[i].Stop();
                    if (--count <= engine_sound_limit)
                        return;
                }
            }
        }
    }
}
