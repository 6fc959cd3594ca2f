/*
 * Represents a building that belongs to a city hall, found through Id_city as an index into
 * Main.World.cities. SetBuildingID attaches it to that city: it adds upkeep and attractiveness,
 * builds entrances from the city's walker nodes, then calls the AfterCityAdded hook. DoDestroy
 * undoes that bookkeeping before clearing Id_city. Service efficiency, service targets and
 * stations are read from the roads returned by GetRoads(City). The static FindWorkers methods fill
 * worker containers, first from rested residents of the nearest homes and then from workers
 * waiting at the city's connected stations.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.World.Walkers;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.UIPresets;
using Sweet_Transit.GameData;
using Sweet_Transit.World.People;
using STMG.Utility;
using STMG.Drawing;
using STVisual.Utility;
using HudInfo = Sweet_Transit.UIPresets.HudInfo;

namespace Sweet_Transit.World.User
{
    public class CityBuildingUser : StructureUser, ITransferPointGet, ISelectable, IWorldUserInfo
    {
        /// <summary>
        /// Index into Main.World.cities; -1 is set by the parameterless constructor and again at
        /// the end of DoDestroy.
        /// </summary>
        public int Id_city { get; internal set; }
        public int Id_building { get; private set; }
        public CityHallUser City
        {
            get { return Main.World.cities[Id_city]; }
        }
        /// <summary>
        /// By default, selecting the building selects its owning city hall.
        /// </summary>
        public virtual WorldUser Get_select_user => City;
        public virtual ResidenceContainer Residence => default;
        public enum RoadState : byte { Invalid, InvalidMarked, Valid }

        private bool connects;
        public bool Connects
        {
            get { return connects; }
            set
            {
                connects = value;
            }
        }
        protected WalkingNode[] entrances;
        protected bool can_upgrade = false;
        /// <summary>
        /// InvalidateRoad only moves Valid to Invalid. InvalidMarked is the state in which the road
        /// icon is drawn and in which DoDestroy unregisters the building from Problems.Road.
        /// </summary>
        protected RoadState invalid_road;
        public RoadState Road_state
        {
            get { return invalid_road; }
        }

        /// <summary>
        /// Number of worker figures drawn on the building, and only when the camera zoom is at
        /// least Defaults.people_draw_zoom.
        /// </summary>
        public byte workers;
        public virtual bool Needs_connection => true;

        public CityBuildingUser()
        {
            Id_city = -1;
        }
        public CityBuildingUser(TileUser tile, BuildItemSettings settings, int id_city)
            : base(tile, settings)
        {
            Id_city = id_city;
        }
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            base.DoDraw(camera, layers);

            DrawProblems(camera, layers);

            if (workers > 0 && camera.Zoom >= Defaults.people_draw_zoom)
                entity.Workers.Draw(camera, layers, this, workers);


            // Adds 35 per footprint tile to the city hall's state tile counter, so a 2 by 3
            // building adds 210 each draw.
            layers.state_samples_stack[((CityHallEntity)City.entity).State_tile.Id] += 35 * entity.Width * entity.Length;
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color build_mode = GetBuildModeColor(build_id);

            // In upgrade mode an upgradable building gets the positive tint instead of its normal
            // color, unless remove mode is on.
            if (build_id == BuildID.Upgrade && can_upgrade && Main.World.build_data.Remove_mode == false)
                build_mode = BuildData.Color_world_influence_positive;

            DrawBuildMode(camera, layers, build_mode);
            DrawProblems(camera, layers);
        }

        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            if (entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Draw(camera, layer);
        }

        /// <summary>
        /// At most one icon is drawn, and a missing connection hides a marked road problem.
        /// </summary>
        protected virtual void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
        {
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
        }

        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            // Subtracts the upkeep from the HUD's city upkeep figure while holding the City_halls
            // lock; DoDestroy adds the same amount back, so the two calls stay paired.
            lock (Main.World.threshold.City_halls)
                HudInfo.HudInfoUI.upkeep_cities -= entity.Upkeep_coins_cost;
        }
        protected override void DoDestroy()
        {
            base.DoDestroy();

            // Reverses what SetBuildingID added to the city (upkeep, attractiveness and
            // membership), and only while the city slot is non-null.
            if (City != null)
            {
                lock (City)
                    City.Total_upkeep -= entity.Upkeep_coins_cost;

                City.RemoveCityBuilding(this);
                City.attractiveness -= ((CityBuildingEntity)entity).Attractiveness;
            }

            // Runs after the city cleanup, because once Id_city is -1 the City property no longer
            // resolves to the owning city.
            Id_city = -1;

            lock (Main.World.threshold.City_halls)
                HudInfo.HudInfoUI.upkeep_cities += entity.Upkeep_coins_cost;

            // Only an InvalidMarked building was registered as a road problem, so only then is it
            // unregistered.
            if (invalid_road == RoadState.InvalidMarked)
                Main.World.Problems.Road.Unregister(this);

            if (entrances != null)
            {
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Destroy();

                // Nulling the array makes UpdateControl, DrawWalkingNodes and the walker spawners
                // skip entrances after destruction.
                entrances = null;
            }
        }

        public virtual void ShowTooltip()
        { }

        protected virtual Color GetBuildModeColor(BuildID build_id)
        {
            return GetBuildModeColor(City, build_id, this);
        }

        public ITransferPoint GetGoodsTransfer()
        {
            return City;
        }

        /// <summary>
        /// Order matters: upkeep, id and attractiveness are set first, then the entrances, and
        /// AfterCityAdded runs last so overrides find the city data and entrances in place.
        /// </summary>
        internal void SetBuildingID(int id)
        {
            lock (City)
                City.Total_upkeep += entity.Upkeep_coins_cost;

            Id_building = id;
            City.attractiveness += ((CityBuildingEntity)entity).Attractiveness;

            SetEntrances();
            AfterCityAdded();
        }
        protected void SetEntrances()
        {
            entrances = GetEntrances(City.walker_nodes);
        }

        /// <summary>
        /// Destroys the nodes but keeps the array reference, so a call to SetEntrances must follow,
        /// as in UpdateControl.
        /// </summary>
        protected void ClearEntrances()
        {
            if (entrances != null)
                for (int i = 0; i < entrances.Length; i++)
                    entrances[i].Destroy();
        }

        protected virtual void AfterCityAdded()
        { }

        internal virtual void UpdatePaused()
        { }

        /// <summary>
        /// Leaves InvalidMarked untouched, which keeps the drawn icon and the Problems.Road
        /// registration consistent.
        /// </summary>
        public void InvalidateRoad()
        {
            if (invalid_road == RoadState.Valid)
                invalid_road = RoadState.Invalid;
        }

        /// <summary>
        /// Returns the user of the first matching service on the first road, in GetRoads order,
        /// that lists this entity; returns null if no road lists it.
        /// </summary>
        public WorldUser GetServiceTarget(ServiceEntity entity)
        {
            GrowArray<IRoadUser> roads = GetRoads();

            for (int i = 0; i < roads.Count; i++)
            {
                for (int j = 0; j < roads[i].Services.Count; j++)
                {
                    if (roads[i].Services[j].Service == entity)
                        return roads[i].Services[j].User;
                }
            }

            return null;
        }

        /// <summary>
        /// Counts each needed service as satisfied if its threshold is still locked or any road
        /// provides it, then divides by the number needed. Bit i of services_provided is set only
        /// when a road provides service i. For example, 4 needed, 1 locked and 1 provided gives 2 /
        /// 4 = 0.5. An empty list returns 1 with a zero mask.
        /// </summary>
        protected float GetServiceEfficiency(EntityReference<ServiceEntity>[] service_needed, ref short services_provided, bool spawn_icon)
        {
            short last_services_provided = services_provided;

            services_provided = 0;

            if (service_needed.Length == 0)
                return 1f;

            float efficiency = 0;
            var roads = GetRoads();

            for (int i = 0; i < service_needed.Length; i++)
            {
                if (!City.Threshold.Services[service_needed[i].Entity.Threshold_id].Unlocked)
                {
                    efficiency += 1;
                    continue;
                }

                for (int j = 0; j < roads.Count; j++)
                {
                    if (roads[j].GetService((ServiceEntity)service_needed[i]))
                    {
                        efficiency += 1;
                        services_provided |= (short)(1 << i);
                        break;
                    }
                }
            }

            // Compares against the mask from the previous call and spawns a floating icon for at
            // most one newly gained service, and only once the world is loaded.
            if (spawn_icon && Main.World.loaded)
            {
                for (int i = 0; i < service_needed.Length; i++)
                {
                    short check = (short)(1 << i);

                    if ((services_provided & check) > 0 && (last_services_provided & check) == 0)
                    {
                        new FloatAwayUser(position, tile, service_needed[i].Entity.Icon);
                        break;
                    }
                }
            }
            
            efficiency /= service_needed.Length;

            // Keeps the result at no less than 0.1, so a building with no services still gets 0.1.
            return efficiency < 0.1f ? 0.1f : efficiency;
        }

        protected GrowArray<StationUser> GetStations()
        {
            GrowArray<IRoadUser> roads = GetRoads();
            GrowArray<StationUser> stations = new GrowArray<StationUser>(2);

            for (int i = 0; i < roads.Count; i++)
            {
                for (int j = 0; j < roads[i].Stations.Count; j++)
                {
                    stations.AddSingle(roads[i].Stations[j].User);
                }
            }

            return stations;
        }

        public GrowArray<IRoadUser> GetRoads()
        {
            return GetRoads(City);
        }

        public virtual bool IsServiceProvided(int id) => false;

        /// <summary>
        /// Also requires the world limitation D_city to be set.
        /// </summary>
        public override bool CanDestroy()
        {
            return base.CanDestroy() && Main.World.Limitations.D_city;
        }

        /// <summary>
        /// Tops up every container that is not full, then returns the summed count of all
        /// containers, including ones that were already full.
        /// </summary>
        public static int FindWorkers(WorldUser parent, FactoryContainer workers, CityHallUser city)
        {
            int found = 0;

            for (int i = 0; i < workers.Containers.Length; i++)
            {
                if (!workers.Containers[i].Full)
                {
                    FindWorkers(parent, workers.Containers[i], workers.Types[i], city);
                }

                found += workers.Containers[i].Count;
            }

            return found;
        }

        public static void FindWorkers(WorldUser parent, PersonLinkContainer container, byte type, CityHallUser city)
        {
            GrowArray<ResidentialBuildingUser> home_buildings = new GrowArray<ResidentialBuildingUser>(8);

            // i walks array slots while b counts non-null entries, so empty slots are skipped and
            // the loop stops after city.buildings.count real buildings.
            for (int i = 0, b = 0; b < city.buildings.count; i++)
            {
                if (city.buildings[i] == null)
                    continue;

                b++;

                if (city.buildings[i] is ResidentialBuildingUser r && r.Entity.Inhabitants_type.Entity.Type_id == type && r.GetRested() != 0)
                    home_buildings.Add(r);
            }

            // Orders candidate homes by their distance to the parent.
            home_buildings.Sort((ResidentialBuildingUser a, ResidentialBuildingUser b) => ResidenceCloser(parent, a, b));

            for (int j = 0; j < home_buildings.Count; j++)
            {
                // The locked flag is set and cleared while both monitors are held; a building
                // already flagged by another caller is skipped rather than waited on.
                if (!home_buildings[j].locked)
                {
                    lock (home_buildings[j])
                    lock (container)
                    {
                        home_buildings[j].locked = true;

                        for (int i = home_buildings[j].Residence.Space_position; i < home_buildings[j].Residence.Space_end && container.Left > 0; i++)
                        {
                            // Only residents who are at home, alive and have Rest equal to 255 are
                            // taken. The loop also stops once container.Left reaches 0.
                            if (!city.inhabitants[i].At_residence || !city.inhabitants[i].Alive || city.inhabitants[i].Rest != 255)
                                continue;

                            city.inhabitants.TransferTo(i, container);

                            // A walker is queued only while fewer than 50 tasks are pending. _res
                            // copies the building so the lambda does not capture the loop index.
                            if (Threading.ThreadWorker.Tasks.Count < 50)
                            {
                                ResidentialBuildingUser _res = home_buildings[j];
                                Threading.ThreadWorker.Tasks.Add(() => _res.SpawnWalker(parent), false);
                            }
                        }

                        home_buildings[j].UpdateStationState();
                        home_buildings[j].locked = false;

                        // Returns as soon as the container is full, so the station pools are only
                        // used when homes fall short.
                        if (container.Full)
                            return;
                    }
                }
            }

            // Fallback source: workers of the requested type held in each connected station's
            // people transfer.
            for (int i = 0; i < city.Stations; i++)
            {
                PeopleTransferCity transfer = city.Connected_stations[i].People_transfer as PeopleTransferCity;

                if (transfer.workers[type].Count > 0)
                    lock (transfer.workers[type])
                        transfer.workers[type].TransferTo(container, container.Capacity);

                if (container.Full)
                    return;
            }
        }  
        /// <summary>
        /// True when a is strictly closer to parent than b.
        /// </summary>
        private static bool ResidenceCloser(WorldUser parent, ResidentialBuildingUser a, ResidentialBuildingUser b)
        {
            return Vector3.Distance(parent.position, a.position) < Vector3.Distance(parent.position, b.position);
        }

        protected void TrySpawnWalker(WorldUser target, int entrance)
        {
            if (entity.Walkers == null)
                return;

            // Mixes time and the city's walker count so successive spawns pick different walker
            // types. For example, Second_factor 2, 10 seconds and 3 walkers give 1128 + 10 + 3 =
            // 1141, and with 3 walker types 1141 % 3 = 1.
            int spawn = (int)Main.World.time.Second_factor * 564 + Main.World.time.Seconds_passed + City.walkers.Count;
            
            City.walkers.Add(entrances[entrance], target, entity.Walkers[spawn % entity.Walkers.Length].Entity);
        }

        /// <summary>
        /// Spawns walker on first connected entrance.
        /// </summary>
        protected void TrySpawnWalker(WorldUser target)
        {
            if (entity.Walkers == null || entrances == null)
                return;

            //cycle through starts so that there will not be the same every train

            int spawn = (int)Main.World.time.Second_factor * 564 + Main.World.time.Seconds_passed + City.walkers.Count;

            // Tries each entrance at most once, starting at spawn % entrances.Length and advancing
            // spawn, and stops at the first connected one. With 3 entrances and spawn 1141 it
            // starts at 1; if that one is unconnected it tries 2. If none are connected, i reaches
            // Length and nothing spawns.
            int i = 0;
            for (; i < entrances.Length; i++)
            {
                if (entrances[spawn % entrances.Length].Connections > 0)
                    break;

                spawn++;
            }

            if (i == entrances.Length)
                return;

            // The advanced spawn value also selects the walker type.
            City.walkers.Add(entrances[spawn % entrances.Length], target, entity.Walkers[spawn % entity.Walkers.Length].Entity);
        }

        public override void UpdateControl()
        {
            byte last_direction = Direction;
            int last_variation = Variation;

            base.UpdateControl();

            // Entrances are rebuilt only if direction or variation changed and entrances exist.
            if (last_direction == Direction && last_variation == Variation || entrances == null)
                return;

            ClearEntrances();

            SetEntrances();
        }

        /// <summary>
        /// Returns the index of the first entrance linked to a RoadUser node, or -1 if there is
        /// none; entrances must be non-null.
        /// </summary>
        protected int GetRoadEntrance()
        {
            for (int i = 0; i < entrances.Length; i++)
                if (entrances[i].Connections > 0)
                    for (int j = 0; j < entrances[i].Connections; j++)
                        if (entrances[i][j].Parent is RoadUser)
                            return i;

            return -1;
        }
        /// <summary>
        /// Returns the first entrance whose road neighbour has positive strength for the given
        /// station, or null if there is none.
        /// </summary>
        public WalkingNode GetRoadEntrance(StationUser station)
        {
            for (int i = 0; i < entrances.Length; i++)
                if (entrances[i].Connections > 0)
                    for (int j = 0; j < entrances[i].Connections; j++)
                        if (entrances[i][j].Parent is RoadUser r && r.GetStationStrength(station) > 0)
                            return entrances[i];

            return null;
        }

        public virtual void RecalculateStorage()
        { }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // Each class level writes its own tag byte before calling base, and SetData discards
            // one byte per level, which keeps reading aligned.
            stream += (byte)SavingIdentifier.CityBuilding;

            base.GetData(header, stream);
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            _ = (byte)stream;

            base.SetData(header, stream);
        }
    }
}
