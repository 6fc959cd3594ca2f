/*
 * Keeps ten numbered slots, each holding either a selectable world object or a remembered
 * build-menu choice, and acts on presses of key codes 46 to 55 (recall) and 56 to 65 (assign).
 * Update stores the current selection into a slot, and UpdateBM stores the current build settings.
 * Both fall through to UpdateSelect, which reselects the stored object or, when the slot has no
 * object, replays the stored build choice through BMLink.Enable. GetData and SetData write and
 * read the slots as one fixed sequence and must stay in step.
 */
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.BuildMode;
using STMG.Utility;

namespace Sweet_Transit.World
{
    /// <summary>
    /// A slot holds an object when Users[i] is non-null and a build choice when
    /// Bm_links[i].entity_id is not -1. Each assigning method here sets one of the two and clears
    /// the other.
    /// </summary>
    public class SelectionGroup
    {
        /// <summary>
        /// Indexed by slot 0 to 9; a null entry means the slot holds no object.
        /// </summary>
        public ISelectable[] Users { get; private set; }
        /// <summary>
        /// BMLink is a struct, so entries are changed in place through the array indexer; copying
        /// one into a local and editing it would leave the array untouched.
        /// </summary>
        public BMLink[] Bm_links { get; private set; }
        public SelectionGroup()
        {
            // The size 10 matches the hard-coded loops of 10 in the key handlers.
            Users = new ISelectable[10];
            Bm_links = new BMLink[10];

            // A fresh struct array has entity_id 0 everywhere, which Enable and GetData would
            // treat as a real link to entity 0, so every slot is first marked empty with -1.
            for (int i = 0; i < Bm_links.Length; i++)
                Bm_links[i].Invalidate();
        }
        /// <summary>
        /// Fills slots 1 to 3 with default rail and signal build choices and leaves slot 0 and
        /// slots 4 to 9 as they are.
        /// </summary>
        public void GetStarterLinks()
        {
            TrySetBm(1, BuildID.Rails, Main.data.Rails["rails"]);
            TrySetBm(2, BuildID.RailSignal, Main.data.RailSignals["rail_signal"]);
            TrySetBm(3, BuildID.RailSignal, Main.data.RailSignals["rail_chain_signal"]);
        }

