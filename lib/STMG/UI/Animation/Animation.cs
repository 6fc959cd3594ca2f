using STMG.UI.Control;

namespace STMG.UI
{
	/// <summary>
	/// Timelines run together on one control, after an optional delay. Add merges the timelines of another
	/// animation into this one. A looping animation starts over from the start values it read first.
	/// </summary>
	public class Animation
	{
		public List<Timeline> Keyframes { get; } = new List<Timeline>();
		public bool loop;

		float offset;
		float time;

		public void SetKeyframes(Timeline timeline) {
			Keyframes.Clear();
			Keyframes.Add(timeline);
		}

		public void Add(Animation animation) {
			if(animation == null || animation == this) return;
			// Added to an animation that already runs, the timelines start now (after their own delay) and
			// from the values the control has then, so the change goes on smoothly from where it is.
			float now = Math.Max(0, time - offset);
			for(int i = 0; i < animation.Keyframes.Count; i++) {
				Timeline timeline = animation.Keyframes[i];
				timeline.Reset();
				timeline.start = now + animation.offset;
				Keyframes.Add(timeline);
			}
		}

		/// <summary>
		/// Takes over the running animation's timelines of values this one does not move (another
		/// OnInterpolate), at the point they have reached. They run before this one's, so where both
		/// set a value (bounds and a move) this one's wins.
		/// </summary>
		internal void Keep(Animation running) {
			float now = Math.Max(0, running.time - running.offset);
			for(int i = running.Keyframes.Count - 1; i >= 0; i--) {
				Timeline timeline = running.Keyframes[i];
				if(timeline.done || Keyframes.Exists(k => Equals(k.OnInterpolate, timeline.OnInterpolate))) continue;
				timeline.start -= now;
				Keyframes.Insert(0, timeline);
			}
		}

		public void SetOffsetInSeconds(float seconds) {
			offset = seconds;
		}

		float Duration {
			get {
				float duration = 0;
				for(int i = 0; i < Keyframes.Count; i++) duration = Math.Max(duration, Keyframes[i].start + Keyframes[i].Duration);
				return duration;
			}
		}

		/// <summary> Sets the control to the values every timeline ends at. </summary>
		public void Finish(IControl control) {
			for(int i = 0; i < Keyframes.Count; i++) Keyframes[i].Apply(control, float.MaxValue);
		}

		/// <summary> Moves the animation on by the given seconds and applies it; true once it has ended. </summary>
		public bool Update(IControl control, float seconds) {
			time += seconds;
			float local = time - offset;
			if(local < 0) return false;
			float duration = Duration;
			if(loop && duration > 0) {
				while(local >= duration) {
					local -= duration;
					time -= duration;
					for(int i = 0; i < Keyframes.Count; i++) Keyframes[i].done = false;
				}
			}
			for(int i = 0; i < Keyframes.Count; i++) Keyframes[i].Apply(control, local);
			return !loop && local >= duration;
		}
	}
}
