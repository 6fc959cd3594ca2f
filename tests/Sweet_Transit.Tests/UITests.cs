using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    // Panels the game builds for what the player selects or hovers, through the game's own calls.
    [Collection("Game")]
    public class UITests {
        static IEnumerable<string> Texts(IControl control) {
            if(control is Label label)
                yield return label.Text;
            for(int i = 0; i < control.Count; i++)
                foreach(string text in Texts(control[i]))
                    yield return text;
        }

        [Fact]
        public void A_placed_station_panel_shows_that_it_is_not_connected() {
            WorldDriver.NewWorld(1717, 2);
            Vector3 at = WorldDriver.FindLand(8, 4);
            WorldDriver.Build(Main.data.Stations[0], 0, at);
            var station = (StationUser)WorldChunkHandler.GetUser(at).objects.Locked;

            // The panel's constructor needs a window (its scroll bar's sprites), so its body and the
            // body's first frame are made as the constructor makes them (GetBody, whose Update finds
            // the body still empty), as ConsoleTests opens the console.
            var ui = (StationUI)RuntimeHelpers.GetUninitializedObject(typeof(StationUI));
            var body = new ControlCollection(ContentRectangle.Stretched);
            typeof(StationUI).GetField("user", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, station);
            typeof(StationUI).GetField("body", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ui, body);
            typeof(StationUI).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ui, null);

            Assert.Equal(Main.data.Localization.GetStationUI("not_connected"), Assert.IsType<Label>(body[0]).Text);
        }

        [Fact]
        public void A_wagon_tooltip_keeps_updating_its_stats_after_the_list_is_reused() {
            WorldDriver.NewWorld(1718, 2);
            WagonEntity wagon = Main.data.Wagons[0];
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(wagon.Translated_name);
            TrainStatsTooltip.FillTrainInfo(tooltip, wagon);

            // A frame of the tooltip: the mass rows read their stat again.
            tooltip.Main_control.Update(1 / 60f);

            Assert.Contains(wagon.Mass.GetMass(), Texts(tooltip.Main_control));
            Assert.Contains(wagon.Mass_cargo.GetMass(), Texts(tooltip.Main_control));
        }
    }
}
