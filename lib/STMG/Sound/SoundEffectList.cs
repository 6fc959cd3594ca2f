using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace STMG.Utility {
	// One looping sound shared by many sources in the world (every train's tracks, every engine of
	// one kind). Sources register their world position each frame; Update plays the sound at the
	// loudness of the sources seen on screen, panned to where they are.
	public class SoundEffectList {
		struct Sample {
			public Vector3 position;
			public float size;
			public float value;
		}

		readonly SoundEffectInstance instance;
		public readonly int priority;
		readonly float base_volume;
		// When set, the registered values (1 = normal) also set the pitch: 0.5 plays an octave's
		// half lower, 2 as much higher.
		public bool samples_adjuct_pitch = true;

		// Filled by Register, possibly from drawing threads; emptied by Update.
		List<Sample> samples = new List<Sample>();
		List<Sample> reading = new List<Sample>();

		float volume;
		float pitch;

		public SoundEffectList(SoundEffectInstance instance, int priority, float volume, bool looped) {
			this.instance = instance;
			this.priority = priority;
			base_volume = volume;
			instance.IsLooped = looped;
			instance.Volume = 0f;
		}

		// Sources registered since the last Update.
		public int Samples {
			get {
				lock(samples) return samples.Count;
			}
		}

		public void Register(Vector3 position, float size) {
			Register(position, size, 1f);
		}

		// size: loudness of the source (the game passes the camera zoom squared); value: its
		// intensity, which scales its loudness up to 1 and sets the pitch.
		public void Register(Vector3 position, float size, float value) {
			lock(samples) samples.Add(new Sample { position = position, size = size, value = value });
		}

		public void Update(float fade, Matrix to_screen, Vector2 screen, float volume, float speed_multiplier) {
			Update(fade, fade, to_screen, screen, volume, speed_multiplier);
		}

		// fade / pitch_fade: how far volume and pitch may move toward their targets this update.
		public void Update(float fade, float pitch_fade, Matrix to_screen, Vector2 screen, float volume, float speed_multiplier) {
			lock(samples) {
				List<Sample> swap = reading;
				reading = samples;
				samples = swap;
			}
			float weight = 0f, pan = 0f, value = 0f, value_weight = 0f;
			for(int i = 0; i < reading.Count; i++) {
				Sample sample = reading[i];
				Vector3 position = Vector3.Transform(sample.position, to_screen);
				float seen = SoundPosition.Visibility(new Vector2(position.X, position.Y), screen);
				if(seen <= 0f) continue;
				float loudness = sample.size * seen;
				weight += loudness * Math.Min(sample.value, 1f);
				pan += loudness * SoundPosition.Pan(position.X, screen);
				value += loudness * sample.value;
				value_weight += loudness;
			}
			reading.Clear();

			float target_volume = Math.Clamp(weight, 0f, 1f) * base_volume * volume;
			float target_pitch = speed_multiplier - 1f;
			if(value_weight > 0f) {
				pan /= value_weight;
				if(samples_adjuct_pitch) target_pitch += value / value_weight - 1f;
			}
			target_pitch = Math.Clamp(target_pitch, -1f, 1f);

			this.volume = Approach(this.volume, Math.Clamp(target_volume, 0f, 1f), fade);
			pitch = Approach(pitch, target_pitch, pitch_fade);

			if(this.volume <= 0f) {
				if(instance.State != SoundState.Stopped) instance.Stop();
				return;
			}
			instance.Volume = this.volume;
			instance.Pitch = pitch;
			if(value_weight > 0f) instance.Pan = Math.Clamp(pan, -1f, 1f);
			if(instance.State != SoundState.Playing) {
				try {
					instance.Play();
				} catch(InstancePlayLimitException) {
					this.volume = 0f;
				}
			}
		}

		static float Approach(float current, float target, float step) {
			if(current < target) return Math.Min(target, current + step);
			return Math.Max(target, current - step);
		}

		// Silent at once, and the sources registered so far are dropped.
		public void Stop() {
			lock(samples) samples.Clear();
			volume = 0f;
			instance.Stop();
		}
	}

	// Where a sound on the screen is heard.
	static class SoundPosition {
		// 1 on screen, falling to 0 half a screen beyond its edges.
		public static float Visibility(Vector2 position, Vector2 screen) {
			if(screen.X <= 0 || screen.Y <= 0) return 0f;
			float outside_x = Math.Max(Math.Max(-position.X, position.X - screen.X), 0f) / screen.X;
			float outside_y = Math.Max(Math.Max(-position.Y, position.Y - screen.Y), 0f) / screen.Y;
			return Math.Clamp(1f - Math.Max(outside_x, outside_y) * 2f, 0f, 1f);
		}

		// -1 at the left edge, 1 at the right.
		public static float Pan(float x, Vector2 screen) {
			if(screen.X <= 0) return 0f;
			return Math.Clamp(x / screen.X * 2f - 1f, -1f, 1f);
		}
	}
}
