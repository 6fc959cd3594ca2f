using Microsoft.Xna.Framework.Media;

namespace STMG.Utility {
	// Plays one song at a time through MediaPlayer, fading between songs.
	public class SongManager {
		// Change of the fade level per 60 fps frame.
		public static float Fade_speed { get; set; } = 0.01f;

		// Music volume at full fade level.
		public float max_volume = 1f;
		// Song playing or about to play; null once it has ended.
		public Song Current { get; private set; }

		Song next;
		float level;

		// With fade, a playing song fades out first and the new one starts after it.
		public void Play(Song song, float volume, bool fade) {
			max_volume = volume;
			Current = song;
			if(fade && MediaPlayer.State == MediaState.Playing) {
				next = song;
				return;
			}
			next = null;
			Start(song);
		}

		void Start(Song song) {
			level = 0f;
			MediaPlayer.Volume = 0f;
			MediaPlayer.Play(song);
		}

		public void Pause() {
			if(MediaPlayer.State == MediaState.Playing) MediaPlayer.Pause();
		}

		public void Resume() {
			if(MediaPlayer.State == MediaState.Paused) MediaPlayer.Resume();
		}

		public void Update(float time) {
			if(next != null) {
				level -= Fade_speed * time;
				if(level <= 0f) {
					Song song = next;
					next = null;
					Start(song);
				}
			} else if(MediaPlayer.State == MediaState.Playing) {
				level = Math.Min(1f, level + Fade_speed * time);
			} else if(MediaPlayer.State == MediaState.Stopped) {
				Current = null;
			}
			MediaPlayer.Volume = Math.Clamp(level * max_volume, 0f, 1f);
		}
	}
}
