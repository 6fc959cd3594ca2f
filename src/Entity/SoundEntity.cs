/*
 * Loads a sound effect from a file at the resolved path or, when no file exists there and a
 * content manager is present, through that content manager. Playback scales the base volume by the
 * player's volume settings. When Main.graphics is null, loading stops early, leaving Sound null
 * and Volume and Priority at 0, so Play and PlayUI do nothing.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using System.IO;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// Sound entity.
    /// </summary>
    public class SoundEntity : EntityBase
    {

        /// <summary>
        /// Sound.
        /// </summary>
        public Microsoft.Xna.Framework.Audio.SoundEffect Sound { get; private set; }

        /// <summary>
        /// Base volume.
        /// </summary>
        public float Volume { get; private set; }

        /// <summary>
        /// Priority.
        /// </summary>
        public int Priority { get; private set; }

        /// <summary>
        /// Loads this instance.
        /// </summary>
        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            if (Main.graphics == null) return;
            string path = definition.GetPath("filename", data);
            if (File.Exists(path))
            {
                using Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                Sound = Microsoft.Xna.Framework.Audio.SoundEffect.FromStream(stream);
            }
            else if (Main.main.Content != null)
            {
                path = definition.GetString("filename", "");
                // The lock covers both setting RootDirectory and loading, because the content
                // manager is shared with other loaders.
                lock (Main.main.Content)
                {
                    Main.main.Content.RootDirectory = "Content";
                    Sound = Main.main.Content.Load<Microsoft.Xna.Framework.Audio.SoundEffect>(path);
                }
            }
            // Defaults are volume 1 and priority 1. They are read after either load path, so both
            // paths set them.
            Volume = definition.GetFloat("volume", 1f);
            Priority = definition.GetInt("priority", 1);
        }

        /// <summary>
        /// Play the sound.
        /// </summary>
        public void Play()
        {
            // For example, Volume 0.5 with a settings volume of 0.8 plays at 0.4. A zero or
            // negative result skips playing, and a null Sound is ignored.
            float volume = Volume * Main.settings.volume;
            if (volume > 0) Sound?.Play(volume, 0f, 0f);
        }

        /// <summary>
        /// Plays the UI sound.
        /// </summary>
        public void PlayUI()
        {
            // Also scaled by the interface volume: 0.5 × 0.8 × 0.5 plays at 0.2.
            float volume = Volume * Main.settings.volume * Main.settings.volume_interface;
            if (volume > 0) Sound?.Play(volume, 0f, 0f);
        }
    }
}
