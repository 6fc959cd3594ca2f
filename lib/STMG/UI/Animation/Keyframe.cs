namespace STMG.UI
{
	/// <summary> A value an animation moves to, and the curve it takes on the way (null: straight). </summary>
	public class Keyframe
	{
		public object value;
		public Func<float, float> curve;

		public Keyframe(object value, Func<float, float> curve = null) {
			this.value = value;
			this.curve = curve;
		}

		public static Func<float, float> EaseIn { get; } = (t) => t * t;
		public static Func<float, float> EaseOut { get; } = (t) => 1f - (1f - t) * (1f - t);
		public static Func<float, float> EaseInOut { get; } = (t) => t * t * (3f - 2f * t);
	}
}
