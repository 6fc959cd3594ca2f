using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace STMG.Utility {
	// The game's audio: background music and the looping ambience channels, faded each update.
	public class SoundSystem {
		// Null when no audio device could be opened; the game then plays no music.
		public SongManager Song_manager { get; private set; }
		public AmbienceSounds Ambience { get; private set; }

		public SoundSystem() {
			Ambience = new AmbienceSounds();
			try {
				// Opens the audio device: a silent two-byte sound is the smallest thing that does.
				new SoundEffect(new byte[2], 8000, AudioChannels.Mono).Dispose();
				MediaPlayer.IsRepeating = false;
				Song_manager = new SongManager();
			} catch(NoAudioHardwareException) {
				Song_manager = null;
			}
		}

		// time: elapsed time in 60 fps frames.
		public void Update(float time) {
			Ambience.Update(time);
			Song_manager?.Update(time);
		}
	}
}
