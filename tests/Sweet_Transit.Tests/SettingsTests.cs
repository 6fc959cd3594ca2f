/*
 * Round-trips the game's settings and key bindings through Settings.ini and Keys.ini and checks
 * how hand-written or broken files are read. Each test replaces Main.settings and Main.keys, so
 * the fields capture the instances in place before. Dispose, which xUnit calls after every test,
 * deletes both files and puts those instances back, so later tests see the game's own state. One
 * test calls the settings screen's non-public KeyExists through reflection, and one points the
 * config folder at a new directory.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Input;
using STMG.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Input;
using Xunit;
using InputKey = Sweet_Transit.Input.InputKey;

namespace Sweet_Transit.Tests {
    // Settings.ini and Keys.ini as the settings screen writes them (GameSettings.Save, InputKey.Save) and
    // the next start reads them (GameSettings.Load, InputKey.Get).
    [Collection("Game")]
    public class SettingsTests : IDisposable {
        readonly GameSettings settings = Main.settings;
        readonly InputKey keys = Main.keys;

        /// <summary>
        /// GetAppDataPath ends with a directory separator, as the config-folder test asserts, so
        /// the file name is simply appended.
        /// </summary>
        static string Settings_path => Data.GetAppDataPath() + "Settings.ini";
        static string Keys_path => Data.GetAppDataPath() + "Keys.ini";

        public void Dispose() {
            File.Delete(Settings_path);
            File.Delete(Keys_path);
            Main.settings = settings;
            Main.keys = keys;
        }

        [Fact]
        public void Settings_and_key_bindings_are_there_at_the_next_start() {
            Main.settings = new GameSettings() {
                volume = 0.25f, music = 0.5f, shadows = ShadowsResolution.Off, mouse_pan = MousePan.SlideInverted,
                language = "de", ui_zoom_base = 0.9f, autosaves = 7, full_screen = false, resolution = "1280x800",
                filter = "None", advisor = true, mods_alternative_path = new[] { "/mods/one", "/mods/two" },
            };
            Main.keys = InputKey.Get();
            // Slot 0 is the main binding and slot 1 the one Keys.ini names with _alternative, as
            // the broken-file test shows; the changed Quick_Save binding is written back with
            // SetKeyData.
            var quick_save = Main.keys.GetKeyData((int)SpecificKeys.Quick_Save, 0);
            quick_save.key = Keys.K;
            quick_save.ctrl = quick_save.shift = true;
            Main.keys.SetKeyData(quick_save, 0);
            // Console gets Alt+F12 in slot 1 only, so slot 0 must keep its default.
            Main.keys.SetKeyData(new KeyData() { id = (int)SpecificKeys.Console, key = Keys.F12, alt = true }, 1);
            // The copy is taken before Load replaces Main.settings, so it is what the loaded
            // settings must equal.
            GameSettings expected = Main.settings.Copy();

            // What the settings screen's apply does.
            Main.settings.Save();
            Main.keys.Save();
            GameSettings.Load();
            InputKey loaded = InputKey.Get();

            Assert.True(expected == Main.settings);
            // The two mods paths must come back in order, checked as an array on their own.
            Assert.Equal(new[] { "/mods/one", "/mods/two" }, Main.settings.mods_alternative_path);
            KeyData key = loaded.GetKeyData((int)SpecificKeys.Quick_Save, 0);
            // Expected as key, Ctrl, Shift, Alt: K with Ctrl and Shift and no Alt.
            Assert.Equal((Keys.K, true, true, false), (key.key, key.ctrl, key.shift, key.alt));
            key = loaded.GetKeyData((int)SpecificKeys.Console, 1);
            Assert.Equal((Keys.F12, false, false, true), (key.key, key.ctrl, key.shift, key.alt));
            Assert.Equal(Keys.OemTilde, loaded.GetKeyData((int)SpecificKeys.Console, 0).key);
        }

        // A first start on a machine whose config folder does not exist yet still keeps its files there.
        [Fact]
        public void The_game_folder_is_made_under_a_config_folder_that_does_not_exist_yet() {
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            string fresh = Path.Combine(config, "fresh_" + Guid.NewGuid().ToString("N"));
            try {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fresh);
                // With XDG_CONFIG_HOME set, the path is that folder plus Sweet Transit and a
                // trailing separator, and asking for it creates the folder.
                Assert.Equal(Path.Combine(fresh, "Sweet Transit") + Path.DirectorySeparatorChar, Data.GetAppDataPath());
                Assert.True(Directory.Exists(Data.GetAppDataPath()));
            } finally {
                // Restored in finally so the other tests read and write in the original config
                // folder.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            }
        }

        [Fact]
        public void Settings_reverted_on_the_settings_screen_keep_the_mods_paths() {
            // Going back without applying saves a copy of the settings the screen opened with.
            Main.settings = new GameSettings() { mods_alternative_path = new[] { "/mods/one" } };
            // Reverting replaces the settings with a copy, so Copy must carry
            // mods_alternative_path for the saved file to keep it.
            Main.settings = Main.settings.Copy();
            Main.settings.Save();
            GameSettings.Load();

            Assert.Equal(new[] { "/mods/one" }, Main.settings.mods_alternative_path);
        }

        // The settings screen's hotkey row capturing a key for a binding (SettingsHotkeyItem.UpdateHotkeyChange)
        // looks for a clashing binding first (KeyExists): pressing the key the binding already has clashes with
        // no other, so no override dialog comes up whose confirmation would remove the binding.
        [Fact]
        public void A_binding_given_its_own_key_again_clashes_with_no_other_binding() {
            Main.keys = InputKey.Get();
            KeyData quick_save = Main.keys.GetKeyData((int)SpecificKeys.Quick_Save, 0);
            // The hotkey row is found by name and KeyExists is non-public, so both are reached
            // through reflection; GetUninitializedObject makes the row with no constructor run, so
            // none of the settings screen has to be built.
            Type row = typeof(Main).Assembly.GetType("Sweet_Transit.UIPresets.MainMenu.SettingsHotkeyItem");

            var clash = (KeyData)row.GetMethod("KeyExists", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(RuntimeHelpers.GetUninitializedObject(row), new object[] { quick_save });

            // Keys.None in the returned binding means no clash was found.
            Assert.Equal(Keys.None, clash.key);
        }

        [Fact]
        public void Broken_or_reserved_entries_leave_the_default_bindings() {
            // Quick_Save has a value that is no key, Console_alternative and Escape carry values
            // the reader refuses, and only the Toggle_Pause entry is read.
            File.WriteAllLines(Keys_path, new[] {
                "Quick_Save=not a key",
                "Console_alternative=65",
                "Escape=65",
                "Toggle_Pause=66:5",
            });
            // Shadows names no known level and there is no full-screen entry, so both must come
            // out as defaults while Volume is read.
            File.WriteAllLines(Settings_path, new[] { "[Graphics]", "Shadows=Ultra", "[Audio]", "Volume=0.5" });

            InputKey loaded = InputKey.Get();
            GameSettings.Load();

            // F5 is the Quick_Save default that the unreadable entry leaves in place.
            Assert.Equal(Keys.F5, loaded.GetKeyData((int)SpecificKeys.Quick_Save, 0).key);
            Assert.Equal(Keys.None, loaded.GetKeyData((int)SpecificKeys.Console, 1).key);
            Assert.Equal(Keys.Escape, loaded.GetKeyData((int)SpecificKeys.Escape, 0).key);
            KeyData pause = loaded.GetKeyData((int)SpecificKeys.Toggle_Pause, 0);
            Assert.Equal((Keys.B, true, false, true), (pause.key, pause.ctrl, pause.shift, pause.alt));
            Assert.Equal(ShadowsResolution.Low, Main.settings.shadows);
            Assert.Equal(0.5f, Main.settings.volume);
            Assert.True(Main.settings.full_screen);
        }
    }
}
