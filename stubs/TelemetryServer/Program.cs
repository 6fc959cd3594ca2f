// A stand-in for the game's telemetry server (src/Helper/Connection.cs): listens on 127.0.0.1, port 5470 unless
// given, and prints each message the game sends: its code and payload, read as the game's SavingStream wrote it
// (little-endian ints, strings as a char count and UTF-16LE chars, bools as one byte).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelemetryServer {
    static class Program {
        static void Main(string[] args) {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5470;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Telemetry stand-in listening on 127.0.0.1:{port}");
            while (true) {
                var client = listener.AcceptTcpClient();
                _ = Task.Run(() => Serve(client));
            }
        }

        static void Serve(TcpClient client) {
            string from = client.Client.RemoteEndPoint.ToString();
            Console.WriteLine($"{from} connected");
            try {
                using (client) {
                    var stream = client.GetStream();
                    byte[] head = new byte[4];
                    while (ReadAll(stream, head)) {
                        int length = BinaryPrimitives.ReadInt32LittleEndian(head);
                        if (length < 0 || length > 64 << 20)
                            throw new InvalidDataException($"bad message length {length}");
                        byte[] message = new byte[length];
                        if (!ReadAll(stream, message))
                            break;
                        lock (typeof(Program))
                            Console.WriteLine($"{from} {Describe(message)}");
                    }
                }
            } catch (Exception e) when (e is IOException || e is InvalidDataException || e is SocketException) {
                Console.WriteLine($"{from} error: {e.Message}");
            }
            Console.WriteLine($"{from} closed");
        }

        static bool ReadAll(NetworkStream stream, byte[] buffer) {
            int done = 0;
            while (done < buffer.Length) {
                int read = stream.Read(buffer, done, buffer.Length - done);
                if (read == 0)
                    return false;
                done += read;
            }
            return true;
        }

        // Codes and payloads as Connection.ClientDataCode and its Send* methods write them.
        static string Describe(byte[] message) {
            if (message.Length < 4)
                return $"short message: {Convert.ToHexString(message)}";
            int code = BinaryPrimitives.ReadInt32LittleEndian(message);
            int pos = 4;
            string text;
            try {
                text = code switch {
                    0 => $"code 0 Crash: {ReadString(message, ref pos)}",
                    100 => "code 100 Cheat",
                    >= 1000 and <= 1010 => $"code {code} {TimeNames[code - 1000]}: seconds_passed={ReadInt(message, ref pos)} cheated={message[pos++] != 0} version={Version(ReadUInt(message, ref pos))}",
                    _ => $"code {code}",
                };
            } catch (ArgumentOutOfRangeException) {
                return $"code {code}, payload shorter than its code needs: {Convert.ToHexString(message, 4, message.Length - 4)}";
            } catch (IndexOutOfRangeException) {
                return $"code {code}, payload shorter than its code needs: {Convert.ToHexString(message, 4, message.Length - 4)}";
            }
            if (pos < message.Length)
                text += $" (+{message.Length - pos} more bytes: {Convert.ToHexString(message, pos, message.Length - pos)})";
            return text;
        }

        static readonly string[] TimeNames = { "TimeTutBasic", "TimeTutVillage", "TimeTutExpansion", "TimeTutSignals", "TimeTrain", "TimeStone", "TimeWheat", "TimeTown", "TimeMeat", "TimeBooks", "TimeDiesel" };

        static int ReadInt(byte[] data, ref int pos) {
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos, 4));
            pos += 4;
            return value;
        }

        // STVisual.Utility.Version.Flags: major << 24 | minor << 16 | patch.
        static string Version(uint flags) => $"{flags >> 24}.{(flags >> 16) & 0xFF}.{flags & 0xFFFF} (flags 0x{flags:X8})";

        static uint ReadUInt(byte[] data, ref int pos) => (uint)ReadInt(data, ref pos);

        static string ReadString(byte[] data, ref int pos) {
            int length = ReadInt(data, ref pos);
            if (length < 0)
                return "(null)";
            string value = Encoding.Unicode.GetString(data.AsSpan(pos, length * 2));
            pos += length * 2;
            return value;
        }
    }
}
