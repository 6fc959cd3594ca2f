/*
 * Holds and drives one game world: its chunk grid, collision grids, pollution, the collections of
 * trains, stations, factories, cities and other users, plus per-frame input, simulation and
 * rendering. The parameterless constructor sets the static main pointer and creates empty
 * containers; the settings constructor or SetData in the other partial part then sizes the world
 * and fills the chunks. Parallel work is queued on ThreadWorker and collected in the shared
 * action_references list, and CompleteActions is the barrier that runs and waits for everything
 * queued so far. Update advances the simulation in phases separated by these barriers, and Draw
 * renders the normal world, the world map or a crossfade of both, followed by blur, an optional
 * filter and the world UI.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Console;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.HudPanels;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Pollution;
using Sweet_Transit.World.Power;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;
using System.IO;
using System.Threading;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.World
{
    /// <summary>
    /// Container and updater for everything related to the game world.
    /// </summary>
    public partial class GameWorld : IDisposable
    {
        /// <summary>
        /// Assigned by the parameterless constructor, so each newly built world replaces the
        /// previous one; Dispose sets it back to null.
        /// </summary>
        public static GameWorld main;

        /// <summary>
        /// How many tiles in one chunk area.
        /// </summary>
        public const float tile_size = 128;

        /// <summary>
        /// Size of one collision cell in pixels local (half of the chunk).
        /// </summary>
        public const int collision_area = 8;

        /// <summary>
        /// Size of area where is done collision check for rail connections.
        /// </summary>
        public const int rail_connections_area = 16;

        /// <summary>
        /// World pollution collision area in pixels local.
        /// </summary>
        private const int pollution_area = 8;

        #region EntityVariables

        /// <summary>
        /// True if world is loaded.
        /// </summary>
        public bool loaded = false;
        /// <summary>
        /// Final generation entity.
        /// </summary>
        public ITerrainGenerationEntity generation;
        /// <summary>
        /// Day time enity.
        /// </summary>
        public DayTime day_time;
		#endregion

		#region OtherVariables

		/// <summary>
		/// Seed of the world.
		/// </summary>
		public uint seed;
        /// <summary>
        /// The state in which is the world currently.
        /// </summary>
        public State state = State.Play;
        /// <summary>
        /// Internal usage of world time.
        /// </summary>
        public WorldTime time;
        /// <summary>
        /// How many frames were updated until now.
        /// </summary>
        public long frames_total = 0;
        /// <summary>
        /// If true, UI relationship validation is disabled.
        /// </summary>
        public bool edit_mode = false;
        /// <summary>
        /// If true, resource cheats are activated.
        /// </summary>
        public bool resource_cheats = false;
		/// <summary>
		/// Automatically set to true when loading world.
		/// Forces people validation on the next update.
		/// </summary>
		public bool force_check_people = false;
        /// <summary>
        /// Last real world time when last auto save was executed.
        /// </summary>
        public double last_save_time = 0;
        /// <summary>
        /// Last real world time when last manual save was executed.
        /// </summary>
        public double last_manaul_save = 0;
        /// <summary>
        /// World camera service.
        /// </summary>
        public Camera camera;
        /// <summary>
        /// World chunks array.
        /// </summary>
        public Chunk[] chunks;
        /// <summary>
        /// True if at least one draw call updated the frame.
        /// </summary>
        public bool rendered;
        /// <summary>
        /// If true, hides entire user interface. Cleared on any button press.
        /// </summary>
        public bool no_hud = false;
        /// <summary>
        /// If true, world is setup for tutorial, which includes world serialization.
        /// </summary>
        public bool tutorial;

        #endregion

        #region GraphicsVariables

        /// <summary>
        /// Combines drawing into one place but keeps calls optimized.
        /// </summary>
        public DrawSystem draw_sytem;
        /// <summary>
        /// Draw target for selection render.
        /// </summary>
        private DrawTexture selection_render_target;
        /// <summary>
        /// A batch system for world draw calls where additional layers are used.
        /// </summary>
        public DrawBatchSystem<VertexPositionColorTexture, DrawTexture> local_batch;
        /// <summary>
        /// User ui draw batch (text, panels...).
        /// </summary>
        public DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> local_batch_ui;
        /// <summary>
        /// Debug draw layer to draw lines for easier debugging.
        /// </summary>
        public DrawBatchLayer<VertexPositionColorTexture, DrawTexture> debug_draw_layer;
        /// <summary>
        /// Handles collisions for user interface for all the users.
        /// </summary>
        public PanelCollisionCollection hud_collisions;
        /// <summary>
        /// World map data.
        /// </summary>
        public WorldMap world_map;
        /// <summary>
        /// World map fade. 0 if not shown at all, 1 if fully visible by drawing over everything.
        /// </summary>
        public float world_map_fade = 0;

        #endregion

        #region CollisionVariables

        /// <summary>
        /// Build mode data.
        /// </summary>
        public BuildData build_data;
        /// <summary>
        /// World collisions for users, multiple layers.
        /// </summary>
        public CollisionCollectionLayers collisions;
        /// <summary>
        /// World collisions for rail connections only.
        /// </summary>
        public CollisionCollection rail_connections;
        /// <summary>
        /// Calculator for the world pollution.
        /// </summary>
        public PollutionSystem pollution;

        #endregion

        #region InputVariables

        /// <summary>
        /// If true, world settings have been modified. Requires achievement to be lost.
        /// </summary>
        public bool cheated = false;

        /// <summary>
        /// Currently selected user.
        /// </summary>
        public UserSelection selected;
        /// <summary>
        /// Selection group handler.
        /// </summary>
        public SelectionGroup selection_group;
        /// <summary>
        /// Local mouse data.
        /// </summary>
        public MouseUser world_mouse;
        /// <summary>
        /// World chunk mouse tile data.
        /// </summary>
        public TileUser mouse_tile;
        /// <summary>
        /// World chunk rail data (only if rail user is present).
        /// </summary>
        public IRailsUser mouse_rails;
        /// <summary>
        /// Rail connection from the chunk (only if rail user is present).
        /// </summary>
        public RailsConnection mouse_connection;
        /// <summary>
        /// Goods wealth for the world.
        /// </summary>
        public Wealth wealth;

        /// <summary>
        /// Destination range stamps data.
        /// </summary>
        public Stamps stamps_destination;
        /// <summary>
        /// Goods range stamps data.
        /// </summary>
        public Stamps stamps_goods;
        /// <summary>
        /// People range stamps data.
        /// </summary>
        public Stamps stamps_people;

        #endregion

        #region UserVariables

        /// <summary>
        /// Threshold for the world.
        /// </summary>
        public ThresholdSystem threshold;
        /// <summary>
        /// Goods mobility upkeep handler.
        /// </summary>
        public UpkeepCollection upkeep;
        /// <summary>
        /// City name provider when creating new city.
        /// </summary>
        public CityNamesEntity city_names;
        /// <summary>
        /// All trains in the world.
        /// </summary>
        public ThreadSafeUserArray<Train> trains;
        /// <summary>
        /// Container for iterating trains in sorted order according to navigation data.
        /// </summary>
        private GrowArray<Train> sorted_trains;
        /// <summary>
        /// All train depots in the world.
        /// </summary>
        public ThreadSafeUserArray<TrainDepotUser> depots;
        /// <summary>
        /// All stations in the world.
        /// </summary>
        public ThreadSafeUserArray<StationUser> stations;
        /// <summary>
        /// Station names container. Used only when creating new stations with different names.
        /// </summary>
        public NamesCollection<StationUser> station_names;
        /// <summary>
        /// All distribution centers in the world.
        /// </summary>
        public ThreadSafeUserArray<DistributionCenterUser> distributors;
        /// <summary>
        /// All factories in the world.
        /// </summary>
        public ThreadSafeUserArray<FactoryUser> factories;
        /// <summary>
        /// All cities in the world.
        /// </summary>
        public ThreadSafeUserArray<CityHallUser> cities;
        /// <summary>
        /// List for upgrading people houses after new city was created or world was loaded.
        /// </summary>
        public GrowArray<ResidentialBuildingUser> residence_upgrades;
        /// <summary>
        /// World warehouse. Only one warehouse is allowed.
        /// </summary>
        public WarehouseUser warehouse;
        /// <summary>
        /// All signal segments in the world.
        /// </summary>
        public ThreadSafeArray<SignalSegment> signal_segments;
        /// <summary>
        /// Requirements for signals information updating.
        /// </summary>
        public GrowArray<SignalCopyRequirement> signal_copy;
        /// <summary>
        /// All train spawners in the world.
        /// </summary>
        public GrowArray<TrainSpawnerUser> train_spawners;
        /// <summary>
        /// All power systems in the world.
        /// </summary>
        public ThreadSafeArray<PowerSystem> power;
        /// <summary>
        /// All routes in the world.
        /// </summary>
        public ThreadSafeArray<TrainRoute> routes;
        /// <summary>
        /// Route problems that need solution from player.
        /// </summary>
        public GrowArray<TrainRouteNodeNoStation> route_problems;
        /// <summary>
        /// Train presets in the world.
        /// </summary>
        public GrowArray<WagonList> train_presets;
        /// <summary>
        /// UIs opened in the world.
        /// </summary>
        private GrowArray<UIInstance> ui;
        /// <summary>
        /// User list to prevent repetetive use of world user interface.
        /// </summary>
        private GrowArray<UIDrawUser> ui_users;

        #endregion

        #region StateVariables

        /// <summary>
        /// Random global reference containers for delayed calculations.
        /// </summary>
        public static GrowArray<ActionReference> action_references;

        /// <summary>
        /// World save name if the world was loaded from save. Used when saving for generating save icon.
        /// </summary>
        public string last_save_name;
        /// <summary>
        /// Thread controlled tasks that could affect world functionality, should be finished by creation.
        /// </summary>
        public ThreadActionTasks remove_tasks;
        /// <summary>
        /// Random seed user in the world.
        /// </summary>
        public CHash16Bit random;
        /// <summary>
        /// Camera animation handler.
        /// </summary>
        public CameraAnimating animation_camera;

		#endregion

		/// <summary>
		/// Get the current map zoom threshold for the entire world.
		/// </summary>
		public static float map_zoom_threshold => Defaults.Map_zoom_threshold * Camera.ZoomFactor();
		/// <summary>
		/// Get the full map zoom threshold, where map is fully faded over normal world.
		/// </summary>
		public static float map_zoom_fade_threshold => Defaults.Map_zoom_fade_threshold * Camera.ZoomFactor();
		/// <summary>
		/// Get the actual zoom interface change threshold, when most of the user interface gets hidden.
		/// </summary>
		public static float map_zoom_ui_change => Defaults.Map_zoom_ui_change * Camera.ZoomFactor();
		/// <summary>
		/// Total count of in game seconds passed.
		/// </summary>
		public float Time_total
        {
            get
            {
                // Sums the game-time second counter and its factor from WorldTime into one float;
                // UpdateShaders passes it to the world-time effect parameter.
                return this.time.Second_gametime + this.time.Second_gametime_factor;
            }
        }
        /// <summary>
        /// Total count of real life seconds passed.
        /// </summary>
        public float Real_time_total
        {
            get
            {
                // Real-time counterpart of Time_total; AutoSave, quick save and SetData compare or
                // store it for the save timers.
                return this.time.Seconds_passed + this.time.Second_factor;
            }
        }

        /// <summary>
        /// Get the travel id for various direct connections between users.
        /// </summary>
        public byte Indirect_travel_id
        {
            // Advanced by IncrementIndirectTravelId, which wraps it modulo rail_connections_area,
            // so it stays in 0..15.
            get;
            private set;
        }
        /// <summary>
        /// Size (in chunks) of the world.
        /// </summary>
        public Point World_size_local
        {
            // Width and length in chunks, set by the settings constructor or SetData; World_size
            // is this multiplied by Chunk.chunk_size.
            get;
            private set;
        }
        /// <summary>
        /// Size (in pixels) of the world.
        /// </summary>
        public Point World_size
        {
            get;
            private set;
        }
        /// <summary>
        /// Get the position for camera to focus on top of the world.
        /// </summary>
        public Vector3 Center
        {
            // Half the pixel size on X and Z at height 0; the settings constructor points the
            // camera here after generation.
            get
            {
                return new Vector3(this.World_size.X / 2f, 0, this.World_size.Y / 2f);
            }
        }

        /// <summary>
        /// True, if in build mode.
        /// </summary>
        public bool Build_mode
        {
            // Flipped by ToggleBuildMode, which also enables or disables build_data.
            get;
            private set;
        }
        /// <summary>
        /// Action for the left mouse button.
        /// </summary>
        public MouseAction Mouse_left_action
        {
            // Invoked on a left press outside build mode; while it is not Empty, a right press
            // clears it instead of running Mouse_right_action.
            get;
            private set;
        }
        /// <summary>
        /// Action for the right mouse button.
        /// </summary>
        public MouseAction Mouse_right_action
        {
            get;
            private set;
        }
        /// <summary>
        /// Goods gift stats for world.
        /// </summary>
        public GoodsGift Goods_gift
        {
            get;
            private set;
        }
        /// <summary>
        /// Problems container.
        /// </summary>
        public ProblemsRegister Problems
        {
            get;
            private set;
        }
        /// <summary>
        /// Achievements container for the world.
        /// </summary>
        public AchievementManager Achievements
        {
            get;
            private set;
        }
        /// <summary>
        /// Current tutorial system for the world.
        /// </summary>
        public ITutorialSystem Tutorial
        {
            get;
            private set;
        }
        /// <summary>
        /// Container of world limiting features.
        /// </summary>
        public WorldLimitations Limitations
        {
            get;
            private set;
        }
        /// <summary>
        /// True if trains are currently being validated.
        /// </summary>
        public bool Validating_trains
        {
            // Update sets it before queuing ValidateTrains, and ValidateTrains clears it on exit;
            // the next Update spins until it is false.
            get;
            private set;
        }
        /// <summary>
        /// Custom settings that are selected at world start.
        /// </summary>
        public string Settings
        {
            // Starts as an empty string and is replaced by NewWorldSettings.GetCode or by the
            // saved value on load.
            get;
            private set;
        }
        /// <summary>
        /// User ID data for identification and various additional data.
        /// </summary>
        public UserID User
        {
            get;
            private set;
        }

        /// <summary>
        /// If true, world is being rendered on the freeze state.
        /// </summary>
        public bool draw_on_freeze = true;

        /// <summary>
        /// The state of the world.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Play runs the full simulation path in Update; any other state runs the paused path
            /// unless force_check_people is set.
            /// </summary>
            Play,
            Pause,
            /// <summary>
            /// Freeze makes Update return right after the map fade and lets Draw skip redrawing
            /// when draw_on_freeze is false; SetData loads a saved Freeze as Pause.
            /// </summary>
            Freeze,
        }

        /// <summary>
        /// Builds an empty world with no chunks and no size; chunks, collision grids and pollution
        /// come from the settings constructor or from SetData. Graphics objects are created only
        /// when Main.graphics exists, so the same code runs headless.
        /// </summary>
        internal GameWorld()
        {
            GameWorld.main = this;
            this.time = new WorldTime();
            // NewSecond is raised by WorldTime once per passed game-time second, which drives all
            // history and graph updates.
            this.time.OnSecondGametimePassed += NewSecond;
			this.animation_camera = new CameraAnimating();

			if (Main.graphics != null)
            {
                this.draw_sytem = new DrawSystem();
                // Three layers are used in this class: layer 0 for selection, map, trains and UI,
                // layer 1 for build overlays and UI panels, and layer 2 for debug drawing.
                this.local_batch = new DrawBatchSystem<VertexPositionColorTexture, DrawTexture>(3);
                this.local_batch_ui = new DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture>();
                this.local_batch_ui.effect = GameShaders.shader_multiply;
                this.debug_draw_layer = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
                this.hud_collisions = new PanelCollisionCollection();
            }

            // Capacities of 8 are starting sizes for growable containers, not limits.
            this.trains = new ThreadSafeUserArray<Train>(8);
            this.sorted_trains = new GrowArray<Train>(8);
            this.depots = new ThreadSafeUserArray<TrainDepotUser>(8);
            this.stations = new ThreadSafeUserArray<StationUser>(8);
            this.station_names = new NamesCollection<StationUser>();
            this.distributors = new ThreadSafeUserArray<DistributionCenterUser>(8);
            this.factories = new ThreadSafeUserArray<FactoryUser>(8);
            this.cities = new ThreadSafeUserArray<CityHallUser>(8);
            this.residence_upgrades = new GrowArray<ResidentialBuildingUser>(8);
            this.signal_segments = new ThreadSafeArray<SignalSegment>(8);
            this.signal_copy = new GrowArray<SignalCopyRequirement>(8);
            this.train_spawners = new GrowArray<TrainSpawnerUser>(8);
            this.power = new ThreadSafeArray<PowerSystem>(8);
            this.routes = new ThreadSafeArray<TrainRoute>(8);
            this.route_problems = new GrowArray<TrainRouteNodeNoStation>(8);
            this.train_presets = new GrowArray<WagonList>(8);

            this.remove_tasks = new ThreadActionTasks();
            this.selected = new UserSelection();
            this.selection_group = new SelectionGroup();
            this.build_data = new BuildData();
            this.ui = new GrowArray<UIInstance>(8);
            this.ui_users = new GrowArray<UIDrawUser>(8);
            this.upkeep = new UpkeepCollection();
            this.wealth = new Wealth(0);
            this.Goods_gift = new GoodsGift();
            this.Problems = new ProblemsRegister();
            // Limitations must exist before the stamps below, because the stamp builders bind its
            // increase methods and level getters.
            this.Limitations = new WorldLimitations(1f);

			// Each stamps set takes three StampsData entries built from Limitations and the first
			// icon of a data list, so those data lists must be loaded before a world is
			// constructed.
			this.stamps_destination = new Stamps("destination_stamps", GetDestinationStamps());
			this.stamps_goods = new Stamps("goods_stamps", GetGoodsStamps());
			this.stamps_people = new Stamps("people_stamps", GetPeopleStamps());

			// The default tutorial; SetTutorial or SetDataCustom can replace it.
			this.Tutorial = new AdvisorTutorialSystem();

            this.User = new UserID();
            this.Settings = string.Empty;

            // The list is static and shared by every world instance; it is created once and
            // emptied by each CompleteActions call.
            if (GameWorld.action_references == null)
            {
                GameWorld.action_references = new GrowArray<ActionReference>(100);
            }

            this.Mouse_left_action = new MouseAction();
            this.Mouse_right_action = new MouseAction();
            // Seeded with 0 here; the settings constructor reseeds it from settings.Seed.
            this.random = new CHash16Bit(0);
        }
        internal GameWorld(NewWorldSettings settings, LoadInfo load_info) : this()
        {
            // Precondition: the width in chunks may not exceed the length; a 20 by 10 world
            // throws, while 10 by 20 is accepted.
            if (settings.Width > settings.Length)
            {
                throw new Exception("Optimization is made for width being smaller than height.");
            }

            // Reserves the first 20% of the progress bar for two steps: after the containers are
            // built and after the generator has loaded, or the matching step when there is no
            // generator.
            load_info.PrepareProgress(0.2f, 2);

            this.Settings = settings.GetCode();
			this.threshold = new ThresholdSystem(settings.Game_rules.Threshold);
            this.Achievements = new AchievementManager();
            this.generation = settings.Generator;
            this.city_names = settings.Game_rules.City_names;
            this.day_time = new DayTime(settings.Game_rules.Day_time);
            this.time.use_fake_time_of_day = true;
            this.time.fake_time_of_day = 0.35f;
            this.selection_group.GetStarterLinks();
            this.Limitations.M_upkeep = settings.upkeep;
            this.Limitations.M_build_cost = settings.build_cost;
            this.Limitations.SetStorageWithoutUpdate(settings.storage);
            this.Limitations.M_taxes = settings.taxes;

            // A world made by an ATGenerationEntity with Cheat set is marked cheated from the
            // start.
            if (this.generation is ATGenerationEntity ATG && ATG.Cheat)
            {
                this.cheated = true;
            }

            this.World_size_local = new Point(settings.Width, settings.Length);
            // For example, 10 by 20 chunks become 10 * chunk_size by 20 * chunk_size pixels.
            this.World_size = new Point(this.World_size_local.X * Chunk.chunk_size, this.World_size_local.Y * Chunk.chunk_size);

            if (Main.graphics != null)
            {
                this.world_map = new WorldMap(this);
            }

            this.seed = settings.Seed;
            this.random.SetSeed((int)this.seed);

            if (Main.graphics == null)
            {
                // Without graphics there is no game view, so the camera gets a fixed 100 by 100
                // viewport.
                this.camera = new Camera(new Vector2(100, 100));
            }
            else
            {
                this.camera = new Camera(new Vector2(Main.game_view.Width, Main.game_view.Height));
            }


            // Chunks are stored row by row: index = y * Width + x, which the row ranges in
            // PopulateChunkTask rely on.
            this.chunks = new Chunk[settings.Width * settings.Length];
            // One collision layer is created per CollisionLayer value, each covering the whole
            // world in pixels with cells of 8.
            this.collisions = new CollisionCollectionLayers(Enum.GetValues(typeof(CollisionLayer)).Length, settings.Width * Chunk.chunk_size, settings.Length * Chunk.chunk_size, 8);
            this.rail_connections = new CollisionCollection(settings.Width * Chunk.chunk_size, settings.Length * Chunk.chunk_size, rail_connections_area);

            // The pollution grid has pollution_area cells per chunk on each axis; a 10 by 20 chunk
            // world gets 80 by 160 cells.
            this.pollution = new PollutionSystem(this.World_size, new Point(this.World_size_local.X * pollution_area, this.World_size_local.Y * pollution_area));

            load_info.DoProgress(1);

            int id = 0;

            for (int y = 0; y < settings.Length; y++)
            {
                for (int x = 0; x < settings.Width; x++)
                {
                    // The loop variables are copied into locals so each queued lambda builds the
                    // chunk for its own position and index.
                    int index = id++;
                    int _x = x, _y = y;
                    // Each chunk receives a copy of the random generator, and the main generator
                    // is then reseeded from its own next value, so consecutive chunks get copies
                    // taken from different seeds.
                    CHash16Bit _random = this.random.GetThreadCopy();

                    GameWorld.action_references.Add(ThreadWorker.Tasks.Add(() =>
                    {
                        chunks[index] = new Chunk(new Point(_x, _y), _random);
                    }));

                    this.random.SetSeed(this.random.NextInt());
                }
            }

            // All chunk constructors must finish before generation reads the chunk array.
            CompleteActions();

            if (this.generation != null)
            {
                float p = 0f;

                this.generation.Load(this.seed, settings, ref p);
                load_info.DoProgress(1);

                // With a generator, 80% of the progress is split into seven units per chunk:
                // terrain, mountain graphics, tile graphics, deposits, the PlaceDeposits step,
                // users, and the final step. Without one, only mountain graphics, tile graphics
                // and the final step remain, so three units per chunk.
                load_info.PrepareProgress(0.8f, this.chunks.Length * 7);

                PopulateChunkTask(x => { x.GenerateTerrain(seed, random); }, load_info);
            }
            else
            {
                load_info.DoProgress(1);
                load_info.PrepareProgress(0.8f, this.chunks.Length * 3);
            }

            // Mountain graphics and tile graphics are two separate passes, so every chunk has
            // finished the first before any chunk starts the second.
            PopulateChunkTask(x => { x.SetMountainGraphics(); }, load_info);
            PopulateChunkTask(x => { x.PrepareTileGraphics(); }, load_info);

            if (this.generation != null)
            {
                PopulateChunkTask(x => { x.GenerateDeposits(seed, random); }, load_info);
                // PlaceDeposits runs on the calling thread after the per-chunk deposit pass and
                // counts as one unit per chunk.
                this.generation.PlaceDeposits(this.random.GetThreadCopy(), settings);
                load_info.DoProgress(this.chunks.Length);
                PopulateChunkTask(x => { x.GenerateUsers(this.collisions, seed, random); }, load_info);
                // The generator is unloaded after its last pass, GenerateUsers.
                this.generation.Unload();
            }

            load_info.DoProgress(this.chunks.Length);

            this.camera.look_at_position = this.Center;
            this.world_map?.RerenderFull();

			// Starting wealth cap, gifts and coins come from the threshold's Start data; loaded is
			// set last, so UpdateMouseObjects ignores the mouse until the world is complete.
			this.wealth.AddCap(this.threshold.Entity.Start.Wealth_capacity);
			this.threshold.ApplyGifts(this.threshold.Entity.Start.Gifts);
			this.wealth.Gift(this.threshold.Entity.Start.Coins_gift);
			this.loaded = true;
        }

		public void ForceSetSprites()
		{
			// Calls ForceCheckSprites on every chunk with the current camera.
			for (int i = 0; i < this.chunks.Length; i++)
			{
				this.chunks[i].ForceCheckSprites(this.camera);
			}
		}

		private void PopulateChunkTask(Action<Chunk> action, LoadInfo load_info)
        {
            // AddUnchecked needs room already reserved; Y / 2 + 1 covers the even rows, for
            // example 3 slots for 5 rows (rows 0, 2 and 4).
            GameWorld.action_references.EnsureCapacity(this.World_size_local.Y / 2 + 1);

            // One task per full row of chunks. Even rows run first and are followed by a barrier,
            // then odd rows, so no two rows that run at the same time are next to each other. With
            // 5 rows the tasks are 0, 2, 4 and then 1, 3.
            for (int y = 0; y < World_size_local.Y; y += 2)
            {
                int start = y * this.World_size_local.X;
                int end = start + this.World_size_local.X;

                GameWorld.action_references.AddUnchecked(ThreadWorker.Tasks.Add(() =>
                {
                    PopulateChunkTask(start, end, action, load_info);
                }, false));
            }

            CompleteActions();

            // The odd-row pass reserves nothing, so it relies on the capacity reserved for the
            // even rows still being available after CompleteActions clears the list.
            for (int y = 1; y < this.World_size_local.Y; y += 2)
            {
                int start = y * this.World_size_local.X;
                int end = start + this.World_size_local.X;

                GameWorld.action_references.AddUnchecked(ThreadWorker.Tasks.Add(() =>
                {
                    PopulateChunkTask(start, end, action, load_info);
                }, false));
            }

            CompleteActions();
        }
        public static void CompleteActions()
        {
            // Starts the worker threads, calls Invoke on each queued reference from the calling
            // thread, and only then waits on each one with Complete. A crash reported there goes
            // through ErrorHandler.CheckForCrash. The list is cleared at the end, so references
            // queued by any caller are drained together.
            ThreadWorker.Run();

            for (int i = 0; i < GameWorld.action_references.Count; i++)
            {
                GameWorld.action_references[i].Invoke();
            }

            for (int i = 0; i < GameWorld.action_references.Count; i++)
            {
                GameWorld.action_references[i].Complete(ErrorHandler.CheckForCrash);
            }

            GameWorld.action_references.Clear();
        }
        private void PopulateChunkTask(int start, int end, Action<Chunk> action, LoadInfo load_info)
        {
            // Processes chunks in the half-open range from start to end and reports one progress
            // unit per chunk.
            for (int i = start; i < end; i++)
            {
                action.Invoke(this.chunks[i]);
                load_info.DoProgress(1);
            }
        }

        /// <summary>
        /// Force update specific amount of frames without updating the timer.
        /// </summary>
        /// <param name="ticks">Amount of frame ticks.</param>
        public void ForceUpdate(int ticks)
        {
            // Each tick uses a fixed 17 ms step and passes full = false, so the camera takes the
            // simple update and mouse actions, autosave and hotkeys are skipped.
            GameTime time = new GameTime();
            time.ElapsedGameTime = new TimeSpan(0, 0, 0, 0, 17);

            for (; ticks > 0; ticks--)
            {
                this.Update(time, false);
            }
        }
        public void Update(GameTime game_time, bool full = true)
        {
            // A mouse press that hits no control removes keyboard focus from the UI.
            if (Main.ui.Focused != null && Main.mouse.pressed && Main.ui.Mouse.Control == null)
            {
                Main.ui.Focus(null);
            }

            if (Main.graphics != null)
            {
                this.day_time.UpdateSounds();
            }

            // world_mouse may be null, in which case the mouse update is skipped.
            this.world_mouse?.Update();

            // The fade moves 10 units per second; at 60 frames per second that is about 0.167 per
            // frame, so a full fade takes about six frames.
            this.UpdateMapFade((float)game_time.ElapsedGameTime.TotalSeconds * 10);
            // The generator advances once per call in every state, including Freeze.
            this.random.NextFloat();

            // A frozen world stops here: no camera animation, time, simulation, input actions or
            // autosave.
            if (this.state == State.Freeze)
            {
                Main.train_sounds.Stop();
                return;
            }

            this.animation_camera.Update();

            // Waits for the ValidateTrains task queued at the end of the previous Update before
            // any train or signal state is touched this frame.
            while (this.Validating_trains)
            {
                System.Threading.Thread.Sleep(0);
            }

            // Pending removal tasks are flushed before the mouse objects are looked up again.
            this.remove_tasks.Flush(true, 0, () => { GraphicsWrap.Flush(2, 2); });

            this.UpdateMouseObjects();

            if (Main.graphics != null)
            {
                this.selected.Update();
            }

			this.threshold.Update();
            this.Achievements.Update();
            this.Goods_gift.Update();

            // UI instances whose parent user has been destroyed are closed and cleared.
            for (int i = this.ui.Count - 1; i >= 0; i--)
            {
                WorldUser user = this.ui[i].parent;

                if (user != null && user.destroyed)
                {
                    this.ui[i].CloseAndClear();
                }
            }

            this.frames_total++;

            if (Main.graphics != null)
            {
                // A full update moves the camera with elapsed game time; ForceUpdate only
                // refreshes it for the viewport size.
                if (full)
                {
                    this.camera.Update(game_time, new Vector2(Main.game_view.Width, Main.game_view.Height));
                }
                else
                {
                    this.camera.UpdateSimple(new Vector2(Main.game_view.Width, Main.game_view.Height));
                }
            }

            // World selection, the selection group and the cursor react only when no control has
            // focus and the mouse is not over the UI.
            if (Main.ui.Focused == null && !Main.mouse.on_ui)
            {
                this.selected.UpdateControl();

                if (!this.Build_mode)
                {
                    this.selection_group.Update();
                }
                else
                {
                    this.selection_group.UpdateBM();
                }

                if (Main.graphics != null)
                {
                    this.UpdateCursor();
                }
            }

            this.day_time.UpdateDarkness(this.time);

            ThreadWorker.Tasks.Flush(false, 0, () => { GraphicsWrap.Flush(2, 2); });

            // update_speed is saved because the forced people check below zeroes it, and it is
            // restored after the simulation.
            float last_speed = this.time.update_speed;

            this.time.Update(game_time);

            // The simulation path also runs once while paused right after loading
            // (force_check_people), but with update_speed set to 0 for these calls.
            if (this.state == State.Play || this.force_check_people)
            {
                if (this.state != State.Play)
                {
                    this.time.update_speed = 0;
                }
                this.day_time.Update(this.time);
                // Upkeep receives Frame_speed / 60, for example 1 when Frame_speed is 60.
                this.upkeep.Update(this.time.Frame_speed / 60);
                // Reserves room for the tasks that the factory and city updates add to the shared
                // reference list.
                GameWorld.action_references.EnsureCapacity(this.factories.count + this.cities.count);

                this.factories.Update(action_references);
                this.cities.Update(action_references);
                this.warehouse?.Update();

                // Starts the queued factory and city tasks; depots, pollution and the train sort
                // run on this thread meanwhile, and CompleteActions then waits for all of them.
                ThreadWorker.Run();
                
                this.depots.UpdateSingleThread(); // Performance depends on depots placement. Multithreaded version causes irregular interrupts.
                this.pollution.Update(action_references);
                this.GetSortedTrains();

                CompleteActions();

                // Second phase: stations, the end of the pollution update and the distributors,
                // followed by another barrier.
                this.stations.Update(action_references);
                this.pollution.UpdateEnd(action_references);
                this.distributors.Update(false);

                CompleteActions(); // Because of train spawner creation.
                
                // Trains are updated after pollution has finished, and power systems after the
                // trains.
                this.pollution.FinishUpdate();
                this.UpdateTrains();
                this.power.Invoke((x) => { x.Update(); });
                
                // The factor is elapsed milliseconds over 16.667, so 1 at 60 frames per second.
                Main.train_sounds?.Update((float)game_time.ElapsedGameTime.TotalMilliseconds / 16.667f, this.camera);
            }
            else
            {
                // Paused path: cities and factories get their paused updates, stations still
                // update, signal copy requirements are processed, and a barrier waits for the
                // queued work.
                this.cities.Invoke(_city => _city.UpdatePaused());
                this.warehouse?.Update();
                this.distributors.Update(false);
                this.factories.Invoke(_factory => _factory.UpdatePaused());
                Main.train_sounds.Stop();
                this.stations.Update(action_references);
                this.UpdateCopySignals();
                CompleteActions();
            }

            ThreadWorker.Tasks.Flush(true, 0, () => { GraphicsWrap.Flush(2, 2); });

            // Runs once after loading: cities end their destroy handling, pending residence
            // upgrades finish and are cleared, the flag is reset, and then people are validated.
            if (this.force_check_people)
            {
                this.cities.Invoke(city => city.EndDestroy()); // EndDestroy instead of Update, because Update relies on other WorldUser functions.
                this.residence_upgrades.Invoke(user => user.FinishUpgrade());
                this.residence_upgrades.Clear();
                this.force_check_people = false;
                PeopleValidation.Validate();
            }

            // Restores the speed saved before the simulation, undoing the zero set for a paused
            // forced check.
            this.time.update_speed = last_speed;

            // Mouse actions and build updates need a full update, no focused control and a mouse
            // outside the UI.
            if (!Main.mouse.on_ui && Main.ui.Focused == null && full)
            {
                if (this.Build_mode)
                {
                    this.build_data.Update();
                }
                else
                {
                    if (Main.mouse.left == KeyState.Pressing)
                    {
                        this.Mouse_left_action.Invoke();
                    }
                    if (Main.mouse.right == KeyState.Pressing)
                    {
                        // A right press while a left action is pending plays an error sound and
                        // clears the left action instead of running the right action.
                        if (this.Mouse_left_action.Empty)
                        {
                            this.Mouse_right_action.Invoke();
                        }
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            this.Mouse_left_action.Clear();
                        }
                    }
                }
            }
            else if (Main.mouse.right == KeyState.Pressing)
            {
                // Over the UI, a right press still cancels a pending left action.
                this.Mouse_left_action.Clear();
            }

            if (this.Build_mode)
            {
                // The build map mode updates every frame in build mode, even when the mouse is
                // over the UI.
                this.build_data.UpdateMapMode();
            }

            // While the main menu is open, train sounds are stopped and the tutorial, autosave,
            // hotkeys and train validation are skipped.
            if (!MainMenu.Opened)
            {
				this.Tutorial.Update();

				if (full)
                {
                    this.AutoSave();

                    if (Main.ui.Focused == null)
                    {
                        // A right press with the left button up leaves build mode.
                        if (this.Build_mode && Main.mouse.left == KeyState.Up && Main.mouse.right == KeyState.Pressing)
                        {
                            this.ToggleBuildMode();
                        }
                        // While the left button drags, a right click cancels the drag as Escape does
                        // ("Right click to cancel") and build mode stays.
                        else if (this.Build_mode && Main.mouse.left == KeyState.Hold_down && Main.mouse.right == KeyState.Pressing)
                        {
                            Main.mouse.left_cancel = true;
                            Main.mouse.left_cancel_this_frame = true;
                            this.build_data.Invalidate(this.build_data.Build_id, true);
                        }

                        this.UpdateHotkeys();
                    }
                }

                if (WorldMaker.Saving == 0)
                {
                    // Set before queuing and started at once, so the wait at the top of the next
                    // Update neither passes before the worker has started nor waits on an idle queue.
                    this.Validating_trains = true;
                    // ValidateTrains clears the flag itself when it finishes.
                    ThreadWorker.Tasks.Add(this.ValidateTrains, true);
                }
            }
            else
            {
                Main.train_sounds.Stop();
            }
        }
        private void NewSecond()
        {
            // Once per game-time second: threshold counters, wealth and stamp histories, the
            // warehouse graph and stats when a warehouse exists, and city and distributor graphs.
            this.threshold.Goods_made.Update();
            this.threshold.Goods_consumed.Update();
            this.threshold.Population.Update();
            this.wealth.UpdateHistory();

			this.stamps_destination.UpdateHistory();
			this.stamps_goods.UpdateHistory();
			this.stamps_people.UpdateHistory();

			if (this.warehouse != null)
            {
                this.warehouse.Goods_graph.Write(this.warehouse.goods.Containers);
                this.warehouse.Goods_stats.Update();
            }

            this.cities.Invoke((user) => user.UpdateGraphs());
            this.distributors.Invoke((user) => user.UpdateGraphs());
        }
        private void UpdateMouseObjects()
        {
            // With UI focus, the mouse over UI, or a world that is not loaded yet, no tile or
            // rails are under the mouse.
            if (Main.ui.Focused != null || Main.mouse.on_ui || !this.loaded)
            {
                this.mouse_rails = null;
                this.mouse_tile = null;
                return;
            }

            this.mouse_tile = WorldChunkHandler.GetUserOrNull(Main.mouse.mouse_world);
            // mouse_connection is written only by this tile lookup; the fallback search below
            // changes mouse_rails but not the connection.
            this.mouse_rails = this.mouse_tile?.GetRailsUser(Main.mouse.mouse_world, out this.mouse_connection);
            
            if (this.mouse_rails == null)
            {
                // When the tile has no rails, the entities collision layer is searched within
                // UserSelection.search_circle, and the rails user whose position is closest to the
                // mouse wins.
                DynamicArray<CollisionPosition> rails_area = UserSelection.search_circle.GetCollisions(Main.World.collisions[(int)CollisionLayer.Entities], Main.mouse.mouse_world);

                for (int g = 0; g < rails_area.Count; g++)
                {
                    if (rails_area[g].user is IRailsUser rails_user)
                    {
                        if (mouse_rails == null || Vector3.Distance(Main.mouse.mouse_world, rails_user.User.position) < Vector3.Distance(Main.mouse.mouse_world, mouse_rails.User.position))
                        {
                            mouse_rails = rails_user;
                        }
                    }
                }
            }
        }
        private void UpdateCursor()
        {
            // The hand pointer needs something hovered and the middle button up; otherwise the
            // default pointer is used.
            if (this.selected.Hover != null && Main.mouse.middle == KeyState.Up)
            {
                Main.pointer.Set(PointerControl.PointerType.Hand);
            }
            else
            {
                Main.pointer.SetDefault();
            }
        }
		public void UpdateMapFade(float amount)
		{
			// Below the map threshold the fade rises by amount up to 1, and zoom below the fade
			// threshold sets it to 1 at once; at or above the threshold it falls by amount down to
			// 0. From 0.9 with an amount of 0.167 it reaches 1, clamped.
			if (this.camera.Zoom < map_zoom_threshold)
			{
				if (this.world_map_fade < 1)
				{
					if (this.camera.Zoom < map_zoom_fade_threshold)
					{
						this.world_map_fade = 1;
					}
					else
					{
						this.world_map_fade = System.Math.Min(1, this.world_map_fade + amount);
					}
				}
			}
			else
			{
				if (this.world_map_fade > 0)
				{
					this.world_map_fade = System.Math.Max(0, this.world_map_fade - amount);
				}
			}
		}
		public void ValidateRouteProblems()
        {
            // Runs under a lock on route_problems and walks backwards, so RemoveAt does not shift
            // entries that are still to be checked; a problem is dropped when its Validate returns
            // true.
            lock (this.route_problems)
            {
                for (int i = this.route_problems.Count - 1; i >= 0; i--)
                {
                    if (this.route_problems[i].Validate())
                    {
                        this.route_problems.RemoveAt(i);
                    }
                }
            }
        }
        private void AutoSave()
        {
            // Skips when the interval is zero or negative, when it has not yet passed since
            // last_save_time, when removal tasks are pending, or while a save is running.
            if (Main.settings.autosave_interval <= 0 || this.Real_time_total < this.last_save_time + Main.settings.autosave_interval || remove_tasks.Count > 0 || WorldMaker.Saving != 0)
            {
                return;
            }

            // Rotates older saves up by one slot before writing #1. With autosaves = 3: #2 moves
            // to #3 (replacing the old #3), then #1 moves to #2, and the new save becomes #1. Save
            // and image files move together.
            for (int i = Main.settings.autosaves - 1; i >= 1; i--)
            {
                string path = $"{Data.GetAutoSaveGamePath()}Auto Save #{i}";
                string new_path = $"{Data.GetAutoSaveGamePath()}Auto Save #{i + 1}";

                this.MoveFile(path + ".save", new_path + ".save");
                this.MoveFile(path + ".jpg", new_path + ".jpg");
            }

            // The timer is updated before the save starts, so the next autosave waits a full
            // interval after this one.
            last_save_time = this.Real_time_total;
            WorldMaker.AutoSave(this, "Auto Save #1");
        }
        private void MoveFile(string from, string to)
        {
            // An existing target is deleted first because File.Move fails when the destination
            // exists; any exception is caught and ignored, so the autosave continues.
            try
            {
                if (File.Exists(to))
                {
                    File.Delete(to);
                }

                if (File.Exists(from))
                {
                    File.Move(from, to);
                }
            }
            catch
            {

            }
        }
        private void UpdateTrains()
        {
            // At a Frame_speed of 10 or less, trains are updated once and spawners follow.
            if (this.time.Frame_speed <= 10)
            {
                this.UpdateSortedTrains();
                CompleteActions();
                this.train_spawners.Invoke(_spawner => _spawner.Update());
                return;
            }

            float old_update_speed = this.time.update_speed;
            float old_tick_speed = this.time.tick_speed;
            // Otherwise the total train progress is update_speed times tick_speed, run in slices
            // of 8 with tick_speed 1, each followed by a barrier and ValidateTrains. For example,
            // speed 5 with tick 4 gives 20: two slices of 8, then a remainder of 4 run with
            // update_speed 4 and no validation after it. Remainders of 0.01 or less are dropped.
            float update_speed = old_update_speed * old_tick_speed;
            float update_step = 8;

            this.time.tick_speed = 1;
            this.time.update_speed = update_step;

            for (; update_speed >= update_step; update_speed -= update_step)
            {
                this.UpdateSortedTrains();
                CompleteActions();
                this.ValidateTrains();
            }

            if (update_speed > 0.01f)
            {
                this.time.update_speed = update_speed;
                this.UpdateSortedTrains();
                CompleteActions();
            }

            // The original speeds are restored before the spawners update, so they see the
            // unsliced values.
            this.time.update_speed = old_update_speed;
            this.time.tick_speed = old_tick_speed;
            this.train_spawners.Invoke(_spawner => _spawner.Update());
        }
        private void UpdateSortedTrains()
        {
            // Uses up to ten tasks per thread in use, but never more tasks than trains; with no
            // trains, nothing is queued. The tasks are only queued here, and callers follow with
            // CompleteActions.
            int length = ThreadWorker.Threads_in_use * 10;

            if (this.trains.count < length)
            {
                length = this.trains.count;
            }

            GameWorld.action_references.EnsureCapacity(GameWorld.action_references.Count + length);

            for (int i = 0; i < length; i++)
            {
                int t = i;
                GameWorld.action_references.AddUnchecked(ThreadWorker.Tasks.Add(() =>
                {
                    this.UpdateSortedTrains(t, length);
                }, false));
            }
        }
        private void UpdateSortedTrains(int id, int step)
        {
            // Task t handles trains t, t + step, t + 2 * step and so on; with 40 tasks and 100
            // trains, task 0 updates trains 0, 40 and 80.
            for (; id < this.sorted_trains.Count; id += step)
            {
                this.sorted_trains[id].Update();
            }
        }
        private void GetSortedTrains()
        {
            // The trains array can have empty slots, so the scan stops once it has found as many
            // trains as trains.count, not at the array end.
            this.sorted_trains.Clear();
            this.sorted_trains.EnsureCapacity(this.trains.count);

            for (int i = 0, found = 0; found < this.trains.count; i++)
            {
                if (this.trains[i] != null)
                {
                    found++;
                    this.sorted_trains.Add(this.trains[i]);
                }
            }

            // The copy is ordered with TrainWaitCompare, which compares Navigation.Time_waiting
            // with greater-than.
            this.sorted_trains.Sort(this.TrainWaitCompare);
        }
        private bool TrainWaitCompare(Train a, Train b)
        {
            return a.Navigation.Time_waiting > b.Navigation.Time_waiting;
        }
        public void ValidateTrains()
        {
            // Signal copy requirements are processed before the reservations of each sorted train
            // are validated. The method runs on a worker when queued from Update, and inline after
            // each train slice in UpdateTrains.
            this.Validating_trains = true;

            this.UpdateCopySignals();
            this.sorted_trains.Invoke(_train => _train.Navigation.ValidateReservation());

            this.Validating_trains = false;
        }
        private void UpdateCopySignals()
        {
            // Walks backwards so RemoveAt is safe; a requirement is removed once its Update
            // returns false.
            for (int i = this.signal_copy.Count - 1; i >= 0; i--)
            {
                if (!this.signal_copy[i].Update())
                {
                    this.signal_copy.RemoveAt(i);
                }
            }
        }
        public void Draw(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> system)
        {
            // A frozen world that has been drawn at least once is not redrawn when draw_on_freeze
            // is false.
            if (this.state == State.Freeze && this.rendered && !this.draw_on_freeze)
            {
                return;
            }

            // A back buffer with zero height skips drawing.
            if (Main.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight == 0)
            {
                return;
            }

            this.Draw(system, Main.game_view, Main.game_view_blurred);
        }
        public void Draw(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> system, DrawTexture render_target, DrawTexture render_target_blur)
        {
            this.UpdateShaders();
            this.camera.UpdateSimple(new Vector2(render_target.Width, render_target.Height));
            this.hud_collisions.Clear();

            // Below the map threshold the normal world is drawn only while the fade is under 1,
            // and the map is drawn over it. When the map fully covers the view, DrawNormal is
            // skipped, so its GetUIUsers call is made here instead. At or above the threshold, the
            // map is drawn over the world only while it is still fading out.
            if (this.camera.Zoom < map_zoom_threshold)
            {
                if (this.world_map_fade < 1)
                {
                    this.DrawNormal(system, render_target);
                }

                this.DrawMap(render_target);
                
                if (this.world_map_fade >= 1)
                {
                    this.GetUIUsers(this.camera, render_target);
                }
            }
            else
            {
                this.DrawNormal(system, render_target);

                if (this.world_map_fade > 0)
                {
                    this.DrawMap(render_target);
                }
            }

            // Sprite sets that are not locked get their Update queued while fewer than 10
            // background tasks are pending, and at most 5 background tasks are started per frame.
            if (ThreadWorker.Background_tasks.Count < 10)
            {
                if (!Main.data.Entity_sprites.Locked)
                {
                    ThreadWorker.Background_tasks.Add(Main.data.Entity_sprites.Update, false);
                }

                if (!Main.data.Shape_sprites.Locked)
                {
                    ThreadWorker.Background_tasks.Add(Main.data.Shape_sprites.Update, false);
                }

                if (!Main.data.Shadows_sprites.Locked)
                {
                    ThreadWorker.Background_tasks.Add(Main.data.Shadows_sprites.Update, false);
                }

                if (!Main.data.Light_shape_sprites.Locked)
                {
                    ThreadWorker.Background_tasks.Add(Main.data.Light_shape_sprites.Update, false);
                }

                if (!Main.data.Background_sprites.Locked)
                {
                    ThreadWorker.Background_tasks.Add(Main.data.Background_sprites.Update, false);
                }

                ThreadWorker.Run(ThreadWorker.Background_tasks.Count > 5 ? 5 : ThreadWorker.Background_tasks.Count);
            }

            // The blur pass runs only when a blur target is supplied.
            if (render_target_blur != null)
            {
                this.DrawMiniatureFaking(render_target, render_target_blur);
            }

            // The filter pass is skipped when the setting is "None"; DrawFilter resets an unknown
            // name to "None".
            if (Main.settings.filter != "None")
            {
                this.DrawFilter(render_target);
            }

            if (!this.no_hud)
            {
                this.DrawUserUI(this.camera);
            }

            // Marks that a frame was drawn, which the freeze check in the other Draw overload
            // reads.
            this.rendered = true;

            // The selection texture is unbound after each frame.
            this.UnsetSelectionTargets();
        }
        private void UpdateShaders()
        {
            // Pushes the world time, real time and frame count, and the shadow, atmosphere, sun
            // and cloud colours for the current time of day; the atmosphere colour also depends on
            // camera zoom.
            EffectParameterUtility.Apply(Main.data.Effect_world_time, this.Time_total);
            EffectParameterUtility.Apply(Main.data.Effect_world_real_time, this.Real_time_total);
            EffectParameterUtility.Apply(Main.data.Effect_world_frame, this.frames_total);
            EffectParameterUtility.Apply(Main.data.Effect_shadow_color, this.day_time.GetShadowsColor(this.time.Time_of_day).ToVector4());
            EffectParameterUtility.Apply(Main.data.Effect_atmosphere_color, this.day_time.GetAtmoshpereColor(this.time.Time_of_day, this.camera.Zoom).ToVector4());
            EffectParameterUtility.Apply(Main.data.Effect_sun_color, this.day_time.GetDayColor(this.time.Time_of_day).ToVector4());
            EffectParameterUtility.Apply(Main.data.Effect_clouds_color, this.day_time.GetCloudsColor(this.time.Time_of_day).ToVector4());
        }
        private void DrawNormal(DrawBatchSystem<VertexPositionColorTexture, DrawTexture> system, DrawTexture target)
        {
            // Order matters: the selection ghost is drawn into its own target before the world,
            // and LocalDrawPrepare collects UI users and draws trains into layer 0 before the
            // local batch is drawn after the world and the selection border.
            this.draw_sytem.PrepareDraw(system, this.camera, target.Width, target.Height, target.Render_target);
            this.DrawSelection(target);
            this.LocalDrawPrepare(target);

            this.draw_sytem.Draw();

            if (this.Build_mode && !this.no_hud)
            {
                this.build_data.DrawGrid();
            }

            this.DrawSelectionBorder();
            this.local_batch.Draw();

            if (this.Build_mode && !this.no_hud)
            {
                this.build_data.DrawSelectionRectangle();
            }

            if (!this.no_hud)
            {
                this.draw_sytem.DrawUI();
            }

            // Debug lines are drawn and cleared every frame, so debug code has to add them again
            // each frame.
            this.debug_draw_layer.Draw();
            this.debug_draw_layer.Clear();
        }
        private void DrawMap(DrawTexture target)
        {
            // A fully faded map draws straight into the target. Otherwise it draws into the draw
            // system's render target, which is then blended over the target at world_map_fade
            // opacity; at 0.5 the map is half transparent.
            if (this.world_map_fade == 1)
            {
                Main.graphics.GraphicsDevice.SetRenderTarget(target.Render_target);
            }
            else
            {
                Main.graphics.GraphicsDevice.SetRenderTarget(this.draw_sytem.Render_target.Render_target);
            }

            // The background is black in dark mode and the current day colour otherwise.
            Main.graphics.GraphicsDevice.Clear(Main.settings.dark_mode ? Color.Black : day_time.GetDayColor(this.time.Time_of_day));
            this.local_batch.SetUpDraw(null, null, SamplerState.PointClamp, null);
            this.local_batch.Clear();
            this.world_map.Draw(this.local_batch.Layers[0], this.camera, Color.White, new Point(target.Width, target.Height));

            if (this.world_map_fade < 1)
            {
                Main.graphics.GraphicsDevice.SetRenderTarget(target.Render_target);
                this.local_batch.Layers[0].effect = GameShaders.shader_default;
                this.local_batch.Clear();
                DrawBatchHelper.Add(this.local_batch.Layers[0], this.draw_sytem.Render_target, new Vector4(0, 0, target.Width, target.Height), Color.White * this.world_map_fade);
                this.local_batch.Draw();
            }

            this.local_batch.Clear();
        }
        private void LocalDrawPrepare(DrawTexture target)
        {
            this.local_batch.Clear();
            // All layers start with the grayscale shader, and layer 1 is switched back to the
            // default shader unless DrawBuildMode is true.
            this.local_batch.SetDefaultShader(GameShaders.shader_grayscale);

            if (!this.DrawBuildMode())
            {
                this.local_batch.Layers[1].effect = GameShaders.shader_default;
            }

            if (this.Build_mode && !this.no_hud)
            {
                this.build_data.Draw(this.camera, this.local_batch.Layers[1]);
            }
            // Debug drawing goes to layer 2 when any debug option is enabled.
            if (DebugOptions.IsSomethingEnabled())
            {
                this.draw_sytem.DrawDebug(this.local_batch.Layers[2]);
            }

            if (!this.no_hud)
            {
                this.GetUIUsers(this.camera, target);
            }
        }
        private void PrepareSelectionTarget(DrawTexture target)
        {
            // The selection target is half the view size with integer division: 1920 by 1080 gives
            // 960 by 540. It is kept while the size matches, and otherwise the new target is
            // created before the old one is disposed.
            int width = target.Width / 2;
            int height = target.Height / 2;

            if (this.selection_render_target != null && this.selection_render_target.Width == width && this.selection_render_target.Height == height)
            {
                return;
            }

            RenderTarget2D main_render_target = new RenderTarget2D(Main.main.GraphicsDevice, width, height, false, Data.try_bgr565, DepthFormat.None);

            if (this.selection_render_target != null)
            {
                this.selection_render_target.Dispose();
            }

            this.selection_render_target = new DrawTexture(main_render_target);
        }
        private void DrawSelection(DrawTexture target)
        {
            // With nothing hovered or selected, no extra draw, or the HUD hidden, the selection
            // texture is unbound and nothing is drawn.
            if ((this.selected.Hover == null && this.selected.User == null && this.selected.additional_draw == null) || this.no_hud)
            {
                UnsetSelectionTargets();
                return;
            }

            this.PrepareSelectionTarget(target);

            // The same selection texture is bound to the lerp, shadow and cloud shaders, where
            // they expose the parameter.
            GameShaders.shader_lerp.Parameters["SelectionTexture"]?.SetValue(this.selection_render_target.Render_target);
            GameShaders.shader_shadow.Parameters["SelectionTexture"]?.SetValue(this.selection_render_target.Render_target);
            GameShaders.shader_clouds.Parameters["SelectionTexture"]?.SetValue(this.selection_render_target.Render_target);

            this.local_batch.Layers[0].Clear();
            this.local_batch.Layers[0].effect = GameShaders.shader_alpha;
            // The ghost is drawn with the alpha shader into the selection target, and layer 0 is
            // left empty with no effect afterwards.
            Main.graphics.GraphicsDevice.SetRenderTarget(this.selection_render_target.Render_target);
            this.selected.DrawGhost(this.camera, this.local_batch.Layers[0]);
            this.local_batch.Layers[0].Draw();
            this.local_batch.Layers[0].Clear();
            this.local_batch.Layers[0].effect = null;
        }
        private void DrawSelectionBorder()
        {
            if ((this.selected.Hover == null && this.selected.User == null && this.selected.additional_draw == null) || this.no_hud)
            {
                return;
            }

            // The selected user gets the selection border, and the hovered user gets the hover
            // border only when it is not the selected one.
            if (this.selected.User != null)
            {
                GridBorder.Draw(this.selected.User.Get_user, this.camera, this.local_batch.Layers[0], Defaults.color_selection);
            }
            if (this.selected.Hover != null && this.selected.Hover != this.selected.User)
            {
                GridBorder.Draw(this.selected.Hover.Get_user, this.camera, this.local_batch.Layers[0], Defaults.color_hover);
            }

            this.local_batch.Layers[0].Draw();
            this.local_batch.Layers[0].Clear();
        }
        private void UnsetSelectionTargets()
        {
            GameShaders.shader_lerp.Parameters["SelectionTexture"]?.SetValue((Texture)null);

            GameShaders.shader_shadow.Parameters["SelectionTexture"]?.SetValue((Texture)null);

            GameShaders.shader_clouds.Parameters["SelectionTexture"]?.SetValue((Texture)null);
        }
        private void DrawMiniatureFaking(DrawTexture render_target, DrawTexture render_target_blur)
        {
            // The view is always blurred into the blur target using the shader's Size parameter,
            // and the render target is set back to the view. The blurred texture is applied
            // through miniature_faking only when the blur setting is on.
            this.local_batch.Layers[0].Clear();
            Main.graphics.GraphicsDevice.SetRenderTarget(render_target_blur.Render_target);
            GameShaders.shader_blur.Parameters["Size"].SetValue(render_target_blur.Texture.Bounds.Size.ToVector2());
            this.local_batch.SetUpDraw(null, null, SamplerState.LinearClamp, null);
            this.local_batch.Layers[0].effect = GameShaders.shader_blur;
            DrawBatchHelper.Add(this.local_batch.Layers[0], render_target, DrawSystem.GetScreen(render_target.Render_target), Color.White);
            this.local_batch.Draw(0);
            this.local_batch.Layers[0].effect = null;
            Main.graphics.GraphicsDevice.SetRenderTarget(render_target.Render_target);

            if (Main.settings.blur)
            {
                Main.miniature_faking.Draw(GameShaders.shader_default.CurrentTechnique, render_target_blur.Render_target);
            }
        }
        private void DrawFilter(DrawTexture target)
        {
            // An unknown filter name resets the setting to "None". Filters that are not applied
            // before the UI return here, and the rest draw the whole view through the filter
            // effect onto the back buffer.
            FilterEntity filter = Main.data.Filters[Main.settings.filter];

            if (filter == null)
            {
                Main.settings.filter = "None";
                return;
            }

            if (!filter.Apply_before_ui)
            {
                return;
            }

            filter.Load();

            DrawBatchHelper.Add(this.local_batch.Layers[0], target, new Vector4(0, 0, target.Width, target.Height), Color.White);

            this.local_batch.Layers[0].effect = filter.Effect;
            Main.graphics.GraphicsDevice.SetRenderTarget(null);
            this.local_batch.Layers[0].Draw();
            this.local_batch.Layers[0].effect = null;
            this.local_batch.Layers[0].Clear();
        }
        /// <summary>
        /// Get the UI draw users for a camera and auto draw trains.
        /// </summary>
        /// <param name="camera">Camera to use when checking visible area.</param>
        public void GetUIUsers(Camera camera, DrawTexture target)
        {
            // Walks the chunks visible on screen row by row. Each row starts from the top-left
            // screen point rounded toward zero to a chunk multiple and moved back by one step
            // right and one step down of each kind. A row steps right until its screen X passes
            // endx. Rows alternate between the two down vectors, and the walk ends when the next
            // row start's screen Y passes endy.
            this.ui_users.Clear();

            Vector3 startpoint = camera.ScreenToWorld(new Vector2(0, 0), 0);
            Point vectorstart = new Point((int)(startpoint.X / Chunk.chunk_size) * Chunk.chunk_size, (int)(startpoint.Z / Chunk.chunk_size) * Chunk.chunk_size);
            bool ud = false;

            Point vectorright = (DrawSystemUserEnumerator.GetPointerRight(camera).ToVector2() * Chunk.chunk_size).ToPoint();
            Point vectordowna = (DrawSystemUserEnumerator.GetPointerDownA(camera).ToVector2() * Chunk.chunk_size).ToPoint();
            Point vectordownb = (DrawSystemUserEnumerator.GetPointerDownB(camera).ToVector2() * Chunk.chunk_size).ToPoint();
            vectorstart -= vectorright + vectordowna + vectordownb;

            // The end bounds extend one and a half chunks (scaled by tile_size and zoom) past the
            // screen, so users near the edge are still collected.
            float endx = target.Width + Chunk.chunk_size * GameWorld.tile_size * camera.Zoom * 1.5f;
            float endy = target.Height + Chunk.chunk_size * GameWorld.tile_size * camera.Zoom * 1.5f;

            // The hovered user, when it implements IUIDrawUser, is kept out of the scan and
            // appended at the end.
            IUIDrawUser before_end = this.selected.Hover != null ? this.selected.Hover.Get_select_user as IUIDrawUser : null;

            while (true)
            {
                Point start = vectorstart;

                while (true)
                {
                    Chunk chunk = WorldChunkHandler.GetChunk(start);

                    // Chunks outside the world come back with Valid false and are skipped. For
                    // valid ones, UI users other than the selected parent and the hovered user are
                    // collected with their screen Y, and the chunk's trains are drawn into layer
                    // 0.
                    if (chunk.Valid)
                    {
                        for (int c = 0; c < chunk.ui_draw_users.Count; c++)
                        {
                            if (chunk.ui_draw_users[c].User != this.selected.User_parent && chunk.ui_draw_users[c].User != before_end)
                            {
                                this.ui_users.Add(new UIDrawUser(chunk.ui_draw_users[c], camera.WorldToScreen(chunk.ui_draw_users[c].User.position).Y));
                            }
                        }

                        chunk.trains.Draw(camera, this.local_batch.Layers[0]);
                    }

                    start += vectorright;

                    if (camera.WorldToScreen(new Vector3(start.X, 0, start.Y)).X > endx)
                    {
                        break;
                    }
                }

                if (ud)
                {
                    vectorstart += vectordowna;
                }
                else
                {
                    vectorstart += vectordownb;
                }

                ud = !ud;

                if (camera.WorldToScreen(new Vector3(vectorstart.X, 0, vectorstart.Y)).Y > endy)
                {
                    break;
                }
            }

            // Sorted by screen Y; the selected parent and the hovered user are then appended so
            // they are drawn after all others.
            this.ui_users.Sort(UIDrawUser.Smaller);

            if (this.selected.User_parent != null && this.selected.User_parent is IUIDrawUser)
            {
                this.ui_users.Add(new UIDrawUser((IUIDrawUser)this.selected.User_parent, 0));
            }

            if (before_end != null)
            {
                this.ui_users.Add(new UIDrawUser(before_end, 0));
            }

            // At map zoom, the trains gathered in layer 0 are drawn here, and both layer effects
            // are reset afterwards.
            if (camera.Zoom < GameWorld.map_zoom_threshold)
            {
                this.local_batch.SetUpDraw(null, null, SamplerState.LinearClamp, null);
                this.PrepareMapBlur(Defaults.map_blur_strength, false);
                this.local_batch.Layers[0].Draw();
                this.local_batch.Layers[0].effect = null;
                this.local_batch.Layers[1].effect = null;
            }

            this.local_batch.Layers[0].Clear();
        }
        /// <summary>
        /// Draw user interface for the world.
        /// </summary>
        /// <param name="camera">Camera to use when calculating positions.</param>
        public void DrawUserUI(Camera camera)
        {
            // Below the UI change zoom, map outlines are drawn first for the selection, extra
            // connections and a hover that differs from the selection, followed by route tracers.
            this.local_batch.Clear();
            this.local_batch_ui.Clear();

            if (camera.Zoom < GameWorld.map_zoom_ui_change)
            {
                this.selected.User?.Get_user.DrawSelectionMap(camera, this.local_batch.Layers[0], Defaults.color_selection);
                this.selected.additional_draw_map?.Invoke(camera, this.local_batch.Layers[0], Defaults.color_connection);

                if (this.selected.Hover != null && this.selected.User != this.selected.Hover)
                {
                    this.selected.Hover.Get_user.DrawSelectionMap(camera, this.local_batch.Layers[0], Defaults.color_hover);
                }

                RoutesUI.DrawTracerMap(camera, this.local_batch.Layers);
            }

            // Layer effects are saved, cleared while UI is drawn, and restored at the end, so
            // effects set earlier in the frame survive.
            Effect last_effect_0 = this.local_batch.Layers[0].effect;
            Effect last_effect_1 = this.local_batch.Layers[1].effect;

            this.local_batch.Layers[0].effect = null;
            this.local_batch.Layers[1].effect = null;

            this.local_batch.SetUpDraw(null, null, SamplerState.LinearClamp, null);
            this.PrepareMapBlur(Defaults.map_blur_strength, false);

            // A selected train spawner also draws its destinations.
            if (this.selected.User is TrainSpawnerUser user)
            {
                user.DrawDestinations(camera, this.local_batch.Layers[0]);
            }

            // Below the UI change zoom each user draws its map form; otherwise its full UI, which
            // also writes into the UI batch and layer 1. Both forms register hit areas in
            // hud_collisions.
            if (camera.Zoom < GameWorld.map_zoom_ui_change)
            {
                for (int i = 0; i < this.ui_users.Count; i++)
                {
                    this.ui_users[i].user.DrawUIMap(camera, this.local_batch.Layers[0], this.hud_collisions);
                }
            }
            else
            {
                for (int i = 0; i < this.ui_users.Count; i++)
                {
                    this.ui_users[i].user.DrawUI(camera, this.local_batch.Layers[0], this.local_batch_ui, this.local_batch.Layers[1], this.hud_collisions);
                }
            }

            // The collisions debug option outlines every registered HUD hit area in translucent
            // red on layer 1.
            if (DebugOptions.Enabled(DebugOptions.Option.Collisions))
            {
                for (int i = 0; i < this.hud_collisions.Count; i++)
                {
                    UIPresets.GraphicsCollection.Panel_empty.Draw(this.local_batch.Layers[1], this.hud_collisions[i].rectangle, Color.Red * 0.5f, 1);
                }
            }

            this.DrawUIUsers();

            this.local_batch.Layers[0].effect = last_effect_0;
            this.local_batch.Layers[1].effect = last_effect_1;
        }
        public void DrawUIUsers()
        {
            // Draw order is layer 0, then the UI batch, then layer 1, and all are cleared
            // afterwards.
            this.local_batch.Draw(0);
            this.local_batch_ui.Draw();
            this.local_batch.Draw(1);
            this.local_batch.Clear();
            this.local_batch_ui.Clear();
        }
        private void PrepareMapBlur(float strength = 5, bool force = false)
        {
            // Switches layers 0 and 1 to the default shader only below the UI change zoom and when
            // layer 0 holds batches.
            if (this.camera.Zoom >= GameWorld.map_zoom_ui_change || this.local_batch.Layers[0].Batches_count == 0)
            {
                return;
            }

            this.local_batch.Layers[0].effect = GameShaders.shader_default;
            this.local_batch.Layers[1].effect = GameShaders.shader_default;
        }

        /// <summary>
        /// Update various hotkeys.
        /// </summary>
        private void UpdateHotkeys()
        {
            // The hotkeys form one else-if chain, so at most one fires per frame. Quick save
            // records last_manaul_save, and quick save and quick load both wait while a save is
            // running.
            if (Main.keys.QuickSave(KeyState.Pressing) && WorldMaker.Saving == 0)
            {
                WorldMaker.AutoSave(this, "Quick Save");
                Main.World.last_manaul_save = Main.World.Real_time_total;
            }
            else if (Main.keys.QuickLoad(KeyState.Pressing) && WorldMaker.Saving == 0)
            {
                WorldMaker.Load("Quick Save");
            }

            else if (Main.keys.Escape(KeyState.Pressing))
            {
                this.CloseNextUI();
            }
            else if (!Main.keys.MenuBottom(KeyState.Pressing) && !Main.keys.MenuTop(KeyState.Pressing) && !Main.keys.MenuLeft(KeyState.Pressing) && !Main.keys.MenuRight(KeyState.Pressing))
            {
                if (Main.keys.ValidateGamePad(Buttons.Start, KeyState.Pressing))
                {
                    InGameMainMenu.Open();
                }
                else if (Main.keys.BuildRemoveOpen(KeyState.Pressing) && Main.World.Limitations.GetTotalDestruction() && Main.World.Limitations.Hud_bm)
                {
                    // The remove hotkey needs total destruction and build HUD access; it turns on
                    // general remove mode and enters build mode if needed.
                    this.build_data.Remove_mode = true;
                    this.build_data.remove_general = true;
                    if (!this.Build_mode)
                    {
                        this.ToggleBuildMode();
                    }
                }
                else if (Main.keys.ViewPollution(KeyState.Pressing))
                {
                    // Pressing again while the pollution view is active leaves build mode;
                    // otherwise the pollution view is opened.
                    if (this.Build_mode && this.build_data.Build_id == BuildID.Pollution)
                    {
                        this.ToggleBuildMode();
                    }
                    else
                    {
                        this.build_data.SetBuildMode(BuildID.Pollution, 0);
                    }
                }
                else if (Main.keys.DebugNoHud(KeyState.Pressing))
                {
                    this.no_hud = !this.no_hud;
                }
                else if (Main.keys.TogglePause(KeyState.Pressing) && Main.World.Limitations.Hud_time)
                {
                    // Pause from Play is routed through the time HUD; any other state returns to
                    // Play.
                    if (this.state == State.Play)
                    {
                        HudTimeUI.UI.SetPause();
                    }
                    else
                    {
                        this.state = State.Play;
                        HudTimeUI.UI.GetButton();
                    }
                }
                else if (Main.keys.SpeedNormal(KeyState.Pressing) && Main.World.Limitations.Hud_time)
                {
                    // Each speed hotkey also resumes from pause before setting the speed.
                    if (this.state != State.Play)
                    {
                        this.state = State.Play;
                    }
                    this.time.update_speed = 1;
                    HudTimeUI.UI.GetButton();
                }
                else if (Main.keys.SpeedFast(KeyState.Pressing) && Main.World.Limitations.Hud_time)
                {
                    if (this.state != State.Play)
                    {
                        this.state = State.Play;
                    }
                    this.time.update_speed = Defaults.time_speed_fast;
                    HudTimeUI.UI.GetButton();
                }
                else if (Main.keys.SpeedFaster(KeyState.Pressing) && Main.World.Limitations.Hud_time)
                {
                    if (this.state != State.Play)
                    {
                        this.state = State.Play;
                    }
                    this.time.update_speed = Defaults.time_speed_faster;
                    HudTimeUI.UI.GetButton();
                }
                else if (Main.keys.BuildModeToggle(KeyState.Pressing) && Main.World.Limitations.Hud_bm)
                {
                    // Leaves build mode when active; otherwise the build picker opens and any
                    // remove mode is cleared.
                    if (this.Build_mode)
                    {
                        this.ToggleBuildMode();
                    }
                    else
                    {
                        SmartBuildMode.Open();

                        if (this.build_data.Remove_mode)
                        {
                            this.build_data.Remove_mode = false;
                        }
                    }
                }
                else if (Main.keys.SelectWarehouse(KeyState.Pressing) && this.warehouse != null && !Main.mouse.pressed)
                {
                    this.selected.Select(this.warehouse);
                }
                else if (Main.keys.ToggleRoute(KeyState.Pressing))
                {
                    if (RoutesUI.Opened)
                    {
                        Defaults.sound_button_press.PlayUI();
                        RoutesUI.Close();
                    }
                    else
                    {
                        RoutesUI.Open(null);
                    }
                }
                else if (Main.keys.ToggleTrainPreset(KeyState.Pressing))
                {
                    // Finds the depot nearest the camera's look-at point by scanning the whole
                    // capacity and skipping empty slots. It is selected only when the selected
                    // parent is not already a depot, and the preset window then opens for
                    // TrainDepotUI.main. With no depots, an error sound plays.
                    if (this.depots.count > 0)
                    {
                        int closest_id = -1;
                        float closest_distance = float.MaxValue;

                        for (int i = 0; i < this.depots.Capacity; i++)
                        {
                            if (this.depots[i] == null)
                            {
                                continue;
                            }

                            float distance = Vector3.Distance(this.camera.look_at_position, this.depots[i].position);

                            if (distance < closest_distance)
                            {
                                closest_id = i;
                                closest_distance = distance;
                            }
                        }

                        if (!(this.selected.User_parent is TrainDepotUser))
                        {
                            this.selected.Select(this.depots[closest_id]);
                        }

                        TrainPresetUI.Open(TrainDepotUI.main);
                    }
                    else
                    {
                        Defaults.sound_error.PlayUI();
                    }
                }
                else if (Main.keys.ToggleUpgrade(KeyState.Pressing) && this.Limitations.D_trains)
                {
                    // Needs D_trains. The upgrade window takes, in priority order: a copy of the
                    // open preset's wagons, the open route, the selected train, or nothing.
                    if (TrainUpgradeUI.Opened)
                    {
                        Defaults.sound_button_press.PlayUI();
                        TrainUpgradeUI.Close();
                    }
                    else
                    {
                        if (TrainPresetUI.Opened && TrainPresetUI.main.Item != null)
                        {
                            TrainUpgradeUI.Open(TrainPresetUI.main.Item.wagons.Copy(), null);
                        }
                        else if (RoutesUI.Opened)
                        {
                            TrainUpgradeUI.Open(RoutesUI.Route, null);
                        }
                        else if (Main.World.selected.User_parent is Train train)
                        {
                            TrainUpgradeUI.Open(train, null);
                        }
                        else
                        {
                            TrainUpgradeUI.Open(null);
                        }
                    }
                }
                else if (Main.keys.ToggleProgression(KeyState.Pressing))
                {
                    // Each panel key closes the panel when that category is open and opens it
                    // otherwise.
                    if (HudPanel.Opened && HudPanel.Open_category == HudPanel.Category.Progression)
                    {
                        HudPanel.Close();
                    }
                    else
                    {
                        HudPanel.Open(HudPanel.Category.Progression, true);
                    }
                }
                else if (Main.keys.ToggleBlueprints(KeyState.Pressing))
                {
                    if (HudPanel.Opened && HudPanel.Open_category == HudPanel.Category.Blueprints)
                    {
                        HudPanel.Close();
                    }
                    else
                    {
                        HudPanel.Open(HudPanel.Category.Blueprints, true);
                    }
                }
                else if (Main.keys.ToggleStats(KeyState.Pressing))
                {
                    if (HudPanel.Opened && HudPanel.Open_category == HudPanel.Category.Stats)
                    {
                        HudPanel.Close();
                    }
                    else
                    {
                        HudPanel.Open(HudPanel.Category.Stats, true);
                    }
                }
                else if (Main.keys.Console(KeyState.Pressing) && (this.Tutorial is AdvisorTutorialSystem || this.edit_mode))
                {
                    ConsoleUI.Toggle();
                }
                else if (Main.keys.GetKey(Keys.D, KeyState.Pressing) && Data.DevTools()) // Reload sprites.
                {
                    Main.data.Entity_sprites.ReloadStsi();
                    Main.data.Shape_sprites.ReloadStsi();
                    Main.data.Shadows_sprites.ReloadStsi();
                    Main.data.Light_shape_sprites.ReloadStsi();
                    Main.data.Background_sprites.ReloadStsi();
                }
                else if (Main.keys.DebugEditMode(KeyState.Pressing) && (Data.DevTools() || this.cheated))
                {
                    // Also toggled in cheated worlds; build HUD unlocks and the open preset window
                    // are refreshed for the new mode.
                    this.edit_mode = !this.edit_mode;
                    BuildHud.OnUnlock();
                    TrainPresetUI.main?.ValidateEditModeChange();
                }
                else if (Data.DevTools())
                {
                    if (Main.keys.GetKey(Keys.C, KeyState.Pressing)) // Toggle dynamic sprites.
                    {
                        DynamicSpriteHandler.Active = !DynamicSpriteHandler.Active;
                    }
                    else if (Main.keys.GetKey(Keys.B, KeyState.Pressing)) // Clear global sprites.
                    {
                        Main.data.Entity_sprites.ClearData();
                        Main.data.Shape_sprites.ClearData();
                        Main.data.Shadows_sprites.ClearData();
                        Main.data.Light_shape_sprites.ClearData();
                        Main.data.Background_sprites.ClearData();
                    }
                    else if (Main.keys.Ctrl && Main.keys.Alt && Main.keys.GetKey(Keys.X, KeyState.Pressing))
                    {
                        // Dev tools only: Ctrl+Alt+X toggles can_build on the chunk under the
                        // mouse.
                        int chunk_id = WorldChunkHandler.GetChunkID(Main.mouse.mouse_world);
                        this.chunks[chunk_id].can_build = !this.chunks[chunk_id].can_build;
                    }
                }
            }
        }
        private void CloseNextUI()
        {
            // Each Escape closes one thing, in this order: hidden HUD, gamepad override, console,
            // build mode (cancelling a left drag, or leaving when not dragging), upgrade, preset,
            // routes, HUD panel, selection, build HUD. When nothing is left and no save runs, the
            // in-game menu opens.
            if (this.no_hud)
            {
                this.no_hud = false;
                return;
            }
            if (InputManager.Gamepad_override)
            {
                InputManager.SetGamePadOverride(false);
                Camera.CenterMouse();
                return;
            }
            if (ConsoleUI.Opened)
            {
                ConsoleUI.Close();
                return;
            }
            if (this.Build_mode)
            {
                if (Main.mouse.left == KeyState.Hold_down)
                {
                    Main.mouse.left_cancel = true;
                    Main.mouse.left_cancel_this_frame = true;
                    this.build_data.Invalidate(this.build_data.Build_id, true);
                }
                else
                {
                    this.ToggleBuildMode();
                }
            }
            else if (TrainUpgradeUI.Opened)
            {
                TrainUpgradeUI.Close();
            }
            else if (TrainPresetUI.Opened)
            {
                TrainPresetUI.Close();
            }
            else if (RoutesUI.Opened)
            {
                RoutesUI.Close();
            }
            else if (HudPanel.Opened)
            {
                HudPanel.Close();
            }
            else if (this.selected.User != null)
            {
                this.selected.Deselect();
            }
            else if (BuildHud.Opened)
            {
                BuildHud.Close();
            }
            else if (WorldMaker.Saving == 0)
            {
                InGameMainMenu.Open();
            }
        }
        public void ToggleBuildMode()
        {
            Defaults.sound_bm_toggle.Play();
            // The current build is invalidated before the flag flips; entering build mode enables
            // build data and reopens the build HUD, and leaving disables build data.
            this.build_data.Invalidate(this.build_data.Build_id, false);
            this.Build_mode = !this.Build_mode;

            if (this.Build_mode)
            {
                this.build_data.Enable();
                BuildHud.Reopen();
            }
            else
            {
                this.build_data.Disable();
            }
        }
        /// <summary>
        /// Update station capacity for cities, only called after new city is spawned.
        /// </summary>
        public void UpdateStationCapacity()
        {
            // Uses the Global_id of the last city as the required capacity and widens every
            // station only when it exceeds 8; for example, id 9 makes each station ensure a
            // capacity of 9. With no cities nothing happens.
            if (this.cities.count == 0)
            {
                return;
            }

            int capacity = this.cities.GetLast().Global_id;

            if (capacity > 8)
            {
                this.stations.Invoke((station) => station.EnsureCityCapacity(capacity));
            }
        }

        public void Dispose()
        {
            // Releases the map and draw system, drops the chunk, camera and collision references,
            // clears main, disables the tutorial and closes each open UI with false.
            this.world_map?.Dispose();
            this.draw_sytem?.Dispose();
            GameWorld.main = null;
            this.chunks = null;
            this.camera = null;
            this.collisions = null;
			this.Tutorial.Disable();

            for (int i = 0; i < this.ui.Count; i++)
            {
                this.ui[i].Close(false);
            }
        }
        public void UIAdd(UIInstance ui)
        {
            // The instance is added to the list before it is opened.
            this.ui.Add(ui);
            ui.Open();
        }
        public bool UIOpen(WorldUser user)
        {
            // True when any open UI reports the user as its parent through CompareParent.
            for (int i = 0; i < this.ui.Count; i++)
            {
                if (this.ui[i].CompareParent(user))
                {
                    return true;
                }
            }

            return false;
        }
        public IControl UIGet(WorldUser user)
        {
            // Returns the main control of the first UI whose parent matches, or null.
            for (int i = 0; i < this.ui.Count; i++)
            {
                if (this.ui[i].CompareParent(user))
                {
                    return this.ui[i].Main_control;
                }
            }

            return null;
        }
        public void UIRemove(UIInstance ui)
        {
            // Removes every list entry that is this instance, then closes it with true.
            this.ui.Remove(compare => compare == ui);
            ui.Close(true);
        }
        public void UIRemove(WorldUser user)
        {
            // Handles only the first UI whose parent is the user: it is closed, removed from the
            // list, and then its clear callback runs. It does nothing when there is no match.
            int index = this.ui.Find(compare => compare.parent == user);

            if (index == -1)
            {
                return;
            }

            UIInstance ui = this.ui[index];
            ui.Close(true);
            this.ui.RemoveAt(index);
            ui.InvokeOnClear();
        }
        public bool DrawBuildMode()
        {
            // True in build mode either for build ids below 28 with use_build_view set, or for the
            // pollution view.
            return this.Build_mode && ((int)this.build_data.Build_id < 28 && this.build_data.use_build_view || this.build_data.Build_id == BuildID.Pollution);
        }
        public void CheckIfValid()
        {
            // Every chunk is checked and adds rails users to the snowy list, then trains are
            // checked. The map fade is set to 1 at once if the camera is already zoomed out.
            GrowArray<IRailsUser> snowy = new GrowArray<IRailsUser>(8);

            for (int i = 0; i < this.chunks.Length; i++)
            {
                this.chunks[i].CheckIfValid(snowy);
            }

            this.trains.CheckIfValid();

            if (this.camera.Zoom < GameWorld.map_zoom_threshold)
            {
                this.world_map_fade = 1;
            }

            // The collected rails are removed through a temporary BuildData and a RemoveRails with
            // validation overridden, and the removal tasks are flushed immediately.
            if (snowy.Count > 0)
            {
                BuildData build_data = new BuildData();
                RemoveRails rails = new RemoveRails(build_data);
                rails.override_validation = true;

                for (int i = 0; i < snowy.Count; i++)
                {
                    build_data.Remove_items.Add(new BuildItemSettings()
                    {
                        world_user = (WorldUser)snowy[i]
                    });
                }

                rails.Apply();

                this.remove_tasks.Flush(true, 0, () => { GraphicsWrap.Flush(2, 2); });
            }
        }
        public void SetTutorial(ITutorialSystem tutorial)
        {
            // The old tutorial is disabled before the new one is prepared.
            this.Tutorial.Disable();
            this.Tutorial = tutorial;
            this.Tutorial.Prepare();
        }
        public void ClearManMade()
        {
            // Destruction of trains, rails and stations is allowed for the duration of the clear
            // and then set back to the saved flags.
            bool trains = this.Limitations.D_trains;
            bool rails = this.Limitations.D_rails;
            bool stations = this.Limitations.D_stations;

            this.Limitations.D_trains = true;
            this.Limitations.D_rails = true;
            this.Limitations.D_stations = true;

			this.trains.Destroy();

			// Stations stay in scenarios; otherwise they are destroyed with the trains. Chunks
			// then clear their man-made content, signal segments are emptied and
			// BuildRails.IncrementNoPath runs.
			if (!(this.Tutorial is ScenarioSystem))
            {
				this.stations.Destroy();
			}

			for (int i = 0; i < this.chunks.Length; i++)
            {
                this.chunks[i].ClearManMade();
            }

            this.signal_segments.Clear();
            BuildRails.IncrementNoPath();

            this.Limitations.D_trains = trains;
            this.Limitations.D_rails = rails;
            this.Limitations.D_stations = stations;
        }
        public void IncrementIndirectTravelId()
        {
            // Wraps at rail_connections_area: 15 becomes 0.
            this.Indirect_travel_id = (byte)((this.Indirect_travel_id + 1) % rail_connections_area);
        }
        private StampsData[] GetDestinationStamps()
        {
            // Each entry binds a Limitations increase method, a getter for the current level, an
            // icon and a key; getters are lambdas, so they always read the live value.
            return new StampsData[]
            {
                new StampsData(this.Limitations.IncreaseWarehouseRange, () => this.Limitations.ST_range_warehouse, Main.data.Warehouses[0].Icon, "range_warehouse"),
                new StampsData(this.Limitations.IncreaseSettlementRange, () => this.Limitations.ST_range_settlement, Main.data.CityHalls[0].Icon, "range_settlement"),
                new StampsData(this.Limitations.IncreaseProductionRange, () => this.Limitations.ST_range_production, Main.data.Factories[0].Icon, "range_production"),
            };
        }
        private StampsData[] GetPeopleStamps()
        {
            return new StampsData[]
            {
                new StampsData(this.Limitations.IncreaseDepotLimit, () => this.Limitations.ST_depot, Main.data.TrainDepots[0].Icon, "depot"),
                new StampsData(this.Limitations.IncreasePopulationLimit, () => this.Limitations.ST_population, Main.data.People[0].Icon, "population"),
                new StampsData(this.Limitations.IncreaseAttractiveness, () => this.Limitations.ST_attractiveness, Main.data.CityDecorations[0].Icon, "attractiveness"),
            };
        }
        private StampsData[] GetGoodsStamps()
        {
            return new StampsData[]
            {
                new StampsData(this.Limitations.IncreaseWarehouseStorage, () => this.Limitations.ST_storage_warehouse, Main.data.Warehouses[0].Icon, "storage_warehouse"),
                new StampsData(this.Limitations.IncreaseSettlementStorage, () => this.Limitations.ST_storage_settlement, Main.data.CityHalls[0].Icon, "storage_settlement"),
                new StampsData(this.Limitations.IncreaseProductionStorage, () => this.Limitations.ST_storage_production, Main.data.Factories[0].Icon, "storage_production"),
            };
        }
    }
}
