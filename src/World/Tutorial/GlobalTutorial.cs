/*
 * Holds the player's general tutorial progress as static flags and persists it in Tutorial.ini
 * under the application data path. Load reads the flags back only if the file exists; otherwise
 * the current values stay. Save creates the directory and then writes every flag under its own
 * key, with blank lines between groups. The key names in LoadIni and SaveIni must match for
 * progress to survive a restart.
 */
using STVisual.IO;
using Sweet_Transit.GameData;
using System.IO;

namespace Sweet_Transit.World.Tutorial
{
    public static class GlobalTutorial
    {
        /// <summary>
        /// Completion flags shared by the tutorials. For example, HudTutorial reads and sets the
        /// hud group.
        /// </summary>
        public static bool navigation, navigation_intro, navigation_move, navigation_zoom, navigation_rotate;
        public static bool hud, hud_intro, hud_time, hud_time_toggle, hud_info, hud_unlockables, hud_problems;

        public static bool build_menu;

        public static bool scenario;

        public static void Load()
        {
            // A missing file makes this a no-op, so the flags keep their current values.
            LoadIni(Data.GetAppDataPath() + "Tutorial.ini");
        }

        public static void Save()
        {
            // The directory is created first so that writing the file has a place to go on first
            // run.
            Directory.CreateDirectory(Data.GetAppDataPath());
            SaveIni(Data.GetAppDataPath() + "Tutorial.ini");
        }

        /// <summary>
        /// Public so that an already opened IniIO can be applied directly. Each key here must match
        /// the one written in SaveIni.
        /// </summary>
        public static void LoadIni(IniIO ini)
        {
            navigation = ini.ReadBool("Navigation");
            navigation_intro = ini.ReadBool("NavigationIntro");
            navigation_move = ini.ReadBool("NavigationMove");
            navigation_zoom = ini.ReadBool("NavigationZoom");
            navigation_rotate = ini.ReadBool("NavigationRotate");

            hud = ini.ReadBool("Hud");
            hud_intro = ini.ReadBool("HudIntro");
            hud_time = ini.ReadBool("HudTime");
            hud_time_toggle = ini.ReadBool("HudTimeToggle");
            hud_info = ini.ReadBool("HudInfo");
            hud_unlockables = ini.ReadBool("HudUnlockables");
            hud_problems = ini.ReadBool("HudProblems");

            build_menu = ini.ReadBool("BuildMenu");

            scenario = ini.ReadBool("Scenario");
        }

        private static void LoadIni(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            LoadIni(new IniIO(path));
        }

        private static void SaveIni(string path)
        {
            var ini = new IniIO();
            ini.WriteKey("Navigation", navigation);
            ini.WriteKey("NavigationIntro", navigation_intro);
            ini.WriteKey("NavigationMove", navigation_move);
            ini.WriteKey("NavigationZoom", navigation_zoom);
            ini.WriteKey("NavigationRotate", navigation_rotate);
            ini.WriteBlank();

            ini.WriteKey("Hud", hud);
            ini.WriteKey("HudIntro", hud_intro);
            ini.WriteKey("HudTime", hud_time);
            ini.WriteKey("HudTimeToggle", hud_time_toggle);
            ini.WriteKey("HudInfo", hud_info);
            ini.WriteKey("HudUnlockables", hud_unlockables);
            ini.WriteKey("HudProblems", hud_problems);
            ini.WriteBlank();

            ini.WriteKey("BuildMenu", build_menu);

            ini.WriteKey("Scenario", scenario);

            // Every key is written on each save, so the file always holds the complete set of
            // flags.
            ini.Save(path, false);
        }
    }
}
