using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// The texture a batch draws with. Sprites with the same DrawTexture object go into one batch.
	/// </summary>
	public class DrawTexture
	{
		public TextureData Data { get; private set; }
		public RenderTarget2D Render_target => Data.Texture_safe as RenderTarget2D;
		public Texture2D Texture => Data.Texture_safe;
		public int Width => Data.Width;
		public int Height => Data.Height;

		public DrawTexture(TextureData data)
		{
			Data = data;
		}

		public DrawTexture(Texture2D texture) : this(new TextureData(texture))
		{
		}

		public DrawTexture(RenderTarget2D render_target) : this(new TextureData(render_target))
		{
		}

		internal virtual void SetTextures(GraphicsDevice device)
		{
			device.Textures[0] = Texture;
		}

		public void Dispose()
		{
			Data.Dispose();
		}
	}

	/// <summary>
	/// A texture with a second one beside it (slot 1), read with TextureCoordinateB.
	/// </summary>
	public class DrawMultiTexture : DrawTexture
	{
		public Texture2D Texture_b { get; private set; }

		public DrawMultiTexture(Texture2D texture, Texture2D texture_b) : base(texture)
		{
			Texture_b = texture_b;
		}

		internal override void SetTextures(GraphicsDevice device)
		{
			device.Textures[0] = Texture;
			device.Textures[1] = Texture_b;
		}
	}
}
