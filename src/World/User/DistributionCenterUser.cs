/*
 * Collects the output of factories linked to this structure into its own storage once per game
 * second, and offers that storage to stations through one goods transfer distributor.
 * GetConnections rebuilds the factory set each time: it unlinks stations from the old factories,
 * gathers factories in the footprint and next to its roads and bridge ramps, then relinks every
 * station to every factory. Building or removing parts sets a validate flag, and the next Update
 * or TryValidate runs Validate to prune expansions, resize storage, refresh the goods graph and
 * register connection problems. Saving and loading walk the same field order, and on load the
 * connection scan is queued as an end task.
 */
using STVisual.Utility;
using STMG.Utility;
using STMG.Drawing;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.World.People;
using Sweet_Transit.World.Walkers;
using Sweet_Transit.World.Goods;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.World.Build;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.Tutorial;
using STMG.UI.Control;
using System.Collections.Generic;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// Both People_transfer and Goods_transfer return the same GoodsTransferDistributor, so people
    /// and goods requests are served from one storage.
    /// </summary>
    public class DistributionCenterUser : StructureUser, ITransferPoint, ITransferPointGet, ISelectable, IWorldUserInfo, IBridgeHolder, IWarehouseExpansionHolder
    {
        /// <summary>
        /// Stays -1 until the structure is registered in Main.World.distributors, and OnCreate uses
        /// -1 to decide whether to register and scan for connections. SetData registers a loaded
        /// structure under its saved id, so OnCreate skips it.
        /// </summary>
        public int Global_id { get; private set; }
        /// <summary>
        /// Replaced by a new container in CalculateStats and SetDataCustom, and transfer is rebuilt
        /// or updated at both points so it never keeps the old storage.
        /// </summary>
        public ContainerDynamic goods;
        private GoodsTransferDistributor transfer;
        public WalkingNodeSystem walker_nodes;
        private GrowArray<WarehouseExpansionUser> expansions;
        private GrowArray<FactoryUser> factories;
        private GrowArray<StationUser> stations;
        /// <summary>
        /// Dirty flag set whenever expansions, roads, bridges or loaded data change. Update and
        /// TryValidate clear it by running Validate.
        /// </summary>
        private bool validate;
        /// <summary>
        /// Null until SetEntrances runs and again after ClearEntrances; DrawWalkingNodes and
        /// UpdateControl check for null.
        /// </summary>
        private WalkingNode[] entrances;
        public ThreadSafeUserArray<RoadUser> Roads { get; private set; }
        public GrowArray<BridgeData> Bridges { get; private set; }
        public DynamicGoodsGraph Goods_graph { get; private set; }

        /// <summary>
        /// How many buildings this structure consists of.
        /// </summary>
        public int Buildings
        {
            // The main building counts as one, plus one per bridge and one per expansion. With 2
            // bridges and 3 expansions the result is 6. Roads are not counted.
            get { return Bridges.Count + 1 + expansions.Count; }
        }

        /// <summary>
        /// The Entity this user loaded from.
        /// </summary>
        public new DistributionCenterEntity Entity
        {
            get { return (DistributionCenterEntity)entity; }
        }

        /// <summary>
        /// Returns itself.
        /// </summary>
        public WorldUser Get_select_user
        {
            get { return this; }
        }

        /// <summary>
        /// Returns true.
        /// </summary>
        public bool Connects
        {
            // The setter ignores its value, so connection checks can never mark the main building
            // as disconnected.
            get { return true; }
            set { }
        }

        public GrowArrayRead<WarehouseExpansionUser> Expansions
        {
            get { return expansions.GetReadOnly(); }
        }

        public GrowArrayRead<FactoryUser> Factories
        {
            get { return factories.GetReadOnly(); }
        }

        public bool Needs_connection
        {
            get
            {
                return false;
            }
        }

        public IPeopleTransfer People_transfer
        {
            get { return transfer; }
        }

        public IGoodsTransfer Goods_transfer
        {
            get { return transfer; }
        }

        public GrowArrayRead<StationUser> Connected_stations
        {
            get { return stations.GetReadOnly(); }
        }

        /// <summary>
        /// Leaves goods, transfer and Goods_graph null. When loading, SetDataCustom creates them
        /// from the saved data.
        /// </summary>
        public DistributionCenterUser() : base()
        {
            Global_id = -1;
            expansions = new GrowArray<WarehouseExpansionUser>(1);
            factories = new GrowArray<FactoryUser>(1);
            stations = new GrowArray<StationUser>(1);
            Roads = new ThreadSafeUserArray<RoadUser>(1);
            Bridges = new GrowArray<BridgeData>(1);
            if (GameSettings.People_loaded)
            {
                walker_nodes = new WalkingNodeSystem();
            }
        }

        public DistributionCenterUser(TileUser tile, BuildItemSettings settings) : base(tile, settings)
        {
            Global_id = -1;
            expansions = new GrowArray<WarehouseExpansionUser>(1);
            factories = new GrowArray<FactoryUser>(1);
            stations = new GrowArray<StationUser>(1);
            // Storage is scaled by the sum of two world limitation values. CalculateStats uses the
            // same multiplier when it resizes storage.
            float storage = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_production;
            goods = new ContainerDynamic(storage, Entity.Storage);
            transfer = new GoodsTransferDistributor(new GoodsTransfer(goods));
            Goods_graph = new DynamicGoodsGraph(goods.Containers);
            Roads = new ThreadSafeUserArray<RoadUser>(2);
            Bridges = new GrowArray<BridgeData>(2);
            if (GameSettings.People_loaded)
            {
                walker_nodes = new WalkingNodeSystem();
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color col = GetBuildModeColor(this, build_id, this);
            DrawBuildMode(camera, layers, col);
        }

        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            // The ghost covers the whole structure: the main building, then each expansion, the
            // bridges and the roads.
            base.DrawGhost(camera, layers, color);
            for (int i = 0; i < expansions.Count; i++)
            {
                expansions[i].DrawGhost(camera, layers, color);
            }
            Bridges.DrawGhost(camera, layers, color);
            Roads.DrawGhost(camera, layers, color);
        }

        /// <summary>
        /// Draws ghosts only for connected factories. Connected stations are not drawn here.
        /// </summary>
        public void DrawConnectionGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            if (factories.Count == 0)
            {
                return;
            }
            for (int i = 0; i < factories.Count; i++)
            {
                factories[i].DrawGhost(camera, layers, color);
            }
        }

        public void DrawConnectionGhostMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            if (factories.Count == 0)
            {
                return;
            }
            for (int i = 0; i < factories.Count; i++)
            {
                factories[i].DrawSelectionMap(camera, layer, color);
            }
        }

        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            // Entrances can be null here if OnCreate has not run yet.
            if (entrances != null)
            {
                for (int i = 0; i < entrances.Length; i++)
                {
                    entrances[i].Draw(camera, layer);
                }
            }
        }

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            // Entrances are set before the dummy check, so dummy previews get walking entrances
            // too.
            SetEntrances();

            // Dummies return before registration and the counters. DoDestroy undoes those steps
            // only for non-dummies, so the two stay balanced.
            if (entity.Dummy)
            {
                return;
            }
            // A Global_id of -1 marks a newly built structure. Loaded ones were registered in
            // SetData, and their connection scan runs from end tasks.
            if (Global_id == -1)
            {
                Global_id = Main.World.distributors.Add(this);
                GetConnections();
                ConnectStations();
            }

            lock (Main.World.threshold.Distribution_centers)
            {
                // The built counter and station upkeep are shared world state, so each change is
                // made under a lock. DoDestroy reverses both steps.
                Main.World.threshold.Distribution_centers[entity.Threshold_id].Built++;
            }
            lock (Main.World.threshold.Stations)
            {
                HudInfoUI.upkeep_stations -= entity.Upkeep_coins_cost;
            }
        }

        private void ConnectStations()
        {
            // The hitbox is widened by 0.1 in each dimension, so stations that only touch the edge
            // of the footprint still count as colliding.
            CollisionRectangle hitbox = new CollisionRectangle(new VectorRectangle(Width + 0.1f, Length + 0.1f));
            DynamicArray<CollisionPosition> collisions = hitbox.GetCollisions(Main.World.collisions[1], position);
            for (int i = 0; i < collisions.Count; i++)
            {
                if (collisions[i].user is StationUser st_user)
                {
                    st_user.Attach(position);
                }
            }
        }

        public override bool CanDestroy()
        {
            // The structure can be destroyed only when the world limitation D_stations allows it
            // and no ScenarioSystem tutorial is running.
            return base.CanDestroy() && Main.World.Limitations.D_stations && !(Main.World.Tutorial is ScenarioSystem);
        }

        protected override void DoDestroy()
        {
            // Before teardown, every station is unlinked from every factory and each factory's
            // specialization is reset. This matches the unlinking step at the start of
            // GetConnections.
            for (int i = 0; i < stations.Count; i++)
            {
                stations[i].DirtyOtherStations();
                for (int j = 0; j < factories.Count; j++)
                {
                    factories[j].RemoveStation(stations[i]);
                    factories[j].Settings.ResetSpecialization();
                }
            }
            // walker_nodes is null when people are not loaded, hence the null-conditional call.
            walker_nodes?.Destroy();
            // Particles are generated while Bridges, expansions and Roads still hold their parts.
            // The clears that follow would leave nothing to read.
            GenerateRemoveParticles();
            for (int i = 0; i < expansions.Count; i++)
            {
                expansions[i].Destroy();
            }
            expansions.Clear();
            base.DoDestroy();
            Roads.Clear();
            Bridges.Destroy();
            if (!entity.Dummy)
            {
                // The registry slot is freed under the same id that OnCreate or SetData used to
                // add it.
                Main.World.distributors.RemoveAt(Global_id);

                lock (Main.World.threshold.Distribution_centers)
                {
                    Main.World.threshold.Distribution_centers[entity.Threshold_id].Built--;
                }
                lock (Main.World.threshold.Stations)
                {
                    HudInfoUI.upkeep_stations += entity.Upkeep_coins_cost;
                }
            }
        }

        public void GenerateRemoveParticles()
        {
            //Remove bridge
            for (int i = 0; i < Bridges.Count; i++)
            {
                Sweet_Transit.World.Build.RemoveBridge.GenerateParticles(Bridges[i]);
            }

            //Remove expansions
            for (int i = 0; i < expansions.Count; i++)
            {
                BuildStructure.GenerateParticles(expansions[i].entity, expansions[i].tile, expansions[i].Direction, Defaults.particle_remove);
            }

            //Remove roads
            int checks = 0;
            // Roads can have null slots, so the loop counts only non-null entries and stops after
            // Roads.count of them. With count 2 and slots [road, null, road], indices 0 to 2 are
            // visited.
            for (int i = 0; checks < Roads.count; i++)
            {
                if (Roads[i] != null)
                {
                    checks++;
                    BuildStructure.GenerateRemoveParticles(Roads[i].tile);
                }
            }

            //Remove storage
            BuildStructure.GenerateParticles(entity, tile, Direction, Defaults.particle_remove);
        }

        public void ShowTooltip()
        {
        }

        public void UpdateGraphs()
        {
            // Pushes the current container values into the goods graph. Validate instead calls
            // Update, after storage has been rebuilt.
            Goods_graph.Write(goods.Containers);
        }

        public override void Update()
        {
            // Pending validation runs before the factory check, so storage and problems refresh
            // even when no factory is linked.
            if (validate)
            {
                Validate();
            }
            if (factories.Count == 0)
            {
                return;
            }
            for (int i = 0; i < factories.Count; i++)
            {
                // One destroyed factory triggers a full rescan. The loop then breaks, because the
                // rescan rebuilds the whole list.
                if (factories[i].destroyed)
                {
                    TryGetConnections();
                    break;
                }
            }
            // Goods move from factories to storage once per game second, not every frame.
            if (Main.World.time.New_second)
            {
                LoadGoods();
            }
        }

        /// <summary>
        /// Loads the buildings output into the centers storage.
        /// </summary>
        private void LoadGoods()
        {
            for (int i = 0, len = factories.Count; i < len; i++)
            {
                // j holds the output count and k walks the output containers.
                for (int j = factories[i].Settings.Output.Count, k = 0; k < j; k++)
                {
                    Container loading_container = factories[i].Settings.Output[k];
                    // GetContainerID returns -1 when storage has no container for that good, and
                    // containers that are already full are skipped. The call asks to move
                    // everything the factory has available.
                    int storage_container = goods.GetContainerID(loading_container.Goods);
                    if (storage_container != -1 && !goods.Containers[storage_container].Full)
                    {
                        loading_container.TransferTo(goods.Containers[storage_container], loading_container.Available);
                    }
                }
            }
        }

        public void TryValidate()
        {
            if (validate)
            {
                Validate();
            }
        }

        private void Validate()
        {
            // The flag is cleared first, so a validation requested during this run is not lost.
            validate = false;
            // Destroyed expansions are pruned before CalculateStats, because the upgrade
            // calculator reads the expansion list.
            ValidateExpansions();
            CalculateStats();
            Goods_graph.Update(goods.Containers);
            FindConnectionProblems();
        }

        private void CalculateStats()
        {
            // Capacities come from the entity's base values combined with every current expansion.
            UpgradeCalculator upgrade_calculator = new UpgradeCalculator(Entity);
            upgrade_calculator.Calculate(expansions);

            ContainerDynamic new_storage = new ContainerDynamic();
            GrowArray<GoodsValues> storage = upgrade_calculator.Upgrade_values.Inputs;
            float storage_mul = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_production;
            for (int i = 0; i < storage.Count; i++)
            {
                // Each capacity is scaled and rounded half up. Capacity 7 with multiplier 1.5
                // gives 10.5 + 0.5 = 11.0, stored as 11.
                new_storage.AddCapacity(storage[i].Goods, (int)(storage[i].capacity.Get() * storage_mul + 0.5f));
            }
            // Stored goods are moved into the new containers with no amount limit from this call.
            // The transfer distributor is then pointed at the new storage together with the
            // current factories.
            goods.TransferTo(new_storage, int.MaxValue);
            goods = new_storage;
            transfer.Update(new GoodsTransfer(new_storage), factories.GetReadOnly());
        }

        public void TryGetConnections()
        {
            // With no factories there is no type to prefer. Otherwise the first factory's entity
            // becomes the priority, so Limit_to_same_type keeps the current type.
            if (factories.Count == 0)
            {
                GetConnections();
                return;
            }
            GetConnections((FactoryEntity)factories[0].entity);
        }

        /// <summary>
        /// Steps: unlink stations from the old factories, clear the list, collect factories from
        /// the footprint and from tiles next to roads and ramps, update the transfer, then relink
        /// every station to every new factory.
        /// </summary>
        public void GetConnections(FactoryEntity priority = null)
        {
            for (int i = 0; i < stations.Count; i++)
            {
                for (int j = 0; j < factories.Count; j++)
                {
                    factories[j].RemoveStation(stations[i]);
                    factories[j].Settings.ResetSpecialization();
                }
            }
            factories.Clear();

            //Get factories inside building
            CollisionRectangle hitbox = new CollisionRectangle(new VectorRectangle(Width + 0.1f, Length + 0.1f));
            DynamicArray<CollisionPosition> collisions = hitbox.GetCollisions(Main.World.collisions[1], position);
            for (int i = 0; i < collisions.Count; i++)
            {
                // Parts that implement ISelectable resolve to their owner through Get_select_user,
                // so a factory is found from any of its pieces.
                if (collisions[i].user is ISelectable user)
                {
                    FactoryUser factory = user.Get_select_user as FactoryUser;
                    if (factory != null)
                    {
                        TryAddFactory(factory, priority);
                    }
                }
            }
            //Get bridges and roads
            for (int i = 0; i < Bridges.Count; i++)
            {
                // Both ramps of each bridge are checked, so factories at either end can connect.
                GetConnections(Bridges[i].ramp_start, priority);
                GetConnections(Bridges[i].ramp_end, priority);
            }
            Roads.Invoke((RoadUser _road) =>
            {
                GetConnections(_road, priority);
            });

            // The transfer must be updated before stations are relinked, so it holds the new
            // factory list.
            transfer.Update(new GoodsTransfer(goods), factories.GetReadOnly());
            for (int i = 0; i < stations.Count; i++)
            {
                stations[i].DirtyOtherStations();
                for (int j = 0; j < factories.Count; j++)
                {
                    factories[j].AddStation(stations[i]);
                    factories[j].Settings.ResetSpecialization();
                }
            }
        }

        private void GetConnections(ISelectable selectable, FactoryEntity priority)
        {
            // Parts flagged as not connecting are skipped, so a cut-off road or ramp adds no
            // factories.
            if (selectable.Connects)
            {
                GetConnections(selectable.Get_user.tile, priority);
            }
        }

        private void GetConnections(TileUser tile, FactoryEntity priority)
        {
            // All four orthogonal neighbours are checked. Null neighbours are dropped in
            // TryGetConnections.
            TryGetConnections(tile.ConnectionLeft, priority);
            TryGetConnections(tile.ConnectionTop, priority);
            TryGetConnections(tile.ConnectionRight, priority);
            TryGetConnections(tile.ConnectionBottom, priority);
        }

        private void TryGetConnections(TileUser tile, FactoryEntity priority)
        {
            if (tile == null)
            {
                return;
            }
            // A factory found either as the tile's locked object or through a connecting road user
            // on the tile is offered to TryAddFactory.
            FactoryUser factory = tile.objects.Locked as FactoryUser;
            if (factory != null)
            {
                TryAddFactory(factory, priority);
            }

            IRoadUser road = tile.GetRoadUser();
            if (road != null && road.Connects)
            {
                FactoryUser road_factory = road.Get_select_user as FactoryUser;
                if (road_factory != null)
                {
                    TryAddFactory(road_factory, priority);
                }
            }
        }

        /// <summary>
        /// With Limit_to_same_type and a priority, only factories of the priority entity are added.
        /// With the limit and no priority, the first factory found sets the type; for example,
        /// after a type A factory, a type B factory is skipped. Without the limit, every factory is
        /// added. AddSingle is used because the same factory can be reached from the footprint and
        /// from several tiles.
        /// </summary>
        private void TryAddFactory(FactoryUser factory, FactoryEntity priority)
        {
            if (Entity.Limit_to_same_type && priority != null)
            {
                if (factory.entity == priority)
                {
                    factories.AddSingle(factory);
                }
                return;
            }
            if (factories.Count == 0 || !Entity.Limit_to_same_type || factories[0].entity == factory.entity)
            {
                factories.AddSingle(factory);
            }
        }

        public void ConnectionsOnRemove()
        {
            // On removal, every live expansion, every road and every bridge is reset to not
            // connecting and queued. check.Validate(this) then decides again which parts still
            // reach this structure.
            validate = true;

            ConnectionChecking check = new ConnectionChecking();
            for (int i = 0; i < expansions.Count; i++)
            {
                if (!expansions[i].destroyed)
                {
                    expansions[i].Connects = false;
                    check.Add(new ConnectionItem(expansions[i]));
                }
            }
            for (int i = 0, checks = 0; checks < Roads.count; i++)
            {
                if (Roads[i] != null)
                {
                    checks++;
                    Roads[i].Connects = false;
                    check.Add(new ConnectionItem(Roads[i]));
                }
            }
            for (int i = 0; i < Bridges.Count; i++)
            {
                Bridges[i].connects = false;
                check.Add(new ConnectionItem(Bridges[i].ramp_start));
                check.Add(new ConnectionItem(Bridges[i].ramp_end));
            }

            check.Validate(this);
            for (int i = 0; i < stations.Count; i++)
            {
                stations[i].ValidateConnection();
            }
            FindConnectionProblems();
        }

        public void ConnectionsOnBuild()
        {
            // On build, only parts that are not connecting yet are queued, and only stations
            // without a valid connection are revalidated.
            validate = true;

            ConnectionChecking check = new ConnectionChecking();
            for (int i = 0; i < expansions.Count; i++)
            {
                if (!expansions[i].Connects)
                {
                    check.Add(new ConnectionItem(expansions[i]));
                }
            }
            for (int i = 0, checks = 0; checks < Roads.count; i++)
            {
                if (Roads[i] != null)
                {
                    checks++;
                    if (!Roads[i].Connects)
                    {
                        check.Add(new ConnectionItem(Roads[i]));
                    }
                }
            }
            for (int i = 0; i < Bridges.Count; i++)
            {
                if (!Bridges[i].connects)
                {
                    check.Add(new ConnectionItem(Bridges[i].ramp_start));
                    check.Add(new ConnectionItem(Bridges[i].ramp_end));
                }
            }

            check.Validate(this);
            for (int i = 0; i < stations.Count; i++)
            {
                if (!stations[i].Has_valid_connection)
                {
                    stations[i].ValidateConnection();
                }
            }
            FindConnectionProblems();
        }

        private void FindConnectionProblems()
        {
            // Adds one per disconnected expansion, road and bridge; a bridge is judged by its
            // start ramp. One expansion and two roads cut off gives 3.
            int problems = 0;
            expansions.Invoke((_user) =>
            {
                problems += _user.Connects ? 0 : 1;
            });
            Bridges.Invoke((_user) =>
            {
                problems += _user.ramp_start.Connects ? 0 : 1;
            });
            Roads.Invoke((_user) =>
            {
                problems += _user.Connects ? 0 : 1;
            });

            if (problems > 0)
            {
                Main.World.Problems.Connection.Register(new ProblemsItem(this, problems, GetNextConnectionProblem));
            }
            else
            {
                Main.World.Problems.Connection.Unregister(this);
            }
        }

        private WorldUser GetNextConnectionProblem(ProblemsItem item)
        {
            // The search runs through expansions, then roads, then bridges. id is passed by ref so
            // the position carries over from item.last_id across all three lists.
            int id = item.last_id;
            WorldUser result = expansions.ReturnIf((_user) =>
            {
                return ProblemsItem.IsTheNextConnectionProblem(_user, ref id);
            }, null);
            if (result != null)
            {
                return result;
            }
            result = Roads.ReturnIf((_user) =>
            {
                return ProblemsItem.IsTheNextConnectionProblem(_user, ref id);
            });
            if (result != null)
            {
                return result;
            }
            BridgeData bridge_result = Bridges.ReturnIf((_user) =>
            {
                return ProblemsItem.IsTheNextConnectionProblem(_user.ramp_start, ref id);
            }, null);
            if (bridge_result != null)
            {
                return bridge_result.ramp_start;
            }
            return null;
        }

        /// <summary>
        /// The new station is linked to every current factory. GetConnections relinks it after each
        /// rescan.
        /// </summary>
        public void AddStation(StationUser user)
        {
            stations.Add(user);
            for (int i = 0; i < factories.Count; i++)
            {
                factories[i].AddStation(user);
            }
        }

        public void RemoveStation(StationUser user)
        {
            stations.Remove(user);
            for (int i = 0; i < factories.Count; i++)
            {
                factories[i].RemoveStation(user);
            }
        }

        public void AddExpansionBuilding(BuildItemSettings settings)
        {
            // The expansion is created with this structure as its parent and set on its tile.
            // Storage is recalculated on the next Validate.
            WarehouseExpansionUser user = new WarehouseExpansionUser(settings.tile, settings, this);
            expansions.Add(user);
            settings.tile.SetUser(user);
            validate = true;
        }

        public void Invalidate()
        {
            validate = true;
        }

        private void ValidateExpansions()
        {
            // If no expansion is destroyed, the list is kept. Otherwise a new list holds only the
            // live ones; 5 expansions with 2 destroyed give a new list of 3.
            int count = 0;
            for (int i = 0; i < expansions.Count; i++)
            {
                if (!expansions[i].destroyed)
                {
                    count++;
                }
            }
            if (count == expansions.Count)
            {
                return;
            }
            GrowArray<WarehouseExpansionUser> result = new GrowArray<WarehouseExpansionUser>(count);
            for (int i = 0; i < expansions.Count; i++)
            {
                if (!expansions[i].destroyed)
                {
                    result.Add(expansions[i]);
                }
            }
            expansions = result;
        }

        public override void OnSelect()
        {
            base.OnSelect();
            // A UI instance is added only if none is open for this structure, so selecting again
            // does not duplicate it.
            if (!Main.World.UIOpen(this))
            {
                Main.World.UIAdd(new UIInstance(instance => { return DistributionCenterUI.Get(instance, this); }, this));
            }
            BuildHud.List_type = BuildHud.ListType.Selection;
            BuildHud.Reopen();
        }

        public override void OnDeselect()
        {
            base.OnDeselect();
            Main.World.UIRemove(this);
        }

        public override ContextTemplate GetContextControl()
        {
            return new DistributionCenterContextcs(this);
        }

        public void AddBridge(BridgeData bridge)
        {
            Bridges.Add(bridge);
            bridge.InitialiseRoadData();
        }

        public void RemoveBridge(BridgeData bridge)
        {
            Bridges.Remove(bridge);
        }

        public ITransferPoint GetGoodsTransfer()
        {
            return this;
        }

        protected override System.Type GetEntityType()
        {
            return typeof(DistributionCenterEntity);
        }

        private void SetEntrances()
        {
            // walker_nodes may be null when people are not loaded.
            entrances = GetEntrances(walker_nodes);
        }

        private void ClearEntrances()
        {
            if (entrances != null)
            {
                for (int i = 0; i < entrances.Length; i++)
                {
                    entrances[i].Destroy();
                }
            }
            entrances = null;
        }

        public override void UpdateControl()
        {
            // Direction and variation are saved before base.UpdateControl, so a rotation or
            // variation change can rebuild the entrances. They are rebuilt only if they existed.
            byte dir = Direction;
            int variation = Variation;
            base.UpdateControl();
            if (dir != Direction || variation != Variation)
            {
                if (entrances != null)
                {
                    ClearEntrances();
                    SetEntrances();
                }
            }
        }

        public void AddWaiting(int[] waiting)
        {
            for (int i = 0; i < factories.Count; i++)
            {
                factories[i].AddWaiting(waiting);
            }
        }

        public void RecalculateStorage()
        {
            Validate();
        }

        /// <summary>
        /// The bonus is the number of enabled factories, capped at
        /// Defaults.specialization_bonus_max_count. It is applied only to settings owned by a
        /// connected factory, and it never lowers the value. With three enabled factories and a cap
        /// of at least three, a specialization of 1 becomes 3 and a specialization of 5 stays 5.
        /// </summary>
        public void ApplySpecialization(FactorySettings settings)
        {
            //Count enabled factories
            int max = 0;
            for (int i = 0; i < factories.Count; i++)
            {
                if (factories[i].Enabled)
                {
                    max++;
                }
            }
            max = MathHelper.Min(max, Defaults.specialization_bonus_max_count);

            for (int i = 0; i < factories.Count; i++)
            {
                if (factories[i].Settings == settings)
                {
                    settings.specialization = MathHelper.Max(settings.specialization, max);
                    break;
                }
            }
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // SetData reads this byte first and discards it.
            stream += (byte)28;
            base.GetData(header, stream);
            stream += Global_id;
        }

        /// <summary>
        /// The order must match SetDataCustom: expansions, bridges, roads, goods, then the optional
        /// factory entity.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, SavingStream stream)
        {
            //Expansions
            stream += expansions.Count;
            for (int i = 0; i < expansions.Count; i++)
            {
                // Expansions are saved by position. SetDataCustom finds each one through the
                // locked object at Vector3(X, 0, Z).
                stream += expansions[i].position.X;
                stream += expansions[i].position.Z;
            }

            //Bridges
            Bridges.GetData(header, stream);

            //Roads
            stream += Roads.count;
            // Roads are saved by tile coordinates, after their count.
            Roads.Invoke((RoadUser user) =>
            {
                stream += user.tile.X;
                stream += user.tile.Y;
            });
            goods.GetData(header, stream);
            if (factories.Count > 0)
            {
                stream += true;
                // Only the first factory's entity is saved. On load it becomes the priority for
                // the deferred connection scan.
                stream += header.AddEntity(factories[0].entity);
            }
            else
            {
                stream += false;
            }
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            _ = (byte)stream;
            base.SetData(header, stream);
            Global_id = stream;
            // Registered under the saved id, so OnCreate sees an id other than -1 and skips
            // registration.
            Main.World.distributors.Add(this, Global_id);
        }

        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            //Expansions
            int count = stream;
            if (count == 0)
            {
                // An empty save still gets a list with capacity 8.
                expansions = new GrowArray<WarehouseExpansionUser>(8);
            }
            else
            {
                expansions = new GrowArray<WarehouseExpansionUser>(count);
                for (int i = 0; i < count; i++)
                {
                    WarehouseExpansionUser user = (WarehouseExpansionUser)WorldChunkHandler.GetUser(new Vector3(stream, 0, stream)).objects.Locked;
                    expansions.Add(user);
                    // Links each loaded expansion back to this structure as its parent.
                    user.TrySetParent(this);
                }
            }

            //Bridges
            Bridges = BridgeDataExtension.SetData(header, stream, this);
            Bridges.InitialiseRoadData();

            //Roads
            int roads = stream;
            // Capacity is at least 2, matching the building constructor.
            Roads = new ThreadSafeUserArray<RoadUser>(roads > 2 ? roads : 2);
            for (int i = 0; i < roads; i++)
            {
                RoadUser road = WorldChunkHandler.GetUser(new Point(stream, stream)).GetUser<RoadUser>();
                // Each road's parent id is Global_id plus 1000000; for example, id 3 gives
                // 1000003. The road slot id comes from Roads.Add.
                road.Id_parent = Global_id + 1000000;
                road.id_road = Roads.Add(road);
                road.GenerateNode();

                lock (Main.World.threshold.Roads)
                {
                    // Loaded roads are counted in the shared road threshold under its lock.
                    Main.World.threshold.Roads[road.Entity.Threshold_id].Built++;
                }
            }

            // Storage, graph and problems are recomputed on the first Update after loading.
            validate = true;
            ContainerDynamic _goods = new ContainerDynamic();
            _goods.SetData(header, stream);
            // Invalid containers from the save are removed before the transfer and graph are built
            // on this storage.
            _goods.CleanUpInvalid();
            goods = _goods;
            transfer = new GoodsTransferDistributor(new GoodsTransfer(goods));
            Goods_graph = new DynamicGoodsGraph(goods.Containers);

            // A saved flag tells whether a factory entity follows. The scan is queued on
            // header.end_tasks instead of running now. It uses the entity as priority when that
            // entity resolves, and a plain scan otherwise.
            if (stream)
            {
                FactoryEntity _entity = header.GetEntity<FactoryEntity>(stream);
                if (_entity != null)
                {
                    header.end_tasks.Add(() =>
                    {
                        GetConnections(_entity);
                    });
                    return;
                }
            }
            header.end_tasks.Add(() =>
            {
                GetConnections();
            });
        }
    }
}
