/*
 * Runs a city storage building that commercial buildings attach to. It adds its goods capacity to
 * the city, registers itself on the roads it reaches, and keeps a fixed-size array of slots for
 * attached IStorageUser buildings. Commercial buildings claim a slot with AddBuilding while they
 * search along roads, and give it back with RemoveBuilding. When the storage is destroyed, or
 * shrinks on upgrade, attached buildings are told to detach through TryRemoveStorage. Built counts
 * in the world and city thresholds are kept in step on add, destroy and upgrade. Loading creates
 * an empty slot array, and attached buildings refill it from their own saved link.
 */
using STMG.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using STMG;
using STVisual;

using Sweet_Transit.Entity;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.Build;

using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.World.User
{
    public class CityStorageUser : CityBuildingUser, IStorage
    {
        public int Road_range => Entity.Road_range;

        public CityStorageEntity Entity;

        private int commercial_count;
        /// <summary>
        /// Slot array. A null entry is a free slot, and commercial_count holds the number of
        /// non-null entries, which Free and In_use are derived from.
        /// </summary>
        private IStorageUser[] commercial;
        public int Free => commercial.Length - commercial_count;
        public int In_use => commercial_count;
        StructureUser IStorage.Structure => this;
        WorldUser IStorage.Parent => City;

        public CityStorageUser() { }
        public CityStorageUser(TileUser tile, CityStorageEntity entity, byte direction, int id_city)
        {
            this.tile = tile;
            this.entity = entity;
            Entity = entity;
            Id_city = id_city;
            Direction = direction;
            // This constructor starts with a single slot. The settings constructor and SetData
            // size the array from Commercial_limit instead.
            commercial = new IStorageUser[1];
        }
        public CityStorageUser(TileUser tile, BuildItemSettings settings, int id_city)
            :base(tile, settings, id_city)
        {
            Entity = (CityStorageEntity)settings.entity;
            commercial = new IStorageUser[Entity.Commercial_limit];
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            // Reset on every draw, so the flag holds only while upgrade mode is active and the
            // next tier is unlocked both world-wide and for this city, or edit mode is on.
            can_upgrade = false;
            if (build_id == BuildID.Upgrade)
            {
                if (Entity.Upgrade.Entity != null && !Main.World.build_data.Remove_mode)
                {
                    if (Main.World.edit_mode || (Main.World.threshold.City_storage[Entity.Upgrade.Entity.Threshold_id].Unlocked && City.Threshold.City_storage[Entity.Upgrade.Entity.Threshold_id].Unlocked))
                    {
                        WorldProblemIcons.Upgrade(this, camera, layers);
                        can_upgrade= true;
                    }
                }
            }
            base.DoDrawBuildMode(camera, layers, build_id);
        }
        protected override void DrawProblems(Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Only one marker is drawn, in priority order: connection, then road, then the slot
            // count label in build mode.
            if (!Connects)
                WorldProblemIcons.Connection(this, camera, layers);
            else if (invalid_road == RoadState.InvalidMarked)
                WorldProblemIcons.Road(this, camera, layers);
            else if (Main.World.Build_mode)
                MapUserUI.DrawUI(position, GetStorageCount(), camera, layers[24]);
        }

        public override void ShowTooltip()
        {
            if (!Connects)
                ProblemTooltips.Connection(this);
            else if (invalid_road == RoadState.InvalidMarked)
                ProblemTooltips.Road(this);

        }

        protected override Color GetBuildModeColor(BuildID build_id)
        {
            Color color = base.GetBuildModeColor(build_id);
            if (build_id == BuildID.CommercialBuilding || build_id == BuildID.CityStorage)
            {
                // Highlights this storage while a commercial building or storage is being placed
                // for the same city and at least one slot is free.
                if (Main.World.selected.User_parent == City && commercial_count < commercial.Length)
                    color = BuildData.Color_world_influence_positive;
            }
            return color;
        }
        protected override void AfterCityAdded()
        {
            // Dummy entities do not count toward the world or city Built totals.
            if (!Entity.Dummy)
            {
                lock (Main.World.threshold.City_storage)
                {
                    Main.World.threshold.City_storage[entity.Threshold_id].Built++;
                    City.Threshold.City_storage[entity.Threshold_id].Built++;
                }
            }
            // Each Storage entry adds its capacity for its goods to the city. DoDestroy and
            // Upgrade subtract the same amounts.
            for (int i = 0; i < Entity.Storage.Length; i++)
                City.AddGoodsCapacity(Entity.Storage[i].Goods, Entity.Storage[i].Capacity);
            AddToRoads();
            workers = entity.Workers.Limit;
        }
        protected override void DoDestroy()
        {
            // Road and capacity changes are skipped once the city is gone. The threshold counts
            // below are still decremented so the world total stays correct.
            if (City != null && !City.destroyed)
            {
                RemoveFromRoads();
                for (int i = 0; i < Entity.Storage.Length; i++)
                    City.AddGoodsCapacity(Entity.Storage[i].Goods, -Entity.Storage[i].Capacity);
            }
            if (!Entity.Dummy)
            {
                lock (Main.World.threshold.City_storage)
                {
                    Main.World.threshold.City_storage[entity.Threshold_id].Built -= 1;
                    if (City != null)
                        City.Threshold.City_storage[entity.Threshold_id].Built -= 1;
                }
            }
            base.DoDestroy();
            ClearBuildigns();
        }

        public void AddToRoads() => GetFinder(true).Populate();
        public void RemoveFromRoads() => GetFinder(false).Remove();

        public RoadInfoFinder GetFinder(bool add_info)
        {
            // Feeds every road this building reaches into one finder. The add_info flag is true
            // for AddToRoads, which then calls Populate, and false for RemoveFromRoads, which
            // calls Remove.
            RoadInfoFinder finder = new RoadInfoFinder(this);
            GrowArray<IRoadUser> roads = GetRoads(City);
            for (int i = 0; i < roads.Count; i++)
                finder.Add(roads[i], add_info);
            return finder;
        }
        public bool AddBuilding(IStorageUser user)
        {
            // Cheap rejection before taking the lock: the storage is full, destroyed, or
            // position.X is zero. The count can change between this check and the lock, so the
            // loop below may find no null slot and return false.
            if (commercial.Length == commercial_count || destroyed || position.X == 0)
                return false;
            lock (commercial)
            {
                for (int i = 0; i < commercial.Length; i++)
                {
                    // The first null slot is taken, so slots fill from the front but may have gaps
                    // after removals.
                    if (commercial[i] == null)
                    {
                        commercial[i] = user;
                        commercial_count++;
                        return true;
                    }
                }
            }
            return false;
        }
        public void RemoveBuilding(IStorageUser user)
        {
            // Removals are ignored once the storage is destroyed.
            if (destroyed)
                return;
            lock (commercial)
            {
                for (int i = 0; i < commercial.Length; i++)
                {
                    if (commercial[i] == user)
                    {
                        commercial[i] = null;
                        commercial_count--;
                        return;
                    }
                }
            }
        }
        private void ClearBuildigns()
        {
            lock (commercial)
            {
                for (int i = 0; i < commercial.Length; i++)
                    commercial[i]?.TryRemoveStorage(this);
            }
        }

        public IStorageUser[] GetArray() => commercial;
        public override ContextTemplate GetContextControl() => new UIPresets.City.StorageContext(this);
        /// <summary>
        /// For example, 2 attached buildings with 3 slots gives "2/3".
        /// </summary>
        public string GetStorageCount() => $"{In_use}/{commercial.Length}";
        protected override Type GetEntityType() => typeof(CityStorageEntity);

        /// <summary>
        /// Only adds capacity and never subtracts, so each call raises the city totals by this
        /// entity's Storage list again.
        /// </summary>
        public override void RecalculateStorage()
        {
            for (int i = 0; i < Entity.Storage.Length; i++)
                City.AddGoodsCapacity(Entity.Storage[i].Goods, Entity.Storage[i].Capacity);
        }

        public void Upgrade() => Upgrade(null);
        public void Upgrade(CityStorageEntity upgrade)
        {
            // Defaults to the entity's next tier. It does nothing if there is no next tier or the
            // chunk cannot be built on.
            upgrade ??= Entity.Upgrade.Entity;
            if (upgrade == null || !tile.CanChunkBuild())
                return;
            // Roads and threshold counts are removed under the old entity before the swap and
            // re-added under the new one, so road entries and Built counts follow the entity.
            RemoveFromRoads();
            lock (Main.World.threshold.City_storage)
            {
                Main.World.threshold.City_storage[entity.Threshold_id].Built -= 1;
                City.Threshold.City_storage[entity.Threshold_id].Built -= 1;
            }
            ApplyRemoveCost();
            // The new capacity is added before the old is subtracted, so the city total rises
            // before it falls.
            for (int i = 0; i < upgrade.Storage.Length; i++)
                City.AddGoodsCapacity(upgrade.Storage[i].Goods, upgrade.Storage[i].Capacity);
            for (int i = 0; i < Entity.Storage.Length; i++)
                City.AddGoodsCapacity(Entity.Storage[i].Goods, -Entity.Storage[i].Capacity);
            entity.RemoveWorldUpkeep();
            ClearEntrances();
            Entity = upgrade;
            // Both the typed Entity and the base entity field must point at the new tier.
            entity = Entity;
            entity.AddWorldUpkeep();
            SetEntrances();
            RedrawMap();
            InvokeOnTiles((_tile) =>
            {
                _tile.InvalidateGraphics();
            });
            AddToRoads();
            lock (Main.World.threshold.City_storage)
            {
                Main.World.threshold.City_storage[entity.Threshold_id].Built += 1;
                City.Threshold.City_storage[entity.Threshold_id].Built += 1;
            }
            ApplyBuildCost();
            // Existing attachments are packed into the new array from its front. Example: 4 slots
            // holding 3 buildings, upgraded to 2 slots. The first two move over. The third stays
            // in the old array and is told to detach below. Because commercial still refers to the
            // old array at that point, its RemoveBuilding clears that slot and brings
            // commercial_count from 3 down to 2.
            if (Entity.Commercial_limit != commercial.Length)
            {
                IStorageUser[] new_commercial = new IStorageUser[Entity.Commercial_limit];
                if (commercial_count > 0)
                {
                    for (int c = 0, i = 0; c < commercial.Length && i < new_commercial.Length; c++)
                        if (commercial[c] != null)
                        {
                            new_commercial[i++] = commercial[c];
                            commercial[c] = null;
                        }
                    for (int i = 0; i < commercial.Length; i++)
                        commercial[i]?.TryRemoveStorage(this);
                }
                commercial = new_commercial;
            }
            // Deselecting and selecting again makes the selection pick up the new entity.
            if (Main.World.selected.User == this)
            {
                Main.World.selected.Deselect();
                Main.World.selected.Select(this);
            }
        }

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // A single marker byte comes before the base data. SetData reads and discards it, so
            // the two must change together.
            stream += (byte)27;
            base.GetData(header, stream);
        }
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            _ = (byte)stream;
            base.SetData(header, stream);

            Entity = (CityStorageEntity)entity;
            // Attachments are not saved. The array starts empty, and commercial buildings
            // re-attach from their saved storage position in their own SetDataCustom.
            commercial = new IStorageUser[Entity.Commercial_limit];
        }
        public override void SetDataCustom(SavingHeader header, ReadingStream stream)
        {
            // Road registration is not saved, so it is rebuilt after loading.
            AddToRoads();
        }
    }
}
