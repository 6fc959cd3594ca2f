/*
 * Stores an RGBA image in a file as an 80-byte header followed by 16 LZ4-compressed segments. Each
 * segment holds every fourth pixel in both directions at one of the 16 phase offsets, so a
 * half-size or quarter-size copy can be read by decompressing only 4 segments or 1. Save
 * premultiplies Data, splits it with GetTextureData and writes the header offsets. Load reads
 * those offsets and reassembles the selected segments into a new instance. The remaining methods
 * copy Data into Color arrays or a Texture2D, optionally sampling every downscale-th pixel, and
 * CompareWriteDate checks the stored timestamp.
 */
using LZ4;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using STVisual.IO;
using System;
using System.IO;
using SavingStream = STVisual.IO.SavingStream;
using ReadingStream = STVisual.IO.ReadingStream;

namespace Sweet_Transit.GameData
{
    public class CompressedImage
    {
        /// <summary>
        /// Pixels as 4 bytes each, row-major, with Original_scale.X pixels per row.
        /// </summary>
        public byte[] Data { get; private set; }
        /// <summary>
        /// Pixel size of Data; for an instance returned by Load it is already divided by downscale.
        /// </summary>
        public Point Original_scale { get; private set; }
        /// <summary>
        /// Set once alpha has been multiplied into RGB, so the scaling is applied only once.
        /// </summary>
        private bool premultiplied;

        /// <summary>
        /// Must be assigned before either instance TransferDataToTexture is called; its width and
        /// height set how many pixels are copied.
        /// </summary>
        public Texture2D texture;

        public CompressedImage(byte[] data, int width, int height, bool premultiplied)
        {
            Data = data;
            Original_scale = new Point(width, height);
            this.premultiplied = premultiplied;
        }

        public static CompressedImage Load(string path, int downscale)
        {
            FileStream file = null;
            // Retries every millisecond on any IOException, such as the file still being held open
            // by a writer.
            while (file == null)
            {
                try { file = File.Open(path, FileMode.Open, FileAccess.Read); }
                catch (IOException) { System.Threading.Thread.Sleep(1); }
            }
            
            // Header layout written by Save: 8-byte timestamp, width, height, then 16 segment
            // offsets as ints, so 8 + 4 + 4 + 64 = 80 bytes.
            Span<byte> bytes = stackalloc byte[80];
            file.Read(bytes);
            // Skips the timestamp, which only CompareWriteDate reads.
            int _start = 8;
            Point point = new Point(ReadingStream.ReadInt(bytes, ref _start), ReadingStream.ReadInt(bytes, ref _start));
            Span<int> offsets = stackalloc int[16];
            for (int i = 0; i < offsets.Length; i++)
            {
                offsets[i] = ReadingStream.ReadInt(bytes, ref _start);
            }
            
            // Offsets are relative to the end of the header, so the header length is passed as the
            // base position.
            byte[] data = Load(offsets, file, bytes.Length, point, downscale);

            file.Dispose();
            // Marked premultiplied because Save premultiplies before writing.
            return new CompressedImage(data, point.X / downscale, point.Y / downscale, true);
        }

        private static byte[] Load(Span<int> offsets, FileStream stream, int start, Point original_scale, int downscale)
        {
            // Each segment is a quarter of the width and height; integer division drops trailing
            // columns or rows when a dimension is not a multiple of 4.
            Point full_size = new Point(original_scale.X / 4, original_scale.Y / 4);
            Point selected_size = new Point(original_scale.X / downscale, original_scale.Y / downscale);
            byte[] data = new byte[selected_size.X * selected_size.Y * 4];
            byte[] buffer = new byte[full_size.X * full_size.Y * 4];
            // Both buffers are reused for every segment read.
            byte[] buffer_compressed = new byte[LZ4Codec.MaximumOutputLength(buffer.Length)];
            switch (downscale)
            {
                // All 16 phases are interleaved with stride 4; segment i goes to column phase i %
                // 4 and row phase i / 4.
                case 1:
                    for (int i = 0; i < 16; i++)
                    {
                        Load(i, offsets, stream, start, buffer, buffer_compressed, data, 4, i % 4, i / 4, selected_size, full_size);
                    }
                    break;
                case 2:
                    // Segments at phases (0,0), (2,0), (0,2) and (2,2) together hold every second
                    // pixel of the original; in the half-size image phase 2 becomes 1, so segment
                    // 8 is placed at _x 0, _y 1 with stride 2.
                    int[] indices = new int[] { 0, 2, 8, 10 };
                    for (int i = 0; i < indices.Length; i++)
                    {
                        Load(indices[i], offsets, stream, start, buffer, buffer_compressed, data, 2, i % 2, i / 2, selected_size, full_size);
                    }
                    break;
                case 4:
                    // Segment 0 alone is the image sampled at every fourth pixel, copied with
                    // stride 1.
                    Load(0, offsets, stream, start, buffer, buffer_compressed, data, 1, 0, 0, selected_size, full_size);
                    break;
            }
            // For downscale values other than 1, 2 or 4 no case runs, and the array is returned as
            // allocated.
            return data;
        }

