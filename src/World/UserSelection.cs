/*
 * Tracks the world object the player hovers over and selects, and owns the context panel and ghost
 * outlines for that selection. Each frame Update picks Hover from HUD rectangles first, then from
 * nearby collisions, rail signals, tile objects and trains. Select(ISelectable) turns a click into
 * a selection, a camera track or a deselection. User is the exact object picked, while User_parent
 * is its Get_select_user owner, which receives OnSelect and OnDeselect and decides whether the
 * panel survives. DrawGhost fills and empties a three-layer buffer on each call, and GetData and
 * SetData save the selection by tile or train id.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World
{
    public class UserSelection
    {
        /// <summary>
        /// Minimum mouse Still_time before the hovered object's tooltip is shown.
        /// </summary>
        public const float tooltip_still_time = 0.2f;

        public static Color color_selected = new Color(225, 195, 130);
        public static Color color_hover = new Color(215, 215, 215);

        /// <summary>
        /// Starting search radius for hover picking; a candidate farther than this from the cursor
        /// is never chosen.
        /// </summary>
        private static float closest_connection = 5;
        /// <summary>
        /// Hit circle tested against each wagon's rotated rectangle, so a wagon counts only when
        /// the cursor lies within this radius of its outline.
        /// </summary>
        public static CollisionCircle selection_circle = new CollisionCircle(0.35f);
        /// <summary>
        /// Wider circle that gathers candidate objects from collision layer 1 around the cursor
        /// before exact distances are compared.
        /// </summary>
        public static CollisionCircle search_circle = new CollisionCircle(0.6f);


        public WorldUser User_parent { get; private set; }
        /// <summary>
        /// Exact object picked, such as a single wagon, while User_parent holds its owner.
        /// </summary>
        public ISelectable User { get; private set; }
        public ISelectable Hover { get; private set; }


        private ContextTemplate context_ui;
        /// <summary>
        /// Null when the selected object supplied no context panel.
        /// </summary>
        public IControl Context { get { if (context_ui != null) return context_ui.Main_control; else return null; } }

        private DrawSpriteCollectionLayers draw_collection;

        /// <summary>
        /// Extra ghost drawing hooks. Both are cleared on every deselect and whenever a different
        /// object with the same parent is selected.
        /// </summary>
        public Action<Camera, DrawSpriteCollectionLayers, Color> additional_draw;
        public Action<Camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture>, Color> additional_draw_map;

       


        public UserSelection()
        {
            // Three layers, matching the three Transfer and Clear calls in DrawGhost.
            draw_collection = new DrawSpriteCollectionLayers(3);
        }

        /// <summary>
        /// Runs once per frame in a fixed order: hover picking, click handling, cycling, and
        /// finally dropping a selection whose object was destroyed.
        /// </summary>
        public void Update()
        {
            // Hover picking is suspended over UI and in build mode, and in those cases the pointer
            // is left untouched.
            bool do_hover = !Main.mouse.on_ui && !Main.World.Build_mode;
            if (do_hover)
                Hover = GetNearestSelectable(Main.mouse.mouse_world);
            else
                Hover = null;

            if (Hover != null)
            {
                // Hovering the depot that is already selected reuses User itself, so DrawGhost's
                // User != Hover test skips a second outline.
                if (Hover is TrainDepotUser depot && this.User is TrainDepotUser user_depot && depot.Data == user_depot.Data)
                    Hover = this.User;
                
                // A wagon whose owner is not the current parent is hovered as that owner. A first
                // click therefore selects the whole train, and only a click within the already
                // selected train picks a single wagon.
                if (Hover is WagonUser wagon && Hover.Get_select_user != User_parent)
                    Hover = (ISelectable)Hover.Get_select_user;

                Main.pointer.Set(Helper.PointerControl.PointerType.Hand);
                if (Main.ui.Mouse.Still_time >= tooltip_still_time)
                    Hover.ShowTooltip();
            }
            else if (do_hover)
                Main.pointer.SetDefault();

            // Clicks are handled only when no left-click action is pending.
            if (do_hover)
                if (Main.World.Mouse_left_action.Empty)
                    Select();

            if (Main.keys.SelectionCycle(KeyState.Pressed))
                if (User != null)
                    Cycle();
                else
                    Defaults.sound_error.PlayUI();


            // If the selected part is gone, the selection falls back to its still-living parent;
            // otherwise everything is cleared.
            if (User != null && User.Get_user.destroyed)
                if (!User_parent.destroyed)
                    Select((ISelectable)User_parent);
                else
                    Deselect();
        }




        /// <summary>
        /// A plain left click selects the hovered object, or deselects when nothing is hovered;
        /// shift-clicks are ignored. The navigation-focus key re-selects the current User, which
        /// makes Select move the camera onto it, but only while no UI control has focus.
        /// </summary>
        public void Select()
        {
            if (Main.mouse.left == KeyState.Pressed && !Main.keys.Shift)
            {
                if (Hover != null)
                    Select(Hover);
                else
                    Deselect();

            }
            else if (Main.keys.NavigationFocus( KeyState.Pressed))
                if (User != null && Main.ui.Focused == null)
                    Select(User);
        }

        /// <summary>
        /// HUD rectangles win over world objects. World picking starts with closest_connection (5)
        /// as the best distance, so only nearer objects qualify.
        /// </summary>
        private static ISelectable GetNearestSelectable(Vector3 position)
        {
            ISelectable closest = GetNearestHudUser(Main.World.camera.WorldToScreen(position));
            if (closest != null)
                return closest;
            STVisual.Utility.DynamicArray<CollisionPosition> collisions = search_circle.GetCollisions(Main.World.collisions[1], position);

            float closest_dist = closest_connection;
            closest = GetNearestSelectable(position, collisions, ref closest_dist);

            return closest;
        }
        /// <summary>
        /// Each collision candidate is tested itself. For a rail, when trains are selectable, the
        /// code also tests the rail's two signals, the dynamic objects on its tile, and the train
        /// on its start signal segment, or on its end segment only if the start one is not
        /// reserved. closest_dist shrinks with each better match, so later candidates must beat it.
        /// </summary>
        private static ISelectable GetNearestSelectable(Vector3 position, STVisual.Utility.DynamicArray<CollisionPosition> collisions, ref float closest_dist)
        {
            ISelectable _closest = null;
            for (int a = 0; a < collisions.Count; a++)
            {
                GetNearest((WorldUser)collisions[a].user, position, ref closest_dist, ref _closest);
                if (collisions[a].user is IRailsUser user_rail && Main.World.Limitations.S_trains)
                {
                    TileUser tile = user_rail.User.tile;
                    if (user_rail.Signals > 0)
                    {
                        TryGetSignal(user_rail.GetSignal(SignalDirection.Forward), position, ref _closest, ref closest_dist);
                        TryGetSignal(user_rail.GetSignal(SignalDirection.Backward), position, ref _closest, ref closest_dist);
                    }

                    // A ref parameter cannot be captured by an anonymous method, so the distance
                    // is copied into a local for the delegate and copied back afterward.
                    float _closest_dist = closest_dist;
                    tile.dynamic_objects.Invoke(delegate (WorldUser user) { GetNearest(user, position, ref _closest_dist, ref _closest); });

                    closest_dist = _closest_dist;
                    if (user_rail.Connection_start.signal_segment.Reserved)
                    {
                        Train train = user_rail.Connection_start.signal_segment.Train;
                        float train_dist = GetClosestConnection(train, position, out WagonUser wagon);
                        // GetClosestConnection returns 6 with a null wagon when no wagon is hit,
                        // and 6 never beats a distance of at most 5, so wagon is non-null inside
                        // this branch.
                        if (train_dist < closest_dist)
                        {
                            // A train whose front wagon stands on a depot is picked as the whole
                            // train rather than as a wagon.
                            if (wagon.Real_front_point.Rail is TrainDepotUser)
                                _closest = train;
                            else
                                _closest = wagon;
                            closest_dist = train_dist;
                        }
                    }
                    else if (user_rail.Connection_end.signal_segment.Reserved)
                    {
                        Train train = user_rail.Connection_end.signal_segment.Train;
                        float train_dist = GetClosestConnection(train, position, out WagonUser wagon);
                        if (train_dist < closest_dist)
                        {
                            if (wagon.Real_front_point.Rail is TrainDepotUser)
                                _closest = train;
                            else
                                _closest = wagon;
                            closest_dist = train_dist;
                        }
                    }
                }
            }

            return _closest;
        }
        /// <summary>
        /// Skips a missing signal or one whose entity Requirements are not met; an equal distance
        /// replaces the current best.
        /// </summary>
        private static void TryGetSignal(RailSignalUser user, Vector3 position, ref ISelectable closest, ref float closest_dist)
        {
            if (user == null)
                return;
            if (!user.entity.Requirements)
                return;
            float dist = Vector3.Distance(user.position, position);
            if (dist > closest_dist)
                return;

            closest_dist = dist;
            closest = user;
        }
        /// <summary>
        /// Scans backward from the last rectangle, so later entries take priority. The Y bounds
        /// include the edges, while the X bounds exclude them.
        /// </summary>
        private static ISelectable GetNearestHudUser(Vector2 position)
        {
            for (int a = Main.World.hud_collisions.Count - 1; a >= 0; a--)
            {
                STVisual.Utility.VectorRectangle rect = Main.World.hud_collisions[a].rectangle;
                if (rect.y2 < position.Y)
                    continue;
                if (rect.y1 > position.Y)
                    continue;
                ISelectable user = Main.World.hud_collisions[a].user;
                if (rect.x1 < position.X && rect.x2 > position.X)
                    if (Main.World.Limitations.CanSelect(user))
                        return user;
            }
            return null;
        }
        /// <summary>
        /// A wagon is hit-tested at its position sent to screen space and mapped back to world
        /// space, and it replaces the best on an equal or smaller distance. Any other kind is
        /// considered only when position is exactly the mouse world position. A non-end depot with
        /// a train inside yields that train, measured from the depot's position. Other selectables
        /// must pass CanSelect and be strictly nearer.
        /// </summary>
        private static void GetNearest(WorldUser user, Vector3 position, ref float closest_dist, ref ISelectable closest)
        {
            if (user is WagonUser wagon && Main.World.Limitations.S_trains)
            {
                Vector3 wagon_pos = Main.World.camera.ScreenToWorld(Main.World.camera.WorldToScreen(wagon.position), 0);

                if (!CollisionTest.CollidesCircleToRectRot(selection_circle, (CollisionRectangleRotated)wagon.Collision, new Vector2(position.X, position.Z), new Vector2(wagon_pos.X, wagon_pos.Z)))
                    return;

                float distance = Vector3.Distance(position, wagon_pos);
                if (closest_dist < distance)
                    return;
                if (wagon.Real_front_point.Rail is TrainDepotUser)
                    closest = wagon.parent;
                else
                    closest = wagon;
                closest_dist = distance;
                return;
            }
            else if (position != Main.mouse.mouse_world)
                return;
            if (user is TrainDepotUser depot && Main.World.Limitations.S_trains && !depot.Is_end)
            {
                Train train = DepotHasTrainInside(depot);
                if (train != null)
                {
                    float distance = Vector3.Distance(position, depot.Get_user_position);
                    if (distance >= closest_dist)
                        return;
                    closest = train;
                    closest_dist = distance;
                    return;
                }
            }
            if (user is ISelectable selectable)
            {
                if (!Main.World.Limitations.CanSelect(selectable))
                    return;
                float distance = Vector3.Distance(position, selectable.Get_user_position);
                if (distance < closest_dist)
                {
                    closest = selectable;
                    closest_dist = distance;
                }
            }
        }
        /// <summary>
        /// Returns the train on the depot's start signal segment only when one of its wagons sits
        /// on a tile locked by a depot with the same Data; otherwise returns null.
        /// </summary>
        private static Train DepotHasTrainInside(TrainDepotUser depot)
        {
            Train train = depot.Connection_start.signal_segment.Train;

            if (train == null)
                return null;
            for (int a = 0; a < train.wagons.Length; a++)
                if (train.wagons[a].tile.objects.Locked is TrainDepotUser _depot)
                    if (_depot.Data == depot.Data)
                        return train;
            return null;
        }
        /// <summary>
        /// Starts at closest_connection + 1 (6), so a train with no wagon under the cursor returns
        /// 6 and a null wagon. Among wagons that are hit, a later one wins on an equal distance.
        /// </summary>
        private static float GetClosestConnection(Train train, Vector3 position, out WagonUser wagon)
        {
            float closest_dist = closest_connection + 1;
            wagon = null;
            if (train == null)
                return closest_dist;

            for (int a = 0; a < train.wagons.Length; a++)
            {
                Vector3 wagon_pos = Main.World.camera.ScreenToWorld(Main.World.camera.WorldToScreen(train.wagons[a].position), 0);

                if (CollisionTest.CollidesCircleToRectRot(selection_circle, (CollisionRectangleRotated)train.wagons[a].Collision, new Vector2(position.X, position.Z), new Vector2(wagon_pos.X, wagon_pos.Z)))
                {
                    float distance = Vector3.Distance(position, wagon_pos);
                    if (closest_dist >= distance)
                    {
                        wagon = train.wagons[a];
                        closest_dist = distance;
                    }
                }
            }
            return closest_dist;
        }




        /// <summary>
        /// Compares the exact runtime type of User_parent, so a subclass of type does not match.
        /// Returns false when nothing is selected or the parent is destroyed.
        /// </summary>
        public bool HasSelection(Type type)
        {
            if (User_parent == null)
                return false;
            if (User_parent.GetType() != type)
                return false;
            if (User_parent.destroyed)
                return false;
            return true;
        }




        /// <summary>
        /// Outlines go into draw_collection: the selection in red unless build-mode drawing is
        /// active, the additional_draw hook in blue, and the hover in green when it differs from
        /// the selection. The three layers are then handed to worker threads. This thread waits
        /// until the batch reports Loaded, so the layers are not cleared while workers still read
        /// them.
        /// </summary>
        public void DrawGhost(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            if (User == null && Hover == null && additional_draw == null)
                return;

            if (!Main.World.DrawBuildMode())
            {
                User?.Get_user.DrawGhost(camera, draw_collection, Color.Red);
            }
            additional_draw?.Invoke(camera, draw_collection, Color.Blue);

            if (Hover != null && this.User != Hover && !Main.World.DrawBuildMode())
                Hover.Get_user.DrawGhost(camera, draw_collection, new Color(0, 255, 0));

            DrawBatchAddReference draw_batch_add = new DrawBatchAddReference();

            draw_collection[0].Transfer(layer, draw_batch_add, ThreadWorker.Workers);
            draw_collection[1].Transfer(layer, draw_batch_add, ThreadWorker.Workers);
            draw_collection[2].Transfer(layer, draw_batch_add, ThreadWorker.Workers);

            // While waiting, this thread helps by running queued tasks, and yields with Sleep(0)
            // when the queue is empty.
            while (!draw_batch_add.Loaded)
                if (!ThreadWorker.Tasks.Empty)
                    ThreadWorker.Tasks.PerformAction();
                else
                    System.Threading.Thread.Sleep(0);

            // Clearing after the transfer makes each call start from an empty buffer.
            draw_collection[0].Clear();
            draw_collection[1].Clear();
            draw_collection[2].Clear();
        }




        /// <summary>
        /// Lets the selected object update its controls, except in build mode. A destroyed
        /// selection falls back to its parent or is cleared, as in Update.
        /// </summary>
        public void UpdateControl()
        {
            if (User == null)
                return;
            if (Main.World.Build_mode)
                return;

            if (User.Get_user.destroyed)
                if (!User_parent.destroyed)
                    Select((ISelectable)User_parent);
                else
                    Deselect();
            else
                User.Get_user.UpdateControl();
        }




        /// <summary>
        /// The first call selects user, and the second finds it already selected and so starts
        /// camera tracking. When user was already selected, the first call tracks and the second
        /// changes nothing.
        /// </summary>
        public void SelectAndTrack(ISelectable user)
        {
            Select(user);
            Select(user);
        }
        /// <summary>
        /// A rail signal opens its own panel without changing the selection. Selecting the current
        /// User again moves the camera instead: it tracks an ICameraTrackGet target or otherwise
        /// looks at the object's position, and plays a sound only when the camera actually changes.
        /// Any other object replaces the selection.
        /// </summary>
        public void Select(ISelectable user)
        {
            if (user != null && user.Get_user.destroyed || !Main.World.Limitations.CanSelect(user))
                return;

            if (user is RailSignalUser rail_signal)
            {
                UIPresets.RailSignalUI.Get(rail_signal);
                return;
            }

            if (user == this.User && user != null)
            {
                if( user is ICameraTrackGet camera)
                {
                    if (Main.World.camera.tracking != camera.GetCameraTrack())
                    {
                        Defaults.sound_track.PlayUI();
                        Main.World.camera.tracking = camera.GetCameraTrack();
                    }
                }
                else if (Main.World.camera.look_at_position != user.Get_user.position)
                {
                    Defaults.sound_track.PlayUI();
                    Main.World.camera.tracking = null;
                    Main.World.camera.look_at_position = user.Get_user.position;
                }
            }
            else
            {
                // Null or destroyed input clears the selection.
                if (user == null || ((WorldUser)user).destroyed)
                {
                    Deselect();
                    return;
                }

                Defaults.sound_select.PlayUI();

                // A different owner means a full Deselect, which also closes the panel and calls
                // OnDeselect on the old owner.
                if (user.Get_select_user != User_parent)
                    Deselect();
                else if (context_ui != null)
                {
                    // SoftChange is tried only when the panel allows it. If it is not allowed or
                    // returns false, the panel is closed so that a new one is built below.
                    if (!context_ui.Soft_change || !context_ui.SoftChange(user))
                    {
                        context_ui.Main_control.CloseWithAnimation(true);
                        context_ui = null;
                    }
                    additional_draw = null;
                    additional_draw_map = null;
                }
                
                this.User = user;
                User_parent = user.Get_select_user;
                User_parent.OnSelect();
                // A fresh panel is requested only when none survived, and it is shown by
                // transferring its control to ui_gui.
                if (context_ui == null)
                {
                    context_ui = this.User.Get_user.GetContextControl();
                    if (context_ui != null)
                        Main.ui_gui.Transfer(context_ui.Main_control);
                }
            }
        }

        /// <summary>
        /// Calls OnSelect again and rebuilds the context panel if none exists; User and User_parent
        /// must already be set.
        /// </summary>
        private void Reselect()
        {
            User_parent.OnSelect();
            if (context_ui == null)
            {
                context_ui = this.User.Get_user.GetContextControl();
                if (context_ui != null)
                    Main.ui_gui.Transfer(context_ui.Main_control);
            }
        }

        /// <summary>
        /// A panel that is closing or no longer attached to a Ui is dropped first, so Reselect
        /// builds a fresh one.
        /// </summary>
        public void TryReselect()
        {
            if (this.User == null)
                return;

            if (context_ui != null)
                if (context_ui.Main_control.Closing || context_ui.Main_control.Ui == null)
                    context_ui = null;
            Reselect();
        }




        /// <summary>
        /// Does nothing when nothing is selected. OnDeselect is skipped for a destroyed parent, and
        /// the context panel is closed with animation.
        /// </summary>
        public void Deselect()
        {
            if (User == null)
                return;

            User = null;
            additional_draw = null;
            additional_draw_map = null;

            if (!User_parent.destroyed)
                User_parent.OnDeselect();
            User_parent = null;

            if (context_ui == null)
                return;
            
            context_ui.Main_control.CloseWithAnimation(true);
            context_ui = null;
        }




        /// <summary>
        /// Selects and tracks the next object of the same kind as User_parent, and plays the error
        /// sound when there is no other object to go to. Warehouses never cycle, and kinds not
        /// listed below do nothing.
        /// </summary>
        private void Cycle()
        {
            void CycleCity()
            {
                if (Main.World.cities.count == 1)
                    Defaults.sound_error.PlayUI();
                else
                    SelectAndTrack(Main.World.cities.GetNext((User_parent as CityHallUser).Global_id));
            }

            void CycleStation()
            {
                if (Main.World.stations.count == 1)
                    Defaults.sound_error.PlayUI();
                else
                    SelectAndTrack(Main.World.stations.GetNext((User_parent as StationUser).Global_id));
            }

            // Steps through factories until one shares the current factory's entity; reaching the
            // current factory again means no match and plays the error sound. Example: with
            // factories A, B and C where only A and C share an entity, starting from A, GetNext
            // gives B, which differs, then C, which matches and is selected.
            void CycleFactory()
            {
                if (Main.World.factories.count == 1)
                {
                    Defaults.sound_error.PlayUI();
                    return;
                }
                FactoryUser factory = User_parent as FactoryUser;
                FactoryUser current = factory;
                factory = Main.World.factories.GetNext(factory.Global_id);

                while (factory.entity != current.entity)
                {
                    factory = Main.World.factories.GetNext(factory.Global_id);

                    if (factory == current)
                    {
                        Defaults.sound_error.PlayUI();
                        return;
                    }
                }

                SelectAndTrack(factory);
            }

            // Same walk as for factories, but it matches trains on the same Navigation.Route and
            // then selects and tracks that train's first wagon.
            void CycleTrain()
            {
                if (Main.World.trains.count == 1)
                {
                    Defaults.sound_error.PlayUI();
                    return;
                }
                Train train = User_parent as Train;
                Train current = train;
                train = Main.World.trains.GetNext(train.Global_id);

                while (train.Navigation.Route != current.Navigation.Route)
                {
                    train = Main.World.trains.GetNext(train.Global_id);

                    if (train == current)
                    {
                        Defaults.sound_error.PlayUI();
                        return;
                    }
                }

                SelectAndTrack(train.wagons[0]);
            }

            void CycleWarehouse()
            {
                Defaults.sound_error.PlayUI();
            }

            // Depots cycle to the next one without any matching.
            void CycleDepot()
            {
                if (Main.World.depots.count == 1)
                {
                    Defaults.sound_error.PlayUI();
                    return;
                }

                var depot = User_parent as TrainDepotUser;
                depot = Main.World.depots.GetNext(depot.global_id);
                SelectAndTrack(depot);
            }




            if (User_parent is CityHallUser)
            {
                CycleCity();
            }
            else if (User_parent is StationUser)
            {
                CycleStation();
            }
            else if (User_parent is FactoryUser)
            {
                CycleFactory();
            }
            else if (User_parent is Train train)
            {
                CycleTrain();
            }
            else if (User_parent is WarehouseUser)
            {
                CycleWarehouse();
            }
            else if (User_parent is TrainDepotUser)
            {
                CycleDepot();
            }
        }




        /// <summary>
        /// Layout: a bool for whether anything is selected; then, for a train, -1 followed by its
        /// Global_id, otherwise the tile X and Y; in both cases the object's position follows.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream)
        {
            stream += User != null;
            if (User is Train train)
            {
                stream += -1;
                stream += train.Global_id;
                stream += User.Get_user.position;
                return;
            }
            if (User != null)
            {
                stream += User.Get_user.tile.X;
                stream += User.Get_user.tile.Y;
                stream += User.Get_user.position;
            }
        }
        /// <summary>
        /// An x of -1 marks a train whose id arrives in the y slot, and ids outside 0 to Capacity-1
        /// are ignored. Any other selection is found again as the object nearest the saved position
        /// among those the tile yields.
        /// </summary>
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            void OnTrain(int global_id, ReadingStream _stream)
            {
                ISelectable _user = Main.World.trains[global_id];
                if (_user != null)
                    Select(_user);
                // The saved position is read and discarded to keep the stream aligned.
                _ = (Vector3)_stream;
            }
            void OnOther(int x, int y, ReadingStream _stream)
            {
                Vector3 position = (Vector3)_stream;
                Point point = new Point(x, y);
                ISelectable user = SelectionGroup.GetNearestUser(WorldChunkHandler.GetUser(point), position);
                if (user != null)
                    Select(user);
            }

            if ((bool)stream)
            {
                int x = (int)stream, y = (int)stream;
                if (x == -1)
                {
                    if (y < 0 || y >= Main.World.trains.Capacity)
                        return;
                    OnTrain(y, stream);
                }
                else
                    OnOther(x, y, stream);
            }
        }
    }
}
