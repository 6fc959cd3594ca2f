/*
 * Texture resolution levels carrying explicit values 1, 2 and 4.
 */
namespace Sweet_Transit
{
	public enum TextureResolution
	{
		High = 1,
		Medium = 2,
		Low = 4
	}
}