        /// <summary>
        /// Decompresses segment i into buffer and scatters its pixels into data at (x * jump + _x,
        /// y * jump + _y), using image_size.X as the row width.
        /// </summary>
        private static void Load(int i, Span<int> offsets, FileStream stream, int start, byte[] buffer, byte[] buffer_compressed, byte[] data, int jump, int _x, int _y, Point image_size, Point size)
        {
            stream.Position = offsets[i] + start;
            int length;
            // Segment lengths come from consecutive offsets; the last segment runs to the end of
            // the file.
            if (i < 15)
            {
                length = offsets[i + 1] - offsets[i];
            }
            else
            {
                length = (int)(stream.Length - stream.Position);
            }

            stream.Read(buffer_compressed, 0, length);
            LZ4Codec.Decode(buffer_compressed, 0, length, buffer, 0, buffer.Length, false);

            for (int x = 0; x < size.X; x++)
            {
                for (int y = 0; y < size.Y; y++)
                {
                    int b = (x + y * size.X) * 4;
                    // Example with jump 4, _x 1, _y 2 and an image width of 8: segment pixel (1,
                    // 0) lands at (5, 2), byte index (5 + 16) * 4 = 84.
                    int d = (x * jump + _x + (y * jump + _y) * image_size.X) * 4;

                    data[d] = buffer[b];
                    data[d + 1] = buffer[b + 1];
                    data[d + 2] = buffer[b + 2];
                    data[d + 3] = buffer[b + 3];
                }
            }
        }

        /// <summary>
        /// Premultiplies Data in place first, so the instance itself changes, not only the file.
        /// </summary>
        public void Save(string path, DateTime last_write_time)
        {
            if (!premultiplied)
            {
                Premultiply();
            }

            byte[][] segments = GetTextureData();

            byte[] bytes = new byte[80];
            int _start = 0;
            SavingStream.WriteValue(bytes, last_write_time.ToBinary(), ref _start);
            SavingStream.WriteValue(bytes, Original_scale.X, ref _start);
            SavingStream.WriteValue(bytes, Original_scale.Y, ref _start);
            // Offsets are running sums of segment lengths; for example, lengths 100 and 120 give
            // offsets 0, 100 and 220.
            for (int i = 0, length = 0; i < 16; i++)
            {
                SavingStream.WriteValue(bytes, length, ref _start);
                length += segments[i].Length;
            }

            // File.Create truncates any existing file at the path.
            using (FileStream file = File.Create(path))
            {
                file.Write(bytes, 0, bytes.Length);
                for (int i = 0; i < segments.Length; i++)
                {
                    file.Write(segments[i], 0, segments[i].Length);
                }
            }
        }

        /// <summary>
        /// Splits Data into the 16 phase segments and LZ4-compresses each one, returning arrays
        /// trimmed to the compressed length.
        /// </summary>
        private byte[][] GetTextureData()
        {
            byte[][] result = new byte[16][];
            Point full_size = new Point(Original_scale.X / 4, Original_scale.Y / 4);
            byte[] buffer = new byte[full_size.X * full_size.Y * 4];
            byte[] buffer_compressed = new byte[LZ4Codec.MaximumOutputLength(buffer.Length)];

            for (int i = 0; i < 16; i++)
            {
                int i_x = i % 4;
                int i_y = i / 4;

                for (int x = 0; x < full_size.X; x++)
                {
                    for (int y = 0; y < full_size.Y; y++)
                    {
                        // Example: segment 5 has i_x 1 and i_y 1, so its pixel (2, 3) comes from
                        // source pixel (9, 13).
                        int data_index = (x * 4 + i_x + (y * 4 + i_y) * Original_scale.X) * 4;
                        int buffer_index = (x + y * full_size.X) * 4;
                        buffer[buffer_index] = Data[data_index];
                        buffer[buffer_index + 1] = Data[data_index + 1];
                        buffer[buffer_index + 2] = Data[data_index + 2];
                        buffer[buffer_index + 3] = Data[data_index + 3];
                    }
                }

                int final_length = LZ4Codec.Encode(buffer, 0, buffer.Length, buffer_compressed, 0, buffer_compressed.Length);
                result[i] = new byte[final_length];
                Buffer.BlockCopy(buffer_compressed, 0, result[i], 0, final_length);
            }
            return result;
        }

        public void Premultiply()
        {
            // The flag stops repeated calls from scaling the colours down again.
            if (premultiplied)
            {
                return;
            }
            premultiplied = true;
            Premultiply(Data);
        }

