using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace STMG.Drawing
{
	/// <summary>
	/// Pixels of an image, kept on the CPU (Color[]), on the device (Texture2D) or both. The
	/// device texture is made from the pixels on first use; the pixels are read back from the
	/// texture when asked for and none are held.
	/// </summary>
	public class TextureData
	{
		// The device textures are made on when a caller does not name one.
		internal static GraphicsDevice default_device;

		private Color[] data;
		private Texture2D texture;
		private readonly object texture_lock = new object();

		public int Width { get; private set; }
		public int Height { get; private set; }

		/// <summary>
		/// The device texture, made on the default device if it does not exist yet.
		/// </summary>
		public Texture2D Texture_safe => GetTexture2D(default_device);

		public TextureData(Texture2D texture)
		{
			this.texture = texture;
			Width = texture.Width;
			Height = texture.Height;
			default_device ??= texture.GraphicsDevice;
		}

		public TextureData(Color[] data, int width, int height)
		{
			this.data = data;
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Bytes in R, G, B, A order, four per pixel.
		/// </summary>
		public TextureData(byte[] data, int width, int height)
			: this(MemoryMarshal.Cast<byte, Color>(data.AsSpan(0, width * height * 4)).ToArray(), width, height)
		{
		}

		public Texture2D GetTexture2D(GraphicsDevice device)
		{
			if (texture != null)
				return texture;

			lock (texture_lock)
			{
				if (texture == null)
				{
					var created = new Texture2D(device ?? default_device, Width, Height, false, SurfaceFormat.Color);
					created.SetData(data);
					texture = created;
					default_device ??= device;
				}
			}
			return texture;
		}

		public Color[] GetData()
		{
			if (data != null)
				return data;

			var result = new Color[Width * Height];
			texture.GetData(result);
			return result;
		}

		/// <summary>
		/// Frees the CPU copy once the device texture exists.
		/// </summary>
		public void ClearData()
		{
			if (texture != null)
				data = null;
		}

		/// <summary>
		/// The pixels of rectangle with padding transparent pixels on each side.
		/// </summary>
		public TextureData GetRectangle(Rectangle rectangle, int padding)
		{
			var source = GetData();
			int width = rectangle.Width + padding * 2;
			int height = rectangle.Height + padding * 2;
			var result = new Color[width * height];

			for (int y = 0; y < rectangle.Height; y++)
			{
				Array.Copy(source, rectangle.X + (rectangle.Y + y) * Width, result, padding + (y + padding) * width, rectangle.Width);
			}
			return new TextureData(result, width, height);
		}

		/// <summary>
		/// Copies the area source_rectangle of source into these pixels with its corner at
		/// destination.
		/// </summary>
		public void Write(TextureData source, Rectangle source_rectangle, Point destination)
		{
			data ??= GetData();
			var from = source.GetData();

			for (int y = 0; y < source_rectangle.Height; y++)
			{
				Array.Copy(from, source_rectangle.X + (source_rectangle.Y + y) * source.Width, data, destination.X + (destination.Y + y) * Width, source_rectangle.Width);
			}
		}

		/// <summary>
		/// Loads an image file into this texture; the device texture is kept and refilled when
		/// the size is the same.
		/// </summary>
		public void Reload(string file)
		{
			var device = texture?.GraphicsDevice ?? default_device;
			Color[] pixels;
			int width, height;
			using (var loaded = Texture2D.FromFile(device, file))
			{
				width = loaded.Width;
				height = loaded.Height;
				pixels = new Color[width * height];
				loaded.GetData(pixels);
			}

			lock (texture_lock)
			{
				if (texture != null && (texture.Width != width || texture.Height != height))
				{
					texture.Dispose();
					texture = null;
				}
				texture?.SetData(pixels);
				Width = width;
				Height = height;
				data = texture == null ? pixels : null;
			}
		}

		public void SavePng(string path)
		{
			using var stream = File.Create(path);
			GetTexture2D(default_device).SaveAsPng(stream, Width, Height);
		}

		public void SaveJpeg(string path)
		{
			using var stream = File.Create(path);
			GetTexture2D(default_device).SaveAsJpeg(stream, Width, Height);
		}

		/// <summary>
		/// The texture stays referenced, so Texture_safe.IsDisposed tells that it is gone.
		/// </summary>
		public void Dispose()
		{
			texture?.Dispose();
			data = null;
		}
	}
}
