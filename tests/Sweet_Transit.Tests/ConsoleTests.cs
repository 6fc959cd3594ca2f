using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.UIPresets.Console;
using Sweet_Transit.World;
using Xunit;

namespace Sweet_Transit.Tests {
    // Lines typed into the in-game console (ConsoleUI.Parse, as its input's Enter does) and what the
    // commands print and change.
    [Collection("Game")]
    public class ConsoleTests {
        // The console's constructor also loads its font on the graphics device and builds its input row,
        // which need a window; the window, the lines it prints to and its header are built by its own
        // GetMainGrid, GetBack, GetBody and GetHeader.
        static ConsoleUI Open() {
            var console = (ConsoleUI)RuntimeHelpers.GetUninitializedObject(typeof(ConsoleUI));
            console.max_lines = 200;
            foreach(string part in new[] { "GetMainGrid", "GetBack", "GetBody", "GetHeader" })
                typeof(ConsoleUI).GetMethod(part, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(console, null);
            return console;
        }

        static string[] Lines(ConsoleUI console) {
            var lines = (ControlCollection)typeof(ConsoleUI).GetField("lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console);
            return Enumerable.Range(0, lines.Count).Select(i => ((Label)((ControlContainer)lines[i]).Content).Text).ToArray();
        }

        [Fact]
        public void Commands_typed_in_the_console_run() {
            GameWorld world = WorldDriver.NewWorld(41, 2);
            // What confirming "cheat" sets.
            world.cheated = true;
            ConsoleUI console = Open();

            console.Parse("sum 2*(3+4)");
            console.Parse("mod upkeep 2");
            console.Parse("upkeep true");

            Assert.Equal(new[] { ">sum 2*(3+4)", "= 14", ">mod upkeep 2", "Changed upkeep modifier from 1 to 2.", ">upkeep true" }, Lines(console));
            Assert.Equal(2f, world.Limitations.M_upkeep);
            Assert.True(world.upkeep.enabled);
        }

        [Fact]
        public void Cheat_commands_are_unknown_until_cheats_are_on() {
            GameWorld world = WorldDriver.NewWorld(42, 2);
            ConsoleUI console = Open();

            console.Parse("upkeep true");
            console.Parse("mod upkeep");

            string[] lines = Lines(console);
            Assert.Equal(">upkeep true", lines[0]);
            Assert.Equal("\"upkeep\" is not recognized as a command.", lines[1]);
            Assert.Contains("\"mod\" is not recognized as a command.", lines);
            Assert.False(world.upkeep.enabled);
            Assert.Equal(1f, world.Limitations.M_upkeep);
        }

        // Text where a command reads a number is read as 0, which the commands pass over: the zoom
        // stays and no new world is made (the parser threw on it and the game closed).
        [Fact]
        public void A_command_given_text_that_is_not_a_number_leaves_the_world_as_it_was() {
            GameWorld world = WorldDriver.NewWorld(44, 2);
            float zoom = world.camera.Zoom;
            ConsoleUI console = Open();

            console.Parse("zoom abc");
            console.Parse("world big");

            Assert.Equal(new[] { ">zoom abc", ">world big" }, Lines(console));
            Assert.Same(world, Main.World);
            Assert.Equal(zoom, world.camera.Zoom);
        }

        // "window" takes a width and a height; given fewer, it says how it is used (it threw and the game
        // closed).
        [Fact]
        public void The_window_command_without_both_sizes_prints_its_usage() {
            ConsoleUI console = Open();

            console.Parse("window 800");

            Assert.Equal(new[] { ">window 800", "Usage: window <width> <height>" }, Lines(console));
        }

        // A line is a 0-wide row in the lines' Stack, itself 0-wide in the scroll Grid's cell: each
        // takes the width its cell gives, so the Stack (Optimized) keeps the line for drawing.
        [Fact]
        public void A_printed_line_takes_the_width_of_the_console_and_is_drawn() {
            WorldDriver.NewWorld(43, 2);
            ConsoleUI console = Open();
            console.Parse("help");
            var main_grid = (Grid)typeof(ConsoleUI).GetField("main_grid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console);
            var lines = (Stack)typeof(ConsoleUI).GetField("lines", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console);

            main_grid.Arrange(new ContentSize(0, 0, 1280, 720));

            float width = lines[0].GetRectangle().global.width;
            Assert.True(width > 800);
            Assert.Equal(lines.GetRectangle().global.width, width);
            Assert.True((bool)typeof(Stack).GetMethod("Shown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lines, new object[] { lines[0] }));
        }

        // The header (GetHeader: a ControlContainer with no content, taking the press and hold) is the
        // window's handle: dragged in the UI's frames, the window follows the mouse.
        [Fact]
        public void The_console_window_moves_with_its_header_when_dragged() {
            WorldDriver.NewWorld(45, 2);
            ConsoleUI console = Open();
            IControl window = console.Main_control;
            UIHandler ui = Main.ui;
            Main.ui = new UIHandler(null, Main.keys);
            Main.ui.SizeChange(new Point(1280, 720));
            Main.ui.AddControl(window);
            Vector2 start = window.Location_local, at = start + new Vector2(100, 16);

            try {
                foreach(var (left, move) in new[] { (KeyState.Up, 0), (KeyState.Pressed, 0), (KeyState.Hold, 40), (KeyState.Released, 40) }) {
                    Main.mouse.left = left;
                    Main.mouse.mouse_screen = at + new Vector2(move, move / 2);
                    Main.ui.Update(Main.mouse, new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), true);
                }
            } finally {
                Main.ui = ui;
            }

            Assert.Equal(start + new Vector2(40, 20), window.Location_local);
        }
    }
}
