/*
 * Describes one stop of a train route: a rail or station target, what the train does there, its
 * transfer settings and the conditions that decide when it may leave. A node is built empty for
 * loading, from its parts, or from a definition tree. Record writes that tree back, while GetData
 * and SetData write and read the binary save form, which GetCopy reuses to clone a node. On load,
 * rail and station links are resolved later in the header's end tasks. TrainRouteNodeNoStation
 * pairs a node with its route so that a destroyed station target can be pointed at a replacement.
 */
using STMG.Utility;
using System;
using STVisual.DefReader;
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;
using Sweet_Transit.World.Goods;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.UIPresets.TrainAndRoute;

namespace Sweet_Transit.World.TrainData
{
    public class TrainRouteNode
    {
        public bool optional;
        public IRailsUser Rails { get; private set; }
        public StationUser Station { get; private set; }
        public ITrainRouteCondition[] Conditions { get; private set; }
        public TransferSettings Transfer_settings { get; private set; }
        public Action Destination_action { get; private set; }
        public bool Extends { get; private set; }
        /// <summary>
        /// A node with neither a rail nor a station target is invalid; either live target alone is
        /// enough.
        /// </summary>
        public bool Valid => (Rails != null && !Rails.User.destroyed) || (Station != null && !Station.destroyed);

        public TrainRouteNode()
        {
            Transfer_settings = new TransferSettings();
        }
        public TrainRouteNode(IRailsUser rails, ITrainRouteCondition condition, Action destination_action)
        {
            Rails = rails;
            Transfer_settings = new TransferSettings();
            Destination_action = destination_action;
            // A null condition gives an empty array rather than null, so code reading
            // Conditions.Length keeps working.
            if (condition == null)
            {
                Conditions = new ITrainRouteCondition[0];
                return;
            }
            Conditions = new ITrainRouteCondition[] { condition };

        }
        /// <summary>
        /// Chains to the rails constructor first, so a node can hold a rail and a station at once.
        /// </summary>
        public TrainRouteNode(StationUser station, ITrainRouteCondition condition, Action destination_action, IRailsUser rails = null) : this(rails, condition, destination_action)
        {
            Station = station;
        }
        public TrainRouteNode(DefValueArray definition)
        {
            Vector3 rails = DefValueUtility.GetVector3(definition, "rails", Vector3.Zero);
            // A zero vector for "rails" or "station" means that target is absent from the
            // definition.
            if (rails != Vector3.Zero)
            {
                Rails = RailsUser.SetRail(rails, definition.GetInt("rails_variation", 0), definition.GetInt("rails_direction", 0));
            }

            rails = DefValueUtility.GetVector3(definition, "station", Vector3.Zero);
            if (rails != Vector3.Zero)
            {
                // A locked object at that position that is not a StationUser leaves Station unset.
                StationUser station = WorldChunkHandler.GetUser(rails).objects.Locked as StationUser;
                if (station != null)
                {
                    Station = station;
                }
            }

            Destination_action = (Action)definition.GetInt("action", (int)Action.Visit);
            Transfer_settings = new TransferSettings(definition);

            DefValueArray conditions = definition.GetChild("Conditions");
            if (conditions != null)
            {
                Conditions = new ITrainRouteCondition[conditions.Children.Count];
                for (int i = 0; i < Conditions.Length; i++)
                {
                    Conditions[i] = TrainRouteHandler.GetCondition(conditions.Children[i]);
                }
            }
        }

        public void ClearExtends()
        {
            Extends = false;
        }
        public void CheckIfExtends(TrainRouteNode next)
        {
            // Two nodes that both have no station do not count as extending each other.
            Extends = Station == next.Station && Station != null;
        }

