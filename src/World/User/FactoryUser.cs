/*
 * Runs one placed factory building in the world. It advances production through timers held in
 * Settings, pulls input and bonus goods from connected city halls or neighbouring factories,
 * pushes output to them, hires and rests workers, spawns walkers, draws itself with problem icons,
 * and saves and loads its state. Each frame, Update applies any pending upgrade recalculation and
 * city refresh, then runs UpdateProgress for the timers and Produce for finished batches.
 * Connections live in the shared cities list, which AddToCities rebuilds whenever city_dirty is
 * set. On load, SetData must run before SetDataCustom, because SetDataCustom reapplies the
 * disabled state.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Walkers;
using STMG;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using System.Runtime.InteropServices;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// When used as an IStorage, the factory reports a fixed Free of 1 and In_use of 0, and refuses
    /// AddBuilding. It therefore acts only as the other end of a factory-to-factory link.
    /// </summary>
    public class FactoryUser : StructureUser, ITransferPoint, ITransferPointGet, ISelectable, IWorldUserInfo, IBridgeHolder, IWaterLandUser, IUIDrawUser, IStorage, IStorageUser
    {
        /// <summary>
        /// The only places that assign this are the tile constructor and SetData. Objects made with
        /// the other two constructors must go through SetData before any member that reads entity
        /// is used.
        /// </summary>
        private FactoryEntity entity;

        /// <summary>
        /// Stays -1 until OnCreate registers the factory in Main.World.factories, or until SetData
        /// restores the saved id.
        /// </summary>
        public int Global_id { get; private set; }
        /// <summary>
        /// While this is false, Update returns before any production happens and the drawing code
        /// shows the general problem icon. Change it only through Enable, which also keeps the
        /// upkeep totals in step.
        /// </summary>
        public bool Enabled { get; private set; }

        public FactorySettings Settings { get; private set; }
        /// <summary>
        /// OnCreate creates this only when people are loaded and the entity allows walkers, so it
        /// can be null; every use checks for that.
        /// </summary>
        public WalkerSystem walkers;
        public WalkingNodeSystem walker_nodes;
        /// <summary>
        /// Updated in both Update and UpdatePaused and destroyed in DoDestroy, always through
        /// null-conditional calls.
        /// </summary>
        public ThreadSafeUserArray<AnimalUser> animals;
        /// <summary>
        /// Frame position of the animation. Update keeps it in [0, Animation_loop) using a modulo,
        /// and SetData cleans up saved values.
        /// </summary>
        public float Animation { get; private set; } = 0;

        /// <summary>
        /// Starts true, so the first Update calls RecalculateUpgrades. Expansion changes and
        /// RequestRecalculation set it again, which defers the work to the next Update.
        /// </summary>
        private bool needs_recalculation = true;
        /// <summary>
        /// Set by OnCreate and MarkForCityUpdate. The next Update or UpdatePaused consumes it
        /// through AddToCities.
        /// </summary>
        private bool city_dirty;

        /// <summary>
        /// Number of worker figures drawn on the map. FindWorkers sets it, capped at
        /// entity.Workers.Limit.
        /// </summary>
        public byte workers = 0;
        /// <summary>
        /// Counts produced batches. It wraps from 255 back to 0.
        /// </summary>
        public byte batch = 0;

        private PeopleTransferFactory people_transfer;
        private GoodsTransferFactory goods_transfer;

        /// <summary>
        /// Walking nodes where walkers can appear. Null means walkers cannot spawn from the main
        /// building. UpdateControl rebuilds them when the direction or variation changes.
        /// </summary>
        private WalkingNode[] entrances;
        /// <summary>
        /// Each entry links the factory to either a city hall with an optional storage, or to
        /// another factory (City is null and storage is that factory). The initial capacity is 8.
        /// </summary>
        private GrowArray<CityConnection> cities;
        /// <summary>
        /// True while at least one connection has no storage. It mirrors this factory's
        /// registration in Main.World.Problems.Storage.
        /// </summary>
        private bool storage_problem = false;

        #region PROPERTIES

        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public bool Connects { get => true; set { } }
        public WorldUser Get_select_user => this;
        /// <summary>
        /// TryConsumeForBatch sets production progress to -1 when a batch cannot start, so a
        /// negative value means the factory is stalled.
        /// </summary>
        public bool Producing => Enabled && Settings.production_timer.progress >= 0;
        /// <summary>
        /// Fraction of the current batch that is done. It is negative while stalled.
        /// </summary>
        public float Progress => (Settings.production_timer.progress / Settings.production_timer.goal);
        /// <summary>
        /// With Speed 0.5 this gives 1/30. Production_left then multiplies by the remaining timer
        /// units, so goal 10 and progress 4 give 6/30 = 0.2.
        /// </summary>
        public float Production_time => 1f / (Settings.Speed * 60f);
        public float Production_left => Production_time * (Settings.production_timer.goal - Settings.production_timer.progress);
        /// <summary>
        /// Actual update speed divided by nominal speed. A value below 1 triggers the efficiency
        /// icon and the efficiency tooltip.
        /// </summary>
        public float Production_efficiency => Settings.Update_speed / Settings.Speed;
        public IPeopleTransfer People_transfer => people_transfer;
        public IGoodsTransfer Goods_transfer => goods_transfer;
        public bool Can_be_on_land => entity.Can_build_on_land;
        public bool Can_be_on_water => entity.Can_build_on_water;
        public bool Needs_connection => false;
        WorldUser IUIDrawUser.User => this;
        public GrowArrayRead<StationUser> Connected_stations => Settings.Stations.GetReadOnly();
        public GrowArrayRead<CityConnection> Cities => cities.GetReadOnly();

        StructureUser IStorage.Structure => this;
        WorldUser IStorage.Parent => this;
        int IStorage.Free => 1;
        int IStorage.In_use => 0;
        /// <summary>
        /// A road range of 0 means effectively unlimited and returns 100000. Otherwise the range is
        /// scaled by the world production limitation plus one and rounded: range 10 with a
        /// limitation of 0.5 gives 10 * 1.5 + 0.5 = 15.5, truncated to 15.
        /// </summary>
        int IStorage.Road_range
        {
            get
            {
                if (entity.Road_range == 0)
                    return 100000;
                return (int)((entity.Road_range * (Main.World.Limitations.ST_range_production + 1)) + 0.5f);
            }
        }

        #endregion PROPERTIES

        #region INITIALISING

        /// <summary>
        /// Used for loading. It leaves entity and Settings unset, and SetData fills them.
        /// </summary>
        public FactoryUser()
        {
            people_transfer = new(this);
            cities = new(8);
            Global_id = -1;
            if (GameSettings.People_loaded)
                walker_nodes = new();
            Enabled = true;
        }

        /// <summary>
        /// Builds Settings from the given types and sizes but does not assign entity.
        /// </summary>
        public FactoryUser(byte[] types, int[] sizes)
        {
            people_transfer = new(this);
            cities = new(8);
            Settings = new(this, types, sizes);
            Global_id = -1;
            if (GameSettings.People_loaded)
                walker_nodes = new();
            Enabled = true;
        }

        /// <summary>
        /// cities must be created before RecalculateUpgrades, which iterates it. Because the list
        /// is still empty at this point, no city capacity changes yet.
        /// </summary>
        public FactoryUser(TileUser tile, BuildItemSettings settings) : base(tile, settings)
        {
            entity = (FactoryEntity)settings.entity;
            Settings = new(this);
            people_transfer = new(this);
            cities = new(8);
            RecalculateUpgrades();
            Global_id = -1;
            if (GameSettings.People_loaded)
                walker_nodes = new();
            Enabled = true;
        }

        #endregion INITIALISING

        #region DRAWING

        /// <summary>
        /// Draws the ground patch, the building sprite, the animation, the workers, the particles
        /// and the water mask. It then shows at most one problem icon and adds ambience sounds to
        /// the frame's sound list.
        /// </summary>
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 pos = camera.WorldToScreen(position);
            DynamicSprite ground = entity.Ground_patch;
            // The ground patch goes on layer 19 when it is marked as above, otherwise on layer 14.
            ground?.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[entity.Ground_patch_above ? 19 : 14], pos, Color.White, camera.Zoom, 0, 0);

            // entity sprite
            if (entity.Sprite != null)
            {
                IDrawSpriteEntity sprite = entity.Sprite.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite);
                sprite.Draw(layers, pos, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.None);
                // Lights are drawn only while the update speed is above zero, that is, while the
                // factory is actually running.
                if (sprite.Has_lights)
                    if (Settings.Update_speed > 0)
                        sprite.DrawLights(layers, pos, 23, 8, Variation, camera.Zoom, 0, DrawFlag.None);
            }

            // animation sprite
            if (entity.Animation != null)
            {
                // The frame comes from the Animation field, so the animation pauses whenever
                // Update stops advancing it.
                IDrawSpriteEntity animation = entity.Animation.GetDrawSprite(entity.Animation.Sprite.GetAnimationFrame(Animation), Direction, ChunkDrawHelper.direction_sprite);
                animation.Draw(layers, pos, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.None);
                if (animation.Has_lights)
                    if (Settings.Update_speed > 0)
                        animation.DrawLights(layers, pos, 23, 8, Variation, camera.Zoom, 0, DrawFlag.None);
            }

            // Worker figures appear only when there are some and the camera is zoomed in past the
            // people drawing threshold.
            if (workers > 0)
                if (camera.Zoom >= Defaults.people_draw_zoom)
                    entity.Workers.Draw(camera, layers, this, workers);

            // Particles, like lights, are drawn only while the update speed is above zero.
            if (entity.Particles != null)
                if (Settings.Update_speed > 0)
                    for (int i = 0; i < entity.Particles.Length; i++)
                        entity.Particles[i].Draw(camera, layers, position, Direction, Variation, 1);

            mask?.Draw(layers[10], pos, Color.White, camera.Zoom, 0, DrawFlag.None);

            // The checks are in priority order: disabled, then missing storage, then missing
            // workers, then low efficiency. Only the first problem that matches is shown.
            if (!Enabled)
                WorldProblemIcons.General(this, camera, layers);
            else if (storage_problem)
                WorldProblemIcons.Storage(this, camera, layers);
            else if (!Settings.Workers.Full())
                WorldProblemIcons.People(this, camera, layers);
            else if (Settings.Update_speed / Settings.Speed < 1)
                WorldProblemIcons.Efficiency(this, camera, layers);

            // The day and night ambience entries are each added only when their sound entity is
            // set, both using the same strength.
            if (entity.Ambience_day.Entity != null)
                layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, entity.Ambience_strength);
            if (entity.Ambience_night.Entity != null)
                layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, entity.Ambience_strength);
        }

        /// <summary>
        /// Draws the ghost of the whole complex: this building, every expansion, the bridges and
        /// the roads.
        /// </summary>
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            DrawGhostSimple(camera, layers, color);
            for (int i = 0; i < Settings.Expansion.Count; i++)
                Settings.Expansion[i].DrawGhost(camera, layers, color);
            Settings.Bridges.DrawGhost(camera, layers, color);
            Settings.Roads.DrawGhost(camera, layers, color);
        }

        /// <summary>
        /// Draws only this building and its animation on layer 2, without expansions, bridges or
        /// roads.
        /// </summary>
        public void DrawGhostSimple(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);
            entity.Animation?.Draw(layers[2], Animation, Direction,
                Main.World.camera.WorldToScreen(position), color, camera.Zoom, ChunkDrawHelper.direction_sprite);
        }

        /// <summary>
        /// Tints the sprite and animation with the build mode colour. Only the workers and
        /// efficiency icons are shown here, not the disabled or storage ones.
        /// </summary>
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color col = GetBuildModeColor(this, build_id, this);
            Vector2 pos = camera.WorldToScreen(position);

            entity.Sprite?.GetDrawSprite(Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], pos, col, camera.Zoom, 0, 0);
            entity.Animation?.Draw(layers[23], Animation, Direction, pos, col, camera.Zoom, ChunkDrawHelper.direction_sprite);
            mask?.Draw(layers[10], pos, Color.White, camera.Zoom, 0, DrawFlag.None);

            if (!Settings.Workers.Full())
                WorldProblemIcons.People(this, camera, layers);
            else if (Settings.Update_speed / Settings.Speed < 1)
                WorldProblemIcons.Efficiency(this, camera, layers);
        }

        /// <summary>
        /// Draws each entrance node when entrances exist.
        /// </summary>
        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            if (entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Draw(camera, layer);
        }

        public void DrawUI(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions) { }

        /// <summary>
        /// Draws the map box using the entity's map colours and icons.
        /// </summary>
        public void DrawUIMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
            => MapUserUI.DrawUIMapBox(this, entity.Map_color_icon_back, entity.Map_color_icon_trim, entity.Map_icons, camera, layer, collisions);

        #endregion DRAWING

        /// <summary>
        /// Uses the same priority order as the icons in DoDraw. Low efficiency is split further: it
        /// shows the upkeep tooltip when world upkeep efficiency is below 1, and the tired tooltip
        /// otherwise.
        /// </summary>
        public void ShowTooltip()
        {
            if (!Enabled)
                ProblemTooltips.DisabledGeneral(this);
            else if (storage_problem)
                ProblemTooltips.Storage(this);
            else if (!Settings.Workers.Full())
                ProblemTooltips.People(this);
            else if (Settings.Update_speed / Settings.Speed < 1)
            {
                if (entity.GetWorldUpkeepEfficiency() < 1)
                    ProblemTooltips.Upkeep(this);
                else
                    ProblemTooltips.Tired(this);
            }
        }

        /// <summary>
        /// A water mask is also needed on water tiles when the entity defines one.
        /// </summary>
        protected override bool NeedsWaterMask()
        {
            return base.NeedsWaterMask() || (tile.Is_water && entity.Water_mask != null);
        }

        /// <summary>
        /// The forced worker validation, the upgrade recalculation and the city refresh all run
        /// before the Enabled check, so a disabled factory still keeps its setup and connections
        /// current.
        /// </summary>
        public override void Update()
        {
            if (Main.World.force_check_people)
                Settings.Workers.Validate();
            if (needs_recalculation)
                RecalculateUpgrades();
            if (city_dirty)
                AddToCities();
            if (!Enabled)
                return;
            if (Settings.Update_speed > 0)
                Animation = (Animation + Main.World.time.Frame_speed) % entity.Animation_loop;

            // Specialization is refreshed before progress and production so that this frame uses
            // current values.
            Settings.RecalculateSpecialization();
            UpdateProgress();
            Produce();

            walkers?.Update();
            animals?.UpdateSingleThread();
        }

        /// <summary>
        /// While paused, only pending city refreshes and animals are processed. Production and
        /// walkers are left alone.
        /// </summary>
        public void UpdatePaused()
        {
            if (city_dirty)
                AddToCities();
            animals?.UpdateSingleThread();
        }

        /// <summary>
        /// add expansion building
        /// </summary>
        public void AddExpansionBuilding(BuildItemSettings settings)
        {
            // The recalculation is deferred to the next Update through the flag.
            Settings.AddExpansionBuilding(settings);
            needs_recalculation = true;
        }

        /// <summary>
        /// remove expansion building
        /// </summary>
        public void RemoveExpansionBuilding(int id)
        {
            // Does nothing once the factory is destroyed.
            if (destroyed) return;

            Settings.Expansion.RemoveAt(id);

            // Renumbers the expansions after the removed one. Removing id 1 from four expansions
            // leaves three, and the former ids 2 and 3 become 1 and 2.
            for (; id < Settings.Expansion.Count; id++)
                Settings.Expansion[id].OverrideExpansionID(id);

            needs_recalculation = true;
        }

        /// <summary>
        /// The work happens on the next Update.
        /// </summary>
        public void RequestRecalculation() => needs_recalculation = true;

        #region PRODUCTION

        /// <summary>
        /// update the production process
        /// </summary>
        private void UpdateProgress()
        {
            // Production and bonus timers tick only while producing or when a new batch can start.
            // Production advances by Update_speed times the frame speed, and the bonus timer by
            // the frame speed divided by 60. Each finished bonus period removes one unit of
            // progress, recalculates bonus efficiency and refills bonus goods. The while loop
            // handles several periods that finish in a single frame.
            if (Producing || TryConsumeForBatch())
            {
                Settings.production_timer.Tick(Settings.Update_speed * Main.World.time.Frame_speed);
                Settings.bonus_timer.Tick(Main.World.time.Frame_speed / 60);
                while (Settings.bonus_timer.Finished)
                {
                    Settings.bonus_timer.progress--;
                    Settings.GetBonusEfficiency(true);
                    GetBonusFromCity();
                }
            }
            // The rest timer ticks even when production is stalled. Each completed period lowers
            // worker rest by one. When workers are short and connections exist, new workers are
            // looked for.
            Settings.rest_timer.Tick(Settings.Rest_speed * Main.World.time.Frame_speed);
            if (Settings.rest_timer.Finished)
            {
                int finished = Settings.rest_timer.GetFinishedTimes();
                Settings.Workers.ChangeRest(-finished);
                Settings.rest_timer.ResetGoal(finished);
                if (!Settings.Workers.Full() && cities.Count > 0)
                    FindWorkers();
            }

            // Update speed is recalculated once per efficiency period, not every frame.
            Settings.efficiency_timer.Tick(Main.World.time.Frame_speed / 60);
            if (Settings.efficiency_timer.Finished)
            {
                Settings.RecalculateUpdateSpeed();
                Settings.efficiency_timer.ResetGoal(Settings.efficiency_timer.GetFinishedTimes());
            }
        }

        /// <summary>
        /// find workers near the city
        /// </summary>
        private void FindWorkers()
        {
            // Only connections that have both a city and a storage supply workers. The counts are
            // summed and capped: 7 plus 5 with a limit of 10 gives 10.
            TryFindStorages();
            int count = 0;
            for (int i = 0; i < cities.Count; i++)
                if (cities[i].City != null)
                    if (cities[i].storage != null)
                        count += CityBuildingUser.FindWorkers(this, Settings.Workers, cities[i].City);
            workers = (byte)(MathHelper.Min(count, entity.Workers.Limit));
        }

        /// <summary>
        /// For every connection with a storage and a city, each worker container sends home the
        /// workers belonging to that city, with the container locked. Afterwards the factory tries
        /// to refill any shortfall.
        /// </summary>
        internal void SendWorkersBack()
        {
            if (cities.Count == 0) return;

            for (int i = 0; i < cities.Count; i++)
            {
                if (cities[i].storage != null)
                {
                    if (cities[i].City != null)
                        for (int j = 0; j < Settings.Workers.Containers.Length; j++)
                            lock (Settings.Workers.Containers[j])
                                Settings.Workers.Containers[j].SendHomeToRestByCity(cities[i].City.Global_id);
                }
            }

            if (!Settings.Workers.Full())
                FindWorkers();
        }

        /// <summary>
        /// send output goods to connected cities
        /// </summary>
        private void SendOutputToACity()
        {
            // For each output container, gathers the matching containers in city halls and in the
            // inputs of linked factories. They are sorted with ImportContainer.Bigger, and
            // everything available is pushed into them until nothing is left.
            if (cities.Count == 0) return;
            TryFindStorages();
            for (int i = 0; i < Settings.Output.Count; i++)
            {
                Container own = Settings.Output[i];
                GrowArray<ImportContainer> city = GetCityContainer(own.Goods, true);

                if (city.Count > 0)
                {
                    city.Sort(ImportContainer.Bigger);
                    for (int j = 0; j < city.Count; j++)
                    {
                        if (own.Available <= 0)
                            break;
                        own.TransferTo(city[j].container, own.Available);
                    }
                }
            }
        }

        /// <summary>
        /// get bonus goods from a city
        /// </summary>
        private void GetBonusFromCity()
        {
            // For each bonus container, the target is the requirement, raised to at least 1, times
            // 5. Goods are pulled only when the amount is at or below that target. Sources are
            // sorted with ImportContainer.Smaller, and each is asked for target times 5, stopping
            // once the target is reached. Requirement 2 gives a target of 10, so a container
            // holding 3 asks each source for 50. The sources are city halls and the outputs of
            // linked factories.
            if (cities.Count == 0) return;

            for (int i = 0; i < Settings.Bonus.Count; i++)
            {
                Container own = Settings.Bonus[i];
                GrowArray<ImportContainer> city = GetCityContainer(own.Goods, false);

                if (city.Count > 0)
                {
                    int min = (int)Settings.Bonus.GetRequirement(i);
                    if (min <= 0) min = 1;
                    min *= 5; // try to draw 5 times the bonus amount at a time

                    if (own.Amount <= min)
                    {
                        city.Sort(ImportContainer.Smaller);

                        for (int j = 0; j < city.Count; j++)
                        {
                            if (own.Amount >= min)
                                break;
                            city[j].container.TransferTo(own, min * 5);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// get input goods from a city
        /// </summary>
        private void GetInputFromACity()
        {
            // Works like GetBonusFromCity but for input containers, and first tries to find any
            // missing storages.
            if (cities.Count == 0) return;
            TryFindStorages();
            for (int i = 0; i < Settings.Input.Count; i++)
            {
                Container own = Settings.Input[i];
                GrowArray<ImportContainer> city = GetCityContainer(own.Goods, false);

                if (city.Count > 0)
                {
                    int min = (int)Settings.Input.GetRequirement(i);
                    if (min <= 0) min = 1;
                    min *= 5; // try to draw 5 times the requirement amount at a time

                    if (own.Amount <= min)
                    {
                        city.Sort(ImportContainer.Smaller);

                        for (int j = 0; j < city.Count; j++)
                        {
                            if (own.Amount >= min)
                                break;
                            city[j].container.TransferTo(own, min * 5);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// get all city containers with the goods that are connected
        /// </summary>
        private GrowArray<ImportContainer> GetCityContainer(Entity.GoodsEntity entity, bool input)
        {
            // Only connections with a storage contribute. For a city hall, this takes the hall's
            // container for the goods together with its stats. For a linked factory, the input
            // flag chooses between that factory's Input and Output container, and a goods id of -1
            // is skipped. The parameter named entity hides the field inside this method.
            GrowArray<ImportContainer> pairs = new(cities.Count);

            for (int i = 0; i < cities.Count; i++)
            {
                if (cities[i].storage != null)
                {
                    //from city to city
                    CityHallUser hall = cities[i].City;
                    if (hall != null)
                    {
                        Container cont = hall.GetGoodsContainer(entity);
                        if (cont != null)
                            pairs.Add(new(cont, hall.Goods_stats));
                    }
                    else
                    {
                        //from factory to factory
                        FactoryUser other = cities[i].storage as FactoryUser;
                        if (other != null)
                        {
                            if (input)
                            {
                                int c = other.Settings.Input.GetContainerCollection().GetContainerID(entity);
                                if (c != -1)
                                    pairs.Add(new(other.Settings.Input[c]));
                            }
                            else
                            {
                                int c = other.Settings.Output.GetContainerCollection().GetContainerID(entity);
                                if (c != -1)
                                    pairs.Add(new(other.Settings.Output[c]));
                            }
                        }
                    }
                }
            }

            return pairs;
        }

        /// <summary>
        /// try remove storage if it is in the array
        /// </summary>
        public void TryRemoveStorage(IStorage storage)
        {
            // Stops at the first match. It tells the storage to drop this factory and clears the
            // slot, but keeps the connection entry so that TryFindStorages can fill it again
            // later.
            for (int i = 0; i < cities.Count; i++)
            {
                if (cities[i].storage == storage)
                {
                    storage.RemoveBuilding(this);
                    cities[i].storage = null;
                    return;
                }
            }
        }

        /// <summary>
        /// produce goods
        /// </summary>
        private void Produce()
        {
            // For each finished production period, the batch counter advances, outputs are
            // produced, and the inputs for the next batch are consumed or the factory stalls. A
            // walker spawn is attempted for each batch. Output is sent and power updated every
            // frame, even when no batch finished.
            while (Settings.production_timer.Finished)
            {
                batch = (byte)((batch + 1) % 256);
                ProduceBatch();
                TryConsumeForBatch();

                if (walkers != null)
                    SpawnWalkers();
            }

            SendOutputToACity();
            Settings.Power.Update(1);
        }

        /// <summary>
        /// spawn a random walker on a random walker spawning node
        /// </summary>
        private void SpawnWalkers()
        {
            // Each expansion first tries to spawn with no target. Then, when stations and walker
            // types exist, a number built from time values and the walker count picks a station
            // and either the main building or an expansion. With 2 expansions and a number of 7, 7
            // % 3 = 1 picks an expansion, and 7 % 2 = 1 selects which one.
            for (int i = 0; i < Settings.Expansion.Count; i++)
                Settings.Expansion[i].TrySpawnWalker(this, null);

            if (Settings.Stations.Count == 0) return;
            if (entity.Walkers == null) return;

            int random = (int)Main.World.time.Second_factor * 364 + Main.World.time.Seconds_passed + walkers.Count;

            int entity_id = random % (Settings.Expansion.Count + 1);
            StationUser randomStation = Settings.Stations[random % Settings.Stations.Count];

            // An index equal to the expansion count stands for the main building itself.
            if (entity_id == Settings.Expansion.Count)
            {
                TrySpawnWalker(randomStation, random);
                return;
            }

            PopWorkerEntity popWorker = entity.Walkers[random % entity.Walkers.Length].Entity;
            Settings.Expansion[random % Settings.Expansion.Count]
                .TrySpawnWalker(randomStation, popWorker);
        }

        /// <summary>
        /// try spawn a walker at a specific entrance
        /// </summary>
        public void TrySpawnWalker(WorldUser target, int random)
        {
            // Starts at the entrance chosen by random and moves to the next index until it finds
            // one with connections. With 3 entrances and random 4, it checks index 1, then 2, then
            // 0. If none are connected, no walker is added.
            if (entity.Walkers == null || entrances == null)
                return;

            int notSearched = 0;
            while (notSearched < entrances.Length)
            {
                if (entrances[random % entrances.Length].Connections > 0)
                    break;
                notSearched++;
                random++;
            }
            if (notSearched == entrances.Length) return;
            // The walker type comes from the same, possibly advanced, random value.
            walkers.Add(entrances[random % entrances.Length], target, entity.Walkers[random % entity.Walkers.Length].Entity);
        }

        /// <summary>
        /// check if goods can be consumed and is space for enough output
        /// else, set production to stop
        /// </summary>
        private bool TryConsumeForBatch()
        {
            // Short inputs are first pulled from connections. If inputs are still short or the
            // outputs lack room, progress is set to -1, which marks the factory as stalled. A
            // stalled progress is reset to 0 before inputs are consumed, so the next batch starts
            // from zero rather than from -1. Bonus goods are pulled only when MissingBonus returns
            // false.
            if (!Settings.Input.MeetsRequirements())
                GetInputFromACity();
            if (!Settings.Input.MeetsRequirements() || !Settings.Output.HasCapacityForProduction())
            {
                Settings.production_timer.progress = -1;
                return false;
            }
            if (Settings.production_timer.progress < 0f)
                Settings.production_timer.progress = 0;
            Settings.Input.Consume();
            if (!Settings.MissingBonus())
                GetBonusFromCity();

            return true;
        }

        /// <summary>
        /// generate new batch
        /// </summary>
        private void ProduceBatch()
        {
            // Resets the production timer goal and then adds one batch of output.
            Settings.production_timer.ResetGoal();
            Settings.Output.Produce();
        }

        #endregion PRODUCTION

        #region CITIES

        public void FillInputs() => Settings.Input.Fill();
        public void ClearOutputs() => Settings.Output.Clear();

        /// <summary>
        /// A snapshot of a source container. Percentage is read at construction, so sorting uses
        /// the fill level at the time the list was collected. stats is the city hall's goods stats
        /// and is null for a factory source.
        /// </summary>
        private readonly struct ImportContainer
        {
            public readonly Container container;
            public readonly GoodsStatsCollection stats;
            public float Percentage { get; private init; }

            public ImportContainer(Container container, GoodsStatsCollection stats = null)
            {
                this.container = container;
                this.stats = stats;
                Percentage = container.Percentage;
            }

            /// <summary>
            /// Predicates that compare the fill percentages of two entries, passed to
            /// GrowArray.Sort.
            /// </summary>
            public static bool Smaller(ImportContainer a, ImportContainer b) => a.Percentage > b.Percentage;
            public static bool Bigger(ImportContainer a, ImportContainer b) => a.Percentage < b.Percentage;
        }

        #endregion CITIES

        #region ADD/REMOVE

        /// <summary>
        /// Assigns a global id only when none was loaded. A dummy entity stops after the entrances
        /// are set, which skips the city link, the threshold count and the upkeep handling.
        /// Otherwise the built count goes up, the HUD upkeep is lowered when enabled, and world
        /// upkeep is removed when disabled.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            tile.AddChunkUI(this);

            if (Global_id == -1)
                Global_id = Main.World.factories.Add(this);

            // This branch already requires People_loaded, so the third argument is 128 here.
            if (GameSettings.People_loaded && entity.Max_walkers > 0)
                walkers = new(walker_nodes, entity.Max_walkers, GameSettings.People_loaded ? 128 : 0);

            SetEntrances();
            if (entity.Dummy) return;

            city_dirty = true;

            lock (Main.World.threshold.Factories)
            {
                Main.World.threshold.Factories[entity.Threshold_id].Built++;
                if (Enabled)
                    UIPresets.HudInfo.HudInfoUI.upkeep_factories -= entity.Upkeep_coins_cost;
            }
            if (!Enabled)
                entity.RemoveWorldUpkeep();
        }

        /// <summary>
        /// Removal particles are generated before the roads are cleared and the expansions
        /// destroyed, because GenerateRemoveParticles reads both. For non-dummy entities, the
        /// threshold count and the HUD upkeep are reversed.
        /// </summary>
        protected override void DoDestroy()
        {
            for (int i = 0; i < Settings.Stations.Count; i++)
                Settings.Stations[i].DirtyOtherStations();

            RemoveFromCities();
            walker_nodes?.Destroy();
            walkers?.Destroy();
            animals?.Destroy();
            GenerateRemoveParticles();
            base.DoDestroy();
            tile.RemoveChunkUI(this);
            Main.World.factories.RemoveAt(Global_id);

            for (int i = 0; i < Settings.Expansion.Count; i++)
                Settings.Expansion[i].Destroy();
            Settings.Workers.SendBackHome();

            Settings.Roads.Clear();
            Settings.Bridges.Destroy();
            Settings.Power.Detatch();

            // Undoes the built count and upkeep that OnCreate applied, so both must keep the same
            // dummy and Enabled checks.
            if (!entity.Dummy)
            {
                lock (Main.World.threshold.Factories)
                {
                    Main.World.threshold.Factories[entity.Threshold_id].Built--;
                    if (Enabled)
                        HudInfoUI.upkeep_factories += entity.Upkeep_coins_cost;
                }
                if (Enabled)
                    Cost_entity?.RemoveWorldUpkeep();
            }

            Main.World.Problems.Efficiency.Unregister(this);
            Main.World.Problems.People.Unregister(this);
            Main.World.Problems.Connection.Unregister(this);

            // When the entity names a deposit, a new DepositUser is built and placed on the tile
            // that is being freed.
            if (entity.Dummy || entity.Deposit.Entity == null)
                return;

            BuildItemSettings settings = BuildStructure.StructureSettings(tile,
                entity.Deposit.Entity, Direction, 0, true, false);
            DepositUser temp = new(tile, settings);
            settings.tile.SetUser(temp);
        }

        private void SetEntrances() => entrances = GetEntrances(walker_nodes);

        /// <summary>
        /// Destroys each entrance node and leaves the field null.
        /// </summary>
        private void ClearEntrances()
        {
            if (entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Destroy();
            entrances = null;
        }

        /// <summary>
        /// select the factory ui
        /// </summary>
        public override void OnSelect()
        {
            // Opens FactoryUI only when no UI is already open for this factory, then switches the
            // build HUD to its selection list.
            base.OnSelect();
            if (!Main.World.UIOpen(this))
                Main.World.UIAdd(new(instance => FactoryUI.Get(instance, this), this));
            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
        }

        public override void OnDeselect()
        {
            base.OnDeselect();
            Main.World.UIRemove(this);
        }

        public ITransferPoint GetGoodsTransfer() => this;

        #endregion ADD/REMOVE

        #region GOODS AND PEOPLE

        /// <summary>
        /// rolls the settings into determined values, also recalculates all capacity stuff
        /// </summary>
        private void RecalculateUpgrades()
        {
            // Road info is removed and then added again. Settings.Recalculate returns a snapshot
            // of the old values. City capacity for the new settings is added first and the old
            // capacity is then subtracted, so each city gets the net change: output capacity going
            // from 100 to 150 gives +150 - 100 = +50.
            RemoveFromRoads();
            AddToRoads();
            needs_recalculation = false;
            OldFactorySettings previous = Settings.Recalculate(); // setting rebuild

            // add
            goods_transfer = new(Settings.Input, Settings.Output, Settings.Bonus);
            for (int i = 0; i < cities.Count; i++)
                if (cities[i].City != null)
                    UpdateCityCapacity(cities[i].City, true);

            // remove
            for (int i = 0; i < cities.Count; i++)
                if (cities[i].City != null)
                    UpdateCityCapacity(previous, cities[i].City, false);
        }

        #endregion GOODS AND PEOPLE

        #region BRIDGES AND ROADS

        public void AddBridge(BridgeData bridge)
        {
            // Road data is set up again after every bridge is added.
            Settings.Bridges.Add(bridge);
            Settings.Bridges.InitialiseRoadData();
        }

        public void RemoveBridge(BridgeData bridge) => Settings.Bridges.Remove(bridge);

        public override ContextTemplate GetContextControl()
        => new FactoryContext(this);

        #endregion BRIDGES AND ROADS

        #region STATIONS

        public void AddStation(StationUser user) => Settings.Stations.Add(user);

        public void RemoveStation(StationUser user) => Settings.Stations.Remove(user);

        #endregion STATIONS

        public void GenerateRemoveParticles()
        {
            for (int i = 0; i < Settings.Bridges.Count; i++)
                Build.RemoveBridge.GenerateParticles(Settings.Bridges[i]);
            // Settings.Roads can have empty slots. i walks the slots and j counts filled ones
            // until count is reached. With count 2 and slots [null, a, null, b], the loop stops
            // after b.
            for (int i = 0, j = 0; j < Settings.Roads.count; i++)
            {
                if (Settings.Roads[i] == null) continue;
                j++;
                BuildStructure.GenerateRemoveParticles(Settings.Roads[i].tile);
            }
            for (int i = 0; i < Settings.Expansion.Count; i++)
                BuildStructure.GenerateParticles(Settings.Expansion[i].entity,
                    Settings.Expansion[i].tile, Settings.Expansion[i].Direction, Defaults.particle_remove);
            BuildStructure.GenerateParticles(entity, tile, Direction, Defaults.particle_remove);
        }

        /// <summary>
        /// Also requires the world limitation that allows factories to be destroyed.
        /// </summary>
        public override bool CanDestroy() => base.CanDestroy() && Main.World.Limitations.D_factories;

        protected override Type GetEntityType() => typeof(FactoryEntity);

        #region ROADS

        /// <summary>
        /// Both build a RoadInfoFinder over every road returned by GetRoads. add_info is passed to
        /// each Add.
        /// </summary>
        public void AddToRoads() => GetFinder(true).Populate();

        public void RemoveFromRoads() => GetFinder(false).Remove();

        public RoadInfoFinder GetFinder(bool add_info)
        {
            RoadInfoFinder finder = new(this);
            GrowArray<IRoadUser> all = GetRoads(this);
            for (int i = 0; i < all.Count; i++)
                finder.Add(all[i], add_info);
            return finder;
        }

        #endregion ROADS

        public override void UpdateControl()
        {
            // Direction and variation are captured before the base update, so entrances are
            // rebuilt only when one of them changed and entrances already existed.
            byte direction = Direction;
            int variation = Variation;
            base.UpdateControl();
            if (direction != Direction || variation != Variation)
                if (entrances != null)
                {
                    ClearEntrances();
                    SetEntrances();
                }
        }

        /// <summary>
        /// Ignores a repeated state unless after_load is true. During a load, the main building's
        /// upkeep is already counted, so only the expansions' upkeep is applied. Enabling adds
        /// world upkeep and subtracts from the HUD total; disabling does the reverse, and
        /// recalculates the update speed first on a normal toggle.
        /// </summary>
        public void Enable(bool enable, bool after_load)
        {
            if (enable == Enabled && !after_load) return; // do not enable or disable twice
            Settings.InvalidateSpecialization(); // force update people every tick
            Enabled = enable;
            if (enable)
            {
                if (!after_load) // the factories will count the upkeep at load anyway
                {
                    Cost_entity.AddWorldUpkeep();
                    lock (Main.World.threshold.Factories)
                        HudInfoUI.upkeep_factories -= entity.Upkeep_coins_cost;
                }
                for (int i = 0; i < Settings.Expansion.Count; i++) // this one is counted manually
                {
                    Settings.Expansion[i].Cost_entity.AddWorldUpkeep();
                    lock (Main.World.threshold.Factories)
                        HudInfoUI.upkeep_factories -= Settings.Expansion[i].Cost_entity.Upkeep_coins_cost;
                }
            }
            else
            {
                if (!after_load) // the factories will count the upkeep at load anyway
                {
                    Settings.RecalculateUpdateSpeed();
                    Cost_entity.RemoveWorldUpkeep();
                    lock (Main.World.threshold.Factories)
                        HudInfoUI.upkeep_factories += entity.Upkeep_coins_cost;
                }
                for (int i = 0; i < Settings.Expansion.Count; i++) // this one is counted manually
                {
                    Settings.Expansion[i].Cost_entity.RemoveWorldUpkeep();
                    lock (Main.World.threshold.Factories)
                        HudInfoUI.upkeep_factories += Settings.Expansion[i].Cost_entity.Upkeep_coins_cost;
                }
            }
        }

        #region CITIES

        /// <summary>
        /// Adds each worker container's tired count to waiting at the index of that container's
        /// worker type. The caller's array must cover every type index.
        /// </summary>
        public void AddWaiting(int[] waiting)
        {
            for (int i = 0; i < Settings.Workers.Types.Length; i++)
                waiting[Settings.Workers.Types[i]] += Settings.Workers.Containers[i].GetTired();
        }

        public void MarkForCityUpdate() => city_dirty = true;

        /// <summary>
        /// Reverses every connection. The storage drops this factory; for a factory link, that
        /// factory's RemoveBuilding removes its own matching entry. Each city loses this factory,
        /// its capacity and its attractiveness. The list is then emptied and any storage problem
        /// registration is cleared.
        /// </summary>
        public void RemoveFromCities()
        {
            for (int i = 0; i < cities.Count; i++)
            {
                if (cities[i].storage != null)
                    cities[i].storage.RemoveBuilding(this);
                if (cities[i].City != null)
                {
                    lock (cities[i].City.factories)
                        cities[i].City.factories.Remove(this);
                    UpdateCityCapacity(cities[i].City, false);
                    cities[i].City.attractiveness -= entity.Attractiveness;
                }
            }
            cities.Clear();
            if (storage_problem)
            {
                Main.World.Problems.Storage.Unregister(this);
                storage_problem = false;
            }
        }

        /// <summary>
        /// adds or removes city capacity
        /// </summary>
        public void UpdateCityCapacity(CityHallUser city, bool positive) =>
            UpdateCityCapacity(new(Settings), city, positive);

        /// <summary>
        /// adds or removes city capacity
        /// </summary>
        public static void UpdateCityCapacity(OldFactorySettings settings, CityHallUser city, bool positive)
        {
            // Adds or subtracts the capacity of every input and output container, skipping
            // collections that are null or not valid.
            if (settings.Input != null && settings.Input.Valid)
                for (int i = 0; i < settings.Input.Count; i++)
                    city.AddGoodsCapacityFlat(settings.Input[i].Goods, positive ?
                        settings.Input[i].Capacity : -settings.Input[i].Capacity);

            if (settings.Output != null && settings.Output.Valid)
                for (int i = 0; i < settings.Output.Count; i++)
                    city.AddGoodsCapacityFlat(settings.Output[i].Goods, positive ?
                        settings.Output[i].Capacity : -settings.Output[i].Capacity);
        }

        public void AddToCities()
        {
            // The flag is cleared before the rebuild, which always starts from an empty list.
            city_dirty = false;
            RemoveFromCities();
            SearchForCities();
        }

        public void SearchForCities()
        {
            // search adjacent grid
            GrowArray<IRoadUser> all = GetRoads(null);
            // First pass: links made through roads adjacent to the building.
            for (int i = 0; i < all.Count; i++)
                TryAddCityByRoad(all[i]);

            // searching actual connections
            if (Settings.Roads.count > 0)
                for (int i = 0; i < Settings.Roads.Capacity; i++)
                    if (Settings.Roads[i] != null)
                    {
                        SearchForCitiesByTile(Settings.Roads[i].tile.ConnectionLeft);
                        SearchForCitiesByTile(Settings.Roads[i].tile.ConnectionTop);
                        SearchForCitiesByTile(Settings.Roads[i].tile.ConnectionRight);
                        SearchForCitiesByTile(Settings.Roads[i].tile.ConnectionBottom);
                    }

            // bool check
            bool storage = false;
            // Connections without a storage count as a problem. An empty list gives no problem,
            // and the factory registers or unregisters only when the state changes.
            for (int i = 0; i < cities.Count; i++)
                if (cities[i].storage == null)
                {
                    storage = true;
                    break;
                }
            if (storage != storage_problem)
            {
                storage_problem = storage;
                if (storage_problem)
                    Main.World.Problems.Storage.Register(this);
                else
                    Main.World.Problems.Storage.Unregister(this);
            }
        }

        private void SearchForCitiesByTile(TileUser tile)
        {
            // A road on the tile takes priority. Without one, a factory occupying the tile is
            // linked, unless it is this same factory.
            if (tile.GetRoadUser() is IRoadUser road)
                TryAddCityByRoad(road);
            else if (tile.objects.Locked is FactoryUser fac)
                if (fac != this)
                    AddFactoryConnection(fac);
        }

        private void AddFactoryConnection(FactoryUser factory)
        {
            // The link is made in both directions. A adds B and calls B, B adds A and calls A, and
            // A then finds B already listed and stops. Factory entries have no City, so no
            // capacity or attractiveness is applied for them.
            if (cities.Find(_connection => _connection.storage == factory) == -1) // they can only have one connect per network
            {
                cities.Add(new(null));
                cities.Last.storage = factory;
                factory.AddFactoryConnection(this);
            }
        }

        private void TryAddCityByRoad(IRoadUser road)
        {
            // A road owned by another factory creates a factory link instead of a city link.
            if (road.Get_select_user is FactoryUser fac && fac != this)
            {
                lock (cities)
                    AddFactoryConnection(fac);
                return;
            }
            WorldUser uTile = road.Get_select_user;
            if (uTile is not CityHallUser city) return;

            // add into list
            lock (cities)
            {
                // get index
                int index = cities.Find(_connection => _connection.City == city);
                // A city is added only once. The first time, it gets this factory's capacity, its
                // factory list entry and its attractiveness.
                if (index == -1)
                {
                    index = cities.Count;
                    cities.Add(new(city));
                    UpdateCityCapacity(city, true);
                    lock (city.factories)
                        city.factories.AddSingle(this);
                    city.attractiveness += entity.Attractiveness;
                }
                // Once a storage is known for this city, the search stops. Otherwise the first
                // storage on the road that accepts this building becomes the storage.
                if (cities[index].storage != null) return;

                // storage
                for (int i = 0; i < road.Storage.Count; i++)
                    if (road.Storage[i].User.AddBuilding(this))
                    {
                        cities[index].storage = road.Storage[i].User;
                        return;
                    }
            }
        }

        private void TryFindStorages()
        {
            // A single missing storage triggers one full SearchForCities, and the loop then stops.
            for (int i = 0; i < cities.Count; i++)
                if (cities[i].storage == null)
                {
                    SearchForCities();
                    break;// let's not search several times
                }
        }

        /// <summary>
        /// Factories never accept registration as a storage user, so links between factories are
        /// made only through AddFactoryConnection.
        /// </summary>
        bool IStorage.AddBuilding(IStorageUser user) => false; // do not register factories to other factories, use city halls
        IStorageUser[] IStorage.GetArray() => null;

        /// <summary>
        /// Only factory users are handled. It removes the first entry whose storage is that
        /// factory.
        /// </summary>
        void IStorage.RemoveBuilding(IStorageUser user)
        {
            if (user is FactoryUser temp)
                for (int i = 0; i < cities.Count; i++)
                {
                    if (cities[i].storage == user)
                    {
                        cities.RemoveAt(i);
                        break;
                    }
                }
        }

        #endregion CITIES

        #region SAVING

        /// <summary>
        /// The write order here must match the read order in SetData: type byte, base data,
        /// settings, a zero float, animation, id, enabled flag.
        /// </summary>
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)UserID.Factory;
            base.GetData(header, stream);
            Settings.GetData(header, stream);
            stream += 0f;
            stream += Animation;
            stream += Global_id;
            stream += Enabled;
        }

        public override void GetDataCustom(SavingHeader header, SavingStream stream) => Settings.GetDataCustom(header, stream);

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // The type byte is read and discarded, as is the float that follows the settings.
            _ = (UserID)(byte)stream;
            base.SetData(header, stream);
            entity = base.entity as FactoryEntity;

            Settings = new FactorySettings(this);
            Settings.SetData(header, stream);

            _ = (float)stream;
            Animation = (float)stream;
            // A saved value that is zero, not a normal number or negative becomes 0. Any other
            // value is wrapped into the loop: 95 with a loop of 40 becomes 15.
            if (entity.Animation != null)
            {
                if (!float.IsNormal(Animation) || Animation < 0)
                    Animation = 0;
                else Animation %= entity.Animation.Animation_loop;
            }
            Global_id = (int)stream;

            // Registers the factory at its saved id, so OnCreate keeps that id instead of adding a
            // new one.
            Main.World.factories.Add(this, Global_id);

            // Saves older than 0.2.0 have no enabled flag, so Enabled keeps its prior value.
            if (header.version < new STVisual.Utility.Version(0, 2, 0))
                return;
            Enabled = (bool)stream;
        }

        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            // Rebuilds the people transfer, then loads the custom settings data.
            people_transfer = new(this);

            Settings.SetDataCustom(header, stream);

            // Reapplies the disabled state with after_load set, which adjusts only the expansions'
            // upkeep and the specialization.
            if (!Enabled) // disable has to follow reload after settings
                Enable(false, true);
        }

        #endregion SAVING
    }
}
