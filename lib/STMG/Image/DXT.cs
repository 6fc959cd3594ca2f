/*
 * Compresses RGBA pixels into DXT1 or DXT5 block data on the CPU and decodes such data back into
 * pixels for saving as PNG. Write walks every 4x4 block touched by a destination area, gathers its
 * 16 pixels, either converted from the source or set to the outside colour, and passes them to the
 * subclass's EncodeBlock, which writes straight into Data. EncodeColor fits two RGB565 endpoints
 * along the pixels' main colour axis, found by power iteration on their covariance. EncodeAlpha
 * tries both DXT5 alpha modes and keeps the closer one. GetTexture uploads Data, and SaveAsPng
 * reads a compressed texture back through Decode and a per-block decoder.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.Image.DXT
{
    /// <summary>
    /// A block compressed image built on the CPU: Write compresses an area of a TextureData into the 4x4 blocks
    /// at a destination (a multiple of 4), block by block, so tasks may fill separate areas at once.
    /// Block pixels outside the written area are transparent black.
    /// </summary>
    public abstract class DXTImage
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// 8 for DXT1 and 16 for DXT5; sets both the size of Data and the stride between blocks.
        /// </summary>
        private readonly int block_bytes;
        private readonly SurfaceFormat format;

        protected DXTImage(int width, int height, int block_bytes, SurfaceFormat format)
        {
            Width = width;
            Height = height;
            this.block_bytes = block_bytes;
            this.format = format;
            // Blocks are counted with the size rounded up to whole blocks, e.g. a 10x6 DXT1 image
            // has 3x2 blocks and 48 bytes.
            Data = new byte[(width + 3) / 4 * ((height + 3) / 4) * block_bytes];
        }

        /// <summary>
        /// Gets the block's 16 pixels row by row (index = x + 4 * y) and must fill exactly one
        /// block of block_bytes bytes.
        /// </summary>
        protected abstract void EncodeBlock(Span<Color> pixels, Span<byte> block);

        /// <summary>
        /// Each touched block is rewritten whole, so areas filled at the same time must not share a
        /// block, and pixels of a shared block outside this area become outside.
        /// </summary>
        protected void Write(TextureData source, Rectangle rectangle, Point destination, Func<Color, Color> convert, Color outside)
        {
            Color[] data = source.GetData();
            Span<Color> pixels = stackalloc Color[16];
            int blocks_x = (Width + 3) / 4;
            // Integer division relies on destination being a multiple of 4; any other value would
            // place the area in the wrong blocks.
            int x0 = destination.X / 4, y0 = destination.Y / 4;
            // End blocks are rounded up and clamped to the image. E.g. destination X 8 and width 6
            // give blocks 2 and 3 in x, and block 3 covers pixels 12 to 15, of which 14 and 15 lie
            // outside the area.
            int x1 = Math.Min((destination.X + rectangle.Width + 3) / 4, blocks_x), y1 = Math.Min((destination.Y + rectangle.Height + 3) / 4, (Height + 3) / 4);
            for (int by = y0; by < y1; by++)
                for (int bx = x0; bx < x1; bx++)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        // Pixel i of the block sits at column i % 4 and row i / 4; x and y are its
                        // position relative to the area's top left corner.
                        int x = bx * 4 + i % 4 - destination.X, y = by * 4 + i / 4 - destination.Y;
                        pixels[i] = x >= 0 && y >= 0 && x < rectangle.Width && y < rectangle.Height
                            ? convert(data[rectangle.X + x + (rectangle.Y + y) * source.Width])
                            : outside;
                    }
                    // Blocks are stored row-major, blocks_x per row.
                    EncodeBlock(pixels, Data.AsSpan((bx + by * blocks_x) * block_bytes, block_bytes));
                }
        }

        /// <summary>
        /// Makes a new texture without mipmaps on every call; the caller owns and disposes it.
        /// </summary>
        public Texture2D GetTexture(GraphicsDevice device)
        {
            Texture2D texture = new Texture2D(device, Width, Height, false, format);
            texture.SetData(Data);
            return texture;
        }

        /// <summary>
        /// MonoGame cannot save compressed textures as PNG, so the block data is read back, decoded
        /// on the CPU and saved through an uncompressed Color texture.
        /// </summary>
        protected static void SaveAsPng(Texture2D texture, string path, int block_bytes, Action<byte[], int, Color[], int, int> decode)
        {
            // Same rounded-up block count as the constructor, for the texture's own size.
            byte[] bytes = new byte[(texture.Width + 3) / 4 * ((texture.Height + 3) / 4) * block_bytes];
            texture.GetData(bytes);
            Color[] pixels = Decode(bytes, texture.Width, texture.Height, block_bytes, decode);
            using Texture2D png = new Texture2D(texture.GraphicsDevice, texture.Width, texture.Height);
            png.SetData(pixels);
            using FileStream file = new FileStream(path, FileMode.Create);
            png.SaveAsPng(file, texture.Width, texture.Height);
        }

        /// <summary> decode(bytes, block offset, pixels, index of the block's first pixel, row length) writes one block's 4x4 pixels. </summary>
        internal static Color[] Decode(byte[] bytes, int width, int height, int block_bytes, Action<byte[], int, Color[], int, int> decode)
        {
            int blocks_x = (width + 3) / 4, blocks_y = (height + 3) / 4;
            // Decoded at whole blocks, then cut to size.
            Color[] full = new Color[blocks_x * 4 * blocks_y * 4];
            // The start index puts block (bx, by) at pixel (bx * 4, by * 4) of the padded image.
            // E.g. width 6 gives a padded row of 8, so block (1, 1) starts at 4 + 4 * 8 = 36.
            for (int by = 0; by < blocks_y; by++)
                for (int bx = 0; bx < blocks_x; bx++)
                    decode(bytes, (bx + by * blocks_x) * block_bytes, full, bx * 4 + by * 4 * blocks_x * 4, blocks_x * 4);
            // Each padded row keeps only its first width pixels; the padding from partial blocks
            // is dropped.
            Color[] pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
                Array.Copy(full, y * blocks_x * 4, pixels, y * width, width);
            return pixels;
        }

        #region Colour block (DXT1, and the second half of DXT5)

        /// <summary>
        /// Takes channels in 0 to 255 and rounds them to 5, 6 and 5 bits, e.g. red 128 gives 128 *
        /// 31 / 255 + 0.5 = 16.06, so 16.
        /// </summary>
        internal static ushort To565(Vector3 c)
        {
            // The clamps keep endpoints pushed past the colour cube along the axis within range.
            int r = (int)Math.Clamp(c.X * 31 / 255 + 0.5f, 0, 31), g = (int)Math.Clamp(c.Y * 63 / 255 + 0.5f, 0, 63), b = (int)Math.Clamp(c.Z * 31 / 255 + 0.5f, 0, 31);
            return (ushort)(r << 11 | g << 5 | b);
        }

        /// <summary>
        /// Widens to 8 bits by copying the top bits into the low bits, so 31 becomes 255 and 16
        /// becomes 132.
        /// </summary>
        internal static Color From565(int c)
        {
            int r = c >> 11 & 31, g = c >> 5 & 63, b = c & 31;
            return new Color(r << 3 | r >> 2, g << 2 | g >> 4, b << 3 | b >> 2);
        }

        /// <summary>
        /// Endpoints at the ends of the pixels' main colour axis, then the nearest palette entry per pixel.
        /// transparent: pixels with alpha below 128 get the transparent index of the 3 colour mode (DXT1 only).
        /// </summary>
        internal static void EncodeColor(Span<Color> pixels, Span<byte> block, bool transparent)
        {
            // Set when any pixel is transparent; only then is the 3 colour mode used.
            bool three = false;
            Vector3 mean = Vector3.Zero;
            int count = 0;
            for (int i = 0; i < 16; i++)
            {
                if (transparent && pixels[i].A < 128) { three = true; continue; }
                mean += pixels[i].ToVector3() * 255;
                count++;
            }
            // Also reached when transparent is false? No: without transparency every pixel counts,
            // so count is 0 only when all 16 pixels are below alpha 128 in DXT1.
            if (count == 0)
            {
                // All transparent: 3 colour mode with every index 3.
                block[0] = block[1] = block[2] = block[3] = 0;
                // Both endpoints 0 mean c0 <= c1, which is 3 colour mode, and 0xFF sets all
                // sixteen 2 bit indices to 3.
                block[4] = block[5] = block[6] = block[7] = 0xFF;
                return;
            }
            mean /= count;

            // Covariance, then its main axis by power iteration.
            float xx = 0, xy = 0, xz = 0, yy = 0, yz = 0, zz = 0;
            for (int i = 0; i < 16; i++)
            {
                if (transparent && pixels[i].A < 128) continue;
                Vector3 d = pixels[i].ToVector3() * 255 - mean;
                xx += d.X * d.X; xy += d.X * d.Y; xz += d.X * d.Z; yy += d.Y * d.Y; yz += d.Y * d.Z; zz += d.Z * d.Z;
            }
            // When all counted pixels share one colour, the covariance is zero, the axis becomes
            // zero below, and both endpoints fall on the mean.
            Vector3 axis = new Vector3(1, 1, 1);
            for (int n = 0; n < 8; n++)
            {
                axis = new Vector3(xx * axis.X + xy * axis.Y + xz * axis.Z, xy * axis.X + yy * axis.Y + yz * axis.Z, xz * axis.X + yz * axis.Y + zz * axis.Z);
                float length = axis.Length();
                // Stops before dividing by a near-zero length.
                if (length < 1e-6f) { axis = Vector3.Zero; break; }
                axis /= length;
            }
            // Projections of the counted pixels onto the axis; the extremes give the endpoints
            // mean + axis * max and mean + axis * min.
            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < 16; i++)
            {
                if (transparent && pixels[i].A < 128) continue;
                float t = Vector3.Dot(pixels[i].ToVector3() * 255 - mean, axis);
                min = Math.Min(min, t);
                max = Math.Max(max, t);
            }
            int c0 = To565(mean + axis * max), c1 = To565(mean + axis * min);

            // 4 colour mode needs c0 > c1, 3 colour mode c0 <= c1.
            if (three ? c0 > c1 : c0 < c1)
                (c0, c1) = (c1, c0);
            // Equal endpoints would select 3 colour mode, so in 4 colour mode c1 is moved by one.
            // E.g. c0 = c1 = 0 gives c1 = 1, and the swap below makes c0 = 1, c1 = 0.
            if (!three && c0 == c1)
                c1 = c0 > 0 ? c0 - 1 : 1;
            // Only needed after the adjustment above, which can leave c1 above c0.
            if (!three && c0 < c1)
                (c0, c1) = (c1, c0);
            Span<Vector3> palette = stackalloc Vector3[4];
            // The palette is built from the 565-rounded endpoints, the same values a decoder sees,
            // so index choice matches decoding.
            GetPalette(c0, c1, c0 > c1, palette);
            // In 3 colour mode only indices 0 to 2 are searched, so index 3 stays for transparent
            // pixels.
            int colours = c0 > c1 ? 4 : 3;

            uint indices = 0;
            for (int i = 0; i < 16; i++)
            {
                // Transparent pixels keep index 3, which decodes to transparent black in 3 colour
                // mode.
                int best = 3;
                if (!(transparent && pixels[i].A < 128))
                {
                    Vector3 p = pixels[i].ToVector3() * 255;
                    float best_distance = float.MaxValue;
                    for (int j = 0; j < colours; j++)
                    {
                        float distance = Vector3.DistanceSquared(p, palette[j]);
                        if (distance < best_distance) { best_distance = distance; best = j; }
                    }
                }
                // Two bits per pixel, pixel 0 in the lowest bits.
                indices |= (uint)best << (i * 2);
            }
            // Endpoints and indices are stored little-endian, as DecodeColor reads them.
            block[0] = (byte)c0; block[1] = (byte)(c0 >> 8);
            block[2] = (byte)c1; block[3] = (byte)(c1 >> 8);
            block[4] = (byte)indices; block[5] = (byte)(indices >> 8); block[6] = (byte)(indices >> 16); block[7] = (byte)(indices >> 24);
        }

        private static void GetPalette(int c0, int c1, bool four, Span<Vector3> palette)
        {
            // Endpoints are expanded to 0 to 255 so palette entries compare directly with pixel
            // values.
            Vector3 a = From565(c0).ToVector3() * 255, b = From565(c1).ToVector3() * 255;
            palette[0] = a;
            palette[1] = b;
            // 4 colour mode adds the points at one and two thirds between the endpoints.
            if (four)
            {
                palette[2] = (a * 2 + b) / 3;
                palette[3] = (a + b * 2) / 3;
            }
            else
            {
                // 3 colour mode adds the midpoint, and entry 3 is black, which decoders treat as
                // transparent.
                palette[2] = (a + b) / 2;
                palette[3] = Vector3.Zero;
            }
        }

        /// <summary> always_four: DXT5 colour blocks are read in 4 colour mode whatever the endpoint order. </summary>
        internal static void DecodeColor(byte[] bytes, int offset, Color[] pixels, int start, int row, bool always_four)
        {
            // Endpoints compared as unsigned 16 bit values choose the mode, as the encoder set
            // them.
            int c0 = bytes[offset] | bytes[offset + 1] << 8, c1 = bytes[offset + 2] | bytes[offset + 3] << 8;
            bool four = always_four || c0 > c1;
            Span<Vector3> palette = stackalloc Vector3[4];
            GetPalette(c0, c1, four, palette);
            uint indices = (uint)(bytes[offset + 4] | bytes[offset + 5] << 8 | bytes[offset + 6] << 16 | bytes[offset + 7] << 24);
            for (int i = 0; i < 16; i++)
            {
                int index = (int)(indices >> (i * 2) & 3);
                Vector3 c = palette[index];
                // Palette values are rounded to the nearest byte; only index 3 in 3 colour mode
                // gets alpha 0.
                pixels[start + i % 4 + i / 4 * row] = new Color((int)(c.X + 0.5f), (int)(c.Y + 0.5f), (int)(c.Z + 0.5f), !four && index == 3 ? 0 : 255);
            }
        }

        #endregion
    }

    /// <summary> 8 bytes a 4x4 block: two RGB565 endpoints and 2 bit indices; 1 bit alpha (transparent black). </summary>
    public class DXT1 : DXTImage
    {
        public DXT1(int width, int height) : base(width, height, 8, SurfaceFormat.Dxt1)
        {
        }

        /// <summary>
        /// Transparent pixels turn on 3 colour mode, which gives DXT1 its 1 bit alpha.
        /// </summary>
        protected override void EncodeBlock(Span<Color> pixels, Span<byte> block) => EncodeColor(pixels, block, true);

        /// <summary>
        /// Pixels are copied unchanged, and block pixels outside the area become transparent black.
        /// </summary>
        public void Write(TextureData source, Rectangle rectangle, Point destination) => Write(source, rectangle, destination, c => c, Color.Transparent);

        /// <summary> Every block one solid colour: both endpoints the colour, all indices 0. </summary>
        public void Fill(RGB565 color)
        {
            // Equal endpoints decode in 3 colour mode, where index 0 is the first endpoint, so
            // every pixel is the colour at full alpha.
            for (int i = 0; i < Data.Length; i += 8)
            {
                Data[i] = Data[i + 2] = (byte)color.value;
                Data[i + 1] = Data[i + 3] = (byte)(color.value >> 8);
                Data[i + 4] = Data[i + 5] = Data[i + 6] = Data[i + 7] = 0;
            }
        }

        /// <summary> A shadow sheet: white where there is no shadow, darker as the source's alpha grows (grey = 255 - alpha). </summary>
        public void WriteShadow(TextureData source, Rectangle rectangle, Point destination)
        {
            // E.g. source alpha 200 gives grey 55 at full alpha. Block pixels outside the area are
            // white, so they carry no shadow.
            Write(source, rectangle, destination, c => new Color(255 - c.A, 255 - c.A, 255 - c.A), Color.White);
        }

        /// <summary>
        /// A DXT1 block is 8 bytes and is decoded with the 3 colour mode allowed.
        /// </summary>
        public static void SaveAsPng(Texture2D texture, string path) => SaveAsPng(texture, path, 8, DecodeBlock);

        private static void DecodeBlock(byte[] bytes, int offset, Color[] pixels, int start, int row) => DecodeColor(bytes, offset, pixels, start, row, false);
    }

    /// <summary> 16 bytes a 4x4 block: an alpha block (two 8 bit endpoints, 3 bit indices), then a colour block. </summary>
    public class DXT5 : DXTImage
    {
        public DXT5(int width, int height) : base(width, height, 16, SurfaceFormat.Dxt5)
        {
        }

        protected override void EncodeBlock(Span<Color> pixels, Span<byte> block)
        {
            // The alpha block takes the first 8 bytes, and the colour block follows.
            EncodeAlpha(pixels, block);
            // Called with transparent false, so all 16 pixels shape the colour endpoints and the
            // block always uses 4 colour mode.
            EncodeColor(pixels, block.Slice(8), false);
        }

        public void Write(TextureData source, Rectangle rectangle, Point destination) => Write(source, rectangle, destination, c => c, Color.Transparent);

        /// <summary> Shape sprites: only red, green and alpha carry data, blue is dropped so the colour endpoints fit red and green. </summary>
        public void WriteShape(TextureData source, Rectangle rectangle, Point destination)
        {
            // Setting blue to 0 in every pixel keeps the colour axis within the red and green
            // plane.
            Write(source, rectangle, destination, c => new Color(c.R, c.G, (byte)0, c.A), Color.Transparent);
        }

        /// <summary>
        /// Tries the 8 value palette over the block's alpha range and the 6 value one (with 0 and 255 fixed) over
        /// the range of the other values, and keeps the closer.
        /// </summary>
        private static void EncodeAlpha(Span<Color> pixels, Span<byte> block)
        {
            // inner_min and inner_max span the alpha values other than 0 and 255, which the 6
            // value palette holds exactly anyway.
            int max = 0, min = 255, inner_max = 0, inner_min = 255;
            for (int i = 0; i < 16; i++)
            {
                int a = pixels[i].A;
                max = Math.Max(max, a);
                min = Math.Min(min, a);
                if (a != 0 && a != 255)
                {
                    inner_max = Math.Max(inner_max, a);
                    inner_min = Math.Min(inner_min, a);
                }
            }
            // With no inner values, both inner endpoints are set to max, which still gives a valid
            // 6 value block because a0 <= a1.
            if (inner_min > inner_max)
                inner_min = inner_max = max;
            Span<int> palette = stackalloc int[8];
            ulong best_indices = 0;
            int best_error = int.MaxValue, best_a0 = 0, best_a1 = 0;
            for (int mode = 0; mode < 2; mode++)
            {
                // a0 > a1 selects the 8 value palette, a0 <= a1 the 6 value one.
                int a0 = mode == 0 ? max : inner_min, a1 = mode == 0 ? min : inner_max;
                // All-equal alpha would make a0 == a1, which selects the 6 value palette, so a1 is
                // moved by one. E.g. all 0 gives a1 = 1, then the swap gives a0 = 1, a1 = 0.
                if (mode == 0 && a0 == a1) a1 = a0 > 0 ? a0 - 1 : 1;
                // Mode 1 needs no swap: inner_min <= inner_max already gives a0 <= a1.
                if (mode == 0 && a0 < a1) (a0, a1) = (a1, a0);
                GetAlphaPalette(a0, a1, palette);
                ulong indices = 0;
                int error = 0;
                for (int i = 0; i < 16; i++)
                {
                    int best = 0;
                    // Ties keep the lower index, since only a strictly smaller distance replaces
                    // best.
                    for (int j = 1; j < 8; j++)
                        if (Math.Abs(palette[j] - pixels[i].A) < Math.Abs(palette[best] - pixels[i].A))
                            best = j;
                    error += Math.Abs(palette[best] - pixels[i].A);
                    indices |= (ulong)best << (i * 3);
                }
                // Strictly smaller error wins, so on a tie the 8 value palette from mode 0 is
                // kept.
                if (error < best_error)
                {
                    best_error = error;
                    best_indices = indices;
                    best_a0 = a0;
                    best_a1 = a1;
                }
            }
            // Endpoints come first, then 16 indices of 3 bits packed into 48 bits, stored
            // little-endian over 6 bytes.
            block[0] = (byte)best_a0;
            block[1] = (byte)best_a1;
            // Each of the 6 bytes takes the next 8 bits, starting with the bits of pixel 0.
            for (int i = 0; i < 6; i++)
                block[2 + i] = (byte)(best_indices >> (i * 8));
        }

        private static void GetAlphaPalette(int a0, int a1, Span<int> palette)
        {
            palette[0] = a0;
            palette[1] = a1;
            // With a0 > a1, entries 2 to 7 step from a0 to a1 in sevenths, e.g. 255 and 0 give
            // 218, 182, 145, 109, 72, 36. Otherwise entries 2 to 5 step in fifths, e.g. 50 and 100
            // give 60, 70, 80, 90, and entries 6 and 7 are 0 and 255.
            for (int i = 2; i < 8; i++)
                palette[i] = a0 > a1 ? ((8 - i) * a0 + (i - 1) * a1) / 7
                    : i == 6 ? 0 : i == 7 ? 255 : ((6 - i) * a0 + (i - 1) * a1) / 5;
        }

        public static void SaveAsPng(Texture2D texture, string path) => SaveAsPng(texture, path, 16, DecodeBlock);

        private static void DecodeBlock(byte[] bytes, int offset, Color[] pixels, int start, int row)
        {
            // Colour is decoded first because it writes alpha 255 into each pixel, and the alpha
            // loop below then overwrites it.
            DecodeColor(bytes, offset + 8, pixels, start, row, true);
            Span<int> palette = stackalloc int[8];
            GetAlphaPalette(bytes[offset], bytes[offset + 1], palette);
            ulong indices = 0;
            for (int i = 0; i < 6; i++)
                indices |= (ulong)bytes[offset + 2 + i] << (i * 8);
            for (int i = 0; i < 16; i++)
            {
                // Pixel i's 3 bit index sits at bit i * 3 of the 48 bit field.
                int alpha = palette[(int)(indices >> (i * 3) & 7)];
                pixels[start + i % 4 + i / 4 * row].A = (byte)alpha;
            }
        }
    }
}
