/*
 * Moves people between one city's residential buildings and the trains that stop at one station.
 * Buildings registered through AddBuilding feed per-type traveler pools through GetATraveler.
 * CalculateRouteData scans the routes serving the station to set per-type worker limits and to
 * turn visiting on or off. Trains then call Receive, Provide, Swap or SwapTravelers to move people
 * between their containers and this station's travelers, workers, visitors and indirect
 * containers. Update resizes those containers after building changes, grows full worker pools,
 * paces traveler creation and visitor stays with two timers, and recomputes indirect paths when
 * the world's indirect-travel id changes. Containers and city hall counters are locked while they
 * change.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;
using Timer = STVisual.Utility.Timer;

namespace Sweet_Transit.World.People
{
    /// <summary>
    /// One instance links a city hall to a station. Every per-type array below is indexed by the
    /// person type id, and its length is Main.data.People.Length.
    /// </summary>
    public class PeopleTransferCity : IPeopleTransfer
    {
        private const int path_collections = 20;
        /// <summary>
        /// Goal of visitors_timer: each time it completes, every visitor's visiting value is
        /// decreased once.
        /// </summary>
        public const int Visitor_time = 100;
        /// <summary>
        /// Receive sends a person of this city home when Rest is at most this value, and sends them
        /// to work when Rest is above it. It is also used as a Rest threshold when visitors and
        /// travelers are sent home.
        /// </summary>
        public const int Receive_rest = 254;
        /// <summary>
        /// Serves two purposes: GetACity returns it when no city qualifies, and Provide skips it as
        /// a type entry. Inhabitants whose Rest has reached it are not picked as travelers.
        /// </summary>
        public const int Provide_rest = 255;
        public StationUser Parent { get; private set; }
        /// <summary>
        /// Global ids of cities that can be reached by a travel route serving this station.
        /// GetIndirect reads it to choose which passengers to hold in indirect.
        /// </summary>
        public ByteBoolList Travel_paths { get; private set; }
        public bool Visitors_enabled { get; private set; }
        /// <summary>
        /// Set each second when some type has a worker limit above zero but every worker container
        /// is empty.
        /// </summary>
        public bool Workers_problem { get; private set; }
        private CityHallUser user;
        /// <summary>
        /// Sparse array of residences: slots can be null, so loops count non-null entries against
        /// buildings.count instead of reading Capacity.
        /// </summary>
        public ThreadSafeUserArray<ResidentialBuildingUser> buildings;
        /// <summary>
        /// Per-type pools of this city's inhabitants waiting for a train to another city. Allocated
        /// only by EnsureTravelersCapacity, so it stays null until the first Update.
        /// </summary>
        public PersonLinkContainer[] travelers;
        public PersonLinkContainer[] workers;
        /// <summary>
        /// Per-type passenger totals of the trains on routes that load workers here, refilled by
        /// CalculateRouteData. Zero means nobody of that type is wanted.
        /// </summary>
        public int[] workers_limit;
        /// <summary>
        /// People from other cities staying in this city, filled by SwapTravelers. Their count is
        /// mirrored in user.visitors.
        /// </summary>
        public PersonLinkContainer visitors;
        /// <summary>
        /// Passengers whose destination is another city reachable from this station, held here
        /// until a matching train picks them up.
        /// </summary>
        public PersonLinkContainer indirect;
        private Timer travelers_timer;
        private Timer visitors_timer;
        /// <summary>
        /// Packed state: bit 7 holds Recalculate and the low four bits hold IndirectCalculateId.
        /// The upper bits 4 to 6 are unused.
        /// </summary>
        private byte flags;
        private bool Recalculate { get => (flags & 128) > 0; set { if (value) flags |= 128; else flags &= unchecked((byte)~128); } }
        /// <summary>
        /// Only four bits are kept, so a stored value is the world id masked to 0..15. For example,
        /// 18 is stored as 2.
        /// </summary>
        private byte IndirectCalculateId { get => (byte)(flags & 0b1111); set { flags &= unchecked((byte)~0b1111); flags |= (byte)(value & 0b1111); } }
        public CityHallUser City { get => user; }

        public PeopleTransferCity(CityHallUser user, StationUser parent)
        {
            Parent = parent;
            this.user = user;
            buildings = new(8);
            travelers_timer = new(1);
            visitors_timer = new(Visitor_time);
            // Forces the first Update to call EnsureTravelersCapacity, which allocates travelers,
            // visitors and indirect before any of them are read.
            Recalculate = true;
            Visitors_enabled = false;
            Travel_paths = new(8);
            workers = new PersonLinkContainer[Main.data.People.Length];
            workers_limit = new int[workers.Length];
            // Every worker pool starts with room for 50 people. Update doubles that room whenever
            // a pool fills.
            for (int i = 0; i < workers.Length; i++) { workers[i] = new(50); workers[i].container_for_work = false; }
        }

        /// <summary>
        /// Expands Travel_paths so it can hold entries for city ids up to the given capacity.
        /// </summary>
        public void EnsureCityCapacity(int capacity) => Travel_paths.Expand(capacity);

        public void Update()
        {
            // Resizes containers once after buildings were added or removed, before this Update
            // reads them.
            if (Recalculate)
                EnsureTravelersCapacity();
            if (Main.World.force_check_people)
                Validate();
            // The worker check runs once per game second, and only for stations that have
            // residences.
            if (Main.World.time.New_second && buildings.count > 0)
            {
                for (int i = 0; i < workers_limit.Length; i++)
                {
                    if (workers_limit[i] > 0)
                    {
                        Workers_problem = true;
                        break;
                    }
                }
                if (Workers_problem)
                {
                    for (int i = 0; i < workers.Length; i++)
                    {
                        if (workers[i].Count > 0)
                        {
                            Workers_problem = false;
                            break;
                        }
                    }
                }
            }
            // Nothing below runs without cities or outside play state. The worker and visitor
            // checks above still run.
            if (Main.World.cities.count == 0 || Main.World.state != GameWorld.State.Play)
                return;
            for (int type = 0; type < workers.Length; type++)
            {
                // A full pool doubles in size under its lock, so Receive never finds a full pool
                // for long. For example, 50 grows to 100.
                if (workers[type].Full)
                {
                    lock (workers[type])
                        workers[type].ChangeSize(workers[type].Capacity * 2);
                }
                else if (workers[type].Count < workers_limit[type] && Main.World.time.New_second && !City.CanGrow((byte)type))
                {
                    // may not be the most efficient way, but it cuts citizen life time by a lot
                    buildings.Invoke((ResidentialBuildingUser _residence) =>
                    {
                        _residence.RequestForMorePeople();
                    });
                }
            }
            if (Visitors_enabled)
            {
                // Traveler production scales with the number of buildings. For example, 20
                // buildings at Frame_speed 60 add 60/60 × 20 × 0.05 = 1 to the progress per call.
                travelers_timer.Tick(Main.World.time.Frame_speed / 60f * buildings.count * 0.05f);
                if (travelers_timer.Finished)
                {
                    // Travel_paths is rebuilt lazily here when some station changed the world's
                    // indirect-travel id since the last calculation.
                    if (IndirectCalculateId != Main.World.Indirect_travel_id) CalculateIndirectPaths();
                    int times = travelers_timer.GetFinishedTimes();
                    // Only the completed runs are removed from progress, so any fractional
                    // remainder carries over to the next call.
                    travelers_timer.progress -= times;
                    for (int type = 0; type < travelers.Length; type++)
                    {
                        if (CanGetTraveler((byte)type))
                            GetATraveler(times, (byte)type);
                    }
                }
            }
            // Visitor stays only count down while someone is visiting. Otherwise the timer keeps
            // ticking without effect.
            if (visitors.Count > 0)
            {
                visitors_timer.Tick(Main.World.time.Frame_speed / 60f);
                if (visitors_timer.Finished)
                {
                    // Every completed run lowers each visitor's visiting value by one, then
                    // ResetGoal takes those runs off the timer.
                    byte times = (byte)visitors_timer.GetFinishedTimes();
                    lock (visitors) visitors.DecreaseVisiting(times);
                    visitors_timer.ResetGoal(times);
                }
            }
            else visitors_timer.Tick(Main.World.time.Frame_speed / 60f);
        }

        /// <summary>
        /// Decides whether one more traveler of the type may leave. The pool must not be full, and
        /// the type's Max_travelers_percent limits both the pool and the city total.
        /// </summary>
        private bool CanGetTraveler(byte type)
        {
            if (travelers[type].Full) return false;
            float allowance = Main.data.People[type].Max_travelers_percent;
            // no limit, go for it
            if (allowance < 0) return true;
            // Both limits use the same fraction. For example, with 0.2 and 50 workers, the pool
            // may hold up to 9, since 50 × 0.2 = 10 must exceed the count. The city's travelers
            // must also stay under 0.2 of its rested inhabitants of that type.
            return workers[type].Count * allowance > travelers[type].Count
                && City.travelers < City.inhabitants.GetRestedByType(type) * allowance;
        }

        /// <summary>
        /// Rebuilds worker demand and the visitors switch from the routes that serve this station,
        /// or every station sharing its Name when it has one.
        /// </summary>
        public void CalculateRouteData()
        {
            GrowArray<TrainRoute> routes = new(8);
            if (Parent.Name != null)
            {
                for (int s = 0; s < Parent.Name.Users.Length; s++)
                {
                    GrowArrayRead<TrainRoute> location_routes = Parent.Name.Users[s].Routes;
                    for (int i = 0; i < location_routes.Count; i++)
                    {
                        if (location_routes[i] != null)
                            routes.AddSingle(location_routes[i]);
                    }
                }
            }
            else
            {
                GrowArrayRead<TrainRoute> station_routes = Parent.Routes;
                for (int i = 0; i < station_routes.Count; i++)
                {
                    if (station_routes[i] != null)
                        routes.Add(station_routes[i]);
                }
            }
            bool visitors = false;
            // Demand is cleared first because GetTrainPassengersCount adds into the array. Each
            // qualifying route then adds its trains' passenger totals per type.
            for (int j = 0; j < workers_limit.Length; j++) workers_limit[j] = 0;
            for (int i = 0; i < routes.Count; i++)
            {
                // Visiting is turned on by the first travel route that has trains and links this
                // station with at least one other travel station. Later routes only add worker
                // demand.
                if (!visitors && routes[i].travel_route && routes[i].Train_count > 0 && RouteHasStation(routes[i]))
                {
                    EnableVisitors();
                    visitors = true;
                }
                if (RouteLoadsWorkers(routes[i]))
                {
                    routes[i].GetTrainPassengersCount(workers_limit);
                }
            }

            for (int j = 0; j < workers.Length; j++)
            {
                // no sir, you will stay home today
                if (workers_limit[j] == 0)
                    workers[j].SendBackHome();
            }

            // With no qualifying travel route, visitors, travelers and indirect passengers are all
            // sent home.
            if (!visitors) DisableVisitors();
        }

        /// <summary>
        /// True when some node of the route stops at a station with this station's Name and loads
        /// workers there (Swap or Load).
        /// </summary>
        private bool RouteLoadsWorkers(TrainRoute route)
        {
            for (int i = 0; i < route.Count; i++)
            {
                if (route[i].Station != null && route[i].Station.Name == Parent.Name)
                {
                    if (route[i].Destination_action == TrainRouteNode.Action.Swap
                        || route[i].Destination_action == TrainRouteNode.Action.Load)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only when the route swaps travelers at this exact station and at at least one other
        /// station. A route that swaps travelers only here returns false.
        /// </summary>
        private bool RouteHasStation(TrainRoute route)
        {
            int stations = 0;
            bool has_this = false;
            for (int i = 0; i < route.Count; i++)
            {
                if (route[i].Destination_action == TrainRouteNode.Action.SwapTravelers)
                {
                    if (route[i].Station == Parent) has_this = true;
                    else stations++;
                }
            }
            // Non-short-circuit AND, but both operands are already computed, so the result equals
            // &&.
            return stations > 0 & has_this;
        }

        public void EnableVisitors()
        {
            if (Visitors_enabled) return;
            Visitors_enabled = true;
            // Stores the world id plus 15, modulo 16, which is one step below it. For example, id
            // 0 gives 15 and id 5 gives 4. It differs from the current id, so the next traveler
            // tick in Update recalculates the paths.
            IndirectCalculateId = (byte)((Main.World.Indirect_travel_id + 0b1111) % 0b10000);
        }

        public void DisableVisitors()
        {
            // Paths are cleared even when visiting was already off, so GetIndirect finds no
            // destination.
            Travel_paths.Clear();
            if (!Visitors_enabled) return;
            Visitors_enabled = false;
            // Changing the world id makes every station rebuild its Travel_paths on its next
            // traveler tick, dropping paths through this station.
            Main.World.IncrementIndirectTravelId();
            // travelers is null until the first Update, and visitors and indirect are allocated
            // together with it.
            if (travelers == null) return;
            for (int i = 0; i < travelers.Length; i++)
            {
                travelers[i].ChangeRest(-50);
                travelers[i].SendBackHome();
            }
            // The city's visitor counter is lowered by the current visitor count before the
            // container is emptied, so the two stay consistent.
            user.visitors -= visitors.Count;
            visitors.ChangeRest(-100);
            visitors.SendBackHome();
            indirect.ChangeRest(-100);
            indirect.SendBackHome();
        }

        // careful
        public void DisableWorkers()
        {
            // Each pool is emptied and then replaced by a capacity-zero container. Receive and
            // Provide then find every type's pool full or empty.
            for (int i = 0; i < workers.Length; i++)
            {
                workers[i].SendBackHome();
                workers[i] = new(0);
            }
        }

        /// <summary>
        /// Runs only when the world forces a people check. It re-synchronises counters and
        /// containers after entries may have become invalid without notice.
        /// </summary>
        private void Validate()
        {
            // This section exists due to lack of a proper way to keep
            // track of visitors amout.
            // This is hard because a user can enter a visit state without
            // notifing the other end of it.
            lock (user)
            {
                // The visitor count is taken out before Validate and added back after, so
                // user.visitors drops by exactly the entries Validate removed. The lock on user
                // keeps other updates to the counter from interleaving.
                user.visitors -= visitors.Count;
                visitors.Validate();
                user.visitors += visitors.Count;
            }
            indirect.Validate();
            for (int i = 0; i < travelers.Length; i++)
            {
                travelers[i].Validate();
                // This should not happen but it is checking anyway
                // to prevent user on rest mode accidentaly
                for (int j = 0; j < travelers[i].Capacity; j++)
                {
                    if (travelers[i][j].Valid)
                    {
                        // A traveler whose Rest has reached 0 is sent home instead of waiting in
                        // the pool.
                        if (travelers[i][j].Rest == 0)
                            travelers[i].SendBackHome(j);
                    }
                }
            }
            for (int i = 0; i < workers.Length; i++)
            {
                workers[i].Validate();
            }
        }

        public void ForceFinishTimers(int amount)
        {
            // Sets progress to that many goals, so the next Update sees the timers finish that
            // many times in one step.
            travelers_timer.progress = travelers_timer.goal * amount;
            visitors_timer.progress = visitors_timer.goal * amount;
        }

        /// <summary>
        /// Turns up to amount inhabitants of the given type into travelers. Each traveler gets a
        /// destination from GetACity, and the residences are scanned in ring order.
        /// </summary>
        private void GetATraveler(int amount, byte type)
        {
            // Alows to start random, but moves progressivly increasing n
            int n = (int)(buildings.count * Main.World.time.Second_factor);
            byte city = GetACity();
            // No city with a non-negative score exists, so nobody leaves.
            if (city == Provide_rest) return;
            int buildings_analized = 0;
            while (buildings_analized < buildings.count)
            {
                n = (n + 1) % buildings.Capacity;
                // Empty slots do not count toward buildings_analized, so the loop ends after the
                // last occupied residence.
                if (buildings[n] == null) continue;
                buildings_analized++;
                ResidentialBuildingUser residence = buildings[n];
                // Skips empty residences, residences of another type and residences already marked
                // locked by another scan.
                if (residence.Inhabitants != 0 && residence.Entity.Inhabitants_type.Entity.Type_id == type && !residence.locked)
                {
                    lock (residence)
                    {
                        residence.locked = true;
                        ResidenceContainer residence_ = residence.Residence;
                        for (int j = residence_.Space_position; j < residence_.Space_end; j++)
                        {
                            if (user.inhabitants[j].At_residence)
                            {
                                if (user.inhabitants[j].Alive)
                                {
                                    // Only people at home, alive and with Rest below 255 are
                                    // chosen.
                                    if (user.inhabitants[j].Rest < Provide_rest)
                                    {
                                        lock (user) user.travelers++;
                                        user.inhabitants.items[j].SetTraveling(user.inhabitants, city);
                                        user.inhabitants.TransferTo(j, travelers[type]);
                                        // The request counts against the destination at once, so
                                        // the next GetACity call may pick another city. This
                                        // spreads travelers among cities.
                                        Main.World.cities[city].visitors_requests++;
                                        user.Flags.SetCanTravel(true);
                                        residence.SetCanTravel(true);
                                        residence.SpawnStationWalker();
                                        // The scan stops when the requested amount is reached or
                                        // the type's pool is full. The locked flag is cleared on
                                        // each exit path.
                                        if (--amount == 0 || travelers[type].Left == 0)
                                        {
                                            residence.locked = false;
                                            return;
                                        }
                                        // A new destination is chosen for every traveler, because
                                        // the previous request lowered that city's score.
                                        city = GetACity();
                                        if (city == Provide_rest)
                                        {
                                            residence.locked = false;
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        residence.locked = false;
                    }
                }
            }
        }

        // I was thinking about having an order of preference for each user
        // but it seem unfair
        // I have tried a city oriented sorting array but that is really bad
        // nothing can beat looking for the best matches
        private byte GetACity()
        {
            // Scores every other city with positive attractiveness and returns the index of the
            // best one. It returns Provide_rest when none scores at least 0.
            int max_city_att = 0;
            byte output = Provide_rest;
            byte user_n = 0;
            byte user_am = 0;
            // Cities are a sparse array too: user_am counts non-null entries and user_n walks the
            // slots.
            while (user_am < Main.World.cities.count)
            {
                if (Main.World.cities[user_n] != null)
                {
                    user_am++;
                    if (Main.World.cities[user_n] != user && Main.World.cities[user_n].attractiveness > 0)
                    {
                        // Score = attractiveness + buildings − (pending requests + current
                        // visitors). For example, 10 + 5 − (3 + 4) = 8.
                        int city_att = Main.World.cities[user_n].attractiveness
                            +  Main.World.cities[user_n].buildings.count;
                        city_att -= Main.World.cities[user_n].visitors_requests 
                            +  Main.World.cities[user_n].visitors;
                        // Because of >=, the best score must be at least 0, and on a tie the city
                        // with the higher index wins.
                        if (city_att >= max_city_att)
                        {
                            max_city_att = city_att;
                            output = user_n;
                        }
                    }
                }
                user_n++;
            }
            return output;
        }

        /// <summary>
        /// Sizes the per-type traveler pools and the visitors container from the current buildings'
        /// Travelers and Visitors values.
        /// </summary>
        public void EnsureTravelersCapacity()
        {
            Recalculate = false;
            if (travelers == null)
            {
                travelers = new PersonLinkContainer[Main.data.People.Length];
                for (int i = 0; i < travelers.Length; i++)
                {
                    travelers[i] = new(GetTravelersCount((byte)i));
                }
                visitors = new(GetVisitorsCount());
                // indirect starts with the same room as visitors. Later calls do not resize it
                // here: SwapTravelers doubles it when it fills.
                indirect = new(visitors.Capacity);
            }
            else lock (visitors) 
            {
                visitors = UpdateCapacity(visitors, GetVisitorsCount());
                for (int i = 0; i < travelers.Length; i++)
                {
                    travelers[i] = UpdateCapacity(travelers[i], GetTravelersCount((byte)i));
                }
            }
        }

        /// <summary>
        /// Returns the same container, resized only when its capacity differs from the requested
        /// one.
        /// </summary>
        private PersonLinkContainer UpdateCapacity(PersonLinkContainer source, int capacity)
        {
            if (source.Capacity != capacity)
                source.ChangeSize(capacity);
            return source;
        }

        /// <summary>
        /// Sums Visitors over all registered residences. It stops after buildings.count non-null
        /// slots, so trailing empty slots are not visited.
        /// </summary>
        private int GetVisitorsCount()
        {
            int max = 0;
            int n = 0;
            int track = 0;
            while (track < buildings.count)
            {
                if (buildings[n] != null)
                {
                    track++;
                    max += buildings[n].Entity.Visitors;
                }
                n++;
            }
            return max;
        }

        /// <summary>
        /// Sums Travelers over the residences whose inhabitant type matches, using the same sparse
        /// walk as GetVisitorsCount.
        /// </summary>
        private int GetTravelersCount(byte type)
        {
            int max = 0;
            int n = 0;
            int track = 0;
            while (track < buildings.count)
            {
                if (buildings[n] != null)
                {
                    track++;
                    if (buildings[n].Entity.Inhabitants_type.Entity.Type_id == type)
                        max += buildings[n].Entity.Travelers;
                }
                n++;
            }
            return max;
        }

        public void AddBuilding(ResidentialBuildingUser building)
        {
            // The link is made on both sides, so the residence knows about this station and this
            // station knows about the residence. Container sizes follow on the next Update.
            building.AddStation(this);
            buildings.Add(building);
            Recalculate = true;
        }

        public void RemoveBuilding(ResidentialBuildingUser building)
        {
            building.RemoveStation(this);
            buildings.Remove(building);
            Recalculate = true;
        }

        public void ClearBuildings()
        {
            // Each residence drops its link to this station before the array is emptied.
            buildings.Invoke((ResidentialBuildingUser _residence) =>
            {
                _residence.RemoveStation(this);
            });
            buildings.ClearArray();
            Recalculate = true;
        }

        // From train to station
        // This version of the method covers any type from station network.
        public bool SwapTravelers(TrainNavigation navigation, PersonLinkContainer with, int amount) =>
            SwapTravelers(navigation, with, amount, Data.all_people_types);

        /// <summary>
        /// Charges this city for every visitor staying here, in proportion to the distance to the
        /// visitor's home city.
        /// </summary>
        public void GetTravelTax()
        {
            if (visitors.Count == 0) return;
            // Indexed by city slot. Empty slots and this city keep a distance of 0, so visitors
            // from there add nothing.
            float[] distances = new float[Main.World.cities.Capacity];
            // Distance between outside and inside cities
            for (int i = 0; i < distances.Length; i++)
            {
                if (Main.World.cities[i] != null && Main.World.cities[i] != user)
                    distances[i] = Vector3.Distance(Main.World.cities[i].position, user.position);
            }
            // Aplies the tax to the out city
            for (int i = 0; i < visitors.Capacity; i++)
            {
                if (visitors[i].Valid)
                {
                    // Rounded to nearest by adding 0.5 before truncating. For example, price 0.3
                    // and distance 25 give 7.5 + 0.5 = 8.
                    user.travel_tax += (int)(Main.data.People[visitors[i].Type].Price_per_tile * distances[visitors[i].City_id] + .5f);
                }
            }
        }

        public static void PayTax(byte from, byte to, byte person) { }

        /// <summary>
        /// Returns the first index from last onward holding a visitor (Visiting 3) bound for this
        /// city with a matching type, or -1 when there is none.
        /// </summary>
        private int GetVisitor(PersonLinkContainer from, int last, byte[] types)
        {
            for (int i = last; i < from.Capacity; i++)
            {
                if (from[i].Valid)
                {
                    if (from[i].Visiting == 3)
                    {
                        if (from[i].Destination == user.Global_id)
                        {
                            if (PeopleTransferFactory.PersonMatches(from[i].Type, types)) return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Skips only valid people that are not matching visitors bound here. It returns the first
        /// empty slot or matching visitor from last onward, or -1.
        /// </summary>
        private int GetVisitorSwap(PersonLinkContainer from, int last, byte[] types)
        {
            for (int i = last; i < from.Capacity; i++)
            {
                if (from[i].Valid && (from[i].Visiting != 3
                    || from[i].Destination != user.Global_id
                    || !PeopleTransferFactory.PersonMatches(from[i].Type, types))) continue;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Finds, from last onward, an indirect traveler (Visiting 3 with TravelerIndirect) whose
        /// destination is in Travel_paths, with a matching type.
        /// </summary>
        private int GetIndirect(PersonLinkContainer from, int last, byte[] types)
        {
            for (int i = last; i < from.Capacity; i++)
            {
                if (from[i].Valid)
                {
                    if (from[i].Visiting == 3 && from[i].TravelerIndirect)
                    {
                        if (Travel_paths.Contains(from[i].Destination))
                        {
                            if (PeopleTransferFactory.PersonMatches(from[i].Type, types)) return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds, from last onward, a valid person of a matching type whose destination city is
        /// served by this route as a SwapTravelers stop.
        /// </summary>
        private int GetTraveler(TrainRoute route, PersonLinkContainer from, int last, byte[] types)
        {
            for (int i = last; i < from.Capacity; i++)
            {
                if (from[i].Valid)
                {
                    if (RouteHasACity(route, from[i].Destination))
                    {
                        if (PeopleTransferFactory.PersonMatches(from[i].Type, types)) return i;
                    }
                }
            }
            return -1;
        }

        private bool RouteHasACity(TrainRoute route, byte city)
        {
            return route.HasACity(city, TrainRouteNode.Action.SwapTravelers);
        }

        /// <summary>
        /// Like GetTraveler, but the destination only needs to be reachable from the route through
        /// HasACityIndirect.
        /// </summary>
        private int GetTravelerIndirect(TrainRoute route, PersonLinkContainer from, int last, byte[] types)
        {
            for (int i = last; i < from.Capacity; i++)
            {
                if (from[i].Valid)
                {
                    if (RouteHasACityIndirect(route, from[i].Destination))
                    {
                        if (PeopleTransferFactory.PersonMatches(from[i].Type, types)) return i;
                    }
                }
            }
            return -1;
        }

        private bool RouteHasACityIndirect(TrainRoute route, byte city)
        {
            return route.HasACityIndirect(city, TrainRouteNode.Action.SwapTravelers);
        }

        // this version of the method takes a variable with the types the station wants to buy
        public bool SwapTravelers(TrainNavigation navigation, PersonLinkContainer with, int amount, byte[] types)
        {
            // amount_ limits unloading from the train and amount__ limits loading onto it. Each
            // starts at amount and the two are counted separately.
            int amount_ = amount;
            int amount__ = amount;
            bool made_transfers = false;
            // An empty train skips every unloading stage.
            if (with.Count == 0) amount_ = 0;

            int i_residences = 0;
            // From other station to here
            if (with.Count > 0)
            {
                for (int i_persons = 0; i_persons < with.Capacity; i_persons++)
                {

                    // Any valid person there?
                    if (with[i_persons].Valid && !with[i_persons].Traveler && with[i_persons].City == user &&
                        PeopleTransferFactory.PersonMatches(with[i_persons].Type, types))
                    {
                        // Records distance since the previous station times the person's
                        // Stamps_per_tile, once per person moved.
                        Main.World.stamps_people.Add(navigation.Last_station_distance * with[i_persons].Stamps_per_tile);

                        // found a residence for that person, gooooooo
                        SpawnWalker(with[i_persons].Residence, with[i_persons].Walkers);
                        with.SendBackHome(i_persons);
                        made_transfers = true;
                        if (--amount_ == 0) break;
                    }
                }
            }
            // same station, intercity travel
            if (with.Count > 0)
            {
                for (int i_persons = 0; i_persons < with.Capacity; i_persons++)
                {
                    // Any valid person there?
                    if (with[i_persons].Valid && with[i_persons].Traveler && !(with[i_persons].Visiting != 0 && with[i_persons].Destination != user.Global_id) &&
                        with[i_persons].City == user && PeopleTransferFactory.PersonMatches(with[i_persons].Type, types))
                    {
                        float stamp = with[i_persons].Stamps_per_tile;
                        PayTax(with[i_persons].City_id, with[i_persons].Destination, with[i_persons].Type);
                        Main.World.stamps_people.Add(navigation.Last_station_distance * stamp);
                        SpawnWalker(with[i_persons].Residence, with[i_persons].Walkers);
                        with.SendBackHome(i_persons);
                        made_transfers = true;
                        if (--amount_ == 0) break;
                    }
                }
            }

            // same station, travel to this city
            int n = GetVisitorSwap(with, 0, types);
            if (amount_ > 0)
            {
                lock (visitors)
                {
                    // With visitors full, arriving visitors still get off and are stamped, but are
                    // sent home instead of staying. These are not counted in made_transfers.
                    if (visitors.Full)
                    {
                        n = GetVisitor(with, 0, types);
                        while (amount_ > 0)
                        {
                            if (n == -1) break;
                            PayTax(with[n].City_id, with[n].Destination, with[n].Type);
                            float stamp = with[n].Stamps_per_tile;
                            Main.World.stamps_people.Add(navigation.Last_station_distance * stamp);
                            with[n].SendBackHome();

                            if (--amount_ == 0) break;
                            n = GetVisitor(with, n, types);
                        }
                    }
                    else
                    {
                        n = GetVisitor(with, 0, types);
                        while (amount_ > 0)
                        {
                            if (n == -1) break;
                            PayTax(with[n].City_id, with[n].Destination, with[n].Type);
                            float stamp = with[n].Stamps_per_tile;
                            Main.World.stamps_people.Add(navigation.Last_station_distance * stamp);

                            // Arriving visitors are marked direct, shown as a walker, moved into
                            // visitors and added to the city's visitor count.
                            with[n].SetTravelingIndirect(false);
                            SpawnTraveler(with[n].Walkers);
                            with.TransferTo(n, visitors);
                            lock (user) user.visitors++;
                            made_transfers = true;
                            if (--amount_ == 0) break;
                            n = GetVisitor(with, n, types);
                        }
                    }
                }
            }

            // Stage 4: passengers bound for cities reachable from here are held in indirect until
            // a suitable train comes.
            if (amount_ > 0)
            {
                // A full indirect container doubles from its current count before taking more. For
                // example, 40 grows to 80.
                if (indirect.Full)
                    indirect = UpdateCapacity(indirect, indirect.Count * 2);
                n = GetIndirect(with, 0, types);
                while (amount_ > 0)
                {
                    if (n == -1) break;
                    float stamp = with[n].Stamps_per_tile;
                    Main.World.stamps_people.Add(navigation.Last_station_distance * stamp);
                    with.TransferTo(n, indirect);
                    made_transfers = true;
                    if (--amount_ == 0) break;
                    n = GetIndirect(with, n, types);
                }
            }

            int track = 0;
            // From this station to other
            n = 0;
            // Loading stages start only while the train has room. Stage 5 first boards held
            // indirect passengers whose destination this route serves.
            if (amount__ > 0 && !with.Full)
            {
                n = 0;
                lock (indirect)
                {
                    n = GetTraveler(navigation.Route, indirect, n, types);
                    if (n >= 0)
                    {
                        // 'indirect' does not transfer to 'to' because
                        // they never left the city container.
                        while (amount__ > 0)
                        {
                            indirect[n].SetTravelingIndirect(false);
                            indirect.TransferTo(n, with);
                            made_transfers = true;
                            if (--amount__ == 0 || with.Full) break;
                            n = GetTraveler(navigation.Route, indirect, n, types);
                            if (n == -1) break;
                        }
                        // Returns as soon as the loading amount is used up, so the traveler pools
                        // are not searched.
                        if (amount__ == 0) return made_transfers;
                    }
                }
            }

            // This has nothing to do with 'Visiting' because it lives in the city all along
            // Searching in hardcore style
            track = 0;
            n = 0;
            // Stage 6: each type's traveler pool in order, boarding those whose destination city
            // is on this route.
            if (amount__ > 0 && !with.Full)
            {
                while (track < travelers.Length)
                {
                    lock (travelers[track])
                    {
                        n = GetTraveler(navigation.Route, travelers[track], n, types);
                        if (n != -1)
                        {
                            while (amount__ > 0)
                            {
                                travelers[track].TransferTo(n, with);
                                made_transfers = true;
                                if (--amount__ == 0 || with.Full) break;
                                n = GetTraveler(navigation.Route, travelers[track], n, types);
                                if (n == -1) break;
                            }
                            if (amount__ == 0 || with.Full) break;
                        }
                    }
                    track++;
                    // The index restarts for each pool because indices belong to one container.
                    n = 0;
                }
            }
            // Same thing, but taking travelers living with hisself amazing
            track = 0;
            n = 0;
            // Stage 7: travelers whose destination is reachable only through another station. They
            // board marked indirect, so that station can hold them.
            if (amount__ > 0 && !with.Full)
            {
                while (track < travelers.Length)
                {
                    lock (travelers[track])
                    {
                        n = GetTravelerIndirect(navigation.Route, travelers[track], n, types);
                        if (n != -1)
                        {
                            while (amount__ > 0)
                            {
                                travelers[track][n].SetTravelingIndirect(true);
                                travelers[track].TransferTo(n, with);
                                made_transfers = true;
                                if (--amount__ == 0 || with.Full) break;
                                n = GetTravelerIndirect(navigation.Route, travelers[track], n, types);
                                if (n == -1) break;
                            }
                            if (amount__ == 0 || with.Full) return made_transfers;
                        }
                    }
                    track++;
                    n = 0;
                }
            }
            return made_transfers;
        }

        public bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount) =>
            Receive(navigation, from, amount, Data.all_people_types);

        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount) =>
            Provide(navigation, to, amount, Data.all_people_types);

        public bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount, byte[] types)
        {
            return Receive(navigation, from, amount, types, false);
        }

        // As for a full train, that is waaaay too many.
        public bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount, byte[] types, bool swap)
        {
            // Pretty ez
            for (int i = 0, track = 0; i < from.Capacity && track < from.Count; i++)
            {
                if (!from[i].Valid) continue;
                else if (!PersonMatches(from[i].Type, types))
                {
                    track++;
                    continue;
                }
                lock (from)
                {
                    // Goes back home
                    if (from[i].City == user)
                    {
                        // Residents with Rest up to 254 go home with their rest applied and are
                        // shown as a walker.
                        if (from[i].Rest <= Receive_rest)
                        {
                            Main.World.stamps_people.Add(navigation.Last_station_distance * from[i].Stamps_per_tile);
                            SpawnWalker(from[i].Residence, from[i].Walkers);
                            from.SendBackHomeWithRest(i);
                            if (--amount == 0) return true;
                            continue;
                        }
                    }
                    // Goes to work
                    if (!swap && from[i].Rest > Receive_rest)
                    {
                        // There is two types of workers: the living city ones, that live in the city and the transfered ones
                        // * The living ones go back home when the available works are filled
                        // * The transfered ones, get transfered back when the available works are filled
                        // * There may be an imbalance as a result of events like train and route deletion
                        // * There may be and imbalance as a result of arrivals depending on the end of their rest
                        // There is the question of how the 100% full surplus is handled:
                        // From buildings side, (when a new resident is made) the time to live of that resident is comapred with the other ones and if the one it is cramming into
                        //   do not expire sooner, the random resident is sended back home, so any imbalance should not live for that long (assuming no fatigue at the end)
                        // From the stations side, when a transfer takes place, if there is no demand of that type, the person is sended back home
                        // There is no problem in people not being transfered, because it is really hard to check who went home and who was born.
                        if (!workers[from[i].Type].Full)
                        {
                            lock (workers[from[i].Type])
                            {
                                Main.World.stamps_people.Add(navigation.Last_station_distance * from[i].Stamps_per_tile);
                                from.TransferTo(i, workers[from[i].Type]);
                                if (--amount == 0) return true;
                            }
                            continue;
                        }
                    }
                    // Reached for anyone who stays aboard, so track keeps pace with the remaining
                    // count.
                    track++;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads workers of the requested types, in the order of types, until amount is reached
        /// (true) or the train fills (false).
        /// </summary>
        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount, byte[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                if (to.Full) return false;
                // Entries equal to Provide_rest are skipped as types.
                if (types[i] != Provide_rest)
                {
                    PersonLinkContainer from = workers[types[i]];
                    if (from.Count == 0) continue;
                    lock (from)
                    {
                        for (int j = 0; j < from.Capacity; j++)
                        {
                            if (from[j].Valid)
                            {
                                lock(to) from.TransferTo(j, to);
                                if (--amount == 0) return true;
                                // Left reaching 0 means the train is full, so loading stops even
                                // though amount is not used up.
                                if (to.Left == 0) return false;
                            }
                        }
                    }
                }
            }
            return false;
        }

        // From station to train and train to station, no preference
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount) =>
            Swap(navigation, with, amount, Data.all_people_types);

        /// <summary>
        /// The non-short-circuit OR always runs Provide after Receive, and each gets the full
        /// amount.
        /// </summary>
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount, byte[] types) =>
            Receive(navigation, with, amount, types, true) 
            | Provide(navigation, with, amount, types);

        private bool PersonMatches(byte type, byte[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == type) return true;
            }
            return false;
        }

        public void DrawGhost(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color) =>
            buildings.DrawGhost(camera, layers, color);

        public void DrawGhostMap(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color)
        {
            // Sparse walk, drawing only occupied residence slots until buildings.count of them are
            // drawn.
            int n = 0;
            int track = 0;
            while (track < buildings.count)
            {
                if (buildings[n] != null)
                {
                    buildings[n].DrawSelectionMap(camera, layer, color);
                    track++;
                }
                n++;
            }
        }

        /// <summary>
        /// Shows a walker going from one of the station's road entrances to the residence. It does
        /// nothing without a residence, graphics, station, entrances or a free entrance.
        /// </summary>
        private void SpawnWalker(ResidentialBuildingUser residence, EntityReference<PopWorkerEntity>[] graphics)
        {
            if (residence == null || graphics == null || Parent == null || Parent.entrances == null) return;
            int n = Parent.GetRoadEntrance();
            if (n == -1) return;
            // The cast applies to Second_factor before the multiplication. For example, 0.7
            // becomes 0, so offset equals Seconds_passed, and with 4 graphics and 10 seconds the
            // graphic is 10 % 4 = 2.
            int offset = (int)Main.World.time.Second_factor * 363 + Main.World.time.Seconds_passed;
            City.walkers.Add(Parent.entrances[n], residence, graphics[offset % graphics.Length].Entity);
        }

        /// <summary>
        /// Same as SpawnWalker but without a target residence, for visitors arriving in the city.
        /// </summary>
        private void SpawnTraveler(EntityReference<PopWorkerEntity>[] graphics)
        {
            if (graphics == null || Parent == null || Parent.entrances == null) return;
            int n = Parent.GetRoadEntrance();
            if (n == -1) return;
            int offset = (int)Main.World.time.Second_factor * 363 + Main.World.time.Seconds_passed;
            City.walkers.Add(Parent.entrances[n], null, graphics[offset % graphics.Length].Entity);
        }

        public void CalculateIndirectPaths()
        {
            // Rebuilt from scratch over every route in the world, then stamped with the current
            // world id so Update skips it until the id changes again.
            Travel_paths.Clear();
            Main.World.routes.Invoke((TrainRoute _route) => 
            {
                CalculateIndirectPaths(_route);
            });
            IndirectCalculateId = Main.World.Indirect_travel_id;
        }

        /// <summary>
        /// Registers the city of every SwapTravelers stop on a travel route that has trains and
        /// lists this station as a travel destination.
        /// </summary>
        private void CalculateIndirectPaths(TrainRoute route)
        {
            // Not my problem.
            if (!route.travel_route || route.Train_count == 0 
                || !route.HasTravelDestination(Parent)) return;
            for (int i = 0; i < route.Count; i++)
            {
                if (route[i].Destination_action == TrainRouteNode.Action.SwapTravelers
                    && route[i].Station != null)
                {
                    // Stops whose station has no attached city hall add nothing.
                    CityHallUser user = route[i].Station.GetAttached() as CityHallUser;
                    if (user != null) Travel_paths.Register(user.Global_id);
                }
            }
        }
    }
}
