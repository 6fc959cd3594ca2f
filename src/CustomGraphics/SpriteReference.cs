namespace Sweet_Transit.CustomGraphics
{
	/// <summary>
	/// A range of frames taken from a sprite.
	/// </summary>
	public struct SpriteReference
	{
		/// <summary>
		/// Reference to sprite.
		/// </summary>
		public SpriteBase reference;

		/// <summary>
		/// Start frame.
		/// </summary>
		public int start;

		/// <summary>
		/// Number of frames to pack.
		/// </summary>
		public int count;
	}
}
