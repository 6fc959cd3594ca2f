/*
 * Holds an ordered, cyclic list of route nodes for trains, plus the TrainNavigation objects
 * currently using it. Id encodes the route's state: 0 or more means registered in
 * Main.World.routes, -1 means local and -2 means destroyed. Editing methods keep three things in
 * step with the node list: the station links, the extends check each node makes toward the next
 * node, and the users' current node indices. Changes that affect travelers bump the world's
 * indirect travel Id. GetData, SetData and Record write and read the route for saves and
 * definitions.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.TrainData {

    public class TrainRoute {
        public string name;
        public Color color;
        public int Id { get; private set; }
        public TrainRouteNode this[int i] {
            get => route[i];
            set => route[i] = value;
        }
        public GrowArrayRead<TrainNavigation> Users { get; private set; }
        public int Count => route.Count;
        public bool Empty => route.Count == 0;
        public int Train_count => users.Count;
        public bool Local => Id == -1;
        public bool Destroyed => Id == -2;
        public bool can_edit = true;
        public bool travel_route;
        private GrowArray<TrainRouteNode> route;
        private GrowArray<TrainNavigation> users;
        /// <summary>
        /// A global route registers itself to get its Id, and its default name and color come from
        /// that Id. For example, Id 2 gives the name suffix 3 and passes 2 × 31.75 × 2 = 127 to
        /// ColorPicker. A local route keeps Id -1 and is not added to the world list.
        /// </summary>
        public TrainRoute(bool global = true) {
            route = new GrowArray<TrainRouteNode>(2);
            users = new GrowArray<TrainNavigation>(1);
            Users = users.GetReadOnly();
            color = Color.White;
            if(global) {
                Id = Main.World.routes.Add(this);
                name = Main.data.Localization.GetTrainUI("route") + " " + (Id + 1);
                color = ColorPicker.GetColor(Id * 31.75f * 2, 0.6f, 0.8f);
            } else {
                Id = -1;
                name = Main.data.Localization.GetTrainUI("local_route");
            }
        }
        /// <summary>
        /// SetData runs first and never touches users, so the users list can be created afterwards.
        /// </summary>
        public TrainRoute(SavingHeader header, ReadingStream stream) {
            SetData(header, stream);
            users = new GrowArray<TrainNavigation>(1);
            Users = users.GetReadOnly();
        }
        /// <summary>
        /// Routes built from a definition start local through this(false), then take a name, a
        /// color and one node per child before linking to stations.
        /// </summary>
        public TrainRoute(DefValueArray definition) : this(false) {
            name = definition.Name;
            color = definition.GetColor("color", Color.White);
            route.EnsureCapacity(definition.Children.Count);
            for(int i = 0; i < definition.Children.Count; i++) {
                route.Add(new TrainRouteNode(definition.Children[i]));
            }
            AddToStations();
        }
        /// <summary>
        /// Each node whose station is destroyed is reported to Main.World.route_problems while
        /// holding its lock, with TrainRouteNodeNoStation.Compare passed to AddSingle.
        /// </summary>
        public void ValidateStations() {
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Station != null && route[i].Station.destroyed) {
                    lock(Main.World.route_problems) {
                        Main.World.route_problems.AddSingle(new TrainRouteNodeNoStation(this, route[i]), TrainRouteNodeNoStation.Compare);
                    }
                }
            }
        }
        public bool HasNode(TrainRouteNode node) {
            for(int i = 0; i < route.Count; i++) {
                if(route[i] == node) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Recomputes travel_route from scratch. A SwapTravelers node makes the route global with a
        /// generated name, but a route that is already global stays registered when no such node is
        /// left.
        /// </summary>
        public void ValidateTravelRoute() {
            Main.World.IncrementIndirectTravelId();
            travel_route = false;
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Destination_action == TrainRouteNode.Action.SwapTravelers) {
                    travel_route = true;
                    MakeGlobalWithName();
                    break;
                }
            }
            AddToStations();
        }
        /// <summary>
        /// Only a route with a negative Id gets registered; one with Id 0 or more returns at once.
        /// </summary>
        public void MakeGlobal() {
            if(Id >= 0) {
                return;
            }
            Id = Main.World.routes.Add(this);
        }
        private void MakeGlobalWithName() {
            if(Id >= 0) {
                return;
            }
            Id = Main.World.routes.Add(this);
            name = Main.data.Localization.GetTrainUI("route") + " " + (Id + 1);
        }
        /// <summary>
        /// The first node makes every user re-evaluate its state. Later nodes need only two extends
        /// checks, because the list wraps: the old last node toward the new one, and the new one
        /// back toward node 0.
        /// </summary>
        public void AddRoutePoint(IRailsUser rail, ITrainRouteCondition condition, TrainRouteNode.Action action) {
            route.Add(new TrainRouteNode(rail, condition, action));
            if(route.Count == 1) {
                UpdateUsers();
            } else {
                route[route.Count - 2].CheckIfExtends(route[route.Count - 1]);
                route[route.Count - 1].CheckIfExtends(route[0]);
            }
            if(action == TrainRouteNode.Action.SwapTravelers) {
                travel_route = true;
                Main.World.IncrementIndirectTravelId();
                MakeGlobalWithName();
            }
        }
        /// <summary>
        /// Works like the rail overload, but also links the node's station; AddToStations also
        /// reruns UpdateExtends over every node.
        /// </summary>
        public void AddRoutePoint(StationUser station, ITrainRouteCondition condition, TrainRouteNode.Action action) {
            route.Add(new TrainRouteNode(station, condition, action));
            AddToStations();
            if(route.Count == 1) {
                UpdateUsers();
            } else {
                route[route.Count - 2].CheckIfExtends(route[route.Count - 1]);
                route[route.Count - 1].CheckIfExtends(route[0]);
            }
            if(action == TrainRouteNode.Action.SwapTravelers) {
                travel_route = true;
                Main.World.IncrementIndirectTravelId();
                MakeGlobalWithName();
            }
        }
        /// <summary>
        /// Builds a new StationUser attached to the city and gives the node a WaitCondition(20). It
        /// neither links stations nor updates extends.
        /// </summary>
        public void DebugAddRoutePoint(CityHallUser city, TrainRouteNode.Action action) {
            StationUser station = new StationUser();
            station.DebugAttach(city);
            route.Add(new TrainRouteNode(station, new WaitCondition(20), action));
        }
        /// <summary>
        /// Users are remapped before the nodes move, so a train on node a follows that node to
        /// index b, and a train on node b follows its node to index a.
        /// </summary>
        public void Swap(int a, int b) {
            for(int i = 0; i < users.Count; i++) {
                if(users[i].Current_node_id == a) {
                    users[i].ChangeRouteNodeId(b);
                } else if(users[i].Current_node_id == b) {
                    users[i].ChangeRouteNodeId(a);
                }
            }
            TrainRouteNode node = route[a];
            route[a] = route[b];
            route[b] = node;
            UpdateExtends();
        }
        /// <summary>
        /// Checks each node against the next one, wrapping around; with 3 nodes that is 0→1, 1→2
        /// and 2→0. A single node has no neighbour, so its extends are cleared, and an empty route
        /// is left alone.
        /// </summary>
        private void UpdateExtends() {
            if(route.Count > 1) {
                for(int i = 0; i < route.Count; i++) {
                    route[i].CheckIfExtends(route[(i + 1) % route.Count]);
                }
            } else if(route.Count == 1) {
                route[0].ClearExtends();
            }
        }
        /// <summary>
        /// Stations are unlinked while the nodes still exist, because RemoveFromStations walks the
        /// node list.
        /// </summary>
        public void Clear() {
            RemoveFromStations();
            route.Clear();
            StopUsers();
            if(travel_route) {
                Main.World.IncrementIndirectTravelId();
                travel_route = false;
            }
        }
        /// <summary>
        /// Every station is unlinked first and the remaining ones are relinked at the end, so the
        /// removed node's station loses its link. If item is not in the route, the links are
        /// restored and nothing else changes.
        /// </summary>
        public void Remove(TrainRouteNode item) {
            RemoveFromStations();
            int index = route.Find((x) => { return x == item; });
            if(index == -1) {
                AddToStations();
                return;
            }
            route.RemoveAt(index);
            if(route.Count == 0) {
                StopUsers();
            } else {
                // Indices after the removed node shift down by one. For example, removing index 1
                // of 4 moves a user on node 3 to node 2, invalidates a user on node 1 and leaves a
                // user on node 0 alone.
                for(int i = 0; i < users.Count; i++) {
                    if(users[i].Current_node_id > index) {
                        users[i].DecreaseRouteIdOnRemoval();
                    } else if(users[i].Current_node_id == index) {
                        users[i].InvalidateRouteOnRemoval();
                    }
                }
                UpdateExtends();
            }
            // ValidateTravelRoute calls AddToStations itself, so exactly one branch relinks the
            // stations.
            if(travel_route) {
                ValidateTravelRoute();
            } else {
                AddToStations();
            }
        }
        /// <summary>
        /// A destroyed route (Id -2) accepts no users. Dirtying stations and bumping the travel Id
        /// for the first user both wait until the world is loaded, while Disconnect bumps the Id on
        /// the last user leaving without that check.
        /// </summary>
        public void Connect(TrainNavigation user) {
            if(Id != -2) {
                lock(this) {
                    users.Add(user);
                }
                if(Main.World.loaded) {
                    DirtyStations();
                }
                if(users.Count == 1 && Main.World.loaded) {
                    Main.World.IncrementIndirectTravelId();
                }
            }
        }
        public void Disconnect(TrainNavigation user) {
            if(Id != -2) {
                lock(this) {
                    users.Remove((x) => { return x == user; });
                }
                if(Main.World.loaded) {
                    DirtyStations();
                }
                if(users.Count == 0) {
                    Main.World.IncrementIndirectTravelId();
                }
            }
        }
        /// <summary>
        /// Id becomes -2 before the users are detached, so any Connect or Disconnect on this route
        /// after that point returns without touching users. The list is emptied only by
        /// users.Clear.
        /// </summary>
        public void Destroy() {
            RemoveFromStations();
            if(Id >= 0) {
                Main.World.routes.RemoveAt(Id);
            }
            Id = -2;
            for(int i = 0; i < users.Count; i++) {
                users[i].SetRoute(null);
            }
            users.Clear();
            if(travel_route) {
                Main.World.IncrementIndirectTravelId();
            }
        }
        /// <summary>
        /// new TrainRoute() makes the copy global with its own Id, name and color. The name gets a
        /// copy suffix only when the source is global; otherwise the copy keeps its generated name.
        /// Nodes are duplicated through TrainRouteNode.GetCopy.
        /// </summary>
        public TrainRoute GetCopy() {
            TrainRoute copy = new TrainRoute();
            if(Id >= 0) {
                copy.name = name + " " + Main.data.Localization.GetGeneral("copy");
            }
            copy.color = color;
            copy.route.EnsureCapacity(route.Count);
            copy.travel_route = travel_route;
            for(int i = 0; i < route.Count; i++) {
                copy.route.Add(route[i].GetCopy());
            }
            copy.AddToStations();
            return copy;
        }
        /// <summary>
        /// Matches only stations whose attached object is the city hall with that global id.
        /// </summary>
        public bool HasACity(byte city, TrainRouteNode.Action action) {
            for(int i = 0; i < route.Count; i++) {
                if(route[i] != null && route[i].Station != null && route[i].Destination_action == action) {
                    if(route[i].Station.GetAttached() is CityHallUser city_hall) {
                        if(city_hall.Global_id == city) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Matches stations whose people transfer is a PeopleTransferCity that lists the city in
        /// Travel_paths, rather than checking the attached city hall.
        /// </summary>
        public bool HasACityIndirect(byte city, TrainRouteNode.Action action) {
            for(int i = 0; i < route.Count; i++) {
                if(route[i] != null && route[i].Station != null && route[i].Destination_action == action) {
                    if(route[i].Station.People_transfer is PeopleTransferCity transfer) {
                        if(transfer.Travel_paths.Contains(city)) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        public bool HasTravelDestination(StationUser station) {
            for(int i = 0; i < route.Count; i++) {
                if(route[i] != null && route[i].Station == station && route[i].Destination_action == TrainRouteNode.Action.SwapTravelers) {
                    return true;
                }
            }
            return false;
        }
        public void AddToStations() {
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Station != null && !route[i].Station.destroyed) {
                    route[i].Station.LinkRoute(this);
                }
            }
            UpdateExtends();
        }
        public void DirtyStations() {
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Station != null && !route[i].Station.destroyed) {
                    route[i].Station.MakeDirty();
                }
            }
        }
        public void RemoveFromStations() {
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Station != null && !route[i].Station.destroyed) {
                    route[i].Station.UnlinkRoute(this);
                }
            }
        }
        /// <summary>
        /// Adds to limits, for each people type, the lesser of the seats on all trains using this
        /// route and the workers the route's stops need. A wagon with a people lock adds its full
        /// capacity to each locked type; otherwise it adds it to each type its entity lists. For
        /// example, 40 seats against 25 needed adds 25.
        /// </summary>
        public void GetTrainPassengersCount(int[] limits) {
            int[] seats = new int[limits.Length];
            int[] exchange = GetNeededWorkers();
            for(int i = 0; i < users.Count; i++) {
                for(int j = 0; j < users[i].Parent.wagons.Length; j++) {
                    WagonUser wagon = users[i].Parent.wagons[j];
                    byte[] type_lock = wagon.GetPeopleLock();
                    if(type_lock != null) {
                        for(int e = 0; e < type_lock.Length; e++) {
                            seats[type_lock[e]] += wagon.Passengers.Capacity;
                        }
                    } else {
                        for(int e = 0; e < wagon.entity.Passengers.Length; e++) {
                            seats[wagon.entity.Passengers[e].People.Entity.Type_id] += wagon.Passengers.Capacity;
                        }
                    }
                }
            }
            for(int i = 0; i < seats.Length; i++) {
                if(seats[i] < exchange[i]) {
                    limits[i] += seats[i];
                } else {
                    limits[i] += exchange[i];
                }
            }
        }
        /// <summary>
        /// Sums worker capacity per people type for factories served by Swap or Unload stops,
        /// either directly or through a distribution center's factories. An Unload stop at a city
        /// hall adds 100000 to every type, so GetTrainPassengersCount then takes the seat count for
        /// those types unless the seats exceed that total.
        /// </summary>
        public int[] GetNeededWorkers() {
            int[] workers = new int[Main.data.People.Length];
            for(int i = 0; i < route.Count; i++) {
                if(route[i].Station != null) {
                    if(route[i].Destination_action == TrainRouteNode.Action.Swap || route[i].Destination_action == TrainRouteNode.Action.Unload) {
                        if(route[i].Station.GetAttached() is FactoryUser factory) {
                            GetWorkers(factory, workers);
                        } else if(route[i].Station.GetAttached() is DistributionCenterUser center) {
                            GrowArrayRead<FactoryUser> factories = center.Factories;
                            for(int e = 0; e < factories.Count; e++) {
                                GetWorkers(factories[e], workers);
                            }
                        }
                    }
                    if(route[i].Station.GetAttached() is CityHallUser && route[i].Destination_action == TrainRouteNode.Action.Unload) {
                        for(int e = 0; e < workers.Length; e++) {
                            workers[e] += 100000;
                        }
                    }
                }
            }
            return workers;
        }
        private void GetWorkers(FactoryUser factory, int[] workers) {
            for(int i = 0; i < factory.Settings.Workers.Types.Length; i++) {
                workers[factory.Settings.Workers.Types[i]] += factory.Settings.Workers.Containers[i].Capacity;
            }
        }
        private void UpdateUsers() {
            for(int i = 0; i < users.Count; i++) {
                users[i].TryUpdateState();
            }
        }
        private void StopUsers() {
            for(int i = 0; i < users.Count; i++) {
                users[i].Stop();
            }
        }
        /// <summary>
        /// Writes a child named after the route, holding its color and each node recorded with its
        /// index; the DefValueArray constructor reads this shape back.
        /// </summary>
        public void Record(DefValueArray data) {
            DefValueArray route_data = new DefValueArray(name: name);
            route_data.Write("color", color);
            for(int i = 0; i < route.Count; i++) {
                route_data.Children.Add(route[i].Record(i));
            }
            data.Children.Add(route_data);
        }
        /// <summary>
        /// The name is stored only for global routes; SetData gives local routes the localized
        /// default instead.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream) {
            stream += Id;
            if(Id >= 0) {
                stream += name;
            }
            stream += color;
            stream += route.Count;
            for(int i = 0; i < route.Count; i++) {
                route[i].GetData(header, stream);
            }
        }
        private void SetData(SavingHeader header, ReadingStream stream) {
            Id = stream;
            if(Id >= 0) {
                // The route is placed at its saved Id, so lookups by that Id, such as the one in
                // TrainQueueItem.SetData, find it.
                Main.World.routes.ForceInsertAt(this, Id);
                name = stream;
            } else {
                name = Main.data.Localization.GetTrainUI("local_route");
            }
            color = stream;
            int count = stream;
            route = new GrowArray<TrainRouteNode>(count);
            for(int i = 0; i < count; i++) {
                TrainRouteNode node = new TrainRouteNode();
                node.SetData(header, stream);
                route.Add(node);
                // travel_route is not saved, so it is rebuilt from the nodes.
                if(node.Destination_action == TrainRouteNode.Action.SwapTravelers) {
                    travel_route = true;
                }
            }
            // Station linking is queued on header.end_tasks instead of being done while the stream
            // is still being read.
            header.end_tasks.Add(AddToStations, true);
        }
    }
}
