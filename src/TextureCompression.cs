/*
 * Three texture compression settings: full, partial and off.
 */
namespace Sweet_Transit
{
	public enum TextureCompression
	{
		Full,
		Partial,
		Off
	}
}
