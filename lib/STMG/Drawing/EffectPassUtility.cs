using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// Remembers the pass applied last, so applying the same pass again can be skipped.
	/// </summary>
	public static class EffectPassUtility
	{
		[ThreadStatic]
		private static EffectPass last;

		public static void ApplyIfNew(this EffectPass pass)
		{
			if (ReferenceEquals(pass, last))
				return;
			Apply(pass);
		}

		internal static void Apply(EffectPass pass)
		{
			pass.Apply();
			last = pass;
		}

		/// <summary>
		/// Applies the last pass again, to send parameters changed since.
		/// </summary>
		internal static void Reapply()
		{
			last?.Apply();
		}

		/// <summary>
		/// Forgets the last pass, after something else may have set the device's shaders.
		/// </summary>
		internal static void Reset()
		{
			last = null;
		}
	}
}
