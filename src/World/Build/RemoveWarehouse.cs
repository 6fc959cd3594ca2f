/*
 * Removes a warehouse along with everything attached to it, and keeps the build history in step. A
 * non-validation Apply takes the warehouse from the first removal entry. If it has bridges, roads
 * or expansions, Apply rewrites build_data.Remove_items group by group, recording each group under
 * one shared history id before the warehouse itself, and base.Apply then runs on what is left.
 * AddStructure and GetWarehouseUser turn a clicked position into a removal entry, skipping tiles
 * without a warehouse and warehouses already queued.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    public class RemoveWarehouse : RemoveStructure
    {
        /// <summary>
        /// Returns false; the history entries for this removal are written explicitly in Apply
        /// instead.
        /// </summary>
        public override bool Record_history => false;

        public RemoveWarehouse(BuildData build_data, bool validation = true) : base(build_data, typeof(CityHallUser), false, null, validation)
        {
        }

        public override void Apply()
        {
            if (Validation)
            {
                base.Apply();
                return;
            }

            WarehouseUser warehouse = build_data.Remove_items[0].world_user as WarehouseUser;
            if (warehouse == null) return;
            if (warehouse.destroyed) return;

            if (warehouse.Expansions.Count +
                warehouse.Bridges.Count +
                warehouse.Roads.count > 0)
            {
                // Every Record call below reuses this id, so the whole cascade shares one history
                // id. For example, two bridges, some roads and one expansion give five Record
                // calls, all with this id.
                int history_id = build_data.history.Next_ID;
                // Clearing before each group, and again after each Record, makes each record hold
                // only the items just added.
                build_data.Remove_items.Clear();

                // Record bridge removal
                for (int i = 0; i < warehouse.Bridges.Count; i++)
                {
                    RemoveBridge.AddBridge(build_data, warehouse.Bridges[i]);
                    build_data.history.Record(build_data, history_id);
                    build_data.Remove_items.Clear();
                }

                // Record road removal
                if (warehouse.Roads.count > 0)
                {
                    // All roads go into a single record, whereas each bridge above gets a record
                    // of its own.
                    warehouse.Roads.Invoke(_road => RemoveRoad.AddRoad(build_data, _road, false));
                    build_data.history.Record(build_data, history_id);
                    build_data.Remove_items.Clear();
                }

                // Record warehouse expansion removal
                if (warehouse.Expansions.Count > 0)
                {
                    for (int i = 0; i < warehouse.Expansions.Count; i++)
                    {
                        RemoveStructure.AddStructure(build_data, warehouse.Expansions[i], warehouse);
                    }
                    build_data.history.Record(build_data, history_id);
                    build_data.Remove_items.Clear();
                }

                // Record warehouse removal
                {
                    // The list was just cleared, so afterwards it holds only this warehouse entry,
                    // which is what base.Apply at the end acts on.
                    GetWarehouseUser(warehouse.tile, out BuildItemSettings data);
                    build_data.Remove_items.Add(data);
                    build_data.history.Record(build_data, history_id);
                }
            }
            else if (BuildMode.Record)
            {
                // Record removed items
                build_data.history.Record(build_data, -1);
            }

            base.Apply();
        }

        protected override void AddStructure(Vector3 position)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);
            if (!GetWarehouseUser(tile, out BuildItemSettings data)) return;
            build_data.Remove_items.Add(data);
        }

        /// <summary>
        /// Returns false with default settings when the tile's locked object is not a selectable
        /// warehouse. It returns false with filled settings when an entry for the same user is
        /// already queued, as found by CompareUser searching from the back.
        /// </summary>
        private bool GetWarehouseUser(TileUser tile, out BuildItemSettings settings)
        {
            if (!(tile.objects.Locked is ISelectable selectable)) { settings = default; return false; }
            if (!(selectable.Get_select_user is WarehouseUser warehouse)) { settings = default; return false; }
            settings = new BuildItemSettings()
            {
                world_user = warehouse,
                position = warehouse.position,
                entity = warehouse.entity,
                tile = warehouse.tile,
                direction = warehouse.Direction,
                frame = warehouse.Variation,
            };
            if (build_data.Remove_items.ContainsFromBack(settings, CompareUser)) return false;
            return true;
        }
    }
}
