/*
 * Models a rail ramp onto a bridge: a straight segment 3 units long whose end sits one unit higher
 * than its start. Creating it builds two rails connections, locks its tile and the two neighbours
 * on its axis, and adds a collision to the world's second collision list. For non-dummy entities
 * it also adds 3 to the rail bridge threshold counter, and DoDestroy reverses each of these steps.
 * GetRailPosition and GetClosestRailPoint convert between a position along the ramp and world
 * coordinates for all four directions. The signal and station members are fixed stubs returning
 * null, false or 0. Saving writes position, entity, bridge variation and direction, and loading
 * reads them back.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.Build;
using STMG.Drawing;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.UI;

namespace Sweet_Transit.World.User
{
    public class RailBridgeRampUser : WorldUser, ICollisionCheckUser, IRailsUser
    {
        public RailBridgeEntity entity;         
        public CollisionPosition collision_position;
 
        /// <summary>
        /// Both IRailsUser and ICollisionCheckUser see this ramp as its own world user.
        /// </summary>
        public WorldUser User => this;
        public int Direction { get; private set; }

        public int Variation => 4;
        /// <summary>
        /// Matches the 3 horizontal units between start and end set in GetStartEndPositions.
        /// </summary>
        public float Total_distance => 3f;
        public int Signals => 0;

        public RailsConnection Connection_start { get; private set; }
        public RailsConnection Connection_end { get; private set; }
        /// <summary>
        /// Built anew from the entity on each read, using the current direction.
        /// </summary>
        public ICollision Collision => entity.GetCollision (Direction);
        public Color Map_color => entity.Map_color;

        // ----------------------------------

        public RailBridgeRampUser () { }
        public RailBridgeRampUser (BuildItemSettings settings)
            : base (settings.position, settings.tile)
        {
            entity = (RailBridgeEntity) settings.entity;
            // Wraps the build direction into the four axis directions the switches below handle.
            Direction = settings.direction % 4;
        }

        protected override void DoDraw (Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Sets the flag on the layer collection before any ramp sprite is drawn.
            layers.has_bridge = true;
            var screen_position = camera.WorldToScreen (position);
            entity.Ramp_bottom?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers, screen_position, Color.White, 20, 4, 5, camera.Zoom);
            entity.Ramp_middle?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers, screen_position, Color.White, 23, 8, 5, camera.Zoom);
            entity.Ramp_top?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers, screen_position, Color.White, 23, 8, 5, camera.Zoom);
            // The water mask is added when the tile of the first piece joined at the raised end is
            // water.
            if (Connection_end.Connections[0].Parent.User.tile.Is_water && entity.Ramp_water_mask != null)
                entity.Ramp_water_mask.Sprite.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.WaterInfo], screen_position, Color.White, camera.Zoom);
        }

        protected override void DoDrawBuildMode (Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            layers.has_bridge = true;
            var color = BuildData.Color_world_collision;
            var screen_position = camera.WorldToScreen (position);

            // Rail build mode highlights the ramp as selectable. In remove mode it is marked
            // destroyable only for build ids from RailBridge upward.
            if (build_id == BuildID.Rails && !Main.World.build_data.Remove_mode) color = BuildData.Color_world_selection;
            else if (Main.World.build_data.Remove_mode && CanDestroy () && build_id >= BuildID.RailBridge) color = BuildData.Color_world_can_destroy;

            entity.Ramp_bottom?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.RailsTop], screen_position, color, camera.Zoom);
            entity.Ramp_middle?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.EntityMiddle], screen_position, color, camera.Zoom);
            entity.Ramp_top?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.EntityMiddle], screen_position, color, camera.Zoom);

            // Build ids up to RailBridge show signal segments. Train shows reservations instead of
            // segment colours and skips the rest.
            if (build_id <= BuildID.RailBridge)
            {
                if (build_id == BuildID.Train)
                {
                    DrawSignalSegments (camera, layers, screen_position, RailsUtility.GetReservationColor (Connection_start.signal_segment), 0f);
                    return;
                }
                // Segment colour comes from the start connection's signal segment.
                DrawSignalSegments (camera, layers, screen_position, RailsUtility.GetSegmantColor (Connection_start.signal_segment), 0f);
            }
        }

        private void DrawSignalSegments (Camera camera, DrawSpriteCollectionLayers layers, Vector2 screen_position, Color color, float sort_offset)
        {
            // Segment overlays are hidden when the world HUD is off.
            if (Main.World.no_hud) return;
            entity.Visualization_ramp_bottom.Draw (layers[(int) DrawLayers.RailsTop], 0, Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
            entity.Visualization_ramp_middle.Draw (layers[(int) DrawLayers.EntityMiddle], 0, Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
            entity.Visualization_ramp_top.Draw (layers[(int) DrawLayers.EntityMiddle], 0, Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        }

        public override void DrawGhost (Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            var screen_position = camera.WorldToScreen (position);
            entity.Ramp_bottom?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.ShadowsRailsMiddle], screen_position, color, camera.Zoom);
            entity.Ramp_middle?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.ShadowsRailsMiddle], screen_position, color, camera.Zoom, 0f, DrawFlag.Bridge);
            entity.Ramp_top?.GetDrawSprite (tile.Variation, Direction, ChunkDrawHelper.direction_sprite).Draw (layers[(int) DrawLayers.ShadowsRailsMiddle], screen_position, color, camera.Zoom, 0f, DrawFlag.Bridge);
        }

        public void DrawPath (Camera camera, DrawSpriteCollectionLayers layers)
        {
            // Paths are drawn only for the main world camera, not for other cameras.
            if (camera != Main.World.camera) return; 
            DrawSignalSegments (camera, layers, camera.WorldToScreen (position), RailsUtility.GetReservationColor (Connection_start.signal_segment), 0f);
        }

        public void DrawPath (Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset)
        {
            if (camera != Main.World.camera) return; 
            DrawSignalSegments (camera, layers, camera.WorldToScreen (position), color, sort_offset);
        }

        public void DrawPathMap (Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            entity.Visualization_ramp_map.Draw (layer, 0, Direction, camera.WorldToScreen (position), color, camera.Zoom, ChunkDrawHelper.direction_sprite); 
        }

        public void DrawCollision (Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            collision_position.Draw (camera, layer, color);
        }

        public override void DrawMap (Color[] buffer, int offset, int length, TileUser tile)
        {
            DrawMapFlat (buffer, offset, length, entity.Map_color);
        }

        /// <summary>
        /// Dummy ramps report themselves invalid.
        /// </summary>
        public override bool CheckIfValid () => !entity.Dummy;

        // ---------------------------------------------------------------

        public override EntityWithCost Cost_entity => entity;
        /// <summary>
        /// The tile under the ramp takes the entity's replacement tile entity.
        /// </summary>
        public override TileEntity Get_tile_entity => entity.Tile_replace;

        // ---------------------------------------------------------------

        public Vector3 GetRailPosition (float point)
        {
            // Point is a fraction from start (0) to end (1). Up to 0.2 the height stays at 0.0001.
            // Beyond it, the height is EaseInOut of (point-0.2)*1.25, which maps 0.2..1 to 0..1
            // and replaces the interpolated Y rather than adding to it. Example: point 0.6 passes
            // 0.5 to the ease.
            var res = (Connection_end.Position - Connection_start.Position) * point + Connection_start.Position;
            if (point > 0.2f) res.Y = Keyframe.EaseInOut.Invoke ((point - 0.2f) * 1.25f);
            else res.Y = 0.0001f;
            return res;
        }

        public float GetClosestRailPoint (Vector3 position)
        {
            // Each case returns the distance from the start connection along the ramp axis,
            // clamped to 0..3. Example: direction 0 with the ramp at X=10 puts start at 11.5 and
            // end at 8.5. A position at X=10 then gives 3-10+8.5=1.5.
            switch (Direction)
            {
                case 0: return MathHelper.Clamp (Total_distance - position.X + Connection_end.Position.X, 0, Total_distance);
                case 1: return MathHelper.Clamp (position.Z - Connection_start.Position.Z, 0, Total_distance);
                case 2: return MathHelper.Clamp (position.X - Connection_start.Position.X, 0, Total_distance);
                default: return MathHelper.Clamp (Total_distance - position.Z + Connection_end.Position.Z, 0, Total_distance);
            }
        }

        /// <summary>
        /// Start and end lie 1.5 units either side of the centre along the ramp axis, with the end
        /// raised by 1. Directions 0 and 2 run along X, and 1 and 3 run along Z. Any other value
        /// leaves both points at the centre.
        /// </summary>
        private void GetStartEndPositions (out Vector3 start, out Vector3 end)
        {
            start = end = position;
            switch (Direction)
            {
                case 0: { start += new Vector3 (1.5f, 0, 0); end += new Vector3 (-1.5f, 1f, 0); break; }
                case 1: { start += new Vector3 (0, 0, -1.5f); end += new Vector3 (0, 1f, 1.5f); break; }
                case 2: { start += new Vector3 (-1.5f, 0, 0); end += new Vector3 (1.5f, 1f, 0); break; }
                case 3: { start += new Vector3 (0, 0, 1.5f); end += new Vector3 (0, 1f, -1.5f); break; }
            }
        }

        /// <summary>
        /// The first call creates the two connections at the ramp ends. Later calls only refresh
        /// them with the same flag. A destroyed ramp is ignored.
        /// </summary>
        public void GetConnections (bool first = true)
        {
            if (destroyed) return;
            if (Connection_start == null) 
            {
                GetStartEndPositions (out var start, out var end);
                Connection_start = new RailsConnection (this, first, true, start);
                Connection_end = new RailsConnection (this, first, false, end); 
            }
            else
            {
                Connection_start.Update (first);
                Connection_end.Update (first);
            }
        }

        public override void OnCreate (TileUser tile)
        {
            base.OnCreate (tile);
            // Connections are built before tiles are locked and the collision is registered. Dummy
            // ramps still do all three and skip only the threshold count.
            GetConnections ();
            LockTiles (true);
            collision_position = new CollisionPosition (position, entity.GetCollision (Direction), this);
            Chunk.World.collisions[1].Add (collision_position);

            if (entity.Dummy) return;
            lock (Main.World.threshold.Rail_bridges)
            {
                // Adds 3, and DoDestroy subtracts the same 3 under the same lock.
                Main.World.threshold.Rail_bridges[entity.Threshold_id].Built += 3;
            }
        }

        private void LockTiles (bool value)
        {
            // Assigns or clears this ramp as the locker of its own tile and of two neighbours
            // chosen by direction parity. DoDestroy passes false to release them.
            tile.objects.Locked = value ? this : null;
            if (Direction % 2 == 0)
            {
                tile.ConnectionTop.objects.Locked = value ? this : null;
                tile.ConnectionBottom.objects.Locked = value ? this : null;
            }
            else
            {
                tile.ConnectionLeft.objects.Locked = value ? this : null;
                tile.ConnectionRight.objects.Locked = value ? this : null;
            }
        }
 
        protected override void DoDestroy ()
        {
            // Teardown mirrors OnCreate: it leaves the tile, clears both connections, unlocks the
            // tiles and removes the collision before adjusting the counter.
            tile.RemoveUser (ref id);
            Connection_start.Clear ();
            Connection_end.Clear ();
            LockTiles (false);
            Chunk.World.collisions[1].Remove (collision_position);

            if (entity.Dummy) return;
            lock (Main.World.threshold.Rail_bridges)
            {
                Main.World.threshold.Rail_bridges[entity.Threshold_id].Built -= 3;
            }

            // For each add threshold there should be one that gets substracted
        }

        public override bool CanDestroy ()
        {
            // The ramp can be removed only if it, every RailBridgeUser reached past its raised end
            // and the piece that ends that walk can all be destroyed as rail. The walk follows the
            // opposite end of each first connection. It stops at the first parent that is not a
            // bridge, or at a bridge with no connections, and that final parent is checked too.
            var can_destroy = RailsUtility.CanDestroyRail (this) && base.CanDestroy ();
            if (Connection_end.Connections == null) return can_destroy;
            var con = Connection_end.Connections[0].GetOposite ();
            while (true)
            {
                if (con.Parent is not RailBridgeUser user) break;
                can_destroy &= RailsUtility.CanDestroyRail (user);
                if (con.Connections == null) break;
                con = con.Connections[0].GetOposite ();
            }
            can_destroy &= RailsUtility.CanDestroyRail (con.Parent);
            return can_destroy;
        }

        // ---------------------------------------------------------------

        public int StationConnections (ref StationUser station) => 0;
        public bool ConnectsToStation (StationUser station) => false; 
        public bool ConnectsToStation () => false; 

        // ---------------------------------------------------------------

        public RailSignalUser GetSignal (int direction) => null;
        public RailSignalUser GetSignal (SignalDirection direction) => null;
        public bool CanAddSignal (int direction) => false;
        public void AddSignal (BuildItemSettings settings) { }
        public void DestroySignal (RailSignalUser signal) { }

        // ---------------------------------------------------------------

        public override void GetData (SavingHeader header, SavingStream stream)
        {
            // SetData reads these fields in the same order but does not read this type byte.
            // Position Y is not stored and comes back as 0.
            stream += (byte) UserID.RailBridgeRamp;
            stream += position.X;
            stream += position.Z; 
            stream += header.AddEntity (entity);
            stream += entity.Bridge_variation;
            stream += Direction;
        }

        public override void SetData (SavingHeader header, ReadingStream stream)
        {
            position = new Vector3 (stream, 0, stream);
            entity = header.GetEntity<RailBridgeEntity> (stream);
            // Only saves newer than the compared version contain the variation field. When the
            // header cannot resolve the entity, that variation is used to build a new
            // RailBridgeEntity.
            if (header.version > new STVisual.Utility.Version (0u, 1u, 41u))
            {
                var variation = (int) stream;
                if (entity == null) entity = new RailBridgeEntity (variation);
            }
            // Read last, matching the write order in GetData.
            Direction = stream;
        }
    }
}
