using Xunit;

namespace Sweet_Transit.Tests {
    // Starts the game once for the whole assembly, headless, through its own test start
    // (Main.InitialiseForTests: no window, data from assets/ beside the build, no graphics device),
    // the way Program.Main starts its headless run.
    // Settings and saves go to a temporary folder (the game writes under ApplicationData, which
    // follows XDG_CONFIG_HOME), and telemetry goes to this machine.
    // Every test class that touches the game joins the "Game" collection, so they run one at a
    // time (the game keeps its world in statics such as Main.World).
    public class GameFixture : IDisposable {
        public static readonly string Temp_folder = Path.Combine(Path.GetTempPath(), "sweet-transit-tests-" + Environment.ProcessId);
        static readonly object locker = new object();
        static bool started = false;

        public GameFixture() {
            Start();
        }

        public static void Start() {
            lock(locker) {
                if(started)
                    return;
                Directory.CreateDirectory(Temp_folder);
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp_folder);
                // The platform stand-in keeps its files under XDG_DATA_HOME.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp_folder, "data"));
                Environment.SetEnvironmentVariable("SWEET_TRANSIT_TELEMETRY_IP", "127.0.0.1");
                Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
                // As Program.Main does before its headless run (-no_graphics).
                GameSettings.TryGetLanguage();
                Helper.ErrorHandler.mutex = new();
                Sweet_Transit.Main.InitialiseForTests();
                started = true;
            }
        }

        public void Dispose() {
            try {
                Directory.Delete(Temp_folder, true);
            } catch { }
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> {
    }
}
