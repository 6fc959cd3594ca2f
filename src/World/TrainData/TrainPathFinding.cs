/*
 * Runs A*-style searches over rail connections for trains and writes the result into a TrainPath.
 * FindPath searches either to a specific rail user or to any station sharing a name. It then
 * replaces the path, or splices the existing items from the append point to the train's front
 * behind the new route. Construct copies the goal node's parent chain into the path and calls
 * ApplyPath. Station searches collect several candidate endings and rank them with
 * StationSolution.Smaller, and optional invalid lists gather dead-end nodes for
 * TrainPathVisualizer.
 */
using Sweet_Transit.World.User;
using STVisual.Utility;
using System;

namespace Sweet_Transit.World.TrainData
{
    public static class TrainPathFinding
    {
        public static void FindPath(TrainPath path, RailsConnection start, IRailsUser user, StationUser station, int append)
        {
            // A null start leaves the path untouched.
            if (start == null) return;
            Node best = null;
            // A live rail target takes precedence over the station. With both destroyed or null,
            // no search runs.
            if (user != null && !user.User.destroyed)
                best = PathFind(path.Train, start, user, station);
            else if (station != null && !station.destroyed)
                best = PathFind(path.Train, start, station);

            // When appending, AppendToCurrent reads the old items before clearing the path itself.
            // A failed search clears the path only when not appending, so an appended search that
            // finds nothing keeps the old route.
            if (best != null)
            {
                if (append != -1)
                    AppendToCurrent(best, path, append);
                else
                    path.Clear();
                Construct(best, path);
            }
            else if (append == -1)
                path.Clear();
        }

        /// <summary>
        /// Same flow as the single-start overload, but every connection in start is seeded
        /// together, so the best route from any of them wins.
        /// </summary>
        public static void FindPath(TrainPath path, RailsConnection[] start, IRailsUser user, StationUser station, int append)
        {
            Node best = null;
            if (user != null && !user.User.destroyed)
                best = PathFind(path.Train, start, user, station);
            else if (station != null && !station.destroyed)
                best = PathFind(path.Train, start, station);

            if (best != null)
            {
                if (append != -1)
                    AppendToCurrent(best, path, append);
                else
                    path.Clear();
                Construct(best, path);
            }
            else if (append == -1)
                path.Clear();
        }

        public static Node PathFind(Train train, RailsConnection start, IRailsUser end, StationUser station, GrowArray<Node> invalid = null)
        {
            return PathFind(train, new RailsConnection[] { start }, end, station, invalid);
        }

        public static Node PathFind(Train train, RailsConnection[] start, IRailsUser end, StationUser station, GrowArray<Node> invalid = null)
        {
            // close holds expanded nodes, and open is the frontier.
            NodeHash<Node> close = new NodeHash<Node>(16);
            SortedNodeHash<Node> open = new SortedNodeHash<Node>(16);
            Node next = null;
            // Each start gets its own root node, carrying only the heuristic cost to the target's
            // position.
            for (int i = 0; i < start.Length; i++)
            {
                next = new Node();
                // The open set is a SortedNodeHash, whose PopLast takes the node with the lowest
                // total cost, in A* order.
                next.end_cost = Node.GetEndCost(start[i].Position, end.User.position);
                next.connection = start[i];
                open.Add(next);
            }

            while (open.Count > 0)
            {
                next = open.PopLast();
                // The search stops at the first popped node lying on the target rail.
                if (next.Rail == end)
                    break;

                close.Add(next);
                // Dead ends, and nodes for which GetNext refuses a neighbor, are recorded once per
                // rail in invalid.
                if (next.connection.Connections == null)
                {
                    if (invalid != null)
                        invalid.AddSingle(next, (a, b) => a.Rail == b.Rail);
                    continue;
                }
                foreach (RailsConnection connection in next.connection.Connections)
                {
                    Node node = next.GetNext(connection, end.User.position, train, station);
                    if (node == null)
                    {
                        if (invalid != null)
                            invalid.AddSingle(next, (a, b) => a.Rail == b.Rail);
                        continue;
                    }
                    if (close.Contains(node))
                        continue;
                    open.Add(node);
                }
            }

            // When open runs out, next is the last node popped, so this check tells success from
            // exhaustion.
            if (next.Rail == end)
                return next;
            else
                return null;
        }

