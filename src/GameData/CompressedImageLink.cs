/*
 * Caches the TextureData for one image file at a fixed downscale, loading it on the first request
 * and dropping it on Unload so the next Load reads the file again.
 */
using STMG.Drawing;

namespace Sweet_Transit.GameData
{
    public class CompressedImageLink
    {
        private TextureData texture;
        private string path;
        private int downscale;

        public bool Loaded { get => texture is not null; }

        public CompressedImageLink(string path, int downscale)
        {
            this.path = path;
            this.downscale = downscale;
        }

        public CompressedImageLink(TextureData texture, string path, int downscale)
            : this(path, downscale)
        {
            this.texture = texture;
        }

        public TextureData Load()
        {
            if (texture is null)
            {
                // Uses GetTextureData(1) because Load already returns the reduced size.
                texture = CompressedImage.Load(path, downscale).GetTextureData(1);
            }
            return texture;
        }

        public void Unload()
        {
            texture = null;
        }
    }
}
