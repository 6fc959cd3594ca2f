/*
 * Spreads coverage from one service building, station or storage along connected roads, as a flood
 * fill over road users. A finder is built for one source. Roads passed to Add get that source's
 * Road_range and are queued in Open. Populate then pops roads and hands each to its own
 * TryAdd(this), which can call back into the TryAdd overloads here: a weaker copy of each entry is
 * offered to neighbours, and a neighbour is queued again only when its list improved. Remove runs
 * the same walk with TryRemove, deleting this source's entries instead.
 */
using STVisual.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class RoadInfoFinder
    {
        /// <summary>
        /// Each constructor except the parameterless one sets exactly one of these three sources,
        /// so the other two stay null and their branches are skipped everywhere.
        /// </summary>
        public readonly ServiceBuildingUser Service;
        public readonly StationUser Station;
        public readonly IStorage Storage;

        /// <summary>
        /// Used as a stack, so the most recently queued road is handled first; loops read Count on
        /// every pass, so roads pushed during a walk are handled in the same call.
        /// </summary>
        public GrowArray<IRoadUser> Open { get; private set; }

        /// <summary>
        /// Every constructor chains here, so Open is never null.
        /// </summary>
        public RoadInfoFinder() => Open = new(8);

        public RoadInfoFinder(ServiceBuildingUser service) : this() => Service = service;

        public RoadInfoFinder(StationUser station) : this() => Station = station;

        public RoadInfoFinder(IStorage storage) : this() => Storage = storage;

        /// <summary>
        /// Queues the road and, when add_info is true, seeds it with the source's full range. An
        /// existing entry at least as strong is kept. A weaker entry is removed and appended again
        /// with Road_range, so Road_range 5 over a stored 3.5 gives 5. The road is queued even when
        /// add_info is false.
        /// </summary>
        public void Add(IRoadUser user, bool add_info)
        {
            Open.Add(user);

            if (!add_info)
                return;

            if (Service != null)
            {
                bool contains = false;

                for (int i = 0; i < user.Services.Count; i++)
                {
                    if (user.Services[i].User == Service)
                    {
                        // Removing leaves contains false, so the block below re-adds the entry at
                        // full range.
                        if (Service.entity.Road_range > user.Services[i].Strength)
                            user.Services.RemoveAt(i);
                        else
                            contains = true;

                        // Stopping at the first match means RemoveAt never shifts the index of a
                        // loop that is still running.
                        break;
                    }
                }

                if (!contains)
                    user.Services.Add(new(Service, Service.entity.Road_range));
            }

            if (Station != null)
            {
                bool contains = false;

                for (int i = 0; i < user.Stations.Count; i++)
                {
                    if (user.Stations[i].User == Station)
                    {
                        if (Station.entity.Road_range > user.Stations[i].Strength)
                            user.Stations.RemoveAt(i);
                        else
                            contains = true;

                        break;
                    }
                }

                if (!contains)
                    user.Stations.Add(new(Station, Station.entity.Road_range));
            }

            if (Storage != null)
            {
                bool contains = false;

                for (int i = 0; i < user.Storage.Count; i++)
                {
                    if (user.Storage[i].User == Storage)
                    {
                        if (Storage.Road_range > user.Storage[i].Strength)
                            user.Storage.RemoveAt(i);
                        else
                            contains = true;

                        break;
                    }
                }

                if (!contains)
                    user.Storage.Add(new(Storage, Storage.Road_range));
            }
        }


        /// <summary>
        /// Visits every queued road without removing it, so Open still holds them afterwards.
        /// </summary>
        public void GatherData()
        {
            for (int i = 0; i < Open.Count; i++)
            {
                Open[i].GatherData(this);
                Open[i].InvalidateBuildings();
            }
        }

        /// <summary>
        /// Drains Open: each road's buildings are invalidated and the road is popped, then its
        /// TryAdd(this) may push neighbours, and the loop ends once no neighbour improves.
        /// </summary>
        public void Populate()
        {
            while (Open.Count > 0)
            {
                IRoadUser user = Open.Last;
                user.InvalidateBuildings();
                Open.RemoveAt(Open.Count - 1);
                user.TryAdd(this);
            }
        }

        /// <summary>
        /// Same walk as Populate, but no buildings are invalidated.
        /// </summary>
        public void PopulateDummy()
        {
            while (Open.Count > 0)
            {
                IRoadUser user = Open.Last;
                Open.RemoveAt(Open.Count - 1);
                user.TryAdd(this);
            }
        }

        /// <summary>
        /// Pushes parent's entries onto the road on tile to; tiles without a road user, or with
        /// another Id_parent, are ignored. Queuing only on improvement is what stops the walk.
        /// </summary>
        public void TryAdd(TileUser to, IRoadUser parent, float range_factor)
        {
            IRoadUser road = to.GetRoadUser();

            if (road == null || road.Id_parent != parent.Id_parent)
                return;

            if (TryAdd(road, parent, range_factor))
                Open.Add(road);
        }

        /// <summary>
        /// Pulls entries into to from what occupies parent: a road user with the same Id_parent
        /// passes on its entries, while a service building, station or storage belonging to to's
        /// select user seeds to directly. This overload never queues to.
        /// </summary>
        public void TryAdd(IRoadUser to, TileUser parent)
        {
            RoadUser visited = parent.GetUser<RoadUser>();

            // A RoadUser on the tile ends the search even when its Id_parent differs, so the
            // building checks are skipped.
            if (visited != null)
            {
                if (visited.Id_parent == to.Id_parent)
                    TryAdd(to, visited, visited.Range_factor);

                return;
            }

            if (parent.objects.Locked == null)
                return;

            IRoadUser r_parent = parent.GetRoadUser();

            if (r_parent != null)
            {
                if (r_parent.Id_parent == to.Id_parent)
                    TryAdd(to, r_parent, r_parent.Range_factor);

                return;
            }

            if (parent.objects.Locked is ServiceBuildingUser service)
            {
                // Road_range + 1 with factor 1 cancels the one-point drop in UpdateService, so 5 +
                // 1 - 1/1 gives 5, the same value Add seeds.
                if (service.City == to.Get_select_user)
                    UpdateService(to, new(service, service.entity.Road_range + 1), 1f);

                return;
            }

            if (parent.objects.Locked is ISelectable selectable)
            {
                if (selectable.Get_select_user is StationUser station)
                {
                    ITransferPoint transferPoint = station.GetAttached();

                    // A station with no attached transfer point gives no coverage.
                    if (transferPoint == null)
                        return;
                    
                    if (transferPoint == to.Get_select_user)
                        UpdateStation(to, new(station, station.entity.Road_range + 1), 1f);

                    return;
                }
            }

            if (parent.objects.Locked is IStorage storage && storage.Parent == to.Get_select_user)
                UpdateStorage(to, new(storage, storage.Road_range + 1), 1f);
        }

        /// <summary>
        /// Merges every parent entry into to and reports whether any changed; |= keeps all three
        /// loops running after the first success.
        /// </summary>
        public bool TryAdd(IRoadUser to, IRoadUser parent, float range_factor)
        {
            bool updated = false;

            for (int i = 0; i < parent.Services.Count; i++)
                updated |= UpdateService(to, parent.Services[i], range_factor);

            for (int i = 0; i < parent.Stations.Count; i++)
                updated |= UpdateStation(to, parent.Stations[i], range_factor);

            for (int i = 0; i < parent.Storage.Count; i++)
                updated |= UpdateStorage(to, parent.Storage[i], range_factor);

            return updated;
        }

        /// <summary>
        /// Strips this source from every queued road, then drains Open through each road's
        /// TryRemove(this). Only roads that actually lost the entry are queued, so the walk stops
        /// where this source's coverage ended.
        /// </summary>
        public void Remove()
        {
            if (Service != null)
            {
                for (int i = 0; i < Open.Count; i++)
                {
                    for (int j = 0; j < Open[i].Services.Count; j++)
                    {
                        if (Open[i].Services[j].User == Service)
                        {
                            Open[i].Services.RemoveAt(j);
                            break;
                        }
                    }
                }
            }

            if (Station != null)
            {
                for (int i = 0; i < Open.Count; i++)
                {
                    // Roads whose Stations list is null are skipped.
                    if (Open[i].Stations == null)
                        continue;

                    for (int j = 0; j < Open[i].Stations.Count; j++)
                    {
                        if (Open[i].Stations[j].User == Station)
                        {
                            Open[i].Stations.RemoveAt(j);
                            break;
                        }
                    }
                }
            }

            if (Storage != null)
            {
                for (int i = 0; i < Open.Count; i++)
                {
                    for (int j = 0; j < Open[i].Storage.Count; j++)
                    {
                        if (Open[i].Storage[j].User == Storage)
                        {
                            Open[i].Storage.RemoveAt(j);
                            break;
                        }
                    }
                }
            }

            while (Open.Count > 0)
            {
                IRoadUser user = Open.Last;
                user.InvalidateBuildings();
                Open.RemoveAt(Open.Count - 1);
                user.TryRemove(this);
            }
        }

        /// <summary>
        /// Deletes the source's entry from the road on tile whatever its strength, and queues that
        /// road only if something was removed.
        /// </summary>
        public void TryRemove(TileUser tile, IRoadUser parent)
        {
            IRoadUser road = tile.GetRoadUser();

            if (road == null || road.Id_parent != parent.Id_parent)
                return;

            bool updated = false;

            if (Service != null)
            {
                for (int i = 0; i < road.Services.Count; i++)
                {
                    if (road.Services[i].User == Service)
                    {
                        updated = true;
                        road.Services.RemoveAt(i);
                        break;
                    }
                }
            }

            if (Station != null && road.Stations != null)
            {
                for (int i = 0; i < road.Stations.Count; i++)
                {
                    if (road.Stations[i].User == Station)
                    {
                        updated = true;
                        road.Stations.RemoveAt(i);
                        break;
                    }
                }
            }

            if (Storage != null)
            {
                for (int i = 0; i < road.Storage.Count; i++)
                {
                    if (road.Storage[i].User == Storage)
                    {
                        updated = true;
                        road.Storage.RemoveAt(i);
                        break;
                    }
                }
            }

            if (updated)
                Open.Add(road);
        }

        /// <summary>
        /// Acts only for city roads. A city building of the road's own City with Id_city 0 or more
        /// gets InvalidateRoad and nothing else. Otherwise, once Main.World.loaded is true, a
        /// factory selected through the tile is marked for a city update.
        /// </summary>
        public static void InvalidateBuildings(IRoadUser road, TileUser tile)
        {
            if (!road.Is_city)
                return;

            if (tile.objects.Locked is CityBuildingUser building && building.Id_city >= 0 && building.City == road.City)
            {
                building.InvalidateRoad();
                return;
            }

            if (!Main.World.loaded)
                return;

            if (tile.objects.Locked is ISelectable selectable)
            {
                if (selectable.Get_select_user is FactoryUser factory)
                    factory.MarkForCityUpdate();
            }
        }

        /// <summary>
        /// Offers the parent strength minus 1/range_factor: strength 5 gives 4.5 with factor 2 and
        /// 4 with factor 1. Results below 1 are dropped, and an existing entry at least as strong
        /// is kept; otherwise the entry is replaced or appended. True means the list changed. A
        /// factor of 0 gives negative infinity, so nothing is added.
        /// </summary>
        private bool UpdateService(IRoadUser user, ServiceRoadInfo service, float range_factor)
        {
            // The lock serializes updates to the same road's list across threads.
            lock (user.Services)
            {
                float strength = service.Strength - 1f / range_factor;

                if (strength < 1f)
                    return false;

                for (int i = 0; i < user.Services.Count; i++)
                {
                    if (user.Services[i].User == service.User)
                    {
                        if (user.Services[i].Strength >= strength)
                            return false;

                        user.Services[i] = new(service.User, strength);
                        return true;
                    }
                }

                user.Services.Add(new(service.User, strength));
                return true;
            }
        }

        /// <summary>
        /// Same rule as UpdateService, applied to station entries.
        /// </summary>
        private bool UpdateStation(IRoadUser user, StationRoadInfo station, float range_factor)
        {
            lock (user.Stations)
            {
                float strength = station.Strength - 1f / range_factor;

                if (strength < 1f)
                    return false;

                for (int i = 0; i < user.Stations.Count; i++)
                {
                    if (user.Stations[i].User == station.User)
                    {
                        if (user.Stations[i].Strength >= strength)
                            return false;

                        user.Stations[i] = new(station.User, strength);
                        return true;
                    }
                }

                user.Stations.Add(new(station.User, strength));
                return true;
            }
        }

        /// <summary>
        /// Same rule as UpdateService, applied to storage entries.
        /// </summary>
        private bool UpdateStorage(IRoadUser user, StorageRoadInfo storage, float range_factor)
        {
            lock (user.Storage)
            {
                float strength = storage.Strength - 1f / range_factor;

                if (strength < 1f)
                    return false;

                for (int i = 0; i < user.Storage.Count; i++)
                {
                    if (user.Storage[i].User == storage.User)
                    {
                        if (user.Storage[i].Strength >= strength)
                            return false;

                        user.Storage[i] = new(storage.User, strength);
                        return true;
                    }
                }

                user.Storage.Add(new(storage.User, strength));
                return true;
            }
        }
    }
}
