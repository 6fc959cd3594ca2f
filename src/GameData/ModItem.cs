/*
 * Describes one mod folder: its path, name, load-order hints, versions and whether it came from a
 * local folder. It also holds the flags Modding uses while sorting and enabling it. The
 * header-based constructor reads these values from a parsed definition, while Modding.Initialize
 * uses the two-argument one for the base mod.
 */
using Steamworks;
using STVisual.DefReader;
using Sweet_Transit.GameData.DefReader;
using STVisual.IO;
using STVisual.Utility;
using System.IO;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.GameData
{
    public class ModItem
    {
        public string Path { get; private set; }
        public string Name { get; private set; }
        public int Weight { get; private set; }
        public string[] Before { get; private set; }
        public string[] After { get; private set; }
        public Version Mod_version { get; private set; }
        public Version Game_version { get; private set; }
        public bool Local { get; private set; }

        public string Translated_name { get { return Main.data.Localization.GetMod(Name); } }
        public string Description { get { return Main.data.Localization.GetMod(Name + "_description"); } }

        public string Preview_jpg { get { return Path + Data.Sp + "preview.jpg"; } }
        public string Preview_png { get { return Path + Data.Sp + "preview.png"; } }
        public string Preview_gif { get { return Path + Data.Sp + "preview.gif"; } }

        public bool loaded, sorted;
        public bool load = true;

        public long workshop_id;

        public ModItem(string path, string name)
        {
            // Backslashes become Data.Sp. workshop_id is set to -2 here, while header-based mods
            // start at -1.
            Path = path.Replace('\\', Data.Sp);
            Name = name;
            Game_version = Mod_version = Defaults.version;
            workshop_id = -2;
        }
        public ModItem(string path, DefValueArray definition, bool local)
        {
            Path = path.Replace('\\', Data.Sp);
            Name = definition.GetString("name", null);
            // Missing entries default to weight 10000, no before or after names, mod version 1.0.0
            // and a default game version.
            Weight = definition.GetInt("weight", 10000);
            Before = definition.GetArray("before", new string[] { });
            After = definition.GetArray("after", new string[] { });
            Mod_version = definition.GetVersion("mod_version", new Version(1, 0, 0));
            Game_version = definition.GetVersion("game_version", default(Version));
            Local = local;
            // With dont_load_with_newer_version set, a mod built for an older game version gets a
            // null Name, which TryAddMod treats as a rejection.
            if (definition.GetBool("dont_load_with_newer_version", false))
            {
                if (Game_version < Defaults.version)
                {
                    Name = null;
                    return;
                }
            }
            workshop_id = -1;
            string meta = path + Data.Sp + "meta";
            // When a meta file sits in the mod folder, workshop_id is replaced by the value read
            // from it.
            if (File.Exists(meta))
            {
                ReadingStream reader = new ReadingStream(meta);
                workshop_id = (long)reader;
            }
        }

        public static bool Smaller(ModItem a, ModItem b)
        {
            return a.Weight < b.Weight;
        }
        public static bool Compare(ModItem a, ModItem b)
        {
            return a.Name == b.Name;
        }
        /// <summary>
        /// Checks jpg, then png, then gif, and the last existing one wins, so a gif beats a png and
        /// a png beats a jpg.
        /// </summary>
        public bool GetPreview(out string image)
        {
            image = null;
            if (File.Exists(Preview_jpg))
            {
                image = Preview_jpg;
            }
            if (File.Exists(Preview_png))
            {
                image = Preview_png;
            }
            if (File.Exists(Preview_gif))
            {
                image = Preview_gif;
            }
            return image != null;
        }
    }
}
