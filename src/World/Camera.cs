/*
 * Keeps an isometric camera's ground look-at point, zoom and quarter-turn rotation, and builds the
 * matrices that map world positions to screen pixels and back. Each frame, Update reads hotkeys,
 * gamepad sticks, mouse panning and the scroll wheel while no UI element has focus, and marks the
 * camera dirty when something changes. It then calls UpdateSimple, which clamps the look-at point
 * into the world, rebuilds the matrices through SetMatrix and plays a movement ambience scaled by
 * how far the view moved or zoomed. Keyboard and wheel zoom step through Defaults.zoom_levels
 * scaled by a static resolution factor, and zoom_id caches the current level index. An assigned
 * ICameraTrack overrides the position on every update, and any manual movement clears it.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;
using System.Drawing;
using System.Windows.Forms;
using Point = Microsoft.Xna.Framework.Point;

namespace Sweet_Transit.World
{
    public class Camera
    {
        ///=======================================================///
        ///        Defaults
        ///=======================================================///

        const float gamepad_zoom = 0.003f;
        /// <summary>
        /// Scales gamepad stick deflection into world movement per millisecond in GamePad, before
        /// sensitivity and zoom are applied.
        /// </summary>
        const float gamepad_move = 0.001f;
        /// <summary>
        /// Ground point the view is centred on; UpdateSimple clamps it into the world and forces Y
        /// to 0 whenever the camera is dirty.
        /// </summary>
        public Vector3 look_at_position;
        /// <summary>
        /// Derived in SetMatrix as a fixed offset rotated around the look-at point; ScreenToWorld
        /// uses it for the viewing direction.
        /// </summary>
        Vector3 camera_position;
        float zoom;
        /// <summary>
        /// Zoom seen on the previous UpdateSimple, used to measure how much the zoom changed for
        /// the ambience sound.
        /// </summary>
        float last_zoom;
        /// <summary>
        /// Lower bound the Zoom setter enforces, multiplied by ZoomFactor; the default 0 sets no
        /// lower limit.
        /// </summary>
        public float zoom_max_clamp;
        /// <summary>
        /// Upper bound the Zoom setter enforces, multiplied by ZoomFactor; the default
        /// float.MaxValue means there is no upper limit until it is set.
        /// </summary>
        public float zoom_min_clamp = float.MaxValue;
        /// <summary>
        /// Set whenever something that affects the matrices changes; UpdateSimple rebuilds the
        /// matrices only while it is set, then clears it.
        /// </summary>
        bool dirty = true;
        /// <summary>
        /// Quarter-turn index; it may go out of range through hotkeys or the setter, and SetMatrix
        /// wraps it back into 0..3.
        /// </summary>
        int rotation = 1; // Counter clock wise

        public static float sensitivity => Defaults.camera_sensitivity;

        public static float[] zoom_levels => Defaults.zoom_levels;

        public static GameWorld World => GameWorld.main;

        public Matrix matrix_to_screen;
        public Matrix matrix_to_world;
        public Matrix matrix_rotation;

        /// <summary>
        /// Look-at point captured when a pan button is first pressed; the grab pan modes offset
        /// from it for the whole drag.
        /// </summary>
        Vector3 center_for_mouse_pan;
        bool paning;

        /// <summary>
        /// Object the camera follows; UpdateSimple copies its position into look_at_position, and
        /// keyboard, gamepad and mouse panning set it to null.
        /// </summary>
        internal ICameraTrack tracking;

        /// <summary>
        /// Look-at point at the end of the last UpdateSimple; a difference from look_at_position
        /// marks the camera dirty, so direct writes to the public field still rebuild the matrices.
        /// </summary>
        public Vector3 Last_updated { get; private set; }

        public int Rotation
        {
            get => rotation;
            set
            {
                rotation = value;
                // Only marks dirty; the value is wrapped later in SetMatrix.
                dirty = true;
            }
        }
        public float Zoom
        {
            get => zoom;
            set
            {
                // Clamps against both bounds scaled by the resolution factor, e.g. with ZoomFactor
                // 1.5 and zoom_max_clamp 0.5 a value of 0.6 becomes 0.75.
                zoom = value < zoom_max_clamp * ZoomFactor() ? zoom_max_clamp * ZoomFactor() : value;

                if (zoom > zoom_min_clamp * ZoomFactor())
                    zoom = zoom_min_clamp * ZoomFactor();

                // Clears the cached index first, because GetZoomId returns any non-negative cached
                // value without looking at the new zoom.
                zoom_id = -1;
                zoom_id = GetZoomId(); // get zoom level id
                dirty = true;
            }
        }
        /// <summary>
        /// -1 means the level index has not been computed for the current zoom.
        /// </summary>
        int zoom_id = -1;

        ///=======================================================///
        ///        Setup
        ///=======================================================///

        /// <summary>
        /// Only for loading mode
        /// </summary>
        public Camera()
        {
            // Leaves the matrices unset and zoom_id at -1; SetData or SetMatrix must run before
            // the projection methods are used.
            zoom = 1.0f;
        }

        public Camera(Vector2 screen_size)
        {
            zoom = 1.0f;
            zoom_id = GetZoomId(); // get zoom level id
            look_at_position = Vector3.Zero;
            // Builds the matrices once, then UpdateSizeChange recomputes the resolution factor and
            // reapplies Zoom so the clamps and zoom_id take it into account.
            SetMatrix(screen_size);
            UpdateSizeChange();
        }

        ///=======================================================///
        ///        Zoom
        ///=======================================================///

        public void Update(GameTime game_time, Vector2 screen_size)
        {
            // Camera input is read only when no UI element has focus and only in the in-game or
            // new-game states; UpdateSimple below still runs either way.
            if (Main.ui.Focused == null)
            {
                if (Main.game_state == GameState.InGame || Main.game_state == GameState.NewGame)
                {
                    // Rotation is always checked, but movement and gamepad input are tried only
                    // while nothing has dirtied the camera yet, so on a frame with a rotation or a
                    // pending change they are skipped.
                    dirty |= HotkeyRotate();
                    if (!dirty) dirty = HotkeyMove(game_time);
                    if (!dirty) dirty = GamePad((float)game_time.ElapsedGameTime.TotalMilliseconds);

                    // The reset key snaps zoom back to 1 and takes priority over the step keys on
                    // the same frame.
                    if (Main.keys.NavigationZoom(KeyState.Process) && zoom != 1)
                    {
                        Zoom = 1;
                    }
                    else if (Main.keys.GetRepeatKey((int)Input.SpecificKeys.Navigation_ZoomIn, 15))
                    {
                        if (zoom_id < zoom_levels.Length - 1)
                        {
                            // Steps to the next level; the Zoom setter clamps the scaled value and
                            // recomputes zoom_id from the result.
                            zoom_id++;
                            Zoom = zoom_levels[zoom_id] * ZoomFactor();
                            dirty = true;
                        }
                        Main.keys.ChangeLast();
                    }
                    else if (Main.keys.GetRepeatKey((int)Input.SpecificKeys.Navigation_ZoomOut, 15))
                    {
                        if (zoom_id > 0)
                        {
                            // Same as zooming in but one level down, stopping at index 0.
                            zoom_id--;
                            Zoom = zoom_levels[zoom_id] * ZoomFactor();
                            dirty = true;
                        }
                        Main.keys.ChangeLast();
                    }

                    // Mouse panning and wheel zoom are ignored while the cursor is over UI.
                    if (!Main.mouse.on_ui)
                    {
                        dirty |= MousePan(screen_size);

                        // Mouse zoom
                        if (Main.mouse.scroll_wheel != 0 && !Main.keys.BuildPrecise(KeyState.Holding))
                        {
                            // While tracking, zoom keeps the screen centre fixed so the tracked
                            // object stays centred; otherwise it zooms toward the world point
                            // under the cursor.
                            if (tracking != null) dirty |= ZoomToCenter();
                            else dirty |= ZoomToMouse(Main.mouse.mouse_world);
                        }
                    }
                }
                
            }

            // Unlock region
            if (Main.mouse.lock_region && !PanButtonPressed() && !PanButtonHolding())
                Main.mouse.lock_region = paning = false;

            UpdateSimple(screen_size);
        }



        public void UpdateSimple(Vector2 screen_size)
        {
            // Catches moves made outside this class, such as the animation or tracking writing
            // look_at_position.
            if (Last_updated != look_at_position) dirty = true;
            if (tracking != null) dirty |= UpdateTracking();

            // Update world new area
            if (dirty)
            {
                // Clamped before SetMatrix so the matrices are never built around a point outside
                // the world.
                look_at_position = WorldChunkHandler.ClampToWorldCamera(look_at_position);
                look_at_position.Y = 0;
                SetMatrix(screen_size);
            }
            dirty = false;

            // Ambience grows with distance moved times zoom times 0.2 plus the change in 1/zoom
            // times 100, e.g. moving 2 units at zoom 1.5 adds 0.6, and zooming from 1 to 2 adds
            // 50.
            float ambience = (Vector3.Distance(Last_updated, look_at_position) * Zoom) * 0.2f;
            ambience += Math.Abs((1.0f / last_zoom) - 1.0f / Zoom) * 100.0f;

            Last_updated = look_at_position;
            last_zoom = Zoom;

            Defaults.ambience_move.Play(Defaults.ambience_move.Volume * ambience);
        }

        /// <summary>
        /// Changes rotation by one without wrapping, plays the rotate sound and reports true so
        /// Update marks the camera dirty.
        /// </summary>
        bool HotkeyRotate()
        {
            if (Main.keys.NavigationRotateLeft(KeyState.Process))
            {
                rotation--;
                Defaults.sound_rotate.Play();
                return true;
            }
            if (Main.keys.NavigationRotateRight(KeyState.Process))
            {
                rotation++;
                Defaults.sound_rotate.Play();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Pans along the screen's left/right and up/down directions flattened onto the ground;
        /// opposite keys cancel out, and the summed direction is normalised so diagonals move at
        /// the same speed as straight moves.
        /// </summary>
        bool HotkeyMove(GameTime game_time)
        {
            Vector3 move = Vector3.Zero;
            // No panning while a rotate key is held, so rotate keys that share keys with movement
            // do not also move the view.
            if (!Main.keys.NavigationRotateLeft(KeyState.Holding) && !Main.keys.NavigationRotateRight(KeyState.Holding))
            {
                if (Main.keys.NavigationLeft(KeyState.Holding))
                    move += GetVector(matrix_to_world.Left);
                if (Main.keys.NavigationRight(KeyState.Holding))
                    move += GetVector(matrix_to_world.Right);

                if (Main.keys.NavigationUp(KeyState.Holding))
                    move += GetVector(matrix_to_world.Backward);
                if (Main.keys.NavigationDown(KeyState.Holding))
                    move += GetVector(matrix_to_world.Forward);
            }

            if (move != Vector3.Zero)
            {
                move = GetVector(move);
                // Both branches of the zoom factor evaluate to 1/zoom, so at zoom 2 the camera
                // moves half as many world units per second as at zoom 1.
                look_at_position += move * (float)game_time.ElapsedGameTime.TotalSeconds * sensitivity * (zoom > 1 ? 1 - (1 - 1 / zoom) : 1 / zoom);
                tracking = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Drops the vertical part and rescales to length 1 so movement stays on the ground plane
        /// at a fixed speed.
        /// </summary>
        Vector3 GetVector(Vector3 vector)
        {
            vector.Y = 0;
            vector.Normalize();
            return vector;
        }

        /// <summary>
        /// Left stick pans along the screen's right and down axes; right stick Y zooms. Returns
        /// true when either changed the camera so the caller can mark it dirty.
        /// </summary>
        public bool GamePad(float time, bool override_ui = false)
        {
            var gamepad = Main.keys.Game_pad;
            bool moved = false;
            Vector2 move = gamepad.thumb_stick_left;
            Vector2 zoom = gamepad.thumb_stick_right;
            float grab_factor = 1;

            // Moving     

            if (move != Vector2.Zero && !InputManager.Gamepad_override)
            {
                Vector3 direction = (matrix_to_world.Right * move.X) + (matrix_to_world.Down * move.Y);
                direction.Normalize();
                // Speed scales with stick deflection, so a half-pushed stick moves half as fast;
                // dividing by Zoom below keeps screen speed similar at every zoom.
                direction *= move.Length() * gamepad_move * sensitivity * grab_factor;
                look_at_position += direction * time / Zoom;
                tracking = null;
                moved = true;

                CenterMouse();
            }

            // Zooming

            if (zoom != Vector2.Zero && !Main.mouse.on_ui | override_ui)
            {
                // Zoom changes in proportion to the current zoom, e.g. stick Y 1 over 16 ms at
                // zoom 1 adds 0.048.
                this.Zoom += zoom.Y * gamepad_zoom * time * Zoom * grab_factor;
                // Clamped to the unscaled first and last entries of zoom_levels.
                this.Zoom = Math.Clamp(this.zoom, zoom_levels[0], zoom_levels[zoom_levels.Length - 1]); // clamp

                moved = true;
            }

            // Change last use

            if (moved) Main.keys.ChangeLast(true);

            return moved;
        }

        /// <summary>
        /// Moves the operating-system cursor to the centre of the window's current bounds, except
        /// on a Steam Deck.
        /// </summary>
        public static void CenterMouse()
        {
            if (SteamManager.Steam_deck) return;
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point(Main.window.current_bounds.Center.X, Main.window.current_bounds.Center.Y);
        }

        /// <summary>
        /// Keeps the world point under the cursor fixed on screen: the offset from that point is
        /// scaled by the old zoom, then divided by the new one. E.g. look-at 10, cursor 6, zoom 1
        /// to 2 gives an offset of 4 and a new look-at of 6 + 4/2 = 8.
        /// </summary>
        public bool ZoomToMouse(Vector3 mouse_world)
        {
            look_at_position = (look_at_position - mouse_world) * zoom;

            int new_zoom_id = GetNewZoom();
            if (new_zoom_id != zoom_id)
            {
                zoom_id = new_zoom_id;
                Zoom = zoom_levels[zoom_id] * ZoomFactor();
                look_at_position = mouse_world + (look_at_position / zoom);
                return true;
            }
            // With no level change, this restores the same look-at point, since it multiplied and
            // divided by the same zoom.
            look_at_position = mouse_world + (look_at_position / zoom);
            tracking = null;
            return false;
        }
        /// <summary>
        /// Changes only the zoom level, leaving the look-at point where it is; returns false when
        /// the wheel is already at the first or last level.
        /// </summary>
        bool ZoomToCenter()
        {
            int new_zoom_id = GetNewZoom();
            if (new_zoom_id == zoom_id) return false;

            zoom_id = new_zoom_id;
            Zoom = zoom_levels[zoom_id] * ZoomFactor();
            return true;
        }
        /// <summary>
        /// One level up for positive wheel input and one down otherwise, clamped to the valid
        /// indices, so scrolling past either end returns the current index.
        /// </summary>
        int GetNewZoom()
        {
            return Math.Max(Math.Min(GetZoomId() + (Main.mouse.scroll_wheel > 0 ? 1 : -1), zoom_levels.Length - 1), 0);
        }
        /// <summary>
        /// Finds the level whose scaled interval [level i, level i+1) holds zoom; values below the
        /// first level give 0 and values at or above the last give the last index. E.g. levels 0.5,
        /// 1, 2 with factor 1 and zoom 1.5 give 1.
        /// </summary>
        int GetZoomId()
        {
            if (zoom_id >= 0) return zoom_id; // If alread gotten

            float zoom_factor = ZoomFactor();

            if (zoom < zoom_levels[0] * zoom_factor) return 0;

            zoom_id = 0;
            while (zoom_id < zoom_levels.Length - 1)
            {
                if (zoom >= zoom_levels[zoom_id] * zoom_factor && zoom < zoom_levels[zoom_id + 1] * zoom_factor)
                    return zoom_id;

                zoom_id++;
            }
            return zoom_id;
        }
        /// <summary>
        /// Shared by every Camera and set only by UpdateSizeChange.
        /// </summary>
        static float zoom_factor = 1;
        public static float ZoomFactor() => zoom_factor;

        ///=======================================================///
        ///        Camera Panning
        ///=======================================================///

        public void StopPanning()
        {
            paning = false;
        }
        /// <summary>
        /// Starts a pan only on a press seen here; a button already held without a press, such as a
        /// drag begun over UI, is ignored. Returns true on each frame the pan button is held so the
        /// matrices rebuild.
        /// </summary>
        public bool MousePan(Vector2 screen_size, bool lock_region = true)
        {
            if (!paning && PanButtonHolding()) return false;

            if (PanButtonPressed())
            {
                center_for_mouse_pan = look_at_position;
                paning = true;
                if (lock_region)
                    Main.mouse.lock_region = true;
            }
            if (!PanButtonHolding()) return false;

            // World point at the screen centre shifted by how far the cursor has moved since the
            // button was pressed, so mouse_center minus look_at_position is the drag distance in
            // world units.
            var mouse_center = ScreenToWorld(Main.mouse.mouse_screen - PanButtonPosition() + screen_size / 2);
            // Speeds up slide panning when zoomed out below 1, e.g. zoom 0.5 gives 1.25; at zoom 1
            // or more it is 1.
            var tick_speed_factor = zoom >= 1 ? 1 : 1 + ((1 - zoom) * 0.5f);
            Main.keys.ChangeLast();

            switch (Main.settings.mouse_pan)
            {
                case Sweet_Transit.MousePan.Grab:
                    // Grab modes place the view relative to the press-time centre, so the result
                    // depends only on the drag distance, not on how long the button is held.
                    look_at_position = center_for_mouse_pan - ((mouse_center - look_at_position) * Main.settings.mouse_sensitivity);
                    break;
                case Sweet_Transit.MousePan.GrabInverted:
                    look_at_position = center_for_mouse_pan + ((mouse_center - look_at_position) * Main.settings.mouse_sensitivity);
                    break;
                case Sweet_Transit.MousePan.Slide:
                    // Slide modes add a velocity each frame proportional to the drag distance and
                    // the world tick speed, so the view keeps moving while the cursor stays away
                    // from where it was pressed.
                    look_at_position += ((mouse_center - look_at_position) * 0.05f * Main.World.time.tick_speed * tick_speed_factor * Main.settings.mouse_sensitivity);
                    break;
                case Sweet_Transit.MousePan.SlideInverted:
                    look_at_position -= ((mouse_center - look_at_position) * 0.05f * Main.World.time.tick_speed * tick_speed_factor * Main.settings.mouse_sensitivity);
                    break;
            }
            tracking = null;
            return true;
        }
        /// <summary>
        /// Middle, right, or shift with left each count as the pan button.
        /// </summary>
        bool PanButtonPressed()
        {
            return Main.mouse.middle == KeyState.Process ||
                Main.mouse.right == KeyState.Process ||
                (Main.keys.Shift && Main.mouse.left == KeyState.Process);
        }
        bool PanButtonHolding()
        {
            return Main.mouse.middle == KeyState.Holding ||
                Main.mouse.right == KeyState.Holding ||
                (Main.keys.Shift && Main.mouse.left == KeyState.Holding);
        }
        /// <summary>
        /// Screen position where the held pan button was pressed, checked in the order middle,
        /// right, then left.
        /// </summary>
        Vector2 PanButtonPosition()
        {
            if (Main.mouse.middle == KeyState.Holding) return Main.mouse.mouse_screen_middle;
            if (Main.mouse.right == KeyState.Holding) return Main.mouse.mouse_screen_right;
            else return Main.mouse.mouse_screen_left;
        }

        ///=======================================================///
        ///        Tracking
        ///=======================================================///

        bool UpdateTracking()
        {
            Vector3 track_pos = tracking.GetCameraTrackPosition();
            track_pos.Y = 0;
            look_at_position = track_pos;

            return true;
        }

        ///=======================================================///
        ///        Points
        ///=======================================================///

        public Vector2 WorldToScreen(Vector3 world_position)
        {
            world_position = Vector3.Transform(world_position, matrix_to_screen);
            return new Vector2(world_position.X, world_position.Y);
        }
        /// <summary>
        /// Projects the ground point below the position, ignoring its height.
        /// </summary>
        public Vector2 WorldToScreenFlat(Vector3 world_position)
        {
            world_position.Y = 0;
            world_position = Vector3.Transform(world_position, matrix_to_screen);
            return new Vector2(world_position.X, world_position.Y);
        }
        /// <summary>
        /// Unprojects the pixel at depth 0, then slides it along the view direction until Y equals
        /// height. diff.Y is the fixed vertical offset set in SetMatrix, so the division is never
        /// by zero.
        /// </summary>
        public Vector3 ScreenToWorld(Vector2 screen_position, float height = 0.0f)
        {
            Vector3 near_point = new Vector3(screen_position, 0);
            near_point = Vector3.Transform(near_point, matrix_to_world);

            Vector3 diff = look_at_position - camera_position;
            near_point -= diff * ((near_point.Y - height) / diff.Y);

            return near_point;
        }

        ///=======================================================///
        ///        Matrix
        ///=======================================================///

        public void SetMatrix(Vector2 screen_size)
        {
            // C# % keeps the sign, so a single decrement from 0 gives -1, which becomes 3.
            rotation %= 4;
            if (rotation < 0) rotation = 3;
            // Quarter-turn views are offset by 45 degrees, e.g. rotation 1 gives 135 degrees.
            float angle = 45 + 90 * rotation;

            matrix_rotation = Matrix.CreateRotationY(DegToRad(angle));
            // The camera sits 10 units above and 10 units to the side of the look-at point before
            // rotation, which gives the isometric angle.
            camera_position = new Vector3(10, 10, 0);
            camera_position = Vector3.Transform(camera_position, matrix_rotation) + look_at_position;

            matrix_rotation = Matrix.Invert(matrix_rotation);

            // One world unit spans 128 pixels at zoom 1; Y and Z are flipped so screen Y grows
            // downward, and the look-at point lands at the screen centre.
            float multiply = zoom * 128;
            matrix_to_screen = Matrix.CreateLookAt(camera_position, look_at_position, Vector3.Up) *
                Matrix.CreateScale(multiply, -multiply, -multiply) *
                Matrix.CreateTranslation(screen_size.X / 2, screen_size.Y / 2, 0);

            // Recomputed with every change of matrix_to_screen so ScreenToWorld and the movement
            // axes stay consistent with it.
            matrix_to_world = Matrix.Invert(matrix_to_screen);
        }

        /// <summary>
        /// Limits a value to the 0 to 1 range.
        /// </summary>
        static float Clamp(float value)
        {
            if (value <= 0.0f) return 0;
            if (value >= 1.0f) return 1;
            return value;
        }
        public static float DegToRad(float deg)
        {
            return (float)((deg * Math.PI) / 180.0);
        }

        /// <summary>
        /// View matrix for lighting from 20 units above and 20 along +Z from the look-at point, in
        /// the same 128-pixel-per-unit scale as the screen.
        /// </summary>
        public Matrix GetLight()
        {
            return Matrix.CreateScale(zoom) *
                Matrix.CreateLookAt((new Vector3(0, 20, 20) + look_at_position) * 128 * zoom, look_at_position * 128 * zoom, Vector3.Up);
        }
        ///=======================================================///
        ///        Dirty
        ///=======================================================///

        public bool IsDirty() => dirty;
        public void SetDirty() => dirty = true;

        ///=======================================================///
        ///        Update
        ///=======================================================///

        public void UpdateSizeChange()
        {
            // Factor is the larger of the width ratio to 2560 and the height ratio to 1440, e.g.
            // 1920x1080 gives 0.75 and 3840x1600 gives 1.5.
            if (Main.graphics == null)
                zoom_factor = 1;
            else
                zoom_factor = Math.Max(Main.graphics.PreferredBackBufferWidth / 2560f, Main.graphics.PreferredBackBufferHeight / 1440f);

            // A non-positive factor falls back to 1 and skips reapplying the zoom.
            if (zoom_factor <= 0)
            {
                zoom_factor = 1;
                return;
            }

            // Reassigning runs the setter again so the clamps and zoom_id use the new factor.
            Zoom = Zoom;
        }
        ///=======================================================///
        ///        Saving
        ///=======================================================///

        public void GetData(SavingStream stream)
        {
            // SetData reads these four values in the same order, so the two must change together.
            stream += look_at_position.X;
            stream += look_at_position.Z;
            stream += rotation;
            stream += zoom;
        }
        public void GetDataCustom(SavingStream stream)
        {
            // Writes a flag, then either a -1 marker and the train's global id, or the tile X and
            // Y; the tracked user's position always follows. SetDataCustom reads this layout back.
            stream += tracking != null;
            if (tracking != null)
            {
                if (tracking is Train train)
                {
                    stream += -1;
                    stream += train.Global_id;
                    stream += tracking.Get_user.position;
                }
                else
                {
                    stream += tracking.Get_user.tile.X;
                    stream += tracking.Get_user.tile.Y;
                    stream += tracking.Get_user.position;
                }
            }
        }
        public void SetData(SavingHeader header, ReadingStream stream)
        {
            // C# evaluates arguments left to right, so the stream gives X first and then Z,
            // matching GetData.
            look_at_position = new Vector3(stream, 0, stream);
            // Matches the loaded position so the first UpdateSimple sees no movement and plays no
            // ambience for the jump.
            Last_updated = look_at_position;
            rotation = stream;
            zoom = stream;
            zoom_id = GetZoomId();

            // Check if set dimentions
            if (Main.graphics != null)
                SetMatrix(new Vector2(Main.game_view.Width, Main.game_view.Height));

            // The matrices were rebuilt above when graphics exist, so nothing needs rebuilding on
            // the next update.
            dirty = false;
        }
        public void SetDataCustom(ReadingStream stream)
        {
            if (stream)
            {
                // x of -1 marks a tracked train, and y is then its index in the world's train
                // list.
                int x = stream;
                int y = stream;
                if (x == -1)
                {
                    // The saved position is read even for trains so the stream stays aligned,
                    // though only the train's presence is checked.
                    Vector3 position = stream;
                    if(Main.World.trains[y] != null)
                    {
                        tracking = Main.World.trains[y];
                        return;
                    }
                }
                else
                {
                    TileUser tile = WorldChunkHandler.GetUser(new Point(x, y));
                    GetTrackObject(tile, stream);
                }
            }
        }

        /// <summary>
        /// A zero position means nothing was tracked. A locked object on the tile is preferred;
        /// otherwise the nearest selectable dynamic object closer than 100 units is tracked, and
        /// tracking becomes null if none is that close.
        /// </summary>
        void GetTrackObject(TileUser tile, Vector3 position)
        {
            if (position == Vector3.Zero) return;
            if (tile.objects.Locked is ICameraTrackGet get)
            {
                tracking = get.GetCameraTrack();
                return;
            }
            if (tile.dynamic_objects.count > 0)
            {
                ICameraTrack track = null;
                float dis = 100;
                for (int i = 0; i < tile.dynamic_objects.count; i++)
                {
                    if (tile.dynamic_objects[i] is ISelectable)
                    {

                        float d = Vector3.Distance(position, tile.dynamic_objects[i].position);
                        if (d < dis)
                        {
                            dis = d;
                            track = ((ICameraTrackGet)tile.dynamic_objects[i]).GetCameraTrack();
                        }
                    }
                }

                tracking = track;
            }
        }
    }
}