        public static Node PathFind(Train train, RailsConnection start, StationUser end, GrowArray<Node> invalid = null)
        {
            return PathFind(train, new RailsConnection[] { start }, end, invalid);
        }

        public static Node PathFind(Train train, RailsConnection[] start, StationUser end, GrowArray<Node> invalid = null)
        {
            NodeHash<Node> close = new NodeHash<Node>(16);
            SortedNodeHash<Node> open = new SortedNodeHash<Node>(16);
            GrowArray<StationSolution> solutions = new GrowArray<StationSolution>(8);
            // Once a first station ending exists, every pop decrements the limit. The 100th pop
            // breaks before expanding, so 99 more nodes get explored.
            int solution_limit = 100;

            Node next = null;
            for (int i = 0; i < start.Length; i++)
            {
                next = new Node();
                // The heuristic aims at the nearest station carrying the same name, so any of them
                // can end the route.
                next.end_cost = Node.GetEndCost(start[i].Position, GetClosestStation(start[i].Position, end.Name));
                next.connection = start[i];
                open.Add(next);
            }

            while (open.Count > 0)
            {
                next = open.PopLast();
                if (solutions.Count > 0)
                {
                    solution_limit--;
                    if (solution_limit == 0)
                        break;
                }

                close.Add(next);
                // A node is a station ending when its rail touches the station and its single
                // onward connection leads to another station rail. It is handed to
                // AppendStationToTheEnd and not expanded here.
                if (next.Rail.ConnectsToStation(end) && next.connection.Connections != null && next.connection.Connections.Length == 1 && next.connection.Connections[0].Parent.ConnectsToStation(end))
                {
                    solutions.Add(AppendStationToTheEnd(next, train, end, open));
                    continue;
                }
                if (next.connection.Connections == null)
                {
                    if (invalid != null)
                        invalid.AddSingle(next, (a, b) => a.Rail == b.Rail);
                    continue;
                }
                foreach (RailsConnection connection in next.connection.Connections)
                {
                    // Each neighbor's heuristic uses the same-named station closest to that
                    // neighbor.
                    Node node = next.GetNext(connection, GetClosestStation(connection.Position, end.Name), train, end);
                    if (node == null)
                    {
                        if (invalid != null)
                            invalid.AddSingle(next, (a, b) => a.Rail == b.Rail);
                        continue;
                    }
                    if (close.Contains(node))
                        continue;
                    open.Add(node);
                }
            }

            if (solutions.Count == 0)
                return null;
            // Without a train, the solutions keep the order in which they were found.
            if (train != null)
                solutions.Sort((a, b) => StationSolution.Smaller(a, b, train));

            return solutions[0].Node;
        }

        private static Microsoft.Xna.Framework.Vector3 GetClosestStation(Microsoft.Xna.Framework.Vector3 position, NameLink<StationUser> name)
        {
            // A single station is returned directly. Otherwise the nearest by straight-line
            // distance wins, with ties keeping the earlier index.
            if (name.Users.Length == 1)
                return name.Users[0].position;

            int closest = 0;
            for (int i = 1; i < name.Users.Length; i++)
                if (Microsoft.Xna.Framework.Vector3.Distance(name.Users[closest].position, position) > Microsoft.Xna.Framework.Vector3.Distance(name.Users[i].position, position))
                    closest = i;

            return name.Users[closest].position;
        }

