/*
 * Records build and removal actions into a definition tree, saves it as text, loads it back from
 * embedded tutorial resources and replays named groups from it. The root holds one child group per
 * entity name and remove flag. Each group holds one child per item with its position and entity,
 * plus variation, direction and a wagon flag for builds. Get turns a group back into settings and
 * filters build items through GetTransformed against what already stands in the world. Build(name)
 * then hands them to a build or removal mode chosen from the first item.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual;
using STVisual.DefReader;
using STVisual.Utility;
using System.IO;
using System.Reflection;

namespace Sweet_Transit.World.Build
{
    public class CuratedBuild
    {
        /// <summary>
        /// Root of the recorded tree. It starts empty and is replaced wholesale by Load.
        /// </summary>
        DefValueArray data;
        /// <summary>
        /// The train found or created by the last wagon replay; later wagons of the same group are
        /// added to it.
        /// </summary>
        public Train last_train;
        
        public CuratedBuild()
        {
            data = new DefValueArray("", 0, "");
        }

        public static CuratedBuild GetTutorial()
        {
            return Load("Sweet_Transit.Savegames.tutorial_tasks.txt");
        }

        public static CuratedBuild GetSignals()
        {
            return Load("Sweet_Transit.Savegames.tutorial_signals.txt");
        }

        public static CuratedBuild GetBasics()
        {
            return Load("Sweet_Transit.Savegames.tutorial_basics.txt");
        }

        public static CuratedBuild GetVillage()
        {
            return Load("Sweet_Transit.Savegames.tutorial_village.txt");
        }

        public static CuratedBuild GetExpansion()
        {
            return Load("Sweet_Transit.Savegames.tutorial_expansion.txt");
        }

        /// <summary>
        /// Reads a manifest resource of this assembly by its full name and parses it into a new
        /// instance.
        /// </summary>
        public static CuratedBuild Load(string name)
        {
            CuratedBuild result = new CuratedBuild();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                result.Load(stream);
            }
            return result;
        }

        public void Record(GrowArrayRead<BuildItemSettings> items, bool remove = false)
        {
            // Empty lists are ignored, since AddItems takes the group key from the first item.
            if (items.Count > 0)
                AddItems(items, remove);
        }

        public void Record(TrainRoute route)
        {
            // The route writes itself into the same tree.
            route.Record(data);
        }

        public void Save()
        {
            // Writes to curated_build.txt under the application data path.
            Save(Data.GetAppDataPath() + "curated_build.txt");
        }

        public void Save(string path)
        {
            DefValueWriter dvw = new DefValueWriter();
            dvw.Write(data);
            dvw.Save(path);
        }

        public void Load(Stream stream)
        {
            string content = new StreamReader(stream).ReadToEnd();
            Load(DefValueParser.Get(content));
        }

        public void Load(DefValueArray definition)
        {
            data = definition;
        }

        /// <summary>
        /// Returns null with remove false when no group has this name; otherwise it gives one
        /// settings entry per child, in child order.
        /// </summary>
        public GrowArray<BuildItemSettings> Get(string name, out bool remove)
        {
            DefValueArray array = data.GetChild(name);
            if (array == null)
            {
                remove = false;
                return null;
            }

            remove = array.GetBool("remove", false);
            BuildItemSettings[] items = new BuildItemSettings[array.Children.Count];
            for (int i = 0; i < items.Length; i++)
            {
                BuildItemSettings item = new BuildItemSettings();
                item.position = array.Children[i].GetVector3("position", Vector3.Zero);
                // The stored name is trimmed before lookup, and the result is cast to a cost
                // entity.
                item.entity = (EntityWithCost)Main.data.GetByName(array.Children[i].GetString("entity", null).Trim());

                if (remove)
                {
                    // Removal needs the live object. For a signal, that is the signal on the rails
                    // at this position: the forward one when its position matches, the backward
                    // one otherwise.
                    if (item.entity is RailSignalEntity)
                    {
                        IRailsUser rails = WorldChunkHandler.GetUser(item.position).GetRailsUser();
                        if (rails != null && rails.Signals > 0)
                        {
                            RailSignalUser signal = rails.GetSignal(SignalDirection.Forward);
                            if (signal == null || signal.position != item.position)
                                signal = rails.GetSignal(SignalDirection.Backward);
                            item.world_user = signal;
                        }
                    }
                    else
                    {
                        item.world_user = WorldChunkHandler.GetUser(item.position).objects.Locked;
                    }
                }
                else
                {
                    // Build items restore variation, direction, the wagon flag and the tile at the
                    // stored position.
                    item.frame = array.Children[i].GetInt("variation", 0);
                    item.direction = array.Children[i].GetInt("direction", 0);
                    item.buffer_bool = array.Children[i].GetBool("bool", false);
                    item.tile = WorldChunkHandler.GetUser(item.position);
                }

                items[i] = item;
            }

            // Only build items go through GetTransformed, which can drop, add or restyle entries;
            // removal items are returned as read.
            if (remove == false)
                return new GrowArray<BuildItemSettings>(GetTransformed(items));

            return new GrowArray<BuildItemSettings>(items);
        }

        public Vector3 Build(string name)
        {
            GrowArray<BuildItemSettings> items = Get(name, out bool remove);

            if (items == null || items.Count == 0)
                return Vector3.Zero;

            // Every item must share the first item's entity type, because one build mode is chosen
            // from items[0]. A mixed group builds nothing and returns Vector3.Zero.
            for (int i = 1; i < items.Count; i++)
            {
                if (items[i - 1].entity.GetType() != items[i].entity.GetType())
                    return Vector3.Zero;
            }

            if (remove == false)
                return Build(items);

            return Remove(items);
        }

        public TrainRoute GetRoute(string name)
        {
            DefValueArray array = data.GetChild(name);
            if (array == null)
                return null;

            return new TrainRoute(array);
        }

        /// <summary>
        /// Appends one child per kept item to the group for the first item's entity and remove
        /// flag. Children are named by their index in the group, so a second recording of the same
        /// entity continues numbering after the first.
        /// </summary>
        private void AddItems(GrowArrayRead<BuildItemSettings> items, bool remove)
        {
            // A null first entity is keyed under a fixed placeholder name.
            DefValueArray child = FindChildWithEntity(items[0].entity == null ? "-_-" : items[0].entity.name, remove);

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].dummy)
                    continue;

                if (remove == false)
                {
                    // Dummy items, unbuildable builds and removals whose object cannot be
                    // destroyed are left out.
                    if (items[i].Can_build == false)
                        continue;
                }

                if (remove && items[i].world_user.CanDestroy() == false)
                    continue;

                DefValueArray iarray = new DefValueArray("", 0, child.Children.Count.ToString());
                child.Children.Add(iarray);

                iarray.Write("position", $"{items[i].position.X}, {items[i].position.Y}, {items[i].position.Z}");

                if (remove)
                {
                    // Removals store the name of the live object's cost entity, not
                    // items[i].entity.
                    iarray.Write("entity", items[i].world_user.Cost_entity.name);
                }
                else
                {
                    iarray.Write("entity", items[i].entity.name);
                    iarray.Write("variation", items[i].frame);
                    iarray.Write("direction", items[i].direction);
                    // Only wagons record the boolean flag.
                    if (items[i].entity is WagonEntity)
                        iarray.Write("bool", items[i].buffer_bool);
                }
            }
        }

        private DefValueArray FindChildWithEntity(string entity, bool remove)
        {
            for (int i = 0; i < data.Children.Count; i++)
            {
                // Reads Children[0] of each group, so groups with no children are passed over.
                if (data.Children[i].Children.Count > 0 && data.Children[i].Children[0].GetString("entity") == entity && data.Children[i].GetBool("remove") == remove)
                {
                    return data.Children[i];
                }
            }

            // With no match, a new group is created, named by its index and carrying the remove
            // flag.
            DefValueArray array = new DefValueArray("", 0, data.Children.Count.ToString());
            array.Write("remove", remove);
            data.Children.Add(array);
            return array;
        }

        /// <summary>
        /// Builds the preview list by dropping entries whose object already stands on the tile and
        /// setting each kept entry's sprite. Road indices are collected so road sprites can be
        /// chosen once all new roads are known. Entity types not handled below are dropped.
        /// </summary>
        private BuildItemSettings[] GetTransformed(BuildItemSettings[] original)
        {
            GrowArray<BuildItemSettings> items = new GrowArray<BuildItemSettings>(original.Length);
            GrowArray<int> roads = new GrowArray<int>(8);
            for (int i = 0; i < original.Length; i++)
            {
                if (original[i].entity is StructureEntity se)
                {
                    if ((original[i].tile.objects.Locked is StructureUser su) == false || su.entity != se)
                    {
                        original[i].sprite = se.Sprite;
                        items.Add(original[i]);

                        // Plantations add their extra entries right after the structure.
                        if (original[i].entity is PlantationEntity pe)
                            BuildPlantation.AddPlantation(items, original[i], pe.Growth);
                    }
                }
                else if (original[i].entity is RoadEntity re)
                {
                    RoadUser road = original[i].tile.GetUser<RoadUser>();
                    if (road == null)
                    {
                        // The index is taken before Add, so it points at this road's entry.
                        roads.Add(items.Count);
                        items.Add(original[i]);
                    }
                }
                else if (original[i].entity is StationPlatformEntity spe)
                {
                    if ((original[i].tile.objects.Locked is StationPlatformUser) == false)
                    {
                        original[i].sprite = spe.Sprite;
                        items.Add(original[i]);
                    }
                }
                else if (original[i].entity is RailsEntity rails)
                {
                    original[i].sprite = Defaults.rails_ui.GetFromVariation(original[i].frame);
                    // Variations 0 and 1 keep only the direction modulo 2, so direction 3 becomes
                    // 1.
                    if (original[i].frame < 2)
                        original[i].direction = original[i].direction % 2;

                    items.Add(original[i]);
                }
                else if (original[i].entity is RailSignalEntity signals)
                {
                    // A rails user in the first object slot is stored as the item's world user.
                    if (original[i].tile.objects.Count > 0)
                    {
                        if (original[i].tile.objects[0] is IRailsUser existing)
                            original[i].world_user = (WorldUser)existing;
                    }

                    // Signals are added only when SignalExists returns false.
                    if (SignalExists(original[i], signals) == false)
                    {
                        original[i].sprite = signals.Sprite;
                        items.Add(original[i]);
                    }
                }
                else if (original[i].entity is WagonEntity wagon)
                {
                    if (original[i].tile.objects.Count > 0)
                    {
                        if (original[i].tile.objects[0] is IRailsUser existing)
                            original[i].world_user = (WorldUser)existing;
                    }

                    original[i].sprite = wagon.Train;
                    original[i].buffer = 0.5f;
                    items.Add(original[i]);
                }
                else if (original[i].entity is BridgeEntity bridge)
                {
                    items.Add(original[i]);
                }
            }

            if (roads.Count > 0)
                GetRoadConnections(items, roads);

            return items.ToArray();
        }

        private bool SignalExists(BuildItemSettings settings, RailSignalEntity signal)
        {
            // A true result skips the signal. A tile without rails, or with several objects and no
            // rail bridge, never takes one. Otherwise the signal is skipped only when no rails
            // user on the tile accepts one in this direction.
            if (settings.tile.objects.Has_rails == false || (settings.tile.objects.Count > 1 && settings.tile.objects.Has_rail_bridge == false))
                return true;

            for (int i = 0; i < settings.tile.objects.Count; i++)
            {
                if (settings.tile.objects[i] is IRailsUser rails && rails.CanAddSignal(settings.direction))
                    return false;
            }

            return true;
        }

        private void GetRoadConnections(GrowArray<BuildItemSettings> items, GrowArray<int> roads)
        {
            // One slot per neighbour, reused for every road; GetConnecting overwrites all eight
            // slots each time.
            IRoadUser[] connecting = new IRoadUser[8];
            for (int i = 0; i < roads.Count; i++)
            {
                int index = roads[i];
                GetConnecting(items[index].tile, connecting, items, roads);
                byte direction = 0;
                // The direction output is not used; only the variation picks the ground sprite.
                RoadUser.RoadVariation variation = RoadUser.GetVariationAndDirection(connecting, ref direction);
                RoadSpriteEntity entity = RoadUser.GetSprite((RoadEntity)items[index].entity, variation);
                items.Items[index].sprite = entity.Ground;
            }
        }

        /// <summary>
        /// Fills the slots in the order top-left, top, top-right, left, right, bottom-left, bottom,
        /// bottom-right.
        /// </summary>
        private void GetConnecting(TileUser tile, IRoadUser[] connecting, GrowArray<BuildItemSettings> items, GrowArray<int> roads)
        {
            connecting[0] = GetConnecting(tile.ConnectionTopLeft, items, roads);
            connecting[1] = GetConnecting(tile.ConnectionTop, items, roads);
            connecting[2] = GetConnecting(tile.ConnectionTopRight, items, roads);
            connecting[3] = GetConnecting(tile.ConnectionLeft, items, roads);
            connecting[4] = GetConnecting(tile.ConnectionRight, items, roads);
            connecting[5] = GetConnecting(tile.ConnectionBottomLeft, items, roads);
            connecting[6] = GetConnecting(tile.ConnectionBottom, items, roads);
            connecting[7] = GetConnecting(tile.ConnectionBottomRight, items, roads);
        }

        /// <summary>
        /// An existing road wins. A tile that is only queued in this replay counts as connected
        /// through a fresh RoadUser, so new roads join each other before they are built.
        /// </summary>
        private IRoadUser GetConnecting(TileUser tile, GrowArray<BuildItemSettings> items, GrowArray<int> roads)
        {
            IRoadUser existing = tile.GetRoadUser();
            if (existing != null)
                return existing;

            for (int i  = 0; i < roads.Count; i++)
            {
                if (items[roads[i]].tile == tile)
                    return new RoadUser();
            }

            return null;
        }

        private Vector3 Build(GrowArray<BuildItemSettings> items)
        {
            // Tips are blocked only while the build mode is constructed, because the constructors
            // add their control hints to build_cost_ui.
            Main.World.build_data.build_cost_ui.block_tips = true;
            // Pending build state is invalidated before and after each replay, so items from one
            // group do not carry over into another.
            Main.World.build_data.Invalidate(Main.World.build_data.Build_id);
            IBuildMode build = null;

            if (items[0].entity is RailsEntity rails)
            {
                build = new BuildRails(Main.World.build_data, rails);
            }
            else if (items[0].entity is RailSignalEntity signal)
            {
                build = new BuildRailSignal(Main.World.build_data, signal);
            }
            else if (items[0].entity is WagonEntity wagon)
            {
                build = new BuildTrain(Main.World.build_data, wagon);
            }
            else if (items[0].entity is StationEntity station)
            {
                build = new BuildStation(Main.World.build_data, station);
            }
            else if (items[0].entity is StationPlatformEntity station_platform)
            {
                build = new BuildStationPlatform(Main.World.build_data, station_platform);
            }
            else if (items[0].entity is BridgeEntity bridge)
            {
                build = new BuildBridge(Main.World.build_data, bridge);
            }

            Main.World.build_data.build_cost_ui.block_tips = false;

            if (build == null)
                return Vector3.Zero;

            // Wagons go one at a time. The first is validated and, when no live train results,
            // applied to create one. Each later wagon is then validated and applied with that
            // train set on the build mode.
            if (items[0].entity is WagonEntity)
            {
                Main.World.build_data.Items.Add(items[0]);
                build.ValidateItems();

                last_train = ((BuildTrain)build).train;
                if (last_train == null || last_train.destroyed)
                {
                    build.Apply();
                    last_train = ((BuildTrain)build).train;

                    if (last_train != null && items.Count > 0)
                    {
                        ((BuildTrain)build).train = last_train;
                        for (int i = 1; i < items.Count; i++)
                        {
                            Main.World.build_data.Items.Clear();
                            Main.World.build_data.Items.Add(items[i]);
                            build.ValidateItems();
                            build.Apply();
                        }
                    }
                }

                Main.World.build_data.Invalidate(Main.World.build_data.Build_id);
                // Returns the first wagon's position.
                return items[0].position;
            }

            Main.World.build_data.Items.Add(items);
            build.ValidateItems();
            build.Apply();

            Main.World.build_data.Invalidate(Main.World.build_data.Build_id);

            // Sums the positions of non-dummy items and divides by the full item count.
            Vector3 position = default;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].dummy == false)
                    position += items[i].position;
            }

            return position / items.Count;
        }

        private Vector3 Remove(GrowArray<BuildItemSettings> items)
        {
            Main.World.build_data.build_cost_ui.block_tips = true;
            // Build data is switched into remove mode before validation. Only rail signals have a
            // removal mode here; any other entity returns Vector3.Zero.
            Main.World.build_data.Remove_mode = true;
            Main.World.build_data.Invalidate(Main.World.build_data.Build_id);
            IBuildMode build = null;

            if (items[0].entity is RailSignalEntity signal)
            {
                build = new RemoveRailSignal(Main.World.build_data);
            }

            Main.World.build_data.build_cost_ui.block_tips = false;

            if (build == null)
                return Vector3.Zero;

            Main.World.build_data.Remove_items.Add(items);
            build.ValidateItems();
            build.Apply();

            Main.World.build_data.Invalidate(Main.World.build_data.Build_id);

            Vector3 position = default;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].dummy == false)
                    position += items[i].position;
            }

            return position / items.Count;
        }
    }
}
