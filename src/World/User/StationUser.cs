/*
 * Models a train station in the world. It links to one neighbouring transfer point (a city hall,
 * factory, distribution center, warehouse or other) and owns its platforms, decorations, bridges
 * and the train routes that stop there. Update attaches to an adjacent transfer point when
 * unattached and drops the attachment once that building is destroyed. Once per game second it
 * also spreads waiting people across the platforms. Attach and Detatch keep the attachment,
 * walking entrances, road registrations, problem lists and linked routes in step, and building or
 * removing child pieces reruns connection checks, problem counts and fuel storage. Saving stores
 * linked buildings by position and loading relinks them by looking up those positions, so
 * GetDataCustom and SetDataCustom must keep the same field order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.Walkers;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using System.Text;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.User
{
    public class StationUser : StructureUser, IBridgeHolder, ISelectable, IWorldUserInfo, IUIDrawUser
    {
        /// <summary>
        /// Typed view of the build entity. It is set from the build settings, or during loading
        /// from the base entity after base.SetData.
        /// </summary>
        public StationEntity entity;
        /// <summary>
        /// Left null by the parameterless constructor until SetDataCustom creates it, which is why
        /// Attach, Detatch and GetFinder check it for null.
        /// </summary>
        public DynamicArray<StationPlatformUser> platforms;
        /// <summary>
        /// Decorations parented to this station; created with capacity 1, and on load with at least
        /// 1 even when the save holds none.
        /// </summary>
        public GrowArray<ManMadeDecorUser> man_made;
        /// <summary>
        /// Also null after the parameterless constructor until BridgeDataExtension.SetData fills it
        /// during loading.
        /// </summary>
        public GrowArray<BridgeData> bridges;

        /// <summary>
        /// Index in Main.World.stations; -1 means not yet registered. OnCreate uses this to decide
        /// whether to add the station, and FindConnectionProblems uses it to skip reporting.
        /// </summary>
        public int Global_id { get; private set; }
        /// <summary>
        /// Link from the world's station name registry. Several stations can hold the same link,
        /// and MakeDirty and Compare rely on that sharing.
        /// </summary>
        public NameLink<StationUser> Name { get; private set; }

        /// <summary>
        /// The station body always counts as connecting, unlike platforms, decorations and bridges,
        /// whose flags ConnectionsOnBuild and ConnectionsOnRemove recompute.
        /// </summary>
        public bool Connects 
        {
            get => true;
            set { }
        }

        /// <summary>
        /// Particles are drawn only while the station is attached to a transfer point.
        /// </summary>
        protected override bool draw_particles => attached != null;

        /// <summary>
        /// Adds one for the station building itself; for example 3 platforms, 1 bridge and no
        /// decorations gives 5.
        /// </summary>
        public int Buildings => platforms.Count + bridges.Count + man_made.Count + 1;

        public WorldUser User => this;

        public WorldUser Get_select_user => this;

        /// <summary>
        /// Returns a copy taken under the routes lock, so callers can iterate it while LinkRoute or
        /// UnlinkRoute change the live list from another thread.
        /// </summary>
        public GrowArrayRead<TrainData.TrainRoute> Routes
        {
            get
            {
                lock (routes)
                {
                    TrainData.TrainRoute[] data = routes.ToArray();
                    return new GrowArrayRead<TrainData.TrainRoute>(data, data.Length);
                }
            }
        }

        public IPeopleTransfer People_transfer => people_transfer;

        /// <summary>
        /// Goods always go through the attachment, so this is null while unattached.
        /// </summary>
        public IGoodsTransfer Goods_transfer => attached != null ? attached.Goods_transfer : null;

        public bool Needs_connection => false;

        /// <summary>
        /// The single transfer point this station serves, null when unattached. Detatch sets it to
        /// null under lock(this) before tearing down the links.
        /// </summary>
        private ITransferPoint attached;
        /// <summary>
        /// For a city hall this is a PeopleTransferCity created by this station; for other
        /// attachments it is the attachment's own transfer; it is null after Detatch.
        /// </summary>
        private IPeopleTransfer people_transfer;
        /// <summary>
        /// Written with the station; saves that predate the field keep the default true.
        /// </summary>
        public bool refuel = true;
        /// <summary>
        /// Set by Attach and ConnectionValid and cleared by Detatch; both draw paths use it to show
        /// the connection problem icon.
        /// </summary>
        public bool Has_valid_connection;
        /// <summary>
        /// Starts true so the first Update with a city attachment computes route data; MakeDirty
        /// sets it and Update clears it after recalculating.
        /// </summary>
        private bool dirty = true;
        /// <summary>
        /// Train routes stopping here, guarded by lock(routes) in LinkRoute, UnlinkRoute and
        /// Routes.
        /// </summary>
        private GrowArray<TrainData.TrainRoute> routes;

        /// <summary>
        /// Walking nodes built from the attachment's walker nodes. They are destroyed in Detatch,
        /// and rebuilt for a city hall when the direction or variation changes.
        /// </summary>
        public WalkingNode[] entrances;
        /// <summary>
        /// Combined storage of the connected platforms, rebuilt by RecalculateStorage; null when no
        /// connected platform has storage.
        /// </summary>
        public ContainerCollection fuel;

        /// <summary>Do not use! Needed to be public for time load.</summary>
        public StationUser()
        {
            // Loading path: the real id comes from SetData, and platforms and bridges are only
            // created later by SetDataCustom.
            Global_id = -1;
            routes = new GrowArray<TrainData.TrainRoute>(8);
            man_made = new GrowArray<ManMadeDecorUser>(1);
        }

        /// <summary>
        /// Builds a new station. When the build settings carry a transfer point in buffer, it
        /// attaches right away and is named after that building; dummy builds get an empty name
        /// instead.
        /// </summary>
        public StationUser(TileUser tile, BuildItemSettings settings) : base(tile, settings)
        {
            entity = (StationEntity)settings.entity;
            platforms = new DynamicArray<StationPlatformUser>(8);
            man_made = new GrowArray<ManMadeDecorUser>(1);
            bridges = new GrowArray<BridgeData>(2);
            routes = new GrowArray<TrainData.TrainRoute>(8);
            ITransferPoint attachment = settings.buffer as ITransferPoint;

            if (attachment != null)
            {
                Attach(attachment);
                Has_valid_connection = true;

                if (settings.dummy)
                {
                    Name = new("", this);
                }
                else
                {
                    SetNameBasedOnAttached();
                }
            }

            // Registration into Main.World.stations happens in OnCreate, which checks for this -1.
            Global_id = -1;
        }

        /// <summary>
        /// Shows at most one problem icon, and a missing connection takes precedence over a city
        /// worker shortage.
        /// </summary>
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);

            if (!Has_valid_connection)
            {
                WorldProblemIcons.Connection(this, camera, layers);
            }
            else if (people_transfer is PeopleTransferCity city && city.Workers_problem)
            {
                WorldProblemIcons.People(this, camera, layers);
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color color = GetBuildModeColor(this, build_id, this);
            Vector2 screen_pos = camera.WorldToScreen(position);

            // While placing residential buildings (not removing), the tint switches to the
            // positive influence colour when the selection's parent is the city hall this station
            // serves.
            if (build_id == BuildID.ResidentialBuilding &&
                !Main.World.build_data.Remove_mode &&
                attached is CityHallUser &&
                Main.World.selected.User_parent == attached)
            {
                color = BuildData.Color_world_influence_positive;
            }

            if (entity.Sprite != null)
            {
                entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[(int)DrawLayers.EntityMiddle], screen_pos, color, camera.Zoom);
            }

            if (!Has_valid_connection)
            {
                WorldProblemIcons.Connection(this, camera, layers);
            }
            else if (people_transfer is PeopleTransferCity city && city.Workers_problem)
            {
                WorldProblemIcons.People(this, camera, layers);
            }
        }

        /// <summary>
        /// Does nothing before an attachment has created entrances.
        /// </summary>
        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            if (entrances != null)
            {
                for (int i = 0; i < entrances.Length; i++)
                {
                    entrances[i].Draw(camera, layer);
                }
            }
        }

        /// <summary>
        /// The branches are exclusive. An unattached station only tries to attach, and a station
        /// whose attachment was destroyed only detaches, so waiting counts refresh from the next
        /// Update on.
        /// </summary>
        public override void Update()
        {
            if (attached == null)
            {
                TryAttach();
            }
            else if (attached.Get_user.destroyed)
            {
                Detatch();
            }
            else if (people_transfer is PeopleTransferCity city)
            {
                // The people problem is registered or unregistered only when the workers flag
                // changes across city.Update, giving the problem list one call per transition.
                bool before = city.Workers_problem;
                city.Update();

                if (before != city.Workers_problem)
                {
                    if (city.Workers_problem)
                    {
                        Main.World.Problems.People.Register(this);
                    }
                    else
                    {
                        Main.World.Problems.People.Unregister(this);
                    }
                }

                // Route data and indirect paths are recomputed once per dirty period; LinkRoute,
                // UnlinkRoute, Attach and MakeDirty calls from stations sharing the name set the
                // flag.
                if (dirty)
                {
                    city.CalculateRouteData();
                    city.CalculateIndirectPaths();
                    dirty = false;
                }

                // Once per game second the platform counters are rebuilt from zero, using each
                // worker container's size indexed by person type.
                if (Main.World.time.New_second)
                {
                    ClearPeople();

                    for (int i = 0; i < city.workers.Length; i++)
                    {
                        UpdatePeople((byte)i, city.workers[i].Count);
                    }
                }
            }
            else if (Main.World.time.New_second)
            {
                ClearPeople();
                // One slot per person type in the game data. Factories and distribution centers
                // add their waiting counts into it; any other attachment leaves it all zero, so
                // only ClearPeople has an effect.
                int[] waiting = new int[Main.data.People.Length];

                if (attached is FactoryUser factory)
                {
                    factory.AddWaiting(waiting);
                }
                else if (attached is DistributionCenterUser distribution)
                {
                    distribution.AddWaiting(waiting);
                }
                
                for (int i = 0; i < waiting.Length; i++)
                {
                    UpdatePeople((byte)i, waiting[i]);
                }
            }
        }

        /// <summary>
        /// Zeroes every per-type waiting counter on every platform; used before each recount and
        /// when detaching.
        /// </summary>
        private void ClearPeople()
        {
            for (int i = 0; i < platforms.Count; i++)
            {
                for (int j = 0; j < platforms[i].waiting.Length; j++)
                {
                    platforms[i].waiting[j] = 0;
                }
            }
        }

        /// <summary>
        /// Spreads half of count over the platforms: an even share capped at 255 per platform
        /// first, then the rest one at a time starting from platform 0. Example: count 7 with 2
        /// platforms halves to 3, each platform gets 1, and the leftover 1 goes to platform 0,
        /// giving 2 and 1.
        /// </summary>
        private void UpdatePeople(byte id, int count)
        {
            // With no people or no platforms there is nothing to spread, and the division below
            // needs a non-zero platform count.
            if (count == 0 || platforms.Count == 0)
            {
                return;
            }

            count /= 2;

            int peoples = count / platforms.Count;
            if (peoples > 255)
            {
                peoples = 255;
            }

            int i;

            if (peoples > 0)
            {
                for (i = 0; i < platforms.Count; i++)
                {
                    platforms[i].waiting[id] += (byte)peoples;
                    count -= peoples;
                }
            }

            for (i = 0; count > 0; i++, count--)
            {
                int loop = i % platforms.Count;
                platforms[loop].waiting[id]++;
            }
        }

        /// <summary>
        /// Draws the ghost of the whole station including platforms, decorations and bridges;
        /// DrawGhostSimple draws only the building itself.
        /// </summary>
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);

            for (int i = 0; i < platforms.Count; i++)
            {
                platforms[i].DrawGhost(camera, layers, color);
            }

            for (int i = 0; i < man_made.Count; i++)
            {
                man_made[i].DrawGhost(camera, layers, color);
            }

            bridges.DrawGhost(camera, layers, color);
        }

        public void DrawGhostSimple(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);
        }

        public void DrawUI(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_bottom, DrawBatchLayer<STMG.Drawing.VertexPositionColor2Texture, DrawMultiTexture> layer_middle, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer_top, PanelCollisionCollection collisions)
        {
            MapUserUI.DrawUI(this, Name, camera, layer_bottom, layer_middle, layer_top, collisions);
        }

        /// <summary>
        /// Shows the station name label when the map_station_names setting is on, otherwise just a
        /// coloured station icon.
        /// </summary>
        public void DrawUIMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, PanelCollisionCollection collisions)
        {
            if (Main.settings.map_station_names)
            {
                MapUserUI.DrawUIMapName(
                    this,
                    entity.Map_color_icon_back,
                    entity.Map_color_icon_trim,
                    entity.Map_color_icon,
                    Name,
                    camera,
                    layer,
                    collisions);
            }
            else
            {
                MapUserUI.DrawUIMapSpot(
                    this,
                    entity.Map_color_icon_back,
                    entity.Map_color_icon_trim,
                    entity.Map_color_icon,
                    GraphicsCollection.Map_icon_station,
                    camera,
                    layer,
                    collisions);
            }
        }

        /// <summary>
        /// Highlights what the station serves. For a city hall this is the people transfer area
        /// plus only those roads and bridge start ramps that report a positive strength for this
        /// station; for other attachments it is the attached building itself.
        /// </summary>
        public void DrawConnectionGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            if (attached == null)
            {
                return;
            }

            if (attached is CityHallUser city)
            {
                ((PeopleTransferCity)people_transfer).DrawGhost(camera, layers, color);

                city.Roads.Invoke(road => DrawRoad(road, camera, layers, color));
                city.bridges.Invoke(data => DrawBridge(data, camera, layers, color));
            }
            else
            {
                attached.Get_select_user.DrawGhost(camera, layers, color);
            }
        }

        private void DrawRoad(RoadUser user, Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            if (user.GetStationStrength(this) > 0)
            {
                user.DrawGhost(camera, layers, color);
            }
        }

        private void DrawBridge(BridgeData data, Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            if (data.ramp_start.GetStationStrength(this) > 0)
            {
                data.ramp_start.DrawGhost(camera, layers, color);
            }
        }

        /// <summary>
        /// Map variant of DrawConnectionGhost with the same selection rules, drawn as map
        /// selections.
        /// </summary>
        public void DrawConnectionGhostMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            if (attached == null)
            {
                return;
            }

            if (attached is CityHallUser city)
            {
                ((PeopleTransferCity)people_transfer).DrawGhostMap(camera, layer, color);

                city.Roads.Invoke(road => DrawRoadMap(road, camera, layer, color));
                city.bridges.Invoke(data => DrawBridgeMap(data, camera, layer, color));
            }
            else
            {
                ((StructureUser)attached.Get_select_user).DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawRoadMap(RoadUser user, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            if (user.GetStationStrength(this) > 0)
            {
                user.DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawBridgeMap(BridgeData data, Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            if (data.ramp_start.GetStationStrength(this) > 0)
            {
                data.ramp_start.DrawSelectionMap(camera, layer, color);
            }
        }

        /// <summary>
        /// Shows the missing-connection tooltip first, otherwise the city worker tooltip, otherwise
        /// nothing.
        /// </summary>
        public void ShowTooltip()
        {
            if (attached == null)
            {
                ProblemTooltips.StationConnection(this);
            }
            else if (people_transfer is PeopleTransferCity ppl && ppl.Workers_problem)
            {
                ProblemTooltips.PeopleStation(this);
            }
        }

        /// <summary>
        /// Loaded stations already got Global_id in SetData, so only new ones are added to the
        /// station list and given a default name when unnamed.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            tile.AddChunkUI(this);

            if (Global_id == -1)
            {
                Global_id = Main.World.stations.Add(this);

                if (Name == null || Name == "")
                {
                    FindName();
                }
            }

            // Dummy stations skip the threshold count, upkeep and problem registration.
            if (entity.Dummy)
            {
                return;
            }

            // Each built station raises its threshold's built count and lowers the upkeep total by
            // its cost; DoDestroy reverses both under the same lock.
            lock (Main.World.threshold.Stations)
            {
                Main.World.threshold.Stations[entity.Threshold_id].Built++;
                HudInfoUI.upkeep_stations -= entity.Upkeep_coins_cost;
            }

            // A new station that found nothing to attach to stays listed as a connection problem
            // until Attach unregisters it.
            if (attached == null)
            {
                Main.World.Problems.Station_connection.Register(this);
            }
        }

        /// <summary>
        /// Detatch runs first, so roads, entrances and residences are unlinked while the station is
        /// still intact. Any connection problem it registers is removed again by the Unregister
        /// calls further down.
        /// </summary>
        protected override void DoDestroy()
        {
            Detatch();
            GenerateRemoveParticles();

            if (Name != null)
            {
                Main.World.station_names.Unregister(Name, this);
            }

            tile.RemoveChunkUI(this);
            base.DoDestroy();

            // Children are destroyed from the last index down, so the loop stays valid if a
            // child's Destroy removes it from the list.
            for (int i = platforms.Count - 1; i >= 0; i--)
            {
                platforms[i].Destroy();
            }

            for (int i = man_made.Count - 1; i >= 0; i--)
            {
                man_made[i].Destroy();
            }

            Main.World.stations.RemoveAt(Global_id);
            bridges.Destroy();

            if (!entity.Dummy)
            {
                lock (Main.World.threshold.Stations)
                {
                    Main.World.threshold.Stations[entity.Threshold_id].Built--;
                    HudInfoUI.upkeep_stations += entity.Upkeep_coins_cost;
                }
            }

            Main.World.Problems.Station_connection.Unregister(this);
            Main.World.Problems.Connection.Unregister(this);

            // Each linked route rechecks its stations now that this one is gone, and then the
            // local list is emptied.
            for (int i = 0; i < routes.Count; i++)
            {
                routes[i].ValidateStations();
            }

            routes.Clear();
        }

        /// <summary>
        /// Emits removal particles for every bridge, every platform tile and the station building.
        /// </summary>
        public void GenerateRemoveParticles()
        {
            for (int i = 0; i < bridges.Count; i++)
            {
                Sweet_Transit.World.Build.RemoveBridge.GenerateParticles(bridges[i]);
            }

            for (int i = 0; i < platforms.Count; i++)
            {
                BuildStructure.GenerateRemoveParticles(platforms[i].tile);
            }

            BuildStructure.GenerateParticles(entity, tile, Direction, Defaults.particle_remove);
        }

        /// <summary>
        /// Opens the station panel only if none is already open for this station, then switches the
        /// build bar to the selection list.
        /// </summary>
        public override void OnSelect()
        {
            base.OnSelect();

            if (!Main.World.UIOpen(this))
            {
                Main.World.UIAdd(new UIInstance((instance) => StationUI.Get(instance, this), this));
            }

            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
        }

        public override void OnDeselect()
        {
            base.OnDeselect();
            Main.World.UIRemove(this);
        }

        /// <summary>
        /// Scans everything the station footprint overlaps and picks one attachment by kind:
        /// distribution center, then factory, then city hall, then any other transfer point. Within
        /// a kind the last match in collision order wins, and candidates must pass ConnectionValid.
        /// With no candidate nothing changes, and Update tries again next time.
        /// </summary>
        public void TryAttach()
        {
            DynamicArray<CollisionPosition> positions = BuildStructure.GetCollisions(entity, position, Direction);
            FactoryUser factory = null;
            CityHallUser city = null;
            DistributionCenterUser distribution = null;
            ITransferPoint transfer = null;

            for (int i = 0; i < positions.Count; i++)
            {
                if (positions[i].user is ISelectable user && user.Get_select_user is ITransferPointGet trans && ConnectionValid(trans.Get_user))
                {
                    ITransferPoint attach = trans.GetGoodsTransfer();

                    if (attach is DistributionCenterUser _distribution)
                    {
                        distribution = _distribution;
                    }
                    else if (attach is FactoryUser _factory)
                    {
                        factory = _factory;
                    }
                    else if (attach is CityHallUser _city)
                    {
                        city = _city;
                    }
                    else
                    {
                        transfer = attach;
                    }
                }
            }

            if (distribution != null)
            {
                Attach(distribution);
            }
            else if (factory != null)
            {
                Attach(factory);
            }
            else if (city != null)
            {
                Attach(city);
            }
            else if (transfer != null)
            {
                Attach(transfer);
            }
        }

        /// <summary>
        /// Used when loading. It looks up the tile at the saved position, takes its locked object
        /// or else a road on it, and attaches when that user is a transfer point the station
        /// actually touches.
        /// </summary>
        public void Attach(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            WorldUser user = tile.objects.Locked ?? tile.GetUser<RoadUser>();

            if (user is ITransferPointGet && (user as ITransferPointGet) is ITransferPointGet get && ConnectionValid(get.Get_select_user))
            {
                Attach(get.GetGoodsTransfer());
            }
        }

        /// <summary>
        /// Sets up the attachment and people transfer without the detach, road, entrance and
        /// problem bookkeeping that Attach performs.
        /// </summary>
        public void DebugAttach(ITransferPoint user)
        {
            Has_valid_connection = true;
            attached = user;
            user.AddStation(this);

            if (attached is CityHallUser)
            {
                people_transfer = new PeopleTransferCity((CityHallUser)attached, this);
            }
            else
            {
                people_transfer = attached.People_transfer;
            }
        }

        /// <summary>
        /// Replaces any previous attachment by running Detatch first, then the new transfer point
        /// records this station. A city hall gets road registration, entrances, a fresh
        /// PeopleTransferCity and dirty route data, and platforms and bridge ramps receive
        /// entrances; other kinds only build entrances and reuse the attachment's people transfer.
        /// </summary>
        private void Attach(ITransferPoint user)
        {
            // Raises a tutorial flag when a station already serving a factory switches to a
            // different factory.
            if (user is FactoryUser && attached is FactoryUser && user != attached && 
                Main.World.Tutorial is AdvisorTutorialSystem tutorial)
            {
                tutorial.data.station_multi_connect = true;
            }

            Detatch();
            Has_valid_connection = true;
            Main.World.Problems.Station_connection.Unregister(this);
            attached = user;
            attached.AddStation(this);

            if (attached is CityHallUser city)
            {
                AddToRoads();
                entrances = GetEntrances(city.walker_nodes);
                people_transfer = new PeopleTransferCity((CityHallUser)attached, this);
                MakeDirty();

                // The null checks cover the load path, where SetDataCustom attaches before it
                // creates platforms and bridges.
                if (platforms != null)
                {
                    for (int i = 0; i < platforms.Count; i++)
                    {
                        platforms[i].SetEntrances(city.walker_nodes);
                    }
                }

                if (bridges != null)
                {
                    for (int i = 0; i < bridges.Count; i++)
                    {
                        bridges[i].ramp_start.SetEntrances();
                        bridges[i].ramp_end.SetEntrances();
                    }
                }
            }
            else if (attached is FactoryUser factory)
            {
                entrances = GetEntrances(factory.walker_nodes);
            }
            else if (attached is DistributionCenterUser distribution)
            {
                entrances = GetEntrances(distribution.walker_nodes);
            }
            else if (attached is WarehouseUser warehouse)
            {
                entrances = GetEntrances(warehouse.walker_nodes);
            }

            if (attached is not CityHallUser)
            {
                people_transfer = attached.People_transfer;
            }

            // Routes through this station are told to refresh because what the station serves has
            // changed.
            DirtyOtherStations();
        }

        /// <summary>
        /// The attachment is swapped to null under lock(this), so if two calls race only one
        /// carries out the teardown and the other returns at once.
        /// </summary>
        public void Detatch()
        {
            ITransferPoint detatch;

            lock (this)
            {
                if (attached == null)
                {
                    return;
                }

                detatch = attached;
                attached = null;
            }

            // Routes are dirtied, waiting counts cleared and the flag dropped before the transfer
            // point forgets this station. For a city hall, roads are deregistered while
            // people_transfer is still set, so RemoveFromRoads can clear its buildings.
            DirtyOtherStations();
            ClearPeople();

            Has_valid_connection = false;
            detatch.RemoveStation(this);

            if (detatch is CityHallUser)
            {
                RemoveFromRoads();
            }

            if (entrances != null)
            {
                for (int j = 0; j < entrances.Length; j++)
                {
                    entrances[j].Destroy();
                }
            }

            if (platforms != null)
            {
                for (int i = 0; i < platforms.Count; i++)
                {
                    platforms[i].ClearEntrances();
                }
            }

            if (bridges != null)
            {
                for (int i = 0; i < bridges.Count; i++)
                {
                    bridges[i].ramp_start.ClearEntrances();
                    bridges[i].ramp_end.ClearEntrances();
                }
            }

            IPeopleTransfer transfer = people_transfer;

            // A city transfer stops visitors and workers, each residence it served drops it and
            // registers with stations again, and any people problem is withdrawn.
            if (transfer is PeopleTransferCity _people)
            {
                _people.DisableVisitors();
                _people.DisableWorkers();

                _people.buildings.Invoke(
                    _residence => DetatchResidences(_residence, _people));

                if (_people.Workers_problem)
                {
                    Main.World.Problems.People.Unregister(this);
                }
            }

            people_transfer = null;

            // Only a registered station that is still alive goes back on the connection problem
            // list.
            if (Global_id >= 0 && !destroyed)
            {
                Main.World.Problems.Station_connection.Register(this);
            }
        }

        /// <summary>
        /// Tells every linked route that its station data needs refreshing; null entries are
        /// skipped.
        /// </summary>
        public void DirtyOtherStations()
        {
            for (int i = 0; i < routes.Count; i++)
            {
                routes[i]?.DirtyStations();
            }
        }

        /// <summary>
        /// Removes this station's city transfer from the residence, then has the residence add
        /// itself to stations again.
        /// </summary>
        private void DetatchResidences(ResidentialBuildingUser residence, PeopleTransferCity transfer)
        {
            residence.RemoveStation(transfer);
            residence.AddToStations();
        }

        /// <summary>
        /// Drops the attachment once it no longer touches the station footprint.
        /// </summary>
        public void ValidateConnection()
        {
            if (attached != null && !ConnectionValid(attached.Get_select_user))
            {
                Detatch();
            }
        }

        /// <summary>
        /// While the world is still loading every candidate is accepted and Has_valid_connection is
        /// left alone. Otherwise entity collisions are gathered in a rectangle 0.1 larger than the
        /// station in each dimension, so a building touching only the edge still counts. A match
        /// needs the same select user and Connects true, and Has_valid_connection is set to the
        /// result.
        /// </summary>
        private bool ConnectionValid(WorldUser user)
        {
            if (!Main.World.loaded)
            {
                return true;
            }

            CollisionRectangle collision = new(new VectorRectangle(Width + 0.1f, Length + 0.1f));
            DynamicArray<CollisionPosition> positions = collision.GetCollisions(Main.World.collisions[(int)CollisionLayer.Entities], position);
            Has_valid_connection = false;

            for (int i = 0; i < positions.Count; i++)
            {
                if (positions[i].user is ISelectable selectable && selectable.Get_select_user == user && selectable.Connects)
                {
                    Has_valid_connection = true;
                    break;
                }
            }

            return Has_valid_connection;
        }

        /// <summary>
        /// Detaches and returns null when the attached building has been destroyed, so callers
        /// never get a destroyed transfer point.
        /// </summary>
        internal ITransferPoint GetAttached()
        {
            if (attached != null)
            {
                if (attached.Get_user.destroyed)
                {
                    Detatch();
                }
                else
                {
                    return attached;
                }
            }

            return null;
        }

        /// <summary>
        /// The ramps get entrances as soon as the bridge joins the station; RemoveBridge clears
        /// them before removing it.
        /// </summary>
        public void AddBridge(BridgeData bridge)
        {
            bridges.Add(bridge);

            bridge.ramp_start.SetEntrances();
            bridge.ramp_end.SetEntrances();
        }

        public void RemoveBridge(BridgeData bridge)
        {
            bridge.ramp_start.ClearEntrances();
            bridge.ramp_end.ClearEntrances();
            bridges.Remove(bridge);
        }

        /// <summary>
        /// Registers road info for the attachment's roads and for roads beside connected platforms
        /// and bridges; does nothing while unattached.
        /// </summary>
        public void AddToRoads()
        {
            if (attached != null)
            {
                GetFinder(true).Populate();
            }
        }

        /// <summary>
        /// City buildings are cleared before the same road set is removed from road info.
        /// </summary>
        public void RemoveFromRoads()
        {
            if (people_transfer is PeopleTransferCity city)
            {
                city.ClearBuildings();
            }

            GetFinder(false).Remove();
        }

        public RoadInfoFinder GetDummyFinder(bool add_info)
        {
            return GetFinder(add_info);
        }

        /// <summary>
        /// add_info is passed to every Add, so the same road set serves both populating and
        /// removing. Roads beside platforms and bridge ramps count only when the piece connects and
        /// TryAddRoads finds the road belongs to the same attachment.
        /// </summary>
        private RoadInfoFinder GetFinder(bool add_info)
        {
            RoadInfoFinder finder = new(this);
            GrowArray<IRoadUser> roads = GetRoads((WorldUser)attached);

            for (int i = 0; i < roads.Count; i++)
            {
                finder.Add(roads[i], add_info);
            }

            if (platforms != null)
            {
                for (int i = 0; i < platforms.Count; i++)
                {
                    if (platforms[i].Connects)
                    {
                        AddRoads(finder, platforms[i].tile, add_info);
                    }
                }
            }

            if (bridges != null)
            {
                for (int i = 0; i < bridges.Count; i++)
                {
                    if (bridges[i].connects)
                    {
                        AddRoads(finder, bridges[i].ramp_start.tile, add_info);
                        AddRoads(finder, bridges[i].ramp_end.tile, add_info);
                    }
                }
            }

            return finder;
        }

        /// <summary>
        /// Checks the four neighbouring tiles; missing neighbours are skipped in TryAddRoads.
        /// </summary>
        private void AddRoads(RoadInfoFinder finder, TileUser tile, bool add_info)
        {
            TryAddRoads(finder, tile.ConnectionLeft, add_info);
            TryAddRoads(finder, tile.ConnectionTop, add_info);
            TryAddRoads(finder, tile.ConnectionRight, add_info);
            TryAddRoads(finder, tile.ConnectionBottom, add_info);
        }

        private void TryAddRoads(RoadInfoFinder finder, TileUser user, bool add_info)
        {
            if (user != null)
            {
                IRoadUser road = user.GetRoadUser();

                if (road != null && road.Get_select_user == attached)
                {
                    finder.Add(road, add_info);
                }
            }
        }

        public override Sweet_Transit.UIPresets.ContextTemplate GetContextControl() => new StationContext(this);

        /// <summary>
        /// Every child's Connects flag is reset and all children are revalidated, because a removal
        /// can cut other pieces off. The pass then refreshes problem counts, fuel storage and, for
        /// a city hall, road registration.
        /// </summary>
        public void ConnectionsOnRemove()
        {
            ConnectionChecking tester = new();

            for (int i = 0; i < platforms.Count; i++)
            {
                platforms[i].Connects = false;
                tester.Add(new(platforms[i]));
            }

            for (int i = 0; i < man_made.Count; i++)
            {
                man_made[i].Connects = false;
                tester.Add(new(man_made[i]));
            }

            for (int i = 0; i < bridges.Count; i++)
            {
                bridges[i].connects = false;
                tester.Add(new(bridges[i].ramp_start));
                tester.Add(new(bridges[i].ramp_end));
            }

            tester.Validate(this);
            FindConnectionProblems();
            RecalculateStorage();

            if (attached is CityHallUser)
            {
                AddToRoads();
            }
        }

        /// <summary>
        /// Tests only pieces that currently do not connect, then refreshes problems, storage and
        /// city road registration like ConnectionsOnRemove.
        /// </summary>
        public void ConnectionsOnBuild()
        {
            ConnectionChecking tester = new();

            for (int i = 0; i < platforms.Count; i++)
            {
                if (!platforms[i].Connects)
                {
                    tester.Add(new(platforms[i]));
                }
            }

            for (int i = 0; i < man_made.Count; i++)
            {
                if (!man_made[i].Connects)
                {
                    tester.Add(new(man_made[i]));
                }
            }

            for (int i = 0; i < bridges.Count; i++)
            {
                if (!bridges[i].connects)
                {
                    tester.Add(new(bridges[i].ramp_start));
                    tester.Add(new(bridges[i].ramp_end));
                }
            }

            tester.Validate(this);
            FindConnectionProblems();
            RecalculateStorage();

            if (attached is CityHallUser)
            {
                AddToRoads();
            }
        }

        /// <summary>
        /// Counts pieces that do not connect, with each bridge counted once through its start ramp.
        /// A nonzero count registers a problem entry with that count and a callback for stepping
        /// through the pieces, and zero removes the entry; unregistered stations report nothing.
        /// </summary>
        private void FindConnectionProblems()
        {
            if (Global_id == -1)
            {
                return;
            }

            int problems = 0;

            platforms.Invoke(
                _user => problems += !_user.Connects ? 1 : 0);
            man_made.Invoke(_user => problems += !_user.Connects ? 1 : 0);
            bridges.Invoke(_user => problems += !_user.ramp_start.Connects ? 1 : 0);

            if (problems > 0)
            {
                Main.World.Problems.Connection.Register(new ProblemsItem(this, problems, GetNextConnectionProblem));
            }
            else
            {
                Main.World.Problems.Connection.Unregister(this);
            }
        }

        /// <summary>
        /// Walks platforms, then decorations, then bridge start ramps, passing the running id by
        /// ref to IsTheNextConnectionProblem. It returns the first piece accepted, or null.
        /// </summary>
        private WorldUser GetNextConnectionProblem(ProblemsItem item)
        {
            int id = item.last_id;
            WorldUser problem;

            problem = platforms.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user, ref id), null);
            if (problem != null) return problem;

            problem = man_made.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user, ref id), null);
            if (problem != null) return problem;

            problem = bridges.ReturnIf(_user => ProblemsItem.IsTheNextConnectionProblem(_user.ramp_start, ref id), null)?.ramp_start;
            if (problem != null) return problem;

            return null;
        }

        /// <summary>
        /// Stations match when they are the same object or share the same NameLink instance, so
        /// stations grouped under one name match each other.
        /// </summary>
        public bool Compare(StationUser b)
        {
            return ReferenceEquals(this, b) || (b != null && ReferenceEquals(Name, b.Name));
        }

        /// <summary>
        /// Tries the localized station word with the station id, then with the station count, then
        /// counts upward from the station count until a name is free. Example: id 4 with 6 stations
        /// tries "&lt;word&gt; 4", then "&lt;word&gt; 6", then 6, 7 and onward.
        /// </summary>
        private void FindName()
        {
            if (TrySetName($"{Main.data.Localization.GetEntity("station")} {Global_id}"))
            {
                return;
            }

            if (TrySetName($"{Main.data.Localization.GetEntity("station")} {Main.World.stations.count}"))
            {
                return;
            }

            int i = Main.World.stations.count;

            while (true)
            {
                if (TrySetName($"{Main.data.Localization.GetEntity("station")} {i}"))
                {
                    return;
                }

                i++;
            }
        }

        /// <summary>
        /// Appends the first free number starting at 1 to the attachment's name; for example, if
        /// "Mill 1" and "Mill 2" are taken it settles on "Mill 3".
        /// </summary>
        private void SetNameBasedOnAttached()
        {
            int i = 1;
            string name = GetAttachedName();

            StringBuilder attempt = new(name + " 1");
                
            while (NameTaken(attempt.ToString()))
            {
                i++;

                attempt.Clear();
                attempt.Append(name);
                attempt.Append(' ');
                attempt.Append(i.ToString());
            }

            SetName(attempt.ToString());
        }

        private string GetAttachedName()
        {
            switch (attached)
            {
                case CityHallUser city:
                    return city.name;
                case FactoryUser factory:
                    return factory.entity.Translated_name;
                case WarehouseUser:
                    return Main.data.Localization.GetWarehouseUI("warehouse");
                // A distribution center borrows its first factory's name only when it has
                // factories; otherwise it falls through to the default.
                case DistributionCenterUser distribution when distribution.Factories.Count > 0:
                    return distribution.Factories[0].entity.Translated_name;
                default:
                    return "Station";
            }
        }

        private bool TrySetName(string name)
        {
            if (NameTaken(name))
            {
                return false;
            }
            else
            {
                SetName(name);
                return true;
            }
        }

        /// <summary>
        /// The station list can have empty slots, so i walks slots while loop counts only occupied
        /// ones, stopping after stations.count of them.
        /// </summary>
        private bool NameTaken(string name)
        {
            for (int i = 0, loop = 0; loop < Main.World.stations.count; i++)
            {
                if (Main.World.stations[i] != null)
                {
                    loop++;

                    if (Main.World.stations[i].Name != null && Main.World.stations[i].Name == name)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Sums storage capacity per good over the connected platforms into a new container. When
        /// an old container exists, its whole amount is moved into the new one, so resizing keeps
        /// the stored fuel.
        /// </summary>
        private void RecalculateStorage()
        {
            ContainerDynamic storage = new();

            for (int i = 0; i < platforms.Count; i++)
            {
                if (!platforms[i].Connects)
                {
                    continue;
                }

                for (int j = 0; j < platforms[i].Entity.Storage.Length; j++)
                {
                    GoodsContainerEntity container = platforms[i].Entity.Storage[j];
                    storage.AddCapacity(container.Goods.Entity, container.Capacity);
                }
            }

            if (storage.Containers.Length == 0)
            {
                fuel = null;
            }
            else if (fuel == null)
            {
                fuel = storage;
            }
            else
            {
                // Transfer all stored fuel to newly generated one.
                fuel.TransferTo(storage, fuel.GetAmount());
                fuel = storage;
            }
        }

        /// <summary>
        /// Destroying also needs the world's station-destroy limitation to allow it and no scenario
        /// running.
        /// </summary>
        public override bool CanDestroy() => base.CanDestroy() && Main.World.Limitations.D_stations && Main.World.Tutorial is not ScenarioSystem;

        /// <summary>
        /// Direction and variation are captured before the base update so a change can be detected.
        /// Only a city attachment gets its entrances rebuilt.
        /// </summary>
        public override void UpdateControl()
        {
            byte dir = Direction;
            int variation = Variation;
            base.UpdateControl();

            if (dir != Direction || variation != Variation)
            {
                if (entrances != null && attached is CityHallUser city)
                {
                    for (int i = 0; i < entrances.Length; i++)
                    {
                        entrances[i].Destroy();
                    }

                    entrances = GetEntrances(city.walker_nodes);
                }
            }
        }

        /// <summary>
        /// Adds this station's traveler and visitor counts to the attached city hall under that
        /// hall's lock. Each valid visitor also adds one traveler to the City stored on it.
        /// </summary>
        public void CalculateTravellers()
        {
            if (people_transfer is not PeopleTransferCity city)
            {
                return;
            }

            // Traveler containers are created on demand before they are counted.
            if (city.travelers == null)
            {
                city.EnsureTravelersCapacity();
            }

            lock ((CityHallUser)attached)
            {
                for (int i = 0; i < city.travelers.Length; i++)
                {
                    ((CityHallUser)attached).travelers += city.travelers[i].Count;
                }

                ((CityHallUser)attached).visitors += city.visitors.Count;
            }

            // Visitors are scanned over Capacity with a Valid check, so empty slots are skipped.
            for (int i = 0; i < city.visitors.Capacity; i++)
            {
                if (city.visitors[i].Valid)
                {
                    lock (city.visitors[i].City)
                    {
                        city.visitors[i].City.travelers++;
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure that city has enough workers capacity.
        /// </summary>
        /// <param name="capacity"></param>
        public void EnsureCityCapacity(int capacity)
        {
            if (people_transfer is PeopleTransferCity city)
            {
                city.EnsureCityCapacity(capacity);
            }
        }

        public void CalculateIndirectPaths()
        {
            if (people_transfer is PeopleTransferCity city)
            {
                city.CalculateIndirectPaths();
            }
        }

        protected override System.Type GetEntityType() => typeof(StationEntity);

        /// <summary>
        /// Changes the route list under its lock, then MakeDirty makes Update recompute route data.
        /// </summary>
        public void LinkRoute(TrainData.TrainRoute route)
        {
            lock (routes)
            {
                routes.AddSingle(route);
            }

            MakeDirty();
        }

        /// <summary>
        /// Returning when already dirty stops recursion. Stations sharing a name link mark each
        /// other, and each sets its own flag before notifying the rest.
        /// </summary>
        public void MakeDirty()
        {
            if (dirty)
            {
                return;
            }

            dirty = true;

            if (Name != null)
            {
                for (int i = 0; i < Name.Users.Length; i++)
                {
                    Name.Users[i].MakeDirty();
                }
            }
        }

        public void UnlinkRoute(TrainData.TrainRoute route)
        {
            lock (routes)
            {
                routes.Remove(route);
            }

            MakeDirty();
        }

        /// <summary>
        /// The old name link is unregistered before the new one is registered, so the registry
        /// never lists this station under two names.
        /// </summary>
        public void SetName(string name)
        {
            if (Name != null)
            {
                Main.World.station_names.Unregister(Name, this);
            }

            Name = Main.World.station_names.Register(name, this);
        }

        /// <summary>
        /// Returns the index of the first entrance with a connection whose parent is a road, or -1.
        /// Entrances must already exist.
        /// </summary>
        public int GetRoadEntrance()
        {
            for (int i = 0; i < entrances.Length; i++)
            {
                if (entrances[i].Connections > 0)
                {
                    for (int j = 0; j < entrances[i].Connections; j++)
                    {
                        if (entrances[i][j].Parent is RoadUser)
                        {
                            return i;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The leading byte is read and discarded by SetData, and Name must be set when saving.
        /// </summary>
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)4;
            base.GetData(header, stream);

            stream += Global_id;
            stream += Name.Name;
            stream += refuel;
        }

        /// <summary>
        /// The order must match SetDataCustom: attachment position, platform positions, bridges,
        /// optional fuel, optional city people data, then decoration positions. Linked buildings
        /// are stored by X and Z only and relinked through tile lookup when loading.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, SavingStream stream)
        {
            stream += attached != null;

            if (attached != null)
            {
                WorldUser worlduser = (WorldUser)attached;

                stream += worlduser.position.X;
                stream += worlduser.position.Z;
            }

            stream += platforms.Count;

            for (int i = 0; i < platforms.Count; i++)
            {
                stream += platforms[i].position.X;
                stream += platforms[i].position.Z;
            }

            bridges.GetData(header, stream);

            stream += fuel != null;

            if (fuel != null)
            {
                fuel.GetData(header, stream);
            }

            // Only non-empty traveler containers are written, after their count; loading puts each
            // back at the index of its first person's type.
            PeopleTransferCity city = people_transfer as PeopleTransferCity;
            stream += city != null;

            if (city != null)
            {
                stream += city.Visitors_enabled;
                int amount = 0;

                for (int i = 0; i < city.travelers.Length; i++)
                {
                    if (city.travelers[i].Count > 0) amount++;
                }

                stream += amount;

                for (int i = 0; i < city.travelers.Length; i++)
                {
                    if (city.travelers[i].Count > 0)
                    {
                        city.travelers[i].GetData(header, stream);
                    }
                }

                city.visitors.GetData(header, stream);
                city.indirect.GetData(header, stream);

                // Worker containers are written with their count so loading can merge them by
                // person type.
                stream += city.workers.Length;

                for (int i = 0; i < city.workers.Length; i++)
                {
                    city.workers[i].GetData(header, stream);
                }
            }

            stream += man_made.Count;

            for (int i = 0; i < man_made.Count; i++)
            {
                stream += man_made[i].position.X;
                stream += man_made[i].position.Z;
            }
        }

        /// <summary>
        /// Registers the name and places the station at its saved index, so OnCreate later sees a
        /// set Global_id and skips registration. refuel is read only from saves of 0.4.8 or later.
        /// </summary>
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            _ = (byte)stream;
            base.SetData(header, stream);

            entity = (StationEntity)base.entity;
            Global_id = (int)stream;
            Name = Main.World.station_names.Register((string)stream, this);
            Main.World.stations.Add(this, Global_id);

            if (header.version >= new Version(0, 4, 8))
            {
                refuel = (bool)stream;
            }
        }

        /// <summary>
        /// Reads fields in GetDataCustom order, with version checks for fields that older saves
        /// lack; saves before 0.1.13 end after the bridges.
        /// </summary>
        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            if ((bool)stream)
            {
                // Attaches before platforms exist, which Attach's null checks allow.
                Attach(new Vector3((float)stream, 0, (float)stream));
            }

            int platform_count = (int)stream;
            platforms = new(platform_count);

            for (int i = 0; i < platform_count; i++)
            {
                SetPlatformData(new((float)stream, 0, (float)stream));
            }

            bridges = BridgeDataExtension.SetData(header, stream, this);

            if (header.version < new Version(0, 1, 13))
            {
                return;
            }

            if ((bool)stream)
            {
                fuel = new();
                fuel.SetData(header, stream);
            }

            // Saves without traveler data just get empty traveler capacity.
            if (header.version < new Version(0, 1, 17))
            {
                if (people_transfer is PeopleTransferCity people)
                {
                    people.EnsureTravelersCapacity();
                }
            }
            else if ((bool)stream)
            {
                bool enable = (bool)stream;
                PersonLinkContainer[] travelers = new PersonLinkContainer[(int)stream];

                for (int i = 0; i < travelers.Length; i++)
                {
                    travelers[i] = new(0);
                    travelers[i].SetData(header, stream);
                }

                PersonLinkContainer visitors = new(0);
                visitors.SetData(header, stream);

                if (people_transfer is PeopleTransferCity city)
                {
                    city.EnsureTravelersCapacity();

                    // Each saved traveler container is validated and placed at the index of its
                    // first person's type; empty ones are not used.
                    for (int i = 0; i < travelers.Length; i++)
                    {
                        travelers[i].Validate();

                        if (travelers[i].Count != 0)
                        {
                            int create_id = travelers[i].GetFirstPersonType();
                            city.travelers[create_id] = travelers[i];
                        }
                    }

                    // Indirect data exists only in saves newer than 0.1.40; older ones get an
                    // empty container sized like visitors.
                    if (header.version > new Version(0, 1, 40))
                    {
                        PersonLinkContainer indirect = new(0);
                        indirect.SetData(header, stream);
                        indirect.Validate();
                        city.indirect = indirect;
                    }
                    else
                    {
                        city.indirect = new(visitors.Capacity);
                    }

                    visitors.Validate();
                    city.visitors = visitors;

                    // Restores the saved visitors switch through the city methods rather than by
                    // setting the flag directly.
                    if (!enable)
                    {
                        city.DisableVisitors();
                    }
                    else
                    {
                        city.EnableVisitors();
                    }

                    if (header.version < new Version(0, 2, 0))
                    {
                        return;
                    }

                    // Saved worker containers are regrouped person by person into city.workers by
                    // type instead of being assigned directly.
                    int amount = (int)stream;

                    for (int i = 0; i < amount; i++)
                    {
                        PersonLinkContainer temp = new(0);
                        temp.SetData(header, stream);
                        temp.Validate();
                        TransferWorkers(temp, city.workers);
                    }
                }
            }

            // Decorations are stored from 0.4.6 on, and the list is created with a capacity of at
            // least 1.
            if (header.version >= new Version(0, 4, 6))
            {
                int man_made_amount = (int)stream;
                man_made = new(man_made_amount > 0 ? man_made_amount : 1);

                for (int i = 0; i < man_made_amount; i++)
                {
                    SetManMadeData(new((float)stream, 0, (float)stream));
                }
            }
        }

        /// <summary>
        /// Moves each valid person into the worker container for its type, doubling that
        /// container's capacity first when it is full. Example: a full container of capacity 4
        /// grows to 8 before the transfer.
        /// </summary>
        private void TransferWorkers(PersonLinkContainer container, PersonLinkContainer[] workers)
        {
            for (int j = 0; j < container.Capacity; j++)
            {
                if (container[j].Valid)
                {
                    int create_id = container[j].Type;

                    if (workers[create_id].Full)
                    {
                        workers[create_id].ChangeSize(workers[create_id].Capacity * 2);
                    }

                    container.TransferTo(j, workers[create_id]);
                }
            }
        }

        /// <summary>
        /// Relinks the platform only if it is the first object on the tile at the saved position;
        /// any other object there is ignored.
        /// </summary>
        private void SetPlatformData(Vector3 position)
        {
            if (WorldChunkHandler.GetUser(position).objects[0] is StationPlatformUser platform)
            {
                platform.SetParent(this);
            }
        }

        /// <summary>
        /// Relinks a decoration found on the tile at the saved position; nothing happens when the
        /// tile has none.
        /// </summary>
        private void SetManMadeData(Vector3 position)
        {
            ManMadeDecorUser decor = WorldChunkHandler.GetUser(position).GetUser<ManMadeDecorUser>();

            if (decor != null)
            {
                decor.SetParent(this);
            }
        }
    }
}
