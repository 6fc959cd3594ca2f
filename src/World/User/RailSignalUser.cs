/*
 * Models a rail signal placed on one rail piece. It works out which way trains pass it, draws its
 * post and current light, keeps the built count for its signal type, and saves and loads itself.
 * The light is computed lazily: UpdateLights marks this signal and, in turn, its chain parents for
 * recalculation, and the next DoDraw calls RecalculateLightsSprite, which reads the reservation
 * state of the signal segment in front. Chain parents are the chain signals found by walking
 * backwards along unsignalled rails from GetBackConnection, so a change ahead of a signal can also
 * refresh the ones behind it. Drive_direction, set by GetDirection, decides which rail end counts
 * as front and which as back.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using System;

namespace Sweet_Transit.World.User
{
    public class RailSignalUser : WorldUser, ISelectable, IWorldUserInfo
    {
        /// <summary>
        /// Signal type; it supplies the sprites, the Chain and Requirements flags and the
        /// Threshold_id used for the built counters.
        /// </summary>
        public RailSignalEntity entity;
        public IRailsUser Rail { get; private set; }
        /// <summary>
        /// Placement direction taken from the build settings; together with the rail's variation it
        /// selects Drive_direction and the sprite frame.
        /// </summary>
        public int Direction { get; private set; }
        /// <summary>
        /// Set only by GetDirection; combinations it does not list leave the previous value in
        /// place.
        /// </summary>
        public SignalDirection Drive_direction { get; private set; }

        /// <summary>
        /// 0 means the light is current, 1 means DoDraw must recompute it, and 2 means UpdateLights
        /// is propagating through this signal right now, which stops a cycle among chain parents
        /// from recursing forever.
        /// </summary>
        private byte recalculate_light_sprite;
        private LightColor light;
        /// <summary>
        /// Chain signals behind this one that must repaint when this one changes; rebuilt only by
        /// GetChainParents.
        /// </summary>
        private GrowArray<RailSignalUser> chain_parents;

        /// <summary>
        /// Present only when entity.Requirements is set; the constructor, ChangeEntity and SetData
        /// keep this pairing.
        /// </summary>
        public ISignalRequirement requirement;

        public override EntityWithCost Cost_entity
        {
            get
            {
                return entity;
            }
        }

        /// <summary>
        /// True only for a Disabled light; Reserved and Possible do not count as blocked.
        /// </summary>
        public bool Blocked
        {
            get
            {
                return light == LightColor.Disabled;
            }
        }

        #region ISelectable

        WorldUser ISelectable.Get_select_user
        {
            get
            {
                return this;
            }
        }

        bool ISelectable.Connects
        {
            get => true;
            // Assignments are ignored, so Connects always reads true.
            set { }
        }

        public bool Needs_connection
        {
            get => false;
        }

        #endregion

        /// <summary>
        /// Used for loading: SetData(header, stream) and then SetData(IRailsUser) fill in the
        /// state, and Rail stays null until the second call.
        /// </summary>
        public RailSignalUser()
        {

        }

        public RailSignalUser(BuildItemSettings settings, IRailsUser rail) : base(settings.position, rail.User.tile)
        {
            Rail = rail;
            entity = (RailSignalEntity)settings.entity;
            Direction = settings.direction;
            // GetDirection reads both Rail and Direction, so it has to run after both are
            // assigned.
            GetDirection();
            chain_parents = new GrowArray<RailSignalUser>(1);
            if (entity.Requirements)
            {
                // When the settings carry a byte buffer, the requirement is read from it, and the
                // end tasks collected while reading are handed to the world's remove_tasks.
                if (settings.buffer is byte[] buffer)
                {
                    SavingHeader header = new SavingHeader();
                    ReadingStream stream = new ReadingStream(buffer);
                    requirement = SignalRequrementUtility.Get(this, header, stream);
                    header.end_tasks.Transfer(Main.World.remove_tasks);
                }
                else
                {
                    // Without stored settings, a signal type that uses requirements starts with a
                    // length requirement.
                    requirement = new SignalLengthRequirement();
                }
            }
            // Signals are kept at height 0; those on raised rails get their lift from
            // entity.Bridge_height when drawn.
            position.Y = 0;
        }

        protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
        {
            Vector2 screen_position = camera.WorldToScreen(position);
            // The light is recomputed here after UpdateLights set the flag. If the front segment
            // is not valid yet, the flag stays 1 and a later frame tries again.
            if (recalculate_light_sprite == 1)
            {
                RecalculateLightsSprite();
            }
            IDrawSpriteEntity draw = entity.Sprite.GetDrawSprite(0, Direction, ChunkDrawHelper.direction_sprite);
            // Rail variations above 4 are drawn raised by entity.Bridge_height, with a sort depth
            // offset by entity.Bridge_sort; the post and the light use the same height and depth.
            if (Rail.Variation > 4)
            {
                draw.DrawHeight(layers, screen_position, entity.Bridge_height, Color.White, 23, 8, 5, camera.Zoom, (35 + entity.Bridge_sort) * camera.Zoom);
                // Only the sprite for the current light is drawn, and a null sprite for that state
                // draws nothing.
                switch (light)
                {
                    case LightColor.Disabled:
                        entity.Light_disabled?.DrawHeight(screen_position, entity.Bridge_height, camera.Zoom, layers, 0, Direction, (35 + entity.Bridge_sort) * camera.Zoom);
                        break;
                    case LightColor.Reserved:
                        entity.Light_reserved?.DrawHeight(screen_position, entity.Bridge_height, camera.Zoom, layers, 0, Direction, (35 + entity.Bridge_sort) * camera.Zoom);
                        break;
                    case LightColor.Enabled:
                        entity.Light_enabled?.DrawHeight(screen_position, entity.Bridge_height, camera.Zoom, layers, 0, Direction, (35 + entity.Bridge_sort) * camera.Zoom);
                        break;
                    case LightColor.Possible:
                        entity.Light_possible?.DrawHeight(screen_position, entity.Bridge_height, camera.Zoom, layers, 0, Direction, (35 + entity.Bridge_sort) * camera.Zoom);
                        break;
                }
            }
            else
            {
                draw.Draw(layers, screen_position, Color.White, 23, 8, 5, camera.Zoom);
                switch (light)
                {
                    case LightColor.Disabled:
                        entity.Light_disabled?.Draw(screen_position, camera.Zoom, layers, 0, Direction);
                        break;
                    case LightColor.Reserved:
                        entity.Light_reserved?.Draw(screen_position, camera.Zoom, layers, 0, Direction);
                        break;
                    case LightColor.Enabled:
                        entity.Light_enabled?.Draw(screen_position, camera.Zoom, layers, 0, Direction);
                        break;
                    case LightColor.Possible:
                        entity.Light_possible?.Draw(screen_position, camera.Zoom, layers, 0, Direction);
                        break;
                }
            }
        }

        protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
        {
            Vector2 screen_position = camera.WorldToScreen(position);
            // Colour precedence: the dim default, then the collision colour for build ids up to 9,
            // then the selection colour in signal remove mode over a valid target, and for raised
            // signals in rail build mode the dim colour again.
            Color color = BuildData.Color_world_not_important;
            IDrawSpriteEntity draw = entity.Sprite.GetDrawSprite(0, Direction, ChunkDrawHelper.direction_sprite);
            if (build_id <= (BuildID)9)
            {
                color = BuildData.Color_world_collision;
            }
            if (build_id == BuildID.RailSignal)
            {
                if (BuildModeValid() && Main.World.build_data.Remove_mode)
                {
                    color = BuildData.Color_world_selection;
                }
            }
            if (Rail.Variation > 4)
            {
                if (build_id == BuildID.Rails)
                {
                    color = BuildData.Color_world_not_important;
                }
                draw.DrawHeight(layers[23], screen_position, entity.Bridge_height, color, camera.Zoom, (50 + entity.Bridge_sort) * camera.Zoom);
                if (build_id == BuildID.RailSignal)
                {
                    // The build-mode icon is moved up so it sits over the raised post, by an
                    // amount that grows with Bridge_height and zoom.
                    entity.BM_icon.Draw(layers[24], 0, 0, screen_position - new Vector2(0, entity.Bridge_height * 91 * camera.Zoom), BuildData.Color_helpers, Main.settings.ui_zoom_map, 0, 0);
                }
            }
            else
            {
                draw.Draw(layers[23], screen_position, color, camera.Zoom);
                if (build_id == BuildID.RailSignal)
                {
                    entity.BM_icon.Draw(layers[24], 0, 0, screen_position, BuildData.Color_helpers, Main.settings.ui_zoom_map, 0, 0);
                }
            }
        }

        /// <summary>
        /// Ghosts draw on layer 2 with the caller's tint and make the same raised-or-flat choice as
        /// DoDraw.
        /// </summary>
        public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            IDrawSpriteEntity draw = entity.Sprite.GetDrawSprite(0, Direction, ChunkDrawHelper.direction_sprite);
            if (Rail.Variation > 4)
            {
                draw.DrawHeight(layers[2], camera.WorldToScreen(position), entity.Bridge_height, color, camera.Zoom);
            }
            else
            {
                draw.Draw(layers[2], camera.WorldToScreen(position), color, camera.Zoom);
            }
        }

        #region Get chain

        public void GetChainParents()
        {
            // The lock on this instance keeps two concurrent rebuilds from interleaving their
            // Clear and Add calls on chain_parents.
            lock (this)
            {
                GetChainParentsLocal();
            }
        }

        public void ShowTooltip()
        {

        }

        /// <summary>
        /// Walks backwards from the back connection. For each neighbouring rail it looks at the
        /// signal whose front points toward this one: a chain signal there becomes a parent, an
        /// unsignalled rail is searched further, and any other rail ends that branch. Example: the
        /// back end touches rail A, which has no signals, and A's far end touches rail B, which
        /// carries a chain signal facing here; B's signal is added and the walk stops at B.
        /// </summary>
        private void GetChainParentsLocal()
        {
            chain_parents.Clear();
            Hash<RailsConnection> to_search = new Hash<RailsConnection>((RailsConnection a, RailsConnection b) => a == b);
            Hash<RailsConnection> searched = new Hash<RailsConnection>((RailsConnection a, RailsConnection b) => a == b);
            to_search.Add(GetBackConnection(), false);
            while (to_search.Count > 0)
            {
                RailsConnection connection = to_search.GetLast();
                // searched holds the visited connections, so loops in the track cannot be walked
                // twice.
                searched.Add(connection, false);
                if (connection.Connections != null)
                {
                    for (int i = 0; i < connection.Connections.Length; i++)
                    {
                        RailsConnection oposite = connection.Connections[i].GetOposite();
                        if (searched.Contains(oposite))
                        {
                            continue;
                        }
                        RailSignalUser pre_signal = oposite.Parent.GetSignal(oposite.Start ? SignalDirection.Forward : SignalDirection.Backward);
                        if (pre_signal != null && pre_signal.entity.Chain)
                        {
                            chain_parents.Add(pre_signal);
                        }
                        else if (oposite.Parent.Signals == 0)
                        {
                            to_search.Add(oposite, false);
                        }
                    }
                }
            }
        }

        #endregion

        #region Update lights

        /// <summary>
        /// Marks this signal and, recursively, its chain parents for recalculation at their next
        /// draw; the temporary value 2 makes the method return early if a cycle leads back here.
        /// </summary>
        public void UpdateLights()
        {
            if (recalculate_light_sprite == 2)
            {
                return;
            }
            recalculate_light_sprite = 2;
            for (int i = 0; i < chain_parents.Count; i++)
            {
                chain_parents[i].UpdateLights();
            }
            recalculate_light_sprite = 1;
        }

        private void RecalculateLightsSprite()
        {
            RailsConnection front = GetFrontConnection();
            // Without a valid segment in front nothing can be decided, and leaving the flag at 1
            // retries the calculation on a later draw.
            if (front == null || !front.signal_segment.Valid)
            {
                return;
            }
            recalculate_light_sprite = 0;
            if (front.signal_segment.Reserved)
            {
                // The light is Reserved when the same train also holds the segment behind this
                // signal (the other end of this rail), and Disabled when a different train holds
                // the segment ahead.
                if (front.signal_segment.Train == front.GetOposite().signal_segment.Train)
                {
                    light = LightColor.Reserved;
                }
                else
                {
                    light = LightColor.Disabled;
                }
            }
            else if (entity.Chain || front.signal_segment.Segment.Multi_part)
            {
                UpdateChainLightsSprite();
            }
            else
            {
                light = LightColor.Enabled;
            }
        }

        /// <summary>
        /// Searches forward from the front connection and counts the exits it reaches:
        /// counter_total counts every exit found, and counter_reserved counts only the exits
        /// through which a train could continue. Dead ends, and non-chain signals on unreserved
        /// segments, count as open; reserved segments count only toward the total. The result is
        /// Disabled with no open exit, Enabled when all exits are open and Possible in between. For
        /// example, one free non-chain signal and one reserved segment give 1 of 2, so the light is
        /// Possible.
        /// </summary>
        private void UpdateChainLightsSprite()
        {
            Hash<RailsConnection> to_search = new Hash<RailsConnection>((RailsConnection a, RailsConnection b) => a == b);
            Hash<RailsConnection> searched = new Hash<RailsConnection>((RailsConnection a, RailsConnection b) => a == b);
            to_search.Add(GetFrontConnection(), false);
            int counter_reserved = 0;
            int counter_total = 0;
            while (to_search.Count > 0)
            {
                RailsConnection connection = to_search.GetLast();
                searched.Add(connection, false);
                if (connection.Connections == null)
                {
                    counter_reserved++;
                    counter_total++;
                    continue;
                }
                for (int i = 0; i < connection.Connections.Length; i++)
                {
                    RailsConnection oposite = connection.Connections[i].GetOposite();
                    // Connections without a valid segment are skipped without being counted.
                    if (searched.Contains(oposite) || !oposite.signal_segment.Valid)
                    {
                        continue;
                    }
                    // post_signal is the neighbour's signal whose front points away from here,
                    // that is, the next signal a train would meet.
                    RailSignalUser post_signal = oposite.Parent.GetSignal(oposite.End ? SignalDirection.Forward : SignalDirection.Backward);
                    if (post_signal != null)
                    {
                        // For a non-chain signal in a multi-part segment, any next signal ends
                        // that branch as an open exit, whatever its reservation.
                        if (!entity.Chain)
                        {
                            counter_total++;
                            counter_reserved++;
                            continue;
                        }
                        // A reserved segment beyond a chain signal blocks this route. Once an open
                        // exit has been found, the result can only be Possible, so emptying
                        // to_search ends the whole search.
                        if (oposite.signal_segment.Reserved)
                        {
                            counter_total++;
                            if (counter_reserved > 0)
                            {
                                to_search.Clear();
                                break;
                            }
                            continue;
                        }
                        else if (!post_signal.entity.Chain)
                        {
                            counter_total++;
                            counter_reserved++;
                            continue;
                        }
                    }
                    else
                    {
                        // Where the neighbour has no signal, crossing into a different segment
                        // that is reserved counts as a blocked exit.
                        if (oposite.signal_segment.ID != connection.signal_segment.ID && oposite.signal_segment.Reserved)
                        {
                            counter_total++;
                            continue;
                        }
                    }
                    // The search goes on through unsignalled rails and through the chain signals
                    // allowed above; rails whose signals face only the other way are dropped
                    // uncounted.
                    if (post_signal == null && oposite.Parent.Signals == 0 || post_signal != null)
                    {
                        to_search.Add(oposite, false);
                    }
                }
            }
            if (counter_reserved == 0)
            {
                light = LightColor.Disabled;
            }
            else if (counter_reserved == counter_total)
            {
                light = LightColor.Enabled;
            }
            else
            {
                light = LightColor.Possible;
            }
        }

        /// <summary>
        /// Backward uses the rail's start connection; any other value, Forward included, uses the
        /// end. Any value other than Forward or Backward gets the end from both this method and
        /// GetBackConnection.
        /// </summary>
        public RailsConnection GetFrontConnection()
        {
            switch (Drive_direction)
            {
                case SignalDirection.Backward:
                    return Rail.Connection_start;
                default:
                    return Rail.Connection_end;
            }
        }

        /// <summary>
        /// For Forward and Backward this returns the end opposite to GetFrontConnection.
        /// </summary>
        public RailsConnection GetBackConnection()
        {
            switch (Drive_direction)
            {
                case SignalDirection.Forward:
                    return Rail.Connection_start;
                default:
                    return Rail.Connection_end;
            }
        }

        #endregion

        #region Direction

        /// <summary>
        /// The rail's variation (the local one for bridges) decides which Direction values mean
        /// Forward and which mean Backward. Example: on variation 1, Direction 7 gives Forward and
        /// 3 gives Backward; on variations 2 and 3, every odd direction is Backward and every even
        /// one Forward. Unlisted variations, and directions not listed for variations 0, 1 and 5 to
        /// 7, leave Drive_direction unchanged.
        /// </summary>
        private void GetDirection()
        {
            int variation;
            if (Rail is RailBridgeUser)
            {
                variation = ((RailBridgeUser)Rail).Local_variation;
            }
            else
            {
                variation = Rail.Variation;
            }
            switch (variation)
            {
                case 0:
                case 5:
                case 6:
                case 7:
                    if (Direction == 0 || Direction == 6)
                    {
                        Drive_direction = SignalDirection.Forward;
                    }
                    else if (Direction == 2 || Direction == 4)
                    {
                        Drive_direction = SignalDirection.Backward;
                    }
                    break;
                case 1:
                    if (Direction == 3 || Direction == 5)
                    {
                        Drive_direction = SignalDirection.Backward;
                    }
                    else if (Direction == 1 || Direction == 7)
                    {
                        Drive_direction = SignalDirection.Forward;
                    }
                    break;
                case 2:
                case 3:
                    if (Direction == 1 || Direction == 3 || Direction == 5 || Direction == 7)
                    {
                        Drive_direction = SignalDirection.Backward;
                    }
                    else
                    {
                        Drive_direction = SignalDirection.Forward;
                    }
                    break;
            }
        }

        #endregion

        /// <summary>
        /// Detaches from the rail and lowers the built count for this signal type; the lock guards
        /// the shared threshold table.
        /// </summary>
        protected override void DoDestroy()
        {
            Rail.DestroySignal(this);
            lock (Main.World.threshold.Rail_signals)
            {
                Main.World.threshold.Rail_signals[entity.Threshold_id].Built--;
            }
        }

        /// <summary>
        /// Marks the chunk's map for redraw and raises the built count, mirroring DoDestroy.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);
            WorldChunkHandler.GetChunk(position).Redraw_map = true;
            lock (Main.World.threshold.Rail_signals)
            {
                Main.World.threshold.Rail_signals[entity.Threshold_id].Built++;
            }
        }

        public override bool CheckIfValid()
        {
            // A loaded signal without a rail, or one whose rail is no longer valid, reports itself
            // invalid.
            return entity != null && Rail != null && Rail.User.CheckIfValid();
        }

        public override bool CanDestroy()
        {
            return Main.World.Limitations.D_rails && base.CanDestroy();
        }

        /// <summary>
        /// Moves the built count from the old type to the new one and keeps requirement in step
        /// with entity.Requirements. It is dropped when the new type has none, created as a length
        /// requirement when only the new type has them, and kept when both have them. UpdateLights
        /// then schedules a repaint.
        /// </summary>
        public void ChangeEntity(RailSignalEntity entity)
        {
            lock (Main.World.threshold.Rail_signals)
            {
                Main.World.threshold.Rail_signals[this.entity.Threshold_id].Built--;
            }
            if (this.entity.Requirements && !entity.Requirements)
            {
                requirement = null;
            }
            else if (!this.entity.Requirements && entity.Requirements)
            {
                requirement = new SignalLengthRequirement();
            }
            this.entity = entity;
            UpdateLights();
            lock (Main.World.threshold.Rail_signals)
            {
                Main.World.threshold.Rail_signals[this.entity.Threshold_id].Built++;
            }
        }

        #region Common

        /// <summary>
        /// Record layout: a type byte, X, Z, the entity reference, Direction, a presence flag and
        /// then the requirement's own data. SetData reads from X onward in the same order, so the
        /// two methods must change together.
        /// </summary>
        public override void GetData(SavingHeader header, SavingStream stream)
        {
            stream += (byte)6;
            stream += position.X;
            stream += position.Z;
            stream += header.AddEntity(entity);
            stream += Direction;
            stream += requirement != null;
            if (requirement != null)
            {
                requirement.GetData(stream);
            }
        }

        public override void SetData(SavingHeader header, ReadingStream stream)
        {
            // Y is not stored, so signals load at height 0, matching the constructor.
            position = new Vector3(stream, 0, stream);
            entity = header.GetEntity<RailSignalEntity>(stream);
            Direction = stream;
            chain_parents = new GrowArray<RailSignalUser>(1);
            // Headers older than 0.1.23 carry no requirement data, so reading stops before the
            // flag.
            if (header.version < new STVisual.Utility.Version(0, 1, 23))
            {
                return;
            }
            // The requirement is read whenever the flag is set, which keeps the stream aligned,
            // and it is dropped afterwards if this entity type does not use requirements.
            if (stream)
            {
                requirement = SignalRequrementUtility.Get(this, header, stream);
                if (!entity.Requirements)
                {
                    requirement = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Completes loading: it attaches the rail and derives Drive_direction from the Direction
        /// already read by SetData(header, stream).
        /// </summary>
        public void SetData(IRailsUser rail)
        {
            Rail = rail;
            GetDirection();
        }
    }
}
