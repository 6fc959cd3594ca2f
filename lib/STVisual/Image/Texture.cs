using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace STVisual.Image
{
    /// <summary>Image in memory, pixels row by row (index x + y * Width). No graphics device needed.</summary>
    public class Texture
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rgba32[] Colors { get; private set; }

        public Texture(int width, int height)
        {
            Width = width;
            Height = height;
            Colors = new Rgba32[width * height];
        }

        /// <summary>Reads any format ImageSharp knows (PNG, BMP, ...).</summary>
        public Texture(string path)
        {
            using Image<Rgba32> image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
            Width = image.Width;
            Height = image.Height;
            Colors = new Rgba32[Width * Height];
            image.CopyPixelDataTo(Colors);
        }

        /// <summary>Writes a PNG.</summary>
        public void Save(string path)
        {
            using Image<Rgba32> image = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(Colors, Width, Height);
            image.SaveAsPng(path);
        }
    }

    /// <summary>Integer rectangle in an atlas: corner (x, y) and size.</summary>
    public struct AtlasRectangle
    {
        public int x, y;
        public int Width { get; set; }
        public int Height { get; set; }

        public AtlasRectangle(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            Width = width;
            Height = height;
        }
    }
}
