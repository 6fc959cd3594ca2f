/*
 * Represents one piece of track on a tile: a straight piece, a diagonal, or one of two curve
 * shapes, each in one of four directions, with signals that CanAddSignal limits to two. Construct
 * fixes the shape, entry point, length and collision shape. OnCreate then builds the two end
 * connections, registers collision and signals and raises the built counter, and DoDestroy undoes
 * those steps. GetRailPosition and GetClosestRailPoint convert between a distance along the track
 * and a world position, measured from the stored entry point. A small Usage struct tracks
 * overgrowth over game time, and static helpers save links to rails and connections and later
 * resolve them by tile position, shape and direction.
 */
namespace Sweet_Transit.World.User
{

    using System;
    using System.Runtime.CompilerServices;
    using CustomGraphics;
    using CustomGraphics.Drawing;
    using Entity;
    using Entity.Collision;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using STMG;
    using STMG.Drawing;
    using STMG.Utility;
    using STVisual.Utility;
    using World.Build;

    /// <summary>
    /// Implements IRailsUser by exposing rail_variation and direction through Variation and
    /// Direction. Implements the collision interfaces through collision_position, which sits in
    /// collision list 1 while the rail exists.
    /// </summary>
    public class RailsUser : WorldUser, ICollisionCheckUser, ICollisionCheck, IRailsUser
    {
        /// <summary>
        /// Leaves the rail unset: entity stays null until SetData reads it and calls Construct, so
        /// CheckIfValid returns false before that.
        /// </summary>
        public RailsUser()
        {
        }

        /// <summary>
        /// Base receives the tile's position, which Construct then uses as the rail centre for the
        /// entry point and the collision shape. Construct takes direction before variation.
        /// </summary>
        public RailsUser(TileUser tile, int variation, int direction, RailsEntity entity) : base(tile.Position, tile)
        {
            this.Construct(entity, direction, variation);
        }

        /// <summary>
        /// settings.frame becomes the variation, and settings.entity must be a RailsEntity or the
        /// cast throws.
        /// </summary>
        public RailsUser(TileUser tile, BuildItemSettings settings) : base(tile.Position, tile)
        {
            this.Construct((RailsEntity)settings.entity, settings.direction, settings.frame);
        }

        /// <summary>
        /// Binds the rail to the tile, but entity stays unset until Construct runs, as SetData
        /// does.
        /// </summary>
        public RailsUser(TileUser tile) : base(tile.Position, tile)
        {
        }

