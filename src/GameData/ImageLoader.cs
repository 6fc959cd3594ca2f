/*
 * Loads PNG images through two disk caches that sit next to the source file. The first cache
 * stores a CompressedImage with a downscale factor. The second stores an LZ4 block after a 12-byte
 * header of width, height and compressed length. Either cache is used when it exists and is not
 * older than its PNG; otherwise the PNG is decoded, premultiplied and written back as the cache.
 * When the PNG is missing, the cache alone is loaded.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

using LZ4;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

using STMG.Drawing;
using STMG.Utility;

namespace Sweet_Transit.GameData
{
    public static class ImageLoader
    {
        public const string exported_extension = ".rsw";
        public const string exported_extension_alt = ".rsu";

        /// <summary>
        /// The cache path is found by replacing ".png" in the path. A path that is not a PNG is
        /// rejected with LoadingException, unless neither file exists, in which case the not-found
        /// exception comes first.
        /// </summary>
        public static CompressedImageLink GetAndCompress(string path, int downscale, bool premultiply)
        {
            string res = path.Replace(".png", exported_extension);

            if (!File.Exists(path) && !File.Exists(res))
                throw new LoadingException("File was not found: " + path);

            if (!path.EndsWith(".png"))
                throw new LoadingException("Only png images are supported: " + path);

            if (File.Exists(res))
                return LoadFormatted(path, downscale, premultiply);

            return ReformatImage(path, downscale, premultiply);
        }

        public static TextureData Get(string path)
        {
            // A path that already names the simple cache is loaded directly. Because path equals
            // compressed there, the staleness check is skipped.
            if (path.EndsWith(exported_extension_alt))
                return LoadSimpleFormatted(path, path);

            string res = path.Replace(".png", exported_extension_alt);

            if (!File.Exists(path) && !File.Exists(res))
                throw new LoadingException("File was not found: " + path);

            if (!path.EndsWith(".png"))
                throw new LoadingException("Only png images are supported: " + path);

            if (File.Exists(res))
                return LoadSimpleFormatted(path, res);

            return ReformatSimpleImage(path, res);
        }

        private static CompressedImageLink LoadFormatted(string path, int downscale, bool premultiply)
        {
            string res = path.Replace(".png", exported_extension);

            // The cache is rebuilt only while the PNG still exists and CompareWriteDate returns
            // false for the PNG's write time; without the PNG the cache is used as it is.
            if (File.Exists(path) && !CompressedImage.CompareWriteDate(res, File.GetLastWriteTime(path)))
                return ReformatImage(path, downscale, premultiply);

            return new CompressedImageLink(res, downscale);
        }

        private static TextureData LoadSimpleFormatted(string path, string compressed)
        {
            // The cache is considered stale when it is strictly older than the PNG. Equal times
            // keep the cache.
            if (path != compressed && File.Exists(path) &&
                File.GetLastWriteTime(compressed) < File.GetLastWriteTime(path))
            {
                return ReformatSimpleImage(path, compressed);
            }

            ReadingStream reader = null;

            // Opening is retried until the ReadingStream constructor succeeds.
            while (reader == null)
            {
                try { reader = new ReadingStream(compressed); }
                catch { }
            }

            // The header values are read back in the order ReformatSimpleImage wrote them: width,
            // height, then the compressed length.
            int width = reader;
            int height = reader;
            int compressed_length = reader;
            // Four bytes per RGBA pixel, so a 64 by 32 image expects 8192 decoded bytes; that
            // length is passed to Decode as the output size.
            var data = new byte[width * height * 4];

            data = LZ4Codec.Decode(reader.GetData(), reader.pos, compressed_length, data.Length);
            return new TextureData(data, width, height);
        }

        private static CompressedImageLink ReformatImage(string path, int downscale, bool premultiply)
        {
            // The image is built with the opposite of the premultiply flag and then premultiplied
            // before saving.
            var texture = new CompressedImage(ImageToBytes(path, out int width, out int height), width, height, !premultiply);

            texture.Premultiply();
            // The PNG's write time is saved with the cache for CompareWriteDate to check in
            // LoadFormatted.
            texture.Save(path.Replace(".png", exported_extension), File.GetLastWriteTime(path));
            return new CompressedImageLink(texture.GetTextureData(downscale), path, downscale);
        }

        private static TextureData ReformatSimpleImage(string path, string compressed)
        {
            var data = ImageToBytes(path, out int width, out int height);
            CompressedImage.Premultiply(data);

            var compressed_data = LZ4Codec.Encode(data, 0, data.Length);

            // The 12 extra bytes hold the three 4-byte ints written before the LZ4 block.
            var writer = new SavingStream(12 + compressed_data.Length);
            writer += width;
            writer += height;
            writer += compressed_data.Length;
            writer.AddBytes(compressed_data);

            // Write failures are ignored, so the image is still returned from memory and the cache
            // is simply rebuilt on a later load.
            try
            {
                using (var output_file = new FileStream(compressed, FileMode.Create))
                    writer.Write(output_file);
            }
            catch { }

            return new TextureData(data, width, height);
        }

        private static byte[] ImageToBytes(string path, out int width, out int height)
        {
            FileStream file = null;

            while (file == null)
            {
                // Opens read-only with FileShare.Read, retrying until the open succeeds.
                try { file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); }
                catch { }
            }

            using (file)
            using (var image = Image.Load<Rgba32>(file))
            {
                width = image.Width;
                height = image.Height;

                // The pixels are copied row by row into an Rgba32 array and viewed as bytes. The
                // result is width times height times 4 bytes in R, G, B, A order.
                var data = new Rgba32[width * height];
                image.CopyPixelDataTo(data);
                var byte_span = MemoryMarshal.AsBytes<Rgba32>(data);
                return byte_span.ToArray();
            }
        }

        private static void SetColorData(CompressedImage texture, int downscale)
        {
            // Only factors 1, 2 and 4 are transferred; any other value leaves the texture without
            // its data.
            switch (downscale)
            {
                case 1:
                    texture.TransferDataToTexture();
                    break;

                case 2:
                    texture.TransferDataToTexture(2);
                    break;

                case 4:
                    texture.TransferDataToTexture(4);
                    break;
            }
        }
    }
}
