// A replacement of the LZ4Codec class of the lz4net package (namespace LZ4), handing on to K4os.Compression.LZ4.
// Blocks are plain LZ4 blocks and Wrap/Unwrap keep lz4net's 8-byte header, so data made by either reads in the other.
using K4 = K4os.Compression.LZ4.LZ4Codec;

namespace LZ4 {
    public static class LZ4Codec {
        const int WRAP_LENGTH = 8;

        public static int MaximumOutputLength(int inputLength) => K4.MaximumOutputSize(inputLength);

        // Returns the compressed length, or 0 when the output does not fit.
        public static int Encode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength) {
            int length = K4.Encode(input, inputOffset, inputLength, output, outputOffset, outputLength);
            return length < 0 ? 0 : length;
        }

        public static byte[] Encode(byte[] input, int inputOffset, int inputLength) {
            var buffer = new byte[MaximumOutputLength(inputLength)];
            int length = Encode(input, inputOffset, inputLength, buffer, 0, buffer.Length);
            Array.Resize(ref buffer, length);
            return buffer;
        }

        // Returns the decoded length. With knownOutputLength the block must decode to exactly outputLength bytes.
        public static int Decode(byte[] input, int inputOffset, int inputLength, byte[] output, int outputOffset, int outputLength, bool knownOutputLength = false) {
            int length = K4.Decode(input, inputOffset, inputLength, output, outputOffset, outputLength);
            if (length < 0 || (knownOutputLength && length != outputLength))
                throw new ArgumentException("LZ4 block is corrupted, or invalid length has been given.");
            return length;
        }

        public static byte[] Decode(byte[] input, int inputOffset, int inputLength, int outputLength) {
            var result = new byte[outputLength];
            Decode(input, inputOffset, inputLength, result, 0, outputLength, true);
            return result;
        }

        // Layout: original length (int32 LE), stored length (int32 LE), then the block; equal lengths mean the
        // bytes are stored uncompressed because compressing did not make them shorter.
        public static byte[] Wrap(byte[] inputBuffer, int inputOffset = 0, int inputLength = int.MaxValue) {
            inputLength = Math.Min(inputBuffer.Length - inputOffset, inputLength);
            var buffer = new byte[MaximumOutputLength(inputLength) + WRAP_LENGTH];
            int length = Encode(inputBuffer, inputOffset, inputLength, buffer, WRAP_LENGTH, buffer.Length - WRAP_LENGTH);
            byte[] result;
            if (length <= 0 || length >= inputLength) {
                length = inputLength;
                result = new byte[inputLength + WRAP_LENGTH];
                Buffer.BlockCopy(inputBuffer, inputOffset, result, WRAP_LENGTH, inputLength);
            } else {
                result = new byte[length + WRAP_LENGTH];
                Buffer.BlockCopy(buffer, WRAP_LENGTH, result, WRAP_LENGTH, length);
            }
            BitConverter.TryWriteBytes(result.AsSpan(0), inputLength);
            BitConverter.TryWriteBytes(result.AsSpan(4), length);
            return result;
        }

        public static byte[] Unwrap(byte[] inputBuffer, int inputOffset = 0) {
            if (inputBuffer.Length - inputOffset < WRAP_LENGTH)
                throw new ArgumentException("inputBuffer size is invalid");
            int outputLength = BitConverter.ToInt32(inputBuffer, inputOffset);
            int inputLength = BitConverter.ToInt32(inputBuffer, inputOffset + 4);
            if (outputLength < 0 || inputLength < 0 || inputLength > inputBuffer.Length - inputOffset - WRAP_LENGTH)
                throw new ArgumentException("inputBuffer size or header is invalid");
            if (inputLength >= outputLength) {
                var stored = new byte[inputLength];
                Buffer.BlockCopy(inputBuffer, inputOffset + WRAP_LENGTH, stored, 0, inputLength);
                return stored;
            }
            return Decode(inputBuffer, inputOffset + WRAP_LENGTH, inputLength, outputLength);
        }
    }
}