        /// <summary>
        /// Order matters here. SetStartAndDistance reads rail_variation and direction, and the
        /// Collision property handed to collision_position is computed from them, so both are
        /// assigned first. Usage starts at zero overgrowth, stamped with the current game second;
        /// SetData may replace it afterwards.
        /// </summary>
        protected void Construct(RailsEntity entity, int direction, int variation)
        {
            this.entity = entity;
            this.direction = direction;
            this.rail_variation = variation;
            this.usage = new Usage(0);
            this.SetStartAndDistance();
            this.collision_position = new CollisionPosition(this.position, this.Collision, this);
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 v = camera.WorldToScreen(this.position);
            // The sprite set comes from GetSprite, chosen by rail_variation, and the frame is then
            // picked by the tile's variation and this rail's direction.
            DrawRailSpriteEntity drawSprite = this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite);
            drawSprite.Draw(layers, v, Color.White, camera.Zoom, 0f, DrawFlag.None);
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].Draw(camera, layers);
                }
            }
            // Overgrowth is drawn only for the user whose id is 0, and only once it is above zero.
            // CalculateOvergrow also writes: it advances the stored overgrowth to the current game
            // second, so drawing ages the rail as a side effect.
            if (this.id == 0 && this.usage.CalculateOvergrow(this.entity.Overgrow_rate) > 0 && this.tile.Entity.RailsDecoration != null)
            {
                this.tile.Entity.RailsDecoration.Draw(camera, layers, this.tile, this.usage.Overgrow_percent);
            }
            // Static toggle shared by every rail; it adds the reservation overlay on layer 20.
            if (RailsUser.Show_segments)
            {
                RailsUtility.DrawSignalSegmentsReservation(this, drawSprite.Entity.Visualization, camera, layers[20], v, 0f);
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Vector2 v = camera.WorldToScreen(this.position);
            DrawRailSpriteEntity drawSprite = this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite);
            // State 2 is used while placing a signal on a tile that holds other objects. In remove
            // mode the state is 0 when the rail can be destroyed and 1 when it cannot. Otherwise
            // the signal count is passed as the state.
            if (this.tile.objects.Count > 1 && build_id == BuildID.RailSignal)
            {
                drawSprite.DrawBuildMode(layers, v, build_id, 2, camera.Zoom, 0f, DrawFlag.None);
            }
            else if (Main.World.build_data.Remove_mode)
            {
                drawSprite.DrawBuildMode(layers, v, build_id, this.CanDestroy() ? 0 : 1, camera.Zoom, 0f, DrawFlag.None);
            }
            else
            {
                drawSprite.DrawBuildMode(layers, v, build_id, this.Signals, camera.Zoom, 0f, DrawFlag.None);
            }
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].DrawBuildMode(camera, layers, build_id);
                }
                // The direction marker uses the first signal's Direction plus 4, and it is drawn
                // only for build ids ordered before Blueprint.
                if (build_id < BuildID.Blueprint)
                {
                    RailsUtility.DrawSignalDirection(this, camera, layers, this.signals[0].Direction + 4, this.position);
                }
            }
            // Build id 0 shows reservations, like the normal draw with Show_segments on; every
            // other build id shows the signal segments instead.
            if (build_id == 0)
            {
                RailsUtility.DrawSignalSegmentsReservation(this, drawSprite.Entity.Visualization, camera, layers[20], v, 0f);
                return;
            }
            RailsUtility.DrawSignalSegments(this, drawSprite.Entity.Visualization, camera, layers[20], v, 0f);
        }

        /// <summary>
        /// Draws frame 0 of the track visualization, tinted with color, and then each signal's
        /// ghost, with no build-mode state.
        /// </summary>
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite).Entity.Visualization.Draw(layers[0], 0, this.direction, camera.WorldToScreen(this.position), color, camera.Zoom, ChunkDrawHelper.direction_sprite, 0f);
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].DrawGhost(camera, layers, color);
                }
            }
        }

        /// <summary>
        /// Draws only the reservation overlay on layer 20, without the track sprite.
        /// </summary>
        public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers)
        {
            DrawRailSpriteEntity drawSprite = this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite);
            RailsUtility.DrawSignalSegmentsReservation(this, drawSprite.Entity.Visualization, camera, layers[20], camera.WorldToScreen(this.position), 0f);
        }

        /// <summary>
        /// Draws the segment overlay with a caller-chosen color and sort offset, again without the
        /// track sprite.
        /// </summary>
        public void DrawPath(Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset)
        {
            DrawRailSpriteEntity drawSprite = this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite);
            RailsUtility.DrawSignalSegments(this, drawSprite.Entity.Visualization, camera, layers[20], camera.WorldToScreen(this.position), color, sort_offset);
        }

        /// <summary>
        /// Uses the map variant of the visualization, drawn into a single batch layer rather than
        /// the sprite layers.
        /// </summary>
        public void DrawPathMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            this.GetSprite().GetDrawSprite(this.tile.Variation, this.direction, ChunkDrawHelper.direction_sprite).Entity.Visualization_map.Draw(layer, 0, this.direction, camera.WorldToScreen(this.position), color, camera.Zoom, ChunkDrawHelper.direction_sprite);
        }

        public void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            this.collision_position.Draw(camera, layer, color);
        }

        /// <summary>
        /// A signal tints the rail's map pixels by blending the first signal's map color over the
        /// rail color. DestroySignal flags the chunk map so this blend is refreshed.
        /// </summary>
        public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
        {
            Color c = this.Map_color;
            if (this.signals != null)
            {
                c = ColorUtility.Blend(this.signals[0].entity.Map_color, c);
            }
            RailsUser.DrawMap(buffer, offset, length, this.Variation, this.Direction, c);
        }

        /// <summary>
        /// Paints a 2x2 block of map pixels. length is the row stride: offset and offset+1 form the
        /// first row, and offset+length and offset+length+1 form the second. Each pixel is blended,
        /// not overwritten. Straight and diagonal pieces fill all four pixels, curves fill three
        /// and leave one out by direction, and other variations draw nothing.
        /// </summary>
        public static void DrawMap(Color[] buffer, int offset, int length, int variation, int direction, Color color)
        {
            if (variation == 0 || variation == 1)
            {
                buffer[offset] = ColorUtility.Blend(color, buffer[offset]);
                buffer[offset + 1] = ColorUtility.Blend(color, buffer[offset + 1]);
                buffer[offset + length] = ColorUtility.Blend(color, buffer[offset + length]);
                buffer[offset + length + 1] = ColorUtility.Blend(color, buffer[offset + length + 1]);
                return;
            }
            if (variation != 2 && variation != 3)
            {
                return;
            }
            switch (direction)
            {
                // Direction 0 leaves buffer[offset] unblended, direction 1 leaves offset+length,
                // direction 2 leaves offset+length+1, and direction 3 leaves offset+1.
                case 0:
                    buffer[offset + 1] = ColorUtility.Blend(color, buffer[offset + 1]);
                    buffer[offset + length] = ColorUtility.Blend(color, buffer[offset + length]);
                    buffer[offset + length + 1] = ColorUtility.Blend(color, buffer[offset + length + 1]);
                    return;
                case 1:
                    buffer[offset] = ColorUtility.Blend(color, buffer[offset]);
                    buffer[offset + 1] = ColorUtility.Blend(color, buffer[offset + 1]);
                    buffer[offset + length + 1] = ColorUtility.Blend(color, buffer[offset + length + 1]);
                    return;
                case 2:
                    buffer[offset] = ColorUtility.Blend(color, buffer[offset]);
                    buffer[offset + 1] = ColorUtility.Blend(color, buffer[offset + 1]);
                    buffer[offset + length] = ColorUtility.Blend(color, buffer[offset + length]);
                    return;
                case 3:
                    buffer[offset] = ColorUtility.Blend(color, buffer[offset]);
                    buffer[offset + length] = ColorUtility.Blend(color, buffer[offset + length]);
                    buffer[offset + length + 1] = ColorUtility.Blend(color, buffer[offset + length + 1]);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// The first signal is returned when its Drive_direction matches. Otherwise, with two
        /// signals, the second one is returned without checking its own Drive_direction, and with
        /// one signal the result is null.
        /// </summary>
        public RailSignalUser GetSignal(SignalDirection direction)
        {
            if (this.signals == null)
            {
                return null;
            }
            if (this.signals[0].Drive_direction == direction)
            {
                return this.signals[0];
            }
            if (this.signals.Length == 2)
            {
                return this.signals[1];
            }
            return null;
        }

        /// <summary>
        /// Same lookup, but by the signal's Direction value. With one signal the Direction must
        /// match exactly; with two, a non-matching first signal makes the second one the result for
        /// any direction.
        /// </summary>
        public RailSignalUser GetSignal(int direction)
        {
            if (this.signals == null)
            {
                return null;
            }
            if (this.signals.Length == 1)
            {
                if (this.signals[0].Direction == direction)
                {
                    return this.signals[0];
                }
                return null;
            }
            else
            {
                if (this.signals[0].Direction == direction)
                {
                    return this.signals[0];
                }
                return this.signals[1];
            }
        }

        /// <summary>
        /// A signal may be added only when this rail is the tile's only object and nothing is
        /// locked there. There must also be no signal yet, or a single signal with another
        /// Direction. This keeps at most two signals with distinct Direction values.
        /// </summary>
        public bool CanAddSignal(int direction)
        {
            if (this.tile.objects.Count > 1 || this.tile.objects.Locked != null)
            {
                return false;
            }
            if (this.signals != null && (this.signals.Length > 1 || this.signals[0].Direction == direction))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends by copying into an array one entry longer; it does not call CanAddSignal itself.
        /// The signal's OnCreate runs after it is in the array, so this rail already lists it at
        /// that point.
        /// </summary>
        public void AddSignal(BuildItemSettings settings)
        {
            RailSignalUser railSignalUser = new RailSignalUser(settings, this);
            if (this.signals == null)
            {
                this.signals = new RailSignalUser[] { railSignalUser };
            }
            else
            {
                RailSignalUser[] grown = new RailSignalUser[this.signals.Length + 1];
                this.signals.CopyTo(grown, 0);
                grown[grown.Length - 1] = railSignalUser;
                this.signals = grown;
            }
            railSignalUser.OnCreate(this.tile);
        }

        /// <summary>
        /// Ignored once this rail is marked destroyed, so if a signal's Destroy leads back here
        /// while DoDestroy loops over signals, the array being looped over stays unchanged. A user
        /// that is not in the array also leaves it unchanged.
        /// </summary>
        public void DestroySignal(RailSignalUser user)
        {
            if (this.destroyed)
            {
                return;
            }
            for (int i = 0; i < this.signals.Length; i++)
            {
                if (this.signals[i] == user)
                {
                    this.DestroySignal(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Copies every entry except pos, in order, into a shorter array. Removing the last signal
        /// sets signals to null rather than an empty array, keeping the rule that a non-null
        /// signals array has an entry at index 0, which the draw and map code read. The chunk map
        /// is flagged because DrawMap blends the signal color.
        /// </summary>
        private void DestroySignal(int pos)
        {
            this.tile.GetChunk().Redraw_map = true;
            if (this.signals.Length == 1)
            {
                this.signals = null;
                return;
            }
            RailSignalUser[] kept = new RailSignalUser[this.signals.Length - 1];
            int kept_count = 0;
            for (int i = 0; i < this.signals.Length; i++)
            {
                if (i != pos)
                {
                    kept[kept_count++] = this.signals[i];
                }
            }
            this.signals = kept;
        }

        /// <summary>
        /// Counts how many of the two neighbours along a straight rail's axis hold a station
        /// matching station, by reference or by Name; diagonals and curves return 0. Even
        /// directions look left and right, odd directions top and bottom. For example, a straight
        /// rail at direction 2 between two tiles of a same-named station returns 2.
        /// </summary>
        public int StationConnections(ref StationUser station)
        {
            if (this.rail_variation != 0)
            {
                return 0;
            }
            if (this.direction % 2 == 0)
            {
                return this.CheckStationConnection(this.tile.ConnectionLeft, ref station) + this.CheckStationConnection(this.tile.ConnectionRight, ref station);
            }
            return this.CheckStationConnection(this.tile.ConnectionTop, ref station) + this.CheckStationConnection(this.tile.ConnectionBottom, ref station);
        }

        /// <summary>
        /// Turns the ref lookup into 0 or 1 so StationConnections can add up both sides; station
        /// may be replaced along the way.
        /// </summary>
        private int CheckStationConnection(TileUser tile, ref StationUser station)
        {
            if (this.GetStation(tile, ref station))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// True when a straight rail has a neighbour along its axis whose station is this one or
        /// shares its Name. Always false for non-straight rails and for a null station.
        /// </summary>
        public bool ConnectsToStation(StationUser station)
        {
            if (this.rail_variation > 0 || station == null)
            {
                return false;
            }
            if (this.direction % 2 == 0)
            {
                return this.GetStation(this.tile.ConnectionLeft, station) || this.GetStation(this.tile.ConnectionRight, station);
            }
            return this.GetStation(this.tile.ConnectionTop, station) || this.GetStation(this.tile.ConnectionBottom, station);
        }

        /// <summary>
        /// True when a straight rail has any station on either neighbour along its axis, whatever
        /// the station's name.
        /// </summary>
        public bool ConnectsToStation()
        {
            if (this.rail_variation > 0)
            {
                return false;
            }
            if (this.direction % 2 == 0)
            {
                return this.GetStation(this.tile.ConnectionLeft) || this.GetStation(this.tile.ConnectionRight);
            }
            return this.GetStation(this.tile.ConnectionTop) || this.GetStation(this.tile.ConnectionBottom);
        }

        /// <summary>
        /// A neighbour counts only when the object locked on its tile is an ISelectable that
        /// reports Connects and selects a StationUser.
        /// </summary>
        private bool GetStation(TileUser tile, StationUser station)
        {
            ISelectable selectable = tile.objects.Locked as ISelectable;
            if (selectable != null && selectable.Connects && selectable.Get_select_user is StationUser)
            {
                StationUser neighbour = (StationUser)selectable.Get_select_user;
                if (station == neighbour || station.Name == neighbour.Name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the neighbour is a different object with the same Name, it is written back through
        /// station, so later checks in StationConnections compare against that neighbour. The
        /// identical object returns true and leaves station unchanged.
        /// </summary>
        private bool GetStation(TileUser tile, ref StationUser station)
        {
            ISelectable selectable = tile.objects.Locked as ISelectable;
            if (selectable != null && selectable.Connects && selectable.Get_select_user is StationUser)
            {
                StationUser neighbour = (StationUser)selectable.Get_select_user;
                if (station != neighbour)
                {
                    if (station.Name == neighbour.Name)
                    {
                        station = neighbour;
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        private bool GetStation(TileUser tile)
        {
            ISelectable selectable = tile.objects.Locked as ISelectable;
            return selectable != null && selectable.Connects && selectable.Get_select_user is StationUser;
        }

        /// <summary>
        /// Maps rail_variation to the entity's sprite set: 0 to cross, 1 to diagonal, 2 to corner_a
        /// and 3 to corner_b. Any other value gives null.
        /// </summary>
        public RailSpriteEntity GetSprite()
        {
            switch (this.rail_variation)
            {
                case 0:
                    return this.entity.cross;
                case 1:
                    return this.entity.diagonal;
                case 2:
                    return this.entity.corner_a;
                case 3:
                    return this.entity.corner_b;
                default:
                    return null;
            }
        }

        /// <summary>
        /// start is the point where the track enters the tile, half a tile from the centre
        /// position, and GetRailPosition adds distance from it. For example, a straight rail with
        /// an even direction at (10, 0, 4) starts at (9.5, 0, 4), so GetRailPosition(1) gives
        /// (10.5, 0, 4).
        /// </summary>
        protected void SetStartAndDistance()
        {
            this.Total_distance = RailsUser.GetDistance(this.rail_variation);
            this.start = this.position;
            switch (this.rail_variation)
            {
                case 0:
                    if (this.direction % 2 == 0)
                    {
                        this.start.X -= 0.5f;
                        return;
                    }
                    this.start.Z -= 0.5f;
                    return;
                // Diagonals start at a tile corner: (-0.5, -0.5) from the centre for even
                // directions and (-0.5, +0.5) for odd ones.
                case 1:
                    if (this.direction % 2 == 0)
                    {
                        this.start.X -= 0.5f;
                        this.start.Z -= 0.5f;
                        return;
                    }
                    this.start.X -= 0.5f;
                    this.start.Z += 0.5f;
                    return;
                // Curves start at the middle of one edge, chosen by direction. The direction
                // checks exclude each other, so exactly one offset applies for directions 0 to 3.
                case 2:
                    if (this.direction == 0)
                    {
                        this.start.Z += 0.5f;
                    }
                    if (this.direction == 1)
                    {
                        this.start.X += 0.5f;
                    }
                    if (this.direction == 2)
                    {
                        this.start.Z -= 0.5f;
                    }
                    if (this.direction == 3)
                    {
                        this.start.X -= 0.5f;
                        return;
                    }
                    break;
                case 3:
                    if (this.direction == 0)
                    {
                        this.start.X += 0.5f;
                    }
                    if (this.direction == 1)
                    {
                        this.start.Z -= 0.5f;
                    }
                    if (this.direction == 2)
                    {
                        this.start.X -= 0.5f;
                    }
                    if (this.direction == 3)
                    {
                        this.start.Z += 0.5f;
                        return;
                    }
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Track length within one tile. It is 1 for straight pieces and 1.414 for diagonals,
        /// matching their corner-to-corner span of one tile on both axes. Both curves use 1.147,
        /// and unknown variations give 0.
        /// </summary>
        public static float GetDistance(int variation)
        {
            switch (variation)
            {
                case 0:
                    return 1f;
                case 1:
                    return 1.414f;
                case 2:
                case 3:
                    return 1.147f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Uses this rail's own shape and direction.
        /// </summary>
        private void GetStartEndIDS(out byte start_tile, out byte end_tile)
        {
            RailsUser.GetStartEndIDS(this.rail_variation, this.Direction, out start_tile, out end_tile);
        }

        /// <summary>
        /// Returns the indices of the two neighbour tiles that the rail ends point toward;
        /// GetConnections places each connection halfway to tile[index]. Both outputs stay 0 for
        /// unknown variations, and for curves whose direction is outside 0 to 3.
        /// </summary>
        public static void GetStartEndIDS(int variation, int direction, out byte start_tile, out byte end_tile)
        {
            start_tile = (end_tile = 0);
            switch (variation)
            {
                case 0:
                    if (direction % 2 == 0)
                    {
                        start_tile = 1;
                        end_tile = 6;
                        return;
                    }
                    start_tile = 3;
                    end_tile = 4;
                    return;
                case 1:
                    if (direction % 2 == 0)
                    {
                        start_tile = 0;
                        end_tile = 7;
                        return;
                    }
                    start_tile = 2;
                    end_tile = 5;
                    return;
                case 2:
                    switch (direction)
                    {
                        case 0:
                            start_tile = 4;
                            end_tile = 5;
                            return;
                        case 1:
                            start_tile = 6;
                            end_tile = 0;
                            return;
                        case 2:
                            start_tile = 3;
                            end_tile = 2;
                            return;
                        case 3:
                            start_tile = 1;
                            end_tile = 7;
                            return;
                        default:
                            return;
                    }
                case 3:
                    switch (direction)
                    {
                        case 0:
                            start_tile = 6;
                            end_tile = 2;
                            break;
                        case 1:
                            start_tile = 3;
                            end_tile = 7;
                            break;
                        case 2:
                            start_tile = 1;
                            end_tile = 5;
                            break;
                        case 3:
                            start_tile = 4;
                            end_tile = 0;
                            break;
                        default:
                            return;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The first call builds Connection_start and Connection_end at the halfway points toward
        /// the neighbours picked by GetStartEndIDS, and checks each point for a chunk-border map
        /// redraw. Later calls only Update the existing connections, passing first on unchanged.
        /// Nothing happens once the rail is destroyed.
        /// </summary>
        public void GetConnections(bool first = true)
        {
            if (this.destroyed)
            {
                return;
            }
            if (this.Connection_start == null)
            {
                this.GetStartEndIDS(out var start_tile, out var end_tile);
                // Halfway between tile centres: with this tile at (5, 0, 5) and the neighbour at
                // (4, 0, 5), the connection sits at (4.5, 0, 5).
                Vector3 position = (this.tile[start_tile].Position - this.tile.Position) / 2f + this.tile.Position;
                this.Connection_start = new RailsConnection(this, first, true, position);
                this.CheckIfPositionInvalidatesMap(position);
                position = (this.tile[end_tile].Position - this.tile.Position) / 2f + this.tile.Position;
                this.Connection_end = new RailsConnection(this, first, false, position);
                this.CheckIfPositionInvalidatesMap(position);
                return;
            }
            this.Connection_start.Update(first);
            this.Connection_end.Update(first);
        }

        private void CheckIfPositionInvalidatesMap(Vector3 position)
        {
            RailsUser.CheckIfPositionInvalidatesMap(position, this.tile);
        }

        /// <summary>
        /// A point where X+0.5 or Z+0.5 is a multiple of 16 lies on one of those grid lines. In
        /// that case the chunks holding the four diagonal neighbour tiles are flagged to redraw
        /// their map, with tile.Y used as the Z coordinate and chunk ids of -1 skipped. For
        /// example, X = 31.5 gives 32 % 16 = 0, so the flags are set.
        /// </summary>
        public static void CheckIfPositionInvalidatesMap(Vector3 position, TileUser tile)
        {
            if ((position.X + 0.5f) % 16f == 0f || (position.Z + 0.5f) % 16f == 0f)
            {
                int chunkID = WorldChunkHandler.GetChunkID(new Vector3(tile.X + 1f, 0f, tile.Y + 1f));
                if (chunkID != -1)
                {
                    Main.World.chunks[chunkID].Redraw_map = true;
                }
                chunkID = WorldChunkHandler.GetChunkID(new Vector3(tile.X - 1f, 0f, tile.Y + 1f));
                if (chunkID != -1)
                {
                    Main.World.chunks[chunkID].Redraw_map = true;
                }
                chunkID = WorldChunkHandler.GetChunkID(new Vector3(tile.X + 1f, 0f, tile.Y - 1f));
                if (chunkID != -1)
                {
                    Main.World.chunks[chunkID].Redraw_map = true;
                }
                chunkID = WorldChunkHandler.GetChunkID(new Vector3(tile.X - 1f, 0f, tile.Y - 1f));
                if (chunkID != -1)
                {
                    Main.World.chunks[chunkID].Redraw_map = true;
                }
            }
        }

        /// <summary>
        /// Straight and diagonal pieces look the same in opposite directions, so only direction
        /// parity has to agree: variation 0 at direction 1 matches direction 3. Curves need the
        /// exact direction, and other variations never match.
        /// </summary>
        public static bool Match(IRailsUser rail, int variation, int direction)
        {
            if (rail.Variation != variation)
            {
                return false;
            }
            if (variation == 0 || variation == 1)
            {
                return rail.Direction % 2 == direction % 2;
            }
            return (variation == 2 || variation == 3) && rail.Direction == direction;
        }

        /// <summary>
        /// Instance form, using the entry point stored by SetStartAndDistance.
        /// </summary>
        public Vector3 GetRailPosition(float point)
        {
            return RailsUser.GetRailPosition(point, this.start, this.rail_variation, this.direction);
        }

        /// <summary>
        /// Straight pieces move along X for even directions and along Z for odd ones. Diagonals
        /// move equally on both axes, going down Z for odd directions. Curves add a linear part, a
        /// full point on one axis and half a point on the other, plus a bulge of size GetCurve
        /// turned by the angle point × curve_angle.
        /// </summary>
        public static Vector3 GetRailPosition(float point, Vector3 start, int variation, int direction)
        {
            Vector3 result = start;
            if (variation == 0)
            {
                if (direction % 2 == 0)
                {
                    result.X += point;
                    return result;
                }
                result.Z += point;
                return result;
            }
            else if (variation == 1)
            {
                if (direction % 2 == 0)
                {
                    result.X += point;
                    result.Z += point;
                    return result;
                }
                result.X += point;
                result.Z -= point;
                return result;
            }
            else
            {
                // curve_angle is π/4 radians, so point 0 gives an angle of 0 and point 1 gives 45
                // degrees.
                float angle = point * RailsUser.curve_angle;
                float sin = (float)Math.Sin(angle);
                float cos = (float)Math.Cos(angle);
                float curve = RailsUser.GetCurve(point, 0.26f, 0.18f);
                if (variation == 2)
                {
                    if (direction == 0)
                    {
                        // At point 0 the curve is 0 and the result is start. At point 1 the curve
                        // is also 0 and the result is start + (0.5, 0, -1); since start is centre
                        // + (0, 0, 0.5), the end lands at centre + (0.5, 0, -0.5).
                        result += new Vector3(point / 2f - cos * curve, 0f, -point - sin * curve);
                        return result;
                    }
                    if (direction == 1)
                    {
                        result += new Vector3(-point - sin * curve, 0f, -point / 2f + cos * curve);
                        return result;
                    }
                    if (direction == 2)
                    {
                        result += new Vector3(-point / 2f + cos * curve, 0f, point + sin * curve);
                        return result;
                    }
                    result += new Vector3(point + sin * curve, 0f, point / 2f - cos * curve);
                    return result;
                }
                else
                {
                    if (direction == 0)
                    {
                        result += new Vector3(-point - sin * curve, 0f, point / 2f - cos * curve);
                        return result;
                    }
                    if (direction == 1)
                    {
                        result += new Vector3(point / 2f - cos * curve, 0f, point + sin * curve);
                        return result;
                    }
                    if (direction == 2)
                    {
                        result += new Vector3(point + sin * curve, 0f, -point / 2f + cos * curve);
                        return result;
                    }
                    result += new Vector3(-point / 2f + cos * curve, 0f, -point - sin * curve);
                    return result;
                }
            }
        }

        /// <summary>
        /// Weighting 2p(1-p)²·a + 2p²(1-p)·b, which is zero at p = 0 and p = 1, so a curve meets
        /// its end points exactly. Example: p = 0.5 with the weights 0.26 and 0.18 gives 0.065 +
        /// 0.045 = 0.11.
        /// </summary>
        private static float GetCurve(float point, float a, float b)
        {
            float rest = 1f - point;
            return 2f * point * rest * rest * a + 2f * point * point * rest * b;
        }

        /// <summary>
        /// Inverse of GetRailPosition: it finds the distance along the track nearest to position.
        /// Straight rails take the offset from start on their axis, clamped to 0..Total_distance.
        /// Diagonals and curves read the connections, so GetConnections must have run first.
        /// </summary>
        public float GetClosestRailPoint(Vector3 position)
        {
            switch (this.rail_variation)
            {
                case 0:
                    if (this.direction % 2 == 0)
                    {
                        return MathHelper.Clamp(position.X - this.start.X, 0f, this.Total_distance);
                    }
                    return MathHelper.Clamp(position.Z - this.start.Z, 0f, this.Total_distance);
                case 1:
                    // The absolute X and Z offsets from the end connection are summed, halved and
                    // scaled. At the end this gives Total_distance. At the start, one tile away on
                    // both axes, (1+1)/2 = 1 gives 0. The result is clamped.
                    position -= this.Connection_end.Position;
                    if (position.X < 0f)
                    {
                        position.X = -position.X;
                    }
                    if (position.Z < 0f)
                    {
                        position.Z = -position.Z;
                    }
                    position.X = this.Total_distance - (position.X + position.Z) / 2f * this.Total_distance;
                    return MathHelper.Clamp(position.X, 0f, this.Total_distance);
                case 2:
                // The straight-line distance from the start connection, taken as a share of the
                // chord between the two connections and scaled by Total_distance; this result is
                // not clamped.
                case 3:
                    {
                        float end_distance = Vector3.Distance(this.Connection_start.Position, this.Connection_end.Position);
                        return Vector3.Distance(this.Connection_start.Position, position) / end_distance * this.Total_distance;
                    }
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Undoes OnCreate. It leaves the tile, flags border chunk maps at both connection points,
        /// then clears the connections, so their positions are read before Clear. It also refreshes
        /// tile graphics when the entity has a tile replacement and the world is loaded, destroys
        /// the signals, removes collision and lowers the built count.
        /// </summary>
        protected override void DoDestroy()
        {
            this.tile.RemoveUser(ref this.id);
            this.CheckIfPositionInvalidatesMap(this.Connection_start.Position);
            this.CheckIfPositionInvalidatesMap(this.Connection_end.Position);
            this.Connection_start.Clear();
            this.Connection_end.Clear();
            if (this.entity.Tile_replace.Entity != null && Main.World.loaded)
            {
                this.tile.InvalidateGraphics();
            }
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].Destroy();
                }
            }
            Chunk.World.collisions[1].Remove(this.collision_position);
            // The threshold counters are shared, so they change under a lock on the Rails table;
            // OnCreate increments the same entry.
            lock (Main.World.threshold.Rails)
            {
                Main.World.threshold.Rails[this.entity.Threshold_id].Built--;
            }
        }

        public override bool CanDestroy()
        {
            // The base check runs only when RailsUtility allows the rail to be destroyed.
            return RailsUtility.CanDestroyRail(this) && base.CanDestroy();
        }

        /// <summary>
        /// Construct must have run, since entity and collision_position are used here. Connections
        /// are built before any signal's OnCreate.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            this.GetConnections(true);
            if (this.entity.Tile_replace.Entity != null && Main.World.loaded)
            {
                tile.InvalidateGraphics();
            }
            Chunk.World.collisions[1].Add(this.collision_position);
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].OnCreate(tile);
                }
            }
            lock (Main.World.threshold.Rails)
            {
                Main.World.threshold.Rails[this.entity.Threshold_id].Built++;
            }
        }

        public override bool CheckIfValid()
        {
            // A rail counts as valid once it has an entity, which Construct or SetData sets.
            return this.entity != null;
        }

        public void MarkUsage()
        {
            // Trims overgrowth by the entity's Overgrow_trim_step, at most once per game second;
            // see Usage.Mark.
            this.usage.Mark(this.entity.Overgrow_trim_step);
        }

        /// <summary>
        /// Field order must match SetData: position X and Z, the entity index from the header,
        /// variation, direction, signal count, each signal's own data, and then the overgrowth
        /// byte. CalculateOvergrow brings the value up to date before it is written. SetData does
        /// not read the leading 0 byte.
        /// </summary>
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)0;
            stream += this.position.X;
            stream += this.position.Z;
            stream += header.AddEntity(this.entity);
            stream += this.rail_variation;
            stream += this.direction;
            stream += this.Signals;
            if (this.signals != null)
            {
                for (int i = 0; i < this.signals.Length; i++)
                {
                    this.signals[i].GetData(header, stream);
                }
            }
            stream += this.usage.CalculateOvergrow(this.entity.Overgrow_rate);
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // The first float read is X and the second is Z, as GetData wrote them.
            this.position = new Vector3((float)stream, 0f, (float)stream);
            this.entity = header.GetEntity<RailsEntity>((int)stream);
            this.rail_variation = (int)stream;
            this.direction = (int)stream;
            int signal_count = (int)stream;
            if (signal_count > 0)
            {
                this.signals = new RailSignalUser[signal_count];
                for (int i = 0; i < this.signals.Length; i++)
                {
                    // Each signal is read through UserArray and then bound to this rail with
                    // SetData(this).
                    this.signals[i] = UserArray.GetUser<RailSignalUser>(header, stream, this.tile);
                    this.signals[i].SetData(this);
                }
            }
            // Construct runs after the fields are read: it recomputes start, length and collision
            // and resets usage to zero overgrowth. Saves that carry no overgrowth byte keep that
            // zero, while newer saves replace it with the stored value.
            this.Construct(this.entity, this.direction, this.rail_variation);
            if (header.version > new STVisual.Utility.Version(0U, 1U, 49U))
            {
                this.usage = new Usage((byte)stream);
            }
        }

        /// <summary>
        /// Writes the parent rail's link followed by the connection's Start flag. When there is no
        /// connection or its rail is destroyed, a lone -1 is written instead.
        /// </summary>
        public static void GetConnectionDataLink(RailsConnection connection, SavingStream stream)
        {
            if (connection == null || connection.Parent.User.destroyed)
            {
                stream += -1f;
                return;
            }
            RailsUser.GetDataLink(connection.Parent, stream);
            stream += connection.Start;
        }

        /// <summary>
        /// Reads what GetConnectionDataLink wrote and returns a delegate. The tile lookup runs only
        /// when the delegate is invoked, not while reading. A first float of -1 means no link, and
        /// nothing more is read.
        /// </summary>
        public static Func<RailsConnection> SetConnectionDataLink(ReadingStream stream)
        {
            float x = (float)stream;
            if (x == -1f)
            {
                return new Func<RailsConnection>(() => null);
            }
            Vector3 _position = default(Vector3);
            _position.X = x;
            _position.Y = 0f;
            _position.Z = (float)stream;
            int _variation = (int)stream;
            int _direction = (int)stream;
            bool _start = (bool)stream;
            return new Func<RailsConnection>(() => RailsUser.SetConnection(_position, _variation, _direction, _start));
        }

        /// <summary>
        /// Returns the start or end connection of the first rail on the tile at position that has
        /// exactly this variation and direction, or null when none matches.
        /// </summary>
        private static RailsConnection SetConnection(Vector3 position, int variation, int direction, bool start)
        {
            TileUser user = WorldChunkHandler.GetUser(position);
            for (int i = 0; i < user.objects.Count; i++)
            {
                if (user.objects[i] is IRailsUser)
                {
                    IRailsUser railsUser = (IRailsUser)user.objects[i];
                    if (railsUser.Variation == variation && railsUser.Direction == direction)
                    {
                        if (!start)
                        {
                            return railsUser.Connection_end;
                        }
                        return railsUser.Connection_start;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes position X and Z, variation and direction. A null or destroyed rail is written as
        /// a single -1, which SetDataLink reads as no link.
        /// </summary>
        public static void GetDataLink(IRailsUser rail, SavingStream stream)
        {
            if (rail == null || rail.User.destroyed)
            {
                stream += -1f;
                return;
            }
            stream += rail.User.position.X;
            stream += rail.User.position.Z;
            stream += rail.Variation;
            stream += rail.Direction;
        }

        /// <summary>
        /// Reads GetDataLink's fields in the same order and defers the tile lookup into the
        /// returned delegate.
        /// </summary>
        public static Func<IRailsUser> SetDataLink(ReadingStream stream)
        {
            float x = (float)stream;
            if (x == -1f)
            {
                return new Func<IRailsUser>(() => null);
            }
            Vector3 _position = default(Vector3);
            _position.X = x;
            _position.Y = 0f;
            _position.Z = (float)stream;
            int _variation = (int)stream;
            int _direction = (int)stream;
            return new Func<IRailsUser>(() => RailsUser.SetRail(_position, _variation, _direction));
        }

        /// <summary>
        /// Unlike SetConnection, straight and diagonal pieces also match a direction with the same
        /// parity. A TrainSpawnerUser is compared as variation 0 whatever its own Variation.
        /// Returns the first match in the tile's object order, or null.
        /// </summary>
        public static IRailsUser SetRail(Vector3 position, int variation, int direction)
        {
            TileUser user = WorldChunkHandler.GetUser(position);
            for (int i = 0; i < user.objects.Count; i++)
            {
                if (user.objects[i] is IRailsUser)
                {
                    IRailsUser railsUser = (IRailsUser)user.objects[i];
                    int candidate_variation = ((railsUser is TrainSpawnerUser) ? 0 : railsUser.Variation);
                    if (candidate_variation == variation && (railsUser.Direction == direction || (variation < 2 && railsUser.Direction % 2 == direction % 2)))
                    {
                        return railsUser;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Supplies sprites, map color, overgrowth rates, the threshold id and cost; it is null
        /// until Construct or SetData sets it.
        /// </summary>
        public RailsEntity entity;

        /// <summary>
        /// 0 is straight, 1 diagonal, and 2 and 3 are the two curve shapes, as used by GetSprite,
        /// GetDistance and GetRailPosition.
        /// </summary>
        public int rail_variation;

        /// <summary>
        /// Ranges over 0 to 3; straight and diagonal pieces depend only on its parity.
        /// </summary>
        public int direction;

        /// <summary>
        /// Entry point set by SetStartAndDistance, used as the origin by GetRailPosition and
        /// GetClosestRailPoint.
        /// </summary>
        private Vector3 start;

        /// <summary>
        /// Mutable struct held in a field, so CalculateOvergrow and Mark change it in place.
        /// </summary>
        private Usage usage;

        private const float curve_angle = 0.785398f;

        public static bool Show_segments;

        /// <summary>
        /// Either null or non-empty, and at most two entries when added through CanAddSignal.
        /// </summary>
        public RailSignalUser[] signals;

        public CollisionPosition collision_position;

        /// <summary>
        /// Track length from GetDistance, used as the upper bound for rail points.
        /// </summary>
        public float Total_distance { get; private set; }

        /// <summary>
        /// Created on the first GetConnections call, so it is null until OnCreate has run.
        /// </summary>
        public RailsConnection Connection_start { get; private set; }

        public RailsConnection Connection_end { get; private set; }

        public Vector3 Start
        {
            get
            {
                return this.start;
            }
        }

        public int Variation
        {
            get
            {
                return this.rail_variation;
            }
        }

        public int Direction
        {
            get
            {
                return this.direction;
            }
        }

        /// <summary>
        /// Signal count, 0 when signals is null; written to saves and passed as the build-mode draw
        /// state.
        /// </summary>
        public int Signals
        {
            get
            {
                if (this.signals == null)
                {
                    return 0;
                }
                return this.signals.Length;
            }
        }

        public WorldUser User
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Recomputed from variation and direction on each read; Construct passes it to
        /// collision_position once.
        /// </summary>
        public ICollision Collision
        {
            get
            {
                return RailsEntity.GetCollision(this.rail_variation, this.direction);
            }
        }

        public Color Map_color
        {
            get
            {
                return this.entity.Map_color;
            }
        }

        public override EntityWithCost Cost_entity
        {
            get
            {
                return this.entity;
            }
        }

        /// <summary>
        /// Stores overgrowth as a byte from 0 to 255, plus the game second of its last update. The
        /// second is kept modulo 65535 so it fits a ushort.
        /// </summary>
        private struct Usage
        {
            public float Overgrow_percent
            {
                get
                {
                    // Scales the byte to 0..1; for example, 128 gives about 0.502.
                    return overgrow / 255f;
                }
            }

            public Usage(byte overgrow)
            {
                this.overgrow = overgrow;
                // The timestamp starts at the current game second, so growth is measured from
                // creation or load.
                this.last_rail = (ushort)(Main.World.time.Second_gametime % 65535);
            }

            /// <summary>
            /// Grows overgrowth by the whole units of elapsed seconds × rate, capped at 255. While
            /// less than one unit has built up, the timestamp is kept, so short intervals still add
            /// up. Example: last_rail 65530 and now 5 become now 65540, so 10 seconds at rate 0.25
            /// give 2.
            /// </summary>
            public byte CalculateOvergrow(float rate)
            {
                int now = Main.World.time.Second_gametime % 65535;
                // A reading below last_rail means the modulo counter wrapped, so one full period
                // is added back.
                if (now < last_rail)
                {
                    now += 65535;
                }
                int growth = (int)((now - last_rail) * rate);
                if (growth == 0)
                {
                    return this.overgrow;
                }
                this.last_rail = (ushort)now;
                this.overgrow = (byte)Math.Min(this.overgrow + growth, 255);
                return this.overgrow;
            }

            /// <summary>
            /// Lowers overgrowth by step, stopping at 0, and restamps the time. A second call
            /// within the same game second does nothing.
            /// </summary>
            public void Mark(byte step)
            {
                int now = Main.World.time.Second_gametime % 65535;
                if (now < last_rail)
                {
                    now += 65535;
                }
                if (now - last_rail == 0)
                {
                    return;
                }
                if (this.overgrow > step)
                {
                    this.overgrow -= step;
                }
                else
                {
                    this.overgrow = 0;
                }
                this.last_rail = (ushort)(Main.World.time.Second_gametime % 65535);
            }

            /// <summary>
            /// Current overgrowth from 0 to 255, read through Overgrow_percent and written by
            /// GetData.
            /// </summary>
            public byte overgrow;

            /// <summary>
            /// Game second modulo 65535 of the last growth or trim.
            /// </summary>
            private ushort last_rail;
        }
    }
}
