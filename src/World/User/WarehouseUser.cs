/*
 * Runs the single warehouse building: a dynamic goods store whose per-good capacities come from
 * its entity plus attached expansion buildings, together with the roads, bridges, stations and
 * walking-node entrances tied to it. Changes such as adding an expansion or reconnecting roads
 * only set the validate flag, and the next Update or TryValidate rebuilds everything in order:
 * drop destroyed expansions, recompute capacities into a new container, refresh UI, HUD and goods
 * graph, then re-count connection problems. Creation and destruction register or clear the world's
 * warehouse reference and adjust warehouse threshold counts and upkeep under a lock. Saving writes
 * expansions, bridges, goods and roads in a fixed order that loading reads back.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.World.Build;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.Walkers;
using STVisual.Utility;
using STMG.Drawing;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Version = STVisual.Utility.Version;

namespace Sweet_Transit.World.User
{
    public class WarehouseUser : StructureUser, ITransferPoint, ITransferPointGet, ISelectable, IWorldUserInfo, IBridgeHolder, IUIDrawUser, IWarehouseExpansionHolder
    {
        /// <summary>
        /// Replaced with a new container each time capacities are recalculated or data is loaded,
        /// so other code should not keep an old reference.
        /// </summary>
        public ContainerDynamic goods;
        /// <summary>
        /// Wraps the current goods container and is rebuilt every time goods is replaced.
        /// </summary>
        private GoodsTransfer goods_transfer;
        private GrowArray<WarehouseExpansionUser> expansions;
        private GrowArray<BridgeData> bridges;
        private GrowArray<StationUser> stations;
        /// <summary>
        /// Dirty flag; Update and TryValidate run Validate only while it is set.
        /// </summary>
        public bool validate;

        public ThreadSafeUserArray<RoadUser> Roads { get; private set; }
        public bool Infinite { get; private set; }
        public bool Connects { get => true; set { } }
        public DynamicGoodsGraph Goods_graph { get; private set; }
        public GoodsStatsCollection Goods_stats { get; private set; }

        public WalkingNodeSystem walker_nodes;
        private WalkingNode[] entrances;
        public WarehouseUI ui_instance;


        public new WarehouseEntity Entity => (WarehouseEntity)entity;
        public GrowArrayRead<WarehouseExpansionUser> Expansions => expansions.GetReadOnly();
        public GrowArrayRead<BridgeData> Bridges => bridges.GetReadOnly();
        public WorldUser Get_select_user => this;


        //People transfer
        public Sweet_Transit.World.People.IPeopleTransfer People_transfer => null;

        //Goods transfer
        public Sweet_Transit.World.Goods.IGoodsTransfer Goods_transfer => goods_transfer;
        public GrowArrayRead<StationUser> Connected_stations => stations.GetReadOnly();

        WorldUser IUIDrawUser.User => this;
        public bool Needs_connection => false;


        /// <summary>
        /// Leaves goods, expansions and bridges unassigned; SetDataCustom assigns them from the
        /// stream.
        /// </summary>
        public WarehouseUser()
        {
            this.stations = new GrowArray<StationUser>(2);
            this.Roads = new ThreadSafeUserArray<RoadUser>(1);
            this.Goods_stats = new GoodsStatsCollection();
            if (GameSettings.People_loaded)
                this.walker_nodes = new WalkingNodeSystem();
        }
        public WarehouseUser(TileUser tile, BuildItemSettings settings) : base(tile, settings)
        {
            // Base storage size is the sum of two world limitation values and scales every
            // per-good capacity.
            float size = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_warehouse;
            this.goods = new ContainerDynamic(size, Entity.Storage);
            this.goods_transfer = new GoodsTransfer(goods);
            Main.World.upkeep.FindContainers(goods);

            this.expansions = new GrowArray<WarehouseExpansionUser>(8);
            this.bridges = new GrowArray<BridgeData>(2);
            this.stations = new GrowArray<StationUser>(2);
            this.Roads = new ThreadSafeUserArray<RoadUser>(2);

            // The graph is built from the current containers and updated again in Validate after
            // goods is replaced.
            this.Goods_graph = new DynamicGoodsGraph(goods.Containers);
            this.Goods_stats = new GoodsStatsCollection();
            if (GameSettings.People_loaded)
                this.walker_nodes = new WalkingNodeSystem();
        }

        #region Draw
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);
            // Expansions are drawn one by one, while bridges and roads use their collections' own
            // DrawGhost.
            for (int i = 0; i < expansions.Count; i++)
                expansions[i].DrawGhost(camera, layers, color);
            bridges.DrawGhost(camera, layers, color);
            Roads.DrawGhost(camera, layers, color);
        }
        /// <summary>
        /// Draws only the warehouse itself, without expansions, bridges or roads.
        /// </summary>
        public void DrawGhostSimple(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            base.DrawGhost(camera, layers, color);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            var color = GetBuildModeColor(this, build_id, this);
            DrawBuildMode(camera, layers, color);
        }
        public void DrawUI(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer_bottom, DrawBatchLayer<STMG.Drawing.VertexPositionColor2Texture, STMG.Drawing.DrawMultiTexture> layer_middle, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer_top, PanelCollisionCollection collisions)
        {
            MapUserUI.DrawUI(this, Main.data.Localization.GetWarehouseUI("warehouse"), camera, layer_bottom, layer_middle, layer_top, collisions);
        }
        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            // Entrances stay null until OnCreate calls SetEntrances, so nothing is drawn before
            // that.
            if (entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Draw(camera, layer);
        }
        public void DrawUIMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, PanelCollisionCollection collisions)
        {
            MapUserUI.DrawUIMapSpot(this, Entity.Map_color_icon_back, Entity.Map_color_icon_trim, Entity.Map_color_icon, GraphicsCollection.Map_icon_warehouse, camera, layer, collisions);
        }
        #endregion

        public void ShowTooltip()
        {

        }

        /// <summary>
        /// The expansion is added to the list and placed on its tile, but capacities change only on
        /// the next validation pass.
        /// </summary>
        public void AddExpansionBuilding(BuildItemSettings settings)
        {
            var expansion = new WarehouseExpansionUser(settings.tile, settings, this);
            expansions.Add(expansion);
            settings.tile.SetUser(expansion);
            validate = true;
        }
        public void Invalidate()
        {
            validate = true;
        }

        public void AddBridge(BridgeData bridge)
        {
            // Road data is initialised for the whole bridge collection after each addition.
            bridges.Add(bridge);
            bridges.InitialiseRoadData();
            ValidateUI();
        }
        public void RemoveBridge(BridgeData bridge)
        {
            bridges.Remove(bridge);
            ValidateUI();
        }
        /// <summary>
        /// With a pending validation, Validate refreshes UI items itself through ValidateUI;
        /// otherwise only the item list is refreshed. HUD warehouse info is updated every frame
        /// either way.
        /// </summary>
        public override void Update()
        {
            if (validate)
                Validate();
            else
                ui_instance?.UpdateItems();

            HudInfoUI.UI?.UpdateWarehouseInfo();
        }

        public void TryValidate()
        {
            if(validate)
                Validate();
        }
        /// <summary>
        /// Order matters: destroyed expansions are dropped before stats so they add no capacity,
        /// the HUD and goods graph are updated after CalculateStats has swapped in the new
        /// container, and connection problems are counted last.
        /// </summary>
        private void Validate()
        {
            validate = false;
            ValidateExpansions();
            CalculateStats();
            ValidateUI();
            HudInfoUI.UI?.UpdateWarehouseGoods();
            Goods_graph.Update(goods.Containers);
            FindConnectionProblems();
        }
        /// <summary>
        /// Validates at once rather than setting the flag, so containers are filled to their
        /// maximum before the next frame.
        /// </summary>
        public void SetInfinite(bool value)
        {
            Infinite = value;
            Validate();
        }
        private void ValidateUI()
        {
            if (ui_instance == null)
                return;

            ui_instance.UpdateInfo();
            ui_instance.UpdateItems();
        }
        /// <summary>
        /// Example: with 5 expansions of which 2 are destroyed, solids is 3 and a new array holding
        /// the 3 survivors replaces the old one; with none destroyed the existing array is kept.
        /// </summary>
        private void ValidateExpansions()
        {
            int solids = 0;
            for (int i = 0; i < expansions.Count; i++)
            {
                if (!expansions[i].destroyed)
                    solids++;
            }

            if (solids == expansions.Count)
                return;

            var new_expansions = new GrowArray<WarehouseExpansionUser>(solids);
            for (int i = 0; i < expansions.Count; i++)
                if (!expansions[i].destroyed)
                    new_expansions.Add(expansions[i]);

            this.expansions = new_expansions;
        }

        /// <summary>
        /// Builds a fresh container from the upgrade inputs of the entity and its expansions, moves
        /// all current goods into it, and makes it the active store.
        /// </summary>
        private void CalculateStats()
        {
            var calc = new UpgradeCalculator(Entity);
            calc.Calculate(expansions);

            var goods = new ContainerDynamic();
            var inputs = calc.Upgrade_values.Inputs;
            float size = Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_warehouse;
            for (int i = 0; i < inputs.Count; i++)
                goods.AddCapacity(inputs[i].Goods, (int)(inputs[i].capacity.Get() * size + 0.5f));

            // Moves contents from the old container into the new one; goods without a matching
            // container in the new layout are not carried over by this code.
            this.goods.TransferTo(goods, int.MaxValue);

            this.goods = goods;
            goods_transfer = new GoodsTransfer(goods);

            // Infinite mode raises each capacity by int.MaxValue minus its current capacity, so
            // the total reaches int.MaxValue, then fills by the container's free amount.
            if (Infinite)
            {
                for (int i = 0; i < this.goods.Containers.Length; i++)
                {
                    var capacity = int.MaxValue - this.goods.Containers[i].Capacity;
                    this.goods.Containers[i].AddCapacity(capacity);
                    this.goods.Containers[i].Fill(this.goods.Containers[i].Free);
                }
            }

            // The new container is handed to upkeep again, as the earlier one was in the
            // constructor.
            Main.World.upkeep.FindContainers(this.goods);
        }

        /// <summary>
        /// Moves every non-empty container's amount to the world's goods gift pool and empties it
        /// by filling with the negative amount.
        /// </summary>
        private void SendGoodsToGifts()
        {
            for (int i = 0; i < goods.Containers.Length; i++)
            {
                if (goods.Containers[i].Amount > 0)
                {
                    Main.World.Goods_gift.AddGoods(goods.Containers[i].Goods, goods.Containers[i].Amount);
                    goods.Containers[i].Fill(-goods.Containers[i].Amount);
                }
            }
        }

        /// <summary>
        /// The world's warehouse reference and chunk UI are set even for dummy entities; threshold
        /// counts and upkeep are changed only for real ones.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            SetEntrances();

            Main.World.warehouse = this;
            tile.AddChunkUI(this);
            if (entity.Dummy)
                return;

            // Locking the warehouses threshold list keeps the Built count and the upkeep total
            // changing together; DoDestroy reverses both under the same lock.
            lock (Main.World.threshold.Warehouses)
            {
                Main.World.threshold.Warehouses[entity.Threshold_id].Built++;
                HudInfoUI.upkeep_warehouse -= entity.Upkeep_coins_cost;
            }

            // The HUD panel is shown only once the world is loaded, so it is not shown while the
            // world is still being loaded.
            if (goods != null && HudInfoUI.UI != null && Main.World.loaded)
            {
                HudInfoUI.UI.ShowWarehouseInfo(true);
                HudInfoUI.UI.UpdateWarehouseGoods();
            }
        }
        /// <summary>
        /// Particles are generated first, while expansions, bridges and roads are still attached,
        /// since the loop below clears the expansion list.
        /// </summary>
        protected override void DoDestroy()
        {
            GenerateRemoveParticles();
            for (int i = 0; i < expansions.Count; i++)
                expansions[i].Destroy();

            expansions.Clear();

            // Outside edit mode, stats are recalculated with no expansions left, shrinking
            // capacities to the base entity's, and whatever goods remain are sent to the gift
            // pool.
            if (!Main.World.edit_mode)
            {
                if (!entity.Dummy)
                    CalculateStats();

                SendGoodsToGifts();
            }

            bridges.Destroy();
            Roads.Destroy();

            walker_nodes?.Destroy();
            base.DoDestroy();

            // Clears the world's warehouse reference set in OnCreate.
            Main.World.warehouse = null;
            tile.RemoveChunkUI(this);

            if (!entity.Dummy)
            {
                lock (Main.World.threshold.Warehouses)
                {
                    Main.World.threshold.Warehouses[entity.Threshold_id].Built--;
                    HudInfoUI.upkeep_warehouse += entity.Upkeep_coins_cost;
                }
            }


            HudInfoUI.UI?.ShowWarehouseInfo(false);

            // Removes any connection problem entry registered by FindConnectionProblems.
            Main.World.Problems.Connection.Unregister(this);
        }

        public ITransferPoint GetGoodsTransfer()
        {
            return this;
        }
        /// <summary>
        /// Returns null when the warehouse has no container for the given goods, i.e. when
        /// GetContainerID reports -1.
        /// </summary>
        public Container GetGoodsContainer(GoodsEntity goods)
        {
            int id = this.goods.GetContainerID(goods);
            if (id != -1)
                return this.goods.Containers[id];

            return null;
        }

        public override bool CanDestroy()
        {
            return base.CanDestroy() && Main.World.Limitations.D_warehouse;
        }
        public override void OnSelect()
        {
            base.OnSelect();

            // Opens the warehouse UI only if it is not already open for this user.
            if (!Main.World.UIOpen(this))
                Main.World.UIAdd(new UIInstance((instance) => WarehouseUI.Get(instance, this), this));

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
            return new ContextTemplate().Construct(entity.Translated_name, entity, 1);
        }

        /// <summary>
        /// Marks every live expansion, every road and every bridge as disconnected, then lets
        /// ConnectionChecking work out which of them still reach the warehouse; stations are
        /// revalidated afterwards.
        /// </summary>
        public void ConnectionsOnRemove()
        {
            var changes = new ConnectionChecking();

            for (int i = 0; i < expansions.Count; i++)
                if (!expansions[i].destroyed)
                {
                    expansions[i].Connects = false;
                    changes.Add(new ConnectionItem(expansions[i]));
                }

            // Road slots can contain nulls, so id walks the slots while i counts only occupied
            // ones, stopping once count users are seen. Example: slots [road, null, road] with
            // count 2 visit ids 0 and 2 and stop.
            for (int id = 0, i = 0; i < Roads.count; id++)
                if (Roads[id] != null)
                {
                    i++;
                    Roads[id].Connects = false;
                    changes.Add(new ConnectionItem(Roads[id]));
                }

            for (int i = 0; i < Bridges.Count; i++)
            {
                Bridges[i].connects = false;
                changes.Add(new ConnectionItem(Bridges[i].ramp_start));
                changes.Add(new ConnectionItem(Bridges[i].ramp_end));
            }

            changes.Validate(this);
            Validate();
            for (int i = 0; i < stations.Count; i++)
                stations[i].ValidateConnection();


            FindConnectionProblems();
        }
        /// <summary>
        /// Unlike the removal path, only items currently marked disconnected are checked, and only
        /// stations without a valid connection are revalidated.
        /// </summary>
        public void ConnectionsOnBuild()
        {
            var changes = new ConnectionChecking();

            for (int i = 0; i < expansions.Count; i++)
                if (!expansions[i].Connects)
                    changes.Add(new ConnectionItem(expansions[i]));
                  
            for (int id = 0, i = 0; i < Roads.count; id++)
                if (Roads[id] != null)
                {
                    i++;
                    if (!Roads[id].Connects)
                        changes.Add(new ConnectionItem(Roads[id]));
                }

            for (int i = 0; i < Bridges.Count; i++)
            {
                if (!Bridges[i].connects)
                {
                    changes.Add(new ConnectionItem(Bridges[i].ramp_start));
                    changes.Add(new ConnectionItem(Bridges[i].ramp_end));
                }
            }

            changes.Validate(this);
            Validate();
            for (int i = 0; i < stations.Count; i++)
                if (!stations[i].Has_valid_connection)
                    stations[i].ValidateConnection();
            

            FindConnectionProblems();
        }
        private void FindConnectionProblems()
        {
            int _problems = 0;
            // Each disconnected expansion, bridge and road adds one; bridges are judged by their
            // start ramp only.
            expansions.Invoke((_user) => _problems += _user.Connects ? 0 : 1);
            bridges.Invoke((_user) => _problems += _user.ramp_start.Connects ? 0 : 1);
            Roads.Invoke((_user) => _problems += _user.Connects ? 0 : 1);

            // A single registration per warehouse carries the total and a callback used to step
            // through the problem items.
            if(_problems > 0)
                Main.World.Problems.Connection.Register(new ProblemsItem(this, _problems, GetNextConnectionProblem));
            else
                Main.World.Problems.Connection.Unregister(this);
        }

        /// <summary>
        /// Searches expansions, then roads, then bridges, passing the same id by reference so
        /// counting carries across the three groups starting from the item's last id; for a bridge
        /// the start ramp is returned.
        /// </summary>
        private WorldUser GetNextConnectionProblem(ProblemsItem item)
        {
            int _id = item.last_id;
            WorldUser _user = expansions.ReturnIf(_expansion => ProblemsItem.IsTheNextConnectionProblem(_expansion, ref _id));
            if (_user != null)
                return _user;

            _user = Roads.ReturnIf(_road => ProblemsItem.IsTheNextConnectionProblem(_road, ref _id));
            if (_user != null)
                return _user;

            var ramp = bridges.ReturnIf(_bridge => ProblemsItem.IsTheNextConnectionProblem(_bridge.ramp_start, ref _id));
            if (ramp != null)
                return ramp.ramp_start;

            return null;
        }

        /// <summary>
        /// No duplicate check is made, so adding a station twice stores it twice.
        /// </summary>
        public void AddStation(StationUser user)
        {
            stations.Add(user);
        }
        public void RemoveStation(StationUser user)
        {
            stations.Remove(user);
        }

        public void GenerateRemoveParticles()
        {
            for (int i = 0; i < bridges.Count; i++)
                Sweet_Transit.World.Build.RemoveBridge.GenerateParticles(bridges[i]);

            for (int i = 0; i < expansions.Count; i++)
                BuildStructure.GenerateParticles(expansions[i].entity, expansions[i].tile, expansions[i].Direction, Defaults.particle_remove);

            for (int id = 0, i = 0; i < Roads.count; id++)
                if (Roads[id] != null)
                {
                    i++;
                    BuildStructure.GenerateRemoveParticles(Roads[id].tile);
                }

            BuildStructure.GenerateParticles(entity, tile, Direction, Defaults.particle_remove);
        }

        #region Exclusive
        protected override System.Type GetEntityType()
        {
            return typeof(WarehouseEntity);
        }
        #region Entrance
        /// <summary>
        /// Entrances are built from walker_nodes, which stays null when people are not loaded.
        /// </summary>
        private void SetEntrances()
        {
            entrances = GetEntrances(walker_nodes);
        }
        private void ClearEntrances()
        {
            if(entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Destroy();

            entrances = null;
        }
        /// <summary>
        /// Direction and variation are captured before the base update so entrances are rebuilt
        /// only when either changes, and only if they already exist.
        /// </summary>
        public override void UpdateControl()
        {
            byte direction = this.Direction;
            int variation = this.Variation;
            base.UpdateControl();

            if (direction != this.Direction || variation != this.Variation)
            {
                if(entrances != null)
                {
                    ClearEntrances();
                    SetEntrances();
                }
            }
        }
        #endregion
        public void RecalculateStorage()
        {
            Validate();
        }
        #endregion

        #region Saving
        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            // The user type byte is written before the base data, matching the byte SetData reads
            // first.
            stream += (byte)UserID.Warehouse;
            base.GetData(header, stream);
        }
        /// <summary>
        /// Layout: expansion count and each X/Z position, bridge data, goods data, then road count
        /// and each road tile X/Y; SetDataCustom reads the same order.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            stream += expansions.Count;
            for (int i = 0; i < expansions.Count; i++)
            {
                stream += expansions[i].position.X;
                stream += expansions[i].position.Z;
            }
            bridges.GetData(header, stream);
            goods.GetData(header, stream);

            stream += Roads.count;
            Roads.Invoke((user) =>
            {
                stream += user.tile.X;
                stream += user.tile.Y;
            });
        }
        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            // The type byte is read only to advance the stream; saves older than 0.1.14 hold a
            // second such byte after the base data.
            UserID type = (UserID)(byte)stream;
            base.SetData(header, stream);

            if (header.version < new Version(0, 1, 14))
                type = (UserID)(byte)stream;
        }
        public override void SetDataCustom(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            // A zero count still creates an array with capacity 8.
            int length = stream;
            if (length == 0)
                expansions = new GrowArray<WarehouseExpansionUser>(8);
            else
            {
                expansions = new GrowArray<WarehouseExpansionUser>(length);
                for (int i = 0; i < length; i++)
                {
                    // Arguments are read left to right, so the first value is X and the second Z,
                    // matching the order written in GetDataCustom.
                    var user = WorldChunkHandler.GetUser(new Vector3(stream, 0, stream)).objects.Locked as WarehouseExpansionUser;
                    expansions.Add(user);
                    user.TrySetParent(this);
                }
            }

            bridges = BridgeDataExtension.SetData(header, stream, this);
            bridges.InitialiseRoadData();
            // Validation is deferred so capacities are recomputed from the loaded expansions on
            // the next Update or TryValidate.
            validate = true;

            ContainerDynamic goods = new ContainerDynamic();
            goods.SetData(header, stream);
            // Loaded containers are cleaned before goods, its transfer wrapper and the graph are
            // rebuilt around them.
            goods.CleanUpInvalid();

            this.goods = goods;
            this.goods_transfer = new GoodsTransfer(goods);
            this.Goods_graph = new DynamicGoodsGraph(goods.Containers);

            // Saves older than 0.2.21 have no road section, so the road array from the constructor
            // is kept.
            if (header.version < new Version(0, 2, 21))
                return;

            int lenroads = stream;
            // Array capacity is at least 2: a save with 1 road still gets room for 2.
            Roads = new ThreadSafeUserArray<RoadUser>(lenroads > 2 ? lenroads : 2);
            for (int i = 0; i < lenroads; i++)
            {
                var user = WorldChunkHandler.GetUser(new Point(stream, stream)).GetUser<RoadUser>();
                // Each road is marked with int.MaxValue as its parent id, stores the slot index
                // returned by Add, builds its node, and counts toward the roads threshold under
                // its lock.
                user.Id_parent = int.MaxValue;
                user.id_road = Roads.Add(user);
                user.GenerateNode();

                lock (Main.World.threshold.Roads)
                    Main.World.threshold.Roads[user.Entity.Threshold_id].Built++;
            }
        }
        #endregion
    }
}
