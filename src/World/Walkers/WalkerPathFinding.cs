/*
 * Finds routes over walking nodes with a best-first search. Each search seeds one start node,
 * repeatedly takes a node from the opened set, closes it and opens its unseen neighbours, until
 * the goal test passes or the step budget or the open set runs out. Construct then follows parent
 * links back into a path. The station, service and storage searches differ only in their goal test
 * and in subtracting that road's strength from the estimate, so well-served roads look closer.
 * Returned paths run goal first and start last, which is why WalkerData reads them from the end.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using System;

namespace Sweet_Transit.World.Walkers
{
    public static class WalkerPathFinding
    {
        /// <summary>
        /// The goal is any node whose parent is the target itself, and the estimate is the distance
        /// to target.position.
        /// </summary>
        public static GrowArray<WalkingNode> Get(WalkingNode start, WorldUser target, int max_steps)
        {
            return GetBasic(start, target, max_steps);
        }

        // Pathfinding with intermediate deviations
        // to stations
        public static GrowArray<WalkingNode> GetStation(WalkingNode start, StationUser target, int max_steps)
        {
            // Both sets get Same, which matches entries by walking node, and Smaller, which
            // compares total cost. The closed set keeps an expanded node from being expanded
            // again.
            var opened = new Hash<Node>(Node.Same, Node.Smaller);
            var closed = new Hash<Node>(Node.Same, Node.Smaller);

            // Create node
            Node node = new Node();
            node.node = start;
            // Only the estimate is set here. start_cost stays 0 and parent stays null, and that
            // null parent is where Construct stops.
            node.GetEndStationCost(target);
            opened.Add(node, false);

            // Do steps in the food diffusion
            while (opened.Count > 0 && max_steps > 0)
            {
                // Next step
                node = opened.GetLast();
                closed.Add(node, false);
                // Each expansion spends one step, so WalkerData's budget of 500 closes at most 500
                // nodes. The goal test below accepts any node whose parent selects to the station,
                // not only the station itself.
                max_steps--;

                // Check if reached destination
                if (node.node.Parent is ISelectable && ((ISelectable)node.node.Parent).Get_select_user == target)
                    return Construct(node);

                // Go through connections
                for (int i = 0; i < node.node.Connections; i++)
                {
                    // Create new node
                    Node new_node = node.GetNext(node.node[i]);

                    // Check if type equals
                    if (!closed.Contains(new_node) && !opened.Contains(new_node))
                    {
                        // A neighbour already open or closed is skipped, so it keeps the cost and
                        // parent it had when first reached.
                        new_node.GetEndStationCost(target);
                        opened.Add(new_node, true);
                    }
                }
            }
            // Null means the budget ran out or the open set emptied. GetNextStationTarget then
            // checks the road range or turns back.
            return null;
        }

        // to services
        public static GrowArray<WalkingNode> GetService(WalkingNode start, ServiceBuildingUser target, int max_steps)
        {
            var opened = new Hash<Node>(Node.Same, Node.Smaller);
            var closed = new Hash<Node>(Node.Same, Node.Smaller);

            // Create node
            Node node = new Node();
            node.node = start;
            // The estimate is the distance to the service minus the start road's service strength.
            node.GetEndServiceCost(target);
            opened.Add(node, false);

            // Do steps in the food diffusion
            while (opened.Count > 0 && max_steps > 0)
            {
                // Next step
                node = opened.GetLast();
                closed.Add(node, false);
                max_steps--;

                // Check if reached destination
                if (node.node.Parent == target)
                    return Construct(node);

                // Go through connections
                for (int i = 0; i < node.node.Connections; i++)
                {
                    // Create new node
                    Node new_node = node.GetNext(node.node[i]);

                    // Check if type equals
                    if (!closed.Contains(new_node) && !opened.Contains(new_node))
                    {
                        new_node.GetEndServiceCost(target);
                        opened.Add(new_node, true);
                    }
                }
            }
            // Null here makes GetNextServiceTarget send the walker back along its trail.
            return null;
        }

        // to storages
        public static GrowArray<WalkingNode> GetStorage(WalkingNode start, IStorage target, int max_steps)
        {
            var opened = new Hash<Node>(Node.Same, Node.Smaller);
            var closed = new Hash<Node>(Node.Same, Node.Smaller);

            // Create node
            Node node = new Node();
            node.node = start;
            // Storage distance is measured to the storage's Structure position.
            node.GetEndStorageCost(target);
            opened.Add(node, false);

            // Do steps in the food diffusion
            while (opened.Count > 0 && max_steps > 0)
            {
                // Next step
                node = opened.GetLast();
                closed.Add(node, false);
                max_steps--;

                // Check if reached destination
                if (node.node.Parent == target)
                    return Construct(node);

                // Go through connections
                for (int i = 0; i < node.node.Connections; i++)
                {
                    // Create new node
                    Node new_node = node.GetNext(node.node[i]);

                    // Check if type equals
                    if (!closed.Contains(new_node) && !opened.Contains(new_node))
                    {
                        new_node.GetEndStorageCost(target);
                        opened.Add(new_node, true);
                    }
                }
            }
            return null;
        }

        // Basic implementation for any target
        private static GrowArray<WalkingNode> GetBasic(WalkingNode start, WorldUser target, int max_steps)
        {
            var opened = new Hash<Node>(Node.Same, Node.Smaller);
            var closed = new Hash<Node>(Node.Same, Node.Smaller);

            // Create node
            Node node = new Node();
            node.node = start;
            // The estimate is pure distance, with no road strength.
            node.GetEndCost(target.position);
            opened.Add(node, false);

            // Do steps in the food diffusion
            while (opened.Count > 0 && max_steps > 0)
            {
                // Next step
                node = opened.GetLast();
                closed.Add(node, false);
                max_steps--;

                // Check if reached destination
                if (node.node.Parent == target)
                    return Construct(node);

                // Go through connections
                for (int i = 0; i < node.node.Connections; i++)
                {
                    // Create new node
                    Node new_node = node.GetNext(node.node[i]);

                    // Check if type equals
                    if (!closed.Contains(new_node) && !opened.Contains(new_node))
                    {
                        new_node.GetEndCost(target.position);
                        opened.Add(new_node, true);
                    }
                }
            }
            return null;
        }

        // Shortest path of node
        private class Node
        {
            /// <summary>
            /// The sum of the step costs from the start along the parent links.
            /// </summary>
            public float start_cost;
            /// <summary>
            /// The estimate to the goal. It can go negative when a road's strength exceeds the
            /// distance.
            /// </summary>
            public float end_cost;
            public WalkingNode node;
            /// <summary>
            /// The search node this one was expanded from. Construct follows these links back to
            /// the start.
            /// </summary>
            public Node parent;

            public float Total_cost => start_cost + end_cost;

            public Node GetNext(WalkingNode node)
            {
                // For example, a parent at (0,0,0) with start_cost 2 and a neighbour at (1,0,3)
                // gives start_cost 2 + 1 + 3 = 6.
                return new Node() { parent = this, node = node, start_cost = this.start_cost + GetCost(node.Position, this.node.Position) };
            }

            public void GetEndCost(Vector3 end)
            {
                end_cost = GetCost(node.Position, end);
            }
            public void GetEndStationCost(StationUser station)
            {
                end_cost = GetCost(node.Position, station.position);
                // For example, a node 6 away on a road with station strength 2 gets end_cost 4,
                // which ranks it ahead of a non-road node 5 away.
                if (node.Parent is IRoadUser road)
                    end_cost -= road.GetStationStrength(station);
            }
            public void GetEndServiceCost(ServiceBuildingUser service)
            {
                end_cost = GetCost(node.Position, service.position);
                if (node.Parent is IRoadUser road)
                    end_cost -= road.GetServiceStrength(service);
            }
            public void GetEndStorageCost(IStorage storage)
            {
                end_cost = GetCost(node.Position, storage.Structure.position);
                if (node.Parent is IRoadUser road)
                    end_cost -= road.GetStorageStrength(storage);
            }

            private float GetCost(Vector3 start, Vector3 end)
            {
                // Y is ignored. From (0,0,0) to (3,5,-4) the cost is 3 + 4 = 7.
                return Math.Abs(end.X - start.X) + Math.Abs(end.Z - start.Z);
            }

            /// <summary>
            /// Two search nodes on the same walking node count as one, whatever their costs.
            /// </summary>
            public static bool Same(Node a, Node b) { return a.node == b.node; }
            public static bool Smaller(Node a, Node b) { return a.Total_cost < b.Total_cost; }
        }

        // Main construction
        private static GrowArray<WalkingNode> Construct(Node node)
        {
            // Walks from the goal back to the start, adding each walking node in turn, so index 0
            // is the goal node and Count - 1 is the start node.
            GrowArray<WalkingNode> path = new GrowArray<WalkingNode>(8);
            while (node.parent != null)
            {
                path.Add(node.node);
                node = node.parent;
            }
            // This adds the start node, whose parent is null. If the start itself met the goal,
            // the path has one node.
            path.Add(node.node);
            return path;
        }
    }
}
