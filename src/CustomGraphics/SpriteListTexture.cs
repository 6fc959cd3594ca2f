/*
 * Converts sprite sheets described by .stsi files into .rsd files holding one cropped RGBA image
 * per frame, and reads single frames or their sizes back from those files. An .rsd file holds an
 * int frame count and one int offset per frame. Each frame record then has four ints (compressed
 * length, raw length, width, height) followed by pixel bytes, which are LZ4-compressed unless the
 * compressed length is 0. Generate rebuilds a file only when it is missing or older than its .stsi
 * or .png. Load and GetSize seek through the offset table to one record, and SpriteTexture encodes
 * and decodes records.
 */
using LZ4;
using System.IO;
using Microsoft.Xna.Framework;
using STVisual.IO;

namespace Sweet_Transit.CustomGraphics;
public class SpriteListTexture
{
	private const string exported_extension = ".rsd";

    /// <summary>
    /// Pixels of border added around each cut frame; reported sizes grow by twice this value.
    /// </summary>
    public const int padding = 2;

    SpriteTexture[] sprites;
    private SpriteListTexture(int sprites)
    {
        this.sprites = new SpriteTexture[sprites];
    }

    /// <summary>
    /// The full-resolution file is always checked, and the medium one only when a medium path
    /// exists; the result is true if either was regenerated.
    /// </summary>
    public static bool Generate(StsiLink stsi)
    {
        bool result = Generate(stsi, false);

        if (stsi.Path_medium != null)
            result |= Generate(stsi, true);

        return result;
    }

    public static SpriteTexture Load(StsiLink stsi, int resolution, int frame)
    {
        byte[] bytes = new byte[4];
        // The medium file is used for any resolution above 1 when it exists; otherwise the full
        // file is read and halved when decoded.
        string path = (resolution > 1 && stsi.Path_medium != null ? stsi.Path_medium : stsi.Path).Replace(".stsi", exported_extension);
        FileStream? stream = null;

        // Opening is retried while it fails with an IOException and the file exists; if the file
        // is missing, the exception propagates.
        while (stream == null)
        {
            try
            {
                stream = new FileStream(path, FileMode.Open);
            }
            catch (IOException) when (File.Exists(path)) { }
        }

        // Each frame's offset sits in the table after the 4-byte count, so frame 3 reads its
        // offset at byte 16.
        stream.Position = frame * 4 + 4;
        int offset = GetInt(stream, bytes);
        stream.Position = offset;
        // The first record int is the compressed length, to which the 16-byte header is added. A
        // stored 0 marks raw data, whose length is then read from the next int: an uncompressed
        // 8x8 frame gives 0 + 16, then 256 + 16 = 272 bytes.
        int length = GetInt(stream, bytes) + 16;

        if(length == 16)
            length = GetInt(stream, bytes) + 16;

        byte[] data = new byte[length];
        stream.Position = offset;
        stream.Read(data, 0, data.Length);
        SpriteTexture sprite = default;

        // Halving is requested only when a resolution above 1 is wanted and no medium file exists.
        sprite.Load(new STMG.Utility.ReadingStream(data), resolution > 1 && stsi.Path_medium == null);
        stream.Dispose();
        return sprite;
    }

    /// <summary>
    /// Reads width and height, the third and fourth record ints, from the full-resolution file and
    /// halves them for resolutions above 1; a missing file gives Vector2.Zero.
    /// </summary>
    public static Vector2 GetSize(StsiLink stsi, int resolution, int frame)
    {
        string path = stsi.Path.Replace(".stsi", exported_extension);
        byte[] bytes = new byte[4];
        FileStream? stream = null;

        if (!File.Exists(path))
            return Vector2.Zero;

        // Retries the open after any exception, not only an IOException.
        while (stream == null)
        {
            try
            {
                stream = new FileStream(path, FileMode.Open);
            }
            catch { }
        }

        stream.Position = frame * 4 + 4;
        int offset = GetInt(stream, bytes);
        stream.Position = offset + 8;
        var result = new Vector2(GetInt(stream, bytes), GetInt(stream, bytes));

        stream.Dispose();

        if (resolution > 1)
            result /= 2;

        return result;
    }

    public static void UpdateSizes(StsiLink stsi, bool medium)
    {
        string original = medium && stsi.Path_medium != null ? stsi.Path_medium : stsi.Path;
        string path = original.Replace(".stsi", exported_extension);
        byte[] bytes = new byte[4];
        FileStream? stream = null;

        if (!File.Exists(path))
            return;

        while (stream == null)
        {
            try
            {
                stream = new FileStream(path, FileMode.Open);
            }
            catch { }
        }

        // Walks the offset table in order. For each entry it reads the offset, saves the position,
        // reads width and height at offset + 8, and restores the position so the next read gets
        // the next table entry.
        int sprites = GetInt(stream, bytes);

        for (int i = 0; i < sprites; i++)
        {
            int offset = GetInt(stream, bytes) + 8;
            var pos = stream.Position;
            stream.Position = offset;

            // C# evaluates arguments left to right, so the first GetInt is the width and the
            // second is the height.
            if (medium)
                stsi.SetSizeMedium(i, GetInt(stream, bytes), GetInt(stream, bytes));
            else
                stsi.SetSize(i, GetInt(stream, bytes), GetInt(stream, bytes));
            stream.Position = pos;
        }

        stream.Dispose();
    }

