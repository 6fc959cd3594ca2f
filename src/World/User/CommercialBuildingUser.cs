/*
 * Runs a city production building. Once connected by road and attached to a storage with a free
 * slot, it uses workers to turn inputs reserved from the city's goods into outputs held in city
 * containers. Each frame, UpdatePaused first checks the road state and keeps the storage link.
 * Update then either drops reservations when the building cannot work, or advances a production
 * timer whose completed cycles produce batches. Production and upkeep rates are reported to the
 * city goods stats as running differences, and problems are registered and unregistered with the
 * world's problem lists as conditions change. AfterCityAdded must run before Update, because it
 * creates the input reservation and the output containers. Saving splits into a main pass and a
 * custom pass, which restores workers and the storage link.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using STMG;
using STMG.Utility;

using STVisual;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using System;
using Timer = STVisual.Utility.Timer;
using FactoryContainer = Sweet_Transit.World.People.FactoryContainer;
using Sweet_Transit.UIPresets;

namespace Sweet_Transit.World.User
{
    public class CommercialBuildingUser : CityBuildingUser, IWaterLandUser, IStorageUser, IWorldUserInfo
    {
        private CommercialBuildingEntity entity;

        public FactoryContainer Workers { get; private set; }
        private Timer production_timer;
        private short services_provided;
        /// <summary>
        /// Input reservation against city goods. It is created in AfterCityAdded or SetData and
        /// replaced on upgrade.
        /// </summary>
        private ContainerReservation inputs;
        private Container[] outputs;
        /// <summary>
        /// Fractional output carried between batches, one entry per output.
        /// </summary>
        private float[] outputs_factor;
        private IStorage storage;
        private byte batch;
        /// <summary>
        /// Production and upkeep rates last reported to the city goods stats, kept so that only the
        /// change is registered.
        /// </summary>
        private int[] last_output;
        private int[] last_input;

        /// <summary>
        /// A multiplier below 1 means a needed service is missing. Bit i of services_provided marks
        /// Service_needed[i] as provided.
        /// </summary>
        private float service_efficiency = 1;

        public int income_current;
        public ValueHistory<int>.Interval income;

        public bool Can_be_on_land => true;
        public bool Can_be_on_water => entity.Needs_water;
        /// <summary>
        /// All conditions must hold together: reserved inputs, room for a full batch in every
        /// output, a valid road, a connection, at least one worker, and an attached storage.
        /// </summary>
        public bool Producing => inputs.Has_resources && CanOutput() && invalid_road == RoadState.Valid && Connects && !Workers.Empty() && storage != null;
        /// <summary>
        /// Seconds per cycle, truncated to three decimals. Example: Speed 0.01 gives 1 / 0.6 =
        /// 1.6667, then 1666, then 1.666.
        /// </summary>
        public float Production_time => (int)(1 / (entity.Speed * 60) * 1000) / 1000f;
        public float Production_left => Production_time * (1 - production_timer.progress);
        public float Progress => production_timer.progress;
        /// <summary>
        /// Product of the three factors that also scale the timer in Produce.
        /// </summary>
        public float Efficiency => service_efficiency * Workers.Percentage() * GetSpecialization();
        public IStorage Storage => storage;
        protected override bool draw_particles => !Workers.Empty();

        public CommercialBuildingUser()
        {
            income = new ValueHistory<int>.Interval(60);
        }
        public CommercialBuildingUser(TileUser tile, BuildItemSettings settings, int id_city)
            :base(tile, settings, id_city)
        {
            entity = settings.entity as CommercialBuildingEntity;
            production_timer = new Timer(1);
            Workers = new FactoryContainer(entity.Workforce);
            last_output = new int[entity.Output.Length];
            last_input = new int[entity.Input.Length];
            income = new ValueHistory<int>.Interval(60);
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            can_upgrade = false;
            if (build_id == BuildID.Upgrade)
            {
                if (entity.Upgrade.Entity != null && !Main.World.build_data.Remove_mode)
                {
                    if (Main.World.edit_mode || (Main.World.threshold.Commercial_buildings[entity.Upgrade.Entity.Threshold_id].Unlocked && City.Threshold.Commercial_buildings[entity.Upgrade.Entity.Threshold_id].Unlocked))
                    {
                        UIPresets.WorldProblemIcons.Upgrade(this, camera, layers);
                        can_upgrade = true;
                    }
                }
            }
            base.DoDrawBuildMode(camera, layers, build_id);
        }
        protected override void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Only the first matching problem is drawn. The storage marker applies only to
            // buildings that produce (Speed above zero).
            if (!Connects)
                UIPresets.WorldProblemIcons.Connection(this, camera, layers);
            else if (invalid_road == RoadState.InvalidMarked)
                UIPresets.WorldProblemIcons.Road(this, camera, layers);
            else if (storage == null && entity.Speed > 0)
                UIPresets.WorldProblemIcons.Storage(this, camera, layers);
            else if (!Workers.Full())
                UIPresets.WorldProblemIcons.People(this, camera, layers);
            else if (service_efficiency < 1)
            {
                // A missing service is shown only if it is unlocked for the city and its bit is
                // clear. Otherwise the generic efficiency marker is drawn.
                for (int i = 0; i < entity.Service_needed.Length; i++)
                {
                    if (City.Threshold.Services[entity.Service_needed[i].Entity.Threshold_id].Unlocked && (services_provided & (1 << i)) == 0)
                    {
                        Sweet_Transit.UIPresets.WorldProblemIcons.Service(this, entity.Service_needed[i], camera, layers);
                        return;
                    }
                }
                UIPresets.WorldProblemIcons.Efficiency(this, camera, layers);
            }
        }

        public override void ShowTooltip()
        {
            if (!Connects)
                UIPresets.Tooltips.ProblemTooltips.Connection(this);
            else if (invalid_road == RoadState.InvalidMarked)
                UIPresets.Tooltips.ProblemTooltips.Road(this);
            else if (storage == null && entity.Speed > 0)
                UIPresets.Tooltips.ProblemTooltips.Storage(this);
            else if (!Workers.Full())
                UIPresets.Tooltips.ProblemTooltips.People(this);
            else if (service_efficiency < 1)
            {
                for (int i = 0; i < entity.Service_needed.Length; i++)
                {
                    if (City.Threshold.Services[entity.Service_needed[i].Entity.Threshold_id].Unlocked && (services_provided & (1 << i)) == 0)
                    {
                        Sweet_Transit.UIPresets.Tooltips.ProblemTooltips.Service(this, entity.Service_needed[i]);
                        return;
                    }
                }
                // When no unlocked service is missing, the tooltip separates low world upkeep
                // efficiency from the tired case.
                if (entity.GetWorldUpkeepEfficiency() < 1)
                    Sweet_Transit.UIPresets.Tooltips.ProblemTooltips.Upkeep(this);
                else
                    Sweet_Transit.UIPresets.Tooltips.ProblemTooltips.Tired(this);
            }
        }

        protected override bool DrawSounds() => Producing;

        public override void Update()
        {
            // Road state and the storage link are settled first, so the checks below see the
            // current state.
            UpdatePaused();
            if (!Connects || invalid_road != RoadState.Valid || storage == null)
            {
                // Without a connection, a valid road or a storage, the held inputs are released
                // and the reported rates are withdrawn.
                if (inputs.Has_resources)
                {
                    inputs.ReleaseResources(entity.Input);
                    ClearProduction();
                }
                return;
            }
            // Missing workers are looked for at most once per game second.
            if (!Workers.Full() && Main.World.time.New_second)
                FindWorkers();
            if (Producing)
                Produce();
            else
            {
                // While not producing, timer progress is discarded and the building keeps trying
                // to reserve inputs for the next cycle.
                production_timer.Reset();
                inputs.TryGetResources(entity.Input);
                ClearProduction();
            }
        }
        public void UpdateGraphs()
        {
            // Closes the current income interval and starts a new one at zero.
            income.Write(income_current);
            income_current = 0;
        }
        public float GetIncome() => GoodsGraph.Sum(income.values);

        private void GetProblems()
        {
            if (!Workers.Full())
                Main.World.Problems.People.Register(this);
            else
                Main.World.Problems.People.Unregister(this);
        }
        internal override void UpdatePaused()
        {
            if (Main.World.force_check_people)
            {
                Workers.Validate();
                GetProblems();
            }
            if (invalid_road != RoadState.Valid)
            {
                // A road still marked Invalid with no road found becomes InvalidMarked, registers
                // a road problem and gives up its storage slot.
                if (invalid_road == RoadState.Invalid && !HasARoad(City))
                {
                    invalid_road = RoadState.InvalidMarked;
                    Main.World.Problems.Road.Register(this);
                    if (storage != null)
                        RemoveStorage();
                    return;
                }
                else if (HasARoad(City))
                {
                    // When a road is found again, services are recalculated, any road problem is
                    // cleared, and producing buildings search for a storage.
                    CalculateServices();
                    if (invalid_road == RoadState.InvalidMarked)
                        Main.World.Problems.Road.Unregister(this);
                    invalid_road = RoadState.Valid;
                    if (entity.Speed > 0)
                    {
                        TryFindStorage();
                        if (storage == null)
                            Main.World.Problems.Storage.Register(this);
                    }
                }
            }
            else if (storage == null && entity.Speed > 0)
                TryFindStorage();
        }
        private void CalculateServices()
        {
            // Keeps the previous value so the efficiency problem is only registered or
            // unregistered when the value crosses 1, not on every call.
            float efficiency = service_efficiency;
            service_efficiency = GetServiceEfficiency(entity.Service_needed, ref services_provided, efficiency < 1);
            if (efficiency != service_efficiency)
            {
                if (service_efficiency < 1 && efficiency == 1)
                    Main.World.Problems.Efficiency.Register(this);
                else if (service_efficiency == 1 && efficiency < 1)
                    Main.World.Problems.Efficiency.Unregister(this);
            }
        }

        private void TryFindStorage()
        {
            GrowArray<IRoadUser> roads = GetRoads();
            // The current storage is kept if any reachable road still lists it. Otherwise the slot
            // is released before searching.
            if (storage != null)
            {
                for (int i = 0; i < roads.Count; i++)
                {
                    for (int j = 0; j < roads[i].Storage.Count; j++)
                    {
                        if (roads[i].Storage[j].User == storage)
                            return;
                    }
                }
                RemoveStorage();
            }
            // The first road whose storage accepts this building wins.
            for (int i = 0; i < roads.Count; i++)
                if (roads[i].Storage.Count > 0 && AddToStorage(roads[i]))
                {
                    Main.World.Problems.Storage.Unregister(this);
                    return;
                }
        }
        private bool AddToStorage(IRoadUser road)
        {
            for (int j = 0; j < road.Storage.Count; j++)
            {
                // The Free check only skips full storages cheaply. AddBuilding can still refuse,
                // and the next storage is then tried.
                if (road.Storage[j].User.Free > 0)
                {
                    if (road.Storage[j].User.AddBuilding(this))
                    {
                        storage = road.Storage[j].User;
                        return true;
                    }
                }
            }
            return false;
        }
        private void RemoveStorage()
        {
            storage.RemoveBuilding(this);
            storage = null;
            // Non-producing buildings do not need a storage, so losing one is not a problem for
            // them.
            if (entity.Speed > 0)
                Main.World.Problems.Storage.Register(this);
        }

        public void TryRemoveStorage(IStorage storage)
        {
            if (this.storage == storage)
                RemoveStorage();
        }

        private void FindWorkers()
        {
            var last_people_count = FindWorkers(this, Workers, City);
            GetProblems();
            // Stored as a byte, capped at the entity's worker limit.
            workers = (byte)MathHelper.Min(last_people_count, entity.Workers.Limit);
        }

        private bool CanOutput()
        {
            for (int i = 0; i < outputs.Length; i++)
                if (outputs[i].Capacity - outputs[i].Amount < entity.Output[i].Amount)
                    return false;
            return true;
        }
        private void Produce()
        {
            RegisterProduction();
            // Timer speed is Speed times frame speed times Efficiency, so missing services,
            // workers or specialization slow the cycles.
            production_timer.Tick(entity.Speed * Main.World.time.Frame_speed * service_efficiency * Workers.Percentage() * GetSpecialization());
            // A fast timer can finish several cycles in one frame. All of them are produced here,
            // but at most one walker spawns per frame.
            int times = production_timer.GetFinishedTimes();
            if (times > 0)
            {
                production_timer.ResetGoal(times);
                SpawnWalker();
                // The first batch uses inputs reserved earlier. Each further batch must reserve
                // again and stops at the first shortage or full output.
                ProduceBatch();
                for (int i = 1; i < times; i++)
                {
                    inputs.TryGetResources(entity.Input);
                    if (inputs.Has_resources && CanOutput())
                        ProduceBatch();
                    else
                        return;
                }
                // Reserves inputs for the next cycle straight away.
                inputs.TryGetResources(entity.Input);
            }
        }

        private void RegisterProduction()
        {
            // Amount divided by this value is Amount * Speed * 3600 * Efficiency. Example: Speed
            // 0.01, Efficiency 1, output amount 2 gives 72.
            float speed = 1 / (entity.Speed * 60) / 60 / Efficiency;
            for (int i = 0; i < entity.Output.Length; i++)
            {
                int amount = (int)((entity.Output[i].Amount / speed) + 0.5f);
                // Only the difference from the last reported rate is registered, so the stats
                // always hold this building's current rate.
                amount -= last_output[i];
                if (amount != 0)
                    City.Goods_stats.RegisterProduction(amount, entity.Output[i].Goods.Entity);
                last_output[i] += amount;
            }
            for (int i = 0; i < entity.Input.Length; i++)
            {
                int amount = (int)((entity.Input[i].Amount / speed) + 0.5f);
                amount -= last_input[i];
                if (amount != 0)
                    City.Goods_stats.RegisterUpkeep(amount, entity.Input[i].Goods.Entity);
                last_input[i] += amount;
            }
        }
        private void ClearProduction()
        {
            // Withdraws every reported rate. It runs whenever production stops, on destroy, and
            // before an upgrade.
            for (int i = 0; i < last_output.Length; i++)
            {
                if (last_output[i] > 0)
                {
                    City.Goods_stats.RegisterProduction(-last_output[i], entity.Output[i].Goods.Entity);
                    last_output[i] = 0;
                }
            }
            for (int i = 0; i < last_input.Length; i++)
            {
                if (last_input[i] > 0)
                {
                    City.Goods_stats.RegisterUpkeep(-last_input[i], entity.Input[i].Goods.Entity);
                    last_input[i] = 0;
                }
            }
        }
        private void ProduceBatch()
        {
            for (int i = 0; i < outputs.Length; i++)
            {
                // Fractions carry over. Example: an amount of 0.5 fills nothing on the first batch
                // and 1 on the second.
                outputs_factor[i] += entity.Output[i].Amount;
                int amount = (int)outputs_factor[i];
                if (amount != 0)
                {
                    outputs_factor[i] -= amount;
                    outputs[i].Fill(amount);
                    Main.World.threshold.Goods_made.Write(entity.Output[i].Goods, amount);
                }
            }
            inputs.Reset();
        }
        private void SpawnWalker()
        {
            // The byte counter wraps at 256. A walker spawns on batches that are multiples of
            // Walker_every_batch, heading to the attached storage.
            batch = (byte)((batch + 1) % 256);
            if (batch % entity.Walker_every_batch != 0)
                return;
            TrySpawnWalker(storage.Structure);
        }
        protected override void AfterCityAdded()
        {
            // An existing reservation, as created by SetData on load, is set up again instead of
            // being replaced.
            if (inputs == null)
                inputs = new ContainerReservation(City, entity.Input);
            else
                inputs.SetUp(City, entity.Input);
            outputs = new Container[entity.Output.Length];
            outputs_factor = new float[outputs.Length];
            for (int i = 0; i < outputs.Length; i++)
                outputs[i] = City.AddGoodsCapacity(entity.Output[i].Goods.Entity, entity.Output[i].Capacity);

            if (!entity.Dummy)
            {
                lock (Main.World.threshold.Commercial_buildings)
                {
                    Main.World.threshold.Commercial_buildings[entity.Threshold_id].Built += 1;
                    City.Threshold.Commercial_buildings[entity.Threshold_id].Built += 1;
                }
            }
        }
        protected override void DoDestroy()
        {
            // Workers are sent home and the storage slot is freed before the city capacities are
            // removed.
            Workers.SendBackHome();
            storage?.RemoveBuilding(this);
            if (City != null && !City.destroyed)
            {
                inputs.RemoveCapacity(City, entity.Input);
                for (int i = 0; i < outputs.Length; i++)
                    City.AddGoodsCapacity(entity.Output[i].Goods.Entity, -entity.Output[i].Capacity);
                ClearProduction();
            }
            if (!entity.Dummy)
            {
                lock (Main.World.threshold.Commercial_buildings)
                {
                    Main.World.threshold.Commercial_buildings[entity.Threshold_id].Built -= 1;
                    if (City != null)
                        City.Threshold.Commercial_buildings[entity.Threshold_id].Built -= 1;
                }
            }
            base.DoDestroy();
            // Every problem list this building may be on is cleared.
            Main.World.Problems.Efficiency.Unregister(this);
            Main.World.Problems.People.Unregister(this);
            Main.World.Problems.Storage.Unregister(this);
        }

        public void Upgrade() => Upgrade(null);
        public void Upgrade(CommercialBuildingEntity upgrade)
        {
            upgrade ??= entity.Upgrade.Entity;
            if (upgrade == null || !tile.CanChunkBuild())
                return;
            // The old tier is fully removed first: Built counts, cost, capacities, workers,
            // reported rates, upkeep and entrances.
            lock (Main.World.threshold.Commercial_buildings)
            {
                Main.World.threshold.Commercial_buildings[entity.Threshold_id].Built -= 1;
                City.Threshold.Commercial_buildings[entity.Threshold_id].Built -= 1;
            }
            ApplyRemoveCost();
            inputs.RemoveCapacity(City, entity.Input);
            for (int i = 0; i < outputs.Length; i++)
                City.AddGoodsCapacity(entity.Output[i].Goods.Entity, -entity.Output[i].Capacity);
            Workers.SendBackHome();
            ClearProduction();
            entity.RemoveWorldUpkeep();
            ClearEntrances();
            // Both the typed field and the base entity must point at the new tier.
            entity = upgrade;
            base.entity = entity;
            entity.AddWorldUpkeep();
            SetEntrances();
            RedrawMap();
            InvokeOnTiles((_tile) =>
            {
                _tile.InvalidateGraphics();
            });
            lock (Main.World.threshold.Commercial_buildings)
            {
                Main.World.threshold.Commercial_buildings[entity.Threshold_id].Built += 1;
                City.Threshold.Commercial_buildings[entity.Threshold_id].Built += 1;
            }
            ApplyBuildCost();
            // Every per-entity array is rebuilt because the input and output counts can differ
            // between tiers. Carried fractions and timer state do not survive.
            inputs = new ContainerReservation(City, entity.Input);
            last_output = new int[entity.Output.Length];
            last_input = new int[entity.Input.Length];
            outputs = new Container[entity.Output.Length];
            outputs_factor = new float[outputs.Length];
            for (int i = 0; i < outputs.Length; i++)
                outputs[i] = City.AddGoodsCapacity(entity.Output[i].Goods.Entity, entity.Output[i].Capacity);
            // New empty worker containers for the new workforce. The old workers were already sent
            // home.
            Workers = new FactoryContainer(entity.Workforce);
            // The storage link is kept. The road state is invalidated after the new entrances and
            // containers exist.
            InvalidateRoad();
            if (Main.World.selected.User == this)
            {
                Main.World.selected.Deselect();
                Main.World.selected.Select(this);
            }
        }

        public override ContextTemplate GetContextControl() => new UIPresets.City.CommercialContext(this);
        public int GetServicesCount()
        {
            int count = 0;
            // Counts only the services unlocked for this city.
            for (int i = 0; i < entity.Service_needed.Length; i++)
                if (City.Threshold.Services[entity.Service_needed[i].Entity.Threshold_id].Unlocked)
                    count++;
            return count;
        }

        /// <summary>
        /// Bit test on services_provided. Example: id 2 checks mask 4.
        /// </summary>
        public override bool IsServiceProvided(int id) => (services_provided & (1 << id)) > 0;
        /// <summary>
        /// Maps a service to its index in Service_needed. A service not in that list is reported as
        /// not provided.
        /// </summary>
        public bool IsServiceProvided(ServiceEntity service)
        {
            for (int i = 0; i < entity.Service_needed.Length; i++)
                if (entity.Service_needed[i].Entity == service)
                    return IsServiceProvided(i);
            return false;
        }

        protected override Type GetEntityType() => typeof(CommercialBuildingEntity);

        public override void RecalculateStorage()
        {
            // Re-acquires the output containers and builds a new reservation. Reserved inputs are
            // not carried over.
            for (int i = 0; i < outputs.Length; i++)
                outputs[i] = City.AddGoodsCapacity(entity.Output[i].Goods.Entity, entity.Output[i].Capacity);
            inputs = new ContainerReservation(City, entity.Input);
        }

        public float GetSpecialization()
        {
            if (City != null)
            {
                // The bonus applies if any output matches the city specialization. Example: count
                // 2 with bonus b gives 1 + 2b.
                for (int i = 0; i < outputs.Length; i++)
                    if (outputs[i].Goods == City.specialization)
                        return 1 + City.specialization_count * Defaults.specialization_bonus;
            }
            return 1;
        }
        public void UpdateSpecialization(int[] goods)
        {
            // Adds one per output to the tally, indexed by goods Threshold_id.
            for (int i = 0; i < outputs.Length; i++)
                goods[outputs[i].Goods.Threshold_id]++;
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // Layout: marker byte, base data, timer progress, input reservation, services mask.
            // SetData reads in the same order.
            stream += (byte)16;
            base.GetData(header, stream);
            stream += production_timer.progress;
            inputs.GetData(header, stream);
            stream += services_provided;
        }
        public override void GetDataCustom(SavingHeader header, SavingStream stream)
        {
            // Custom pass: the worker container count and each container, then a flag and the
            // storage X and Z positions when a storage is attached.
            stream += Workers.Containers.Length;
            for (int i = 0; i < Workers.Containers.Length; i++)
                Workers.Containers[i].GetData(header, stream);
            stream += storage != null;
            if (storage != null)
            {
                stream += storage.Structure.position.X;
                stream += storage.Structure.position.Z;
            }
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // Discards the marker byte written by GetData.
            _ = (byte)stream;
            base.SetData(header, stream);
            entity = base.entity as CommercialBuildingEntity;
            Workers = new FactoryContainer(entity.Workforce);
            production_timer = new Timer(1);
            production_timer.progress = stream;
            inputs = new ContainerReservation();
            inputs.SetData(header, stream);
            services_provided = (short)stream;
            // last_output and last_input are only sized when the saved entity resolves to this
            // type.
            if (entity != null)
            {
                last_output = new int[entity.Output.Length];
                last_input = new int[entity.Input.Length];
            }
        }
        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            // Saves older than this version have no custom data for this building.
            if (header.version < new STVisual.Utility.Version(0, 1, 16) )
                return;
            int array_length = stream;
            byte[] types = new byte[array_length];
            // Loaded containers get the byte.MaxValue type and are then moved into Workers, which
            // is built from the entity's workforce.
            for (int i = 0; i < array_length; i++)
                types[i] = byte.MaxValue;
            FactoryContainer container = new FactoryContainer(types, new int[array_length]);
            for (int i = 0; i < array_length; i++)
                container.Containers[i].SetData(header, stream);
            container.TransferTo(Workers);
            array_length = 0;
            // The worker byte is recounted from the transferred containers and capped at the
            // entity limit.
            for (int i = 0; i < Workers.Containers.Length; i++)
                array_length += Workers.Containers[i].Count;
            workers = (byte)MathHelper.Min(array_length, entity.Workers.Limit);
            // The flag is read only for versions that wrote it, through short-circuit evaluation.
            // X is read before Z, matching the write order.
            if (header.version > new STVisual.Utility.Version(0, 2, 2) && stream)
            {
                IStorage storage = WorldChunkHandler.GetUser(new Vector3((float)stream, 0, stream)).objects.Locked as IStorage; 
                // The saved storage is re-attached only if it belongs to the same city and still
                // has a free slot. Otherwise the building stays unattached and searches again in
                // UpdatePaused.
                if (storage != null && storage.Parent == City && storage.Free > 0)
                    if (storage.AddBuilding(this))
                        this.storage = storage;
            }
        }
    }
}
