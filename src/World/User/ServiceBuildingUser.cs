/*
 * Runs a city service building that needs workers and may need input goods. Update first runs
 * UpdatePaused to settle the road state. It then looks for workers and spawns wanderers once per
 * in-game second. Once fully staffed, it ticks input_timer and takes entity.Input through a
 * ContainerReservation. Changes in worker or goods state register or clear World problems and add
 * or remove the building's road info. AfterCityAdded, DoDestroy and Upgrade apply and undo the
 * building's effects on its city: upkeep stats, storage capacity, threshold built counts and
 * inhabitant capacity. The save methods store the timer, the reservation and the worker
 * containers.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using System;
using Timer = STVisual.Utility.Timer;
using FactoryContainer = Sweet_Transit.World.People.FactoryContainer;

namespace Sweet_Transit.World.User
{
    public class ServiceBuildingUser : CityBuildingUser
    {
        /// <summary>
        /// Typed copy of base.entity; constructors, Upgrade and SetData always set both together.
        /// </summary>
        public ServiceBuildingEntity entity;
        public FactoryContainer Workers { get; private set; }
        /// <summary>
        /// Counts consumption cycles at entity.Speed scaled by frame speed. Its progress is saved
        /// and restored.
        /// </summary>
        Timer input_timer;
        /// <summary>
        /// Stays null when the entity needs no inputs; Consuming and AddToRoads then treat the
        /// building as supplied.
        /// </summary>
        ContainerReservation inputs = null;

        // Visuals
        public int wanderers = 0;

        // Statistics
        public int income_current = 0;
        /// <summary>
        /// Sixty-entry history; each UpdateGraphs call writes income_current and then clears it.
        /// </summary>
        public ValueHistory<int>.Interval income;

        /// <summary>
        /// One cycle lasts 1 / (Speed * 60) seconds, truncated to an int; Speed 0.01 gives 1.67,
        /// stored as 1. Consumption_left scales this by the unfinished part of the cycle, so
        /// progress 0.25 leaves 0.75 seconds.
        /// </summary>
        public int Consumption_time => (int)(1 / (entity.Speed * 60));      // Seconds
        public float Consumption_left => Consumption_time * (1 - input_timer.progress);     // Seconds
        public bool Consuming => inputs == null || inputs.Has_resources; // "ticking"
        protected override bool draw_particles => !Workers.Empty();

        /// <summary>
        /// Used for loading; entity, Workers and input_timer are only created later in SetData.
        /// </summary>
        public ServiceBuildingUser() : base ()
        {
            income = new ValueHistory<int>.Interval(60);
        }

        /// <summary>
        /// Unlike the settings constructor, this one does not call AddToRoads.
        /// </summary>
        public ServiceBuildingUser(TileUser tile, ServiceBuildingEntity entity, byte direction, int id_city) : base()
        {
            this.tile = tile;
            base.entity = entity;
            this.entity = entity;
            Id_city = id_city;
            Direction = direction;
            input_timer = new Timer(1);
            Workers = new FactoryContainer(entity.Workforce);
            income = new ValueHistory<int>.Interval(60);
        }

        public ServiceBuildingUser(TileUser tile, BuildItemSettings settings, int id_city) : base(tile, settings, id_city)
        {
            entity = settings.entity as ServiceBuildingEntity;
            Workers = new FactoryContainer(entity.Workforce);
            input_timer = new Timer(1);
            income = new ValueHistory<int>.Interval(60);
            AddToRoads();
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);
            // Bell sounds are registered with the square of the camera zoom.
            if (entity.Has_bells)
                Main.train_sounds.Bells.Register(position, camera.Zoom * camera.Zoom);
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            // can_upgrade is reset on every build-mode draw. It becomes true only when the icon is
            // shown: an upgrade exists, remove mode is off, and either edit mode is on or the
            // target threshold is unlocked both world-wide and in this city.
            can_upgrade = false;
            if(build_id == BuildID.Upgrade)
                if (entity.Upgrade.Entity != null && !Main.World.build_data.Remove_mode)
                    if (Main.World.edit_mode || (Main.World.threshold.Service_buildings[entity.Upgrade.Entity.Threshold_id].Unlocked
                        && City.Threshold.Service_buildings[entity.Upgrade.Entity.Threshold_id].Unlocked))
                    {
                        WorldProblemIcons.Upgrade(this, camera, layers);
                        can_upgrade = true;
                    }
            base.DoDrawBuildMode(camera, layers, build_id);
            if (entity.Has_bells)
                Main.train_sounds.Bells.Register(position, camera.Zoom * camera.Zoom);
        }

        protected override Color GetBuildModeColor(BuildID build_id)
        {
            Color color = base.GetBuildModeColor(build_id);
            // Highlighted only while the same entity is being placed in service-building mode and
            // this building's city is the selected one.
            if (build_id == BuildID.ServiceBuilding && Main.World.build_data.entity == entity && !Main.World.build_data.Remove_mode
                && Main.World.selected.User_parent == City)
                color = BuildData.Color_world_influence_positive;
            return color;
        }

        protected override void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Only the first problem is shown, in the order connection, road, workers, goods;
            // ShowTooltip uses the same order.
            if (!Connects)
            {
                WorldProblemIcons.Connection(this, camera, layers);
                return;
            }
            if (invalid_road == RoadState.InvalidMarked)
            {
                WorldProblemIcons.Road(this, camera, layers);
                return;
            }
            if (!Workers.Full())
            {
                WorldProblemIcons.People(this, camera, layers);
                return;
            }
            if (inputs != null && !inputs.Has_resources)
                WorldProblemIcons.General(this, camera, layers);
        }

        public override void ShowTooltip()
        {
            if (!Connects)
            {
                ProblemTooltips.Connection(this);
                return;
            }
            if (invalid_road == RoadState.InvalidMarked)
            {
                ProblemTooltips.Road(this);
                return;
            }
            if (!Workers.Full())
            {
                ProblemTooltips.People(this);
                return;
            }
            if (inputs != null && !inputs.Has_resources)
                ProblemTooltips.NoGoods(this);
        }

        public override void Update()
        {
            UpdatePaused();

            // City connection updates

            if (!Connects || invalid_road != RoadState.Valid || entity.Workforce.Length == 0)
                return;

            if (!Workers.Full())
            {
                if (Main.World.time.New_second)
                {
                    FindWorkers();
                    SpawnWanderer();
                    // When people arrive, there's a change in the road infos as well
                    if (Workers.Full())
                        AddToRoads();
                }
            }
            else if (Main.World.time.New_second)
                SpawnWanderer();

            // Goods input

            if (inputs == null) return;

            if (!Workers.Full())
                return;

            // done is the number of whole cycles finished this frame, and ResetGoal removes them
            // from the timer.
            input_timer.Tick(entity.Speed * Main.World.time.Frame_speed);
            int done = input_timer.GetFinishedTimes();
            if (done == 0) return;
            input_timer.ResetGoal(done);

            bool pre = inputs.Has_resources;
            // Each finished cycle resets the reservation and takes entity.Input again. The loop
            // stops at the first failure, so later cycles in the same frame are not attempted.
            while (done > 0)
            {
                // Retry registration
                done--;
                inputs.Reset();
                inputs.TryGetResources(entity.Input);
                if (!inputs.Has_resources)
                    break;
            }           

            // Roads and problems are touched only when the supplied state flips.
            if (pre == inputs.Has_resources) return; // No status update

            if (inputs.Has_resources)
            {
                AddToRoads();
                Main.World.Problems.No_goods.Unregister(this);
            }
            else
            {
                RemoveFromRoads();
                Main.World.Problems.No_goods.Register(this);
            }
        }

        public void UpdateGraphs()
        {
            income.Write(income_current);
            income_current = 0;
        }

        /// <summary>
        /// Sums the stored history of income.
        /// </summary>
        public float GetIncome()
        {
            return GoodsGraph.Sum(income.values);
        }

        void FindWorkers()
        {
            int count = FindWorkers(this, Workers, City);
            GetProblems();
            // The count is capped at entity.Workers.Limit so it fits the byte field.
            workers = (byte)MathHelper.Min(count, entity.Workers.Limit);
        }

        /// <summary>
        /// Registers or unregisters missing worker status
        /// </summary>
        void GetProblems()
        {
            // A building missing workers is also taken out of road info, and AddToRoads restores
            // it once staff is full.
            if (Workers.Full())
                Main.World.Problems.People.Unregister(this);
            else
            {
                Main.World.Problems.People.Register(this);
                RemoveFromRoads();
            }
        }

        /// <summary>
        /// When force_check_people is set, the workers are revalidated first.
        /// </summary>
        internal override void UpdatePaused()
        {
            if (Main.World.force_check_people)
            {
                Workers.Validate();
                GetProblems();
            }

            // Update Roadside connection?

            if (invalid_road == RoadState.Valid)
                return;

            // The road state is a small state machine. In the zero state with no road, the
            // building is marked and registered as a road problem. In any non-valid state with a
            // road, it becomes Valid and a marked problem is cleared. A marked building with no
            // road simply waits.
            if (invalid_road == 0 && !HasARoad(City))
            {
                invalid_road = RoadState.InvalidMarked;
                Main.World.Problems.Road.Register(this);
                return;
            }

            if (!HasARoad(City))
                return;

            if (invalid_road == RoadState.InvalidMarked)
                Main.World.Problems.Road.Unregister(this);
            invalid_road = RoadState.Valid;
        }

        protected override void DoDestroy()
        {
            Workers.SendBackHome();

            // Dummy entities never changed threshold counts, so they skip this undo.
            if (!entity.Dummy)
                lock (Main.World.threshold.Service_buildings)
                {
                    Main.World.threshold.Service_buildings[entity.Threshold_id].Built--;

                    // Inhabitant capacity is removed only when this city's count for the type
                    // drops to 0, which mirrors AfterCityAdded adding it when the count reaches 1.
                    if (City != null)
                    {
                        City.Threshold.Service_buildings[entity.Threshold_id].Built--;
                        if (City.Threshold.Service_buildings[entity.Threshold_id].Built == 0)
                            City.inhabitants_capacity -= entity.Inhabitants_capacity;
                    }
                }
            // Upkeep, reservation capacity and storage are undone only while the city still
            // exists.
            if (City != null && !City.destroyed)
            {
                RegisterUpkeepStats(-1);
                if (inputs != null)
                    inputs.RemoveCapacity(City, entity.Input);
                for (int i = 0; i < entity.Storage.Length; i++)
                    City.AddGoodsCapacity(entity.Storage[i].Goods, -entity.Storage[i].Capacity);
            }

            Main.World.Problems.People.Unregister(this);
            Main.World.Problems.No_goods.Unregister(this);
            RemoveFromRoads();
            base.DoDestroy();
        }

        protected override void AfterCityAdded()
        {
            // A reservation is created only when Input is non-empty. One that already exists, such
            // as one loaded by SetData, is rebound to the city with SetUp.
            if(inputs == null)
            {
                if (entity.Input.Length != 0)
                    inputs = new ContainerReservation(City, entity.Input);
            }
            else
                inputs.SetUp(City, entity.Input);
            RegisterUpkeepStats(1);
            AddToRoads();
            for (int i = 0; i < entity.Storage.Length; i++)
                City.AddGoodsCapacity(entity.Storage[i].Goods, entity.Storage[i].Capacity);
            if (entity.Dummy)
                return;
            lock (Main.World.threshold.Service_buildings)
            {
                Main.World.threshold.Service_buildings[entity.Threshold_id].Built++;
                City.Threshold.Service_buildings[entity.Threshold_id].Built++;
                if (City.Threshold.Service_buildings[entity.Threshold_id].Built == 1)
                    City.inhabitants_capacity += entity.Inhabitants_capacity;
            }
        }

        public void Upgrade()
        {
            Upgrade(null);
        }

        public void Upgrade(ServiceBuildingEntity upgrade)
        {
            // With no argument, the entity's own upgrade is used. Nothing happens if there is none
            // or the chunk cannot build.
            upgrade = upgrade ?? entity.Upgrade.Entity;
            if (upgrade == null || !tile.CanChunkBuild()) return;

            // The old entity's effects are undone first: roads, threshold counts, remove cost,
            // goods problem, reservation, storage, workers, upkeep, inhabitants, world upkeep and
            // entrances. Only then is the entity swapped and everything applied again for the new
            // one.
            RemoveFromRoads();

            lock (Main.World.threshold.Service_buildings)
            {
                Main.World.threshold.Service_buildings[entity.Threshold_id].Built--;
                City.Threshold.Service_buildings[entity.Threshold_id].Built--;
            }

            ApplyRemoveCost();

            Main.World.Problems.No_goods.Unregister(this);

            if (inputs != null)
                inputs.Reset();

            // The new storage is added before the old storage is subtracted.
            for (int i = 0; i < upgrade.Storage.Length; i++)
                City.AddGoodsCapacity(upgrade.Storage[i].Goods, upgrade.Storage[i].Capacity);
            for (int i = 0; i < entity.Storage.Length; i++)
                City.AddGoodsCapacity(entity.Storage[i].Goods, -entity.Storage[i].Capacity);

            Workers.SendBackHome();
            RegisterUpkeepStats(-1);
            if (inputs != null)
                inputs.RemoveCapacity(City, entity.Input);
            // As in destroy, the inhabitant capacity is taken off only when the last building of
            // its type in the city is gone.
            if (City.Threshold.Service_buildings[entity.Threshold_id].Built == 0)
                City.inhabitants_capacity -= entity.Inhabitants_capacity;
            entity.RemoveWorldUpkeep();
            ClearEntrances();

            entity = upgrade;
            // Both entity fields are switched together, so base code sees the upgrade too.
            base.entity = entity;

            entity.AddWorldUpkeep();
            SetEntrances();
            this.RedrawMap();
            if (City.Threshold.Service_buildings[entity.Threshold_id].Built == 0)
                City.inhabitants_capacity += entity.Inhabitants_capacity;
            InvokeOnTiles((_tile) => _tile.InvalidateGraphics());

            // Unlike AfterCityAdded, a reservation is created here even when the new Input is
            // empty.
            inputs = new ContainerReservation(City, entity.Input);
            RegisterUpkeepStats(1);                
            AddToRoads();

            lock (Main.World.threshold.Service_buildings)
            {
                Main.World.threshold.Service_buildings[entity.Threshold_id].Built++;
                City.Threshold.Service_buildings[entity.Threshold_id].Built++;
            }

            ApplyBuildCost();

            // The old workers were already sent home, and the new container is sized for the new
            // Workforce.
            Workers = new FactoryContainer(entity.Workforce);

            // Reselecting the building refreshes the selection for the new entity.
            if(Main.World.selected.User == this)
            {
                Main.World.selected.Deselect();
                Main.World.selected.Select(this);
            }
        }

        void RegisterUpkeepStats(float factor)
        {
            // consumption_s is the cycle length in minutes, so Amount / consumption_s gives goods
            // per minute. For example, Speed 1/600 gives a 10-second cycle, which is 1/6 minute,
            // so an Amount of 2 registers 12. The value is rounded before it is multiplied by the
            // factor of 1 or -1.
            float consumption_s = 1 / (entity.Speed * 60) / 60;
            for (int i = 0; i < entity.Input.Length; i++)
                City.Goods_stats.RegisterUpkeep((int)(entity.Input[i].Amount / consumption_s + 0.5f) * factor, entity.Input[i].Goods.Entity);
        }

        public void AddToRoads()
        {
            // Road info is added only when inputs are absent or supplied and every worker slot is
            // full.
            if (inputs == null || inputs.Has_resources)
                if (Workers.Full())
                    GetFinder(true).Populate();
        }

        public void RemoveFromRoads()
        {
            GetFinder(false).Remove();
        }

        /// <summary>
        /// Builds a RoadInfoFinder over every road from GetRoads. Callers then Populate it to add
        /// the building's info or Remove it to take the info away.
        /// </summary>
        public RoadInfoFinder GetFinder(bool add_info)
        {
            var finder = new RoadInfoFinder(this);
            var roads = GetRoads();
            for(int i = 0; i < roads.Count; i++)
                finder.Add(roads[i], add_info);
            return finder;
        }


        public override UIPresets.ContextTemplate GetContextControl()
        {
            return new UIPresets.City.ServiceContext(this);
        }

        public void SpawnWanderer()
        {
            // Requires walker types, entrances and fewer wanderers than the smaller of
            // entity.Wanderers and the current worker count.
            if (entity.Walkers == null || entrances == null || wanderers >= MathHelper.Min(entity.Wanderers, Workers.Count())) return;
            int entrance = GetRoadEntrance();
            if (entrance == -1) return;

            // t advances with game time, so the modulo rotates through entity.Walkers; the count
            // is raised here when a walker is added.
            int t = (int)Main.World.time.Second_factor * 363 + Main.World.time.Seconds_passed;
            wanderers++;
            City.walkers.Add(entrances[entrance], null, entity.Walkers[t % entity.Walkers.Length].Entity);
        }

        protected override Type GetEntityType()
        {
            return typeof(ServiceBuildingEntity);
        }

        /// <summary>
        /// Adds the storage capacity again and replaces the reservation with a new one for the
        /// current city.
        /// </summary>
        public override void RecalculateStorage()
        {
            for (int i = 0; i < entity.Storage.Length; i++)
                City.AddGoodsCapacity(entity.Storage[i].Goods, entity.Storage[i].Capacity);
            inputs = new ContainerReservation(City, entity.Input);
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // The type byte comes first, then base data, timer progress, a presence flag and the
            // reservation; SetData reads them in the same order.
            stream += (byte)17;
            base.GetData(header, stream);
            stream += input_timer.progress;
            stream += inputs != null;
            if (inputs != null)
                inputs.GetData(header, stream);
        }

        /// <summary>
        /// Writes the container count, then each container, which SetDataCustom reads back.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, SavingStream stream)
        {
            stream += Workers.Containers.Length;
            for (int i = 0; i < Workers.Containers.Length; i++)
                Workers.Containers[i].GetData(header, stream);
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            byte type = (byte)stream;

            base.SetData(header, stream);

            // entity, Workers and the timer are rebuilt from the loaded base entity. Saves older
            // than 0.1.21 stop here, with no timer progress and no reservation.
            entity = base.entity as ServiceBuildingEntity;
            Workers = new FactoryContainer(entity.Workforce);
            input_timer = new Timer(1);

            if (header.version < new STVisual.Utility.Version(0, 1, 21)) return;
            input_timer.progress = (float)stream;
            if ((bool)stream)
            {
                inputs = new ContainerReservation();
                inputs.SetData(header, stream);
            }
        }

        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            // Saves older than 0.1.33 carry no worker data, so Workers keeps the container made in
            // SetData.
            if (header.version < new STVisual.Utility.Version(0, 1, 33)) return;

            int count = (int)stream;

            // Sets capacity
            byte[] preload = new byte[count];
            // Each slot is preloaded with byte.MaxValue so that any saved count fits.
            for (int i = 0; i < count; i++)
                preload[i] = byte.MaxValue;
            FactoryContainer container = new FactoryContainer(preload, new int[count]);
            for (int i = 0; i < count; i++)
                container.Containers[i].SetData(header, stream);
            // The loaded workers are moved into Workers, which is sized by the current entity's
            // Workforce.
            container.TransferTo(Workers);

            if (entity.Workforce.Length != 0)
                if (Workers.Full())
                    AddToRoads();

            // The loaded workers are recounted and capped at entity.Workers.Limit, the same way as
            // in FindWorkers.
            count = 0;
            for (int i = 0; i < Workers.Containers.Length; i++)
                count += Workers.Containers[i].Count;
            workers = (byte)MathHelper.Min(count, entity.Workers.Limit);
        }
    }
}
