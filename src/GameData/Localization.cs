/*
 * Builds one merged translation tree for a language and answers lookups from its sections. Load
 * reads the default language and then the requested one from each mod's Localization folder in
 * Modding.Order. Later files override earlier keys, and any key missing in the chosen language
 * keeps its English text. FinishLoading then caches each top-level section. Every getter looks the
 * key up in its section and returns the key plus the not-translated suffix when absent, or
 * 'section:key' while show_key is set.
 */
using STVisual.DefReader;
using STVisual.Utility;
using System.IO;

namespace Sweet_Transit.GameData
{
    public class Localization
    {
        public const string default_language = "en";

        /// <summary>
        /// Filled by LoadLanguageList with the names of language files, which have no extension.
        /// </summary>
        public static string[] Language_list { get; private set; }
        public string Current { get; private set; }

        public bool show_key;

        private DefValueArray translations;

        private DefValueArray fonts;
        private DefValueArray languages;
        private DefValueArray mods;
        private DefValueArray entities;
        private DefValueArray descriptions;
        private DefValueArray achievements;
        private DefValueArray other;
        private DefValueArray unlocking;
        private DefValueArray general;
        private DefValueArray build_mode;
        private DefValueArray main_menu;
        private DefValueArray settings;
        private DefValueArray station_ui;
        private DefValueArray train_ui;
        private DefValueArray city_ui;
        private DefValueArray warehouse_ui;
        private DefValueArray depot_ui;
        private DefValueArray factory_ui;
        private DefValueArray info_panel;
        private DefValueArray hud;
        private DefValueArray tutorial;

        private string not_translated;

        public string Invalid_ending { get { return not_translated; } }

        /// <summary>
        /// Instances come only from Load, which runs FinishLoading before returning one.
        /// </summary>
        private Localization()
        {

        }
        public static Localization Load(string lang)
        {
            Localization ret = new Localization();
            ret.Current = lang;
            // Example: Load("de") appends every mod's en file, then every mod's de file, over the
            // same tree; Load("en") reads the en files once.
            Load(ret, default_language);
            if (default_language != lang)
            {
                Load(ret, lang);
            }
            ret.FinishLoading();
            return ret;
        }
        public static void LoadLanguageList()
        {
            GrowArray<string> list = new GrowArray<string>(8);

            // Only mods set to load contribute languages, and any file name containing a dot is
            // skipped.
            for (int i = 0; i < Modding.Order.Length; i++)
            {
                if (Modding.Order[i].load)
                {
                    string loc_path = Modding.Order[i].Path + $"{Data.Sp}Localization{Data.Sp}";
                    if (Directory.Exists(loc_path))
                    {
                        string[] files = Directory.GetFiles(loc_path);
                        for (int y = 0; y < files.Length; y++)
                        {
                            string name = Path.GetFileName(files[y]);
                            if (!name.Contains('.'))
                            {
                                list.AddSingle(name);
                            }
                        }
                    }
                }
            }
            Language_list = list.ToArray();
            Main.settings.ValidateLanguage();
        }
        public string GetName(string name, string path)
        {
            if (show_key)
            {
                return path + ":" + name;
            }
            // Looks up a key under any child of the tree, so GetName("x", "HUD") reads the same
            // entry as GetHUD("x"). In the key view it shows path:name instead.
            return translations.GetChild(path).GetString(name, name + not_translated);
        }

        public string GetFont(string name)
        {
            if (show_key)
            {
                return fonts.Name + ":" + name;
            }
            // Unlike the other getters, a missing font entry gives an empty string rather than the
            // key with the not-translated suffix.
            return fonts.GetString(name, "");
        }

        public string GetLanguage(string name)
        {
            // The key view uses the section node's Name as cached in FinishLoading.
            if (show_key)
            {
                return languages.Name + ":" + name;
            }
            return languages.GetString(name, name + not_translated);
        }

        public string GetMod(string name)
        {
            if (show_key)
            {
                return mods.Name + ":" + name;
            }
            // ModItem's Translated_name and Description read through here, using the mod name and
            // the mod name plus _description as keys.
            return mods.GetString(name, name + not_translated);
        }

        public string GetEntity(string name)
        {
            if (show_key)
            {
                return entities.Name + ":" + name;
            }
            // A missing key returns the key with the suffix appended; with the default suffix,
            // 'farm' becomes 'farm - not translated'.
            return entities.GetString(name, name + not_translated);
        }

        public string GetDescription(string name)
        {
            if (show_key)
            {
                return descriptions.Name + ":" + name;
            }
            return descriptions.GetString(name, name + not_translated);
        }

        public string GetAchievement(string name)
        {
            if (show_key)
            {
                return achievements.Name + ":" + name;
            }
            return achievements.GetString(name, name + not_translated);
        }

        public string GetOther(string name)
        {
            if (show_key)
            {
                return other.Name + ":" + name;
            }
            return other.GetString(name, name + not_translated);
        }

        public string GetUnlocking(string name)
        {
            if (show_key)
            {
                return unlocking.Name + ":" + name;
            }
            return unlocking.GetString(name, name + not_translated);
        }

        public string GetGeneral(string name)
        {
            if (show_key)
            {
                return general.Name + ":" + name;
            }
            return general.GetString(name, name + not_translated);
        }

        public string GetBuildMode(string name)
        {
            if (show_key)
            {
                return build_mode.Name + ":" + name;
            }
            return build_mode.GetString(name, name + not_translated);
        }

        public string GetMainMenu(string name)
        {
            if (show_key)
            {
                return main_menu.Name + ":" + name;
            }
            return main_menu.GetString(name, name + not_translated);
        }

