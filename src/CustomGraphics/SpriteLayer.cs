namespace Sweet_Transit.CustomGraphics
{
	/// <summary>
	/// The role a sprite frame plays when it is packed and drawn.
	/// </summary>
	public enum SpriteLayer
	{
		/// <summary>
		/// True entity sprite.
		/// </summary>
		Entity,

		/// <summary>
		/// Shaped sprite to fix overlapping.
		/// </summary>
		Shape,

		/// <summary>
		/// Shadows when needed.
		/// </summary>
		Shadows,

		/// <summary>
		/// Background behind shape with less priority (for shapes).
		/// </summary>
		Background,

		/// <summary>
		/// Shape for light. Prevents light from overlapping.
		/// </summary>
		LightShape,

		/// <summary>
		/// Shape for background shapes.
		/// </summary>
		ShapeBackground,

		/// <summary>
		/// Masks for other sprites.
		/// </summary>
		Masks,

		/// <summary>
		/// Water overlay.
		/// </summary>
		Water,

		/// <summary>
		/// User interface.
		/// </summary>
		UI,

		/// <summary>
		/// Not part of atlas packing.
		/// </summary>
		NotPack,

		/// <summary>
		/// Dummy when DynamicSprite isn't loaded.
		/// </summary>
		DynamicSpriteDummy
	}
}
