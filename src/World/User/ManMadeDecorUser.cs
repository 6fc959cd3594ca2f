/*
 * Represents a placed decoration tied to a parent structure through the single integer Id_parent.
 * Ranges of that value select the parent kind: 0 to 999 city, 1000 to 999999 factory, 1000000 up
 * to int.MaxValue distributor, int.MaxValue the warehouse, and negative values from int.MinValue +
 * 100 a station, while int.MinValue means no parent. OnCreate registers a collision shape and, for
 * non-dummy entities with a parent, raises road threshold counters under a lock on the world's
 * Roads array. DoDestroy drops the station link, tile registration, collision and counters again.
 * Saving writes a type tag, entity index and direction, and loading falls back to a dummy entity
 * when the index can't be resolved.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Station;
using Sweet_Transit.World.Build;
using STMG.Drawing;
using STMG.Utility;

namespace Sweet_Transit.World.User
{
    public class ManMadeDecorUser : WorldUser, ISelectable, Entity.Collision.ICollisionCheckUser
    {
        /*MemberData*/
        private bool connects = false;

        /*Collision*/
        public CollisionPosition collision_position;

        /// <summary>
        /// Leaves the decoration without an entity, with int.MinValue, which Get_select_user,
        /// OnCreate and DoDestroy treat as having no parent.
        /// </summary>
        public ManMadeDecorUser()
        {
            Entity = null;
            Id_parent = int.MinValue;
        }
        public ManMadeDecorUser(BuildItemSettings settings) : base(settings.position, settings.tile) 
        {
            Entity = (ManMadeDecorEntity)settings.entity;
            // Direction is reduced modulo 4, so a direction of 6 becomes 2.
            Direction = (byte)(settings.direction % 4);
            // This constructor only assigns station parents; SetParent also adds this object to
            // the station's man_made list.
            SetParent(settings.world_user as StationUser);
        }

        /*Get_set*/
        public ManMadeDecorEntity Entity { get; private set; }

        public int Id_parent { get; internal set; }

        public byte Direction { get; private set; } = 0;

        public ICollision Collision => StationPlatformEntity.Collision;

        public override EntityWithCost Cost_entity => Entity;

        public bool Connects { get => connects; set => connects = value; }

        public bool Needs_connection => true;

        public bool Is_city => Id_parent >= 0 && Id_parent < 1000;

        public bool Is_factory => Id_parent >= 1000 && Id_parent < 1000000;

        public bool Is_distributor => Id_parent >= 1000000 && Id_parent != int.MaxValue;

        public bool Is_warehouse => Id_parent == int.MaxValue;

        public bool Is_station => Id_parent >= int.MinValue + 100 && Id_parent < 0;
        /*Parent*/
        public CityHallUser City => Main.World.cities[Id_parent];
        public FactoryUser Factory => Main.World.factories[Id_parent - 1000];
        public DistributionCenterUser Distributor => Main.World.distributors[Id_parent - 1000000];
        public WarehouseUser Warehouse => Main.World.warehouse;
        /// <summary>
        /// Reverses the encoding in SetParent: Global_id 5 is stored as int.MinValue + 105 and read
        /// back here as index 5.
        /// </summary>
        public StationUser Station => Main.World.stations[Id_parent - int.MinValue - 100];
        public WorldUser Get_select_user
        {
            get
            {
                // Checks run in order; any value not matched by an earlier range, including
                // int.MaxValue, yields the warehouse.
                if (Id_parent == int.MinValue)
                    return null;

                if(Is_city)
                    return City;

                if(Is_factory)
                    return Factory;

                if(Is_distributor)
                    return Distributor;

                if(Is_station)
                    return Station;

                return Warehouse;
            }
        }
        /*Draw*/
        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 screen = camera.WorldToScreen(tile.Position);

            //Draw
            IDrawSpriteEntity sprite = Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            DrawFlag flag = DrawFlag.None;

            // Decorations on tiles that carry rails are drawn with the Bridge flag.
            if (tile.objects.Has_rails)
                flag = DrawFlag.Bridge;

            sprite.Draw(layers, screen, Color.White, 23, 8, 5, camera.Zoom, 0f, flag);

            //Lights
            if(sprite.Has_lights)
                sprite.DrawLights(layers, screen, 23, 8, tile.Variation, camera.Zoom, 0f, flag);

            //Draw unconnected
            if(!connects)
            {
                // An unconnected decoration gets the connection problem icon drawn over it.
                UIPresets.WorldProblemIcons.Connection(this, camera, layers);
                return;
            }
        }
        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            // In build mode the tint comes from the parent user, the current build id and this
            // object.
            Color color = StructureUser.GetBuildModeColor(Get_select_user, build_id, this);
            Vector2 screen = camera.WorldToScreen(tile.Position);

            //Draw
            IDrawSpriteEntity sprite = Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            DrawFlag flag = DrawFlag.None;

            if (tile.objects.Has_rails)
                flag = DrawFlag.Bridge;
            sprite.Draw(layers[23],screen,color,camera.Zoom,0f,flag);

            //Draw unconnected
            if(!connects)
            UIPresets.WorldProblemIcons.Connection(this, camera, layers);
        }
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            // The ghost preview uses position instead of tile.Position and draws on layer 2 with
            // the caller's tint.
            Vector2 screen = camera.WorldToScreen(position);

            //Draw
            IDrawSpriteEntity sprite = Entity.Sprite.GetDrawSprite(tile.Variation, Direction, ChunkDrawHelper.direction_sprite);
            sprite.Draw(layers[2],screen,color,camera.Zoom,0f,DrawFlag.None);
        }
        public void DrawCollision(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            collision_position.Draw(camera, layer, color);
        }
        /*Tooltip*/
        public void ShowTooltip()
        {
            //Connection
            if(!connects)
                ProblemTooltips.Connection(this);
        }
        /*Initials*/
        public override void OnCreate(TileUser tile)
        {
            /*Position*/
            base.OnCreate(tile);
            // The collision shape is the shared station platform collision, placed at this
            // object's position and added to collision list 1.
            collision_position = new CollisionPosition(position, Collision, this);
            Chunk.World.collisions[1].Add(collision_position);

            // Dummy entities keep their collision registration but skip graphics invalidation and
            // threshold counting.
            if (Entity.Dummy)
                return;

            /*Threshold*/
            tile.InvalidateGraphics();
            // Parentless decorations are not counted; the global counter and, for city parents,
            // the city's own counter rise together under the Roads lock.
            if(Id_parent != int.MinValue)
            lock(Main.World.threshold.Roads)
            {
                Main.World.threshold.Roads[Entity.Threshold_id].Built++;
                if(Is_city)
                    City.Threshold.Roads[Entity.Threshold_id].Built++;
            }
        }
        protected override void DoDestroy()
        {
            // The station link is removed first, under the same man_made lock that SetParent uses.
            if(Is_station)
            {
                if(Station != null)
                lock(Station.man_made)
                    Station.man_made.Remove(this);
            }

            /*Tile*/
            tile.InvalidateGraphics();
            tile.RemoveUser(ref id);
            Chunk.World.collisions[1].Remove(collision_position);

            /*Entity*/
            ManMadeDecorEntity entity = Entity;
            Entity = null;

            // These conditions match OnCreate, so only decorations that were counted get
            // decremented.
            if (entity == null || entity.Dummy || Id_parent == int.MinValue)
                return;

            lock(Main.World.threshold.Roads)
            {
                Main.World.threshold.Roads[entity.Threshold_id].Built--;
                if(Is_city && City != null)
                    City.Threshold.Roads[entity.Threshold_id].Built--;
            }
        }

        public override ContextTemplate GetContextControl()
        {
            return new ManMadeDecorContext(this);
        }

        /*BuildMode*/
        public override bool CanDestroy()
        {
            return base.CanDestroy();
        }

        public override bool CheckIfValid()
        {
            return !Entity.Dummy;
        }

        /*Parent*/
        internal void SetParent(StationUser station)
        {
            lock(station.man_made)
                station.man_made.Add(this);

            // Example: Global_id 5 is stored as int.MinValue + 105, which falls in the Is_station
            // range.
            Id_parent = station.Global_id + 100 + int.MinValue;
        }

        /*Save load*/
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            // Record layout is tag byte 30, the entity index from the header, then the direction
            // byte; SetData reads the last two in that order.
            stream += (byte)30;
            stream += header.AddEntity(Entity);
            stream += Direction;
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            Entity = header.GetEntity<ManMadeDecorEntity>((int)stream);
            Direction = (byte)stream;
            // Position is reset to the tile's position rather than read from the stream.
            position = tile.Position;

            // An unresolved entity index is replaced with a dummy entity, which CheckIfValid then
            // reports as invalid.
            if(Entity == null)
                Entity = new ManMadeDecorEntity(true);
        }
    }
}
