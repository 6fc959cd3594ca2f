// A stand-in for Steamworks.NET's SteamAPI: a platform client that is running with one local user, delivering
// call results and callbacks from RunCallbacks. It makes no ownership or licence decision.
namespace Steamworks {
    public static class SteamAPI {
        internal interface ICallResult {
            void Deliver(object result, bool io_failure);
        }

        static bool initialised;
        static ulong last_call;
        // Finished calls wait here until a CallResult listens for them; callbacks are broadcast on the next RunCallbacks.
        static readonly Dictionary<ulong, object> finished = new();
        static readonly Dictionary<ulong, ICallResult> listeners = new();
        static readonly List<Action> posted = new();

        // Where this client keeps its user's stats and Workshop items (~/.local/share/SteamStandIn).
        internal static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "SteamStandIn");

        internal static string User_name => Environment.UserName;
        // An individual account id in the public universe, fixed by this machine's user name and host name.
        internal static ulong User_id {
            get {
                // FNV-1a, so the id stays the same from run to run.
                uint account = 2166136261;
                foreach (char c in User_name + "@" + Environment.MachineName)
                    account = (account ^ c) * 16777619;
                if (account == 0)
                    account = 1;
                return 76561197960265728UL + account;
            }
        }

        // The client answers that the game already runs under it, so nothing is relaunched.
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;

        public static bool IsSteamRunning() => true;

        public static bool Init() {
            if (initialised)
                return true;
            Directory.CreateDirectory(Folder);
            SteamUserStats.Load();
            initialised = true;
            return true;
        }

        public static void Shutdown() {
            if (!initialised)
                return;
            SteamUGC.WaitForUploads();
            initialised = false;
        }

        public static void RunCallbacks() {
            Action[] actions;
            lock (posted) {
                actions = posted.ToArray();
                posted.Clear();
            }
            foreach (var action in actions)
                action();

            var ready = new List<(ICallResult listener, object result)>();
            lock (finished) {
                foreach (var pair in finished.ToArray()) {
                    if (!listeners.TryGetValue(pair.Key, out var listener))
                        continue;
                    listeners.Remove(pair.Key);
                    finished.Remove(pair.Key);
                    ready.Add((listener, pair.Value));
                }
            }
            foreach (var (listener, result) in ready)
                listener.Deliver(result, false);
        }

        internal static SteamAPICall_t NewCall() => new SteamAPICall_t(Interlocked.Increment(ref last_call));

        internal static void Finish(SteamAPICall_t call, object result) {
            lock (finished)
                finished[call.m_SteamAPICall] = result;
        }

        internal static void Listen(ICallResult listener, ulong old_call, ulong call) {
            lock (finished) {
                if (old_call != 0 && listeners.TryGetValue(old_call, out var old) && old == listener)
                    listeners.Remove(old_call);
                if (call != 0)
                    listeners[call] = listener;
            }
        }

        internal static void Post<T>(T param) {
            lock (posted)
                posted.Add(() => Callback<T>.Dispatch(param));
        }
    }

    public static class SteamUser {
        public static CSteamID GetSteamID() => new CSteamID(SteamAPI.User_id);
    }

    public static class SteamFriends {
        public static string GetPersonaName() => SteamAPI.User_name;

        // There is no overlay browser here: the page is named on the console, and the overlay reports
        // that it opened and closed again.
        public static void ActivateGameOverlayToWebPage(string pchURL) {
            Console.WriteLine("[Steam stand-in] overlay page: " + pchURL);
            SteamAPI.Post(new GameOverlayActivated_t { m_bActive = 1 });
            SteamAPI.Post(new GameOverlayActivated_t { m_bActive = 0 });
        }
    }

    public static class SteamUtils {
        // Steam sets SteamDeck=1 in the environment of games it starts on a Steam Deck.
        public static bool IsSteamRunningOnSteamDeck() => Environment.GetEnvironmentVariable("SteamDeck") == "1";

        // This client has no on-screen keyboard, so none is shown and the game's own text input stays in use.
        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;
        public static bool DismissFloatingGamepadTextInput() => false;
    }
}
