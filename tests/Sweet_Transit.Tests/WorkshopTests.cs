using System.Runtime.CompilerServices;
using Steamworks;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;
using Xunit;

namespace Sweet_Transit.Tests {
    // A local mod put on the Workshop from the Workshop buttons of its tooltip in the Mods panel
    // (SteamManager.AddWorkshopInfo, as FeaturesUI.GetModTooltip adds them): the platform stand-in
    // (stubs/Steamworks) creates the item and takes the upload, and the mod's meta file keeps its id.
    [Collection("Game")]
    public class WorkshopTests : IDisposable {
        readonly string folder = Path.Combine(GameFixture.Temp_folder, "workshop-" + Guid.NewGuid().ToString("N"));

        public WorkshopTests() {
            SteamManager.Initialize();
            // The window's tooltip layer, where the confirmation and the progress open.
            Main.ui_tooltip ??= new ControlCollection(ContentRectangle.Zero);
            // The headless start loads no sprites; the progress's loading ring gets blank ones.
            foreach(string name in new[] { "Loading_back", "Loading_front" })
                typeof(GraphicsCollection).GetProperty(name).SetValue(null, Blank());
        }

        static SpriteDirectional Blank() {
            var sprite = (SpriteDirectional)RuntimeHelpers.GetUninitializedObject(typeof(SpriteDirectional));
            typeof(SpriteDirectional).GetProperty("Rectangle").SetValue(sprite, new[] { new Microsoft.Xna.Framework.Rectangle(0, 0, 64, 64) });
            return sprite;
        }

        public void Dispose() {
            Main.settings.mods_alternative_path = new string[] { };
            Modding.Initialize();
            Directory.Delete(folder, true);
        }

        // The button of a tooltip or dialog that reads the given text.
        static Button Find(IControl control, string text) {
            if(control is Button button && button.Content is Label label && label.Text == text)
                return button;
            for(int i = 0; i < control.Count; i++) {
                Button found = control[i] == null ? null : Find(control[i], text);
                if(found != null)
                    return found;
            }
            return null;
        }

        static void Press(IControl control, string text) {
            Button button = Find(control, text);
            Assert.NotNull(button);
            Assert.True(button.Enabled);
            button.OnButtonPress.Invoke();
        }

        static TooltipPreset Tooltip(ModItem mod) {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(mod.Translated_name, 300);
            SteamManager.AddWorkshopInfo(tooltip, mod);
            return tooltip;
        }

        [Fact]
        public void A_local_mod_is_uploaded_from_its_tooltip() {
            Directory.CreateDirectory(Path.Combine(folder, "test_upload"));
            File.WriteAllText(Path.Combine(folder, "test_upload", "Header.txt"), "name = test_upload\nmod_version = 1, 2, 0\n");
            Main.settings.mods_alternative_path = new[] { folder };
            Modding.Initialize();
            ModItem mod = Modding.Order.First(item => item.Name == "test_upload");

            Press(Tooltip(mod).Main_control, Main.data.Localization.GetMod("add_to_workshop"));
            Press(Main.ui_tooltip, Main.data.Localization.GetGeneral("accept"));
            string meta = Path.Combine(folder, "test_upload", "meta");
            for(int i = 0; i < 100 && !File.Exists(meta); i++) {
                SteamAPI.RunCallbacks();
                Thread.Sleep(20);
            }

            // Found again as the game starts, the mod reads its id from the meta file.
            Modding.Initialize();
            long id = Modding.Order.First(item => item.Name == "test_upload").workshop_id;
            Assert.True(id > 0);
            Assert.Equal(id, mod.workshop_id);
            string item = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "SteamStandIn", "workshop", id.ToString());
            // The upload runs beside the game after the meta file is written; its result comes on a later callback run.
            for(int i = 0; i < 100 && !(File.Exists(Path.Combine(item, "item.txt")) && File.ReadAllText(Path.Combine(item, "item.txt")).Contains("update")); i++)
                Thread.Sleep(20);
            SteamAPI.RunCallbacks();
            Assert.True(File.Exists(Path.Combine(item, "content", "Header.txt")));
            Assert.Contains("update", File.ReadAllText(Path.Combine(item, "item.txt")));
            // Uploaded, the tooltip offers the item's page and an update instead.
            Assert.NotNull(Find(Tooltip(mod).Main_control, Main.data.Localization.GetMod("open_workshop")));
            Assert.NotNull(Find(Tooltip(mod).Main_control, Main.data.Localization.GetMod("update")));
        }
    }
}
