/*
 * Plays the game's song list in order or in shuffled order, driven by Update every frame. Update
 * mutes the media player when music is off or nothing can play, handles the next and previous
 * hotkeys, refreshes the volume while a song plays, and starts the next song once the current one
 * has ended. While Shuffle is on, current_song is a position in shuffle_ids rather than a song
 * index, and switching Shuffle converts between the two.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.UIPresets.MainMenu;

namespace Sweet_Transit.GameData
{
    public static class SongPlayer
    {
        private static int current_song = 0;
        private static bool shuffle;
        private static int[]? shuffle_ids;

        public static int Current => current_song;

        private static bool Enabled => Main.settings.music > 0 && Main.settings.volume > 0;
        public static bool Shuffle
        {
            get => shuffle;
            set
            {
                if (value == shuffle)
                    return;
                shuffle = value;
                if (value)
                {
                    GenerateShuffleIds();
                    return;
                }

                // Turning shuffle off maps the position back to the song index it points to.
                current_song = shuffle_ids![current_song];
                shuffle_ids = null;
            }
        }

        public static void SetSong(int id)
        {
            if (id < 0 || id >= Main.data.Songs.Length || Main.sound_system.Song_manager == null)
                return;
            current_song = id;
            if (Enabled)
                Main.sound_system.Song_manager?.Play(Main.data.Songs[current_song].song, GetVolume(), true);

            MusicPlayerUI.GetTemp();
        }
        public static void Update()
        {
            if (Main.data.Songs.Length == 0 || !Enabled || Main.sound_system.Song_manager == null)
            {
                try
                {
                    MediaPlayer.Volume = 0; // Prevents a rare bug where a song can play even when there's no audio.
                }
                catch { }

                return;
            }
            if (UpdateHotkeys() || Main.sound_system.Song_manager.Current != null)
            {
                Main.sound_system.Song_manager.max_volume = GetVolume();
                return;
            }
            // Advancing wraps around: with 4 songs, 3 goes to 0.
            current_song = (current_song + 1) % Main.data.Songs.Length;
            if (shuffle)
            {
                // Having no order yet, or coming back round to position 0, draws a new shuffled
                // order and restarts at its first entry.
                if (shuffle_ids == null || current_song == 0)
                {
                    GenerateShuffleIds();
                    current_song = 0;
                }
                Main.sound_system.Song_manager.Play(Main.data.Songs[shuffle_ids![current_song]].song, GetVolume(), false);
            }
            else
                Main.sound_system.Song_manager.Play(Main.data.Songs[current_song].song, GetVolume(), false);

            MusicPlayerUI.GetTemp();
        }
        private static void GenerateShuffleIds()
        {
            shuffle_ids = new int[Main.data.Songs.Length];
            for (int i = 0; i < shuffle_ids.Length; i++)
            {
                shuffle_ids[i] = i;
            }

            // Uses a fixed seed outside a world; inside a world, a copy of the world's random
            // source seeds the order.
            CHash16Bit random = new(69);
            if (Main.World != null)
                random = Main.World.random.GetThreadCopy();
            // Each position swaps with a randomly chosen one, so the array stays a permutation of
            // all song indices.
            for (int i = 0; i < shuffle_ids.Length; i++)
            {
                int r = random.NextInt() % shuffle_ids.Length;
                if (i != r)
                {
                    int temp = shuffle_ids[r];
                    shuffle_ids[r] = shuffle_ids[i];
                    shuffle_ids[i] = temp;
                }
            }

            // Converts current_song from a song index into its position in the new order, so the
            // same song stays current.
            for (int i = 0; i < shuffle_ids.Length; i++)
            {
                if (shuffle_ids[i] == current_song)
                {
                    current_song = i;
                    break;
                }
            }
        }

        private static bool UpdateHotkeys()
        {
            // Hotkeys are ignored while a UI element has focus.
            if (Main.ui.Focused != null || Main.sound_system.Song_manager == null)
                return false;
            if (Main.keys.SongNext(KeyState.Pressed))
            {
                current_song = (current_song + 1) % Main.data.Songs.Length;
                Main.sound_system.Song_manager.Play(Main.data.Songs[current_song].song, GetVolume(), true);
                MusicPlayerUI.GetTemp();
                return true;
            }

            if (Main.keys.SongPrevious(KeyState.Pressed))
            {
                // Stepping back from 0 wraps to the last song.
                current_song--;
                if (current_song < 0)
                    current_song = Main.data.Songs.Length - 1;
                Main.sound_system.Song_manager.Play(Main.data.Songs[current_song].song, GetVolume(), true);
                MusicPlayerUI.GetTemp();
                return true;
            }
            return false;
        }

        private static float GetVolume()
        {
            // The final volume is the master volume times the music volume.
            return Main.settings.volume * Main.settings.music;
        }
    }
}
