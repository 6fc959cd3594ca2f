using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.World;
using Xunit;

namespace Sweet_Transit.Tests {
    // Grids laid out the way the game's panels build them.
    [Collection("Game")]
    public class GridLayoutTests {
        // The New game window without its preview map and camera (which need a window): its constructor's
        // settings, then its own GetMainControl and GetBody, laid out on a 1920x1080 screen.
        [Fact]
        public void New_game_world_panel_gives_the_seed_field_and_the_water_slider_room() {
            var new_game = (NewGame)RuntimeHelpers.GetUninitializedObject(typeof(NewGame));
            void Set(string name, object value) => typeof(NewGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(new_game, value);
            Set("settings", new NewWorldSettings(Main.data.GameRules[0], Main.data.AdvancedTerrainGenerators[0], 64, 64, 1234));
            Set("tabs", new ControlCollection[typeof(NewGame).GetNestedType("Tab", BindingFlags.NonPublic).GetEnumValues().Length]);
            foreach(string part in new[] { "GetMainControl", "GetBody" })
                typeof(NewGame).GetMethod(part, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new_game, null);
            // Its size handler sets the preview camera to the window's size; neither exists here.
            new_game.Main_control.OnSizeChange.Clear();
            try {
                new_game.Main_control.Layout(new ContentSize(0, 0, 1920, 1080, 1));
                IControl[] controls = WorldDriver.Controls(new_game.Main_control).ToArray();

                Grid Row(string name) => controls.OfType<Grid>().Single(g => g[0] is Label label && label.Text == Main.data.Localization.GetMainMenu(name));
                NumberBlock seed = Row("seed").Items.OfType<NumberBlock>().Single();
                // The slider's track, placed after its number field (SliderPresets.GetHorizontalWithText).
                IControl water = Row("water").Items.OfType<Grid>().Single()[1];

                Assert.True(seed.Size.X > 150, $"seed field {seed.Size.X} wide");
                Assert.True(water.Size.X > 150, $"water slider track {water.Size.X} wide");
            } finally {
                new_game.Main_control.Close();
            }
        }
    }
}
