/*
 * A road tile that belongs to a city, factory, distribution center or the warehouse. The parent is
 * encoded in Id_parent, and the road registers itself in that parent's road list and walker-node
 * network. Each frame it draws a sprite chosen from its variation and direction. Those two values
 * come from the eight neighbouring tiles, where only roads with the same parent and the same
 * entity count as neighbours. It keeps the global and per-city road "Built" counters in step
 * across create, upgrade and destroy. It also saves and loads itself, and an extension class
 * answers lookups against the per-road service, station and storage lists.
 */
using System;
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.City;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.Walkers;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// World user for one road tile. It also acts as its own collision source, a selectable object
    /// and an IRoadUser, so neighbouring roads and RoadInfoFinder can query it.
    /// </summary>
    public class RoadUser : WorldUser, ICollisionCheckUser, ICollisionCheck, IRoadUser, ISelectable, IWorldUserInfo
    {
        public RoadEntity Entity { get; private set; }
        /// <summary>
        /// Parent key split into ranges: 0..999 is a city index, 1000..999999 is a factory index
        /// plus 1000, 1000000 and above is a distributor index plus 1000000, and int.MaxValue is
        /// the warehouse. Negative means no parent.
        /// </summary>
        public int Id_parent { get; internal set; }
        public GrowArray<ServiceRoadInfo> Services { get; private set; }
        public GrowArray<StationRoadInfo> Stations { get; private set; }
        public GrowArray<StorageRoadInfo> Storage { get; private set; }

        /// <summary>
        /// The four Is_* ranges never overlap, so at most one is true. For a negative Id_parent all
        /// four are false.
        /// </summary>
        public bool Is_city => Id_parent >= 0 && Id_parent < 1000;
        public bool Is_factory => Id_parent >= 1000 && Id_parent < 1000000;
        public bool Is_distributor => Id_parent >= 1000000 && Id_parent != int.MaxValue;
        public bool Is_warehouse => Id_parent == int.MaxValue;

        /// <summary>
        /// Index properties subtract the range base. For example, Id_parent 1005 resolves to
        /// factories[5], and 1000002 resolves to distributors[2]. Read only the one matching the
        /// Is_* check, or the index is out of range.
        /// </summary>
        public CityHallUser City => Main.World.cities[Id_parent];
        public FactoryUser Factory => Main.World.factories[Id_parent - 1000];
        public DistributionCenterUser Distributor => Main.World.distributors[Id_parent - 1000000];
        public WarehouseUser Warehouse => Main.World.warehouse;

        public bool Needs_connection => true;
        /// <summary>
        /// The world user that selection treats as this road's owner. Selection compares it with
        /// Main.World.selected.User_parent to decide which roads show influence tint.
        /// </summary>
        public WorldUser Get_select_user
        {
            get
            {
                // Any non-negative id that is not a city, factory or distributor falls through to
                // the warehouse.
                if (Id_parent < 0)
                    return null;
                else if (Is_city)
                    return City;
                else if (Is_factory)
                    return Factory;
                else if (Is_distributor)
                    return Distributor;
                else return Warehouse;
            }
        }

        /// <summary>
        /// Every road reuses the collision shape from StationPlatformEntity instead of its own.
        /// </summary>
        public ICollision Collision => StationPlatformEntity.Collision;

        public RoadVariation Variation => variation;
        public byte Direction => direction;
        public override EntityWithCost Cost_entity => Entity;
        /// <summary>
        /// Assumes Entity.Tile_replace is a TileEntity; the cast throws otherwise.
        /// </summary>
        public override TileEntity Get_tile_entity => (TileEntity)Entity.Tile_replace;
        public float Range_factor => Entity.Range_factor;
        public bool Connects
        {
            get => connects;
            set => connects = value;
        }

        /// <summary>
        /// Index of this road inside the parent's Roads collection, used by DoDestroy to remove it.
        /// It is set to -1 once removed.
        /// </summary>
        internal int id_road;
        private RoadVariation variation;
        private byte direction;
        /// <summary>
        /// Walking node in the parent's walker network. It stays null until GenerateNode succeeds,
        /// and every use is null-checked.
        /// </summary>
        private WalkingNode node;
        public CollisionPosition collision_position;
        /// <summary>
        /// False makes the road draw and tooltip a connection-problem icon.
        /// </summary>
        private bool connects;

        /// <summary>
        /// Declaration order matters: ChangeDirection compares with Fill, so only Straight, Cross,
        /// Single and Fill can be rotated manually.
        /// </summary>
        public enum RoadVariation : byte
        {
            Straight,
            Cross,
            Single,
            Fill,
            Corner,
            T,
            End
        }

        /// <summary>
        /// Parameterless form leaves the road parentless (-1). Entity and the info arrays are
        /// assigned later by SetData.
        /// </summary>
        public RoadUser()
        {
            Id_parent = -1;
        }

        /// <summary>
        /// Registers the road in the matching parent's Roads collection and keeps the returned
        /// index. If no Is_* range matches, id_road stays 0 and nothing is registered.
        /// </summary>
        public RoadUser(TileUser tile, BuildItemSettings settings, int id_parent) : base(tile.Position, tile)
        {
            Id_parent = id_parent;
            Entity = (RoadEntity)settings.entity;
            if (Is_city)
                id_road = City.Roads.Add(this);
            else if (Is_factory)
                id_road = Factory.Settings.Roads.Add(this);
            else if (Is_distributor)
                id_road = Distributor.Roads.Add(this);
            else if (Is_warehouse)
                id_road = Warehouse.Roads.Add(this);

            // Capacity-1 arrays that RoadInfoFinder fills with the buildings this road serves.
            // They are recreated empty on load.
            Services = new GrowArray<ServiceRoadInfo>(1);
            Stations = new GrowArray<StationRoadInfo>(1);
            Storage = new GrowArray<StorageRoadInfo>(1);

            // Keeps only the low byte of the settings direction. For example, 257 becomes 1.
            direction = (byte)((settings.direction) % 256);
        }

        /// <summary>
        /// Normal-mode draw: sprite and optional lights at the tile's screen position, then problem
        /// icon, ambience sound and city state sampling.
        /// </summary>
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 screen = camera.WorldToScreen(tile.Position);
            var draw = GetSprite();
            draw.Draw(layers, screen, Color.White, camera.Zoom, 0f, DrawFlag.None);
            if (draw.Has_lights())
                draw.DrawLights(layers, screen, tile.Variation, camera.Zoom, 0f, DrawFlag.None);

            // Unconnected roads draw the connection warning on top of the sprite, so it comes
            // after the sprite.
            if (!connects)
                WorldProblemIcons.Connection(this, camera, layers);
            
            if (Entity.Ambience.Entity != null)
                layers.sound_list.AddAmbience(Entity.Ambience.Entity.id, Entity.Ambience_strength);

            // City roads add 35 to the sample slot of their city's state tile in every drawn
            // frame.
            if (Is_city)
                layers.state_samples_stack[((CityHallEntity)City.entity).State_tile.Id] += 35;
        }

        /// <summary>
        /// Build-mode draw. It dims the road and tints it with an influence or upgrade colour
        /// depending on the active build tool.
        /// </summary>
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Color upgrade_color = Color.Transparent;
            Vector2 screen = camera.WorldToScreen(tile.Position);
            var draw = GetSprite();
            // Upgrade tool on a city road. The upgrade icon appears only if an upgrade entity
            // exists, it is unlocked globally (or edit mode is on), and it is also unlocked in
            // this city's own threshold.
            if (build_id == BuildID.Upgrade && !Main.World.build_data.Remove_mode && Is_city)
            {
                if (Entity.Upgrade.Entity != null && (Main.World.edit_mode || Main.World.threshold.Roads[Entity.Upgrade.Entity.Threshold_id].Unlocked)
                     && City.Threshold.Roads[Entity.Upgrade.Entity.Threshold_id].Unlocked)
                    WorldProblemIcons.Upgrade(this, camera, layers);

                upgrade_color = BuildData.Color_world_not_important;
            }
            else if (!Main.World.build_data.Remove_mode && Main.World.selected.User_parent == Get_select_user)
            {
                // Starts at -1 so a tool without a matching branch never produces a positive tint.
                float strength = -1;
                // The branches are checked in order. A selected factory parent uses storage
                // strength for every tool except ServiceBuilding, before the residential, road and
                // commercial cases are reached.
                if (build_id == BuildID.ServiceBuilding)
                {
                    ServiceBuildingEntity service_entity = (ServiceBuildingEntity)(object)Main.World.build_data.entity;
                    strength = GetServiceStrength(service_entity.Service.Entity);
                }
                else if (Main.World.selected.User_parent is FactoryUser)
                    strength = GetStorageStrength();
                else if (build_id == BuildID.ResidentialBuilding || build_id == BuildID.Road
                    || build_id == BuildID.Bridge)
                {
                    strength = GetStationsStrength();
                }
                else if (build_id == BuildID.CommercialBuilding || build_id == BuildID.CityStorage)
                {
                    strength = GetStorageStrength();
                }

                // Any positive summed strength gives the same positive colour; the amount does not
                // change the tint.
                if (strength > 0)
                    upgrade_color = BuildData.Color_world_influence_positive;
            }

            // The base sprite is always drawn with the not-important colour. Transparent in
            // upgrade_color means no second visualization pass.
            draw.DrawBuildMode(layers, screen, BuildData.Color_world_not_important, camera.Zoom, 0, DrawFlag.None);
            if (upgrade_color != Color.Transparent)
                draw.DrawVisualization(layers, screen, upgrade_color, camera.Zoom, 0f);

            if (!connects)
                WorldProblemIcons.Connection(this, camera, layers);
            
            if (Entity.Ambience.Entity != null)
                layers.sound_list.AddAmbience(Entity.Ambience.Entity.id, Entity.Ambience_strength);
        }

        /// <summary>
        /// Draws the walker node only if one exists, for example not before people are loaded.
        /// </summary>
        public void DrawWalkingNodes(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer)
        {
            node?.Draw(camera, layer);
        }

        /// <summary>
        /// Ghost preview uses the stored position rather than tile.Position and draws into layer
        /// index 2.
        /// </summary>
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            Vector2 screen = camera.WorldToScreen(position);
            GetSprite().DrawVisualization(layers[2], screen, color, camera.Zoom, 0f);
        }

        /// <summary>
        /// Draws a flat coloured quad one tile wide, centred on position, on the ground plane (Y =
        /// 0), using a Panel_empty sprite as texture.
        /// </summary>
        public override void DrawSelectionMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            var draw = GraphicsCollection.Panel_empty.draw_sprites[0];
            // With more than one sprite available, index 4 of Panel_empty is used instead of index
            // 0.
            if (GraphicsCollection.Panel_empty.draw_sprites.Length > 1)
                draw = GraphicsCollection.Panel_empty.draw_sprites[4];

            var vertices = new Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture[4];
            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            vertices[0].TextureCoordinate = draw.UV_top_left;
            vertices[1].TextureCoordinate = draw.UV_top_right;
            vertices[2].TextureCoordinate = draw.UV_bottom_left;
            vertices[3].TextureCoordinate = draw.UV_bottom_right;

            // Vertex order is top-left, top-right, bottom-left, bottom-right, matching the UV
            // order set above. The corners are position ±0.5 in X and Z.
            vertices[0].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z - 0.5f)), 0);
            vertices[1].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z - 0.5f)), 0);
            vertices[2].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z + 0.5f)), 0);
            vertices[3].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z + 0.5f)), 0);

            layer.Add(GraphicsCollection.Panel_empty.Texture, vertices);
        }

        /// <summary>
        /// Picks the sprite set for the current variation, then the concrete sprite for the tile's
        /// visual variation and direction.
        /// </summary>
        private DrawRoadSpriteEntity GetSprite() => GetSprite(Entity, variation).GetDrawSprite(tile.Variation, direction, ChunkDrawHelper.direction_sprite);

        /// <summary>
        /// Maps a variation to the matching sprite set on the entity. Returns null for values
        /// outside the enum.
        /// </summary>
        public static RoadSpriteEntity GetSprite(RoadEntity entity, RoadVariation variation)
        {
            switch (variation)
            {
                case RoadVariation.Straight: return entity.Straight;
                case RoadVariation.Corner: return entity.Corner;
                case RoadVariation.T: return entity.T;
                case RoadVariation.Cross: return entity.Cross;
                case RoadVariation.Single: return entity.Single;
                case RoadVariation.End: return entity.End;
                case RoadVariation.Fill: return entity.Fill;
                default: return null;
            }
        }

        /// <summary>
        /// Minimap shows the road as one flat colour taken from the entity.
        /// </summary>
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            DrawMapFlat(buffer, offset, length, Entity.Map_color);
        }

        public void DrawCollision(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            collision_position.Draw(camera, layer, color);
        }

        public void ShowTooltip()
        {
            if (!connects)
                ProblemTooltips.Connection(this);
        }

        /// <summary>
        /// Tear-down order: leave the parent's road list, drop the walker node, detach from tile
        /// and collision world, then undo the Built counters. Parent properties are null-checked
        /// here because the parent may already be gone.
        /// </summary>
        protected override void DoDestroy()
        {
            if (Is_city)
                City?.Roads.RemoveAt(id_road);
            else if (Is_factory)
                Factory?.Settings.Roads.RemoveAt(id_road);
            else if (Is_distributor)
                Distributor?.Roads.RemoveAt(id_road);
            else if (Is_warehouse)
                Warehouse?.Roads.RemoveAt(id_road);

            // id_road is cleared so the stale index is not reused.
            node?.Destroy();
            id_road = -1;

            tile.InvalidateGraphics();
            tile.RemoveUser(ref id);
            Chunk.World.collisions[1].Remove(collision_position);
            // Entity is captured before being nulled, because the counter update below still needs
            // its Threshold_id.
            var ent = Entity;
            Entity = null;
            // Dummy or missing entities were never counted in OnCreate, so there is nothing to
            // decrement.
            if (ent == null || ent.Dummy)
                return;
            // The global and city counters are changed under one lock on the global road
            // thresholds. OnCreate and Upgrade take the same lock.
            lock (Main.World.threshold.Roads)
            {
                Main.World.threshold.Roads[ent.Threshold_id].Built -= 1;
                if (Is_city && City != null)
                    City.Threshold.Roads[ent.Threshold_id].Built -= 1;
            }
        }

        /// <summary>
        /// Collision is registered for every road, even dummies. Graphics invalidation, Built
        /// counters and the walker node happen only for real entities with a parent.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            // Built from position, so base.OnCreate must run first to set the road's placement.
            collision_position = new CollisionPosition(position, Collision, this);
            Chunk.World.collisions[1].Add(collision_position);
            if (Entity.Dummy)
                return;
            tile.InvalidateGraphics();
            // Parentless roads (Id_parent -1) are not counted against any threshold and get no
            // walker node.
            if (Id_parent >= 0)
            {
                lock (Main.World.threshold.Roads)
                {
                    Main.World.threshold.Roads[Entity.Threshold_id].Built += 1;
                    if (Is_city)
                        City.Threshold.Roads[Entity.Threshold_id].Built += 1;
                }
                GenerateNode();
            }
        }

        /// <summary>
        /// Creates the walker node at most once, and only after people data is loaded, so it can be
        /// called again later to fill a missing node. 0.6f is passed to every parent type alike.
        /// </summary>
        public void GenerateNode()
        {
            if (node == null && GameSettings.People_loaded)
            {
                if (Is_city)
                    node = City.walker_nodes.Add(this, 0.6f, position);
                else if (Is_factory)
                    node = Factory.walker_nodes.Add(this, 0.6f, position);
                else if (Is_distributor)
                    node = Distributor.walker_nodes.Add(this, 0.6f, position);
                else if (Is_warehouse)
                    node = Warehouse.walker_nodes.Add(this, 0.6f, position);
            }
        }

        /// <summary>
        /// Swaps the road to a new entity in place. It defaults to the current entity's configured
        /// upgrade and does nothing if there is none or the chunk refuses building.
        /// </summary>
        public void Upgrade(RoadEntity upgrade = null)
        {
            // An explicit argument wins; otherwise Entity.Upgrade.Entity is used.
            upgrade = upgrade ?? Entity.Upgrade.Entity;
            if (upgrade == null || !tile.CanChunkBuild())
                return;
            // Old entity's counters are decremented first, because its Threshold_id may differ
            // from the upgrade's.
            lock (Main.World.threshold.Roads)
            {
                Main.World.threshold.Roads[Entity.Threshold_id].Built -= 1;
                if (Is_city)
                    City.Threshold.Roads[Entity.Threshold_id].Built -= 1;
            }

            // Upkeep and refund use the old Entity, so they must run before Entity is reassigned.
            // Build cost and upkeep then apply to the new one.
            Entity.RemoveWorldUpkeep();
            ApplyRemoveCost();
            Entity = upgrade;
            Entity.AddWorldUpkeep();
            tile.GetChunk().Redraw_map = true;
            tile.InvalidateGraphics();
            ApplyBuildCost();

            // Counts the road under the new entity's threshold, mirroring the decrement above.
            lock (Main.World.threshold.Roads)
            {
                Main.World.threshold.Roads[Entity.Threshold_id].Built += 1;
                if (Is_city)
                    City.Threshold.Roads[Entity.Threshold_id].Built += 1;
            }
        }

        /// <summary>
        /// A road is invalid only when its entity is a dummy, for example one created in SetData
        /// after a failed entity lookup.
        /// </summary>
        public override bool CheckIfValid()
        {
            return !Entity.Dummy;
        }

        /// <summary>
        /// Asks RoadInfoFinder to refresh building info through each of the four orthogonal
        /// neighbour tiles. Diagonals are not included.
        /// </summary>
        public void InvalidateBuildings()
        {
            RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionLeft);
            RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionRight);
            RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionTop);
            RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionBottom);
        }

        /// <summary>
        /// Feeds this road and each orthogonal neighbour tile to the finder so it can collect
        /// connected buildings.
        /// </summary>
        public void GatherData(RoadInfoFinder finder)
        {
            finder.TryAdd(this, tile.ConnectionLeft);
            finder.TryAdd(this, tile.ConnectionRight);
            finder.TryAdd(this, tile.ConnectionTop);
            finder.TryAdd(this, tile.ConnectionBottom);
        }

        /// <summary>
        /// Offers this road to the buildings on the four orthogonal tiles, scaled by the entity's
        /// range factor. TryRemove reverses it.
        /// </summary>
        public void TryAdd(RoadInfoFinder finder)
        {
            finder.TryAdd(tile.ConnectionLeft, this, Range_factor);
            finder.TryAdd(tile.ConnectionRight, this, Range_factor);
            finder.TryAdd(tile.ConnectionTop, this, Range_factor);
            finder.TryAdd(tile.ConnectionBottom, this, Range_factor);
        }

        public void TryRemove(RoadInfoFinder finder)
        {
            finder.TryRemove(tile.ConnectionLeft, this);
            finder.TryRemove(tile.ConnectionRight, this);
            finder.TryRemove(tile.ConnectionTop, this);
            finder.TryRemove(tile.ConnectionBottom, this);
        }

        public override ContextTemplate GetContextControl() => new RoadContext(this);

        /// <summary>
        /// Collects the eight neighbours in row order: indices 0-2 top row, 3 left, 4 right, 5-7
        /// bottom row. Only same-parent, same-entity roads count.
        /// </summary>
        public void GetVariationAndDirection()
        {
            var roads = new IRoadUser[] 
            {
                GetRoadUser(tile.ConnectionTopLeft),
                GetRoadUser(tile.ConnectionTop),
                GetRoadUser(tile.ConnectionTopRight),
                GetRoadUser(tile.ConnectionLeft),
                GetRoadUser(tile.ConnectionRight),
                GetRoadUser(tile.ConnectionBottomLeft),
                GetRoadUser(tile.ConnectionBottom),
                GetRoadUser(tile.ConnectionBottomRight)
            };
            // Direction is passed by ref, so straight roads can keep their current orientation
            // when it already fits.
            variation = GetVariationAndDirection(roads, ref direction);
        }

        /// <summary>
        /// Decides the sprite shape from the orthogonal neighbours that remain after the Get*
        /// helpers drop sides that are part of a filled block. For example, only left and top
        /// connected gives count 2 and Corner direction 1; left, right and bottom gives T direction
        /// 3.
        /// </summary>
        public static RoadVariation GetVariationAndDirection(IRoadUser[] connecting, ref byte direction)
        {
            byte count = 0;
            var left = GetConnectionLeft(connecting, ref count);
            var top = GetConnectionTop(connecting, ref count);
            var right = GetConnectionRight(connecting, ref count);
            var bottom = GetConnectionBottom(connecting, ref count);
            // Exactly two sides: either a straight pair (left-right or top-bottom) or one of four
            // corners.
            if (count == 2)
                if (left != null)
                    if (right != null)
                    {
                        direction = StraightChangeDirection(direction, 1);
                        return RoadVariation.Straight;
                    }
                    else if (top != null)
                    {
                        direction = 1;
                        return RoadVariation.Corner;
                    }
                    else
                    {
                        direction = 0;
                        return RoadVariation.Corner;
                    }
                else
                    if (right != null)
                        if (top != null)
                        {
                            direction = 2;
                            return RoadVariation.Corner;
                        }
                        else
                        {
                            direction = 3;
                            return RoadVariation.Corner;
                        }
                    else
                    {
                        // Only top and bottom are left here, so the straight road must have even
                        // parity.
                        direction = StraightChangeDirection(direction, 0);
                        return RoadVariation.Straight;
                    }

            else if (count == 4)
                return RoadVariation.Cross;
            else if (count == 3)
            {
                // Three sides: the missing side decides the T direction. With left and right
                // present, a missing top gives 3 and a missing bottom gives 1.
                if (left != null && right != null)
                    if (bottom != null)
                        direction = 3;
                    else
                        direction = 1;

                else if (left != null)
                    direction = 0;
                else direction = 2;
                return RoadVariation.T;
            }
            else if (count == 1)
            {
                // One side: a dead end whose direction depends on which neighbour it joins. With
                // zero counted sides the road is Fill if a top neighbour exists but was dropped,
                // otherwise Single.
                if (left != null)
                    direction = 1;
                else if (right != null)
                    direction = 3;
                else if (top != null)
                    direction = 2;
                else if (bottom != null)
                    direction = 0;
                return RoadVariation.End;
            }
            else if (connecting[1] != null)
                return RoadVariation.Fill;
            else return RoadVariation.Single;
        }

        /// <summary>
        /// Keeps the current direction when its parity already matches the target axis, otherwise
        /// snaps to the target. For example, direction 2 with target 0 stays 2, and direction 3
        /// with target 0 becomes 0.
        /// </summary>
        private static byte StraightChangeDirection(byte direction, byte target)
        {
            if (direction % 2 == target)
                return direction;
            return target;
        }

        /// <summary>
        /// Counts the left neighbour unless top-left, bottom-left, top and bottom are all roads
        /// too. In that case the left edge is inside a filled block and is ignored. The other three
        /// helpers apply the same rule to their own side.
        /// </summary>
        private static IRoadUser GetConnectionLeft(IRoadUser[] roads, ref byte count)
        {
            if (roads[3] != null)
            {
                // Indices 0, 5, 1, 6 are top-left, bottom-left, top and bottom in the neighbour
                // array.
                if (roads[0] != null
                    && roads[5] != null
                    && roads[1] != null
                    && roads[6] != null)
                    return null;
                count++;
                return roads[3];
            }
            return null;
        }

        private static IRoadUser GetConnectionTop(IRoadUser[] roads, ref byte count)
        {
            if (roads[1] != null)
            {
                if (roads[0] != null
                    && roads[2] != null
                    && roads[3] != null
                    && roads[4] != null)
                    return null;
                count++;
                return roads[1];
            }
            return null;
        }

        private static IRoadUser GetConnectionRight(IRoadUser[] roads, ref byte count)
        {
            if (roads[4] != null)
            {
                if (roads[2] != null
                    && roads[7] != null
                    && roads[1] != null
                    && roads[6] != null)
                    return null;
                count++;
                return roads[4];
            }
            return null;
        }

        private static IRoadUser GetConnectionBottom(IRoadUser[] roads, ref byte count)
        {
            if (roads[6] != null)
            {
                if (roads[5] != null
                    && roads[7] != null
                    && roads[3] != null
                    && roads[4] != null)
                    return null;
                count++;
                return roads[6];
            }
            return null;
        }

        private IRoadUser GetRoadUser(TileUser tile) => GetRoadUser(tile, this);

        /// <summary>
        /// A tile counts as a connected road only if its road has the same Id_parent and the same
        /// Entity. So two road types, or roads of different parents, never join visually.
        /// </summary>
        public static IRoadUser GetRoadUser(TileUser tile, IRoadUser road)
        {
            var user = tile.GetRoadUser();
            if (user != null && user.Id_parent == road.Id_parent && user.Entity == road.Entity)
                return user;
            return null;
        }

        /// <summary>
        /// Manual rotation. Straight roads toggle between 0↔2 or 1↔3, keeping their axis. Cross,
        /// Single and Fill cycle through 0..3. Corner, T and End are fixed by their neighbours.
        /// </summary>
        public void ChangeDirection(bool positive)
        {
            if (variation > RoadVariation.Fill)
                return;
            else if (variation == RoadVariation.Straight)
                direction = (byte)((direction + 2) % 4);
            else
            {
                if (positive)
                    direction = (byte)(direction == 3 ? 0 : direction + 1);
                else direction = (byte)(direction == 0 ? 3 : direction - 1);
            }
        }

        /// <summary>
        /// Sets the tile's visual variation. Values above 0 are reduced modulo 256; zero or
        /// negative input becomes 255.
        /// </summary>
        public void ChangeVariation(int variation)
        {
            if (variation > 0)
                tile.SetVariation((byte)(variation % 256));
            else tile.SetVariation(255);
        }

        /// <summary>
        /// Direction is wrapped into 0..3. For example, 6 becomes 2.
        /// </summary>
        public void ForceChangeDirection(byte direction)
        {
            this.direction = (byte)(direction % 4);
        }

        public void ForceChangeRoadVariation(RoadVariation variation)
        {
            this.variation = variation;
        }

        public override void UpdateControl()
        {
            // Only one key action per update. Rotate-left has priority, then rotate-right, then
            // the variation change.
            if (Main.keys.RotateLeft(KeyState.Pressed))
                ChangeDirection(true);
            else if (Main.keys.RotateRight(KeyState.Pressed))
                ChangeDirection(false);
            else if (Main.keys.ChangeVariation(KeyState.Pressed))
                ChangeVariation(tile.Variation + 1);
        }

        /// <summary>
        /// Sums strength over every service entry of the given service type, so two buildings of
        /// that service on this road add up.
        /// </summary>
        public float GetServiceStrength(ServiceEntity service)
        {
            float str = 0;
            for (int i = 0; i < Services.Count; i++)
                if (Services[i].Service == service)
                    str += Services[i].Strength;
            return str;
        }

        public float GetStationsStrength()
        {
            float str = 0;
            for (int i = 0; i < Stations.Count; i++)
                str += Stations[i].Strength;
            return str;
        }

        /// <summary>
        /// Only storages with free space above zero contribute, so full storages give no positive
        /// tint in build mode.
        /// </summary>
        public float GetStorageStrength()
        {
            float str = 0;
            for (int i = 0; i < Storage.Count; i++)
            {
                if (Storage[i].User.Free > 0)
                    str += Storage[i].Strength;
            }
            return str;
        }

        /// <summary>
        /// Each parent type needs its own world limitation flag plus the base check. Distributor
        /// roads also can't be destroyed while a ScenarioSystem tutorial is active.
        /// </summary>
        public override bool CanDestroy()
        {
            if (Is_warehouse)
                return Main.World.Limitations.D_warehouse && base.CanDestroy();
            else if (Is_distributor)
                return Main.World.Limitations.D_stations && base.CanDestroy() && !(Main.World.Tutorial is ScenarioSystem);
            else if (Is_city)
                return Main.World.Limitations.D_city && base.CanDestroy();
            else if (Is_factory)
                return Main.World.Limitations.D_factories && base.CanDestroy();
            return base.CanDestroy();
        }

        #region IO

        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // A fixed leading byte is written first. SetData starts reading at the X coordinate,
            // so the fields after this byte must keep the same order.
            stream += (byte)8;
            stream += position.X;
            stream += position.Z;
            // The entity is stored as the value the header's AddEntity returns, and is read back
            // through header.GetEntity.
            stream += header.AddEntity(Entity);
            stream += direction;
        }

        /// <summary>
        /// Rebuilds position, entity and direction, and recreates empty info arrays. Id_parent and
        /// variation are not part of this data.
        /// </summary>
        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // C# evaluates arguments left to right, so X is read before Z, matching GetData.
            position = new Vector3(stream, 0, stream);
            Entity = header.GetEntity<RoadEntity>(stream);
            direction = stream;
            Services = new GrowArray<ServiceRoadInfo>(1);
            Stations = new GrowArray<StationRoadInfo>(1);
            Storage = new GrowArray<StorageRoadInfo>(1);
            // If the saved entity can't be resolved, a new RoadEntity(true) is used so Entity is
            // never null after loading. CheckIfValid then reports the road as invalid if that
            // entity is a dummy.
            if (Entity == null)
                Entity = new RoadEntity(true);
        }

        #endregion
    }

    /// <summary>
    /// Linear lookups over an IRoadUser's service, station and storage info lists. Each returns
    /// false or 0 when nothing matches.
    /// </summary>
    public static class RoadUserExtension
    {
        /// <summary>
        /// Matches on service type. Entries whose user has an X position of exactly 0 are skipped.
        /// </summary>
        public static bool GetService(this IRoadUser road, ServiceEntity entity)
        {
            for (int i = 0; i < road.Services.Count; i++)
                if (road.Services[i].User.position.X != 0 && road.Services[i].Service == entity)
                    return true;
            return false;
        }

        public static bool GetService(this IRoadUser road, ServiceBuildingUser user)
        {
            for (int i = 0; i < road.Services.Count; i++)
                if (road.Services[i].User == user)
                    return true;
            return false;
        }

        /// <summary>
        /// Each lookup below matches on the user reference, so only that exact building instance
        /// counts.
        /// </summary>
        public static bool GetStorage(this IRoadUser road, CityStorageUser user)
        {
            for (int i = 0; i < road.Storage.Count; i++)
                if (road.Storage[i].User == user)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first matching entry's strength and does not sum duplicates, unlike
        /// RoadUser.GetServiceStrength.
        /// </summary>
        public static float GetServiceStrength(this IRoadUser road, ServiceBuildingUser user)
        {
            for (int i = 0; i < road.Services.Count; i++)
                if (road.Services[i].User == user)
                    return road.Services[i].Strength;
            return 0;
        }

        public static float GetStationStrength(this IRoadUser road, StationUser user)
        {
            for (int i = 0; i < road.Stations.Count; i++)
                if (road.Stations[i].User == user)
                    return road.Stations[i].Strength;
            return 0;
        }

        /// <summary>
        /// Returns strength whether or not the storage has free space, unlike
        /// RoadUser.GetStorageStrength.
        /// </summary>
        public static float GetStorageStrength(this IRoadUser road, IStorage user)
        {
            for (int i = 0; i < road.Storage.Count; i++)
                if (road.Storage[i].User == user)
                    return road.Storage[i].Strength;
            return 0;
        }

        /// <summary>
        /// Counts only storages with free space above zero.
        /// </summary>
        public static int GetStorageCount(this IRoadUser road)
        {
            int r = 0;
            for (int i = 0; i < road.Storage.Count; i++)
            {
                if (road.Storage[i].User.Free > 0)
                    r++;
            }
            return r;
        }
    }
}
