/*
 * Reads back the little-endian values a SavingStream wrote, advancing one position through one
 * byte array. Each typed read goes through Take or a single-byte index. The implicit conversions
 * let `int x = stream;` pull the next value, so reads must follow the write order exactly, and
 * every conversion consumes bytes. The static helpers work on a caller's array and position
 * without touching the instance.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Xna.Framework;

namespace STVisual.IO
{
    // Reads what SavingStream wrote, value by value in the same order: `int x = stream;`, `(float)stream`.
    public class ReadingStream
    {
        protected byte[] data;
        /// <summary>
        /// Public so callers can skip or rewind; End compares it with the length of the whole
        /// buffer.
        /// </summary>
        public int pos;

        public bool End => pos >= data.Length;

        public ReadingStream(byte[] data)
        {
            this.data = data;
        }

        public ReadingStream(string path) : this(File.ReadAllBytes(path))
        {
        }

        /// <summary> The whole buffer (not only what is left after pos). </summary>
        public byte[] GetData() => data;

        private ReadOnlySpan<byte> Take(int length)
        {
            // AsSpan throws when fewer than length bytes remain, so a truncated buffer fails at
            // the read that runs past its end.
            ReadOnlySpan<byte> span = data.AsSpan(pos, length);
            pos += length;
            return span;
        }

        private bool ReadBool() => data[pos++] != 0;
        private byte ReadByte() => data[pos++];
        private short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        private uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        private ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        private Utility.Version ReadVersion() => new Utility.Version(ReadUInt32());
        /// <summary>
        /// C# evaluates arguments left to right, so the bytes are taken in R, G, B, A order,
        /// matching the writer; the same holds for Point and Vector3.
        /// </summary>
        private Color ReadColor() => new Color(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        private Point ReadPoint() => new Point(ReadInt32(), ReadInt32());
        private Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public string ReadString()
        {
            int length = ReadInt32();
            // Any negative count marks null, and the writer uses -1. The count is in UTF-16
            // characters, so "ab" reads a count of 2 and then 4 bytes.
            if (length < 0)
                return null;
            return Encoding.Unicode.GetString(Take(length * 2));
        }

        public string ReadString(Decoder decoder)
        {
            // Here the prefix is a byte count, not a character count. Flushing makes the decoder
            // emit everything it holds.
            ReadOnlySpan<byte> bytes = Take(ReadInt32());
            char[] chars = new char[decoder.GetCharCount(bytes, true)];
            decoder.GetChars(bytes, chars, true);
            return new string(chars);
        }

        public byte[] ReadBytes(int length) => Take(length).ToArray();

        public static implicit operator bool(ReadingStream stream) => stream.ReadBool();
        public static implicit operator byte(ReadingStream stream) => stream.ReadByte();
        public static implicit operator short(ReadingStream stream) => stream.ReadInt16();
        public static implicit operator int(ReadingStream stream) => stream.ReadInt32();
        public static implicit operator uint(ReadingStream stream) => stream.ReadUInt32();
        public static implicit operator long(ReadingStream stream) => stream.ReadInt64();
        public static implicit operator ulong(ReadingStream stream) => stream.ReadUInt64();
        public static implicit operator float(ReadingStream stream) => stream.ReadSingle();
        public static implicit operator string(ReadingStream stream) => stream.ReadString();
        public static implicit operator Color(ReadingStream stream) => stream.ReadColor();
        public static implicit operator Point(ReadingStream stream) => stream.ReadPoint();
        public static implicit operator Vector3(ReadingStream stream) => stream.ReadVector3();
        public static implicit operator Utility.Version(ReadingStream stream) => stream.ReadVersion();

        /// <summary>
        /// Reads at a position held by the caller in any span and advances that position by 4,
        /// independent of any instance.
        /// </summary>
        public static int ReadInt(ReadOnlySpan<byte> bytes, ref int pos)
        {
            int value = BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(pos));
            pos += 4;
            return value;
        }

        public static Utility.Version ReadVersion(byte[] bytes, ref int pos)
        {
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos));
            pos += 4;
            return new Utility.Version(value);
        }

        /// <summary>
        /// True only when both arrays have the same length and the same bytes.
        /// </summary>
        public static bool CompareBytes(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);
    }
}
