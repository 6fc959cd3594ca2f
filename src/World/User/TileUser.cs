/*
 * Models one square of the world grid and everything standing on it. One flags byte packs build
 * permission, map-edge status, membership of a 2×2 big tile and the last camera rotation the
 * sprites were built for. Height is kept as a byte mapped onto -1..1. Terrain changes flow through
 * SetGraphics and SetHeight, which swap the ITileGraphics implementation, rebuild neighbouring
 * graphics through PrepareTileGraphics and prune unsuitable objects through UpdateCanBuild.
 * Drawing rebuilds sprites only when the camera rotation differs from the stored one, and DrawMap
 * paints a 2×2 pixel block of the minimap under the same lock on the tile that AddUser, SetUser
 * and RemoveUser take.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;

using STVisual.Utility;
using STMG.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World.Build;
using System.Reflection.Metadata;
using Sweet_Transit.World.User.Tile;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;

namespace Sweet_Transit.World.User
{
    public class TileUser
    {
        /// <summary>
        /// Index into Main.data.Tiles read by Biome; ushort.MaxValue marks a tile with no biome,
        /// and GetResource and GetData check for it before touching Biome.
        /// </summary>
        public ushort biome_tile;
        /// <summary>
        /// Bit 7 is Can_build, bit 6 Is_at_the_edge, bits 5–3 the Big_parent code and bits 2–0
        /// Last_rotation; each setter clears only its own bits before OR-ing, so the fields never
        /// overwrite each other.
        /// </summary>
        private byte flags;
        /// <summary>
        /// Read and written only through Height, which maps 0..255 onto -1..1.
        /// </summary>
        private byte height;
        /// <summary>
        /// Ranges 0..255; for old saves SetData derives it from height, otherwise it is read from
        /// the stream.
        /// </summary>
        public byte fertility;
        /// <summary>
        /// Static occupants of the tile. A locked entry takes over the visual entity, the map
        /// colour and the build permission. Adding, replacing and removing entries happens under
        /// lock(this).
        /// </summary>
        public UserArray objects;
        /// <summary>
        /// Moving occupants; drawn, re-sprited and validated together with objects, but GetData
        /// does not write them and SetData recreates the array empty.
        /// </summary>
        public ThreadSafeUserArray<WorldUser> dynamic_objects;

        /// <summary>
        /// Heights strictly above this count as mountain. A tile set to 0.5 stores 191, which reads
        /// back as about 0.498, so it is not a mountain.
        /// </summary>
        public const float Mountain_threshold = 0.5f;

        /// <summary>
        /// Terrain renderer. Its concrete type records the water state: TileWaterGraphics on
        /// shores, the shared TileOceanGraphics.Get() in open water, and edge variants on the map
        /// border. Its Entity is the ground type.
        /// </summary>
        internal Tile.ITileGraphics Graphics { get; private set; }
        /// <summary>
        /// Per-tile random byte; SetGraphics compares Variation/256 with Big_chance to decide
        /// whether the tile starts a big block.
        /// </summary>
        public byte Variation { get; private set; }
        

        /// <summary>
        /// The neighbour properties treat X as the vertical axis (Top is X-1) and Y as the
        /// horizontal one (Left is Y-1).
        /// </summary>
        public ushort X { get; private set; }
        public ushort Y { get; private set; }

        /// <summary>
        /// Null exactly when the tile is water, since Is_water tests only this.
        /// </summary>
        public TileEntity Entity { get { return Graphics.Entity; } }

        /// <summary>
        /// Picks the entity shown for the tile. A locked object's tile entity comes first, then a
        /// rail's visual entity, and otherwise a road's; each falls back to the ground Entity when
        /// it yields null. Water tiles skip the lookup and return null.
        /// </summary>
        public TileEntity Visual_entity 
        {
            get 
            {  
                if (Entity != null)
                {
                    if (objects.Locked != null)
                        return objects.Locked.Get_tile_entity ?? Entity;
                    if (objects.Has_rails)
                        return objects.GetRailsVisualEntity() ?? Entity;
                    else
                    {
                        RoadUser _road = GetUser<RoadUser>();
                        if (_road != null)
                            return _road.Get_tile_entity ?? Entity;
                    }
                }
                return Entity;
            } 
        }
        /// <summary>
        /// Callers check biome_tile against ushort.MaxValue before reading this.
        /// </summary>
        public TileEntity Biome { get { return Main.data.Tiles[biome_tile]; } }

        public bool Is_water { get { return Entity == null; } }
        public bool Is_mountain { get { return Height > Mountain_threshold; } }

        /// <summary>
        /// True when any of bits 5–3 is set, whether the tile is the parent of a 2×2 block or one
        /// of its children.
        /// </summary>
        public bool Has_big_parent { get { return (flags & 0b00111000) != 0; } }

        public float Height
        {
            // Byte 0 gives -1, byte 255 gives 1, and byte 127 gives about -0.004.
            get { return (height / 255f - 0.5f) * 2; }
            set
            {
                // Values outside -1..1 saturate to 0 or 255. Values inside are scaled and
                // truncated, so 0 stores 127 and reads back slightly below zero.
                if (value < -1)
                {
                    height = 0;
                }
                else if (value > 1)
                {
                    height = 255;
                }
                else
                {
                    height = (byte)((value / 2 + 0.5f) * 255);
                }
            }
        }

        public bool Can_build 
        { 
            get { return (flags & 0b10000000) > 0; }
            private set
            {
                if (value)
                    flags |= 0b10000000;
                else
                    flags &= 0b01111111;
            }
        }
        public bool Is_at_the_edge
        {
            get { return (flags & 0b01000000) > 0; }
            private set
            {
                if (value)
                    flags |= 0b01000000;
                else
                    flags &= 0b10111111;
            }
        }

        /// <summary>
        /// Names the top-left tile of this tile's 2×2 block. Bit 5 means the tile itself, bit 3
        /// alone ConnectionTop, bit 4 alone ConnectionLeft, and bits 3 and 4 together
        /// ConnectionTopLeft. The neighbour is looked up again on every read.
        /// </summary>
        public TileUser Big_parent 
        {
            get
            {
                if ((flags & 0b00111000) == 0)
                    return null;
                if ((flags & 0b00100000) > 0)
                    return this;
                if ((flags & 0b00001000) > 0)
                {
                    if ((flags & 0b00010000) > 0)
                        return ConnectionTopLeft;
                    return ConnectionTop;
                }
                return ConnectionLeft;
            }
            set
            {
                // Clearing the three bits first keeps an old code from mixing with the new one,
                // and a null value leaves the tile with no block.
                flags &= 0b11000111;
                if (value == null)
                    return;
                // Any tile other than this, ConnectionTop or ConnectionLeft gets the top-left
                // code, so only these four relations round-trip.
                if (value == this)
                    flags |= 0b00100000;
                else if (value == ConnectionTop)
                    flags |= 0b00001000;
                else if (value == ConnectionLeft)
                    flags |= 0b00010000;
                else
                    flags |= 0b00011000;
            }
        }

        /// <summary>
        /// Holds three bits, so stored values wrap modulo 8: AddUser's -1 is stored as 7, and
        /// InvalidateHeight and PrepareTileGraphics store 4. UpdateBeforeDraw rebuilds sprites
        /// whenever this differs from camera.Rotation.
        /// </summary>
        private int Last_rotation 
        {
            get => flags & 0b111;
            set
            {
                flags &= 0b11111000;
                flags |= (byte)(value & 0b111);
            }
        }

        /// <summary>
        /// Indices for the indexer, row by row around the tile with the centre skipped; 7 - i is
        /// always the opposite direction, e.g. TopRight 2 and BottomLeft 5.
        /// </summary>
        public const int DirectionTopLeft = 0;
        public const int DirectionTop = 1;
        public const int DirectionTopRight = 2;
        public const int DirectionLeft = 3;
        public const int DirectionRight = 4;
        public const int DirectionBottomLeft = 5;
        public const int DirectionBottom = 6;
        public const int DirectionBottomRight = 7;
        /// <summary>
        /// Out-of-range indices are not rejected: negative values reach the first branch and yield
        /// ConnectionLeft, and values above 7 yield ConnectionBottomRight.
        /// </summary>
        public TileUser this[int i]
        {
            get
            {
                if (i < 4)
                {
                    if (i == 0)
                        return ConnectionTopLeft;
                    if (i == 1)
                        return ConnectionTop;
                    if (i == 2)
                        return ConnectionTopRight;
                    return ConnectionLeft;
                }
                if (i == 4) return ConnectionRight;
                if (i == 5) return ConnectionBottomLeft;
                if (i == 6) return ConnectionBottom;
                return ConnectionBottomRight;
            }
        }

        /// <summary>
        /// Grid X becomes world X and grid Y becomes world Z, at height 0.
        /// </summary>
        public Vector3 Position 
        {
            get
            {
                return new Vector3(X, 0, Y);
            }
        }

        /// <summary>
        /// Every access goes through WorldChunkHandler again, and nothing is cached; callers in
        /// this class null-check the result before using it.
        /// </summary>
        public TileUser ConnectionTopLeft { get { return WorldChunkHandler.GetUserOrNull(new Point(X-1,Y-1)); } }
        public TileUser ConnectionTop { get { return WorldChunkHandler.GetUserOrNull(new Point(X - 1, Y)); } }
        public TileUser ConnectionTopRight { get { return WorldChunkHandler.GetUserOrNull(new Point(X - 1, Y + 1)); } }
        public TileUser ConnectionLeft { get { return WorldChunkHandler.GetUserOrNull(new Point(X, Y-1)); } }
        public TileUser ConnectionRight { get { return WorldChunkHandler.GetUserOrNull(new Point(X, Y + 1)); } }
        public TileUser ConnectionBottomLeft { get { return WorldChunkHandler.GetUserOrNull(new Point(X + 1, Y - 1)); } }
        public TileUser ConnectionBottom { get { return WorldChunkHandler.GetUserOrNull(new Point(X + 1, Y)); } }
        public TileUser ConnectionBottomRight { get { return WorldChunkHandler.GetUserOrNull(new Point(X + 1, Y + 1)); } }

        /// <summary>
        /// Edge status is computed only when edge is true, otherwise bit 6 stays clear. On a world
        /// 256 tiles wide, x 255 counts as an edge tile. This constructor leaves Graphics, objects
        /// and dynamic_objects unset, and SetData fills them.
        /// </summary>
        public TileUser(ushort x, ushort y, bool edge)
        {
            X = x; Y = y;
            if (edge)
                Is_at_the_edge = x == 0 || y == 0 || x == Main.World.World_size.X - 1 || y == Main.World.World_size.Y - 1;
        }
        /// <summary>
        /// variation is reduced modulo 256 before the byte cast, so 300 becomes 44. The tile starts
        /// with ground graphics for tile, and UpdateCanBuild then runs against the still-empty
        /// object arrays.
        /// </summary>
        public TileUser(ushort x, ushort y, TileEntity tile, int variation, bool edge) : this(x, y, edge)
        {
            Variation = (byte)(variation % 256);
            objects = new(this);
            dynamic_objects = new(1);

            Graphics = new TileGroundGraphics();
            Graphics.SetEntity(tile);
            UpdateCanBuild();
        }
        public void Draw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            DoDraw(camera, layers);
        }
        public void DrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            DoDrawBuildMode(camera, layers, build_id);
        }

        public void DrawUI(Camera camera, STMG.Drawing.DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            DoDrawUI(camera, layer);
        }

        /// <summary>
        /// Sprites are refreshed for the current rotation before anything is drawn, then terrain,
        /// static objects and dynamic objects draw in that order.
        /// </summary>
        private void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            UpdateBeforeDraw(camera);
            Graphics?.DoDraw(camera, layers, this);
            objects.Draw(camera, layers);
            dynamic_objects.Draw(camera, layers);
        }
        private void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            UpdateBeforeDraw(camera);
            Graphics?.DoDrawBuildMode(camera, layers, build_id, this);
            objects.DrawBuildMode(camera, layers, build_id);
            dynamic_objects.DrawBuildMode(camera, layers, build_id);
        }

        private void DoDrawUI(Camera camera, STMG.Drawing.DrawSpriteCollection<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
        }

        /// <summary>
        /// Refreshes sprites first as well. Collision shapes of both arrays are drawn in
        /// half-transparent red, and walking nodes only for static objects.
        /// </summary>
        public void DrawDebug(Camera camera, STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            UpdateBeforeDraw(camera);
            if (DebugOptions.Enabled(DebugOptions.Option.Collisions))
            {
                objects.DrawCollisions(camera, layer, Color.Red * 0.5f);
                dynamic_objects.DrawCollisions(camera, layer, Color.Red * 0.5f);
            }
            if (DebugOptions.Enabled(DebugOptions.Option.WalkingNodes))
            {
                objects.DrawWalkingNodes(camera, layer);
            }
        }

        /// <summary>
        /// Writes this tile's 2×2 pixel block of a minimap buffer. offset is the top-left pixel and
        /// length is the row stride, so the block is offset, offset+1, offset+length and
        /// offset+length+1. The lock keeps the object list from changing mid-draw.
        /// </summary>
        public void DrawMap(Color[] buffer, int offset, int length, TileUser tile = null)
        {
            lock (this)
            {
                if (Is_mountain)
                {
                    // The cast expects a locked MountainUser on mountain-height tiles;
                    // CheckIfValid flattens such tiles when none is locked. In build mode both
                    // colours get zero alpha.
                    MountainUser m = (MountainUser)objects.Locked;
                    Color a = m.Entity.Map_color_tall_a, b = m.Entity.Map_color_tall_b;
                    if (Main.World.DrawBuildMode())
                    {
                        a.A = 0; b.A = 0;
                    }
                    if (m.Is_tall)
                    {
                        buffer[offset] = a;
                        buffer[offset + 1] = b;
                        buffer[offset + length] = b;
                        buffer[offset + length + 1] = a;
                    } else
                    {
                        buffer[offset] = a;
                        buffer[offset + 1] = b;
                        buffer[offset + length] = b;
                        buffer[offset + length + 1] = a;
                    }
                    return;
                }
                if (Main.World.DrawBuildMode())
                {
                    // In build mode rails are painted over the build-mode ground colour. A locked
                    // object draws itself only when it is a rail; any other locked object leaves
                    // the ground colour as it is.
                    Graphics.DrawMapBuildMode(buffer, offset, length, Main.World.build_data.Build_id, this);
                    if (objects.Locked == null)
                    {
                        DrawRailsMap(buffer, offset, length);
                        objects.DrawRailsMap(buffer, offset, length);
                    }
                    else if (objects.Locked is IRailsUser)
                    {
                        objects.Locked.DrawMap(buffer, offset, length, this);
                    }
                }
                else
                {
                    // Outside build mode a locked object owns the tile's colour. Otherwise rails
                    // of neighbouring tiles that end on this tile's corners are blended in, and
                    // then this tile's own objects draw.
                    Graphics.DrawMap(buffer, offset, length, this);
                    if (objects.Locked != null)
                    {
                        objects.Locked.DrawMap(buffer, offset, length, this);
                    }
                    else
                    {
                        DrawRailsMap(buffer, offset, length);
                        objects.DrawMap(buffer, offset, length);
                    }
                }
            }
        }

        /// <summary>
        /// Each pixel stands for one corner of the tile at half-integer coordinates and checks the
        /// two edge neighbours touching it: the corner at (X-0.5, Y-0.5) checks Top and Left, and
        /// the one at (X+0.5, Y-0.5) checks Bottom and Left.
        /// </summary>
        private void DrawRailsMap(Color[] buffer, int offset, int length)
        {
            DrawRailsMap(buffer, offset, new Vector3(X - 0.5f, 0, Y - 0.5f), ConnectionTop, ConnectionLeft);
            DrawRailsMap(buffer, offset + 1, new Vector3(X + 0.5f, 0, Y - 0.5f), ConnectionBottom, ConnectionLeft);
            DrawRailsMap(buffer, offset + length, new Vector3(X - 0.5f, 0, Y + 0.5f), ConnectionTop, ConnectionRight);
            DrawRailsMap(buffer, offset + length + 1, new Vector3(X + 0.5f, 0, Y + 0.5f), ConnectionBottom, ConnectionRight);
        }

        private void DrawRailsMap(Color[] buffer, int offset, Vector3 pos, TileUser user_a, TileUser user_b)
        {
            // Each user_a rail ending on the corner adds one and always blends. Each user_b rail
            // subtracts one and blends only once balance is negative. With one match on each side
            // the balance ends at 0 and the pixel is blended once. With two user_b matches against
            // one user_a match, the second user_b rail blends as well.
            int balance = 0;

            if (user_a != null && user_a.objects.Has_rails)
            {
                for (int i = 0; i < user_a.objects.Count; i++)
                {
                    IRailsUser rails = user_a.objects[i] as IRailsUser;
                    if (rails != null)
                    {
                        if (RailMatchesPosition(pos, rails))
                        {
                            balance++;
                            buffer[offset] = STMG.Utility.ColorUtility.Blend(rails.Map_color, buffer[offset]);
                        }
                    }
                }
            }
            if (user_b != null && user_b.objects.Has_rails)
            {
                for (int i = 0; i < user_b.objects.Count; i++)
                {
                    IRailsUser rails = user_b.objects[i] as IRailsUser;
                    if (rails != null)
                    {
                        if (RailMatchesPosition(pos, rails))
                        {
                            balance--;
                            if (balance < 0)
                            {
                                buffer[offset] = STMG.Utility.ColorUtility.Blend(rails.Map_color, buffer[offset]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares X and Z exactly against either end and ignores Y, so a rail matches only when
        /// its endpoint lies exactly on the corner coordinates.
        /// </summary>
        private bool RailMatchesPosition(Vector3 pos, IRailsUser rail)
        {
            RailsConnection connection = rail.Connection_start;
            if (connection != null && connection.Position.X == pos.X && connection.Position.Z == pos.Z)
                return true;
            connection = rail.Connection_end;
            return connection != null && connection.Position.X == pos.X && connection.Position.Z == pos.Z;
        }

        /// <summary>
        /// Clamps to -1..1 and returns early when the quantized Height already equals the value.
        /// Otherwise UpdateCanBuild may destroy objects that no longer suit the terrain.
        /// Height-dependent graphics are then reset on this tile and, when first is true, on all
        /// eight neighbours. Neighbours only get InvalidateHeight, so the change spreads no further
        /// than one ring.
        /// </summary>
        public void SetHeight(float value, bool first = true)
        {
            value = Microsoft.Xna.Framework.MathHelper.Clamp(value, -1, 1);
            if (Height == value)
                return;
            Height = value;
            UpdateCanBuild();
            InvalidateHeight();
            if (first)
                for (int i = 0; i < 8; i++) this[i]?.InvalidateHeight();
        }

        private void UpdateBeforeDraw(Camera camera)
        {
            if (Last_rotation != camera.Rotation)
                ForceSetSprites(camera);
        }
        /// <summary>
        /// Records the rotation before SetSprites, so later draws at the same rotation skip the
        /// refresh.
        /// </summary>
        public void ForceSetSprites(Camera camera)
        {
            Last_rotation = camera.Rotation;
            SetSprites();
        }

        /// <summary>
        /// Reapplies the current entity with force, which breaks any big block and reruns
        /// PrepareTileGraphics for this tile and its neighbours.
        /// </summary>
        public void InvalidateGraphics()
        {
            SetGraphics(Entity, true, true);
        }
        /// <summary>
        /// Water graphics are replaced by fresh instances of the same type. Other graphics are
        /// kept, and only the rotation marker changes, so sprites are rebuilt on the next draw.
        /// </summary>
        private void InvalidateHeight()
        {
            Last_rotation = 4;
            if (Graphics is TileWaterGraphics)
                Graphics = new TileWaterGraphics();
            else if (Graphics is TileWaterEdgeGraphics)
                Graphics = new TileWaterEdgeGraphics();
        }
        /// <summary>
        /// When first is true, each existing neighbour is prepared once with first false, so the
        /// recursion stops after one ring. Border tiles switch to edge graphics for water or
        /// ground, keeping the ground entity, and return before UpdateCanBuild when they already
        /// have that type. Inner water tiles swap between TileWaterGraphics and the shared ocean
        /// graphics only when the current type disagrees with IsShore.
        /// </summary>
        internal void PrepareTileGraphics (bool first = true)
        {
            Last_rotation = 4;
            if (first)
            {
                for (int i = 0; i < 8; i++)
                    if (this[i] != null)
                        this[i].PrepareTileGraphics(false);
            }
            if (Is_at_the_edge)
            {
                if (Is_water)
                {
                    if (Graphics is TileWaterEdgeGraphics)
                        return;
                    Graphics = new TileWaterEdgeGraphics();
                    Last_rotation = 4;
                }
                else
                {
                    if (Graphics is TileGroundEdgeGraphics)
                        return;
                    TileGroundEdgeGraphics temp = new TileGroundEdgeGraphics();
                    temp.SetEntity(Graphics.Entity);
                    Graphics = temp;
                    Last_rotation = 4;
                }
            }
            else if (Is_water)
            {
                bool is_shore = IsShore();
                // The type is wrong for the shore state when ocean graphics sit on a shore or
                // non-ocean graphics sit in open water.
                if (is_shore && Graphics is TileOceanGraphics || !is_shore && !(Graphics is TileOceanGraphics))
                {
                    if (is_shore)
                        Graphics = new TileWaterGraphics();
                    else
                        Graphics = TileOceanGraphics.Get();
                }
            }

            UpdateCanBuild();
        }

        /// <summary>
        /// Collects the visual layers of land neighbours that lie strictly above this tile's layer,
        /// without duplicates, and sorts them. A water tile uses -1, so every land neighbour
        /// counts. With its own layer at 2 and neighbours at 1, 3, 3 and 5, the tile yields 3 and
        /// 5.
        /// </summary>
        public GrowArrayRead<ushort> GetConnectingLayers()
        {
            GrowArray<ushort> layers = new GrowArray<ushort>(1);
            int min_layer = Entity != null ? Visual_entity.Layer : -1;

            for (int i = 0; i < 8; i++)
            {
                if (this[i] != null && this[i] != this && !this[i].Is_water && this[i].Visual_entity.Layer > min_layer)
                {
                    layers.AddSingle(this[i].Visual_entity.Layer, CompareUShort);
                }
            }
            layers.Sort((a, b) => a < b);
            return layers.GetReadOnly();
        }

        /// <summary>
        /// Returns the first rails object in list order, or null.
        /// </summary>
        public IRailsUser GetRailsUser ()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is IRailsUser)
                    return (IRailsUser)objects[i];
            }

            return null;
        }

        /// <summary>
        /// Checks both ends of every rail on the tile. It returns the rail whose endpoint lies
        /// nearest to _pos and hands that endpoint back through connection. Only endpoints closer
        /// than 10 units count; with none, both results are null. Because the comparison is strict,
        /// ties keep the endpoint found first.
        /// </summary>
        public IRailsUser GetRailsUser(Vector3 _pos, out RailsConnection connection)
        {
            IRailsUser closest = null;
            float closest_distance = 10;

            connection = null;

            for (int i = 0; i < objects.Count; i++)
            {
                var user = objects[i] as IRailsUser;
                if (user != null)
                {
                    float distance = Vector3.Distance(_pos, user.Connection_start.Position);
                    if (distance < closest_distance)
                    {
                        closest_distance = distance;
                        closest = user;
                        connection = user.Connection_start;
                    }
                    distance = Vector3.Distance(_pos, user.Connection_end.Position);
                    if (distance < closest_distance)
                    {
                        closest_distance = distance;
                        closest = user;
                        connection = user.Connection_end;
                    }
                }
            }

            return closest;
        }
        /// <summary>
        /// Zero-based among rails objects only: offset 1 returns the second rail in list order.
        /// Returns null when too few rails exist or offset is negative.
        /// </summary>
        public IRailsUser GetRailsUser(int offset)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is IRailsUser)
                {
                    if (offset == 0)
                        return (IRailsUser)objects[i];
                    offset--;
                }
            }

            return null;
        }
        public IRoadUser GetRoadUser()
        {
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is IRoadUser)
                    return (IRoadUser)objects[i];
            }
            return null;
        }
        /// <summary>
        /// Returns the first object of type T in list order, or null.
        /// </summary>
        public T GetUser<T>() where T : WorldUser
        {
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is T)
                    return (T)objects[i];
            }
            return null;
        }

        private static bool CompareUShort (ushort a, ushort b) { return a == b; }

        /// <summary>
        /// Terrain sprites are rebuilt first, then those of static and dynamic objects.
        /// </summary>
        private void SetSprites()
        {
            Graphics?.SetSprites(this);
            for (int i = 0; i < objects.Count; i++)
            {
                objects[i].SetSprites();
            }
            dynamic_objects.Invoke(user => user.SetSprites());
        }

        /// <summary>
        /// Only the insertion is locked; OnCreate runs afterwards, outside the lock. The chunk map
        /// is flagged for redraw. Last_rotation -1 is stored as 7, so the next draw at any other
        /// rotation rebuilds sprites.
        /// </summary>
        public void AddUser(WorldUser item)
        {
            lock (this)
                objects.Add(item);
            item.OnCreate(this);
            WorldChunkHandler.GetChunk(new Point(X, Y)).Redraw_map = true;
            Last_rotation = -1;
        }
        /// <summary>
        /// Like AddUser, but inserts through objects.AddBack.
        /// </summary>
        public void AddUserBack(WorldUser item)
        {
            lock (this)
                objects.AddBack(item);
            item.OnCreate(this);
            WorldChunkHandler.GetChunk(new Point(X, Y)).Redraw_map = true;
            Last_rotation = -1;
        }
        /// <summary>
        /// Replaces every static object with item. Clearing and adding are two separately locked
        /// steps.
        /// </summary>
        public void SetUser(WorldUser item)
        {
            lock (this)
                objects.Clear();
            AddUser(item);
            WorldChunkHandler.GetChunk(new Point(X, Y)).Redraw_map = true;
            Last_rotation = -1;
        }
        /// <summary>
        /// On a tile without rails or bridges the rail replaces everything present. Otherwise the
        /// rail is refused when one with the same Variation overlaps it: above Variation 1 the
        /// Directions must be equal, and at 1 or below directions of equal parity collide, such as
        /// 0 and 2. Accepted rails are added at the back on bridge tiles and through AddUser
        /// elsewhere.
        /// </summary>
        public bool AddRail(IRailsUser rail)
        {
            if (!objects.Has_rails && !objects.Has_bridge)
            {
                SetUser(rail.User);
                return true;
            }

            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] is IRailsUser)
                {
                    IRailsUser user = (IRailsUser)objects[i];
                    if (user.Variation == rail.Variation)
                    {
                        if (user.Variation > 1)
                        {
                            if (user.Direction == rail.Direction) return false;
                        }
                        else if (user.Direction % 2 == rail.Direction % 2)
                            return false;
                    }
                }
            }
            if (objects.Has_bridge || objects.Has_rail_bridge)
                AddUserBack(rail.User);
            else
                AddUser(rail.User);
            return true;
        }

        /// <summary>
        /// Can_build holds only for land at or below the mountain threshold with nothing locked.
        /// Objects unsuited to the terrain are then destroyed: non-water users on water and
        /// non-mountain users on mountains. On flat land everything is cleared when a locked object
        /// blocks building and objects.ThisLocked is false; otherwise only non-land users are
        /// removed.
        /// </summary>
        public void UpdateCanBuild()
        {
            Can_build = objects.Locked == null && !Is_water && !Is_mountain;
            if (Is_water)
            {
                objects.DestroyNonWaterUsers();
            }
            else if (Is_mountain)
            {
                objects.DestroyNonMountainUsers();
            }
            else if (!Can_build && !objects.ThisLocked)
            {
                objects.Clear();
                objects.DestroyLockedNonLand();
            }
            else
            {
                objects.DestroyNonLandUsers();
            }
        }
        /// <summary>
        /// Only a block parent checks anything. Its Right, Bottom and BottomRight neighbours
        /// (indices 4, 6 and 7) form the rest of the block, and any of them showing a different
        /// visual entity forces InvalidateGraphics, which breaks the block.
        /// </summary>
        public void ValidateGraphics()
        {
            if (Big_parent == this)
            {
                TileEntity tile = Visual_entity;
                if (this[4].Visual_entity != tile || this[6].Visual_entity != tile || this[7].Visual_entity != tile)
                    InvalidateGraphics();
            }
        }

        /// <summary>
        /// Does nothing on water or when a mountain is already locked. Otherwise every object is
        /// replaced by a MountainUser, which uses Main.data.Mountains[0] when the ground entity
        /// names no mountain.
        /// </summary>
        public void SetMountainGraphics()
        {
            if (Is_water || objects.Locked is MountainUser)
            {
                return;
            }
            SetUser(new MountainUser(Position, this, Entity.Mountain.Entity ?? Main.data.Mountains[0]));
        }

        /// <summary>
        /// Moves the tile to the shared ocean graphics when it is not a shore and otherwise leaves
        /// its graphics alone.
        /// </summary>
        public void ValidateWater()
        {
            if (!IsShore())
            {
                Graphics = TileOceanGraphics.Get();
            }
        }

        /// <summary>
        /// Swaps graphics without breaking big blocks, preparing neighbours, flagging the chunk map
        /// or running UpdateCanBuild. The one exception is lowering a raised water tile through
        /// SetHeight, which does run those checks.
        /// </summary>
        public void TempSetGraphics(TileEntity entity)
        {
            if (entity == null)
            {
                Graphics = TileOceanGraphics.Get();
                if (Height > 0)
                    SetHeight(-0.1f, true);
            }
            else
            {
                Graphics = new TileGroundGraphics();
                Graphics.SetEntity(entity);
            }
        }

        /// <summary>
        /// A null entity turns the tile into water and lowers positive heights to -0.1. Any other
        /// entity reuses the ground graphics, creating them when the tile was water, and the tile
        /// may start a big block when Variation/256 is below Big_chance; Variation 64 gives 0.25.
        /// Afterwards the chunk map is flagged, and either the neighbourhood is prepared
        /// (prepare_info) or only UpdateCanBuild runs.
        /// </summary>
        public void SetGraphics(TileEntity entity, bool prepare_info = true, bool force = false, bool first = true)
        {
            if (Entity == entity && !force)
                return;
            if (Big_parent != null)
                UnsetBig();

            if (entity == null)
            {
                bool shore = IsShore();
                if (Is_water)
                {
                    // The tile is already water and its graphics match its shore state, so the
                    // redraw flag and the preparation below are skipped as well.
                    if (shore && !(Graphics is TileOceanGraphics) || !shore && Graphics is TileOceanGraphics)
                        return;
                }
                if (shore)
                {
                    Graphics = new TileWaterGraphics();
                }
                else
                {
                    Graphics = TileOceanGraphics.Get();
                }
                if (Height > 0)
                    SetHeight(-0.1f, true);
            }
            else
            {
                if (Is_water)
                    Graphics = new TileGroundGraphics();
                Graphics.SetEntity(entity);
                if (Variation / 256f < Visual_entity.Big_chance)
                    SetBig(prepare_info);
            }
            WorldChunkHandler.GetChunk(new Point(X, Y)).Redraw_map = true;
            if (prepare_info)
                PrepareTileGraphics(first);
            else
                UpdateCanBuild();
        }

        /// <summary>
        /// A tile counts as shore when it lies on the map edge or when any of its eight neighbours
        /// is land.
        /// </summary>
        private bool IsShore()
        {
            return Is_at_the_edge || !ConnectionLeft.Is_water || !ConnectionTop.Is_water || !ConnectionRight.Is_water || !ConnectionBottom.Is_water || !ConnectionTopLeft.Is_water || !ConnectionTopRight.Is_water || !ConnectionBottomLeft.Is_water || !ConnectionBottomRight.Is_water;
        }

        /// <summary>
        /// Treats this tile as the bottom-right corner of a 2×2 block whose parent is its top-left
        /// neighbour. The entity must define Big, and TopLeft, Top and Left must each exist, have
        /// no big parent and show the same visual entity; otherwise nothing changes.
        /// </summary>
        public void SetBig(bool prepare_info = true)
        {
            TileEntity tile = Visual_entity;
            if (tile.Big == null)
                return;
            if (this[0] == null || this[0].Big_parent != null || this[0].Visual_entity != tile)
                return;
            if (this[1] == null || this[1].Big_parent != null || this[1].Visual_entity != tile)
                return;
            if (this[3] == null || this[3].Big_parent != null || this[3].Visual_entity != tile)
                return;

            this[0].Big_parent = this[0];
            this[1].Big_parent = this[0];
            this[3].Big_parent = this[0];
            Big_parent = this[0];
            if (prepare_info)
            {
                this[0].PrepareTileGraphics();
                this[1].PrepareTileGraphics();
                this[3].PrepareTileGraphics();
            }
        }
        /// <summary>
        /// A child forwards the call to its parent. The parent clears itself and its Right, Bottom
        /// and BottomRight tiles, then prepares those three with their neighbours, which reaches
        /// the parent too.
        /// </summary>
        public void UnsetBig()
        {
            if (Big_parent == null)
                return;
            if (Big_parent != this)
            {
                Big_parent.UnsetBig();
                return;
            }
            Big_parent = null;
            this[4].Big_parent = null;
            this[6].Big_parent = null;
            this[7].Big_parent = null;
            this[4].PrepareTileGraphics();
            this[6].PrepareTileGraphics();
            this[7].PrepareTileGraphics();
        }
        /// <summary>
        /// Rebuilds only the terrain sprites; big-block membership is not reconsidered.
        /// </summary>
        public void SetVariation(byte variation)
        {
            Variation = variation;
            Graphics?.SetSprites(this);
        }

        /// <summary>
        /// Breaks the big block when this tile's visual entity differs from the parent's or no
        /// longer defines Big. A mountain-height tile without a locked MountainUser is flattened to
        /// 0, which also reruns UpdateCanBuild before the object arrays validate themselves and
        /// report bad rails into invalid_rails.
        /// </summary>
        public void CheckIfValid(GrowArray<IRailsUser> invalid_rails)
        {
            if (Big_parent != null)
            {
                if (Big_parent.Visual_entity != Visual_entity || Visual_entity.Big == null)
                    UnsetBig();
            }

            if (Is_mountain && !(objects.Locked is MountainUser))
            {
                SetHeight(0);
            }
            dynamic_objects.CheckIfValid();
            objects.CheckIfValid(invalid_rails);
        }

        /// <summary>
        /// The removal is locked; flagging the chunk map happens afterwards.
        /// </summary>
        public void RemoveUser(ref int id)
        {
            lock (this)
                objects.RemoveAt(ref id);
            WorldChunkHandler.GetChunk(new Point(X, Y)).Redraw_map = true;
        }

        /// <summary>
        /// Prefers a match on this tile. Otherwise it takes the neighbour with a match at the
        /// smallest grid distance, so orthogonal neighbours (1) beat diagonal ones (about 1.41),
        /// and among equals the lower direction index wins. Returns null when none of the nine
        /// tiles holds one.
        /// </summary>
        public T GetClosest<T>(Vector3 position) where T : WorldUser
        {
            WorldUser user = objects.Get(typeof(T));
            if (user != null)
                return (T)(object)user;
            float distance = float.MaxValue;
            for (int i = 0; i < 8; i++)
            {
                TileUser tile = this[i];
                if (tile != null)
                {
                    WorldUser stop = tile.objects.Get(typeof(T));
                    if (stop != null)
                    {
                        float this_distance = Vector2.Distance(new Vector2(X, Y), new Vector2(tile.X, tile.Y));
                        if (this_distance < distance)
                        {
                            distance = this_distance;
                            user = stop;
                        }
                    }
                }
            }

            return (T)(object)user;
        }
        public ref Chunk GetChunk()
        {
            return ref WorldChunkHandler.GetChunk(new Point(X, Y));
        }
        /// <summary>
        /// Additions and removals are serialized by locking the chunk's ui_draw_users collection.
        /// </summary>
        public void AddChunkUI(IUIDrawUser user)
        {
            var chunk = GetChunk();
            lock (chunk.ui_draw_users)
                chunk.ui_draw_users.Add(user);
        }
        public void RemoveChunkUI(IUIDrawUser user)
        {
            var chunk = GetChunk();
            lock (chunk.ui_draw_users)
                chunk.ui_draw_users.Remove(user);
        }

        /// <summary>
        /// Edit mode allows building regardless of the chunk's flag.
        /// </summary>
        public bool CanChunkBuild()
        {
            return GetChunk().can_build || Main.World.edit_mode;
        }

        public void Destroy()
        {
            dynamic_objects.Clear();
            objects.Clear();
        }

        /// <summary>
        /// Edit mode reports every resource as present. Otherwise a tile without a biome reports
        /// none.
        /// </summary>
        public bool GetResource(string name)
        {
            if (Main.World.edit_mode)
                return true;
            return biome_tile != ushort.MaxValue && Biome.GetResource(name);
        }

        /// <summary>
        /// Destroys every rails object except train spawners and leaves other objects in place. The
        /// loop runs from the end, so an entry removed by Destroy does not shift the indices still
        /// to visit.
        /// </summary>
        public void ClearManMade()
        {
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                var x = (objects[i] as IRailsUser);
                if (x != null && !(x is TrainSpawnerUser))
                    objects[i].Destroy();
            }
        }

        /// <summary>
        /// Writes, in order: Variation, Height, the big-parent code, the water flag, then either
        /// the ground entity id or the ocean flag, the objects, the biome entity and fertility.
        /// SetData reads the same sequence.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += Variation;
            stream += Height;
            // The codes are 0 for no block, 255 for the parent itself, 1 for TopLeft, 2 for Top
            // and 3 for Left.
            if (Big_parent == null)
                stream += (byte)0;
            else if (Big_parent == this)
            {
                stream += (byte)255;
            }
            else if (Big_parent == this[0])
                stream += (byte)1;
            else if (Big_parent == this[1])
                stream += (byte)2;
            else stream += (byte)3;
            stream += Is_water;
            if (!Is_water)
            {
                stream += header.AddEntity(Entity);
            }
            else
            {
                stream += Graphics is TileOceanGraphics;
            }
            objects.GetData(header, stream);
            // A tile without a biome is saved as a null entity, and SetData turns that back into
            // ushort.MaxValue.
            stream += header.AddEntity(biome_tile == ushort.MaxValue ? null : Biome);
            stream += fertility;
        }
        /// <summary>
        /// Must read fields in exactly the order GetData writes them, since the stream carries no
        /// field markers.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            Variation = stream;
            Height = stream;
            byte big = stream;
            // Child links are resolved later through header.end_tasks, so the neighbour lookup
            // runs after the rest of loading. The codes map 1 to index 0 (TopLeft), 2 to 1 (Top)
            // and anything else to 3 (Left).
            if (big != 0)
            {
                if (big == 255)
                {
                    Big_parent = this;
                }
                else if (big == 1)
                {
                    header.end_tasks.Add(task: () =>
                    {
                        LoadBigParent(0);
                    });
                }
                else if (big == 2)
                {
                    header.end_tasks.Add(task: () =>
                    {
                        LoadBigParent(1);
                    });
                }
                else
                    header.end_tasks.Add(task: () =>
                    {
                        LoadBigParent(3);
                    });
            }
            // For water tiles, saves older than 0.1.45 carry no ocean flag. The || short-circuits,
            // so that flag is read only from newer saves, and its value picks ocean graphics when
            // true.
            if (stream)
            {
                if (header.version < new STVisual.Utility.Version(0, 1, 45) || !stream)
                    Graphics = new TileWaterGraphics();
                else
                    Graphics = TileOceanGraphics.Get();
            }
            else
            {
                Graphics = new TileGroundGraphics();
                Graphics.SetEntity(header.GetEntity<TileEntity>(stream));
            }
            objects = new UserArray(this);
            objects.SetData(header, stream);
            dynamic_objects = new ThreadSafeUserArray<WorldUser>(1);

            // Saves older than 0.3.0 store no biome or fertility. The biome comes from the ground
            // entity's Threshold_id, and fertility falls from 255 at height 0 to 0 at 0.5; height
            // 0.25 gives 127. Negative heights and heights above 0.5 get 0.
            if (header.version < new STVisual.Utility.Version(0, 3, 0))
            {
                biome_tile = (ushort)((Graphics as TileGroundGraphics)?.Entity.Threshold_id ?? ushort.MaxValue);
                if (Height < 0)
                    fertility = 0;
                else if (Height > 0.5f)
                    fertility = 0;
                else
                    fertility = (byte)((1f - Height / 0.5f) * 255);
            }
            else
            {
                TileEntity ent = header.GetEntity<TileEntity>(stream);
                if (ent != null)
                    biome_tile = (ushort)ent.Threshold_id;
                else
                    biome_tile = ushort.MaxValue;
                fertility = stream;
            }
        }

        /// <summary>
        /// Called only from the deferred load tasks; id is a direction index.
        /// </summary>
        private void LoadBigParent (int id)
        {
            Big_parent = this[id];
        }
    }
}