        /// <summary>
        /// Trys to set an entitys build menu based on its id
        /// </summary>
        private void TrySetBm(int id, BuildID build_id, EntityWithCost entity)
        {
            // A null entity leaves the slot exactly as it was rather than invalidating it.
            if (entity == null)
                return;

            // entity_id comes from the entity's Threshold_id, the same index Enable uses for the
            // unlock tables and Main.data arrays.
            Bm_links[id].entity_id = entity.Threshold_id;
            Bm_links[id].id = build_id;
            Bm_links[id].remove = false;
            Bm_links[id].entity = entity;
            // Clearing the object keeps the slot from recalling an object instead of this build
            // choice.
            Users[id] = null;
        }
        public void Update()
        {
            // When an assignment happened, recall is skipped, so a single update never both
            // assigns and recalls.
            if (UpdateAssign()) return;
            UpdateSelect();
        }
        private bool UpdateAssign()
        {
            // Only the lowest-numbered slot whose key (code 56 + i) was pressed is assigned; any
            // other pressed slot needs another update.
            for (int i = 0; i < 10; i++)
                if (Main.keys.GetKey(56 + i, STMG.Utility.KeyState.Press))
                {
                    // Stores whatever is currently selected; if that is null the slot ends up
                    // fully empty, because the link is invalidated as well.
                    Users[i] = Main.World.selected.User;
                    Bm_links[i].Invalidate();
                    return true;
                }
            return false;
        }
        private void UpdateSelect()
        {
            // Key code 46 + i recalls slot i, and as with assignment only the first pressed slot
            // is handled.
            for (int i = 0; i < 10; i++)
                if (Main.keys.GetKey(46 + i, STMG.Utility.KeyState.Press))
                {
                    if (Users[i] != null)
                    {
                        // The stored object is read as a WorldUser to check destroyed; a destroyed
                        // one is forgotten, and that press selects nothing.
                        if (((WorldUser)Users[i]).destroyed)
                        {
                            Users[i] = null;
                            return;
                        }
                        Main.World.selected.Select(Users[i]);
                    }
                    else
                        Bm_links[i].Enable();
                    return;
                }
        }
        public void UpdateBM()
        {
            // Build-mode counterpart of Update: assigning captures the current build settings
            // instead of the selection.
            if (UpdateBMAssign()) return;
            UpdateSelect();
        }
        private bool UpdateBMAssign()
        {
            for (int i = 0; i < 10; i++)
                if (Main.keys.GetKey(56 + i, STMG.Utility.KeyState.Press))
                {
                    // Copies the active build settings, including remove mode, so recalling the
                    // slot later restores the same tool.
                    Bm_links[i].entity_id = Main.World.build_data.Entity_id;
                    Bm_links[i].id = Main.World.build_data.Build_id;
                    Bm_links[i].remove = Main.World.build_data.Remove_mode;
                    Bm_links[i].entity = Main.World.build_data.Current_entity;

                    // Clearing the object makes the slot recall this build choice rather than a
                    // previously stored object.
                    Users[i] = null;
                    return true;
                }
            return false;
        }
        /// <summary>
        /// Writes all ten object slots, then all ten links. Per object slot it writes a presence
        /// bool, then for a train -1, its Global_id and position, otherwise tile X, tile Y and
        /// position. Per link it writes entity_id, followed only when that is not -1 by the build
        /// id as int, the remove flag and what header.AddEntity returns.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            for (int i = 0; i < Users.Length; i++)
            {
                // A destroyed object is saved as an empty slot, so loading drops it.
                if (Users[i] != null)
                    if (((WorldUser)Users[i]).destroyed)
                    {
                        stream += false;
                        continue;
                    }
                stream += Users[i] != null;
                if (Users[i] != null)
                {
                    var train = Users[i] as Train;
                    if (train != null)
                    {
                        // -1 takes the place of tile X and tells SetData that the next int is a
                        // train Global_id rather than tile Y.
                        stream += -1;
                        stream += train.Global_id;
                        // Position is written for trains too, so both branches have the same
                        // shape; SetData reads it and discards it.
                        stream += Users[i].Get_user.position;
                    }
                    else
                    {
                        stream += Users[i].Get_user.tile.X;
                        stream += Users[i].Get_user.tile.Y;
                        stream += Users[i].Get_user.position;
                    }
                }
            }
            for (int i = 0; i < Bm_links.Length; i++)
            {
                stream += Bm_links[i].entity_id;
                if (Bm_links[i].entity_id != -1)
                {
                    stream += (int)Bm_links[i].id;
                    stream += Bm_links[i].remove;
                    // The entity itself goes through the header, and the value returned here is
                    // what SetData passes back to header.GetEntity.
                    stream += header.AddEntity(Bm_links[i].entity);
                }
            }
        }
        /// <summary>
        /// Reads exactly the fields GetData wrote, in the same order, so any change to one side
        /// shifts every later read on the other. It looks up Main.World.trains and world tiles, so
        /// those must be loaded before this runs.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            for (int i = 0; i < Users.Length; i++)
                if ((bool)stream)
                {
                    // Declarators run left to right: for a train these are -1 and the Global_id,
                    // otherwise tile X and tile Y.
                    int x = (int)stream, y = (int)stream;
                    if (x == -1)
                    {
                        // The train's position is read only to keep the stream aligned, since the
                        // train is found by id. If that entry is null, Users[i] is left untouched.
                        _ = (Vector3)stream;
                        if (Main.World.trains[y] != null)
                            Users[i] = Main.World.trains[y];
                        continue;
                    }
                    // Other objects are found again from the saved tile and position through
                    // GetNearestUser, which may return null and so leave the slot empty.
                    var tile = WorldChunkHandler.GetUser(new Point(x, y));
                    Users[i] = GetNearestUser(tile, (Vector3)stream);
                }
            for (int i = 0; i < Bm_links.Length; i++)
            {
                // The saved id only marks whether link fields follow; its final value is rebuilt
                // below.
                Bm_links[i].entity_id = (int)stream;
                if (Bm_links[i].entity_id != -1)
                {
                    Bm_links[i].id = (BuildID)(int)stream;
                    Bm_links[i].remove = (bool)stream;
                    // If the header returns null, entity_id becomes -1 and the slot loads as
                    // empty; otherwise it is set from the resolved entity's Threshold_id.
                    Bm_links[i].entity = header.GetEntity<EntityWithIcon>((int)stream);
                    // probably bad solution
                    Bm_links[i].entity_id = Bm_links[i].entity == null ? -1 : Bm_links[i].entity.Threshold_id;
                }
            }
        }
        /// <summary>
        /// Picks one selectable on a tile by priority: first the locked object if it is selectable,
        /// then a RoadUser, then the closest selectable dynamic object. It returns null when
        /// nothing qualifies, including a tile whose dynamic objects are all non-selectable.
        /// </summary>
        public static ISelectable GetNearestUser(TileUser tile, Vector3 position)
        {
            if (tile.objects.Locked is ISelectable)
                return (ISelectable)tile.objects.Locked;
            var road = tile.GetUser<RoadUser>();
            if (road != null)
                return road;
            if (tile.dynamic_objects.count > 0)
            {
                ISelectable selectable = null;
                // Starting at 100 means only objects strictly closer than 100 units count, and on
                // a tie the earlier object wins. For example, selectable objects at distances 30,
                // 12 and 12 give the first one at 12, and a single one at 150 gives null.
                float strength = 100;

                for (int i = 0; i < tile.dynamic_objects.count; i++)
                    if (tile.dynamic_objects[i] is ISelectable)
                    {
                        var tmp_strength = Vector3.Distance(position, tile.dynamic_objects[i].position);
                        if (tmp_strength >= strength)
                            continue;
                        strength = tmp_strength;
                        selectable = (ISelectable)tile.dynamic_objects[i];
                    }
                return selectable;
            }
            return null;
        }
        /// <summary>
        /// A remembered build-menu choice made of category id, entity index, remove flag and the
        /// entity object. An entity_id of -1 marks it empty, and Enable and GetData test only that
        /// field.
        /// </summary>
        public struct BMLink
        {
            public BuildID id;
            /// <summary>
            /// Index into the threshold unlock tables and the Main.data arrays for category id; -1
            /// means empty.
            /// </summary>
            public int entity_id;
            public bool remove;
            public EntityWithIcon entity;
            /// <summary>
            /// Restores the stored build choice only when it is allowed. Each listed category
            /// either picks the build list to show, or plays the error sound and returns with the
            /// build mode unchanged. Train, Deposit and Tile need edit mode, and the cases from
            /// Tree through CityHall need the world unlock or edit mode. The building-level cases
            /// need a matching selected building checked by the Conatins and Contains helpers, and
            /// any unlisted category returns silently.
            /// </summary>
            public void Enable()
            {
                if (entity_id == -1)
                    return;
                switch (id)
                {
                    case BuildID.Train:
                        if (Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Tree:
                        // Edit mode bypasses the world unlock check here and in every later
                        // unlock-based case.
                        if (Main.World.threshold.Trees[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Environment;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Deposit:
                    case BuildID.Tile:
                        if (Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Environment;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.RailSignal:
                        if (Main.World.threshold.Rail_signals[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Rails:
                        if (Main.World.threshold.Rails[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.RailBridge:
                        if (Main.World.threshold.Rail_bridges[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Station:
                        if (Main.World.threshold.Stations[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.TrainDepot:
                        if (Main.World.threshold.Train_depots[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Logistics;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Factory:
                        if (Main.World.threshold.Factories[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Infrastructure;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.CityHall:
                        if (Main.World.threshold.City_halls[entity_id].Unlocked || Main.World.edit_mode)
                            BuildHud.List_type = BuildHud.ListType.Infrastructure;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.StationPlatform:
                        // From here on the entity is looked up in Main.data by entity_id and
                        // checked against the currently selected building, so these links only
                        // work while a matching building is selected.
                        if (Conatins(Main.data.StationPlatforms[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.WarehouseExpansion:
                        if (Conatins(Main.data.WarehouseExpansions[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.FactoryExpansion:
                        if (Conatins(Main.data.FactoryExpansion[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Plantation:
                        if (Conatins(Main.data.Plantations[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.ResidentialBuilding:
                        if (Conatins(Main.data.ResidentialBuildings[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.CommercialBuilding:
                        if (Conatins(Main.data.CommercialBuildings[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.ServiceBuilding:
                        if (Conatins(Main.data.ServiceBuildings[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Road:
                        if (Conatins(Main.data.Roads[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.CityDecoration:
                        if (Contains(Main.data.CityDecorations[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.CityStorage:
                        if (Contains(Main.data.CityStorage[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    case BuildID.Bridge:
                        if (Conatins(Main.data.Bridges[entity_id]))
                            BuildHud.List_type = BuildHud.ListType.Selection;
                        else
                        {
                            Defaults.sound_error.PlayUI();
                            return;
                        }
                        break;
                    // Unlisted categories exit without a sound and without touching the build
                    // mode.
                    default: return;
                }
                // Reached only through a break, after the list type is set; remove mode is applied
                // before SetBuildMode, and Reopen runs last.
                Main.World.build_data.Remove_mode = remove;
                Main.World.build_data.SetBuildMode(id, entity_id);
                BuildHud.Reopen();
            }

            /// <summary>
            /// True only when the selection's parent is a StationUser, the platform is unlocked in
            /// the world or edit mode is on, and the platform appears in that station's Platforms
            /// (compared with ==).
            /// </summary>
            private static bool Conatins(StationPlatformEntity entity)
            {
                // && binds tighter than ||, so this fails when the parent has the wrong type, or
                // when the item is locked and edit mode is off.
                if (!(Main.World.selected.User_parent is StationUser user)
                    || !Main.World.threshold.Station_platforms[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                    return false;
                for (int i = 0; i < user.entity.Platforms.Length; i++)
                    if (user.entity.Platforms[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same checks as for platforms, against a selected WarehouseUser and its Expansions.
            /// </summary>
            private static bool Conatins(WarehouseExpansionEntity entity)
            {
                if (!(Main.World.selected.User_parent is WarehouseUser user)
                    || !Main.World.threshold.Warehouse_expansions[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                    return false;
                for (int i = 0; i < user.Entity.Expansions.Length; i++)
                    if (user.Entity.Expansions[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same checks against a FactoryUser, whose entity is cast to FactoryEntity to reach
            /// Expansions.
            /// </summary>
            private static bool Conatins(FactoryExpansionEntity entity)
            {
                if (!(Main.World.selected.User_parent is FactoryUser user)
                    || !Main.World.threshold.Factory_expansions[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                    return false;
                var factoryEntity = (FactoryEntity)user.entity;
                for (int i = 0; i < factoryEntity.Expansions.Length; i++)
                    if (factoryEntity.Expansions[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Plantations are also offered only through a selected FactoryUser, checked against
            /// the factory's Plantations.
            /// </summary>
            private static bool Conatins(PlantationEntity entity)
            {
                if (!(Main.World.selected.User_parent is FactoryUser user)
                    || !Main.World.threshold.Plantations[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                    return false;
                var factoryEntity = (FactoryEntity)user.entity;
                for (int i = 0; i < factoryEntity.Plantations.Length; i++)
                    if (factoryEntity.Plantations[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// City hall items need both the world unlock and the selected city hall's own unlock
            /// unless edit mode is on, and missing either one fails. Membership is then checked in
            /// the city hall's Residences.
            /// </summary>
            private static bool Conatins(ResidentialBuildingEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user)
                    || (!Main.World.threshold.Residential_buildings[entity.Threshold_id].Unlocked ||
                    !user.Threshold.Residential_buildings[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Residences.Length; i++)
                    if (cityHallEntity.Residences[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same two-level unlock rule as residential buildings, checked against the city hall's
            /// Commercial list.
            /// </summary>
            private static bool Conatins(CommercialBuildingEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user)
                    || (!Main.World.threshold.Commercial_buildings[entity.Threshold_id].Unlocked ||
                    !user.Threshold.Commercial_buildings[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Commercial.Length; i++)
                    if (cityHallEntity.Commercial[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same two-level unlock rule, checked against the city hall's Services list.
            /// </summary>
            private static bool Conatins(ServiceBuildingEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user) 
                    || (!Main.World.threshold.Service_buildings[entity.Threshold_id].Unlocked ||
                    !user.Threshold.Service_buildings[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Services.Length; i++)
                    if (cityHallEntity.Services[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same two-level unlock rule, checked against the city hall's Roads list.
            /// </summary>
            private static bool Conatins(RoadEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user)
                    || (!Main.World.threshold.Roads[entity.Threshold_id].Unlocked || 
                    !user.Threshold.Roads[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Roads.Length; i++)
                    if (cityHallEntity.Roads[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same two-level unlock rule, checked against the city hall's Decorations list.
            /// </summary>
            private static bool Contains(CityDecorationEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user) 
                    || (!Main.World.threshold.City_decorations[entity.Threshold_id].Unlocked ||
                    !user.Threshold.City_decorations[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Decorations.Length; i++)
                    if (cityHallEntity.Decorations[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Same two-level unlock rule, checked against the city hall's Storages list.
            /// </summary>
            private static bool Contains(CityStorageEntity entity)
            {
                if (!(Main.World.selected.User_parent is CityHallUser user)
                    || (!Main.World.threshold.City_storage[entity.Threshold_id].Unlocked ||
                    !user.Threshold.City_storage[entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                    return false;
                var cityHallEntity = (CityHallEntity)user.entity;
                for (int i = 0; i < cityHallEntity.Storages.Length; i++)
                    if (cityHallEntity.Storages[i].Entity == entity)
                        return true;
                return false;
            }
            /// <summary>
            /// Bridges check the world unlock first and then accept four parent types. A city hall
            /// also needs its own unlock, while stations, factories and warehouses only need the
            /// bridge in their Bridges list. Any other selection returns false.
            /// </summary>
            private static bool Conatins(BridgeEntity entity)
            {
                if (!Main.World.threshold.Bridges[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                    return false;
                if (Main.World.selected.User_parent is CityHallUser user)
                {
                    if (!user.Threshold.Bridges[entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                        return false;
                    var cityHallEntity = (CityHallEntity)user.entity;
                    for (int i = 0; i < cityHallEntity.Bridges.Length; i++)
                        if (cityHallEntity.Bridges[i].Entity == entity)
                            return true;
                }
                else if (Main.World.selected.User_parent is StationUser stationUser)
                {
                    for (int i = 0; i < stationUser.entity.Bridges.Length; i++)
                        if (stationUser.entity.Bridges[i].Entity == entity)
                            return true;
                }
                else if (Main.World.selected.User_parent is FactoryUser factoryUser)
                {
                    var factoryEntity = (FactoryEntity)factoryUser.entity;
                    for (int i = 0; i < factoryEntity.Bridges.Length; i++)
                        if (factoryEntity.Bridges[i].Entity == entity)
                            return true;
                }
                else if (Main.World.selected.User_parent is WarehouseUser warehouseUser)
                {
                    for (int i = 0; i < warehouseUser.Entity.Bridges.Length; i++)
                        if (warehouseUser.Entity.Bridges[i].Entity == entity)
                            return true;
                }
                return false;
            }
            /// <summary>
            /// Only entity_id is reset; id, remove and entity keep their old values but are ignored
            /// while entity_id is -1.
            /// </summary>
            public void Invalidate()
            {
                entity_id = -1;
            }
        }
    }
}