    public static SpriteTexture[] Load(StsiLink stsi, int resolution, params int[] frames)
    {
        var result = new SpriteTexture[frames.Length];

        for (int i = 0; i < result.Length; i++)
            result[i] = Load(stsi, resolution, frames[i]);
        return result;
    }

    /// <summary>
    /// Writes the count and a zeroed offset table, then each record while noting where it begins.
    /// It then moves back to byte 4 to overwrite the table with the real offsets and restores the
    /// end position so the whole buffer is written.
    /// </summary>
    public void Save(string path)
    {
        var stream = new STMG.Utility.SavingStream(16);
        var sprite_offsets = new int[sprites.Length];

        stream += sprite_offsets.Length;

        foreach (int offset in sprite_offsets)
            stream += offset;

        for (int i = 0; i < sprites.Length; i++)
        {
            sprite_offsets[i] = stream.Count;
            sprites[i].Write(stream);
        }

        int position = stream.Count;

        stream.ForceSetCount(4);

        foreach (int offset in sprite_offsets)
            stream += offset;

        stream.ForceSetCount(position);

        using FileStream fileStream = new FileStream(path, FileMode.Create);

        stream.Write(fileStream);
    }

    /// <summary>
    /// With a .png beside the .stsi, a rebuild happens when the .rsd is missing or older than
    /// either source. Without a .png, an existing .rsd is kept; with neither, a LoadingException is
    /// thrown.
    /// </summary>
    private static bool Generate(StsiLink stsi, bool medium)
    {
        string original = medium ? stsi.Path_medium : stsi.Path;
        string dest = original.Replace(".stsi", exported_extension);
        string path = original.Replace(".stsi", ".png");

        if (File.Exists(path))
        {
            if (File.Exists(dest))
            {
                var time = File.GetLastWriteTime(dest);

                if (time < File.GetLastWriteTime(original) || time < File.GetLastWriteTime(path))
                {
                    GenerateNew(stsi, path, medium);
                    return true;
                }

                return false;
            }

            GenerateNew(stsi, path, medium);
            return true;
        }

        if (File.Exists(dest))
            return false;

        throw new GameData.LoadingException($"File was not found: {path}");
    }

    private static void GenerateNew(StsiLink stsi, string original, bool medium)
    {
        // The .stsi header is read in order: an int and a string that are skipped, two ints whose
        // product is the frame count, and a skipped float.
        var stream = STMG.Utility.ReadingStream.GetSafe(medium ? stsi.Path_medium : stsi.Path);
        _ = (int)stream;
        _ = (string)stream;
        int width = (int)stream;
        int height = (int)stream;
        _ = (float)stream;

        int total = width * height;
        // The image loader is passed 2 instead of 1 when the medium path equals the full path.
        var image = GameData.ImageLoader.GetAndCompress(original, medium && stsi.Path_medium == stsi.Path ? 2 : 1, true).Load();
        var sl = new SpriteListTexture(total);

        for (int i = 0; i < total; i++)
        {
            // Each frame entry is four ints for the source rectangle and two floats for the
            // origin; the origin is read to advance the stream but is not stored.
            var rectangle = new Rectangle((int)stream, (int)stream, (int)stream, (int)stream);
            var origin = new Vector2((float)stream, (float)stream);

            // Each frame is cut with the same padding that is added to the reported sizes.
            sl.sprites[i] = new SpriteTexture(image.GetRectangle(rectangle, padding));
            
            // For a 30x20 rectangle the recorded size is 34x24.
            if (medium)
                stsi.SetSizeMedium(i, rectangle.Width + padding * 2, rectangle.Height + padding * 2);
            else
                stsi.SetSize(i, rectangle.Width + padding * 2, rectangle.Height + padding * 2);
        }

        string path = medium ? stsi.Path_medium : stsi.Path;
        sl.Save(path.Replace(".stsi", exported_extension));
    }

    /// <summary>
    /// Reads four bytes into the shared buffer and decodes them from index 0.
    /// </summary>
    private static int GetInt(FileStream stream, byte[] buffer)
    {
        int index = 0;

        stream.Read(buffer, 0, 4);
        return ReadingStream.ReadInt(buffer, ref index);
    }

