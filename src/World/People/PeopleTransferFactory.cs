/*
 * Moves workers between a train's person container and a factory's per-type worker containers.
 * Receive takes fully rested passengers of the factory's worker types off the train, and adds
 * stamps based on the distance from the last station. Provide puts tired workers (Rest at most
 * 210) on the train, but only when the train's route unloads or swaps at a station attached to
 * their home city. Swap does both in one pass over each factory container. The overloads taking a
 * types array act only on worker types listed in it. Each factory container is locked while it is
 * scanned or changed, and every method returns true only once the requested amount is reached.
 */
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.People
{
    public class PeopleTransferFactory : IPeopleTransfer
    {
        /// <summary>
        /// A person must have at least this Rest, the byte maximum, to leave a train for a factory;
        /// GetNext uses the same bar when choosing passengers for Swap.
        /// </summary>
        public const int Receive_rest = 255;
        /// <summary>
        /// People with Rest at or below this count as tired and may be handed to a train;
        /// PersonLinkContainer uses the same threshold to split rested from tired people.
        /// </summary>
        public const int Provide_rest = 210;
        /// <summary>
        /// Its Settings.Workers holds two parallel arrays: entry i of Types is the person type held
        /// in entry i of Containers.
        /// </summary>
        private FactoryUser user;

        public PeopleTransferFactory(FactoryUser user)
        {
            this.user = user;
        }

        /// <summary>
        /// Goes through the worker types in order and scans every slot of from for each one. It
        /// moves valid persons of that type with full rest into that type's container until the
        /// container is full or amount persons have moved. Example: with amount 2 and matching
        /// rested persons in slots 0 and 3, both move and the call returns true after the second.
        /// It returns false when the factory is disabled or fewer than amount were moved.
        /// </summary>
        public bool Receive(TrainNavigation navigation, PersonLinkContainer @from, int amount)
        {
            if (!user.Enabled) return false;

            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                lock (container)
                {
                    // c counts the valid links left behind, and TransferTo lowers from.Count for
                    // each link moved, so the scan ends once every remaining valid link has been
                    // passed over.
                    for (int p = 0, c = 0; p < @from.Capacity && c < @from.Count; p++)
                    {
                        if (!@from[p].Valid) continue;

                        if (@from[p].Type != user.Settings.Workers.Types[i]
                            || @from[p].Rest < Receive_rest
                            || container.Full)
                        {
                            c++;
                            continue;
                        }

                        // Stamps must be read before TransferTo, because that call invalidates
                        // slot p of from and the link no longer reaches its person.
                        Main.World.stamps_people.Add(navigation.Last_station_distance * @from[p].Stamps_per_tile);
                        @from.TransferTo(p, container);
                        if (--amount == 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike Receive, this does not check whether the factory is enabled. Tired workers whose
        /// home city is served by the train's route are moved onto the train.
        /// </summary>
        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount)
        {
            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                lock (container)
                {
                    for (int p = 0, c = 0; p < container.Capacity && c < container.Count; p++)
                    {
                        if (!container[p].Valid) continue;
                        // Workers whose home is not an unload or swap stop on this route stay, and
                        // they are not counted in c.
                        if (!RoadGoesHome(navigation, container[p].City)) continue;
                        if (container[p].Rest > Provide_rest)
                        {
                            c++;
                            continue;
                        }

                        container.TransferTo(p, to);
                        if (--amount == 0) return true;
                        // The train container has no free slot left, so nothing more can board
                        // even though amount was not reached.
                        if (to.Left == 0) return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the other Receive, except that worker types missing from types are skipped
        /// before their container is locked.
        /// </summary>
        public bool Receive(TrainNavigation navigation, PersonLinkContainer @from, int amount, byte[] types)
        {
            if (!user.Enabled) return false;

            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                if (!PersonMatches(user.Settings.Workers.Types[i], types)) continue;
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                lock (container)
                {
                    for (int p = 0, c = 0; p < @from.Capacity && c < @from.Count; p++)
                    {
                        if (!@from[p].Valid) continue;

                        if (@from[p].Type != user.Settings.Workers.Types[i]
                            || @from[p].Rest < Receive_rest
                            || container.Full)
                        {
                            c++;
                            continue;
                        }

                        Main.World.stamps_people.Add(navigation.Last_station_distance * @from[p].Stamps_per_tile);
                        @from.TransferTo(p, container);
                        if (--amount == 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same as the other Provide, limited to worker types listed in types.
        /// </summary>
        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount, byte[] types)
        {
            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                if (!PersonMatches(user.Settings.Workers.Types[i], types)) continue;
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                lock (container)
                {
                    for (int p = 0, c = 0; p < container.Capacity && c < container.Count; p++)
                    {
                        if (!container[p].Valid) continue;
                        if (!RoadGoesHome(navigation, container[p].City)) continue;
                        if (container[p].Rest > Provide_rest)
                        {
                            c++;
                            continue;
                        }

                        container.TransferTo(p, to);
                        if (--amount == 0) return true;
                        if (to.Left == 0) return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When the factory is disabled, tired workers are only handed back through Provide and the
        /// call returns false. Otherwise each factory slot p is visited in turn. An empty slot, or
        /// a tired worker whose home is on the route, is filled with or exchanged for the next
        /// rested passenger of the slot's type. If no such passenger remains and the train has
        /// room, the tired worker just boards. Rested workers and workers whose home is not served
        /// stay put.
        /// </summary>
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount)
        {
            if (!user.Enabled)
            {
                Provide(navigation, with, amount);
                return false;
            }

            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                // itemIndex is a cursor over the train's rested passengers of this type; -1 means
                // none are left.
                int itemIndex = GetNext(with, 0, user.Settings.Workers.Types[i]);

                lock (container)
                {
                    for (int p = 0; p < container.Capacity; p++)
                    {
                        // Empty slots skip these checks so they can take a passenger.
                        if (container[p].Valid)
                        {
                            if (container[p].Rest > Provide_rest) continue;
                            if (!RoadGoesHome(navigation, container[p].City)) continue;
                        }

                        if (itemIndex >= 0)
                        {
                            // Stamps are counted before the move, because afterwards slot
                            // itemIndex of with holds the tired worker or nothing.
                            Main.World.stamps_people.Add(navigation.Last_station_distance * with[itemIndex].Stamps_per_tile);
                            if (!container[p].Valid)
                            {
                                with.TransferTo(itemIndex, container);
                            }
                            else
                            {
                                // The passenger goes into slot p and the tired worker takes its
                                // place at itemIndex on the train.
                                container.Swap(with, itemIndex, p);
                            }

                            // The search restarts at itemIndex itself. That slot now holds either
                            // nothing or a tired worker, whose Rest is at most 210, so it cannot
                            // match again.
                            itemIndex = GetNext(with, itemIndex, user.Settings.Workers.Types[i]);
                            amount--;
                        }
                        else if (!with.Full)
                        {
                            // An empty factory slot with no passenger to fill it changes nothing
                            // and uses none of amount.
                            if (container[p].Valid)
                            {
                                container.TransferTo(p, with);
                                amount--;
                            }
                        }
                        if (amount == 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first slot at or after last that holds a valid person of the given type with
        /// Rest of at least 255, or -1 if there is none; an empty container gives -1 at once.
        /// </summary>
        private int GetNext(PersonLinkContainer with, int last, byte type)
        {
            if (with.Count == 0) return -1;
            for (int i = last; i < with.Capacity; i++)
            {
                if (with[i].Valid && with[i].Rest >= Receive_rest && with[i].Type == type)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Same as the other Swap, limited to worker types listed in types; a disabled factory
        /// falls back to the typed Provide.
        /// </summary>
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount, byte[] types)
        {
            if(!user.Enabled)
            {
                Provide(navigation, with, amount, types);
                return false;
            }

            for (int i = 0; i < user.Settings.Workers.Types.Length; i++)
            {
                if (!PersonMatches(user.Settings.Workers.Types[i], types)) continue;
                PersonLinkContainer container = user.Settings.Workers.Containers[i];
                int itemIndex = GetNext(with, 0, user.Settings.Workers.Types[i]);

                lock (container)
                {
                    for (int p = 0; p < container.Capacity; p++)
                    {
                        if (container[p].Valid)
                        {
                            if (container[p].Rest > Provide_rest) continue;
                            if (!RoadGoesHome(navigation, container[p].City)) continue;
                        }

                        if (itemIndex >= 0)
                        {
                            Main.World.stamps_people.Add(navigation.Last_station_distance * with[itemIndex].Stamps_per_tile);
                            if (!container[p].Valid)
                            {
                                with.TransferTo(itemIndex, container);
                            }
                            else
                            {
                                container.Swap(with, itemIndex, p);
                            }

                            itemIndex = GetNext(with, itemIndex, user.Settings.Workers.Types[i]);
                            amount--;
                        }
                        else if (!with.Full)
                        {
                            if (container[p].Valid)
                            {
                                container.TransferTo(p, with);
                                amount--;
                            }
                        }
                        if (amount == 0) return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Linear search; an empty types array matches nothing, so the typed overloads then move
        /// nobody.
        /// </summary>
        public static bool PersonMatches(byte type, byte[] types)
        {
            for (int i = 0; i < types.Length; i++)
            {
                if(types[i] == type) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true when any route node that unloads or swaps at its destination has a station
        /// attached to the given city. Nodes with other actions or without a station are ignored,
        /// and an empty route gives false.
        /// </summary>
        private bool RoadGoesHome(TrainNavigation navigation, CityHallUser city)
        {
            TrainRoute route = navigation.Route;
            for (int i = 0; i < route.Count; i++)
            {
                if (route[i].Destination_action != TrainRouteNode.Action.Swap
                    && route[i].Destination_action != TrainRouteNode.Action.Unload) continue;
                if (route[i].Station == null) continue;
                if (route[i].Station.GetAttached() != city) continue;
                return true;
            }
            return false;
        }
    }
}
