/*
 * Models one train wagon in the world: two wheel points ride the rails, and the wagon's centre and
 * facing follow from them, while it draws, plays sounds, carries goods and passengers, collides
 * and saves itself. A train moves it by calling Move, passing the returned positioning on to the
 * next wagon, then FinishMovement, which recomputes position and direction and re-files the wagon
 * in its tile and chunk lists. Station work shares transfer_timer: Load, Unload and the swap
 * methods tick it, spend finished units and refund unused ones. SetData then SetDataCustom rebuild
 * what GetData then GetDataCustom wrote.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.World.User
{
    /// <summary>
    /// A wagon is selectable, camera-trackable and takes part in collision checks, but selection
    /// and its outline are handed to the parent train through Get_select_user, DrawSelection and
    /// DrawSelectionMap.
    /// </summary>
    public class WagonUser : WorldUser, ICameraTrack, ICameraTrackGet, IWorldUserInfo, ISelectable, Entity.Collision.ICollisionCheckUser, Entity.Collision.ICollisionCheck
    {
        /// <summary>
        /// Multiplied by the wagon height and the camera zoom to give the sort offset of raised
        /// sprites; at height 1 and zoom 2 the body sorts at 90, and mask, lights, goods and goods
        /// lights add 0.1, 0.2, 0.3 and 0.4 times zoom on top so they stay above it.
        /// </summary>
        public const float Height_draw_sort_bias = 45;
        /// <summary>
        /// Owning train; navigation state, tint, wagon order and selection all come from it.
        /// </summary>
        public Train parent;

        /// <summary>
        /// Index of this wagon in parent.wagons; DrawConnector reads the wagon at train_id + 1 and
        /// treats the last index as having no coupling to draw.
        /// </summary>
        private ushort train_id;
        /// <summary>
        /// Slot returned by the current tile's dynamic_objects.Add, kept so the exact entry can be
        /// removed again in TransferToTile and DoDestroy.
        /// </summary>
        private int tile_id;

        /// <summary>
        /// Replaced as a whole by SetCargo and SetData, hence the private setter.
        /// </summary>
        public Goods.ContainerTrain Goods { get; private set; }
        public People.PersonLinkContainer Passengers { get; private set; }

        public Entity.WagonEntity entity;

        /// <summary>
        /// Selecting a wagon selects its train.
        /// </summary>
        public WorldUser Get_select_user
        {
            get { return parent; }
        }

        /// <summary>
        /// Builds a fresh rotated rectangle on each read, so it always matches the wagon's current
        /// facing.
        /// </summary>
        public Entity.Collision.ICollision Collision
        {
            get
            {
                return GetCollision();
            }
        }

        /// <summary>
        /// The two physical wheels as placed by the positioning; Real_front_point and
        /// Real_back_point swap them when the wagon is mounted inverted.
        /// </summary>
        private WagonWheel front_point;
        private WagonWheel back_point;
        public WagonWheel Real_front_point
        {
            get
            {
                if (inverted) return back_point;
                return front_point;
            }
        }

        public WagonWheel Real_back_point
        {
            get
            {
                if (!inverted) return back_point;
                return front_point;
            }
        }
        /// <summary>
        /// Rail piece under the wheel that leads in the train's current direction; station
        /// connections and the Variation test for loading are read from it.
        /// </summary>
        public IRailsUser Transfer_rail
        {
            get
            {
                if (!parent.Inverted) return Real_front_point.target.Parent;
                return Real_back_point.target.Parent;
            }
        }

        /// <summary>
        /// The wagon's height, reused as a sort multiplier so higher wagons draw later.
        /// </summary>
        public float Draw_height_bias
        {
            get { return position.Y; }
        }
        public override Entity.EntityWithCost Cost_entity
        {
            get { return entity; }
        }

        /// <summary>
        /// Always reports true; assignments are ignored.
        /// </summary>
        public bool Connects
        {
            get { return true; }
            set { }
        }

        public bool Needs_connection
        {
            get { return false; }
        }

        /// <summary>
        /// Paces station transfers: ticking adds connection-scaled speed, GetFinishedTimes yields
        /// how many units to move now, and ResetGoal is given that count before the transfer runs.
        /// </summary>
        private STVisual.Utility.Timer transfer_timer;
        /// <summary>
        /// Last facing computed by GetDirection, used as a fraction of a full turn: it is scaled by
        /// the sprite direction count and, times 6.283 plus 1.57, turned into radians for lights
        /// and particles.
        /// </summary>
        private float angle;
        /// <summary>
        /// Sprite direction index chosen by SetDirection, clamped to at least 0.
        /// </summary>
        public int direction;
        /// <summary>
        /// True when the wagon sits reversed on its wheels; it swaps which physical wheel counts as
        /// front.
        /// </summary>
        public bool inverted;
        // Starts true, so a wagon whose tank is empty from the start is registered as a fuel
        // problem on the train's first power calculation.
        public bool fuel = true;
        
        /// <summary>
        /// One particle emitter per entry in entity.Particles, index for index; null when the wagon
        /// type has no particles.
        /// </summary>
        private DynamicParticleUser[] particles;
        /// <summary>
        /// Passenger type ids this wagon is limited to, or null for no limit; SetPassengers only
        /// stores ids the wagon type can carry.
        /// </summary>
        private byte[] people_lock;
        /// <summary>
        /// Outcome of the latest transfer step at a station, written by the load, unload and swap
        /// methods.
        /// </summary>
        public bool last_success = true;

        /// <summary>
        /// Leaves wheels, timer, containers and tile unset; SetData and SetDataCustom build them.
        /// </summary>
        public WagonUser() { }
        public WagonUser(World.TrainData.WagonPositioning position, Sweet_Transit.Entity.WagonEntity entity, Sweet_Transit.World.User.Train parent, bool flip, ushort id)
        {
            this.transfer_timer = new STVisual.Utility.Timer(1);

            this.parent = parent;
            this.entity = entity;
            this.inverted = flip;

            // Fills both wheel points from the positioning, which the rest of the constructor and
            // all drawing rely on.
            position.PlaceNext(this, out this.front_point, out this.back_point);

            // Registers in the tile's dynamic objects and keeps the slot for later removal.
            tile_id = tile.dynamic_objects.Add(this);
            train_id = id;

            // Starts with the full cargo list of the wagon type, so no single goods is locked yet.
            Goods = new World.Goods.ContainerTrain(entity.Cargo, entity.Single_visible_cargo, entity.Cargo_capacity);
            Passengers = new World.People.PersonLinkContainer(entity.Passengers_capacity);

            if(entity.Particles != null)
            {
                particles = new DynamicParticleUser[entity.Particles.Length];
                // Each emitter gets a different seed from the tile variation: with variation 254,
                // emitter 3 gets (3 + 254) % 256 = 1, and the modulo keeps the sum inside a byte.
                byte variation = tile.Variation;
                for (int i = 0; i < particles.Length; i++)
                {
                    particles[i] = new DynamicParticleUser(entity.Particles[i], (byte)((i + variation) % 256));
                }
            }

            // Adds the wagon to the chunk's train list and the build counters; DoDestroy undoes
            // exactly these steps.
            OnCreate(tile);
        }

        /// <summary>
        /// Draws problem icons first, then the wagon in one of two modes: raised on bridges or
        /// slopes, sorted by height and possibly pitched, or on the ground with an optional fade at
        /// the map edge. Both modes pick the body, mask, goods and light sprites, then wheels,
        /// coupling and particles, and finally sounds and the transit sample count are updated.
        /// </summary>
        protected override void DoDraw(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers)
        {
            // A general problem icon is shown when navigation is off, reports a problem or sits
            // idle; a missing fuel icon only when none of these hold.
            if (!parent.Navigation.Enabled || parent.Navigation.Last_problem != TrainData.TrainNavigation.Problem.None ||
                parent.Navigation.State == TrainData.TrainNavigation.NavState.Idle)
            {
                // While the front wheel is still on a spawner, only the wagon at the train's real
                // front draws the icon, placed at the spawner, so a waiting train shows one icon
                // instead of one per wagon.
                TrainSpawnerUser spawner = front_point.target.Parent as TrainSpawnerUser;
                if (spawner != null)
                {
                    if (parent.Real_front == Real_front_point)
                    {
                        UIPresets.WorldProblemIcons.General(spawner, camera, layers);
                    }
                }
                else
                {
                    UIPresets.WorldProblemIcons.General(this, camera, layers);
                }
            }
            else if (!fuel)
            {
                UIPresets.WorldProblemIcons.Fuel(this, camera, layers);
            }

            // Wagons hidden inside a depot still get their icon above but draw nothing else.
            if (!CanDraw()) return;

            // Any height above 0 uses the raised path; above 0.4 the flag marks the wagon as on a
            // bridge.
            if (position.Y > 0)
            {
                Vector2 flat_point = camera.WorldToScreenFlat(position);
                CustomGraphics.Drawing.DrawFlag draw_flags = (position.Y > 0.4f) ? CustomGraphics.Drawing.DrawFlag.TrainOnBridge : CustomGraphics.Drawing.DrawFlag.Train;

                front_point.DrawBridge(camera, layers, entity.Front_wheels, entity.Front_wheels_pitch, entity.Fake_wheels, back_point);
                back_point.DrawBridge(camera, layers, entity.Back_wheels, entity.Back_wheels_pitch, null, null);

                float angle;

                // A level enough wagon uses the flat sprite set; otherwise the pitch angle picks a
                // frame of the Train_pitch sprites.
                if (!NeedsVertical(front_point.position, back_point.position, out angle))
                {
                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteDirectional mask = null;
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null;

                    // A single visible load shows the cargo graphic for the current fill, falling
                    // back to a passenger graphic when the cargo gives none; an empty wagon shows
                    // no load.
                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    if (entity.Mask_pitch != null)
                    {
                        mask = entity.Mask.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    }

                    // The body sorts at height times 45 times zoom; the layers drawn after it add
                    // small offsets so they land above the body.
                    sprite.DrawHeight(layers, flat_point, position.Y, Color.White, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, draw_flags);

                    if(mask != null)
                    {
                        mask.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, parent.tint, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom,
                        draw_flags);
                    }
                    if (goods != null)
                    {
                        goods.DrawHeight(layers, flat_point, position.Y, Color.White, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom,
                            Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.3f * camera.Zoom, draw_flags);
                    }

                    // Lights of the body and of a visible load are only drawn while the train's
                    // navigation asks for lights.
                    if (parent.Navigation.Use_lights)
                    {
                        if (sprite.Has_lights)
                        {
                            sprite.DrawLightsHeight(layers, flat_point, position.Y, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom,
                                Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.2f * camera.Zoom, draw_flags);
                        }

                        if (goods != null && goods.Has_lights)
                        {
                            goods.DrawLightsHeight(layers, flat_point, position.Y, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom,
                                Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.4f * camera.Zoom, draw_flags);
                        }
                    }
                }
                else
                {
                    // Frame and direction both come from the pitched sprite, so they stay within
                    // its own frame and direction counts.
                    int variation = GetVerticalVariation(entity, angle);
                    int dir = GetDirection(entity.Train_pitch.Sprite.Directions);

                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train_pitch.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteDirectional mask = null;
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null; ;

                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoPitchGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerPitchGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);
                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    if(entity.Mask_pitch != null)
                    {
                        mask = entity.Mask_pitch.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                    }

                    sprite.DrawHeight(layers, flat_point, position.Y, Color.White, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom,
                        draw_flags);

                    if (mask != null)
                    {
                        mask.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, parent.tint, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom,
                            draw_flags);
                    }
                    if (goods != null)
                    {
                        goods.DrawHeight(layers, flat_point, position.Y, Color.White, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom, 
                            Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.3f * camera.Zoom, draw_flags);
                    }

                    if (parent.Navigation.Use_lights)
                    {
                        if (sprite.Has_lights)
                        {
                            sprite.DrawLightsHeight(layers, flat_point, position.Y, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom,
                                Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.2f * camera.Zoom, draw_flags);
                        }

                        if (goods != null && goods.Has_lights)
                        {
                            goods.DrawLightsHeight(layers, flat_point, position.Y, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom,
                                Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.4f * camera.Zoom, draw_flags);
                        }
                    }
                }
                // The coupling to the next wagon is drawn after the body, using the same height
                // rules.
                DrawConnector(camera, layers);
                if (particles != null)
                {
                    for (int i = 0; i < particles.Length; i++)
                    {
                        // Particles sort above the body by a fixed 70 plus the height offset,
                        // scaled by zoom.
                        particles[i].Draw(camera, layers, entity.Particles[i], (70 + Draw_height_bias * Height_draw_sort_bias) * camera.Zoom, 0, 1);
                    }
                }
            }
            else
            {
                // Ground path: no height sorting, but a wagon leaving through a spawner can fade
                // out.
                Vector2 flat_point = camera.WorldToScreen(position);

                CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                CustomGraphics.Drawing.IDrawSpriteDirectional mask = null;
                CustomGraphics.Drawing.IDrawSpriteEntity goods = null;
                float opacity = 1;

                // Both wheels on the same spawner connector means the wagon is entering or leaving
                // there; opacity falls by half per unit outside the map, so 1.2 units out gives
                // 0.4 and 2 or more gives 0.
                if(front_point.target == back_point.target && front_point.target.Parent is TrainSpawnerUser)
                {
                    opacity = Math.Max(0, 1 - OutOfMapDistance() * 0.5f);
                }

                if (entity.Single_visible_cargo)
                {
                    if (Goods.Amount > 0 || Passengers.Count > 0)
                    {
                        CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                        goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                        if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    }
                }

                if(entity.Mask_pitch != null)
                {
                    mask = entity.Mask.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                }

                CustomGraphics.Drawing.DrawFlag draw_flags = CustomGraphics.Drawing.DrawFlag.Train;

                // A sprite more than three times taller than wide, such as 10 by 40, is drawn with
                // the vertical train flag.
                if(sprite.Width * 3 < sprite.Height)
                {
                    draw_flags = CustomGraphics.Drawing.DrawFlag.TrainVertical;
                }

                sprite.Draw(layers, flat_point, Color.White * opacity, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom, flag:draw_flags);

                if (mask != null)
                {
                    mask.Draw(layers[ChunkDrawHelper.train_type], flat_point, parent.tint * opacity, camera.Zoom, 0.1f * camera.Zoom, draw_flags);
                }
                if(goods != null)
                {
                    goods.Draw(layers, flat_point, Color.White * opacity, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, ChunkDrawHelper.train_type_outline, camera.Zoom, 0.15f * camera.Zoom,
                        draw_flags);
                }

                front_point.Draw(camera, layers, entity.Front_wheels, entity.Fake_wheels, back_point);
                back_point.Draw(camera, layers, entity.Back_wheels, null, null);

                if (particles != null)
                {
                    for (int i = 0; i < particles.Length; i++)
                    {
                        particles[i].Draw(camera, layers, entity.Particles[i], 70 * camera.Zoom, 0, opacity);
                    }
                }
                // Lights, headlights and taillights are skipped while the wagon is fading, so they
                // never show through a faded body.
                if (parent.Navigation.Use_lights && opacity == 1)
                {
                    if(sprite.Has_lights)
                        sprite.DrawLights(layers, flat_point, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom, 0, draw_flags);

                    if(goods != null && goods.Has_lights)
                        goods.DrawLights(layers, flat_point, ChunkDrawHelper.train_type, ChunkDrawHelper.train_type_shade, parent.Global_id * 47, camera.Zoom, 0.15f * camera.Zoom, draw_flags);

                    // angle is a fraction of a turn; times 6.283 gives radians and 1.57 adds a
                    // quarter turn.
                    entity.Headligts?.Draw(camera, position, angle * 6.283f + 1.57f, layers[ChunkDrawHelper.decal_trains], 0);
                    entity.Tailligts?.Draw(camera, position, angle * 6.283f + 1.57f, layers[ChunkDrawHelper.decal_trains], 0);
                }

                DrawConnector(camera, layers, opacity);
            }
            // Sounds are only registered when zoomed in past 0.4.
            if (camera.Zoom > 0.4f)
                UpdateSounds(camera);

            // Each wagon that gets past CanDraw adds 150 to the transit sample counter of this
            // draw pass.
            layers.state_samples_stack[ChunkDrawHelper.sample_transit] += 150;
        }
        /// <summary>
        /// Draws the coupling between this wagon's real back wheel and the next wagon's real front
        /// wheel at their midpoint. The last wagon, or a type without a connector sprite, draws
        /// none.
        /// </summary>
        private void DrawConnector(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, float opacity = 1f)
        {
            if (train_id == parent.wagons.Length - 1 || entity.Connector == null) return;

            Vector3 draw_point_a = Real_back_point.position;
            Vector3 draw_point_b = parent.wagons[train_id + 1].Real_front_point.position;
            float angle = GetAngle(new Vector2(draw_point_a.X, draw_point_a.Z), new Vector2(draw_point_b.X, draw_point_b.Z));
            // Rounds the fraction of a turn to the nearest direction: with 16 directions and 0.3
            // it gives 4.8 + 0.5 = 5.3, index 5; negative results are clamped to 0.
            int direction = (int)(entity.Connector.Sprite.Total_directions * angle + 0.5f);
            if(direction < 0)
            {
                direction = 0;
            }

            // draw_point_a becomes the midpoint of the two wheels from here on.
            draw_point_a = ((draw_point_b - draw_point_a) / 2) + draw_point_a;

            // Exactly on the ground or exactly at height 1 the coupling is flat; only heights in
            // between can need the pitched connector.
            if (draw_point_a.Y == 0)
            {
                entity.Connector.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite).Draw(layers, camera.WorldToScreen(draw_point_a), Color.White * opacity,
                    ChunkDrawHelper.train_connector_on_rails, ChunkDrawHelper.train_connector_on_rails_shade, ChunkDrawHelper.train_connector_on_rails_outline, camera.Zoom, 0, CustomGraphics.Drawing.DrawFlag.UnderTrain);
                return;
            }

            if (draw_point_a.Y == 1)
            {
                entity.Connector.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite).DrawHeight(layers, camera.WorldToScreenFlat(draw_point_a), draw_point_a.Y, Color.White, 
                    ChunkDrawHelper.train_connector_on_bridge, ChunkDrawHelper.train_connector_on_bridge_shade, ChunkDrawHelper.train_connector_on_bridge_outline, camera.Zoom, 
                    Draw_height_bias * Height_draw_sort_bias * camera.Zoom - 5 * camera.Zoom);
                return;
            }

            CustomGraphics.Drawing.IDrawSpriteEntity connector;
            float velocity;

            // NeedsVertical writes the pitch angle into velocity, which then picks the pitched
            // frame.
            if (NeedsVertical(draw_point_a, draw_point_b, out velocity)) 
            {
                direction = (int)(entity.Connector_pitch.Sprite.Total_directions * angle + 0.5f);
                connector = entity.Connector_pitch.GetDrawSprite(GetVerticalVariation(entity, velocity), direction, ChunkDrawHelper.direction_sprite);
            }
            else
            {
                connector = entity.Connector.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
            }
            CustomGraphics.Drawing.DrawFlag flags = (draw_point_a.Y > 0.4f) ? CustomGraphics.Drawing.DrawFlag.UnderTrainOnBridge : CustomGraphics.Drawing.DrawFlag.UnderTrain;

            connector.DrawHeight(layers, camera.WorldToScreenFlat(draw_point_a), draw_point_a.Y, Color.White, ChunkDrawHelper.train_connector_on_bridge, ChunkDrawHelper.train_connector_on_bridge_shade,
                        ChunkDrawHelper.train_connector_on_bridge_outline, camera.Zoom, draw_point_a.Y * Height_draw_sort_bias * camera.Zoom - 5 * camera.Zoom, flags);
            

        }

        /// <summary>
        /// Registers this wagon's sounds with the shared train sound mixer: rail noise from every
        /// wagon, then engine, brake and horn only from wagons facing the train's direction.
        /// </summary>
        private void UpdateSounds(Camera camera)
        {
            float drag = 0.054166667f;
            // Sound size grows with the square of zoom, so at zoom 0.5 it is 0.25.
            float size = camera.Zoom * camera.Zoom;

            // Rail noise follows the train speed divided by a fixed divisor.
            Main.train_sounds.Tracks.Register(position, size, parent.Navigation.Speed / drag);

            // A wagon whose inverted flag differs from the train's faces backwards and adds no
            // engine, brake or horn sound.
            if ((inverted && !parent.Inverted) || (!inverted && parent.Inverted))
            {
                return;
            }

            if (parent.Navigation.Accelerating)
            {
                if(entity.Sound_engine.Entity != null)
                {
                    // The engine value is 0.5 at standstill and rises with speed: at a speed equal
                    // to Max_speed times 0.0018055555 it reaches 1.0.
                    drag = entity.Max_speed * 0.0018055555f;
                    drag = 0.5f + (parent.Navigation.Speed / drag) * 0.5f;
                    Main.train_sounds.Engines[entity.Sound_engine.Entity.id].Register(position, size, drag);
                }
                
            }
            else if (parent.Navigation.Speed > 0)
            {
                // Moving without accelerating counts as braking, with the engine held at 0.5.
                Main.train_sounds.Braking.Register(position, size, 1);

                if (entity.Sound_engine.Entity != null)
                {
                    Main.train_sounds.Engines[entity.Sound_engine.Entity.id].Register(position, size, 0.5f);
                }
            }
            else if(entity.Sound_engine.Entity != null && parent.Navigation.Enabled && parent.Navigation.State != TrainData.TrainNavigation.NavState.Idle)
            {
                Main.train_sounds.Engines[entity.Sound_engine.Entity.id].Register(position, size, 0.5f);
            }

            if (parent.Navigation.Use_horn)
            {
                // The braking horn uses whistle a and is held back once the train has arrived;
                // otherwise whistle b plays.
                if (parent.Navigation.Use_braking_horn)
                {
                    if (entity.Sound_whistle_a.Entity != null && !parent.Navigation.Arrived)
                    {
                        Main.train_sounds.TryPlayHorn(this, entity.Sound_whistle_a.Entity);
                    }
                }
                else
                {
                    if (entity.Sound_whistle_b.Entity != null)
                    {
                        Main.train_sounds.TryPlayHorn(this, entity.Sound_whistle_b.Entity);
                    }
                }
            }
        }

        /// <summary>
        /// Build mode drawing: the same sprite choice as DoDraw without masks, lights or particles,
        /// tinted with color_a for the body and color_b for the wheels to show selection and
        /// collision. Problem icons are drawn last, and only for disabled navigation or missing
        /// fuel.
        /// </summary>
        protected override void DoDrawBuildMode(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, World.Build.BuildID build_id)
        {
            if (!CanDraw()) return;

            Color color_a = Build.BuildData.Color_world_not_important;
            Color color_b = Build.BuildData.Color_world_not_important;

            // The selected train uses the selection colour on body and wheels and ignores the
            // build id.
            if(Main.World.selected.User_parent == parent)
            {
                color_a = Build.BuildData.Color_world_selection;
                color_b = Build.BuildData.Color_world_selection;
            }
            else
            {
                if (build_id == Build.BuildID.Train)
                {
                    color_a = Build.BuildData.Color_world_collision;
                }

                // Build ids up to TrainSpawner mark the wheels. Only Train also marks the body.
                if (build_id <= Build.BuildID.TrainSpawner)
                {
                    color_b = Build.BuildData.Color_world_collision;
                }
            }

            // For the rail under the mouse, the end nearer to the mouse is checked; if its signal
            // segment holds this train, the whole wagon turns to the collision colour.
            if (Main.World.mouse_rails != null)
            {
                if (Vector3.Distance(Main.World.mouse_rails.Connection_start.Position, Main.mouse.mouse_world) <
                    Vector3.Distance(Main.World.mouse_rails.Connection_end.Position, Main.mouse.mouse_world))
                {
                    if (Main.World.mouse_rails.Connection_start.signal_segment.Train == parent)
                    {
                        color_a = Build.BuildData.Color_world_collision;
                        color_b = Build.BuildData.Color_world_collision;
                    }
                }
                else if (Main.World.mouse_rails.Connection_end.signal_segment.Train == parent)
                {
                    color_a = Build.BuildData.Color_world_collision;
                    color_b = Build.BuildData.Color_world_collision;
                }
            }

            if (position.Y > 0)
            {
                Vector2 flat_point = camera.WorldToScreenFlat(position);

                CustomGraphics.Drawing.DrawFlag draw_flags = (position.Y > 0.4f) ? CustomGraphics.Drawing.DrawFlag.TrainOnBridge : CustomGraphics.Drawing.DrawFlag.Train;

                float angle;

                if (!NeedsVertical(front_point.position, back_point.position, out angle))
                {
                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null;

                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    sprite.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, color_a, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, draw_flags);
                    if (goods != null)
                    {
                        goods.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, color_a, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, draw_flags);
                    }
                }
                else
                {
                    int variation = GetVerticalVariation(entity, angle);
                    int dir = GetDirection(entity.Train_pitch.Sprite.Directions);

                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train_pitch.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null; ;

                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoPitchGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerPitchGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);
                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    sprite.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, color_a, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, draw_flags);
                    if (goods != null)
                    {
                        goods.DrawHeight(layers[ChunkDrawHelper.train_type], flat_point, position.Y, color_a, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, draw_flags);
                    }
                }

                front_point.DrawBuildModeBridge(camera, layers, entity.Front_wheels, entity.Front_wheels_pitch, color_b, entity.Fake_wheels, back_point);
                back_point.DrawBuildModeBridge(camera, layers, entity.Back_wheels, entity.Back_wheels_pitch, color_b, null, null);
            }
            else
            {
                Vector2 flat_point = camera.WorldToScreen(position);

                CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);

                CustomGraphics.Drawing.IDrawSpriteEntity goods = null;

                // A wagon fading out of the map scales the body colour, but its alpha is kept at 1
                // or more.
                if (front_point.target == back_point.target && front_point.target.Parent is TrainSpawnerUser)
                {
                    float opacity = Math.Max(0, 1 - OutOfMapDistance() * 0.5f);
                    color_a = (color_a * opacity);
                    color_a.A = Math.Max((byte)1, color_a.A);
                }

                if (entity.Single_visible_cargo)
                {
                    if (Goods.Amount > 0 || Passengers.Count > 0)
                    {
                        CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                        goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                        if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    }
                }


                sprite.Draw(layers[ChunkDrawHelper.train_type], flat_point, color_a, camera.Zoom, 0, CustomGraphics.Drawing.DrawFlag.Train);
                if (goods != null)
                {
                    // Goods sort one zoom step above the body.
                    goods.Draw(layers[ChunkDrawHelper.train_type], flat_point, color_a, camera.Zoom, camera.Zoom, CustomGraphics.Drawing.DrawFlag.Train);
                }

                front_point.DrawBuildMode(camera, layers, entity.Front_wheels, color_b, entity.Fake_wheels, back_point);
                back_point.DrawBuildMode(camera, layers, entity.Back_wheels, color_b, null, null);
            }
            if (camera.Zoom > 0.4f)
                UpdateSounds(camera);

            if (!parent.Navigation.Enabled)
            {
                UIPresets.WorldProblemIcons.General(this, camera, layers);
            }
            else if (!fuel)
            {
                UIPresets.WorldProblemIcons.Fuel(this, camera, layers);
            }
        }

        /// <summary>
        /// Draws the wagon as a plain outline in the given colour, with the same flat, pitched and
        /// ground sprite choice as DoDraw but no tint layers, lights or particles.
        /// </summary>
        public override void DrawGhost(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers, Color color)
        {
            if (position.Y > 0)
            {
                Vector2 flat_point = camera.WorldToScreenFlat(position);

                float angle = 0;
                if (!NeedsVertical(front_point.position, back_point.position, out angle))
                {
                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null;
                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    if (position.Y > 0.4f)
                    {
                        sprite.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, 0);
                        if (goods != null)
                        {
                            goods.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, 0);
                        }
                    }
                    else
                    {
                        sprite.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, 0);
                        if (goods != null)
                        {
                            goods.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, 0);
                        }
                    }
                }
                else
                {
                    int variation = GetVerticalVariation(entity, angle);
                    int dir = GetDirection(entity.Train_pitch.Sprite.Directions);

                    CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train_pitch.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                    CustomGraphics.Drawing.IDrawSpriteEntity goods = null;

                    if (entity.Single_visible_cargo)
                    {
                        if (Goods.Amount > 0 || Passengers.Count > 0)
                        {
                            CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoPitchGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                            goods_sprite = goods_sprite ?? entity.GetPassengerPitchGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);
                            if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(variation, dir, ChunkDrawHelper.direction_sprite);
                        }
                    }

                    if (position.Y > 0.4f)
                    {
                        sprite.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, 0);
                        if (goods != null)
                        {
                            goods.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, 0);
                        }
                    }
                    else
                    {
                        sprite.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom, 0);
                        if (goods != null)
                        {
                            goods.DrawHeight(layers[ChunkDrawHelper.outline], flat_point, position.Y, color, camera.Zoom, Draw_height_bias * Height_draw_sort_bias * camera.Zoom + 0.1f * camera.Zoom, 0);
                        }
                    }
                }

                front_point.DrawGhostBridge(camera, layers, color, entity.Front_wheels, entity.Front_wheels_pitch, entity.Fake_wheels, back_point);
                back_point.DrawGhostBridge(camera, layers, color, entity.Back_wheels, entity.Back_wheels_pitch, null, null);
            }
            else
            {
                Vector2 flat_point = camera.WorldToScreen(position);

                CustomGraphics.Drawing.IDrawSpriteEntity sprite = entity.Train.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                CustomGraphics.Drawing.IDrawSpriteEntity goods = null;
                if (entity.Single_visible_cargo)
                {
                    if (Goods.Amount > 0 || Passengers.Count > 0)
                    {
                        CustomGraphics.SpriteEntity goods_sprite = entity.GetCargoGraphics(Goods.Single_cargo_entity, Goods.Percentage);
                        goods_sprite = goods_sprite ?? entity.GetPassengerGraphics(Passengers.GetFirstPersonType(), Passengers.Percentage);

                        if (goods_sprite != null) goods = goods_sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
                    }
                }


                sprite.Draw(layers[ChunkDrawHelper.outline], flat_point, color, camera.Zoom, 0, 0);
                if (goods != null)
                {
                    goods.Draw(layers[ChunkDrawHelper.outline], flat_point, color, camera.Zoom, 0.15f * camera.Zoom, 0);
                }

                front_point.DrawGhost(camera, layers, color, entity.Front_wheels, entity.Fake_wheels, back_point);
                back_point.DrawGhost(camera, layers, color, entity.Back_wheels, null, null);
            }
        }

        /// <summary>
        /// Shows the collision rectangle at the wagon's ground position in half-transparent green.
        /// </summary>
        public void DrawCollision(Camera camera, STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color)
        {
            GetCollision().Draw(camera, layer, new Vector2(position.X, position.Z), Color.Green * 0.5f);
        }
        /// <summary>
        /// Map icon of a wagon whose train is not selected, coloured by type or by hover on the
        /// wagon or train, with the tint sprite on top in the train colour.
        /// </summary>
        public void DrawMap(Camera camera, STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            if (Main.World.selected.User_parent == parent) return;

            // Snaps the map angle to 3 degree steps: a raw angle of 0.25 gives 90.375 + 90 =
            // 180.375, then 60 whole steps of 3, which is 180 degrees or pi radians.
            float angle = GetAngle(back_point.position, front_point.position) * 361.5f + 90;
            angle = MathHelper.ToRadians((int)(angle / 3) * 3);

            Color color = entity.Map_color;

            if (Main.World.selected.Hover == this || Main.World.selected.Hover == parent)
            {
                color = GameData.Defaults.color_hover;
            }

            Vector3 pos = position;
            pos.Y = 0;

            // The scale 360 / 14400 equals 0.025, the same scale DrawMapFromParent uses.
            entity.Map_sprite_a.draw_sprites[0].DrawRotatedWorld(layer, camera, pos, color, 360.0f / 14400.0f, angle);

            if (entity.Map_sprite_b != null)
            {
                entity.Map_sprite_b.draw_sprites[0].DrawRotatedWorld(layer, camera, pos, parent.tint, 360.0f / 14400.0f, angle);
            }
        }

        /// <summary>
        /// Map icon drawn on behalf of the train: the selected wagon uses the selection colour, and
        /// hover overrides it when the hovered wagon's selection leads to this train; the second
        /// sprite always uses the selection colour here.
        /// </summary>
        internal void DrawMapFromParent(Camera camera, STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer)
        {
            float angle = GetAngle(back_point.position, front_point.position) * 361.5f + 90;
            angle = MathHelper.ToRadians((int)(angle / 3) * 3);

            Color color = entity.Map_color;

            if (Main.World.selected.User == this)
            {
                color = GameData.Defaults.color_selection;
            }
            if (Main.World.selected.Hover == this && Main.World.selected.Hover.Get_select_user == parent)
            {
                color = GameData.Defaults.color_hover;
            }
            Vector3 pos = position;
            pos.Y = 0;

            entity.Map_sprite_a.draw_sprites[0].DrawRotatedWorld(layer, camera, pos, color, 0.025f, angle);

            if (entity.Map_sprite_b != null)
            {
                entity.Map_sprite_b.draw_sprites[0].DrawRotatedWorld(layer, camera, pos, GameData.Defaults.color_selection, 0.025f, angle);
            }
        }

        public override void DrawSelectionMap(Camera camera, STMG.Drawing.DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color)
        {
            parent.DrawSelectionMap(camera, layer, color);
        }

        public override void DrawSelection(Camera camera, CustomGraphics.Drawing.DrawSpriteCollectionLayers layers)
        {
            parent.DrawSelection(camera, layers);
        }

        /// <summary>
        /// Inside a depot whose locked object is not the front part, a wagon is drawn only while at
        /// least one wheel's rail is on the depot's own tile; everywhere else it is always drawn.
        /// </summary>
        private bool CanDraw()
        {
            if (tile.objects.Locked != null)
            {
                TrainDepotUser depot = tile.objects.Locked as TrainDepotUser;
                if (depot != null && !depot.Is_front)
                {
                    if (front_point.target.Parent.User.tile != depot.Get_user.tile && back_point.target.Parent.User.tile != depot.Get_user.tile) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows a tooltip for the first problem found, in this order: collision, disabled, no
        /// route, empty route, no path, no fuel; with none of these it shows nothing.
        /// </summary>
        public void ShowTooltip()
        {
            if(parent.Navigation.Last_problem == TrainData.TrainNavigation.Problem.Collision)
            {
                UIPresets.Tooltips.ProblemTooltips.Collision(this);
                return;
            }

            if (!parent.Navigation.Enabled)
            {
                UIPresets.Tooltips.ProblemTooltips.Disabled(this);
                return;
            }

            if(parent.Navigation.Route == null)
            {
                UIPresets.Tooltips.ProblemTooltips.NoRoute(this);
                return;
            }

            if(parent.Navigation.Route.Count == 0)
            {
                UIPresets.Tooltips.ProblemTooltips.EmptyRoute(this);
                return;
            }

            if(parent.Navigation.Last_problem == TrainData.TrainNavigation.Problem.NoPath)
            {
                UIPresets.Tooltips.ProblemTooltips.NoPath(this);
                return;
            }

            if (!fuel)
            {
                UIPresets.Tooltips.ProblemTooltips.Fuel(this);
                return;
            }
        }
        /// <summary>
        /// Called before a stop so the transfer count starts from zero at each station.
        /// </summary>
        public void PrepareForStation()
        {
            transfer_timer.Reset();
        }

        /// <summary>
        /// One loading step: ticks the timer, then tries people before goods, since the second call
        /// only runs when the first returns false. Handling either while the wagon has no station
        /// connection still counts as a failure; neither applying sets last_success false and
        /// clears the timer progress.
        /// </summary>
        public void Load(StationUser station)
        {
            transfer_timer.Tick(GetTransferSpeed(ref station));
            // Without a valid station connection nothing can move, so progress is dropped rather
            // than stored up.
            if (!station.Has_valid_connection)
            {
                transfer_timer.Reset();
                return;
            }

            if (LoadPeople(station) || LoadGoods(station))
            {
                if (!ConnectsToStation(station))
                    last_success = false;

                return;
            }
            last_success = false;
            transfer_timer.progress = 0;
        }

        /// <summary>
        /// Returns false when people cannot be loaded here: the wagon has no free seats or sits on
        /// a rail variation other than 0, the station has no people transfer, or the stop's
        /// settings name goods but no people. Otherwise it returns true, even while the timer is
        /// still running.
        /// </summary>
        private bool LoadPeople(StationUser station)
        {
            if (!CanPerformPeopleLoading() || station.People_transfer == null || (parent.Navigation.Current_node.Transfer_settings.People == null && parent.Navigation.Current_node.Transfer_settings.Goods != null)) return false;

            if (transfer_timer.Finished)
            {
                // The finished count is the number of people that may board this step.
                int goal = transfer_timer.GetFinishedTimes();
                transfer_timer.ResetGoal(goal);
                int count = Passengers.Count;

                bool retrieved = false;

                byte[] filters = null;
                
                // Filter priority: the wagon's own lock, then the wagon type's passenger types,
                // narrowed by the stop's people setting when there is one, then the stop's setting
                // alone; null filters means any person may board.
                if(people_lock != null)
                {
                    filters = people_lock;
                }
                else if (parent.Navigation.Current_node.Transfer_settings.People == null)
                {
                    if (entity.Passengers.Length != 0)
                    {
                        filters = entity.GetPassengers();
                    }
                }
                else if (entity.Passengers.Length != 0)
                {
                    filters = entity.GetPassengers(parent.Navigation.Current_node.Transfer_settings.People);
                }
                else
                {
                    filters = parent.Navigation.Current_node.Transfer_settings.People;
                }

                if (filters == null)
                {
                    retrieved = station.People_transfer.Provide(parent.Navigation, Passengers, goal);
                }
                else
                {
                    retrieved = station.People_transfer.Provide(parent.Navigation, Passengers, goal, filters);
                }

                // Unused units go back to the timer: with a goal of 3 and 10 passengers growing to
                // 11, progress gets 3 + 10 - 11 = 2 back. Returning false lets Load try goods.
                if (!retrieved)
                {
                    transfer_timer.progress += goal + count - Passengers.Count;
                    return false;
                }
                last_success = true;
            }
            return true;
        }

        /// <summary>
        /// Same guard pattern as LoadPeople, but a stop that names people and no goods blocks
        /// goods; the attached city hall or warehouse, if any, gets its goods statistics updated by
        /// the transfer.
        /// </summary>
        private bool LoadGoods(StationUser station)
        {
            if (!CanPerformGoodsLoading() || station.Goods_transfer == null || (parent.Navigation.Current_node.Transfer_settings.People != null && parent.Navigation.Current_node.Transfer_settings.Goods == null)) return false;

            if (transfer_timer.Finished)
            {
                int last_state = Goods.Amount;
                int goal = transfer_timer.GetFinishedTimes();
                transfer_timer.ResetGoal(goal);

                if (station.GetAttached() is CityHallUser)
                {
                    CityHallUser city_hall = (CityHallUser)station.GetAttached();
                    station.Goods_transfer.Provide(Goods, goal, parent.Navigation, city_hall.Goods_stats);
                }
                else if (station.GetAttached() is WarehouseUser)
                {
                    WarehouseUser warehouse = (WarehouseUser)station.GetAttached();
                    station.Goods_transfer.Provide(Goods, goal, parent.Navigation, warehouse.Goods_stats);
                }
                else
                {
                    station.Goods_transfer.Provide(Goods, goal, parent.Navigation, null);
                }

                // Success means the amount in the wagon changed in this step.
                last_success = last_state != Goods.Amount;
            }
            return true;
        }

        /// <summary>
        /// One unloading step, mirroring Load with people before goods; without a valid connection
        /// a station with fuel containers still takes fuel from the wagon's goods.
        /// </summary>
        public void Unload(StationUser station)
        {
            transfer_timer.Tick(GetTransferSpeed(ref station));

            if (!station.Has_valid_connection)
            {
                if(station.fuel != null && station.fuel.Containers.Length > 0)
                {
                    // A fuel-only station spends whole finished units on fuel; when none are
                    // finished yet the progress is kept, and a station without fuel drops it
                    // instead.
                    int goal = transfer_timer.GetFinishedTimes();
                    transfer_timer.ResetGoal(goal);
                    if (goal > 0)
                    {
                        UnloadFuel(station, goal);
                        return;
                    }
                }
                else
                {
                    transfer_timer.Reset();
                }
                return;
            }

            if (UnloadPeople(station) || UnloadGoods(station) != false)
            {
                if (!ConnectsToStation(station))
                    last_success = false;

                return;
            }

            last_success = false;
            transfer_timer.progress = 0;
        }
        /// <summary>
        /// Unloading counterpart of LoadPeople, with the same guard and filter priority; it needs
        /// passengers on board instead of free seats.
        /// </summary>
        private bool UnloadPeople(StationUser station)
        {
            if(!CanPerformPeopleUnloading() || station.People_transfer == null || (parent.Navigation.Current_node.Transfer_settings.People == null && parent.Navigation.Current_node.Transfer_settings.Goods != null)) return false;

            if (transfer_timer.Finished)
            {
                int goal = transfer_timer.GetFinishedTimes();
                transfer_timer.ResetGoal(goal);
                int count = Passengers.Count;
                bool sent;

                if(people_lock != null)
                {
                    sent = station.People_transfer.Receive(parent.Navigation, Passengers, goal, people_lock);
                }
                else if (parent.Navigation.Current_node.Transfer_settings.People == null)
                {
                    if (entity.Passengers.Length != 0)
                    {
                        sent = station.People_transfer.Receive(parent.Navigation, Passengers, goal, entity.GetPassengers());
                    }
                    else
                    {
                        sent = station.People_transfer.Receive(parent.Navigation, Passengers, goal);
                    }
                }
                else if (entity.Passengers.Length != 0)
                {
                    sent = station.People_transfer.Receive(parent.Navigation, Passengers, goal, entity.GetPassengers(parent.Navigation.Current_node.Transfer_settings.People));
                }
                else
                {
                    sent = station.People_transfer.Receive(parent.Navigation, Passengers, goal, parent.Navigation.Current_node.Transfer_settings.People);
                }

                if (!sent)
                {
                    // Refund for people who stayed: a goal of 3 with 10 passengers dropping to 9
                    // gives 3 + 9 - 10 = 2 back to the timer.
                    transfer_timer.progress += goal + Passengers.Count - count;
                    return false;
                }
                last_success = true;
            }
            return true;
        }

        /// <summary>
        /// Unloads goods to the station, counting a step as successful only if the wagon's amount
        /// changed. At stations with fuel, goods are first offered as normal cargo, and any units
        /// that cargo did not use go into the fuel store.
        /// </summary>
        private bool UnloadGoods(StationUser station)
        {
            if (!CanPerformGoodsUnloading() || station.Goods_transfer == null || (parent.Navigation.Current_node.Transfer_settings.People != null && parent.Navigation.Current_node.Transfer_settings.Goods == null)) return false;

            if (transfer_timer.Finished)
            {
                int old_count = Goods.Amount;
                int goal = transfer_timer.GetFinishedTimes();
                transfer_timer.ResetGoal(goal);

                if(station.fuel != null)
                {
                    int prev = Goods.Amount;
                    if (station.Goods_transfer.Receive(Goods, goal, parent.Navigation, null))
                    {
                        return true;
                    }
                    // Leftover units after the normal transfer: a goal of 5 with the amount
                    // dropping from 20 to 18 leaves 5 + 18 - 20 = 3 units for fuel.
                    goal = goal + Goods.Amount - prev;
                    UnloadFuel(station, goal);
                }
                else if (station.GetAttached() is CityHallUser)
                {
                    CityHallUser city_hall = (CityHallUser)station.GetAttached();
                    station.Goods_transfer.Receive(Goods, goal, parent.Navigation, city_hall.Goods_stats);
                }
                else if (station.GetAttached() is WarehouseUser)
                {
                    WarehouseUser warehouse = (WarehouseUser)station.GetAttached();
                    station.Goods_transfer.Receive(Goods, goal, parent.Navigation, warehouse.Goods_stats);
                }
                else if (station.Goods_transfer != null)
                {
                    station.Goods_transfer.Receive(Goods, goal, parent.Navigation, null);
                }

                last_success = old_count != Goods.Amount;
            }
            return true;
        }

        /// <summary>
        /// Hands goods from the wagon's container to the station's fuel store, up to times units.
        /// </summary>
        private void UnloadFuel(StationUser station, int times)
        {
            Goods.Provide(station.fuel, times, parent.Navigation, null);
        }
        /// <summary>
        /// Exchanges people with the station in one step at half the normal transfer speed.
        /// last_success is cleared before the transfer, so a missing connection or transfer after
        /// the tick counts as failed; filters follow the same priority as loading.
        /// </summary>
        public void SwapPeople(StationUser station)
        {
            if (Passengers.Capacity == 0 || !ConnectsToStation(station))
            {
                last_success = false;
                return;
            }

            transfer_timer.Tick(GetTransferSpeed(ref station) * 0.5f);
            if (!transfer_timer.Finished) return;

            last_success = false;

            int goal = transfer_timer.GetFinishedTimes();
            transfer_timer.ResetGoal(goal);

            if (!station.Has_valid_connection || station.People_transfer == null) return;

            byte[] filters = null;
            if (people_lock != null)
            {
                filters = people_lock;
            }
            else if (parent.Navigation.Current_node.Transfer_settings.People == null)
            {
                if(entity.Passengers.Length != 0)
                {
                    filters = entity.GetPassengers();
                }
            }
            else if (entity.Passengers.Length != 0)
            {
                filters = entity.GetPassengers(parent.Navigation.Current_node.Transfer_settings.People);
            }
            else
            {
                filters = parent.Navigation.Current_node.Transfer_settings.People;
            }

            if(filters == null)
            {
                last_success = station.People_transfer.Swap(parent.Navigation, Passengers, goal);
                return;
            }

            last_success = station.People_transfer.Swap(parent.Navigation, Passengers, goal, filters);
        }
        /// <summary>
        /// Like SwapPeople but only for stations whose people transfer is a PeopleTransferCity,
        /// exchanging travellers through it; other stations leave last_success false.
        /// </summary>
        public void SwapTravelers(StationUser station)
        {
            if(Passengers.Capacity == 0 || !ConnectsToStation(station))
            {
                last_success = false;
                return;
            }

            transfer_timer.Tick(GetTransferSpeed(ref station) * 0.5f);
            if (!transfer_timer.Finished) return;
            last_success = false;
            int goal = transfer_timer.GetFinishedTimes();
            transfer_timer.ResetGoal(goal);

            if (!station.Has_valid_connection || !(station.People_transfer is World.People.PeopleTransferCity transfer)) return;

            if (people_lock != null)
            {
                last_success = transfer.SwapTravelers(parent.Navigation, Passengers, goal, people_lock);
                return;
            }

            if (parent.Navigation.Current_node.Transfer_settings.People == null)
            {
                if (entity.Passengers.Length != 0)
                {
                    last_success = transfer.SwapTravelers(parent.Navigation, Passengers, goal, entity.GetPassengers());
                }
                else
                {
                    last_success = transfer.SwapTravelers(parent.Navigation, Passengers, goal);
                }
            }
            else if (entity.Passengers.Length != 0)
            {
                last_success = transfer.SwapTravelers(parent.Navigation, Passengers, goal, entity.GetPassengers(parent.Navigation.Current_node.Transfer_settings.People));
            }
            else
            {
                last_success = transfer.SwapTravelers(parent.Navigation, Passengers, goal, parent.Navigation.Current_node.Transfer_settings.People);
            }
        }
        /// <summary>
        /// All four checks need Transfer_rail at variation 0 plus room or content of the right
        /// kind; for example a full wagon cannot load people but can unload them.
        /// </summary>
        private bool CanPerformPeopleLoading()
        {
            return Transfer_rail.Variation == 0 && Passengers.Left > 0;
        }
        private bool CanPerformGoodsLoading()
        {
            return Transfer_rail.Variation == 0 && Goods.Free > 0;
        }
        private bool CanPerformPeopleUnloading()
        {
            return Transfer_rail.Variation == 0 && Passengers.Count > 0;
        }
        private bool CanPerformGoodsUnloading()
        {
            return Transfer_rail.Variation == 0 && Goods.Amount > 0;
        }
        /// <summary>
        /// Transfer speed is connections times frame speed times the wagon type's speed: 2
        /// connections, frame speed 1 and speed 0.5 give 1 unit per tick, and 0 connections give 0.
        /// </summary>
        private float GetTransferSpeed(ref StationUser station)
        {
            return GetConnections(ref station) * Main.World.time.Frame_speed * entity.Transfer_speed;
        }
        private int GetConnections(ref StationUser station)
        {
            return Transfer_rail.StationConnections(ref station);
        }
        public bool ConnectsToStation(StationUser station)
        {
            return (GetConnections(ref station) > 0);
        }
        /// <summary>
        /// Advances the leading wheel (the real back wheel when invert is set) along the rails and
        /// places the trailing wheel one Track_span behind it. It returns the positioning that the
        /// next wagon's Move(WagonPositioning) continues from.
        /// </summary>
        public World.TrainData.WagonPositioning Move(float distance, bool invert = false)
        {
            front_point.MarkUsage();
            back_point.MarkUsage();
            World.TrainData.WagonPositioning point;
            if (invert)
            {
                // A stopped train re-reads its position at distance 0; a leading wheel with no
                // next target while a path target is set stops the train instead of moving.
                if (parent.Navigation.Speed <= 0) { Real_back_point.GetRailPosition(0); }
                else if (Real_back_point.Next_target == null && Real_back_point.path_target >= 0)
                {
                    parent.Navigation.ForceStop();
                }
                else
                {
                    Real_back_point.GetRailPosition(distance);
                }

                // Positioning starts from the opposite side of the leading wheel's connector, so
                // following parts are laid out backwards from it.
                point = new World.TrainData.WagonPositioning(Real_back_point.target.GetOposite(), Real_back_point.point);
                if (parent.Navigation.Path.Count > 0)
                {
                    point.SetPath(parent.Navigation.Path, Real_back_point.path_target);
                }

                // The end-gap argument follows the wagon's mounting, picking the physical end that
                // faces the next wagon.
                point.UpdateWheel(Real_front_point, entity.Track_span, inverted ? entity.Back_wagon_distance : entity.Front_wagon_distance);
            }
            else
            {
                if (parent.Navigation.Speed <= 0) { Real_front_point.GetRailPosition(0); }
                else if (Real_front_point.Next_target == null && Real_front_point.path_target >= 0)
                {
                    parent.Navigation.ForceStop();
                }
                else
                {
                    Real_front_point.GetRailPosition(distance);
                }

                point = new World.TrainData.WagonPositioning(Real_front_point.target.GetOposite(), Real_front_point.point);

                if (parent.Navigation.Path.Count > 0)
                {
                    point.SetPath(parent.Navigation.Path, Real_front_point.path_target);
                }

                point.UpdateWheel(Real_back_point, entity.Track_span, inverted ? entity.Front_wagon_distance : entity.Back_wagon_distance);
            }
            front_point.MarkUsage();
            back_point.MarkUsage();

            return point;
        }
        /// <summary>
        /// Places a following wagon: the wheel nearest the previous wagon goes one end gap along
        /// the positioning, then the other wheel one Track_span further, each gap chosen by which
        /// physical end faces that way.
        /// </summary>
        public void Move(World.TrainData.WagonPositioning position, bool invert = false)
        {
            front_point.MarkUsage();
            back_point.MarkUsage();
            if (invert)
            {
                position.UpdateWheel(Real_back_point, inverted ? entity.Front_wagon_distance : entity.Back_wagon_distance);
                position.UpdateWheel(Real_front_point, entity.Track_span, inverted ? entity.Back_wagon_distance : entity.Front_wagon_distance);
            }
            else
            {
                position.UpdateWheel(Real_front_point, inverted ? entity.Back_wagon_distance : entity.Front_wagon_distance);
                position.UpdateWheel(Real_back_point, entity.Track_span, inverted ? entity.Front_wagon_distance : entity.Back_wagon_distance);
            }
            front_point.MarkUsage();
            back_point.MarkUsage();
        }
        /// <summary>
        /// Called after the Move calls: sets position between the wheels, updates the facing when
        /// the type has a sprite, and moves the wagon to the tile under its leading wheel.
        /// </summary>
        public void FinishMovement(bool invert = false)
        {
            // Center weights the wheels: back at (0,0,0), front at (10,0,0) and Center 0.6 give
            // (6,0,0).
            position = ((front_point.position - back_point.position) * entity.Center) + back_point.position;

            if (entity.Train.Sprite != null)
            {
                SetDirection();
            }

            CheckIfOnNewTile(invert);
        }
        public void Flip()
        {
            Real_front_point.Flip();
            Real_back_point.Flip();
        }
        public void CalculatePosition()
        {
            position = ((front_point.position - back_point.position) * entity.Center) + back_point.position;
        }
        public void SetDirection()
        {
            direction = GetDirection(entity.Train.Sprite.Total_directions);

            if(direction < 0)
            {
                direction = 0;
            }
        }
        private int GetDirection(int directions)
        {
            angle = GetAngle(new Vector2(front_point.position.X, front_point.position.Z), new Vector2(back_point.position.X, back_point.position.Z));
            // Also stores the facing in angle; with 8 directions and 0.3 the index is (int)(2.4 +
            // 0.5) = 2.
            return (int)(directions * angle + 0.5f);
        }
        private void CheckIfOnNewTile(bool invert)
        {
            if (invert) TransferToTile(Real_back_point.Rail.User.tile);
            else TransferToTile(Real_front_point.Rail.User.tile);
        }

        /// <summary>
        /// Moves the wagon's registrations from its current tile to new_tile; it does nothing if
        /// the tile is the same. The chunk train lists are only touched when the two tiles are in
        /// different chunks. The old slot has to be removed before tile is reassigned, since
        /// tile_id belongs to the old tile.
        /// </summary>
        public void TransferToTile(TileUser new_tile)
        {
            if (tile == new_tile) return;

            tile.dynamic_objects.RemoveAt(tile_id);

            var old_chunk = tile.GetChunk();
            var new_chunk = new_tile.GetChunk();

            if(old_chunk.local_position != new_chunk.local_position)
            {
                old_chunk.trains.Remove(this);
                new_chunk.trains.Add(this);
            }
            

            tile_id = new_tile.dynamic_objects.Add(this);

            tile = new_tile;
        }
        /// <summary>
        /// Collects candidates from the tile of the first rail joined to the leading connector and
        /// its eight neighbours; a connector without connections checks nothing.
        /// </summary>
        public void CheckForCollisions(bool inverted)
        {
            var connector = (inverted) ? Real_back_point.target : Real_front_point.target;    
            if (connector.Connections == null) return;

            var tile = connector.Connections[0].Parent.User.tile;

            CheckForCollision(tile);

            CheckForCollision(tile.ConnectionTopLeft);
            CheckForCollision(tile.ConnectionTop);
            CheckForCollision(tile.ConnectionTopRight);
            CheckForCollision(tile.ConnectionLeft);
            CheckForCollision(tile.ConnectionRight);
            CheckForCollision(tile.ConnectionBottomLeft);
            CheckForCollision(tile.ConnectionBottom);
            CheckForCollision(tile.ConnectionBottomRight);
        }
        private void CheckForCollision(TileUser tile)
        {
            if (tile == null || tile.dynamic_objects.count == 0) return;
            CheckForCollision(tile.dynamic_objects);
        }
        /// <summary>
        /// Tests this wagon against the wagons in one tile list, under the list's lock, and handles
        /// at most one hit. The loop walks slots with i and counts live entries with j, so null
        /// gaps are skipped and it stops after count entries. A hit pushes both wagons apart, makes
        /// each train push and pull its wagons, and stops both.
        /// </summary>
        private void CheckForCollision(ThreadSafeUserArray<WorldUser> users)
        {
            if (!GameData.Defaults.train_collision) return;

            var collider = GetCollision();
            lock (users)
            {
                for (int i = 0, j = 0; j < users.count; i++)
                {
                    if (users[i] == null) continue;
                    j++;

                    var user = users[i] as WagonUser;
                    if (users[i] != this && Collides(collider, user))
                    {
                        // Push distance is the speed scaled by frame speed over update speed; the
                        // other wagon is pushed four times as far, away from this wagon's centre.
                        float distance = parent.Navigation.Speed * Main.World.time.Frame_speed / Main.World.time.update_speed;
                        user.Push(position, distance * 4);

                        // This wagon is pushed from a point 0.1 ahead of its real front wheel,
                        // shifted by the jitter vector.
                        Vector3 front = Real_front_point.position - position;
                        front.Normalize();
                        front = (front * 0.1f) + Real_front_point.position;
                        Push(front + RandomVector(), distance);

                        // A wagon of the same train is pushed but its train is not stopped twice.
                        if (user.parent != parent)
                        {
                            user.PushPullWagons();
                            user.parent.Navigation.CollisionStop();
                        }

                        PushPullWagons();
                        parent.Navigation.CollisionStop();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Position-based jitter: for coordinates of 0 or more each part lies between -0.05 and
        /// 0.05, for example Z = 1.0 gives 1.0 % 0.343 = 0.314, 0.9155 of the step, and 0.0416.
        /// </summary>
        private Vector3 RandomVector()
        {
            return new Vector3(-0.05f + position.Z % 0.343f / 0.343f * 0.1f, 0f, -0.05f + position.X % 0.343f / 0.343f * 0.1f);
        }
        /// <summary>
        /// Moves both wheels away from the given point, the wheel closer to it much further, then
        /// recomputes centre and facing. A moving train adds its own travel distance, and its push
        /// is blended 75 to 25 with the wagon's lengthwise direction.
        /// </summary>
        private void Push(Vector3 from, float distance)
        {
            Vector3 front_pos = front_point.position - from;
            Vector3 back_pos = back_point.position - from;
            float front_mag = front_pos.Length();
            float back_mag = back_pos.Length();
            front_pos.Normalize();
            back_pos.Normalize();
            front_pos += RandomVector();
            back_pos += RandomVector();
            if (parent.Navigation.Speed > 0)
            {
                distance += parent.Navigation.Speed * Main.World.time.Frame_speed;
                Vector3 normalised_wagon_dir = front_point.position - back_point.position;
                normalised_wagon_dir.Normalize();
                normalised_wagon_dir *= 0.25f;
                front_pos = (front_pos * 0.75f) + normalised_wagon_dir;
                back_pos = (back_pos * 0.75f) + normalised_wagon_dir;
            }

            // Shares of the two distances: front 1 and back 3 give back 0.75, front 0.25; the
            // smaller share is squared to 0.0625 and the other becomes 0.9375. The front wheel
            // then moves 0.9375 times the distance and the back wheel 0.0625.
            back_mag /= front_mag + back_mag;
            front_mag = 1 - back_mag;

            if (back_mag > front_mag)
            {
                front_mag *= front_mag;
                back_mag = 1 - front_mag;
            }
            else
            {
                back_mag *= back_mag;

                front_mag = 1 - back_mag;
            }

            front_point.position += front_pos * distance * (back_mag);
            back_point.position += back_pos * distance * (front_mag);


            CalculatePosition();
            SetDirection();
        }

        private void PushPullWagons()
        {
            parent.PushPullWagons(this);
        }

        /// <summary>
        /// Non-wagon entries arrive as null and never collide, and neither does the second wagon of
        /// this wagon's own train. Overlapping rectangles only count when the heights differ by
        /// less than 0.4, so a wagon on a bridge misses one passing underneath.
        /// </summary>
        private bool Collides(Entity.Collision.CollisionRectangleRotated collision, WagonUser user)
        {
            if (user == null || (user.parent == parent && parent.wagons.Length > 1 && user == parent.wagons[1])) return false;
            if (Entity.Collision.CollisionTest.CollidesRectRot(collision, user.Collision, new Vector2(position.X, position.Z), new Vector2(user.position.X, user.position.Z)))
            {
                return Math.Abs(position.Y - user.position.Y) < 0.4f;
            }
            return false;
        }
        /// <summary>
        /// Rectangle reaching Back_collision_distance behind and Front_collision_distance ahead,
        /// 0.3 wide, turned by the facing in whole degrees; calling GetDirection also refreshes
        /// angle.
        /// </summary>
        private Entity.Collision.CollisionRectangleRotated GetCollision()
        {
            return new Entity.Collision.CollisionRectangleRotated(
                new STVisual.Utility.VectorRectangle(-entity.Back_collision_distance, -0.15f, entity.Front_collision_distance, 0.15f), -GetDirection(360));
        }


        /// <summary>
        /// Registers the wagon with its chunk and, under the wagon counter lock, raises the built
        /// count of its type and lowers the shown train upkeep by its cost.
        /// </summary>
        public override void OnCreate(TileUser tile)
        {
            base.OnCreate(tile);

            tile.GetChunk().trains.Add(this);

            lock (Main.World.threshold.Wagons)
            {
                Main.World.threshold.Wagons[entity.Threshold_id].Built++;
                UIPresets.HudInfo.HudInfoUI.upkeep_trains -= entity.Upkeep_coins_cost;
            }
        }
        /// <summary>
        /// Tears down the whole train if it is not already destroyed, then reverses OnCreate and
        /// the tile registration and sends passengers home.
        /// </summary>
        protected override void DoDestroy()
        {
            if (!parent.destroyed)
            {
                parent.Destroy();
            }

            tile.GetChunk().trains.Remove(this);
            tile.dynamic_objects.RemoveAt(tile_id);
            Passengers.SendBackHome();

            lock (Main.World.threshold.Wagons)
            {
                Main.World.threshold.Wagons[entity.Threshold_id].Built--;
                UIPresets.HudInfo.HudInfoUI.upkeep_trains += entity.Upkeep_coins_cost;
            }
        }

        public override bool CheckIfValid()
        {
            return true;
        }

        /// <summary>
        /// Maps a pitch of -1 to 1 onto the pitched sprite frames: rising uses the first half,
        /// falling the second. With 16 frames, 0.5 gives frame 4 and -0.5 gives 4 + 8 = 12.
        /// </summary>
        public static int GetVerticalVariation(Sweet_Transit.Entity.WagonEntity entity, float angle)
        {
            if (angle < 0)
            {
                return (int)(-angle * (entity.Train_pitch.Sprite.Frames / 2) + entity.Train_pitch.Sprite.Frames / 2);
            }
            else
            {
                return (int)(angle * (entity.Train_pitch.Sprite.Frames / 2));
            }
        }
        /// <summary>
        /// Returns whether the pitched sprites are needed; angle is the vertical angle divided by
        /// 30, so a 30 degree slope gives 1. Equal heights, or a magnitude under 1/60 (half a
        /// degree), count as level; 15 degrees gives 0.5 and needs pitch.
        /// </summary>
        public static bool NeedsVertical(Vector3 front, Vector3 end, out float angle)
        {
            angle = 0;
            if (front.Y == end.Y)
            {
                return false;
            }

            angle = GetVerticalAngle(front - end) / 30;

            if ((angle > 0 && angle < 1.0f / 60) || (angle < 0 && -angle < 1.0f / 60))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mass grows with the cargo fill: fill 0.5, cargo mass 20 and empty mass 10 give 20.
        /// </summary>
        public float GetMass()
        {
            return (Goods.Percentage * entity.Mass_cargo) + entity.Mass;
        }
        /// <summary>
        /// Returns the cargo fill and counts a sample only when no goods are given or the wagon can
        /// carry one of them; an unrelated wagon returns 0 and leaves samples unchanged, so a
        /// caller dividing by samples averages only matching wagons.
        /// </summary>
        public float GetCargoPercentage(Sweet_Transit.Entity.GoodsEntity[] goods, ref int samples)
        {
            if(goods == null || goods.Length == 0)
            {
                samples++;
                return Goods.Percentage;
            }
            for (int i = 0; i < goods.Length; i++)
            {
                if (Goods.CanTransfer(goods[i]))
                {
                    samples++;
                    return Goods.Percentage;
                }
            }
            return 0;
        }
        /// <summary>
        /// Passenger counterpart of GetCargoPercentage, matching the given type ids against the
        /// wagon type's passenger types.
        /// </summary>
        public float GetPassengerPercentage(byte[] types, ref int samples)
        {
            if (types == null || types.Length == 0)
            {
                samples++;
                return Passengers.Percentage;
            }
            for (int i = 0; i < types.Length; i++)
            {
                for (int j = 0; j < entity.Passengers.Length; j++)
                {
                    if (types[i] == entity.Passengers[j].People.Entity.Type_id)
                    {
                        samples++;
                        return Passengers.Percentage;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Share of rested passengers, optionally only of the given types; an empty wagon returns 0
        /// and adds no sample.
        /// </summary>
        public float GetRestedPercentage(byte[] types, ref int samples)
        {
            if (Passengers.Count == 0) return 0;
            samples++;

            if (types == null || types.Length == 0)
            {
                return (float)Passengers.GetRested() / Passengers.Count;
            }

            return (float)Passengers.GetRested(types) / Passengers.Count;
        }

        /// <summary>
        /// Share of tired passengers, with the same empty-wagon and filter rules as
        /// GetRestedPercentage.
        /// </summary>
        public float GetTiredPercentage(byte[] types, ref int samples)
        {
            if (Passengers.Count == 0) return 0;

            samples++;

            if (types == null || types.Length == 0)
            {
                return (float)Passengers.GetTired() / Passengers.Count;
            }

            return (float)Passengers.GetTired(types) / Passengers.Count;
        }

        /// <summary>
        /// Feeds the particle emitters each update: strength is off when the train is disabled or
        /// idle or when the wagon end leading in the train's direction has no power; otherwise idle
        /// or drive strength plus a speed term.
        /// </summary>
        public override void Update()
        {
            if (particles != null)
            {
                float main_power;
                if (!parent.Navigation.Enabled || parent.Navigation.State == TrainData.TrainNavigation.NavState.Idle)
                {
                    main_power = entity.Particle_strength_off;
                }
                else if ((parent.Inverted && ((inverted && entity.Front_power <= 0) || (!inverted && entity.Back_power <= 0))) || (!parent.Inverted && ((!inverted && entity.Front_power <= 0) || (inverted && entity.Back_power <= 0))))
                {
                    main_power = entity.Particle_strength_off;
                }
                else if (!parent.Navigation.Accelerating)
                {
                    main_power = entity.Particle_strength_idle + parent.Navigation.Speed * entity.Particle_speed_modifier;
                }
                else
                {
                    main_power = entity.Particle_strength_drive + parent.Navigation.Speed * entity.Particle_speed_modifier; ;
                }

                // Level wheels need no pitch; otherwise the vertical angle in degrees is converted
                // to radians for the emitters.
                if (front_point.position.Y == back_point.position.Y)
                {
                    for (int i = 0; i < particles.Length; i++)
                    {
                        particles[i].Update(entity.Particles[i], position, angle * 6.283f + 1.57f, main_power, parent.Navigation.Speed * 60);
                    }
                }
                else
                {
                    float vert_angle = MathHelper.ToRadians(GetVerticalAngle(front_point.position - back_point.position));
                    for (int i = 0; i < particles.Length; i++)
                    {
                        particles[i].Update(entity.Particles[i], position, angle * 6.283f + 1.57f, vert_angle, main_power, parent.Navigation.Speed * 60);
                    }
                }

            }
        }

        public Vector3 GetCameraTrackPosition()
        {
            return position;
        }

        public Vector3 GetCameraTrackLink()
        {
            return position;
        }

        public ICameraTrack GetCameraTrack()
        {
            return this;
        }

        public override UIPresets.ContextTemplate GetContextControl()
        {
            return new UIPresets.TrainAndRoute.WagonContext(this);
        }
        /// <summary>
        /// Wagons can only be destroyed when the world's train destruction limitation allows it.
        /// </summary>
        public override bool CanDestroy()
        {
            return Main.World.Limitations.D_trains;
        }

        public void CalculateTravellers()
        {
            Passengers.CalculateTravellers();
        }

        /// <summary>
        /// Sets the passenger type lock from the given ids, keeping only types this wagon type
        /// carries. Null, a wagon type with a single passenger type, or no matching ids all clear
        /// the lock. Route stations are marked dirty first once the world is loaded.
        /// </summary>
        public void SetPassengers(byte[] passengers = null)
        {
            if (Main.World.loaded)
            {
                if (parent.Navigation != null)
                {
                    parent.Navigation.Route?.DirtyStations();
                }
            }
            if (passengers == null)
            {
                people_lock = null;
                return;
            }

            if (entity.Passengers.Length == 1)
            {
                people_lock = null;
                return;
            }

            // For input {2, 5, 9} on a type that carries 2 and 9, the lock becomes {2, 9}; the
            // backing array is used directly only when it is exactly full.
            STVisual.Utility.GrowArray<byte> lock_collector = new STVisual.Utility.GrowArray<byte>(passengers.Length);
            for (int i = 0; i < passengers.Length; i++)
            {
                if (entity.HasPassenger(passengers[i]))
                {
                    lock_collector.Add(passengers[i]);
                }
            }

            if(lock_collector.Count == 0)
            {
                people_lock = null;
            }
            else
            {
                people_lock = ((lock_collector.Count == lock_collector.Items.Length) ? lock_collector.Items : lock_collector.ToArray());
            }
        }
        /// <summary>
        /// Null unlocks a container that holds one type by rebuilding it with all cargo types; a
        /// goods the wagon carries rebuilds it with just that entry; an unknown goods changes
        /// nothing. The old container is dropped and no contents are moved here.
        /// </summary>
        public void SetCargo(Sweet_Transit.Entity.GoodsEntity goods)
        {
            if(goods == null)
            {
                if(Goods.Types == 1)
                    this.Goods = new World.Goods.ContainerTrain(this.entity.Cargo, this.entity.Single_visible_cargo, this.entity.Cargo_capacity);

                return;
            }
            for (int i = 0; i < entity.Cargo.Length; i++)
            {
                if (entity.Cargo[i].Goods.Entity == goods)
                {
                    this.Goods = new World.Goods.ContainerTrain(entity.Cargo[i], entity.Single_visible_cargo, entity.Cargo_capacity);
                }
            }
        }
        /// <summary>
        /// Reports the single locked goods, or null when the container holds more than one type or
        /// as many types as the wagon type has: a type with 3 cargo entries locked to 1 returns
        /// that goods, a type with 1 entry returns null.
        /// </summary>
        public Sweet_Transit.Entity.GoodsEntity GetCargoLock()
        {
            if (entity.Cargo.Length == Goods.Types || Goods.Types > 1)
            {
                return null;
            }
            return Goods.GetGoods(0);
        }
        public byte[] GetPeopleLock()
        {
            // Hands out the lock array itself, not a copy.
            return people_lock;
        }
        public bool ContainsPassengerLock(byte id)
        {
            if (people_lock == null)
            {
                return false;
            }

            for (int i = 0; i < people_lock.Length; i++)
            {
                if(people_lock[i] == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebinds the wagon to a train and its index there, which DrawConnector uses to find the
        /// next wagon.
        /// </summary>
        internal void SetParent(Train parent, ushort id)
        {
            this.parent = parent;
            this.train_id = id;
        }

        #region workers
        public bool HasRestedWorkers()
        {
            return Passengers.HasRestedWorkers();
        }
        public bool HasTiredWorkersPlaces()
        {
            return Passengers.HasTiredWorkersPlaces();
        }
        public bool HasRestedWorkers(byte[] filters)
        {
            return Passengers.HasRestedWorkers(filters);
        }
        public bool HasTiredWorkersPlaces(byte[] filters)
        {
            return Passengers.HasTiredWorkersPlaces(filters);
        }

        /// <summary>
        /// Distance beyond the first map bound crossed, checked as X low, X high, Z low, Z high; X
        /// = -1.5 gives 1.5, a fade opacity of 1 - 0.75 = 0.25.
        /// </summary>
        public float OutOfMapDistance()
        {
            if (position.X < 0) return -position.X;
            if (position.X > Main.World.World_size.X) return position.X - Main.World.World_size.X;
            if (position.Z < 0) return -position.Z;
            if (position.Z > Main.World.World_size.Y) return position.Z - Main.World.World_size.Y;

            return 0;
        }

        #endregion

        #region saving/loading

        /// <summary>
        /// Writes type, mounting, timer progress, both wheels, goods and the passenger lock, in the
        /// order SetData reads them back; lock types are saved as people entity references, not raw
        /// ids.
        /// </summary>
        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            stream += header.AddEntity(entity);
            stream += inverted;

            stream += transfer_timer.progress;
            front_point.GetData(header, stream);
            back_point.GetData(header, stream);
            Goods.GetData(header, stream);

            stream += people_lock != null;
            if (people_lock != null)
            {
                stream += people_lock.Length;
                for (int i = 0; i < people_lock.Length; i++)
                {
                    stream += header.AddEntity(Main.data.People[people_lock[i]]);
                }
            }
        }
        /// <summary>
        /// Tile coordinates come first so SetDataCustom can register on the tile before reading
        /// passengers.
        /// </summary>
        public override void GetDataCustom(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            stream += tile.X;
            stream += tile.Y;
            Passengers.GetData(header, stream);
        }

        /// <summary>
        /// Reads what GetData wrote, in the same order; a wagon type missing from the header
        /// becomes a placeholder WagonEntity(true).
        /// </summary>
        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            this.entity = header.GetEntity<Sweet_Transit.Entity.WagonEntity>((int)stream);

            if (this.entity == null)
            {
                this.entity = new Entity.WagonEntity(true);
            }

            inverted = (bool)stream;

            transfer_timer = new STVisual.Utility.Timer(1);

            this.front_point = new WagonWheel();
            this.back_point = new WagonWheel();
            // Both wheels point back to this wagon before they read their data.
            front_point.wagon = back_point.wagon = this;

            transfer_timer.progress = (float)stream;
            this.front_point.SetData(header, stream);
            this.back_point.SetData(header, stream);

            // Saved goods go into a temporary container first; the real one is built from the
            // current wagon type, locked to the saved single goods if there was one, and then
            // receives the contents.
            World.Goods.ContainerTrain train_continer = new World.Goods.ContainerTrain();
            train_continer.SetData(header, stream);
            Goods = new World.Goods.ContainerTrain(entity.Cargo, entity.Single_visible_cargo, entity.Cargo_capacity);

            if(train_continer.Types == 1)
            {
                SetCargo(train_continer.GetGoods(0));
            }

            train_continer.TransferTo(Goods);

            // The lock format depends on the header version: exactly 0.1.43 stores raw type bytes,
            // later versions store people entity references mapped to current ids, and earlier
            // versions store none.
            if (header.version == new STVisual.Utility.Version(0, 1, 43))
            {
                if ((bool)stream)
                {
                    byte[] passengers = new byte[(int)stream];
                    for (int i = 0; i < passengers.Length; i++)
                    {
                        passengers[i] = (byte)stream;
                    }
                    SetPassengers(passengers);
                }
            }
            else if (header.version > new STVisual.Utility.Version(0, 1, 43))
            {
                if ((bool)stream)
                {
                    STVisual.Utility.GrowArray<byte> lock_collector = new STVisual.Utility.GrowArray<byte>((int)stream);
                    // Reads as many references as the array was sized for; unknown entities are
                    // dropped, and the lock stays unset if none remain.
                    for (int i = 0; i < lock_collector.Items.Length; i++)
                    {
                        Entity.PeopleEntity entity = header.GetEntity<Entity.PeopleEntity>((int)stream);
                        if (entity != null)
                        {
                            lock_collector.Add(entity.Type_id);
                        }
                    }
                    if (lock_collector.Count == lock_collector.Items.Length)
                    {
                        SetPassengers(lock_collector.Items);
                    }
                    else if(lock_collector.Count > 0)
                    {
                        SetPassengers(lock_collector.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// Second loading pass: registers on the saved tile, rebuilds particles and passengers,
        /// then runs OnCreate. It reads entity, so SetData has to run first.
        /// </summary>
        public override void SetDataCustom(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            // Saved X and Y become the X and Z of the tile lookup.
            SetTile(new Vector3((int)stream, 0, (int)stream));

            if (entity.Particles != null)
            {
                particles = new DynamicParticleUser[entity.Particles.Length];
                byte variation = tile.Variation;
                for (int i = 0; i < particles.Length; i++)
                {
                    particles[i] = new DynamicParticleUser(entity.Particles[i], (byte)((i + variation) % 256));
                }
            }

            Passengers = new World.People.PersonLinkContainer(0);
            Passengers.SetData(header, stream);

            OnCreate(tile);
        }

        /// <summary>
        /// Looks up the tile at the position and registers in its dynamic objects, keeping the
        /// slot.
        /// </summary>
        private void SetTile(Vector3 position)
        {
            tile = World.WorldChunkHandler.GetUser(position);
            tile_id = tile.dynamic_objects.Add(this);
        }
        #endregion
    }
}