        /// <summary>
        /// Conditions form groups joined by Is_and, and the node accepts when any group passes. A
        /// condition whose Is_and is false ends its group. For A (and), B (not and), C, this
        /// evaluates (A and B) or C. After a failed group the flag resets to true for the next
        /// group. An empty list or a Pass action always accepts.
        /// </summary>
        public bool ConditionsAccepted(TrainNavigation train)
        {

            if (Conditions.Length == 0 || Destination_action == Action.Pass)
            {
                return true;
            }

            bool accepted = true;
            for (int i = 0; i < Conditions.Length; i++)
            {
                accepted &= Conditions[i].Accepted(train);

                if (!Conditions[i].Is_and || i == Conditions.Length - 1)
                {
                    if (accepted)
                    {
                        return true;
                    }
                    accepted = true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same grouping as ConditionsAccepted, but each condition is checked with
        /// AcceptedOptional.
        /// </summary>
        public bool OptionalConditionsAccepted(TrainNavigation train)
        {

            if (Conditions.Length == 0 || Destination_action == Action.Pass)
            {
                return true;
            }

            bool accepted = true;
            for (int i = 0; i < Conditions.Length; i++)
            {
                accepted &= Conditions[i].AcceptedOptional(train);

                if (!Conditions[i].Is_and || i == Conditions.Length - 1)
                {
                    if (accepted)
                    {
                        return true;
                    }
                    accepted = true;
                }
            }
            return false;
        }

        //Destinations
        public void SetDestination(StationUser station)
        {
            // A station target replaces any rail target; for SwapTravelers the world's indirect
            // travel id is incremented.
            Rails = null;
            Station = station;
            if (Destination_action == Action.SwapTravelers)
            {
                Main.World.IncrementIndirectTravelId();
            }
        }
        public void SetDestination(TrainRoute route, IRailsUser rail)
        {
            // A rail target clears the station, and a SwapTravelers node makes the route
            // revalidate its travel route.
            Rails = rail;
            Station = null;
            if (Destination_action == Action.SwapTravelers)
            {
                route.ValidateTravelRoute();
            }
        }
        public void AddRailToDestination(IRailsUser rail)
        {
            // Unlike SetDestination, this keeps Station, so the node can target both at once.
            Rails = rail;
        }

        public void SetConditions(ITrainRouteCondition[] conditions)
        {
            Conditions = conditions;
        }
        public void AddCondition(ITrainRouteCondition condition)
        {
            // A new array one element longer is built, so any array handed out earlier stays
            // unchanged.
            ITrainRouteCondition[] conditions = new ITrainRouteCondition[Conditions.Length + 1];
            Conditions.CopyTo(conditions, 0);
            conditions[conditions.Length - 1] = condition;
            Conditions = conditions;
        }
        public void RemoveCondition(ITrainRouteCondition condition)
        {
            // The result is sized for exactly one removal and matches by reference, so the
            // condition must be in the array exactly once.
            ITrainRouteCondition[] conditions = new ITrainRouteCondition[Conditions.Length - 1];
            for (int i = 0, x = 0; i < Conditions.Length; i++)
            {
                if (Conditions[i] != condition)//ref
                {
                    conditions[x++] = Conditions[i];
                }
            }
            Conditions = conditions;
        }

        public void SetDestinationAction(TrainRoute route, Action action)
        {
            Action old_action = Destination_action;
            Destination_action = action;
            // Revalidates when either the old or the new action is SwapTravelers; the old value is
            // kept before it is overwritten.
            if (old_action == Action.SwapTravelers || action == Action.SwapTravelers)
            {
                route.ValidateTravelRoute();
            }
        }

        public TrainRouteNode GetCopy()
        {
            // Clones by writing this node to a stream and reading it into a fresh node; flushing
            // the end tasks resolves the deferred rail and station links before the copy is
            // returned.
            TrainRouteNode node = new TrainRouteNode();
            SavingHeader h = new SavingHeader();
            SavingStream stream = new SavingStream(16);
            GetData(h, stream);
            node.SetData(h, new ReadingStream(stream.GetBytes()));
            h.end_tasks.Flush(true, 0, new System.Action(() => { GraphicsWrap.Flush(2, 2); }));
            return node;
        }

        //Write
        internal DefValueArray Record(int id)
        {
            // The node and each of its conditions are recorded under the same id, with transfer
            // settings and a Conditions child added after the scalar fields.
            DefValueArray node = new DefValueArray(null, 0, id.ToString());
            if (Rails != null)
            {
                DefValueUtility.Write(node, "rails", Rails.User.position);
                node.Write("rails_variation", Rails.Variation);
                node.Write("rails_direction", Rails.Direction);
            }
            if (Station != null)
            {
                DefValueUtility.Write(node, "station", Station.position);
            }

            node.Write("action", (int)Destination_action);

            node.Children.Add(Transfer_settings.Record());

            DefValueArray conditions = new DefValueArray(null, 0, "Conditions");
            for (int i = 0; i < Conditions.Length; i++)
            {
                conditions.Children.Add(Conditions[i].Record(id));
            }
            node.Children.Add(conditions);
            
            return node;
        }

        //Load
        public enum Action
        {
            Visit = 0,
            Pass = 1,
            Load = 2,
            Unload = 3,
            Swap = 4,
            SwapTravelers = 5
        }

        public void GetData(SavingHeader header, SavingStream stream)
        {
            // The field order written here must match SetData: rail flag and link, station flag
            // and tile X and Y as floats, action byte, condition count, conditions, transfer
            // settings, then the optional flag.
            stream += Rails != null;
            if (Rails != null)
            {
                RailsUser.GetDataLink(Rails, stream);
            }
            stream += Station != null;
            if (Station != null)
            {
                stream += (float)Station.tile.X;
                stream += (float)Station.tile.Y;
            }
            stream += (byte)Destination_action;
            stream += Conditions.Length;
            for (int i = 0; i < Conditions.Length; i++)
            {
                Conditions[i].GetData(header, stream);
            }
            Transfer_settings.GetData(header, stream);

            stream += optional;
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            if (stream)
            {
                Func<IRailsUser> _link = RailsUser.SetDataLink(stream);
                // Rails and Station stay null until the header's end tasks run, since the objects
                // they point at may not be loaded yet.
                header.end_tasks.Add(() => { Rails = _link(); }, true);
            }
            if (stream)
            {
                // The two stored tile floats become the X and Z of the lookup position, with Y set
                // to 0.
                Vector3 _position = new Vector3(stream, 0, stream);
                header.end_tasks.Add(() => { Station = WorldChunkHandler.GetUser(_position).objects.Locked as StationUser; }, true);
            }
            Destination_action = (Action)(byte)stream;
            Conditions = new ITrainRouteCondition[stream];
            for (int i = 0; i < Conditions.Length; i++)
            {
                Conditions[i] = TrainRouteHandler.GetCondition(header, stream);
            }

            Transfer_settings = new TransferSettings();
            Transfer_settings.SetData(header, stream);

            // Older saves lack this field, so optional keeps its current value, which is false for
            // a fresh node.
            if (header.version >= new STVisual.Utility.Version(0, 3, 0))
            {
                optional = stream;
            }
        }
    }

    /// <summary>
    /// Pairs a route with one of its nodes so that the node's station target can be repaired.
    /// </summary>
    public struct TrainRouteNodeNoStation
    {
        public TrainRoute route;
        public TrainRouteNode node;

        public TrainRouteNodeNoStation(TrainRoute route, TrainRouteNode node)
        {
            this.route = route;
            this.node = node;
        }

        public bool Validate()
        {
            // Acts only when the node's station is destroyed and the node still belongs to the
            // route; otherwise the node counts as valid.
            if (node.Station != null && node.Station.destroyed && route.HasNode(node))
            {
                //Get station from name
                for (int i = 0, c = 0; c < Main.World.stations.count && i < Main.World.stations.Capacity; i++)
                {
                    if (Main.World.stations[i] != null)
                    {
                        c++;
                        // The first live station with the same name wins. Counter c lets the loop
                        // stop once every live station has been seen, instead of scanning all
                        // capacity.
                        if (Main.World.stations[i].Name.Name == node.Station.Name.Name)
                        {
                            node.SetDestination(Main.World.stations[i]);
                            RoutesUI.UpdateDestinations();
                            // SetDestination has already replaced node.Station, so the route is
                            // linked to the new station.
                            node.Station.LinkRoute(route);
                            return true;
                        }
                    }
                }

                //Get station from TilePointUser
                ISelectable selectable = WorldChunkHandler.GetUser(node.Station.position).objects.Locked as ISelectable;
                // As a fallback, takes whatever selectable object now occupies the old station's
                // position, if its select user is a station.
                if (selectable != null)
                {
                    StationUser old_user = selectable.Get_select_user as StationUser;
                    if (old_user != null)
                    {
                        node.SetDestination(old_user);
                        RoutesUI.UpdateDestinations();
                        node.Station.LinkRoute(route);
                        return true;
                    }
                }
                // No replacement was found by name or by position.
                return false;
            }
            return true;
        }

        public static bool Compare(TrainRouteNodeNoStation a, TrainRouteNodeNoStation b)
        {
            // Only the node reference is compared; the route is ignored.
            return (a.node == b.node);
        }
    }
}
