/*
 * Opens a TCP listener on the loopback address at the game's telemetry port, lets a Connection
 * connect to it, and reads what the game sends as length-prefixed messages. Every test that
 * listens constructs the Connection only after Listen, accepts the socket, then calls Update until
 * Connected before sending. Messages are read back with ReadingStream casts in the order their
 * fields were written. The listener is always stopped in finally, so the next test can bind the
 * port again.
 */
using System.Net;
using System.Net.Sockets;
using STVisual.IO;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Xunit;

namespace Sweet_Transit.Tests {
    // The game's telemetry (Helper/Connection.cs) sent to a listener in the test, on this machine at the
    // game's port (the fixture points SWEET_TRANSIT_TELEMETRY_IP at 127.0.0.1).
    [Collection("Game")]
    public class TelemetryTests {
        const int Port = 5470;

        // Another run may hold the port for a moment, so binding is retried.
        static TcpListener Listen() {
            // Up to 50 failed binds are retried 200 ms apart, about ten seconds; on the 51st
            // failure the filter is false and the SocketException reaches the test.
            for(int i = 0; ; i++) {
                var listener = new TcpListener(IPAddress.Loopback, Port);
                try {
                    listener.Start();
                    return listener;
                } catch(SocketException) when(i < 50) {
                    Thread.Sleep(200);
                }
            }
        }

        static TcpClient Accept(TcpListener listener) {
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(10000), "the game did not connect");
            // Reads time out after ten seconds, so a message the game never sends fails the test
            // instead of hanging it.
            accept.Result.GetStream().ReadTimeout = 10000;
            return accept.Result;
        }

        // One message in the framing of the game's TcpUser: an int32 byte count, then the bytes.
        static ReadingStream Receive(TcpClient client) {
            var stream = client.GetStream();
            byte[] head = new byte[4];
            stream.ReadExactly(head);
            // The four header bytes give the message length, which sizes the buffer for the second
            // exact read.
            byte[] message = new byte[BitConverter.ToInt32(head)];
            stream.ReadExactly(message);
            return new ReadingStream(message);
        }

        static void UpdateUntilConnected(Connection connection) {
            // Up to 1000 updates 10 ms apart, about ten seconds, before the assertion gives up.
            for(int i = 0; i < 1000 && !connection.Connected; i++) {
                Thread.Sleep(10);
                connection.Update();
            }
            Assert.True(connection.Connected);
            connection.Update();
        }

        [Fact]
        public void A_crash_report_reaches_the_listener() {
            var listener = Listen();
            try {
                using var connection = new Connection();
                using var client = Accept(listener);
                UpdateUntilConnected(connection);

                connection.SendCrash("Test crash\nat line 1");

                var message = Receive(client);
                // Each cast reads the next field: first the message code, then the report text;
                // End shows that nothing follows.
                Assert.Equal((int)Connection.ClientDataCode.Crash, (int)message);
                Assert.Equal("Test crash\nat line 1", (string)message);
                Assert.True(message.End);
            } finally {
                listener.Stop();
            }
        }

        [Fact]
        public void Dev_tools_mark_the_connection_cheated_and_times_carry_the_world_clock() {
            var listener = Listen();
            try {
                var world = WorldDriver.NewWorld(3, 2);
                WorldDriver.Advance(200);
                // dev_tools is on only while the connection is made, and the first message after
                // connecting must be Cheat; the finally turns it off again if an assertion fails
                // before that.
                Data.dev_tools = true;
                using var connection = new Connection();
                using var client = Accept(listener);
                UpdateUntilConnected(connection);
                Data.dev_tools = false;

                Assert.Equal((int)Connection.ClientDataCode.Cheat, (int)Receive(client));

                connection.SendTime(Connection.ClientDataCode.TimeTrain);
                var time = Receive(client);
                Assert.Equal((int)Connection.ClientDataCode.TimeTrain, (int)time);
                // After the code come the world's seconds passed, a bool that is false here, and
                // the version flags.
                Assert.Equal(world.time.Seconds_passed, (int)time);
                Assert.False((bool)time);
                Assert.Equal(Defaults.version.Flags, (uint)time);
                Assert.True(time.End);
            } finally {
                Data.dev_tools = false;
                listener.Stop();
            }
        }

        [Fact]
        public void Without_a_server_nothing_is_sent_and_nothing_fails() {
            // Nothing listens at the port, so the connection attempt ends unconnected.
            using var connection = new Connection();
            // No listener exists here, so Complete is awaited instead of Connected, for up to
            // about ten seconds.
            for(int i = 0; i < 1000 && !connection.Complete; i++)
                Thread.Sleep(10);
            Assert.True(connection.Complete);
            Assert.False(connection.Connected);

            // The test passes if these calls throw nothing while unconnected.
            connection.Update();
            connection.SendCrash("nobody listens");
            connection.SetCheat();
        }
    }
}
