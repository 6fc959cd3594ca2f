using STVisual.Utility;
using System;
using Sweet_Transit.World.User;
using Sweet_Transit.World.People;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.Walkers
{
    /// <summary>
    /// Per-walker movement state. Being a struct, copies made by value do not share later changes
    /// to node, path or path_id; only the reference fields target and user are shared.
    /// </summary>
    public struct WalkerData
    {
        /// <summary>
        /// Upper bound on nodes expanded by one pathfinding call, so a search over a large network
        /// cannot stall a frame; hitting it yields a null path.
        /// </summary>
        private const int max_path_find_steps = 500;

        /// <summary>
        /// Wander candidates further than this from the home target get a penalty proportional to
        /// the excess distance.
        /// </summary>
        private const int max_wanderer_distance = 5;
        /// <summary>
        /// With 0.02 per unit, a candidate 15 units from home (10 over the limit) loses 0.2
        /// strength.
        /// </summary>
        private const float wanderer_distance_penalty = 0.02f;

        /// <summary>
        /// Number of greedy wander steps before switching to random cycling; path_id counts the
        /// steps.
        /// </summary>
        private const int wanderer_random_path_time = 8;
        /// <summary>
        /// Seconds of game time a walker must go without shopping before it may spawn another
        /// shopping child.
        /// </summary>
        public const int shop_visit_timer = 20;

        public WorldUser target;
        public WalkerUser user;

        private TargetType target_type;
        private WalkingNode node;
        private GrowArray<WalkingNode> path;
        private int path_id;

        /// <summary>
        /// Builds a child walker that starts at the parent's node and shares the parent's
        /// WalkerUser, so the child moves the same visible person.
        /// </summary>
        internal WalkerData(WalkerData parent, WorldUser target)
        {
            this.target = target;
            user = parent.user;
            target_type = GuessTarget(target);
            node = parent.node;
            path = null;
            path_id = 0;
        }

        public WalkerData(Vector3 position, WorldUser target, PopWorkerEntity entity)
        {
            this.target = target;
            user = new WalkerUser(position, entity);
            target_type = GuessTarget(target);
            node = null;
            path = null;
            path_id = 0;
        }

        public WalkerData(WalkingNode node, WorldUser target, PopWorkerEntity entity)
        {
            this.target = target;
            user = new WalkerUser(node.Position, entity);
            target_type = GuessTarget(target);
            this.node = node;
            path = null;
            path_id = 0;

            // When the node cannot spawn yet, a negative animation makes GetNextTarget hold the
            // walker in place until the node frees up.
            if (!node.Next_spawn)
                user.animation = -1;
            else node.RegisterSpawn();
        }

        /// <summary>
        /// The path is stored target-first, start-last, so walking begins at the last index and
        /// counts down to index 0, whose parent becomes the target.
        /// </summary>
        public WalkerData(GrowArray<WalkingNode> path, PopWorkerEntity entity)
        {
            this.path = path;
            node = path.Last;
            path_id = path.Count - 1;
            this.target = path[0].Parent;
            user = new WalkerUser(node.Position, entity);
            target_type = TargetType.Path;

            if (!node.Next_spawn)
                user.animation = -1;
            else node.RegisterSpawn();
        }

        /// <summary>
        /// The path returned by the pathfinder runs from target back to start; path_id is set to
        /// the last index so walking proceeds toward index 0.
        /// </summary>
        public void GetPath()
        {
            path = WalkerPathFinding.Get(node, target, max_path_find_steps);

            if (path != null)
                path_id = path.Count - 1;
        }

        public Vector3 GetNextTarget(WalkingNodeSystem system)
        {
            // Animation effect when walker spawns at a node
            if (user.animation < 0)
            {
                // Waiting walkers keep decrementing animation until the node allows a spawn, then
                // start at zero.
                if (node.Next_spawn)
                {
                    user.animation = 0;
                    node.RegisterSpawn();
                }
                else
                {
                    user.animation--;
                    return user.position;
                }
            }

            // Invalidate if mising node, look for new node. Return if no new node found
            if (node == null)
            {
                // A walker created from a bare position has no node yet; it snaps to the nearest
                // node found by the system, or returns its own position when none exists.
                node = system.Get(user.position);

                if (node == null)
                    return user.position;
                else return node.GetRandomPositionFrom(user.position);
            }

            // If node doesn't exist anymore, do nothing, there is another walker destroying this one
            if (!node.Valid) return user.position;

            // Find next target is a path
            if (target_type == TargetType.Path)
                return GetNextPathTarget();

            // Wander around using nodes
            else if (target_type == TargetType.Storage)
                return GetNextStorageTarget();

            // Find service building using nodes
            else if (target_type == TargetType.Service)
                return GetNextServiceTarget();

            // Find a station node to reach a station
            else if (target_type == TargetType.Station)
                return GetNextStationTarget();

            // Wander around using nodes
            else if (target_type == TargetType.Wander)
                return GetNextWanderTarget();

            // Target is live, travel like a crow
            else return target.position;
        }

        /// <summary>
        /// Safe to call twice: the user null check returns early after the first cleanup.
        /// </summary>
        public void Invalidate()
        {
            if (user == null)
                return;

            // Check if user is a wanderer and unregister it
            if (target_type == TargetType.Wander && target is ResidentialBuildingUser)
                ((ResidentialBuildingUser)target).wanderers--;

            // Clean up
            target = null;
            user.Destroy();
            user = null;
            path = null;
            node = null;
        }

        // Path
        private Vector3 GetNextPathTarget()
        {
            if (path == null)
            {
                if (target != null)
                    GetPath(); // Refetch path if target exists
                if (path == null)
                    return user.position; // Path doesn't exist, don't move
            }

            // If target is residential, check if there is a child to return to first
            if (target is ResidentialBuildingUser)
            {
                // UpdateChild returns Vector3.Zero when there is no child or the child has
                // finished, so a real position at the world origin would be read as "no child".
                var pos = UpdateChild(); // Get position of child first
                if (pos != Vector3.Zero)
                {
                    return pos; // Walking back
                }
            }

            // Go through path
            if (path_id > 0)
                node = path[--path_id];
            else return user.position; // Reached end of path, don't do anything

            // Check if target is residential and if worker is allowed to go shopping
            if (target is ResidentialBuildingUser && Main.World.time.Second_gametime - user.last_shop > shop_visit_timer)
            {
                // If no shop is adjacent, last_shop is nudged forward by one second, delaying the
                // next shop check instead of testing every step.
                CommercialBuildingUser com = GetCommercial(user.tile);
                if (com == null)
                    user.last_shop++; // Shift over
                else
                {
                    // The child runs as its own walker; this walker follows the child's position
                    // until UpdateChild clears it.
                    user.child = new WalkerDataRef(this, com); // Spawn child
                    return GetNextPathTarget(); // Recursively call itself to get position of child
                }
            }

            // Check for target
            if (node.Parent == target)
                return node.Position; // Reached target

            return node.GetRandomPositionFrom(user.position);
        }

        // Storage
        private Vector3 GetNextStorageTarget()
        {
            // Check if storage
            if (node.Parent == target)
            {
                if (path == null)
                    return user.position;
                else return GoBackWithPath();
            }

            // Go through path
            if (path == null)
                path = new GrowArray<WalkingNode>(8);
            // A positive path_id means a pathfinder route is being replayed forward; at path_id ==
            // Count the route is exhausted and the walker's own position is returned.
            if (path_id > 0)
            {
                if (path_id == path.Count)
                    return user.position;

                // Appended routes are walked with increasing indices, unlike GoBackWithPath which
                // walks them in reverse.
                node = path[path_id++];
                return node.GetRandomPositionFrom(user.position);
            }

            // Get strength of current step
            float strength = 0f;
            var current_road = node.Parent as IRoadUser;
            if (current_road != null)
                strength = current_road.GetStorageStrength((IStorage)target);

            // Get next step with highest strength (biggest storage)
            WalkingNode new_node = node;
            // Greedy step: pick the neighbour with the strongest storage pull, above the current
            // node's own strength; the target itself wins with float.MaxValue.
            for (int i = 0; i < node.Connections; i++)
                new_node = GetStorageNode(new_node, node[i], ref strength);

            // No step, find next path
            if (node == new_node)
            {
                // Check for new path
                if (AppendPath(WalkerPathFinding.GetStorage(node, (IStorage)target, max_path_find_steps)))
                    return node.GetRandomPositionFrom(user.position);

                // No path found, go back
                else return GoBackWithPath();
            }

            // Travel
            path.Add(node);
            // The node just left was added to path above, so the trail can later be replayed in
            // reverse by GoBackWithPath.
            node = new_node;

            // Check for target
            if (node.Parent == target)
                return node.Position; // Reached target

            return node.GetRandomPositionFrom(user.position);
        }

        /// <summary>
        /// Turns the recorded trail into a return path: index 0 is the starting node, whose parent
        /// becomes the new target, and walking counts down from the end.
        /// </summary>
        private Vector3 GoBackWithPath()
        {
            if (path == null || path.Count == 0)
                return user.position;

            target_type = TargetType.Path;
            target = path[0].Parent;
            path_id = path.Count - 1;
            return path[path_id].GetRandomPositionFrom(user.position);
        }

        // Storage with strength
        private WalkingNode GetStorageNode(WalkingNode current, WalkingNode next, ref float strength)
        {
            IRoadUser road;
            if (next.Valid && ((road = next.Parent as IRoadUser) != null))
            {
                // Check for storage strength
                float next_strength = road.GetStorageStrength((IStorage)target);
                // Ties with the current strength do not move, so the walker never steps sideways
                // onto an equally strong road.
                if (next_strength <= strength)
                    return current;
                strength = next_strength;
                return next;
            }
            else if (next.Parent == target) // Check for anchor
            {
                strength = float.MaxValue;
                return next;
            }
            return current;
        }

        // Service
        private Vector3 GetNextServiceTarget()
        {
            // Check if service
            if (node.Parent == target)
            {
                if (path == null)
                    return user.position;
                else return GoBackWithPath();
            }

            // Go through path
            if (path == null)
                path = new GrowArray<WalkingNode>(8);
            if (path_id > 0)
            {
                if (path_id == path.Count)
                    return user.position;

                node = path[path_id++];
                return node.GetRandomPositionFrom(user.position);
            }

            // Get strength of current step
            float strength = 0f;
            var current_road = node.Parent as IRoadUser;
            if (current_road != null)
                strength = current_road.GetServiceStrength((ServiceBuildingUser)target);

            // Get next step with highest strength (road)
            WalkingNode new_node = node;
            for (int i = 0; i < node.Connections; i++)
                new_node = GetServiceNode(new_node, node[i], ref strength);

            // No step, find next path
            if (node == new_node)
            {
                // Check for new path
                if (AppendPath(WalkerPathFinding.GetService(node, (ServiceBuildingUser)target, max_path_find_steps)))
                    return node.GetRandomPositionFrom(user.position);

                // No path found, go back
                else return GoBackWithPath();
            }

            // Travel
            path.Add(node);
            node = new_node;

            // Check for target
            if (node.Parent == target)
                return node.Position; // Reached target

            return node.GetRandomPositionFrom(user.position);
        }

        // Service with strength
        private WalkingNode GetServiceNode(WalkingNode current, WalkingNode next, ref float strength)
        {
            IRoadUser road;
            if (next.Valid && ((road = next.Parent as IRoadUser) != null))
            {
                // Check for service strength
                float next_strength = road.GetServiceStrength((ServiceBuildingUser)target);
                if (next_strength <= strength)
                    return current;
                strength = next_strength;
                return next;
            }
            else if (next.Parent == target) // Check for anchor
            {
                strength = float.MaxValue;
                return next;
            }
            return current;
        }

        // Station
        private Vector3 GetNextStationTarget()
        {
            // Check if station
            if (node.Parent == target)
                return user.position;

            // Go through path
            if (path == null)
                path = new GrowArray<WalkingNode>(8);
            if (path_id > 0)
            {
                if (path_id == path.Count)
                    return user.position;

                node = path[path_id++];
                return node.GetRandomPositionFrom(user.position);
            }

            // Get strength of current step
            float strength = 0f;
            var current_road = node.Parent as IRoadUser;
            if (current_road != null)
                strength = current_road.GetStationStrength((StationUser)target);

            // Get next step with highest strength (road)
            WalkingNode new_node = node;
            for (int i = 0; i < node.Connections; i++)
                new_node = GetStationNode(new_node, node[i], ref strength);

            // No step, find next path
            if (node == new_node)
            {
                // Check for new path
                if (AppendPath(WalkerPathFinding.GetStation(node, (StationUser)target, max_path_find_steps)))
                    return node.GetRandomPositionFrom(user.position);

                // No path found, check if at station range
                {
                    var station = (StationUser)target;
                    // A station only counts as reached when the current road's station strength is
                    // at least the entity's Road_range; otherwise the walker turns back.
                    if (current_road == null || station.entity.Road_range > current_road.GetStationStrength(station))
                        return GoBackWithPath();
                }

                // Reached station, go inside
                {
                    // The node joins the trail, and returning the walker's own position ends the
                    // walk: WalkerSystem.Update removes a walker whose next target is where it is.
                    path.Add(node);
                    return user.position;
                }
            }

            // Travel
            path.Add(node);
            node = new_node;

            // Check for target
            if (node.Parent == target)
                return node.Position; // Reached target

            return node.GetRandomPositionFrom(user.position);
        }

        // Station with strength
        private WalkingNode GetStationNode(WalkingNode current, WalkingNode next, ref float strength)
        {
            IRoadUser road;
            if (next.Valid && ((road = next.Parent as IRoadUser) != null))
            {
                // Check for station strength
                float next_strength = road.GetStationStrength((StationUser)target);
                if (next_strength <= strength)
                    return current;
                strength = next_strength;
                return next;
            }
            else if (next.Parent == target) // Check for anchor
            {
                strength = float.MaxValue;
                return next;
            }
            return current;
        }

        // Append path
        private bool AppendPath(GrowArray<WalkingNode> new_path)
        {
            if (new_path == null) return false;

            // The new route arrives target-first, so it is appended in reverse to keep the trail
            // in walking order starting at the old Count.
            path_id = path.Count;
            for (int i = new_path.Count - 1; i >= 0; i--)
                path.Add(new_path[i]);

            // Set up target
            node = path[path_id++];

            return true;
        }

        // Wander
        private Vector3 GetNextWanderTarget()
        {
            // Check if current child exists and walk back to child
            var child_target = UpdateChild();
            if (child_target != Vector3.Zero)
                return child_target; // Walker is walking back home

            // In case of no target fetch parent
            if (target == null)
                target = node.Parent;

            // Check if shopping and go shopping
            if (Main.World.time.Second_gametime - user.last_shop > shop_visit_timer)
            {
                // Check if residential
                var target_residential = target as ResidentialBuildingUser;
                if (target_residential != null)
                {
                    // Road node is required to get current road
                    var node_road = node.Parent as IRoadUser;
                    if (node_road != null)
                    {
                        // Strongest weighted service
                        float closest = 0f;
                        WorldUser result = null;
                        if (node_road.Services.Count > 0)
                        {
                            var services = node_road.Services;
                            for (int i = 0; i < services.Count; i++)
                                if (services[i].User.Consuming)
                                {
                                    // The sum of the two variations is wrapped to 0..255 and
                                    // scaled to 0..2.55, spreading choices between similar
                                    // services; e.g. variations 200 and 100 give 44 % 256 * 0.01 =
                                    // 0.44.
                                    float val = services[i].User.entity.Visit_factor + (services[i].User.Variation + user.tile.Variation) % 256 * 0.01f;
                                    // Each unit between home and service costs 0.5, so far
                                    // services lose to near ones unless their visit factor is
                                    // higher.
                                    val -= Vector3.Distance(target_residential.position, services[i].User.position) * 0.5f;
                                    // While bells ring, a service with bells gets +50, which
                                    // outweighs the distance penalty for up to 100 units.
                                    if (services[i].User.entity.Has_bells && GameSounds.TimeForBells(1f / 24f))
                                        val += 50f;
                                    if (val > closest || result == null)
                                    {
                                        closest = val;
                                        result = services[i].User;
                                    }
                                }
                        }

                        // Shop around current tile
                        var com = GetCommercial(user.tile);
                        // Shopping at an adjacent shop happens directly, without a child walker,
                        // and restarts the shop cooldown.
                        if (com != null && com.Storage != null)
                        {
                            SpendAtShop(com);
                            user.last_shop = Main.World.time.Second_gametime;
                        }

                        // Spawn child
                        if (result != null)
                        {
                            user.child = new WalkerDataRef(this, result);
                            return GetNextWanderTarget(); // Recursively call itself to get position of child
                        }
                    }
                }
            }

            // Set up path with wanderer tick
            if (path == null)
            {
                // Index 0 holds the wander anchor; candidates are compared against it to keep the
                // walker from drifting back or away.
                path = new GrowArray<WalkingNode>(1);
                path.Add(node); // Add initial node
            }

            // Check if parent is residential
            {
                var residential = target as ResidentialBuildingUser;
                if (residential != null)
                {
                    // Once more wanderers exist than the building allows, this walker returns its
                    // own position, so WalkerSystem.Update removes it.
                    if (residential.destroyed || residential.max_wanderers < residential.wanderers)
                        return this.user.position; // No more wanderers possible, don't move
                }
                else
                {
                    var service = target as ServiceBuildingUser;
                    if (service != null)
                    {
                        if (service.destroyed || MathHelper.Min(service.Workers.Count(), service.entity.Wanderers) < service.wanderers)
                            return this.user.position; // No more wanderers possible, don't move
                    }
                    else
                    {
                        // Check for station
                        var station = target as StationUser;
                        if (station != null)
                        {
                            var people = station.People_transfer;
                            // Station visitors stop after 100 seconds of game time since creation,
                            // or once the city transfer no longer accepts visitors.
                            if (station.destroyed || !(people is PeopleTransferCity) || !((PeopleTransferCity)people).Visitors_enabled || this.user.creation_time + 100 < Main.World.time.Second_gametime)
                                return this.user.position; // No more wanderers possible, don't move

                            // Check if shopping and go shopping
                            if (Main.World.time.Second_gametime - this.user.last_shop > shop_visit_timer)
                            {
                                var com = GetCommercial(this.user.tile);
                                if (com == null)
                                    this.user.last_shop++; // Shift over
                                else
                                {
                                    this.user.child = new WalkerDataRef(this, com); // Spawn child
                                    return GetNextWanderTarget(); // Recursively call itself to get position of child
                                }
                            }
                        }
                    }
                }
            }

            // path_id counts the wander steps; from wanderer_random_path_time on they are random
            path_id++;

            // Stop on nodes with no connections
            if (node.Connections == 0)
                return user.position;

            if (path_id < wanderer_random_path_time)
            {
                // Pick non existing node
                WanderTarget[] distance = new WanderTarget[node.Connections];
                for (int i = 0; i < node.Connections; i++)
                {
                    distance[i].node = node[i];
                    distance[i].strength = Vector3.Distance(user.position, node[i].Position); // Calculate distance from current walker
                    
                    // Check for position in path (don't go backwards too much)
                    if (distance[i].node == path.Items[0])
                        distance[i].strength -= 10;
                    else distance[i].strength += Vector3.Distance(node[i].Position, path.Items[0].Position); // Penalize for going backwards

                    // Check if road has a building...
                    if (distance[i].node.Parent is CityDecorationUser)
                        distance[i].strength += 0.6f;
                    else if (distance[i].node.Parent is IRoadUser)
                        distance[i].strength += 0.1f;

                    // Check for pollution...
                    else if (Main.World.pollution.GetAmount(distance[i].node.Parent.tile) > 0)
                        distance[i].strength -= 10;

                    // Calculate distance from target
                    float dist;
                    // Only distance beyond max_wanderer_distance is penalised, keeping wanderers
                    // near home.
                    if ((dist = Vector3.Distance(node[i].Position, target.position)) > max_wanderer_distance)
                        distance[i].strength -= wanderer_distance_penalty * (dist - max_wanderer_distance);
                }

                // Sort and travel to best target
                QuickSort.Sort(distance, 0, distance.Length - 1, WanderTarget.Smaller);
                node = distance[0].node;
            }
            else
            {
                // Random path if a person had enough time
                if (node.Connections == 1 && Vector3.Distance(node[0].Position, path[0].Position) < 1)
                    return user.position; // Stop at star because there is nothing around

                // Uses the game time fraction as a cheap pseudo-random index; e.g. Second_factor
                // 0.5 gives 63 % Connections.
                int index = (int)(Main.World.time.Second_factor * 127) % node.Connections;
                node = node[index];

                // Reset path to cycle wander
                path.Items[0] = node;
                path_id = 0;
            }

            return node.GetRandomPositionFrom(user.position);
        }

        // Updates child...
        private Vector3 UpdateChild()
        {
            // If child exists
            if (user.child != null)
            {
                // Get child position
                var position = user.child.data.GetNextTarget(null);
                // The parent follows the child, taking its node so it resumes walking from where
                // the child stopped.
                node = user.child.data.node; // Update node to parent node's closest node

                // If it's moving, return child position
                if (position != user.position && user.child.data.node.Parent != user.child.data.target)
                    return position;

                // Child wanders reached a commercial building, buy something...
                var service = user.child.data.target as ServiceBuildingUser;
                if (service != null)
                     SpendAtShop(service);
                else
                {
                    var commercial = user.child.data.target as CommercialBuildingUser;
                    if (commercial != null && commercial.Storage != null)
                         SpendAtShop(commercial);
                }

                // Node is moving without destination
                // Child finished what it was doing, clean it up
                user.child = null;
                // Restarts the shop cooldown only once the child has finished its visit.
                user.last_shop = Main.World.time.Second_gametime;
            }

            // Vector3.Zero signals to callers that no child is active.
            return Vector3.Zero;
        }

        // Finds close commercial building
        private CommercialBuildingUser GetCommercial(TileUser tile)
        {
            // Zero is treated as "nothing found yet", so the first commercial found is always
            // accepted.
            float closest = 0;
            var result = TryGetCommercial(tile.ConnectionLeft, ref closest);
            // A null from a later side means it was not closer, so the earlier result is kept.
            result = TryGetCommercial(tile.ConnectionTop, ref closest) ?? result;
            result = TryGetCommercial(tile.ConnectionRight, ref closest) ?? result;
            result = TryGetCommercial(tile.ConnectionBottom, ref closest) ?? result;
            return result;
        }
        private CommercialBuildingUser TryGetCommercial(TileUser tile, ref float dist)
        {
            if (tile != null)
            {
                var Commercial = tile.objects.Locked as CommercialBuildingUser;

                if (Commercial != null)
                {
                    float to = Vector3.Distance(user.position, Commercial.position);
                    if (to < dist || dist == 0)
                    {
                        dist = to;
                        return Commercial;
                    }
                    return null;
                }
            }
            return null;
        }

        // Money visits at a shop!
        private void SpendAtShop(ServiceBuildingUser user)
        {
            // The amount actually credited is whatever wealth.Add returns, which is then shared by
            // the city total and the building's income.
            int spend = Main.World.wealth.Add(user.entity.Visit_revenue);

            // Locks protect the counters, which may be updated by walkers on other threads.
            lock (user.City.services)
                user.City.service_current += spend;
            lock (user)
                user.income_current += spend;
        }
        private void SpendAtShop(CommercialBuildingUser user)
        {
            int spend = Main.World.wealth.Add(((CommercialBuildingEntity)user.entity).Visit_revenue);

            lock (user.City.commercial)
                user.City.commercial_current += spend;
            lock (user)
                user.income_current += spend;
        }

        // Helpers
        private static TargetType GuessTarget(WorldUser target)
        {
            // A null target means the walker has no destination and wanders.
            if (target == null)
                return TargetType.Wander;

            // Order matters: a target that is both a storage and a service is treated as storage.
            if (target is IStorage)
                return TargetType.Storage;

            if (target is ServiceBuildingUser)
                return TargetType.Service;

            if (target is StationUser)
                return TargetType.Station;

            return TargetType.Path;
        }

        private struct WanderTarget
        {
            public float strength;
            public WalkingNode node;

            /// <summary>
            /// Reversed comparison so QuickSort orders descending by strength.
            /// </summary>
            public static bool Smaller(WanderTarget a, WanderTarget b)
            {
                return a.strength > b.strength;
            }
        }

        private enum TargetType { Path, Storage, Service, Station, Wander }
    }
}
