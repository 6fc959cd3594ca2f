// A stand-in for Steamworks.NET's SteamUserStats: the local user's achievements, kept in a file of this client
// (one "name<TAB>unlock time" line each). With no app schema here, every achievement name is known.
namespace Steamworks {
    public static class SteamUserStats {
        static readonly Dictionary<string, long> achieved = new();
        static bool loaded, changed;

        static string File_path => Path.Combine(SteamAPI.Folder, "achievements.txt");

        internal static void Load() {
            lock (achieved) {
                achieved.Clear();
                if (File.Exists(File_path))
                    foreach (var line in File.ReadAllLines(File_path)) {
                        var parts = line.Split('\t');
                        if (parts[0].Length > 0)
                            achieved[parts[0]] = parts.Length > 1 && long.TryParse(parts[1], out long time) ? time : 0;
                    }
                loaded = true;
                changed = false;
            }
        }

        // Changes not stored yet are kept, as the client holds them until StoreStats.
        public static bool RequestCurrentStats() {
            lock (achieved)
                if (!changed)
                    Load();
            return true;
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved) {
            lock (achieved) {
                pbAchieved = achieved.ContainsKey(pchName);
                return loaded;
            }
        }

        public static bool SetAchievement(string pchName) {
            lock (achieved) {
                if (!loaded)
                    return false;
                if (achieved.TryAdd(pchName, DateTimeOffset.UtcNow.ToUnixTimeSeconds()))
                    changed = true;
                return true;
            }
        }

        public static bool ClearAchievement(string pchName) {
            lock (achieved) {
                if (!loaded)
                    return false;
                if (achieved.Remove(pchName))
                    changed = true;
                return true;
            }
        }

        /// <summary>
        /// Writes only the local file and posts no UserStatsStored_t callback, which Steam sends
        /// after a store.
        /// </summary>
        public static bool StoreStats() {
            lock (achieved) {
                if (!loaded)
                    return false;
                Directory.CreateDirectory(SteamAPI.Folder);
                File.WriteAllLines(File_path, achieved.Select(pair => pair.Key + "\t" + pair.Value));
                changed = false;
                return true;
            }
        }
    }
}
