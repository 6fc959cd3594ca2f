using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using KeyState = STMG.Utility.KeyState;
using Sweet_Transit.World.Build;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Xunit;

namespace Sweet_Transit.Tests {
    [Collection("Game")]
    public class BuildTests {
        static IRailsUser Rail(Vector3 at) => WorldChunkHandler.GetUser(at).GetRailsUser();

        static bool Joined(IRailsUser a, IRailsUser b) {
            foreach(RailsConnection end in new[] { a.Connection_start, a.Connection_end })
                foreach(RailsConnection other in end.Connections ?? new RailsConnection[0])
                    if(other?.Parent == b)
                        return true;
            return false;
        }

        static Vector3[] Line(Vector3 from, int length, Vector3 step) {
            var line = new Vector3[length];
            for(int i = 0; i < length; i++)
                line[i] = from + i * step;
            return line;
        }

        // What stands on the tiles around a spot, and the world's depot count.
        static string Snapshot(Vector3 at) {
            var text = new System.Text.StringBuilder(Main.World.depots.count + ";");
            for(int x = -3; x <= 3; x++)
                for(int z = -3; z <= 3; z++) {
                    TileUser tile = WorldChunkHandler.GetUserOrNull(at + new Vector3(x, 0, z));
                    for(int i = 0; i < (tile?.objects.Count ?? 0); i++)
                        text.Append(tile.objects[i].GetType().Name).Append(tile.objects[i].position).Append(' ');
                }
            return text.ToString();
        }

        static Vector3 Find(Func<TileUser, bool> match) {
            for(int x = 2; x < Main.World.World_size.X - 2; x++)
                for(int z = 2; z < Main.World.World_size.Y - 2; z++) {
                    TileUser tile = WorldChunkHandler.GetUser(new Vector3(x, 0, z));
                    if(match(tile))
                        return tile.Position;
                }
            throw new InvalidOperationException("no such tile");
        }

        [Fact]
        public void Rails_between_two_points_a_station_a_signal_and_a_depot_are_built() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(16, 6) + new Vector3(0, 0, 2);
            int depots = world.depots.count;

            // A depot of four tiles with its front at x + 3, facing the rails that run on to x + 15.
            WorldDriver.Build(Main.data.TrainDepots[0], 0, Line(at + new Vector3(3, 0, 0), 4, -Vector3.UnitX));
            Vector3[] rails = Line(at + new Vector3(4, 0, 0), 12, Vector3.UnitX);
            WorldDriver.Build(Main.data.Rails[0], 0, rails);
            WorldDriver.Build(Main.data.RailSignals[0], 0, rails[5]);
            WorldDriver.Build(Main.data.Stations[0], 0, at + new Vector3(10, 0, 2));

            for(int i = 1; i < rails.Length; i++)
                Assert.True(Joined(Rail(rails[i - 1]), Rail(rails[i])), $"rails {i - 1} and {i} joined");
            var depot = (TrainDepotUser)WorldChunkHandler.GetUser(at + new Vector3(3, 0, 0)).objects.Locked;
            Assert.Equal(depots + 1, world.depots.count);
            Assert.Equal(4, depot.Data.Items);
            Assert.True(Joined(depot, Rail(rails[0])), "depot joined to the rails");
            Assert.Equal(1, Rail(rails[5]).Signals);
            Assert.IsType<StationUser>(WorldChunkHandler.GetUser(at + new Vector3(10, 0, 2)).objects.Locked);
        }

        [Fact]
        public void A_build_on_water_mountain_or_an_occupied_tile_leaves_the_world_unchanged() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(8, 5) + new Vector3(0, 0, 2);
            Vector3[] rails = Line(at, 8, Vector3.UnitX);
            WorldDriver.Build(Main.data.Rails[0], 0, rails);
            Vector3 water = Find(tile => tile.Is_water);
            Vector3 mountain = Find(tile => tile.Is_mountain);

