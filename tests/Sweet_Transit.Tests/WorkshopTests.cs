using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Steamworks;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.MainMenu;
using Xunit;

namespace Sweet_Transit.Tests {
    // A local mod put on the Workshop from the Workshop buttons of its tooltip in the Mods panel
    // (FeaturesUI.GetModTooltip): the platform stand-in (stubs/Steamworks) creates the item and takes
    // the upload, and the mod's meta file keeps its id.
    [Collection("Game")]
    public class WorkshopTests : IDisposable {
        readonly string folder = Path.Combine(GameFixture.Temp_folder, "workshop-" + Guid.NewGuid().ToString("N"));

        public WorkshopTests() {
            SteamManager.Initialize();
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
        static Button Find(IControl control, string text) =>
            WorldDriver.Controls(control).OfType<Button>().FirstOrDefault(button => button.Content is Label label && label.Text == text);

        static void Press(IControl control, string text) {
            Button button = Find(control, text);
            Assert.NotNull(button);
            Assert.True(button.Enabled);
            button.OnButtonPress.Invoke();
        }

        // The details the Mods panel opens beside a mod's row (FeaturesUI.GetModTooltip), on a new popups'
        // layer (where the confirmation and the progress open too). They are kept within the screen, so an
        // empty Main.graphics stands in for the window.
        static IControl Tooltip(ModItem mod) {
            WorldDriver.TooltipLayer();
            var features = (FeaturesUI)RuntimeHelpers.GetUninitializedObject(typeof(FeaturesUI));
            Main.graphics = (GraphicsDeviceManager)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsDeviceManager));
            try {
                typeof(FeaturesUI).GetMethod("GetModTooltip", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(features, new object[] { new Panel(ContentRectangle.Zero), mod });
            } finally {
                Main.graphics = null;
            }
            return Main.ui_tooltip;
        }

        [Fact]
        public void A_local_mod_is_uploaded_from_its_tooltip() {
            Directory.CreateDirectory(Path.Combine(folder, "test_upload"));
            File.WriteAllText(Path.Combine(folder, "test_upload", "Header.txt"), "name = test_upload\nmod_version = 1, 2, 0\n");
            Main.settings.mods_alternative_path = new[] { folder };
            Modding.Initialize();
            ModItem mod = Modding.Order.First(item => item.Name == "test_upload");

            Press(Tooltip(mod), Main.data.Localization.GetMod("add_to_workshop"));
            Press(Main.ui_tooltip, Main.data.Localization.GetGeneral("accept"));
            // The item's creation and then its upload come back on callback runs; the progress dialog
            // closes on the frame after the upload's result.
            string uploading = Main.data.Localization.GetMod("uploading");
            for(int i = 0; i < 100 && (mod.workshop_id < 0 || WorldDriver.Controls(Main.ui_tooltip).OfType<Label>().Any(label => label.Text == uploading)); i++) {
                SteamAPI.RunCallbacks();
                Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(20)), false);
                Thread.Sleep(20);
            }
            Assert.DoesNotContain(WorldDriver.Controls(Main.ui_tooltip).OfType<Label>(), label => label.Text == uploading || label.Text == "Failed");

            // Found again as the game starts, the mod reads its id from the meta file the game wrote.
            Modding.Initialize();
            Assert.True(mod.workshop_id > 0);
            Assert.Equal(mod.workshop_id, Modding.Order.First(item => item.Name == "test_upload").workshop_id);
            // Uploaded, the tooltip offers the item's page and an update instead.
            IControl tooltip = Tooltip(mod);
            Assert.Null(Find(tooltip, Main.data.Localization.GetMod("add_to_workshop")));
            Assert.NotNull(Find(tooltip, Main.data.Localization.GetMod("open_workshop")));
            Assert.NotNull(Find(tooltip, Main.data.Localization.GetMod("update")));
        }
    }
}
