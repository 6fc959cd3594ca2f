using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.UI;
using STMG.UI.Control;
using KeyState = STMG.Utility.KeyState;
using STMG.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class RemovalTests {
        static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17));

        // The UI's part of a frame, after the world's (Main.Update): the controls' updates, then the mouse.
        static void UIFrame(bool mouse_input) {
            Main.ui.Update(Main.mouse, frame, mouse_input);
        }

        // The world's part of a frame in build mode (GameWorld.Update: the build data's update). The
        // remove tool's hints go to the build HUD under the graphics device's lock (BuildCostUI.AddItem)
        // and the popup keeps to the back buffer, so an empty device stands in, as in WorldDriver.Frame
        // (the whole world update would play sounds).
        internal static void BuildFrame() {
            Main.graphics = WorldDriver.StandInGraphics();
            try {
                Main.World.build_data.Update();
            } finally {
                Main.graphics = null;
            }
        }

        // The remove tool (Delete key: build mode, remove, general), a click on a world position: the
        // release opens the popup on the popups' layer in the world's update, and the UI's update of
        // each frame follows. The building stands till a press on the popup's Destroy (the engraved
        // buttons act on the press) and the world's frame after it.
        static void RemoveThroughPopup(Vector3 at) {
            WorldUser user = WorldChunkHandler.GetUser(at).objects.Locked;
            WorldDriver.TooltipLayer();
            WorldDriver.BuildMode(BuildID.Rails, 0);
            Main.World.build_data.remove_general = true;
            Main.World.build_data.Remove_mode = true;
            foreach(KeyState left in new[] { KeyState.Up, KeyState.Pressed, KeyState.Released }) {
                WorldDriver.Mouse(left, at, BuildFrame);
                UIFrame(false);
            }
            Assert.Equal(1, Main.ui_tooltip.Count);
            // A second later the popup has slid to its place by the click (RemovealValidationUI.Update).
            Main.mouse.left = KeyState.Up;
            for(int i = 0; i < 60; i++)
                UIFrame(false);
            var destroy = (Button)WorldDriver.Controls(Main.ui_tooltip[0]).First(c => c is Button b && ((Label)b.Content).Text == Main.data.Localization.GetBuildMode("destroy"));
            Assert.False(user.destroyed);
            Main.mouse.mouse_screen = destroy.Location + destroy.Size / 2;
            Main.mouse.left = KeyState.Pressed;
            UIFrame(true);
            WorldDriver.Advance(1);
            Assert.True(user.destroyed);
        }

        [Fact]
        public void A_building_is_removed_through_the_confirmation_popup() {
            WorldDriver.NewWorld(1720, 2);
            Vector3 at = WorldDriver.FindLand(4, 4) + new Vector3(1, 0, 1);
            WorldDriver.Build(Main.data.Factories["sawmill"], 0, at);
            Assert.IsType<FactoryUser>(WorldChunkHandler.GetUser(at).objects.Locked);

            RemoveThroughPopup(at);
            Assert.Null(WorldChunkHandler.GetUser(at).objects.Locked);
        }

        // A depot (three parts at least, BuildTrainDepot) with no train in it asks first too
        // (RemoveRails.Needs_validation), and ctrl+z builds it again.
        [Fact]
        public void An_empty_depot_is_removed_through_the_confirmation_popup_and_ctrl_z_brings_it_back() {
            WorldDriver.NewWorld(1722, 2);
            Vector3 at = WorldDriver.FindLand(5, 5) + new Vector3(2, 0, 2);
            WorldDriver.Build(Main.data.TrainDepots[0], 0, at - Vector3.UnitX, at, at + Vector3.UnitX);
            Assert.IsType<TrainDepotUser>(WorldChunkHandler.GetUser(at).objects.Locked);

            RemoveThroughPopup(at);

            // Back to the rails tool (Delete again), its hints blocked as WorldDriver.BuildMode has them:
            // the remove tool makes its mode anew each frame, and its hints need the build HUD.
            Main.World.build_data.build_cost_ui.block_tips = true;
            Main.World.build_data.Remove_mode = false;
            WorldDriver.Keys(Keys.LeftControl, Keys.Z);
            Assert.IsType<TrainDepotUser>(WorldChunkHandler.GetUser(at).objects.Locked);
        }

        // A window's close button closes it on the press (ButtonPresets.EngravingIcon), here over the map
        // with the sawmill tool: the world reads whether the mouse is on the UI from the UI's last frame
        // (Main.Update), so the release that ends the press must find it there and build nothing. The UI
        // is a new one, as Main.InitialiseForTests makes it, so no other window lies under the mouse.
        [Fact]
        public void The_release_of_a_press_that_closed_a_window_builds_nothing_under_it() {
            WorldDriver.NewWorld(1721, 2);
            Vector3 at = WorldDriver.FindLand(4, 4) + new Vector3(1, 0, 1);
            var window = new Panel(new ContentRectangle(0, 0, 100, 100));
            var close = new Button(ContentRectangle.Stretched) { button_press_on_release = false };
            close.OnButtonPress += () => window.Close();
            window.TransferContent(close);
            UIHandler ui = Main.ui;
            Main.ui = new UIHandler(null, Main.keys);
            Main.ui.AddControl(window);
            Main.mouse.mouse_screen = new Vector2(50, 50);

            try {
                WorldDriver.BuildMode(BuildID.Factory, Main.data.Factories["sawmill"].Threshold_id);
                foreach(KeyState left in new[] { KeyState.Up, KeyState.Pressed, KeyState.Hold, KeyState.Released, KeyState.Up }) {
                    WorldDriver.Mouse(left, at, BuildFrame);
                    UIFrame(true);
                    Main.mouse.on_ui = Main.ui.Mouse_on;
                }
                Assert.Null(window.Ui);
                Assert.Null(WorldChunkHandler.GetUser(at).objects.Locked);
            } finally {
                Main.ui = ui;
                WorldDriver.SetBuildMode(false);
            }
        }

        // The scenario's connect step (ScenarioTutorial.GetConnectTask) asks the selected entrance for
        // a destination its arrows found a path to; an arrow looks again when drawn after the rails
        // changed (BuildRails.No_path_id). It looks before it draws; headless its sprites are missing,
        // so the drawing itself fails after the look.
        static bool Connected(TrainSpawnerUser entrance) {
            try {
                entrance.DrawDestinations(Main.World.camera, new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>());
            } catch(NullReferenceException) { }
            return entrance.Valid() > 0;
        }

        [Fact]
        public void Removing_the_rails_that_join_the_scenario_spawners_fails_its_connect_check_again() {
            WorldMaker.Load(Main.data.Scenarios[0].Path, true);
            TrainSpawnerUser entrance = Main.World.train_spawners.Items.First(spawner => spawner != null && spawner.Spawner);
            TrainSpawnerUser exit = (TrainSpawnerUser)entrance.items[0].route[0].Rails;
            Vector3[] rails = Enumerable.Range(1, (int)(exit.position.X - entrance.position.X) - 1).Select(x => entrance.position + new Vector3(x, 0, 0)).ToArray();
            WorldDriver.Build(Main.data.Rails[0], 0, rails);
            Main.World.selected.Select(entrance);
            Assert.True(Connected(entrance));

            // A click of the rails remove tool on one rail of the line.
            WorldDriver.BuildMode(BuildID.Rails, 0);
            Main.World.build_data.Remove_mode = true;
            Vector3 at = rails[rails.Length / 2];
            foreach(KeyState left in new[] { KeyState.Up, KeyState.Pressed, KeyState.Released })
                WorldDriver.Mouse(left, at, BuildFrame);
            WorldDriver.Advance(1);
            Assert.Null(WorldChunkHandler.GetUser(at).GetRailsUser());
            Assert.False(Connected(entrance));
        }
    }
}
