using STMG.UI.Control;

namespace STMG.UI
{
	/// <summary>
	/// Keyframes of one value of a control, each reached a number of seconds after the one before it.
	/// The start value is read from the control (GetFirstKey) when the timeline begins to run.
	/// </summary>
	public class Timeline
	{
		public Func<IControl, object> GetFirstKey { get; set; }
		public Action<IControl, object, object, float> OnInterpolate { get; set; }

		List<Keyframe> keys = new List<Keyframe>();
		List<float> durations = new List<float>();
		object first_key;
		bool started;
		internal bool done;
		// Seconds into the animation at which this timeline begins (later for one added to a running animation).
		internal float start;

		public float Duration { get; private set; }

		public void AddKeyframe(Keyframe keyframe, float seconds) {
			keys.Add(keyframe);
			durations.Add(Math.Max(seconds, 0));
			Duration += Math.Max(seconds, 0);
		}

		internal void Reset() {
			started = false;
			done = false;
			start = 0;
			first_key = null;
		}

		/// <summary> Sets the control to the value at the given seconds since the timeline began. </summary>
		internal void Apply(IControl control, float time) {
			// Once it has reached its last keyframe a timeline leaves the value alone, so a shorter
			// timeline does not hold its value while the longer ones of the animation run on.
			if(done || keys.Count == 0 || OnInterpolate == null) return;
			time -= start;
			if(time < 0) return;
			if(time >= Duration) done = true;
			if(!started) {
				first_key = GetFirstKey != null ? GetFirstKey(control) : keys[0].value;
				started = true;
			}
			object from = first_key;
			for(int i = 0; i < keys.Count; i++) {
				if(time < durations[i] || i == keys.Count - 1) {
					float percent = durations[i] <= 0 ? 1f : Math.Clamp(time / durations[i], 0f, 1f);
					if(keys[i].curve != null) percent = keys[i].curve(percent);
					OnInterpolate(control, from, keys[i].value, percent);
					return;
				}
				time -= durations[i];
				from = keys[i].value;
			}
		}
	}
}
