using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// Vertex with a colour and two texture coordinates: A samples the sprite, B the second
	/// texture (mask) of a DrawMultiTexture. Position comes first, as in VertexPositionColorTexture.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct VertexPositionColor2Texture : IVertexType
	{
		public Vector3 Position;
		public Color Color;
		public Vector2 TextureCoordinateA;
		public Vector2 TextureCoordinateB;

		public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
			new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
			new VertexElement(12, VertexElementFormat.Color, VertexElementUsage.Color, 0),
			new VertexElement(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0),
			new VertexElement(24, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 1));

		VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

		public VertexPositionColor2Texture(Vector3 position, Color color, Vector2 texture_coordinate_a, Vector2 texture_coordinate_b)
		{
			Position = position;
			Color = color;
			TextureCoordinateA = texture_coordinate_a;
			TextureCoordinateB = texture_coordinate_b;
		}
	}
}
