using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace STVisual.IO
{
    /// <summary>
    /// TCP client. It connects in the background; each message is sent and received as an int
    /// (little-endian) byte count followed by the bytes. Update, called from the game loop,
    /// raises on_connected once and on_data_get for each message received, on the calling
    /// thread. Messages sent before the connection is up wait and go out once it is.
    /// </summary>
    public class TcpUser : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();
        private readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile bool connected;
        private volatile bool complete;
        private bool connected_raised;

        public event Action on_connected;
        public event Action<ReadingStream> on_data_get;

        /// <summary>True while the connection is up.</summary>
        public bool Connected => connected;
        /// <summary>True once the connection attempt has ended, whether it worked or not.</summary>
        public bool Complete => complete;

        public TcpUser(IPAddress address, int port)
        {
            Task.Run(() => Run(address, port));
        }

        private async Task Run(IPAddress address, int port)
        {
            try
            {
                await client.ConnectAsync(address, port, cancel.Token);
                connected = true;
            }
            catch (Exception)
            {
                complete = true;
                return;
            }
            complete = true;
            NetworkStream stream = client.GetStream();
            Task sending = Task.Run(() => Send(stream));
            try
            {
                byte[] head = new byte[4];
                while (await ReadAll(stream, head))
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(head);
                    if (length < 0) break;
                    byte[] message = new byte[length];
                    if (!await ReadAll(stream, message)) break;
                    received.Enqueue(message);
                }
            }
            catch (Exception)
            {
                // A broken or closed connection ends the reading.
            }
            connected = false;
            outgoing.CompleteAdding();
        }

        private async Task<bool> ReadAll(NetworkStream stream, byte[] buffer)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(done), cancel.Token);
                if (read == 0) return false;
                done += read;
            }
            return true;
        }

        private void Send(NetworkStream stream)
        {
            try
            {
                byte[] head = new byte[4];
                foreach (byte[] message in outgoing.GetConsumingEnumerable(cancel.Token))
                {
                    BinaryPrimitives.WriteInt32LittleEndian(head, message.Length);
                    stream.Write(head);
                    stream.Write(message);
                }
            }
            catch (Exception)
            {
                connected = false;
            }
        }

        public void Send(byte[] data)
        {
            if (complete && !connected) return;
            try
            {
                outgoing.Add(data);
            }
            catch (InvalidOperationException)
            {
                // The connection has closed meanwhile.
            }
        }

        public void Update()
        {
            if (connected && !connected_raised)
            {
                connected_raised = true;
                on_connected?.Invoke();
            }
            while (received.TryDequeue(out byte[] message))
                on_data_get?.Invoke(new ReadingStream(message));
        }

        public void Dispose()
        {
            connected = false;
            cancel.Cancel();
            outgoing.CompleteAdding();
            client.Dispose();
        }
    }
}