            var refused = new (Vector3 at, Action build)[] {
                (water, () => WorldDriver.Build(Main.data.Rails[0], 0, water)),
                (mountain, () => WorldDriver.Build(Main.data.Rails[0], 0, mountain)),
                (rails[2], () => WorldDriver.Build(Main.data.Stations[0], 0, rails[2])),
                (rails[4], () => WorldDriver.Build(Main.data.TrainDepots[0], 1, Line(rails[3], 4, Vector3.UnitX))),
                (rails[4], () => WorldDriver.Build(Main.data.Rails[0], 0, rails[4])),
            };
            for(int i = 0; i < refused.Length; i++) {
                string before = Snapshot(refused[i].at);
                refused[i].build();
                Assert.True(before == Snapshot(refused[i].at), $"build {i} refused:\n{before}\n{Snapshot(refused[i].at)}");
            }
        }

        // A press on one tile, the mouse moved along a row with the button held, and the release: the
        // rails tool (BuildRails) finds the path while the button is held and the release builds it.
        static Vector3[] DragRails(Vector3? from = null) {
            Vector3 at = StartRailsDrag(from);
            WorldDriver.Mouse(KeyState.Released, at + 8 * Vector3.UnitX);
            WorldDriver.Mouse(KeyState.Up, at + 8 * Vector3.UnitX);
            return Line(at, 9, Vector3.UnitX);
        }

        // The drag up to the release, along a row of free land unless given; gives the tile of the press.
        static Vector3 StartRailsDrag(Vector3? from = null) {
            Vector3 at = from ?? WorldDriver.FindLand(10, 3) + new Vector3(0, 0, 1);
            WorldDriver.BuildMode(BuildID.Rails, 0);
            // The mouse's update with the buttons up lets go of the click that picked the tool, which
            // SetBuildMode drops.
            Main.mouse.Update(new Rectangle(0, 0, 960, 540), true);
            WorldDriver.Mouse(KeyState.Up, at);
            WorldDriver.Mouse(KeyState.Pressed, at);
            for(int i = 1; i <= 8; i++)
                WorldDriver.Mouse(KeyState.Hold, at + i * Vector3.UnitX);
            return at;
        }

        [Fact]
        public void Rails_are_built_by_a_mouse_drag_through_the_rails_tool() {
            WorldDriver.NewWorld(1234, 4);
            Vector3[] rails = DragRails();
            for(int i = 1; i < rails.Length - 1; i++)
                Assert.True(Rail(rails[i]) != null && Joined(Rail(rails[i]), Rail(rails[i + 1])), $"rails {i} and {i + 1} built and joined");
        }

        // "Right click to cancel": a right press while the left drags rails clears the preview, drops the
        // left press and build mode stays; the left's release, read by the mouse's own update
        // (InputMouse.Update, the frame before with the left down), builds nothing.
        [Fact]
        public void A_right_press_during_a_rails_drag_cancels_it() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = StartRailsDrag(), end = at + 8 * Vector3.UnitX;
            Assert.NotEqual(0, Main.World.build_data.Items.Count);
            Main.mouse.right = KeyState.Pressed;
            WorldDriver.Mouse(KeyState.Hold, end);
            Main.mouse.right = KeyState.Up;
            Assert.Equal(0, Main.World.build_data.Items.Count);
            // The press is dropped: the left reads Up till it is let go.
            Assert.True(Main.mouse.left_cancel);

            typeof(STMG.Utility.InputMouse).GetField("current", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Main.mouse, new MouseState(0, 0, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            Main.mouse.Update(new Rectangle(0, 0, 960, 540), true);
            WorldDriver.Mouse(Main.mouse.left, end);

            foreach(Vector3 rail in Line(at, 9, Vector3.UnitX))
                Assert.Null(Rail(rail));
            Assert.True(Main.World.Build_mode);
        }

        [Fact]
        public void A_build_is_undone_with_ctrl_z_and_redone_with_ctrl_shift_z() {
            WorldDriver.NewWorld(1234, 4);
            Vector3[] rails = DragRails();
            Assert.NotNull(Rail(rails[4]));
            string built = Snapshot(rails[4]);

            WorldDriver.Keys(Keys.LeftControl, Keys.Z);
            Assert.Null(Rail(rails[4]));
            WorldDriver.Keys(Keys.LeftControl, Keys.LeftShift, Keys.Z);
            Assert.Equal(built, Snapshot(rails[4]));
        }

        // A new world has no warehouse yet; the rails tool still charges the rails' coins.
        [Fact]
        public void Rails_built_before_a_warehouse_are_charged_their_coins() {
            GameWorld world = WorldDriver.NewWorld(1234, 4);
            Assert.Null(world.warehouse);
            int coins = world.wealth.Coins;
            DragRails();
            Assert.True(world.wealth.Coins < coins, $"{coins} -> {world.wealth.Coins}");
        }

        static bool HasDeco(Vector3 at) {
            TileUser tile = WorldChunkHandler.GetUser(at);
            for(int i = 0; i < tile.objects.Count; i++)
                if(tile.objects[i] is DecoUser)
                    return true;
            return false;
        }

        // A bush on the edge between two tiles lies under two pieces of a rails drag, so the drag's
        // remove list holds it twice; ctrl+z plants it again.
        [Fact]
        public void A_bush_under_two_rail_pieces_comes_back_with_ctrl_z() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 from = WorldDriver.FindLand(10, 3) + new Vector3(0, 0, 1), at = from + new Vector3(4.5f, 0, 0);
            TileUser tile = WorldChunkHandler.GetUser(at);
            tile.AddUser(new DecoUser(tile, new BuildItemSettings() { entity = Main.data.Deco["bush"], position = at, tile = tile }));
            Vector3[] rails = DragRails(from);
            Assert.NotNull(Rail(rails[4]));
            Assert.False(HasDeco(at));

            WorldDriver.Keys(Keys.LeftControl, Keys.Z);
            Assert.Null(Rail(rails[4]));
            Assert.True(HasDeco(at));
        }

        // The depot tool lays a rail behind the depot's front where one fits. A drag that first runs
        // along X and then turns to start from existing rails lays none behind its first direction.
        [Fact]
        public void A_depot_drag_turned_to_existing_rails_lays_no_rails_behind_its_first_direction() {
            WorldDriver.NewWorld(1234, 4);
            Vector3 at = WorldDriver.FindLand(9, 9) + new Vector3(4, 0, 4);
            WorldDriver.Build(Main.data.Rails[0], 1, at - Vector3.UnitZ, at - 2 * Vector3.UnitZ);
            WorldDriver.BuildMode(BuildID.TrainDepot, Main.data.TrainDepots[0].Threshold_id);
            Main.mouse.Update(new Rectangle(0, 0, 960, 540), true);
            WorldDriver.Mouse(KeyState.Up, at, RemovalTests.BuildFrame);
            WorldDriver.Mouse(KeyState.Pressed, at, RemovalTests.BuildFrame);
            for(int i = 1; i <= 3; i++)
                WorldDriver.Mouse(KeyState.Hold, at + i * Vector3.UnitX, RemovalTests.BuildFrame);
            for(int i = 1; i <= 3; i++)
                WorldDriver.Mouse(KeyState.Hold, at + i * Vector3.UnitZ, RemovalTests.BuildFrame);
            WorldDriver.Mouse(KeyState.Released, at + 3 * Vector3.UnitZ, RemovalTests.BuildFrame);

            Assert.IsType<TrainDepotUser>(WorldChunkHandler.GetUser(at).objects.Locked);
            Assert.Null(Rail(at - Vector3.UnitX));
        }
    }
}
