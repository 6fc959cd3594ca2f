/*
 * Finds mods, keeps the disabled mod names in mods_to_disable.txt under the app data path, and
 * fixes the load order. Initialize reads that list and gathers mods from the data path, each
 * alternative mod path and subscribed Steam workshop items. It then sorts them and puts the base
 * mod at index 0 before storing Order, which Loading and Localization walk. Enable and Disable
 * change a mod's load flag and rewrite the file immediately.
 */
using Steamworks;
using STVisual.DefReader;
using Sweet_Transit.GameData.DefReader;
using STVisual.IO;
using STVisual.Utility;
using System;
using System.IO;

namespace Sweet_Transit.GameData
{
    public static class Modding
    {
        public static ModItem[] Order { get; private set; }
        public static GrowArrayRead<string> Ignore { get { return disable.GetReadOnly(); } }
        private static GrowArray<string> disable;

        public static void Initialize()
        {
            string path = Data.GetAppDataPath() + "mods_to_disable.txt";
            if (File.Exists(path))
            {
                disable = new GrowArray<string>(File.ReadAllLines(path));
            }
            else
            {
                disable = new GrowArray<string>(8);
            }
            GrowArray<ModItem> mods = GetAllMods();
            Sort(mods);
            // Base is inserted after sorting, so weights and before/after hints never move it from
            // the front.
            mods.Add(new ModItem(Data.data_path + Data.Sp + "Base", "base"), 0);
            Order = mods.ToArray();
        }
        public static void Disable(ModItem mod)
        {
            disable.AddSingle(mod.Name);
            mod.load = false;
            File.WriteAllLines(Data.GetAppDataPath() + "mods_to_disable.txt", disable.ToArray());
        }
        public static void Enable(ModItem mod)
        {
            disable.Remove(mod.Name);
            mod.load = true;
            File.WriteAllLines(Data.GetAppDataPath() + "mods_to_disable.txt", disable.ToArray());
        }
        public static bool Enabled(ModItem mod)
        {
            // Checks the saved name list, not the mod's load flag.
            return !disable.Contains(name => mod.Name == name);
        }
        /// <summary>
        /// Mods are first ordered by ascending weight. Each unsorted mod is then moved once, either
        /// after the furthest mod it must follow or to the earliest mod it must precede; Before
        /// wins when its target lies earlier.
        /// </summary>
        private static void Sort(GrowArray<ModItem> mods)
        {
            mods.Sort(ModItem.Smaller);
            int i = 0;
            while (i < mods.Count)
            {
                if (mods[i].sorted)
                {
                    i++;
                    continue;
                }
                mods[i].sorted = true;
                int smaller = i;
                for (int y = 0; y < mods[i].After.Length; y++)
                {
                    int found = mods.Find(mod => FindMod(mod, mods[i].After[y]));
                    if (found != -1 && smaller < found)
                    {
                        smaller = found;
                    }
                }
                for (int y = 0; y < mods[i].Before.Length; y++)
                {
                    int found = mods.Find(mod => FindMod(mod, mods[i].Before[y]));
                    if (found != -1 && smaller > found)
                    {
                        smaller = found;
                    }
                }
                // Example: in [A, B, C] with A after C, A is removed and put back at index 2,
                // giving [B, C, A]. i stays 0 so B, now at that index, is handled next, and A is
                // skipped later because it is marked sorted.
                if (smaller != i)
                {
                    ModItem mod = mods[i];
                    mods.RemoveAt(i);
                    mods.Add(mod, smaller);
                }
                // i stays put only when the mod moved forward, since another mod has then shifted
                // into index i.
                if (smaller == i || smaller < i)
                {
                    i++;
                }
            }
        }
        private static bool FindMod(ModItem mod, string name)
        {
            return mod.Name == name;
        }

        private static GrowArray<ModItem> GetAllMods()
        {
            GrowArray<ModItem> mods = new GrowArray<ModItem>(8);
            AddMods(mods, Data.data_path);
            for (int i = 0; i < Main.settings.mods_alternative_path.Length; i++)
            {
                AddMods(mods, Main.settings.mods_alternative_path[i]);
            }
            AddSteamMods(mods);
            return mods;
        }
        private static void AddMods(GrowArray<ModItem> mods, string path)
        {
            string[] paths = Directory.GetDirectories(path);
            for (int i = 0; i < paths.Length; i++)
            {
                TryAddMod(mods, paths[i], true);
            }
        }
        private static void TryAddMod(GrowArray<ModItem> mods, string path, bool local)
        {
            string header = path + Data.Sp + "Header.txt";
            // A folder counts as a mod only if it has a Header.txt. A folder named Base is left
            // out because Initialize adds it itself.
            if (!File.Exists(header) || Path.GetFileName(path) == "Base")
            {
                return;
            }
            ModItem mod = new ModItem(path, DefValueParser.Get(header, true, null, null), local);
            if (mod.Name == null)
            {
                return;
            }
            // A mod whose name is already listed is dropped, so the data path wins over
            // alternative paths and both win over workshop copies.
            if (!mods.AddSingle(mod, ModItem.Compare))
            {
                return;
            }
            // Mods named in the disabled list are kept but flagged not to load.
            for (int i = 0; i < Ignore.Count; i++)
            {
                if (Ignore[i] == mod.Name)
                {
                    mod.load = false;
                }
            }
        }
        private static void AddSteamMods(GrowArray<ModItem> mods)
        {
            PublishedFileId_t[] ids = new PublishedFileId_t[SteamUGC.GetNumSubscribedItems()];
            uint count = SteamUGC.GetSubscribedItems(ids, (uint)ids.Length);
            for (int i = 0; i < (long)(ulong)count; i++)
            {
                // Only items that are subscribed, installed, not downloading and not waiting for
                // an update are read, and only when their install folder can be obtained.
                uint state = SteamUGC.GetItemState(ids[i]);
                if ((state & (uint)EItemState.k_EItemStateNeedsUpdate) > 0)
                {
                    continue;
                }
                if ((state & (uint)EItemState.k_EItemStateInstalled) == 0)
                {
                    continue;
                }
                if ((state & (uint)EItemState.k_EItemStateDownloading) > 0)
                {
                    continue;
                }
                if ((state & (uint)EItemState.k_EItemStateSubscribed) == 0)
                {
                    continue;
                }
                if (!SteamUGC.GetItemInstallInfo(
                    ids[i],
                    out ulong disksize,
                    out string path,
                    1024 / 8,
                    out uint timestamp))
                {
                    continue;
                }
                TryAddMod(mods, path, false);
            }
        }
    }
}
