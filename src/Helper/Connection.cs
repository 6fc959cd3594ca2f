/*
 * Keeps one TCP link to a fixed server, whose address an environment variable may override, and
 * sends small binary messages over it: crash text, a cheat marker and timed reports tagged by
 * code. Update must be called repeatedly to pump the underlying TcpUser. The cheat marker goes out
 * from the connect callback when dev tools are active. Dispose releases the TcpUser.
 */
using STVisual.IO;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using System;
using System.Net;

namespace Sweet_Transit.Helper
{
    public class Connection : IDisposable
    {
        private const string IP = "203.0.113.10";
        private const int Port = 5470;

        private TcpUser tcp;

        /// <summary>
        /// Each message starts with one of these values written as an int, and the rest of the
        /// payload depends on the code.
        /// </summary>
        public enum ClientDataCode : int
        {
            Crash = 0,
            Cheat = 100,
            TimeTutBasic = 1000,
            TimeTutVillage = 1001,
            TimeTutExpansion = 1002,
            TimeTutSignals = 1003,
            TimeTrain = 1004,
            TimeStone = 1005,
            TimeWheat = 1006,
            TimeTown = 1007,
            TimeMeat = 1008,
            TimeBooks = 1009,
            TimeDiesel = 1010
        }

        public bool Connected => tcp.Connected;
        public bool Complete => tcp.Complete;

        public Connection()
        {
            // IPAddress.Parse throws a FormatException if the variable holds text that is not an
            // IP address.
            tcp = new TcpUser(IPAddress.Parse(Environment.GetEnvironmentVariable("SWEET_TRANSIT_TELEMETRY_IP") ?? IP), Port);
            tcp.on_connected += Initialize;
            tcp.on_data_get += OnDataReceive;
        }

        public void Update()
        {
            tcp.Update();
            if (tcp.Connected)
            {
                UpdateInternal();
            }
        }

        public void SendData(params byte[] data)
        {
            tcp.Send(data);
        }

        private void Initialize()
        {
            // Runs once the connection is up, so the cheat marker precedes any later time report
            // on this link.
            if (Data.DevTools())
            {
                SetCheat();
            }
        }

        private void OnDataReceive(ReadingStream stream)
        {

        }

        private void UpdateInternal()
        {

        }

        public void Dispose()
        {
            tcp.Dispose();
        }

        public void SendCrash(string text)
        {
            SavingStream data = new SavingStream(16);
            // A crash message has no world check, so it can be sent from any game state.
            data += (int)ClientDataCode.Crash;
            data += text;
            SendData(data.GetBytes());
        }

        public void SendTime(ClientDataCode code)
        {
            // Reports are dropped, not queued, while no world is loaded or a save is running.
            if (Main.World == null || !Main.World.loaded || WorldMaker.Saving != WorldMaker.State.None)
                return;

            SavingStream data = new SavingStream(8);
            data += (int)code;
            data += Main.World.time.Seconds_passed;
            // True when dev tools are on or the world was marked cheated, so either one flags the
            // reported time.
            data += Data.DevTools() || Main.World.cheated;
            data += Defaults.version.Flags;
            SendData(data.GetBytes());
        }

        public void SetCheat()
        {
            SendData(SavingStream.GetBytes((int)ClientDataCode.Cheat));
        }
    }
}
