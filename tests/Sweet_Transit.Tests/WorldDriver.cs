using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.UI.Control;
using KeyState = STMG.Utility.KeyState;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.Tests {
    // What the menu and the headless run do, in the game's own calls: a new world from settings
    // (NewGame.CreateNewGameBackground) and frames of the world's update (Program.RunConsole).
    public static class WorldDriver {
        public static NewWorldSettings Settings(uint seed, int size = 4) {
            var settings = new NewWorldSettings(Main.data.GameRules[0], Main.data.AdvancedTerrainGenerators[0], size, size, seed);
            settings.Generator.Reset();
            return settings;
        }

        public static GameWorld NewWorld(uint seed, int size = 4) {
            var settings = Settings(seed, size);
            if(settings.dirty)
                settings.Generator.Unload();
            // Headless there are no build-mode shaders to put back (BuildData.Disable), so a world left in
            // build mode is only marked out of it.
            if(Main.World != null)
                SetBuildMode(false);
            WorldMaker.NewWorld(settings);
            return Main.World;
        }

        public static void Advance(int frames) => Main.World.ForceUpdate(frames);

        // A build as the game replays one without the mouse (BuildByHistory, CuratedBuild): the
        // entity's build mode, made with the build HUD's hints blocked, validates the items and
        // applies them. Structures are not selected after building, as a blueprint paste builds.
        public static void Build(EntityWithCost entity, int direction, params Vector3[] positions) => Build(entity, null, direction, positions);

        // owner: the building the items belong to (a city's hall for its houses and roads); the
        // replayed items name it by its position, as the build tools store it.
        public static void Build(EntityWithCost entity, WorldUser owner, int direction, params Vector3[] positions) {
            var items = new BuildItemSettings[positions.Length];
            for(int i = 0; i < items.Length; i++) {
                TileUser tile = WorldChunkHandler.GetUser(positions[i]);
                // A signal's item holds the rail it goes on, as the signal preview sets it.
                WorldUser rail = entity is RailSignalEntity ? tile.GetRailsUser()?.User : null;
                // A structure of even width or length stands centred on the tile edge, as the structure
                // tool places it (BuildStructure.GetPosition).
                Vector3 position = entity is StructureEntity structure_entity ? BuildStructure.GetPosition(tile.Position, direction, structure_entity) : tile.Position;
                items[i] = new BuildItemSettings() { entity = entity, position = position, tile = tile, direction = direction, world_user = rail, buffer = owner?.position };
            }
            BuildData data = Main.World.build_data;
            data.build_cost_ui.block_tips = true;
            data.Invalidate(data.Build_id, false);
            IBuildMode mode = BuildByHistory.GetBuildByEntity(entity, items[0].tile);
            if(mode is BuildStructure structure)
                structure.dont_select = true;
            foreach(BuildItemSettings item in items)
                data.Items.Add(item);
            mode.ValidateItems();
            mode.Apply();
            data.build_cost_ui.block_tips = false;
            data.Invalidate(data.Build_id, false);
        }

        // Build mode as GameWorld.ToggleBuildMode sets it, less the build HUD (its hints blocked) and
        // shaders, which need a window.
        public static void BuildMode(BuildID build_id, int entity_id) {
            SetBuildMode(true);
            Main.World.build_data.build_cost_ui.block_tips = true;
            Main.World.build_data.SetBuildMode(build_id, entity_id);
        }

        public static void SetBuildMode(bool on) => typeof(GameWorld).GetProperty(nameof(GameWorld.Build_mode)).SetValue(Main.World, on);

        // One frame of the game with the left button in that state over a world position, as Main.Update
        // reads the mouse (InputMouse.Update: the press origin is kept on the frame the button goes down)
        // and then runs the world and its background work, or the given part of the world's frame.
        public static void Mouse(KeyState left, Vector3 at, Action frame = null) {
            Main.mouse.left = left;
            Main.mouse.mouse_world = Main.mouse.mouse_world_raw = at;
            Main.mouse.mouse_world_clamped = WorldChunkHandler.ClampToTile(at);
            if(left == KeyState.Pressed)
                Main.mouse.mouse_world_left = at;
            (frame ?? Frame)();
        }

        // The popups' layer (Main.ui_tooltip), made anew as Main.Initialize adds it over the other UI;
        // the one an earlier test made goes, with what it holds.
        public static void TooltipLayer() {
            Main.ui_tooltip?.Close();
            Main.ui_tooltip = new ControlCollection(ContentRectangle.Stretched);
            Main.ui.AddControl(Main.ui_tooltip);
        }

        // One frame with these keys down, then one with them let go, as the window's key events reach
        // MonoGame's keyboard (Keyboard.SetKeys) and Main.Update reads it.
        public static void Keys(params Keys[] keys) {
            foreach(var down in new[] { keys, new Keys[0] }) {
                typeof(Keyboard).GetMethod("SetKeys", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { down.ToList() });
                Main.keys.Update(true, 1);
                Frame();
            }
        }

        static void Frame() {
            // The rails tool's search fills the build HUD's cost list under the graphics device's lock
            // (BuildCostUI.AddItem); headless there is no device, so an empty one stands in for the lock.
            var graphics = StandInGraphics();
            // The world's update starts the search on a worker at once (BuildRails.Update), but the stand-in
            // is set only after it (with Main.graphics set, GameWorld.Update does its drawing and sound
            // work), so till then the workers take no background task: a search without the stand-in throws
            // on a worker, the workers stop, and the next update waits for ever on their train check.
            int background_workers = Threading.ThreadWorker.Workers.background_workers;
            Threading.ThreadWorker.Workers.background_workers = 0;
            try {
                Main.World.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromMilliseconds(17)), true);
                Main.graphics = graphics;
            } finally {
                Threading.ThreadWorker.Workers.background_workers = background_workers;
            }
            try {
                Threading.ThreadWorker.Background_tasks.Flush();
            } finally {
                Main.graphics = null;
            }
        }

        // A device manager holding an empty device, for code that only locks Main.graphics.GraphicsDevice.
        internal static GraphicsDeviceManager StandInGraphics() {
            var graphics = (GraphicsDeviceManager)RuntimeHelpers.GetUninitializedObject(typeof(GraphicsDeviceManager));
            typeof(GraphicsDeviceManager).GetField("_graphicsDevice", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(graphics, RuntimeHelpers.GetUninitializedObject(typeof(GraphicsDevice)));
            return graphics;
        }

        // Every control of a panel's tree, the panel first, in the order the tree holds them.
        public static IEnumerable<IControl> Controls(IControl control) {
            yield return control;
            for(int i = 0; i < control.Count; i++)
                if(control[i] != null)
                    foreach(IControl child in Controls(control[i]))
                        yield return child;
        }

        // The corner of a width x length piece of free land (no water, mountain or object), searched
        // from the map centre outwards.
        public static Vector3 FindLand(int width, int length) {
            GameWorld world = Main.World;
            int cx = world.World_size.X / 2, cz = world.World_size.Y / 2;
            for(int r = 0; r < cx; r++)
                for(int x = cx - r; x <= cx + r; x++)
                    for(int z = cz - r; z <= cz + r; z++)
                        if(IsFree(x, z, width, length))
                            return WorldChunkHandler.GetUser(new Vector3(x, 0, z)).Position;
            throw new InvalidOperationException("no free land");
        }

        static bool IsFree(int x, int z, int width, int length) {
            for(int i = 0; i < width; i++)
                for(int j = 0; j < length; j++) {
                    TileUser tile = WorldChunkHandler.GetUserOrNull(new Vector3(x + i, 0, z + j));
                    if(tile == null || tile.Is_water || tile.Is_mountain || tile.objects.Count > 0 || !tile.Can_build || tile.Is_at_the_edge)
                        return false;
                }
            return true;
        }
    }
}
