namespace Sweet_Transit
{
	public enum ShadowsResolution
	{
		/// <summary>
		/// 2 x optimal resolution.
		/// </summary>
		High,
		/// <summary>
		/// Optimal resolution.
		/// </summary>
		Low,
		/// <summary>
		/// Disable shadows.
		/// </summary>
		Off
	}
}
