using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace STMG.Utility {
	// A one-shot sound that follows its source on screen while it plays (a train's horn).
	public class SoundRequest {
		SoundEffectInstance instance;

		public SoundRequest() {
		}

		public bool IsFinished() {
			if(instance == null) return true;
			if(instance.State != SoundState.Stopped) return false;
			instance.Dispose();
			instance = null;
			return true;
		}

		// Takes over the instance and starts it; a request still playing is cut.
		public void PlayRequest(SoundEffectInstance instance, Vector2 screen_position, float volume, Vector2 screen) {
			if(this.instance != null) {
				this.instance.Stop();
				this.instance.Dispose();
			}
			this.instance = instance;
			instance.IsLooped = false;
			Apply(screen_position, volume, screen, 0f);
			try {
				instance.Play();
			} catch(InstancePlayLimitException) {
				instance.Dispose();
				this.instance = null;
			}
		}

		public void Update(Vector2 screen_position, float volume, Vector2 screen, float pitch) {
			if(IsFinished()) return;
			Apply(screen_position, volume, screen, pitch);
		}

		void Apply(Vector2 screen_position, float volume, Vector2 screen, float pitch) {
			instance.Volume = Math.Clamp(volume * SoundPosition.Visibility(screen_position, screen), 0f, 1f);
			instance.Pan = SoundPosition.Pan(screen_position.X, screen);
			instance.Pitch = Math.Clamp(pitch, -1f, 1f);
		}
	}
}
