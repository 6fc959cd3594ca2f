using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Xunit;

namespace Sweet_Transit.Tests {
    // Blueprints: what blueprint mode holds copied (Ctrl+C: BlueprintMode.Save puts its code on the clipboard)
    // and pasted (Ctrl+V: BlueprintMode.Load); blueprint folders of the blueprints panel shared as codes.
    [Collection("Game")]
    public class BlueprintTests {
        readonly string folder = "test " + Guid.NewGuid().ToString("N");

        // What a selection of track gives blueprint mode (positions relative to its centre): straight and
        // diagonal rails and a signal carrying its requirement bytes.
        static BuildItemSettings[] Track() => new[] {
            new BuildItemSettings() { entity = Main.data.Rails[0], position = new Vector3(-1, 0, 0), frame = 0, direction = 1 },
            new BuildItemSettings() { entity = Main.data.Rails[0], position = new Vector3(0, 0, 0), frame = 1, direction = 2 },
            new BuildItemSettings() { entity = Main.data.Rails[0], position = new Vector3(1, 0, 1), frame = 0, direction = 0 },
            new BuildItemSettings() { entity = Main.data.RailSignals[0], position = new Vector3(-1.25f, 0, 0), direction = 6, buffer = new byte[] { 7, 0, 9 } },
        };

        // Blueprint mode holding the track, as after a selection is let go.
        static BlueprintMode Holding(BuildItemSettings[] track) {
            var mode = new BlueprintMode(null);
            foreach(var item in track)
                mode.items.Add(item);
            mode.Load(Convert.ToBase64String(mode.GetBytes("Blueprint", "", "", DateTime.Now)));
            return mode;
        }

        // A station with a road bridge, turned half round and pasted with the mouse on the map's left
        // edge, the bridge running off the map (the half turn puts its piece on the edge column a
        // hair left of the map, so that piece has no tile): the preview marks the bridge unbuildable.
        [Fact]
        public void A_pasted_road_bridge_running_off_the_map_is_refused() {
            WorldDriver.NewWorld(1234, 4);
            int z = 5;
            while(!FreeNearTheLeftEdge(z))
                z++;
            BuildData data = Main.World.build_data;
            // The build HUD's hints and costs are added under the graphics device's lock, held by an
            // empty one headless.
            Main.graphics = WorldDriver.StandInGraphics();
            data.build_cost_ui.block_tips = true;
            try {
                var mode = new BlueprintMode(data);
                mode.items.Add(new BuildItemSettings() { entity = Main.data.Stations[0], position = new Vector3(-6.5f, 0, -0.5f) });
                for(int x = -3; x <= 1; x++)
                    mode.items.Add(new BuildItemSettings() { entity = Main.data.Bridges[0], position = new Vector3(x, 0, 3), buffer_bool = x == 1 });
                mode.Load(Convert.ToBase64String(mode.GetBytes("Blueprint", "", "", DateTime.Now)));

                data.Invalidate(data.Build_id, false);
                data.direction = 2;
                Main.mouse.left = KeyState.Up;
                Main.mouse.mouse_world_clamped = new Vector3(0, 0, z);
                mode.Update();
            } finally {
                Main.graphics = null;
                data.build_cost_ui.block_tips = false;
            }

            Assert.True(data.Items[0].Can_build, "station buildable");
            for(int i = 1; i < data.Items.Count; i++)
                Assert.True(data.Items[i].invalid, $"bridge item {i} refused");
        }

        // Free land, off the edge ring, for the station and the bridge of the test above.
        static bool FreeNearTheLeftEdge(int z) {
            for(int x = 1; x <= 8; x++)
                for(int dz = -4; dz <= 2; dz++) {
                    var tile = WorldChunkHandler.GetUser(new Vector3(x, 0, z + dz));
                    if(tile.Is_water || tile.Is_mountain || tile.objects.Count > 0 || !tile.Can_build || tile.Is_at_the_edge)
                        return false;
                }
            return true;
        }

        [Fact]
        public void A_copied_blueprint_pasted_gives_the_same_track() {
            BuildItemSettings[] track = Track();
            Holding(track).Save();

            // Ctrl+V in another blueprint mode.
            var paste = new BlueprintMode(null);
            paste.Load();

            Assert.Equal(track.Length, paste.items.Count);
            for(int i = 0; i < track.Length; i++) {
                Assert.Same(track[i].entity, paste.items[i].entity);
                Assert.Equal(track[i].position, paste.items[i].position);
                Assert.Equal((track[i].frame, track[i].direction), (paste.items[i].frame, paste.items[i].direction));
                Assert.Equal(track[i].buffer, paste.items[i].buffer);
            }
        }

        [Fact]
        public void A_shared_blueprint_folder_loads_back_and_names_that_leave_it_are_refused() {
            string code = Holding(Track()).GetCode("Station entry", "Three rails", "tester", new DateTime(2024, 5, 1));

            BlueprintFolder root = Main.data.Blueprint_folder;
            string name = folder;
            Directory.CreateDirectory(Path.Combine(root.Path, name, "Yards"));
            File.WriteAllText(Path.Combine(root.Path, name, "Yards", "entry.txt"), code);
            BlueprintFolder shared = root.AddFolder(name);
            BlueprintFolder received = root.AddFolder(name + " received");
            try {
                received.LoadFromCode(shared.GetCode());
                Assert.Equal(1, received.Folders);
                BlueprintItem item = received.GetFolder(0).GetItem(0);
                Assert.Equal("entry", item.File_name);
                Assert.Equal("Station entry", item.Name);
                Assert.Equal("Three rails", item.Description);
                Assert.True(File.Exists(Path.Combine(received.Path, "Yards", "entry.txt")));

                // A code with a folder named "..": nothing is written outside, and the folder keeps what it had.
                var evil = new SavingStream(16);
                evil += "x";
                evil += 0;
                evil += 1;
                evil += "..";
                evil += 1;
                evil += "escaped";
                evil += code;
                evil += 0;
                received.LoadFromCode(Convert.ToBase64String(evil.GetBytes()));
                Assert.False(File.Exists(Path.Combine(root.Path, "escaped.txt")));
                Assert.Equal(1, received.Folders);
                Assert.True(File.Exists(Path.Combine(received.Path, "Yards", "entry.txt")));
            } finally {
                root.RemoveFolder(shared);
                root.RemoveFolder(received);
            }
        }

        [Fact]
        public void Pasting_something_else_keeps_the_blueprint_and_a_broken_file_is_put_aside() {
            BlueprintMode mode = Holding(Track());
            string code = mode.GetCode("b", "", "", DateTime.UnixEpoch);

            System.Windows.Forms.Clipboard.SetText("not a blueprint at all");
            mode.Load();
            Assert.Equal(code, mode.GetCode("b", "", "", DateTime.UnixEpoch));

            BlueprintFolder root = Main.data.Blueprint_folder;
            string name = folder;
            string invalid = Data.GetAppDataPath() + "Invalid Blueprints" + Path.DirectorySeparatorChar + name + ".txt";
            Directory.CreateDirectory(Path.Combine(root.Path, name));
            File.WriteAllText(Path.Combine(root.Path, name, name + ".txt"), "AAAA");
            File.WriteAllText(Path.Combine(root.Path, name, "good.txt"), code);
            BlueprintFolder blueprints = root.AddFolder(name);
            try {
                blueprints.Validate();
                Assert.Equal(1, blueprints.Items);
                Assert.Equal("good", blueprints.GetItem(0).File_name);
                Assert.True(File.Exists(invalid));
            } finally {
                root.RemoveFolder(blueprints);
                File.Delete(invalid);
            }
        }
    }
}