    public struct SpriteTexture
    {
        public STMG.Drawing.TextureData texture;
        /// <summary>
        /// Covers the whole texture, starting at the origin.
        /// </summary>
        public Rectangle Source => new Rectangle(0, 0, texture.Width, texture.Height);

        public SpriteTexture(STMG.Drawing.TextureData texture)
        {
            this.texture = texture;
        }

        /// <summary>
        /// Frames no larger than 16x16 are stored raw with 0 as the compressed length; a 16x16
        /// frame writes 0, 1024, 16, 16 and then 1024 bytes. Larger frames are LZ4-encoded, and the
        /// compressed length is written first.
        /// </summary>
        public void Write(STMG.Utility.SavingStream stream)
        {
            if (texture.Width <= 16 && texture.Height <= 16)
            {
                stream += 0;
                stream += texture.Width * texture.Height * 4;
                stream += texture.Width;
                stream += texture.Height;
                WriteData(stream);
            }
            else
            {
                var data_stream = new STMG.Utility.SavingStream(texture.Width * texture.Height * 4);
                WriteData(data_stream);
                var dataCompressed = LZ4Codec.Encode(data_stream.GetBytes(), 0, data_stream.Count);

                stream += dataCompressed.Length;
                stream += data_stream.Count;
                stream += texture.Width;
                stream += texture.Height;
                stream.AddBytes(dataCompressed);
            }
        }

        /// <summary>
        /// Four bytes per pixel, in R, G, B, A order, following the order GetData returns.
        /// </summary>
        private void WriteData(STMG.Utility.SavingStream stream)
        {
            var data = texture.GetData();
            for (int i = 0; i < data.Length; i++)
            {
                stream += data[i].R;
                stream += data[i].G;
                stream += data[i].B;
                stream += data[i].A;
            }
        }

        /// <summary>
        /// Mirrors Write. A leading 0 means the next int is the raw length and the pixels follow
        /// directly; otherwise the leading int is the compressed length and LZ4 decoding starts at
        /// the current position.
        /// </summary>
        public void Load(STMG.Utility.ReadingStream stream, bool downscale)
        {
            int compression = (int)stream;

            if(compression == 0)
            {
                compression = (int)stream;
                int width = (int)stream;
                int height = (int)stream;

                ReadData(new STMG.Utility.ReadingStream(stream.GetData()[stream.pos..]), width, height, downscale);
                return;
            }

            var data = new byte[(int)stream];
            int width2 = (int)stream;
            int height2 = (int)stream;

            data = LZ4Codec.Decode(stream.GetData(), stream.pos, compression, data.Length);

            ReadData(new STMG.Utility.ReadingStream(data), width2, height2, downscale);
        }

        private unsafe void ReadData(STMG.Utility.ReadingStream stream, int width, int height, bool downscale)
        {
            var source = stream.GetData();

            // Rejects negative sizes, and data too short for width * height * 4 bytes, before the
            // pointer copy; long arithmetic keeps the product from overflowing.
            if (width < 0 || height < 0 || (long)width * height * 4 > source.Length)
                throw new InvalidDataException("Sprite data is shorter than its stated size.");

            var data0 = new Microsoft.Xna.Framework.Color[width * height];

            fixed (Microsoft.Xna.Framework.Color* pdata = &data0[0])
            fixed (byte* pstream = &source[0])
            {
                var pdat = pdata;
                var pst = pstream;

                // Copies four bytes per pixel into each Color through pointers, advancing the
                // source by 4 bytes and the target by one Color.
                for (int i = 0; i < data0.Length; i++)
                {
                    *pdat = new(*pst, *(pst + 1), *(pst + 2), *(pst + 3));

                    pdat++;
                    pst += 4;
                }
            }

            if (downscale)
            {
                // Keeps the top-left pixel of each 2x2 block; odd sizes lose the last row or
                // column, so 5x3 becomes 2x1.
                int width2 = width / 2, height2 = height / 2;
                var data = new Microsoft.Xna.Framework.Color[width2 * height2];
                for (int x = 0; x < width2; x++)
                    for (int y = 0; y < height2; y++)
                        data[x + y * width2] = data0[x * 2 + y * 2 * width];

                texture = new STMG.Drawing.TextureData(data, width2, height2);
            }
            else
                texture = new STMG.Drawing.TextureData(data0, width, height);
        }

        /// <summary>
        /// Halves the current texture in place, using the same top-left sampling as ReadData.
        /// </summary>
        public void Downscale()
        {
            int width2 = texture.Width / 2, height2 = texture.Height / 2;
            var data = new Microsoft.Xna.Framework.Color[width2 * height2];
            var data0 = texture.GetData();

            for (int x = 0; x < width2; x++)
                for (int y = 0; y < height2; y++)
                    data[x + y * width2] = data0[x * 2 + y * 2 * texture.Width];

            texture = new STMG.Drawing.TextureData(data, width2, height2);
        }
    }
}
