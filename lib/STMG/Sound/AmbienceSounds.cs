using Microsoft.Xna.Framework.Audio;

namespace STMG.Utility {
	// One looping channel per ambience sound. The game sets a target volume each frame and Update
	// fades toward it, starting a channel when it becomes audible and stopping it when it falls
	// silent.
	public class AmbienceSounds {
		// Change of volume per 60 fps frame.
		public static float Fade_speed { get; set; } = 0.02f;

		AmbienceSound[] sounds = new AmbienceSound[0];

		public int Count {
			get { return sounds.Length; }
		}

		public AmbienceSound this[int id] {
			get { return sounds[id]; }
		}

		public void Initialize(SoundEffect[] effects, int[] priority) {
			for(int i = 0; i < sounds.Length; i++) sounds[i].Dispose();
			sounds = new AmbienceSound[effects.Length];
			for(int i = 0; i < effects.Length; i++) sounds[i] = new AmbienceSound(effects[i], priority[i]);
		}

		public void SetVolume(int id, float volume) {
			if(id < 0 || id >= sounds.Length) return;
			sounds[id].target = Math.Clamp(volume, 0f, 1f);
		}

		public void Update(float time) {
			float step = Fade_speed * time;
			for(int i = 0; i < sounds.Length; i++) {
				AmbienceSound sound = sounds[i];
				if(sound.Instance == null) continue;
				if(sound.volume < sound.target) sound.volume = Math.Min(sound.target, sound.volume + step);
				else sound.volume = Math.Max(sound.target, sound.volume - step);
				if(sound.volume > 0f) {
					sound.Instance.Volume = sound.volume;
					if(sound.Instance.State != SoundState.Playing && !TryPlay(sound)) sound.volume = 0f;
				} else if(sound.Instance.State != SoundState.Stopped) {
					sound.Instance.Stop();
				}
			}
		}

		// When every voice is taken, the quietest channel of lower priority gives its voice up.
		bool TryPlay(AmbienceSound sound) {
			try {
				sound.Instance.Play();
				return true;
			} catch(InstancePlayLimitException) {
				AmbienceSound weakest = null;
				for(int i = 0; i < sounds.Length; i++) {
					AmbienceSound other = sounds[i];
					if(!other.Playing || other.Priority >= sound.Priority) continue;
					if(weakest == null || other.Priority < weakest.Priority || (other.Priority == weakest.Priority && other.volume < weakest.volume)) weakest = other;
				}
				if(weakest == null) return false;
				weakest.Stop();
				try {
					sound.Instance.Play();
					return true;
				} catch(InstancePlayLimitException) {
					return false;
				}
			}
		}
	}

	public class AmbienceSound {
		public SoundEffectInstance Instance { get; private set; }
		public int Priority { get; private set; }
		internal float target;
		internal float volume;

		public AmbienceSound(SoundEffect effect, int priority) {
			Priority = priority;
			if(effect == null) return;
			Instance = effect.CreateInstance();
			Instance.IsLooped = true;
			Instance.Volume = 0f;
		}

		public bool Playing {
			get { return Instance != null && Instance.State == SoundState.Playing; }
		}

		// Silences the channel at once; it starts again from zero when a volume is set.
		public void Stop() {
			volume = 0f;
			Instance?.Stop();
		}

		internal void Dispose() {
			Instance?.Dispose();
		}
	}
}
