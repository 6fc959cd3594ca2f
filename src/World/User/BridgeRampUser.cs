/*
 * Represents one end ramp of a bridge span and links it to the rest of the bridge through a shared
 * BridgeData that holds ramp_start, ramp_end, the middle bridges and the owning Parent. Drawing
 * stacks the ramp sprites, an optional water mask and a road sprite oriented by road_direction.
 * Ghost and selection drawing go through ramp_start, which forwards to the other pieces. For road
 * info spreading, the two ramps treat each other as direct neighbours, with range divided across
 * the span, alongside the four orthogonal tile connections. OnCreate locks the tile and registers
 * collision; DoDestroy undoes both and destroys the shared bridge data. Saving writes a type code,
 * X, Z, an entity index and Direction, and loading reads them back in that order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.City;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Walkers;

namespace Sweet_Transit.World.User;

public class BridgeRampUser : WorldUser, ICollisionCheckUser, IRoadUser
{
    /// <summary>
    /// Supplies the ramp sprites, the road entity, Range_factor, the map colour and the tile
    /// replacement.
    /// </summary>
    public BridgeEntity entity;
    /// <summary>
    /// Shared by every piece of one bridge and may be null. Id_parent, Connects, Get_user,
    /// DrawGhost and CanDestroy handle null; the other members read it directly.
    /// </summary>
    public BridgeData data;

    /// <summary>
    /// Created in OnCreate and added to collisions[1]; DoDestroy removes the same instance.
    /// </summary>
    public CollisionPosition collision_position;

    /// <summary>
    /// Walking nodes built once by SetEntrances from the parent's walker nodes. This stays null
    /// when the parent is none of the handled types, and DrawWalkingNodes and ClearEntrances then
    /// do nothing.
    /// </summary>
    public WalkingNode[] entrances;

    /// <summary>
    /// Rotation of the road sprite, kept in 0..3. It is separate from Direction, which orients the
    /// ramp sprites.
    /// </summary>
    private byte road_direction;

    #region PROPERTIES

    /// <summary>
    /// The road interface sees road_direction, not the ramp's Direction.
    /// </summary>
    byte IRoadUser.Direction => road_direction;

    public int Direction { get; private set; }
    public GrowArray<ServiceRoadInfo> Services { get; private set; }
    public GrowArray<StationRoadInfo> Stations { get; private set; }
    public GrowArray<StorageRoadInfo> Storage { get; private set; }
    public RoadUser.RoadVariation Variation { get; private set; }
    public float Range_factor => entity.Range_factor;
    public ICollision Collision => BridgeEntity.Collision;
    public Color Map_color => entity.Map_color;
    public bool Is_city => Id_parent >= 0 && Id_parent < 1000;
    public bool Is_factory => Id_parent >= 1000 && Id_parent != int.MaxValue;
    public bool Is_warehouse => Id_parent == int.MaxValue;
    /// <summary>
    /// Packs the parent kind into one integer. A city keeps its Global_id, a factory gets +1000, a
    /// distribution center +1000000 and a station int.MinValue + 100 + id. Example: a factory with
    /// Global_id 3 gives 1003, so Is_factory is true and Factory reads factories[1003 - 1000] =
    /// factories[3].
    /// </summary>
    public int Id_parent
    {
        get
        {
            // With no bridge data, none of Is_city, Is_factory or Is_warehouse is true.
            if (data == null)
                return int.MinValue;

            if (data.Parent is CityHallUser city)
                return city.Global_id;
            else if (data.Parent is FactoryUser factory)
                return factory.Global_id + 1000;
            else if (data.Parent is DistributionCenterUser distribution_center)
                return distribution_center.Global_id + 1000000;
            else if (data.Parent is StationUser station)
                return int.MinValue + 100 + station.Global_id;
            // Any parent not matched above falls through to int.MaxValue, the value Is_warehouse
            // tests.
            return int.MaxValue;
        }
    }
    /// <summary>
    /// City and Factory index by the encoded id, so they only make sense when Is_city or Is_factory
    /// holds.
    /// </summary>
    public CityHallUser City => Main.World.cities[Id_parent];
    public FactoryUser Factory => Main.World.factories[Id_parent - 1000];
    public WarehouseUser Warehouse => Main.World.warehouse;
    public override EntityWithCost Cost_entity => entity;
    /// <summary>
    /// Every piece of a bridge reports ramp_start, so the whole bridge acts as one user; a ramp
    /// with no data reports itself.
    /// </summary>
    public override WorldUser Get_user => data != null ? data.ramp_start : this;
    public WorldUser Get_select_user => data?.Parent.Get_select_user;
    public override TileEntity Get_tile_entity => entity.Tile_replace;
    /// <summary>
    /// With no data the ramp counts as connected, so no problem icon shows. The setter needs data
    /// to be set.
    /// </summary>
    public bool Connects { get => data == null || data.connects; set => data.connects = value; }
    public bool Needs_connection => true;
    RoadEntity IRoadUser.Entity => entity.Road.Entity;

    #endregion

    #region CONSTRUCTOR

    public BridgeRampUser() { }

    /// <summary>
    /// settings.entity must be a BridgeEntity, or the cast throws.
    /// </summary>
    public BridgeRampUser(BuildItemSettings settings, BridgeData data) : base(settings.position, settings.tile)
    {
        entity = (BridgeEntity)settings.entity;
        Direction = settings.direction;
        this.data = data;
    }

    #endregion

    #region DRAW

    protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
    {
        layers.has_bridge = true;

        // Get screen position
        Vector2 screen_position = camera.WorldToScreen(position);

        // Draw ramp
        if (entity.Ramp_bottom != null)
        {
            // The bottom, top and front sprites all use the same layer arguments. Only the top
            // uses DrawFlag.Bridge, and lights are drawn only for sprites that have them.
            IDrawSpriteEntity spr_ramp_bottom = entity.Ramp_bottom.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            spr_ramp_bottom.Draw(layers, screen_position, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.None);
            if (spr_ramp_bottom.Has_lights)
                spr_ramp_bottom.DrawLights(layers, screen_position, 23, 8, tile.Variation, camera.Zoom, 0, DrawFlag.None);
        }
        if (entity.Ramp_top != null)
        {
            IDrawSpriteEntity spr_ramp_top = entity.Ramp_top.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            spr_ramp_top.Draw(layers, screen_position, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.Bridge);
            if (spr_ramp_top.Has_lights)
                spr_ramp_top.DrawLights(layers, screen_position, 23, 8, tile.Variation, camera.Zoom, 0, DrawFlag.Bridge);
        }
        if (entity.Ramp_front != null)
        {
            IDrawSpriteEntity spr_ramp_front = entity.Ramp_front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            spr_ramp_front.Draw(layers, screen_position, Color.White, 23, 8, 5, camera.Zoom, 0, DrawFlag.None);
            if (spr_ramp_front.Has_lights)
                spr_ramp_front.DrawLights(layers, screen_position, 23, 8, tile.Variation, camera.Zoom, 0, DrawFlag.None);
        }
        // The water mask goes on layers[10], and only when the tile in the t_bottom direction is
        // water.
        if (tile[ChunkDrawHelper.t_bottom].Is_water && entity.Ramp_water_mask != null)
            entity.Ramp_water_mask.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[10], screen_position, Color.White, camera.Zoom, 0, DrawFlag.None);

        // Check connection issue
        if (!Connects)
        {
            WorldProblemIcons.Connection(this, camera, layers);
        }

        // A bridge with no road entity draws no road, but the connection icon above has already
        // been drawn.
        if (entity.Road.Entity == null)
            return;

        // Draw road
        DrawRoadSpriteEntity spr_road = GetRoadSprite();
        // The road sprite depends on Variation and road_direction, so GetVariationAndDirection
        // must have run for the right shape.
        spr_road.Draw(layers, screen_position, Color.White, camera.Zoom, 0, DrawFlag.None);
        if (spr_road.Has_lights())
            spr_road.DrawLights(layers, screen_position, tile.Variation, camera.Zoom, 0, DrawFlag.None);
    }

    protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
    {
        layers.has_bridge = true;

        // Starts from the shared build-mode tint; city placement modes below can replace it.
        Color color = StructureUser.GetBuildModeColor(data.Parent as WorldUser, build_id, this);
        var screen_position = camera.WorldToScreen(position);

        // City work
        if (!Main.World.build_data.Remove_mode && Main.World.selected.User_parent == data.Parent && data.Parent is CityHallUser)
        {
            if (build_id == BuildID.ServiceBuilding)
            {
                // Assumes the build entity is a ServiceBuildingEntity whenever build_id is
                // ServiceBuilding.
                var service_building_entity = (ServiceBuildingEntity)Main.World.build_data.entity;

                color = BuildData.Color_world_influence_negative;

                // Check existing spot
                float strength = GetServiceStrength(service_building_entity.Service.Entity);
                // With zero strength the tint stays negative. Below 15 it lerps with t = (strength
                // + 5) / 15, so strength 4 gives t = 9/15 = 0.6. At 15 or more it is fully
                // positive.
                if (strength > 0)
                {
                    if (strength < 15)
                        color = STMG.Utility.ColorUtility.Lerp(color, BuildData.Color_world_influence_positive, (strength + 5) / 15);
                    else
                        color = BuildData.Color_world_influence_positive;
                }
            }
            else if (build_id == BuildID.ResidentialBuilding)
            {
                // Check for stations
                float strength = GetStationsStrength();

                // Station strength is the sum of all station entries, with no filter by type.
                color = BuildData.Color_world_influence_negative;

                // Check existing spot
                if (strength > 0)
                {
                    if (strength < 15)
                        color = STMG.Utility.ColorUtility.Lerp(color, BuildData.Color_world_influence_positive, (strength + 5) / 15);
                    else
                        color = BuildData.Color_world_influence_positive;
                }
            }
        }

        // In build mode every ramp sprite goes on layers[23] with the tint; lights and the water
        // mask are left out.
        SpriteEntity ramp = entity.Ramp_bottom;
        if (ramp != null)
            ramp.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[23], screen_position, color, camera.Zoom, 0, DrawFlag.None);

        SpriteEntity spr_ramp_top = entity.Ramp_top;
        if (spr_ramp_top != null)
            spr_ramp_top.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], screen_position, color, camera.Zoom, 0, DrawFlag.Bridge);

        SpriteEntity spr_ramp_front = entity.Ramp_front;
        if (spr_ramp_front != null)
            spr_ramp_front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], screen_position, color, camera.Zoom, 0, DrawFlag.None);

        // Connection problems
        if (!Connects)
        {
            WorldProblemIcons.Connection(this, camera, layers);
        }

        if (entity.Road.Entity == null)
            return;

        // Road
        GetRoadSprite()
            .DrawBuildMode(layers, screen_position, BuildData.Color_world_not_important, camera.Zoom, 0, DrawFlag.None);
    }

    public void DrawWalkingNodes(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
    {
        if (entrances != null)
            for (int i = 0; i < entrances.Length; i++)
                entrances[i].Draw(camera, layer);
    }

    /// <summary>
    /// Draws this ramp's own sprites on layers[2]. Only ramp_start then draws ramp_end and the
    /// middle pieces, so a whole bridge is drawn once.
    /// </summary>
    public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
    {
        var screen_position = camera.WorldToScreen(position);

        SpriteEntity spr_ramp_bottom = entity.Ramp_bottom;
        if (spr_ramp_bottom != null)
            spr_ramp_bottom.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[2], screen_position, color, camera.Zoom, 0, DrawFlag.None);

        SpriteEntity spr_ramp_top = entity.Ramp_top;
        if (spr_ramp_top != null)
            spr_ramp_top.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[2], screen_position, color, camera.Zoom, 0, DrawFlag.None);

        SpriteEntity spr_ramp_front = entity.Ramp_front;
        if (spr_ramp_front != null)
            spr_ramp_front.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite)
                .Draw(layers[2], screen_position, color, camera.Zoom, 0, DrawFlag.None);

        if (data == null || data.ramp_start != this)
            return;

        // ramp_end draws its own sprites and then stops at the check above, because its
        // data.ramp_start is not itself.
        data.ramp_end.DrawGhost(camera, layers, color);
        if (data.bridges != null)
            for (int i = 0; i < data.bridges.Length; i++)
                data.bridges[i].DrawGhost(camera, layers, color);
    }

    public void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
    {
        collision_position.Draw(camera, layer, color);
    }

    public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
    {
        DrawMapFlat(buffer, offset, length, entity.Map_color);
    }

    public override void DrawSelectionMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
    {
        // Uses sprite index 4 when the panel has several directional sprites, otherwise index 0.
        DrawSpriteDirectional drawsprite = (GraphicsCollection.Panel_empty.draw_sprites.Length > 1) ?
            GraphicsCollection.Panel_empty.draw_sprites[4] :
            GraphicsCollection.Panel_empty.draw_sprites[0];

        VertexPositionColorTexture[] newData = new VertexPositionColorTexture[4];
        newData[0].Color = color;
        newData[1].Color = color;
        newData[2].Color = color;
        newData[3].Color = color;

        newData[0].TextureCoordinate = drawsprite.UV_top_left;
        newData[1].TextureCoordinate = drawsprite.UV_top_right;
        newData[2].TextureCoordinate = drawsprite.UV_bottom_left;
        newData[3].TextureCoordinate = drawsprite.UV_bottom_right;

        // The quad covers the unit tile around position on the ground plane (y = 0). Corner order
        // top-left, top-right, bottom-left, bottom-right matches the UVs set above.
        newData[0].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z - 0.5f)), 0);
        newData[1].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z - 0.5f)), 0);
        newData[2].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X - 0.5f, 0, position.Z + 0.5f)), 0);
        newData[3].Position = new Vector3(camera.WorldToScreen(new Vector3(position.X + 0.5f, 0, position.Z + 0.5f)), 0);

        layer.Add(GraphicsCollection.Panel_empty.Texture, newData);

        // The same forwarding as DrawGhost: only ramp_start draws the rest of the bridge. Here
        // data must not be null.
        if (data.ramp_start != this)
            return;

        data.ramp_end.DrawSelectionMap(camera, layer, color);
        if (data.bridges != null)
            for (int i = 0; i < data.bridges.Length; i++)
                data.bridges[i].DrawSelectionMap(camera, layer, color);
    }

    public void ShowTooltip()
    {
        // Check connection issue
        if (!Connects)
        {
            ProblemTooltips.Connection(this);
        }
    }

    #endregion

    #region CREATION AND DESTRUCTION

    /// <summary>
    /// Calls base first. It then records this ramp as the tile's lock and registers collision;
    /// DoDestroy reverses both.
    /// </summary>
    public override void OnCreate(TileUser tile)
    {
        base.OnCreate(tile);

        // Bridge lock
        tile.objects.Locked = this;

        // Collision
        collision_position = new(position, Collision, this);
        Chunk.World.collisions[1].Add(collision_position);
    }

    protected override void DoDestroy()
    {
        // Entrance nodes are destroyed before the tile lets go of this user.
        ClearEntrances();

        tile.RemoveUser(ref id);

        // Remove bridge lock
        tile.objects.Locked = null;

        // Delete if original piece is removed
        data?.Destroy(true);

        // Collision
        Chunk.World.collisions[1].Remove(collision_position);
    }

    #endregion

    #region VALIDITY

    public override bool CheckIfValid()
    {
        // Valid only when the entity is not a dummy.
        return !entity.Dummy;
    }

    #endregion

    #region ROAD USERS

    /// <summary>
    /// Builds entrances, which does nothing if they already exist. It then replaces the road info
    /// lists with new ones of capacity 1, dropping earlier entries; the strength getters need these
    /// lists.
    /// </summary>
    public void InitialiseRoadData()
    {
        SetEntrances();

        // Create new road info lists
        Services = new(1);
        Stations = new(1);
        Storage = new(1);
    }

    public void InvalidateBuildings()
    {
        // Invalidation covers only the four orthogonal neighbours, not the far ramp.
        RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionLeft);
        RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionRight);
        RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionTop);
        RoadInfoFinder.InvalidateBuildings(this, tile.ConnectionBottom);
    }

    /// <summary>
    /// Pulls info from the four orthogonal neighbours and then from the opposite ramp across the
    /// span. That link's range is Range_factor / (Length - 1); for example 1.0 with Length 5 gives
    /// 0.25.
    /// </summary>
    public void GatherData(RoadInfoFinder finder)
    {
        finder.TryAdd(this, tile.ConnectionLeft);
        finder.TryAdd(this, tile.ConnectionRight);
        finder.TryAdd(this, tile.ConnectionTop);
        finder.TryAdd(this, tile.ConnectionBottom);

        if (this == data.ramp_start)
            finder.TryAdd(this, data.ramp_end, Range_factor / (data.Length - 1));
        else
            finder.TryAdd(this, data.ramp_start, Range_factor / (data.Length - 1));
    }

    /// <summary>
    /// Pushes this ramp's info to the four neighbours at full range, and to the opposite ramp at
    /// the same scaled range as GatherData.
    /// </summary>
    public void TryAdd(RoadInfoFinder finder)
    {
        finder.TryAdd(tile.ConnectionLeft, this, Range_factor);
        finder.TryAdd(tile.ConnectionRight, this, Range_factor);
        finder.TryAdd(tile.ConnectionTop, this, Range_factor);
        finder.TryAdd(tile.ConnectionBottom, this, Range_factor);

        if (this == data.ramp_start)
        {
            if (finder.TryAdd(data.ramp_end, this, Range_factor / (data.Length - 1)))
            {
                // The far ramp is queued in finder.Open only when it accepted new info, so the
                // search goes on from the other end of the span.
                finder.Open.Add(data.ramp_end);
            }
        }
        else
        {
            if (finder.TryAdd(data.ramp_start, this, Range_factor / (data.Length - 1)))
            {
                finder.Open.Add(data.ramp_start);
            }
        }
    }

    /// <summary>
    /// Mirrors TryAdd by retracting from the same four neighbours and from the opposite ramp's
    /// tile.
    /// </summary>
    public void TryRemove(RoadInfoFinder finder)
    {
        finder.TryRemove(tile.ConnectionLeft, this);
        finder.TryRemove(tile.ConnectionRight, this);
        finder.TryRemove(tile.ConnectionTop, this);
        finder.TryRemove(tile.ConnectionBottom, this);

        if (this == data.ramp_start)
            finder.TryRemove(data.ramp_end.tile, this);
        else
            finder.TryRemove(data.ramp_start.tile, this);
    }

    /// <summary>
    /// A bridge owned by a city opens the road context for the bridge data; any other parent gets a
    /// generic panel with name, entity and length.
    /// </summary>
    public override ContextTemplate GetContextControl()
    {
        if (data.Parent is CityHallUser)
        {
            return new RoadContext(data);
        }
        else
        {
            ContextTemplate template = new();
            return template.Construct(entity.Translated_name, entity, data.Length);
        }
    }

    /// <summary>
    /// Adds up every entry for this service, so duplicate entries add together; no match gives 0.
    /// </summary>
    public float GetServiceStrength(ServiceEntity service)
    {
        float strength = 0;

        for (int i = 0; i < Services.Count; i++)
            if (Services[i].Service == service)
                strength += Services[i].Strength;

        return strength;
    }

    public float GetStationsStrength()
    {
        float strength = 0;

        for (int i = 0; i < Stations.Count; i++)
            strength += Stations[i].Strength;

        return strength;
    }

    #endregion

    #region DESTROY MODE CHECK

    /// <summary>
    /// A ramp with a parent also needs the world limitation flag for that parent kind. Other
    /// parents, and ramps with no data, use only the base check.
    /// </summary>
    public override bool CanDestroy()
    {
        if (data == null)
            return base.CanDestroy();

        if (data.Parent is WarehouseUser)
            return Main.World.Limitations.D_warehouse && base.CanDestroy();
        else if (data.Parent is StationUser)
            return Main.World.Limitations.D_stations && base.CanDestroy();
        else if (data.Parent is CityHallUser)
            return Main.World.Limitations.D_city && base.CanDestroy();
        else if (data.Parent is FactoryUser)
            return Main.World.Limitations.D_factories && base.CanDestroy();

        return base.CanDestroy();
    }

    #endregion

    #region WALKERS

    /// <summary>
    /// Runs once: entrances already set returns early. The node set comes from the parent kind, and
    /// a station gives entrances only when it is attached to a city.
    /// </summary>
    public void SetEntrances()
    {
        if (entrances != null) return;

        // City
        if (data.Parent is CityHallUser city)
        {
            entrances = GetEntrances(city.walker_nodes, entity.Entrances, tile.Variation, Direction);
        }

        // Factory
        else if (data.Parent is FactoryUser factory)
        {
            entrances = GetEntrances(factory.walker_nodes, entity.Entrances, tile.Variation, Direction);
        }

        // Distribution Center
        else if (data.Parent is DistributionCenterUser distribution_center)
        {
            entrances = GetEntrances(distribution_center.walker_nodes, entity.Entrances, tile.Variation, Direction);
        }

        // Warehouse
        else if (data.Parent is WarehouseUser warehouse)
        {
            entrances = GetEntrances(warehouse.walker_nodes, entity.Entrances, tile.Variation, Direction);
        }

        // Station
        else if (data.Parent is StationUser station)
        {
            // Attached to city
            if (station.GetAttached() is CityHallUser attached_city)
            {
                entrances = GetEntrances(attached_city.walker_nodes, entity.Entrances, tile.Variation, Direction);
            }
        }
    }

    /// <summary>
    /// Destroys each node but keeps the array reference.
    /// </summary>
    public void ClearEntrances()
    {
        if (entrances != null)
            for (int i = 0; i < entrances.Length; i++)
                entrances[i].Destroy();
    }

    #endregion

    #region ROAD STUFF

    /// <summary>
    /// Wraps any value into 0..3; for example 6 becomes 2.
    /// </summary>
    public void ForceChangeDirection(byte direction)
    {
        road_direction = (byte)(direction % 4);
    }

    public void ForceChangeRoadVariation(RoadUser.RoadVariation variation)
    {
        Variation = variation;
    }

    /// <summary>
    /// Does nothing without a road entity, so Variation and road_direction keep their earlier
    /// values.
    /// </summary>
    public void GetVariationAndDirection()
    {
        if (entity.Road.Entity == null)
            return;

        // The eight neighbours run row by row from top-left to bottom-right; the order the shared
        // road logic reads.
        var neighbours = new IRoadUser[]
        {
            RoadUser.GetRoadUser(tile.ConnectionTopLeft, this),
            RoadUser.GetRoadUser(tile.ConnectionTop, this),
            RoadUser.GetRoadUser(tile.ConnectionTopRight, this),
            RoadUser.GetRoadUser(tile.ConnectionLeft, this),
            RoadUser.GetRoadUser(tile.ConnectionRight, this),
            RoadUser.GetRoadUser(tile.ConnectionBottomLeft, this),
            RoadUser.GetRoadUser(tile.ConnectionBottom, this),
            RoadUser.GetRoadUser(tile.ConnectionBottomRight, this)
        };

        // Returns the variation and writes the matching rotation into road_direction through the
        // ref.
        Variation = RoadUser.GetVariationAndDirection(neighbours, ref road_direction);
    }

    private DrawRoadSpriteEntity GetRoadSprite()
    {
        // The road sprite comes from Variation, then the per-tile variant and the rotation.
        return RoadUser.GetSprite(entity.Road.Entity, Variation).GetDrawSprite(tile.Variation, road_direction, ChunkDrawHelper.direction_sprite);
    }

    #endregion

    #region SAVE AND LOAD

    /// <summary>
    /// The write order must match SetData. Only X and Z are saved, and loading puts the ramp back
    /// at height 0.
    /// </summary>
    public override void GetData(SavingHeader header, SavingStream stream)
    {
        // Code
        stream += (byte)25;

        // Position
        stream += position.X;
        stream += position.Z;

        // Entity
        stream += header.AddEntity(entity);

        // Direction
        stream += Direction;
    }

    public override void SetData(SavingHeader header, ReadingStream stream)
    {
        // C# evaluates arguments left to right, so the first read is X and the second Z, matching
        // the save order.
        position = new((float)stream, 0, (float)stream);
        entity = header.GetEntity<BridgeEntity>((int)stream);
        Direction = (int)stream;

        // An entity index that does not resolve is replaced by new(true), so later code never sees
        // a null entity.
        if (entity == null)
            entity = new(true);
    }

    #endregion
}
