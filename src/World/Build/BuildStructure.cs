using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Build
{
    /// <summary>
    /// Base class for building structures.
    /// </summary>
    public abstract class BuildStructure : BuildMode
    {
        #region VARIABLES

        /// <summary>
        /// The structure being placed; its Width and Length are given for direction 0 and swap on
        /// odd directions.
        /// </summary>
        protected readonly StructureEntity entity;
        protected bool allow_drag;
        /// <summary>
        /// Maximum number of structures along the shorter drag axis; zero or less means no limit.
        /// </summary>
        protected int drag_size_limit;
        protected bool can_build_on_land;
        protected bool can_build_on_water;
        /// <summary>
        /// When set, Update snaps to the nearest shoreline spot around the mouse instead of using
        /// the mouse tile.
        /// </summary>
        protected bool starts_at_land;
        protected readonly WorldUser connection;
        protected BuildConnectionChecking connection_checking;

        /// <summary>
        /// Number of columns placed this update; Update divides the connection item count by it to
        /// get items per column.
        /// </summary>
        private int items_length;

        /// <summary>
        /// Set by TryToSelect; Apply selects the first built user and advances the streamline only
        /// when this is set.
        /// </summary>
        private EntityWithCost try_to_select;
        public bool dont_select;

        #endregion

        #region PROPERTIES

        /// <summary>
        /// Structure direction.
        /// </summary>
        protected int Direction
        {
            get
            {
                // A lock of -1 means the entity does not fix its rotation, so the player's chosen
                // direction is used.
                if (entity.Lock_rotation != -1) return entity.Lock_rotation;
                return build_data.direction;
            }
        }

        /// <summary>
        /// Mouse or selected position.
        /// </summary>
        protected Vector3 Mouse_position
        {
            // The direction offset is subtracted before clamping so that even-sized structures
            // snap to tile edges, not tile centres.
            get { return WorldChunkHandler.ClampToTile(Main.mouse.mouse_world - GetOffset(Direction, entity)); }
        }

        /// <summary>
        /// Mouse or selected position (only on start when pressing LMB).
        /// </summary>
        protected Vector3 Mouse_position_start
        {
            get { return WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left - GetOffset(Direction, entity)); }
        }

        /// <summary>
        /// Structure width.
        /// </summary>
        private int Width
        {
            get
            {
                // On odd directions the structure is turned a quarter, so its footprint width is
                // the entity's length.
                if (Direction % 2 != 0) return entity.Length;
                return entity.Width;
            }
        }

        /// <summary>
        /// Structure length.
        /// </summary>
        private int Length
        {
            get
            {
                if (Direction % 2 != 1) return entity.Length;
                return entity.Width;
            }
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Create build mode for structures.
        /// </summary>
        /// <param name="build_data">Build data.</param>
        /// <param name="entity">Entity.</param>
        /// <param name="allow_drag">Should allow the placing multiple continuously?</param>
        /// <param name="can_build_on_land">Can build on land?</param>
        /// <param name="can_build_on_water">Can build on water?</param>
        /// <param name="connection">Connection to place on (can be null).</param>
        public BuildStructure(BuildData build_data, StructureEntity entity, bool allow_drag, bool can_build_on_land = true, bool can_build_on_water = false, WorldUser connection = null) : base(build_data)
        {
            this.entity = entity;
            this.allow_drag = allow_drag;
            build_data.entity = entity;
            connection_checking = new BuildConnectionChecking();
            this.can_build_on_land = can_build_on_land;
            this.can_build_on_water = can_build_on_water;
            this.connection = connection;
        }

        /// <summary>
        /// Creates the world user for the build item.
        /// </summary>
        /// <param name="settings">Build item settings.</param>
        /// <returns>Created user or null.</returns>
        protected abstract WorldUser Get(BuildItemSettings settings);

        /// <summary>
        /// Checks if update is needed.
        /// </summary>
        /// <returns>True if update is needed.</returns>
        public override bool NeedsUpdate()
        {
            // Shore placement follows the raw mouse position, because the chosen spot can change
            // without the clamped tile changing.
            if (starts_at_land) return last_position != Main.mouse.mouse_world;
            return last_position != Mouse_position;
        }

        /// <summary>
        /// Updates the build data.
        /// </summary>
        public override void Update()
        {
            // Set before the branch so that drag and single placement both work from the clamped
            // tile; shore mode overwrites it with the raw mouse.
            last_position = Mouse_position;
            connection_checking.Clear();
            // Starting at zero lets UpdateDrag count its columns; the other branches set it to
            // one.
            items_length = 0;

            if (starts_at_land)
            {
                last_position = Main.mouse.mouse_world;
                AddOnShore();
            }
            else if (Main.mouse.left == KeyState.Hold && allow_drag)
            {
                UpdateDrag();
            }
            else
            {
                items_length = 1;
                AddStructure(last_position);
            }

            BeforeAddStructure();

            // Connection checking is skipped while the precise-build key is held, and is only run
            // when there is at least one item, which also keeps items_length above zero in the
            // division.
            if (connection != null && !Main.keys.BuildPrecise(KeyState.Hold) && connection_checking.Count > 0)
            {
                // Example: a drag of 3 columns by 4 rows gives 12 items, so each column holds 12 /
                // 3 = 4 items.
                connection_checking.ValidateConnections(connection, 1, connection_checking.Count / items_length);
            }

            AfterConnectionCheck();

            // Candidates are moved into build_data only after the connection check, so that
            // invalid flags set by the check are carried into the build.
            connection_checking.Transfer(build_data, AddDummies);

            AfterAddStructure();

            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }

        ///<inheritdoc/>
        public override void Apply()
        {
            base.Apply();

            DynamicArray<BuildItemSettings> items = build_data.Items;
            ISelectable before = null;

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Can_build)
                {
                    // Get is called even when it returns null, so the limitation entry is still
                    // consumed for that item.
                    WorldUser user = Get(items[i]);

                    if (build_data.limitation != null) RemoveLimitation(items[i]);

                    if (user != null)
                    {
                        items[i].tile.SetUser(user);
                        GenerateParticles(items[i]);
                        // Only the first built user is kept for selection after the loop.
                        if (before == null) before = user as ISelectable;
                    }
                }
            }

            // Holding Ctrl keeps the current selection, which lets several structures be placed
            // one after another.
            if (try_to_select != null && before != null && !Main.keys.Ctrl && !dont_select)
            {
                if (before.Get_user != Main.World.selected.User)
                {
                    Main.World.selected.Select(before);
                }
                BuildStreamline.GetNext(try_to_select);
            }
        }

        ///<inheritdoc/>
        public override void ValidateItems()
        {
            for (int i = 0; i < build_data.Items.Count; i++)
            {
                if (build_data.Items[i].entity is StructureEntity entity)
                {
                    // Invalid when the chunk rejects building or the structure test fails, as
                    // in the preview.
                    bool invalid = !build_data.Items.Items[i].tile.CanChunkBuild();
                    invalid |= !BuildTest.Structure(build_data.Items[i].tile, this.entity, build_data.Items[i].position, build_data.Items[i].direction, true, true);

                    build_data.Items.Items[i].invalid = invalid;
                    if (!invalid)
                    {
                        // The collision shape index wraps by the number of collision shapes, so
                        // entities with fewer than 4 shapes reuse them across rotations.
                        build_data.AddRemoveObjects(entity.Collision[build_data.Items[i].direction % this.entity.Collision.Length], build_data.Items[i].position);
                    }
                }
            }
        }

        protected void TryToSelect(EntityWithCost entity)
        {
            if (entity == null) return;
            try_to_select = entity;
            // Adds the hint that Ctrl places several structures without selecting.
            build_data.build_cost_ui.AddCtrlForMultiple();
        }

        /// <summary>
        /// Generates building particles.
        /// </summary>
        /// <param name="settings">Settings to use.</param>
        protected void GenerateParticles(BuildItemSettings settings)
        {
            GenerateParticles(entity, settings.tile, settings.direction, Defaults.particle_build);
        }

        /// <summary>
        /// Generates building particles.
        /// </summary>
        /// <param name="tile">Tile to generaete on.</param>
        /// <param name="entity">Particle entity to use.</param>
        public static void GenerateParticles(TileUser tile, ParticleEntity entity)
        {
            ParticleCollectionItem particle = new ParticleCollectionItem(entity);
            ParticleCollectionUser.Create(tile.Position, tile, particle, 0, 0);
        }

        /// <summary>
        /// Generates build particle
        /// </summary>
        /// <param name="tile">Tile to spawn in.</param>
        public static void GenerateBuildParticles(TileUser tile)
        {
            GenerateParticles(tile, Defaults.particle_build);
        }

        /// <summary>
        /// Generates remove particle
        /// </summary>
        /// <param name="tile">Tile to spawn in.</param>
        public static void GenerateRemoveParticles(TileUser tile)
        {
            GenerateParticles(tile, Defaults.particle_remove);
        }

        /// <summary>
        /// Generates building particles.
        /// </summary>
        /// <param name="entity">Entity collection to generate.</param>
        /// <param name="tile">Tile of the structure.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="particle_entity">Particle entity to use.</param>
        public static void GenerateParticles(StructureEntity entity, TileUser tile, int direction, ParticleEntity particle_entity)
        {
            //Get corner
            TileUser user = tile;

            int length = entity.Width;
            int width = entity.Length;

            // Swaps the footprint sides for odd directions so that the loops below cover the
            // rotated area.
            StructureUser.SwapByDirection(ref length, ref width, direction);

            // Moves from the anchor tile to the footprint's corner so that the loops can walk
            // right and down from it.
            user = StructureUser.GetOffsetTile(user, length, width, direction);

            ParticleCollectionItem particle;

            for (int x = 0; x < length; x++)
            {
                TileUser start = user;

                for (int y = 0; y < width; y++)
                {
                    particle = new ParticleCollectionItem(particle_entity);
                    ParticleCollectionUser.Create(start.Position, start, particle, 0, 0);

                    // Walks along one row through tile neighbours, so the footprint has to lie on
                    // connected tiles.
                    start = start.ConnectionRight;
                }

                user = user.ConnectionBottom;
            }
        }

        /// <summary>
        /// Updates the drag build.
        /// </summary>
        private void UpdateDrag()
        {
            build_data.draw_selection_rectangle = true;

            Vector3 start = Mouse_position_start;
            Vector3 end = last_position;

            // The comparers turn the loop bound into <= or >= depending on drag direction, so the
            // end tile is included either way.
            Func<int, float, bool> compare = compare_increasing;
            Func<int, float, bool> compare_z = compare_increasing;

            // The step is one footprint, so dragged structures are placed next to each other
            // without overlapping.
            int offset = Direction % 2 == 0 ? entity.Width : entity.Length;

            if (start.X > end.X)
            {
                offset = -offset;
                compare = compare_decreasing;
            }

            int offset_z = Direction % 2 == 0 ? entity.Length : entity.Width;
            if (start.Z > end.Z)
            {
                offset_z = -offset_z;
                compare_z = compare_decreasing;
            }

            // The limit applies only to the shorter drag axis; the longer axis stays unlimited.
            if (drag_size_limit > 0)
            {
                int wide = (int)Math.Abs(start.X - end.X);
                int height = (int)Math.Abs(start.Z - end.Z);

                if (wide > height)
                {
                    if (height / Length >= drag_size_limit)
                    {
                        // The 0.1 margin keeps the end just inside the last allowed footprint.
                        // Example: start Z 10, Length 2, limit 3 gives end Z 15.9, so rows at 10,
                        // 12 and 14.
                        if (start.Z > end.Z) end.Z = (int)start.Z - drag_size_limit * Length + 0.1f;
                        else end.Z = (int)start.Z + drag_size_limit * Length - 0.1f;
                    }
                }
                else
                {
                    if (wide / Width >= drag_size_limit)
                    {
                        if (start.X > end.X) end.X = (int)start.X - drag_size_limit * Width + 0.1f;
                        else end.X = (int)start.X + drag_size_limit * Width - 0.1f;
                    }
                }
            }

            // Adding 0.5 before the int cast rounds the snapped start to the nearest whole tile.
            for (int x = (int)(start.X + 0.5f); compare(x, end.X); x += offset)
            {
                for (int z = (int)(start.Z + 0.5f); compare_z(z, end.Z); z += offset_z)
                {
                    AddStructure(new Vector3(x, 0, z));
                }
                // Counted per outer column, whatever the number of rows.
                items_length += 1;
            }
        }

        /// <summary>
        /// Add item on shore.
        /// </summary>
        private void AddOnShore()
        {
            items_length = 1;

            TileUser tile = WorldChunkHandler.GetUser(last_position);

            BuildItemSettings setting = TryAddOnShore();
            // A null entity marks the empty settings returned when no shore spot fits; an invalid
            // placeholder at the mouse is then shown instead.
            if (setting.entity == null)
            {
                setting = StructureSettings(tile, entity, Direction, build_data.variation, can_build_on_land, can_build_on_water);
                setting.invalid = true;
            }

            OnAddStructure(ref setting);

            connection_checking.AddItem(new BuildConnectionItem(setting, GetWidth(setting), GetLength(setting)));
        }

        /// <summary>
        /// Try add to shore.
        /// </summary>
        /// <returns>Settings if successful, otherwise empty settings.</returns>
        private BuildItemSettings TryAddOnShore()
        {
            GrowArray<BuildItemSettings> settings = new GrowArray<BuildItemSettings>(4);

            // First the 4 directions at the mouse tile, then the 8 tiles around it, each with 4
            // directions.
            for (int i = 0; i < 4; i++)
            {
                TryAddOnShore(last_position, i, settings);
            }

            Vector3 start = last_position - new Vector3(1, 0, 1);
            for (int i = 0; i < 9; i++)
            {
                // Index 4 is the centre of the 3x3 grid, which the first loop has already tried.
                if (i == 4) continue;

                for (int j = 0; j < 4; j++)
                {
                    // i % 3 and i / 3 give the column and row in the 3x3 grid that starts one tile
                    // up and left.
                    TryAddOnShore(start + new Vector3(i % 3, 0, i / 3), j, settings);
                }
            }

            if (settings.Count == 0) return new BuildItemSettings();
            // Picks the candidate closest to the raw mouse position.
            settings.Sort(SmallerByDistance);
            return settings[0];
        }

        /// <summary>
        /// Checks if A is smaller than B.
        /// </summary>
        /// <param name="a">Structure A.</param>
        /// <param name="b">Structure B.</param>
        /// <returns>True if A is smaller than B.</returns>
        private bool SmallerByDistance(BuildItemSettings a, BuildItemSettings b)
        {
            return Vector3.Distance(a.position, Main.mouse.mouse_world) < Vector3.Distance(b.position, Main.mouse.mouse_world);
        }

        /// <summary>
        /// Try add on shore.
        /// </summary>
        /// <param name="position">Position in 4 directions.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="array">Add there.</param>
        private void TryAddOnShore(Vector3 position, int direction, GrowArray<BuildItemSettings> array)
        {
            // Brings direction into 0..3; the direction vectors also take values up to direction +
            // 2.
            direction %= 4;

            // Moves half the entity width towards the land side so that the first row is placed on
            // land.
            position += GetDirectionVector(direction) * (entity.Width / 2f) + GetOffset(direction, entity);
            position = WorldChunkHandler.ClampToTile(position);
            Vector3 position_start = position;
            int count = 0;

            //First line
            Vector3 move = GetDirectionVector(direction + 2);
            for (int x = 0; x < entity.Width; x++)
            {
                TileUser user = WorldChunkHandler.GetUserOrNull(position);

                // The first row must lie wholly on land inside the map, otherwise this direction
                // is rejected.
                if (user == null || user.Is_at_the_edge || user.Is_water) return;

                // The position stops on the last tile of the row, so the midpoint later is taken
                // from real tile positions.
                if (x < entity.Width - 1) position += move;

                count += 1;
            }

            //Next lines
            move = GetDirectionVector(direction);
            Vector3 move_back = GetDirectionVector(direction + 1);
            position += move_back;
            for (int y = 0; y < entity.Length - 1; y++)
            {
                Vector3 bcp = position;

                if (y < entity.Length - 2) position += move_back;

                for (int x = 0; x < entity.Width; x++)
                {
                    TileUser user = WorldChunkHandler.GetUserOrNull(bcp);

                    // For entities with 3 or more rows the second row may mix land and water; its
                    // land tiles are counted.
                    if (y == 0 && entity.Length >= 3)
                    {
                        if (user == null || user.Is_at_the_edge) return;
                        if (!user.Is_water) count += 1;
                    }
                    else if (user == null || user.Is_at_the_edge || !user.Is_water) return;

                    bcp += move;
                }
            }

            // If the second row is also all land there is no shoreline under the structure, so the
            // spot is rejected.
            if (count == entity.Width * 2) return;

            // The midpoint between the first and last tile walked becomes the structure centre.
            position = (position - position_start) / 2f + position_start;
            position = WorldChunkHandler.ClampToTile(position - GetOffset(direction, entity));

            array.Add(StructureSettings(WorldChunkHandler.GetUser(position), entity, direction, build_data.variation, can_build_on_land, can_build_on_water));
        }

        /// <summary>
        /// Gets vector in direction.
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <returns>Vector in direction.</returns>
        private Vector3 GetDirectionVector(int direction)
        {
            switch (direction % 4)
            {
                case 0:
                    return new Vector3(1, 0, 0);
                case 1:
                    return new Vector3(0, 0, -1);
                case 2:
                    return new Vector3(-1, 0, 0);
                case 3:
                    return new Vector3(0, 0, 1);
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Adds the structue.
        /// </summary>
        private void AddStructure(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            BuildItemSettings setting;

            if (entity is FactoryEntity factory)
            {
                if (entity.Random_rotation)
                {
                    setting = StructureSettingsRandomDirection(tile, factory, GetDirection(), build_data.variation, Direction);
                }
                else
                {
                    setting = StructureSettings(tile, factory, Direction, build_data.variation);
                }
            }
            else
            {
                if (entity.Random_rotation)
                {
                    setting = StructureSettingsRandomDirection(tile, entity, GetDirection(), build_data.variation, Direction, can_build_on_land, can_build_on_water);
                }
                else setting = StructureSettings(tile, entity, Direction, build_data.variation, can_build_on_land, can_build_on_water);
            }

            // A null tile means the mouse is off the map; nothing is added.
            if (setting.tile == null) return;

            OnAddStructure(ref setting);

            connection_checking.AddItem(new BuildConnectionItem(setting, GetWidth(setting), GetLength(setting)));

            // Hints are looked up only for single placement, not while dragging.
            if (setting.invalid && Main.mouse.left != KeyState.Hold)
            {
                TryFindTheErrorMessage(setting);
            }
        }

        /// <summary>
        /// Gets structure direction from hash.
        /// </summary>
        private int GetDirection()
        {
            TileUser tile = null;
            if (Main.mouse.left == KeyState.Hold)
            {
                tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left);
            }
            else
            {
                tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world);
            }

            // The seed mixes the item count and the mouse tile, so each dragged item and each tile
            // gets its own stable direction.
            int index = connection_checking.Count * 3;
            if (tile != null) index += Main.World.mouse_tile.X + Main.World.mouse_tile.Y;
            // Adds 0 to 23 to the base direction; StructureSettings later takes it modulo 4.
            return Direction + Hash16Bit.Hash[index % Hash16Bit.Hash.Length] % 24;
        }

        /// <summary>
        /// Tries to find the build mode hint for the invalid item.
        /// </summary>
        /// <param name="settings">Item that cannot be build.</param>
        private void TryFindTheErrorMessage(BuildItemSettings settings)
        {
            // The water hint is tried before the mountain hint, and only the first match is shown.
            if (BuildTest.LoopCanBuild(settings.tile, entity.Width, entity.Length, settings.direction, (TileUser tile) => { return tile != null && tile.Is_water; }))
            {
                build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_water"));
                return;
            }

            if (BuildTest.LoopCanBuild(settings.tile, entity.Width, entity.Length, settings.direction, (TileUser tile) => { return tile != null && tile.Is_mountain; }))
            {
                build_data.build_cost_ui.TrySetDescription(Main.data.Localization.GetBuildMode("tip_mountain"));
                return;
            }
        }

        private int GetWidth(BuildItemSettings settings)
        {
            if (settings.direction % 2 != 0) return entity.Length;
            return entity.Width;
        }

        private int GetLength(BuildItemSettings settings)
        {
            if (settings.direction % 2 != 1) return entity.Length;
            return entity.Width;
        }


        /// <summary>
        /// Calls before structure is added.
        /// </summary>
        protected virtual void OnAddStructure(ref BuildItemSettings settings) { }


        /// <summary>
        /// Adds the dummies to select from.
        /// </summary>
        protected virtual void AddDummies(BuildData data, BuildItemSettings settings) { }

        /// <summary>
        /// Calls before structure is added.
        /// </summary>
        protected virtual void BeforeAddStructure() { }

        /// <summary>
        /// Calls after connection check.
        /// </summary>
        protected virtual void AfterConnectionCheck() { }

        /// <summary>
        /// Calls after structure is added.
        /// </summary>
        protected virtual void AfterAddStructure() { }

        /// <summary>
        /// Generates structure settings.
        /// </summary>
        /// <param name="tile">Tile to build.</param>
        /// <param name="entity">Structue to build.</param>
        /// <param name="direction">Buildings direction.</param>
        /// <param name="frame">Structure frame.</param>
        /// <param name="land">Allow to build on land?</param>
        /// <param name="water">Allow to build on water?</param>
        /// <returns>Structure build.</returns>
        public static BuildItemSettings StructureSettings(TileUser tile, StructureEntity entity, int direction, int frame, bool land, bool water)
        {
            BuildItemSettings settings = new BuildItemSettings();

            settings.entity = entity;
            settings.sprite = entity.Sprite;

            settings.direction = direction % 4;
            if (tile == null)
            {
                settings.invalid = true;
            }
            else
            {
                // Wraps the frame to 0..254; random variation adds an offset that depends on
                // position and item count.
                settings.frame = entity.Random_variation ? (GetRandomFrame() + frame) % 255 : frame % 255;

                settings.tile = tile;
                settings.position = GetPosition(tile.Position, settings.direction, entity);
                // Invalid if the structure test fails or the chunk does not allow building.
                settings.invalid = !BuildTest.Structure(tile, entity, settings.position, settings.direction, land, water) || !tile.CanChunkBuild();
            }

            // With a limitation list only matching preset spots are allowed; ValidateLimitation
            // marks the rest invalid.
            if (Main.World.build_data.limitation != null && !settings.invalid) ValidateLimitation(ref settings);

            return settings;
        }

        /// <summary>
        /// Gets settings for factory structures.
        /// </summary>
        /// <param name="tile">Tile to start from.</param>
        /// <param name="entity">Entity to build.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="frame">Frame.</param>
        /// <returns>Build settings.</returns>
        public static BuildItemSettings StructureSettings(TileUser tile, FactoryEntity entity, int direction, int frame)
        {
            BuildItemSettings settings = new BuildItemSettings();

            settings.entity = entity;
            settings.sprite = entity.Sprite;

            settings.direction = direction % 4;

            if (tile == null)
            {
                settings.invalid = true;
            }
            else
            {
                settings.frame = (GetRandomFrame() + frame) % 255;

                settings.tile = tile;
                settings.position = GetPosition(tile.Position, settings.direction, entity);
                settings.invalid = !BuildTest.Structure(tile, entity, settings.position, settings.direction) || !tile.CanChunkBuild();
            }

            if (Main.World.build_data.limitation != null && !settings.invalid) ValidateLimitation(ref settings);

            return settings;
        }

        /// <summary>
        /// Gets random frame.
        /// </summary>
        /// <returns>Frame.</returns>
        private static int GetRandomFrame()
        {
            int count = Main.World.build_data.Items.Count;
            // Adding the connection count spreads variants across items placed in the same update.
            if (Main.World.build_data.Build_mode is BuildStructure structure) count += Hash16Bit.Hash[structure.connection_checking.Count % Hash16Bit.Hash.Length];

            if (Main.mouse.left == KeyState.Hold)
            {
                return count + (int)(Main.mouse.mouse_world_left.X) + (int)(Main.mouse.mouse_world_left.Z);
            }
            return count + (int)(Main.mouse.mouse_world.X) + (int)(Main.mouse.mouse_world.Z);
        }

        /// <summary>
        /// Validates the item limitations.
        /// </summary>
        /// <param name="settings">Setting to validate.</param>
        private static void ValidateLimitation(ref BuildItemSettings settings)
        {
            for (int i = 0; i < Main.World.build_data.limitation.Count; i++)
            {
                BuildItemSettings item = Main.World.build_data.limitation[i];

                if (item.entity != settings.entity) continue;
                // Matches within half a tile, which lets the snapped position hit the preset even
                // with the half-tile offsets.
                if (Vector3.Distance(item.position, settings.position) > 0.5) continue;

                // The preset's position, frame and direction replace the player's choices.
                settings.position = item.position;
                settings.frame = item.frame;
                settings.direction = item.direction;
                // The preset position includes the direction offset; it is subtracted back to get
                // the anchor tile.
                settings.tile = WorldChunkHandler.GetUser(item.position - GetOffset(item.direction, (StructureEntity)item.entity));

                return;
            }

            // Reached only when no preset matches, which makes the placement invalid.
            settings.invalid = true;
        }

        /// <summary>
        /// Removes the limitation item.
        /// </summary>
        /// <param name="settings">Built item whose limitation is removed.</param>
        private void RemoveLimitation(BuildItemSettings settings)
        {
            for (int i = 0; i < Main.World.build_data.limitation.Count; i++)
            {
                BuildItemSettings item = Main.World.build_data.limitation[i];

                if (item.entity != settings.entity) continue;
                if (Vector3.Distance(item.position, settings.position) > 0.5) continue;

                // Removes only the first match, so duplicate presets are used up one per build.
                build_data.limitation.RemoveAt(i);
                break;
            }
        }

        /// <summary>
        /// Generates structure settings for structures with random direction.
        /// </summary>
        /// <param name="tile">Tile to build.</param>
        /// <param name="entity">Structue to build.</param>
        /// <param name="direction">Buildings direction.</param>
        /// <param name="frame">Structure frame.</param>
        /// <param name="original_direction">Original direction from input.</param>
        /// <param name="land">Can build on land?</param>
        /// <param name="water">Can build on water?</param>
        /// <returns>Structure build.</returns>
        public static BuildItemSettings StructureSettingsRandomDirection(TileUser tile, StructureEntity entity, int direction, int frame, int original_direction, bool land, bool water)
        {
            direction %= 4;
            original_direction %= 4;

            //Offset to new position.
            if (entity.Width % 2 == 0)
            {
                tile = GetOffset(direction, original_direction, tile, entity);
            }

            return StructureSettings(tile, entity, direction, frame, land, water);
        }

        /// <summary>
        /// Generates structure settings for structures with random direction.
        /// </summary>
        /// <param name="tile">Tile to build.</param>
        /// <param name="entity">Structue to build.</param>
        /// <param name="direction">Buildings direction.</param>
        /// <param name="frame">Structure frame.</param>
        /// <param name="original_direction">Original direction from input.</param>
        /// <returns>Structure build.</returns>
        public static BuildItemSettings StructureSettingsRandomDirection(TileUser tile, FactoryEntity entity, int direction, int frame, int original_direction)
        {
            direction %= 4;
            original_direction %= 4;

            //Offset to new position.
            if (entity.Width % 2 == 0)
            {
                tile = GetOffset(direction, original_direction, tile, entity);
            }

            return StructureSettings(tile, entity, direction, frame);
        }

        /// <summary>
        /// Gets the structure position from select position and offsets by direction.
        /// </summary>
        /// <param name="position">Position to go from.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="entity">Entity.</param>
        /// <returns>New position.</returns>
        public static Vector3 GetPosition(Vector3 position, int direction, StructureEntity entity)
        {
            return position + GetOffset(direction, entity);
        }

        /// <summary>
        /// Gets the structure offset from position, direction and width/length.
        /// </summary>
        /// <param name="direction">Direction.</param>
        /// <param name="entity">Entity.</param>
        /// <returns>Offset.</returns>
        public static Vector3 GetOffset(int direction, StructureEntity entity)
        {
            Vector3 offset = Vector3.Zero;
            // Even sides sit on tile edges, so the centre moves half a tile; the sign flips with
            // direction. Example: a 2x3 entity in direction 0 gets (-0.5, 0, 0).
            switch (direction)
            {
                case 0:
                    if (entity.Width % 2 == 0) offset.X -= 0.5f;
                    if (entity.Length % 2 == 0) offset.Z -= 0.5f;
                    break;

                case 1:
                    if (entity.Width % 2 == 0) offset.Z -= 0.5f;
                    if (entity.Length % 2 == 0) offset.X -= 0.5f;
                    break;

                case 2:
                    if (entity.Width % 2 == 0) offset.X += 0.5f;
                    if (entity.Length % 2 == 0) offset.Z += 0.5f;
                    break;

                case 3:
                    if (entity.Width % 2 == 0) offset.Z += 0.5f;
                    if (entity.Length % 2 == 0) offset.X += 0.5f;
                    break;
            }
            return offset;
        }

        /// <summary>
        /// Gets the new position from original direction and direction.
        /// </summary>
        /// <param name="direction">New direction.</param>
        /// <param name="original_direction">Original directon.</param>
        /// <param name="tile">Original tile.</param>
        /// <param name="entity">Entity.</param>
        /// <returns>New tile.</returns>
        public static TileUser GetOffset(int direction, int original_direction, TileUser tile, StructureEntity entity)
        {
            // Keeps the visual centre fixed when the random direction differs from the input
            // direction; may return null off the map.
            if (direction == original_direction) return tile;

            Vector3 original_offset = GetOffset(original_direction, entity);
            Vector3 new_offset = GetOffset(direction, entity);

            return WorldChunkHandler.GetUserOrNull(tile.Position + original_offset - new_offset);
        }

        /// <summary>
        /// Checks if builded structure connects with another builded structure.
        /// <br>NOTE: A from build.</br>
        /// </summary>
        /// <param name="a">BiuldStructure A.</param>
        /// <param name="b">StructureUser B.</param>
        /// <returns>True if A and B intersect.</returns>
        public static bool CheckIfConnects(BuildItemSettings a, StructureUser b)
        {
            return CheckIfConnects(a.entity as StructureEntity, a.position, a.direction, b.entity, b.position, b.Direction);
        }

        /// <summary>
        /// Checks if two structures connect.
        /// </summary>
        /// <param name="entity_a">Entity a.</param>
        /// <param name="position_a">Position a.</param>
        /// <param name="direction_a">Direction a.</param>
        /// <param name="entity_b">Entity b.</param>
        /// <param name="position_b">Position b.</param>
        /// <param name="direction_b">Direction b.</param>
        /// <returns>True if entities connect.</returns>
        public static bool CheckIfConnects(StructureEntity entity_a, Vector3 position_a, int direction_a, StructureEntity entity_b, Vector3 position_b, int direction_b)
        {
            VectorRectangle a = GetRect(entity_a, position_a, direction_a);
            VectorRectangle b = GetRect(entity_b, position_b, direction_b);

            // Growing A by half a tile makes touching edges count as a connection.
            a.Expand(0.5f);

            return a.Intersects(b);
        }

        /// <summary>
        /// Checks if builded structure connects with another structure.
        /// <br>NOTE: A from build.</br>
        /// </summary>
        /// <param name="a">BiuldStructure A.</param>
        /// <param name="user">ISelectable that can connect to.</param>
        /// <returns>True if A and B intersect.</returns>
        public static bool CheckIfConnectsToSelectable(BuildItemSettings a, WorldUser user)
        {
            return CheckIfConnects(a.entity as StructureEntity, a.position, a.direction, user);
        }

        /// <summary>
        /// Checks if two structures connect.
        /// </summary>
        /// <param name="entity">Entity a.</param>
        /// <param name="position">Position a.</param>
        /// <param name="direction">Direction a.</param>
        /// <param name="user">ISelectable that can connect to.</param>
        /// <returns>True if entities connect.</returns>
        public static bool CheckIfConnects(StructureEntity entity, Vector3 position, int direction, WorldUser user)
        {
            // Built at the origin because GetCollisions applies the position itself.
            VectorRectangle a = GetRect(entity, Vector3.Zero, direction);
            a.Expand(0.5f);

            CollisionRectangle collision = new CollisionRectangle(a);
            DynamicArray<CollisionPosition> items = collision.GetCollisions(Main.World.collisions[(int)CollisionLayer.Entities], position);

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].user is ISelectable selectable && selectable.Get_select_user == user) return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the rectangle from entity.
        /// </summary>
        /// <param name="entity">Entity.</param>
        /// <param name="position">Position.</param>
        /// <param name="direction">Direction.</param>
        /// <returns>VectorRectangle.</returns>
        public static VectorRectangle GetRect(StructureEntity entity, Vector3 position, int direction)
        {
            VectorRectangle rectangle = direction % 2 == 0 ? new VectorRectangle(entity.Width, entity.Length) : new VectorRectangle(entity.Length, entity.Width);
            rectangle.Offset(position.X, position.Z);
            return rectangle;
        }

        /// <summary>
        /// Get the collisions for entity.
        /// </summary>
        /// <param name="entity">Entity.</param>
        /// <param name="position">Position.</param>
        /// <param name="direction">Direction.</param>
        /// <returns>Array of collisions.</returns>
        public static DynamicArray<CollisionPosition> GetCollisions(StructureEntity entity, Vector3 position, int direction)
        {
            return CollisionTest.GetCollisionsRect(entity.Collision[direction % entity.Collision.Length].GetExpanded(0.5f), Main.World.collisions[(int)CollisionLayer.Entities], position);
        }

        /// <summary>
        /// Check if the resource can be build.
        /// </summary>
        /// <param name="entity">Entity.</param>
        /// <param name="position">Position.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="resource">Resource to build on.</param>
        /// <returns>True if can build.</returns>
        public static bool GetResources(StructureEntity entity, Vector3 position, int direction, string resource)
        {
            VectorRectangle rectangle = GetRect(entity, position, direction);

            for (int x = 0; x < rectangle.Width; x++)
            {
                for (int y = 0; y < rectangle.Height; y++)
                {
                    TileUser user = WorldChunkHandler.GetUserOrNull(new Vector3(rectangle.x1 + x, 0, rectangle.y1 + y));
                    // Tiles off the map are skipped and do not fail the test.
                    if (user != null && !user.GetResource(resource)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the dummy to place.
        /// </summary>
        /// <param name="position">Position to use.</param>
        /// <param name="tile">Tile.</param>
        /// <param name="invalid">True if in invalid space.</param>
        /// <param name="direction">Direction.</param>
        /// <param name="frame">Frame.</param>
        /// <param name="sprite">Sprite.</param>
        /// <returns>Dummy settings.</returns>
        public static BuildItemSettings GetDummy(Vector3 position, TileUser tile, bool invalid, int direction, int frame, SpriteBase sprite)
        {
            return new BuildItemSettings()
            {
                position = position,
                tile = tile,
                invalid = invalid,
                direction = direction,
                frame = frame,
                sprite = sprite,
                dummy = true
            };
        }

        /// <summary>
        /// Inclusive bounds, so the end tile of a drag is always reached.
        /// </summary>
        private static readonly Func<int, float, bool> compare_increasing = (int a, float b) => { return a <= b; };
        private static readonly Func<int, float, bool> compare_decreasing = (int a, float b) => { return a >= b; };
        #endregion
    }
}