        /// <summary>
        /// Scales RGB by alpha / 255 with truncation and leaves alpha unchanged; for example, R 200
        /// with A 128 becomes 100. Works on whole 4-byte groups.
        /// </summary>
        public static void Premultiply(byte[] _bytes)
        {
            for (int i = 0; i < _bytes.Length; i += 4)
            {
                float fraction = _bytes[i + 3] / 255f;
                _bytes[i] = (byte)(_bytes[i] * fraction);
                _bytes[i + 1] = (byte)(_bytes[i + 1] * fraction);
                _bytes[i + 2] = (byte)(_bytes[i + 2] * fraction);
            }
        }

        /// <summary>
        /// Nearest sampling: texture pixel (x, y) takes source pixel (x * downscale, y *
        /// downscale), with Original_scale.X as the row stride, so texture must be no larger than
        /// Original_scale / downscale.
        /// </summary>
        public void TransferDataToTexture(int downscale)
        {
            if (!premultiplied)
            {
                Premultiply();
            }

            Color[] colors = new Color[texture.Width * texture.Height];
            for (int x = 0; x < texture.Width; x++)
            {
                for (int y = 0; y < texture.Height; y++)
                {
                    int i = x + y * texture.Width;
                    int b = (x + y * Original_scale.X) * 4 * downscale;
                    colors[i] = new Color(Data[b], Data[b + 1], Data[b + 2], Data[b + 3]);
                }
            }
            GraphicsWrap.SetData(texture, colors);
        }

        /// <summary>
        /// Copies Data as-is, using texture.Width as the row width and without premultiplying, so
        /// rows line up only when texture is as wide as Data.
        /// </summary>
        public void TransferDataToTexture()
        {
            Color[] colors = new Color[texture.Width * texture.Height];
            for (int x = 0; x < texture.Width; x++)
            {
                for (int y = 0; y < texture.Height; y++)
                {
                    int i = x + y * texture.Width;
                    int b = i * 4;
                    colors[i] = new Color(Data[b], Data[b + 1], Data[b + 2], Data[b + 3]);
                }
            }
            GraphicsWrap.SetData(texture, colors);
        }

        /// <summary>
        /// Same row-major copy as the instance overload, but for any byte array, which must hold 4
        /// bytes per texture pixel.
        /// </summary>
        public static void TransferDataToTexture(byte[] bytes, Texture2D texture)
        {
            Color[] colors = new Color[texture.Width * texture.Height];
            for (int x = 0; x < texture.Width; x++)
            {
                for (int y = 0; y < texture.Height; y++)
                {
                    int i = x + y * texture.Width;
                    int b = i * 4;
                    colors[i] = new Color(bytes[b], bytes[b + 1], bytes[b + 2], bytes[b + 3]);
                }
            }
            GraphicsWrap.SetData(texture, colors);
        }

        /// <summary>
        /// Same sampling as TransferDataToTexture(int), but sizes the result from Original_scale /
        /// downscale; for example, 100x60 at downscale 2 gives 50x30 colours taken from
        /// even-numbered pixels.
        /// </summary>
        public Color[] GetData(int downscale)
        {
            if (!premultiplied)
            {
                Premultiply();
            }
            int width = Original_scale.X / downscale;
            int height = Original_scale.Y / downscale;

            Color[] colors = new Color[width * height];
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    int i = x + y * width;
                    int b = (x + y * Original_scale.X) * 4 * downscale;
                    colors[i] = new Color(Data[b], Data[b + 1], Data[b + 2], Data[b + 3]);
                }
            }
            return colors;
        }

        public TextureData GetTextureData(int downscale)
        {
            return new TextureData(GetData(downscale), Original_scale.X / downscale, Original_scale.Y / downscale);
        }

        /// <summary>
        /// Compares only the 8-byte timestamp at the start of the file. Like Load, it retries
        /// opening every millisecond while the file is in use; a missing file or denied access
        /// is thrown to the caller.
        /// </summary>
        public static bool CompareWriteDate(string file, DateTime time)
        {
            FileStream f = null;
            while (f == null)
            {
                try { f = File.Open(file, FileMode.Open, FileAccess.Read); }
                catch (IOException e) when (!(e is FileNotFoundException || e is DirectoryNotFoundException)) { System.Threading.Thread.Sleep(1); }
            }
            
            byte[] bytes = new byte[8];
            f.Read(bytes, 0, bytes.Length);
            // The value is the ToBinary result that Save writes first; DateTime equality compares
            // ticks.
            DateTime timecompare = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
            f.Dispose();
            return timecompare == time;
        }

        /// <summary>
        /// After this, methods that read Data or texture cannot be used; Data is only set again by
        /// constructing a new instance.
        /// </summary>
        public void Clear()
        {
            Data = null;
            texture = null;
        }
    }
}
