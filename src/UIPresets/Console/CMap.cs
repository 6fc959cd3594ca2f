/*
 * Saves the world map texture as a PNG in the screenshot directory. It does this either once, or
 * repeatedly after a given number of built items. For the repeating mode the name needs a '#',
 * which GetFileName turns into a zero-padded sequence number. The world's build counter and its
 * on_build callback drive the repeated saves through TrySaveMap.
 */
using System;
using System.IO;
using Sweet_Transit.Threading;
using static Sweet_Transit.GameData.Localization;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Console
{
    internal class CMap : IConsoleCommand
    {
        public string Name => "sc_map";
        public bool Cheat => false;
        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if(arguments.Length < 1 || arguments.Length > 2)
            {
                GetFullInfo(console);
                return;
            }
            string _name = CScreenShot.GetScreenshotDirectory() + arguments[0];

            if (arguments.Length == 1)
            {
                SaveMap(_name);
                return;
            }

            int _count = EquationParser.GetInt(arguments[1]);
            // Repeating mode needs a positive count and a '#' in the path. Otherwise nothing is
            // saved and only an error is printed.
            if(_count > 0 && _name.Contains("#"))
            {
                // Auto screenshot
                if (!_name.EndsWith(".png"))
                {
                    _name += ".png";
                }
                int _id = 0;
                // Numbering starts at the first free id. Files already in the directory, such as
                // map_0000.png, are skipped rather than overwritten.
                while (File.Exists(GetFileName(_name, _id)))
                {
                    _id++;
                }

                // Setting the counter to the count makes the TrySaveMap call below save at once.
                // The callback handles later saves.
                Main.World.build_data.built = _count;
                TrySaveMap(_name, _count, ref _id);

                // The lambda captures _id, so the id advanced through ref inside each TrySaveMap
                // call carries over to the next callback.
                Main.World.build_data.on_build = () =>
                {
                    TrySaveMap(_name, _count, ref _id);
                };
            }
            else
            {
                console.WriteLine("Invalid arguments.");
            }
        }

        static void TrySaveMap(string name, int count, ref int id)
        {
            // A save happens only once at least count items have been built. The counter is then
            // reset to 0, so the next save needs another count items.
            if(Main.World.build_data.built < count)
            {
                return;
            }
            Main.World.build_data.built = 0;
            SaveMap(GetFileName(name, id));
            id++;
        }
        public static string GetFileName(string name, int id)
        {
            // Replaces every '#' with the id padded to four digits. For example "map_#" with id 7
            // becomes "map_0007". Ids of 10000 and above simply get more digits.
            return name.Replace("#", id.ToString().PadLeft(4, '0'));
        }
        static void SaveMap(string name)
        {
            Main.World.world_map.RerenderInvalid();
            if (!name.EndsWith(".png")) name += ".png";
            // Background work is flushed after invalid map regions are re-rendered, so the texture
            // is read in its finished state. A failed save is swallowed without a message.
            ThreadWorker.Background_tasks.Flush();
            try
            {
                Main.World.world_map.texture.Data.SavePng(name);
            }
            catch { }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Creates a raw map screenshot.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <name>");
            console.WriteLine("Auto screenshot: \"" + Name + "\" <name_#> <numb_of_build_items>");
        }
    }
}