        private static StationSolution AppendStationToTheEnd(Node node, Train train, StationUser station, SortedNodeHash<Node> open)
        {
            // close here is a local worklist of station rails, popped from its end, not the
            // search's closed set.
            NodeHash<Node> close = new NodeHash<Node>(16);
            close.Add(node);
            float length = 0;
            bool clear = false;
            while (close.Count > 0)
            {
                node = close.PopLast();
                // length sums every station rail walked. StationSolution.Smaller compares it with
                // the train's length.
                length += node.Rail.Total_distance;
                if (node.connection.Connections == null)
                    break;
                foreach (RailsConnection connection in node.connection.Connections)
                {
                    Node other = node.GetNext(connection, GetClosestStation(connection.Position, station.Name), train, station);
                    if (other == null)
                        continue;
                    // Once any neighbor's segment cannot be reserved for the train, clear stays
                    // true for the rest of the walk.
                    if (!other.connection.signal_segment.CanReserve(train))
                        clear = true;
                    if (!other.Rail.ConnectsToStation(station))
                    {
                        // Exits from the station go back into the main open set. While no blocked
                        // segment has been seen, their start_cost drops by length + rail length +
                        // 10. For example, length 60 and a 20-long rail give -90.
                        if (!clear)
                            other.start_cost -= (length + other.Rail.Total_distance + 10);
                        open.Add(other);
                    }
                    else
                        close.Add(other);
                }
            }
            // The node returned is the last one popped, which is the far end of the walked station
            // rails or the dead end that stopped the walk.
            return new StationSolution(node, length);
        }

        private static void Construct(Node node, TrainPath path)
        {
            while (node != null)
            {
                // Follows parents from goal to start, so the destination lands at index 0.
                path.Add(new RailPathItem(node.connection));
                node = node.parent;
            }
            path.ApplyPath();
        }

        private static void AppendToCurrent(Node node, TrainPath path, int append)
        {
            Node n = node;
            while (n.parent != null)
                n = n.parent;
            // Chains copies of path items append+1 through the front wheel's rail (front
            // path_target + 1) as parents of the new route's root. For example, append 2 and front
            // path_target 4 chain items 3, 4 and 5. These must be read before the path is cleared.
            for (int i = path.Train.Real_front.path_target + 2, p = append + 1; p < i; p++)
            {
                Node next = new Node();
                next.connection = path[p].Connection;
                n.parent = next;
                n = next;
            }
            path.Clear();
        }

        public static void SearchForRailsConnection(RailsConnection start, RailsConnection end, TrainPath path)
        {
            NodeHash<Node> close = new NodeHash<Node>(16);
            SortedNodeHash<Node> open = new SortedNodeHash<Node>(16);
            Node next = new Node();
            // GetNextCheap is used with no train or station, so any connected rail may be taken.
            next.end_cost = Node.GetEndCost(start.Parent.User.position, end.Parent.User.position);
            next.connection = start;
            open.Add(next);

            while (open.Count > 0)
            {
                next = open.PopLast();
                close.Add(next);
                if (next.connection == end)
                    break;
                if (next.connection.Connections != null)
                    foreach (RailsConnection connection in next.connection.Connections)
                    {
                        Node node = next.GetNextCheap(connection, end.Parent.User.position);
                        if (node == null || close.Contains(node))
                            continue;
                        open.Add(node);
                    }
            }
            // Throws when the wheel's rail cannot be reached from the path's last item.
            if (next.connection != end)
                throw new Exception("Could not find train rails");

            // The end node is skipped because it is already the path's last item. The other
            // parents are appended, finishing at start.
            next = next.parent;
            while (next != null)
            {
                path.Add(new RailPathItem(next.connection));
                next = next.parent;
            }
        }

        private struct StationSolution
        {
            public Node Node { get; private set; }
            public float Length { get; private set; }

            public StationSolution(Node node, float length)
            {
                this.Node = node;
                this.Length = length;
            }

            public static bool Smaller(StationSolution a, StationSolution b, Train train)
            {
                // An ending is valid when its length covers the train's length, and a valid ending
                // ranks first. Among endings of equal validity, the lower start_cost wins. For
                // example, a 60-long train with endings of 50 and 80: only the 80 one is valid,
                // whatever the costs.
                bool a_valid = a.Length >= train.Length;
                bool b_valid = b.Length >= train.Length;
                if (a_valid == b_valid)
                    return a.Node.start_cost < b.Node.start_cost;
                else
                    return a_valid;
            }
        }
    }
}
