using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tooltips;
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

        // A village hall's Upgrade tooltip lists its requirements as CityHallContext gives them: each
        // line's name and value share the stats grid's one column (left and right aligned in it), which
        // spans the panel (GetStats sizes it to fit both), so each value ends at the grid's right edge,
        // and the lines stand one under the other.
        [Fact]
        public void Upgrade_tooltip_requirements_read_one_item_a_line() {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("upgrade_to"));
            tooltip.AddStats(Main.data.Localization.GetGeneral("requirements"), 2,
                new TooltipListItem(Main.data.Localization.GetCityUI("inhabitants"), () => "0/200"),
                new TooltipListItem(Main.data.Localization.GetCityUI("happiness"), () => "100%/100%"));
            tooltip.Main_control.Layout(new ContentSize(0, 0, 1920, 1080, 1));

            Label[] labels = WorldDriver.Controls(tooltip.Main_control).OfType<Label>().ToArray();
            Label Find(string text) => labels.Single(label => label.Text == text);
            Label inhabitants = Find(Main.data.Localization.GetCityUI("inhabitants")), happiness = Find(Main.data.Localization.GetCityUI("happiness"));
            Grid grid = (Grid)inhabitants.Parent;
            foreach(Label value in new[] { Find("0/200"), Find("100%/100%") })
                Assert.InRange(value.Location.X + value.Size.X, grid.Location.X + grid.Size.X - 1, grid.Location.X + grid.Size.X + 1);
            Assert.True(happiness.Location.Y >= inhabitants.Location.Y + inhabitants.Size.Y, $"'Happiness' at y {happiness.Location.Y}, 'Inhabitants' ends at {inhabitants.Location.Y + inhabitants.Size.Y}");
        }
    }
}