        public string GetSettings(string name)
        {
            if (show_key)
            {
                return settings.Name + ":" + name;
            }
            return settings.GetString(name, name + not_translated);
        }
        /// <summary>
        /// Each UI section getter below follows the same lookup and fallback but reads only its own
        /// cached section, so equal keys in different sections do not clash.
        /// </summary>
        public string GetStationUI(string name)
        {
            if (show_key)
            {
                return station_ui.Name + ":" + name;
            }
            return station_ui.GetString(name, name + not_translated);
        }

        public string GetTrainUI(string name)
        {
            if (show_key)
            {
                return train_ui.Name + ":" + name;
            }
            return train_ui.GetString(name, name + not_translated);
        }

        public string GetCityUI(string name)
        {
            if (show_key)
            {
                return city_ui.Name + ":" + name;
            }
            return city_ui.GetString(name, name + not_translated);
        }

        public string GetWarehouseUI(string name)
        {
            if (show_key)
            {
                return warehouse_ui.Name + ":" + name;
            }
            return warehouse_ui.GetString(name, name + not_translated);
        }

        public string GetDepotUI(string name)
        {
            if (show_key)
            {
                return depot_ui.Name + ":" + name;
            }
            return depot_ui.GetString(name, name + not_translated);
        }
        public string GetFactoryUI(string name)
        {
            if (show_key)
            {
                return factory_ui.Name + ":" + name;
            }
            return factory_ui.GetString(name, name + not_translated);
        }

        public string GetInfoPanel(string name)
        {
            if (show_key)
            {
                return info_panel.Name + ":" + name;
            }
            return info_panel.GetString(name, name + not_translated);
        }

        public string GetHUD(string name)
        {
            if (show_key)
            {
                return hud.Name + ":" + name;
            }
            return hud.GetString(name, name + not_translated);
        }

        public string GetTutorial(string name)
        {
            if (show_key)
            {
                return tutorial.Name + ":" + name;
            }
            return tutorial.GetString(name, name + not_translated);
        }

        /// <summary>
        /// Every mod in Order is tried, including disabled ones, and the load flag is passed on so
        /// Append can limit what a disabled mod adds. The base mod comes first in Order, so its
        /// file becomes the root.
        /// </summary>
        private static void Load(Localization loc, string lang)
        {
            for (int i = 0; i < Modding.Order.Length; i++)
            {
                // The language file has no extension: the path is the mod folder, then
                // Localization, then the language code.
                string path = Modding.Order[i].Path + $"{Data.Sp}Localization{Data.Sp}" + lang;
                if(File.Exists(path))
                {
                    loc.Append(path, Modding.Order[i].load);
                }
            }
        }

        private void Append(string file, bool full)
        {
            // Constants from Main.data are passed to the parser, so the game data must exist
            // before localization loads.
            DefValueArray file_translations = DefValueParser.Get(file, false, null, Main.data.constants.ToArray());
            // A disabled mod only adds its Mods section, merged into the tree's existing Mods
            // section, where GetMod reads mod names and descriptions. If there is no tree or no
            // Mods section yet, the file is ignored.
            if (!full)
            {
                if (translations != null)
                {
                    DefValueArray mods = translations.GetChild("Mods");
                    if (mods == null)
                    {
                        return;
                    }
                    mods.AddOrReplaceInformation(file_translations.GetChild("Mods") ?? new DefValueArray(), true);
                }
                return;
            }
            // The first full file becomes the tree itself. Each later one is merged in with
            // replacement, so a key from a later mod wins.
            if (translations == null)
            {
                translations = file_translations;
            }
            else
            {
                translations.AddOrReplaceInformation(file_translations, true);
            }
        }

        private void FinishLoading()
        {
            // Missing sections become empty nodes so the getters never meet null. This step needs
            // at least one full file to have been read, since translations is null otherwise.
            fonts = translations.GetChild("Fonts") ?? new DefValueArray();
            languages = translations.GetChild("Languages") ?? new DefValueArray();
            mods = translations.GetChild("Mods") ?? new DefValueArray();
            entities = translations.GetChild("Entities") ?? new DefValueArray();
            descriptions = translations.GetChild("Descriptions") ?? new DefValueArray();
            achievements = translations.GetChild("Achievements") ?? new DefValueArray();
            other = translations.GetChild("Other") ?? new DefValueArray();
            unlocking = translations.GetChild("Unlocking") ?? new DefValueArray();
            general = translations.GetChild("General") ?? new DefValueArray();
            build_mode = translations.GetChild("BuildMode") ?? new DefValueArray();
            main_menu = translations.GetChild("MainMenu") ?? new DefValueArray();
            settings = translations.GetChild("Settings") ?? new DefValueArray();
            station_ui = translations.GetChild("StationUI") ?? new DefValueArray();
            train_ui = translations.GetChild("TrainUI") ?? new DefValueArray();
            city_ui = translations.GetChild("CityUI") ?? new DefValueArray();
            warehouse_ui = translations.GetChild("WarehouseUI") ?? new DefValueArray();
            depot_ui = translations.GetChild("DepotUI") ?? new DefValueArray();
            factory_ui = translations.GetChild("FactoryUI") ?? new DefValueArray();
            info_panel = translations.GetChild("InfoPanel") ?? new DefValueArray();
            hud = translations.GetChild("HUD") ?? new DefValueArray();
            tutorial = translations.GetChild("Tutorial") ?? new DefValueArray();

            // The suffix is read once here, from the merged Other section of the loaded language.
            not_translated = other.GetString("not_translated", " - not translated");
        }
    }
}
