/*
 * Serializes values into a growable byte array in little-endian order, for ReadingStream to read
 * back in the same order. Every write reserves its bytes through Reserve, which grows the array
 * and advances count. count, not the array length, marks the end of the data, and GetBytes, CopyTo
 * and Write take only that part. ForceSetCount moves that end for patching, and the static helpers
 * write into arrays the caller owns.
 */
using System.Buffers.Binary;
using System.Text;
using Microsoft.Xna.Framework;

namespace STVisual.IO
{
    // Growing little-endian byte buffer. Layout of each value: bool/byte 1 byte, short 2, int/uint/float 4,
    // long/ulong 8, string int char count (-1 for null) + UTF-16LE chars, Color R,G,B,A bytes, Point 2 ints,
    // Vector3 3 floats, Version its uint Flags. `stream += value` appends to this same instance.
    public class SavingStream
    {
        protected byte[] data;
        protected int count;

        public int Count => count;

        public SavingStream() : this(16)
        {
        }

        public SavingStream(int capacity)
        {
            data = new byte[Math.Max(capacity, 1)];
        }

        private Span<byte> Reserve(int length)
        {
            // Doubling keeps repeated appends cheap, and a write larger than the doubled size
            // still gets exactly what it needs. Example: with 16 bytes and count 14, writing an
            // int needs 18, so the array becomes 32.
            if (count + length > data.Length)
                Array.Resize(ref data, Math.Max(data.Length * 2, count + length));
            Span<byte> span = data.AsSpan(count, length);
            count += length;
            return span;
        }

        public void Add(bool value) => Add((byte)(value ? 1 : 0));
        public void Add(byte value) => Reserve(1)[0] = value;
        public void Add(short value) => BinaryPrimitives.WriteInt16LittleEndian(Reserve(2), value);
        public void Add(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
        public void Add(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);
        public void Add(long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
        public void Add(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Reserve(8), value);
        public void Add(float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);
        public void Add(Utility.Version value) => Add(value.Flags);

        public void Add(string value)
        {
            if (value == null)
            {
                // -1 stands for null, so the reader returns null rather than an empty string.
                Add(-1);
                return;
            }
            Add(value.Length);
            // UTF-16LE takes exactly 2 bytes per char, so the count written first is the char
            // count: "ab" writes 2, then 4 bytes.
            Encoding.Unicode.GetBytes(value, Reserve(value.Length * 2));
        }

        public void Add(Color value)
        {
            Span<byte> span = Reserve(4);
            span[0] = value.R;
            span[1] = value.G;
            span[2] = value.B;
            span[3] = value.A;
        }

        public void Add(Point value)
        {
            Add(value.X);
            Add(value.Y);
        }

        public void Add(Vector3 value)
        {
            Add(value.X);
            Add(value.Y);
            Add(value.Z);
        }

        /// <summary> Raw bytes, no length in front (callers write the length themselves). </summary>
        public void AddBytes(byte[] bytes) => bytes.CopyTo(Reserve(bytes.Length));

        /// <summary> A string in the given encoding behind its byte count, read back by ReadingStream.ReadString(Decoder). </summary>
        public void WriteString(string value, Encoder encoder)
        {
            char[] chars = value.ToCharArray();
            // The byte count must be known before encoding so it can precede the bytes. Both calls
            // pass flush true, so the encoder emits any pending state in each.
            int length = encoder.GetByteCount(chars, 0, chars.Length, true);
            Add(length);
            encoder.GetBytes(chars, Reserve(length), true);
        }

        public void operator +=(bool value) => Add(value);
        public void operator +=(byte value) => Add(value);
        public void operator +=(short value) => Add(value);
        public void operator +=(int value) => Add(value);
        public void operator +=(uint value) => Add(value);
        public void operator +=(long value) => Add(value);
        public void operator +=(ulong value) => Add(value);
        public void operator +=(float value) => Add(value);
        public void operator +=(string value) => Add(value);
        public void operator +=(Color value) => Add(value);
        public void operator +=(Point value) => Add(value);
        public void operator +=(Vector3 value) => Add(value);
        public void operator +=(Utility.Version value) => Add(value);

        /// <summary> Moves the write position; writing then overwrites from there (e.g. a table filled in afterwards). </summary>
        public void ForceSetCount(int value)
        {
            // Grows the array to exactly value, with zero bytes in the new part. Moving below the
            // current count keeps the old bytes, but GetBytes leaves them out until they are
            // written over or the count moves past them again.
            if (value > data.Length)
                Array.Resize(ref data, value);
            count = value;
        }

        /// <summary>
        /// Returns a copy of the used part only; spare capacity is never included.
        /// </summary>
        public byte[] GetBytes() => data.AsSpan(0, count).ToArray();

        /// <summary>
        /// Copies count bytes, so target needs that much room after offset.
        /// </summary>
        public void CopyTo(byte[] target, int offset) => Array.Copy(data, 0, target, offset, count);

        public void Write(FileStream file) => file.Write(data, 0, count);

        /// <summary> The strings the stream holds, joined (the stream used as a text builder). </summary>
        public string GetText()
        {
            StringBuilder text = new StringBuilder();
            // Reads the bytes back as consecutive strings, so this only works on a stream filled
            // with Add(string). A null string adds nothing to the text.
            ReadingStream reader = new ReadingStream(GetBytes());
            while (!reader.End)
                text.Append(reader.ReadString());
            return text.ToString();
        }

        public static byte[] GetBytes(int value)
        {
            SavingStream stream = new SavingStream(4);
            stream.Add(value);
            return stream.GetBytes();
        }

        public static byte[] GetBytes(string value)
        {
            // Exact capacity: a 4-byte count plus 2 bytes per char.
            SavingStream stream = new SavingStream(4 + value.Length * 2);
            stream.Add(value);
            return stream.GetBytes();
        }

        public static void WriteValue(byte[] target, int value, ref int pos)
        {
            // Writes an int into an array the caller already owns, at pos, and moves pos on by 4.
            BinaryPrimitives.WriteInt32LittleEndian(target.AsSpan(pos), value);
            pos += 4;
        }

        public static void WriteValue(byte[] target, long value, ref int pos)
        {
            BinaryPrimitives.WriteInt64LittleEndian(target.AsSpan(pos), value);
            pos += 8;
        }
    }
}
