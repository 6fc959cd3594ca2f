using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using STMG.Utility;
using Sweet_Transit.World;
using System;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.Input
{
    public class InputMouse : STMG.Utility.InputMouse
    {
        /// <summary> The world position of the mouse </summary>
        public Vector3 mouse_world;

        /// <summary> The world position of the mouse, unclamped </summary>
        public Vector3 mouse_world_raw;

        /// <summary> The world position of the mouse, clamped to a tile </summary>
        public Vector3 mouse_world_clamped;

        /// <summary> The position the left mouse button was pressed </summary>
        public Vector3 mouse_world_left;

        /// <summary> The position the right mouse button was pressed </summary>
        public Vector3 mouse_world_right;

        /// <summary> The position the middle mouse button was pressed </summary>
        public Vector3 mouse_world_middle;

        public bool lock_region;

        /// <summary> Wether the mouse position is on a UI element </summary>
        public bool on_ui;

        /// <summary> Wether any of the mouse button is pressed </summary>
        public bool pressed;

        public new KeyState left
        {
            get
            {
                // The right trigger acts as the left mouse button only when the mouse itself is
                // not pressed. Calling ValidateGamePad here also marks the gamepad as the last
                // input used.
                if (base.left == KeyState.NONE)
                {
                    Main.keys.ValidateGamePad(Buttons.RightTrigger, KeyState.PRESSED);
                    return Main.keys.Game_pad.GetButtonState(Buttons.RightTrigger);
                }
                return base.left;
            }
            set { base.left = value; }
        }

        public InputMouse()
        {
        }

        public void Update(Rectangle bounds, bool is_active)
        {
            base.Update(bounds, is_active);

            // This is set before the world check, so it stays current in menus too.
            pressed = left != KeyState.NONE || middle != KeyState.NONE || right != KeyState.NONE;
            if (Main.World == null || !Main.World.loaded)
                return;

            // World positions and press origins are kept only while the pointer is on the active
            // window, so the previous values remain while it is elsewhere.
            if (MouseOnWindow(bounds, is_active))
            {
                GetWorldPositions();
                GetPressedPositions(Main.World);
            }
        }

        public void SetMouseScreen(Vector2 value)
        {
            mouse_screen_raw = value;
            Rectangle bounds = Main.window.current_bounds;
            // The raw value is kept as given, while mouse_screen is clamped to the range 0 to the
            // window width and height.
            mouse_screen.X = Math.Max(Math.Min(value.X, bounds.Width), 0f);
            mouse_screen.Y = Math.Max(Math.Min(value.Y, bounds.Height), 0f);
        }

        private void GetWorldPositions()
        {
            if (Main.World != null && Main.World.camera != null && Main.World.loaded)
            {
                try
                {
                    // If the camera projection throws, the catch falls through to the fixed
                    // position below instead of stopping the update.
                    mouse_world_raw = Main.World.camera.ScreenToWorld(mouse_screen, 0f);
                    mouse_world = WorldChunkHandler.ClampToWorld(mouse_world_raw);
                    mouse_world_clamped = WorldChunkHandler.ClampToTile(mouse_world);
                    return;
                }
                catch { }
            }

            // Fallback position (1, 0, 1) is used when there is no usable world or camera.
            mouse_world_raw = new Vector3(1, 0, 1);
            mouse_world = mouse_world_raw;
            mouse_world_clamped = mouse_world_raw;
        }

        public void GetWorldPositions(Camera camera)
        {
            mouse_world_raw = camera.ScreenToWorld(mouse_screen, 0f);
            mouse_world = WorldChunkHandler.ClampToWorldCamera(mouse_world_raw);
            // The tile-clamped position is only refreshed on the new game screen; in other states
            // it keeps its last value.
            if (Main.game_state == GameState.NewGame)
            {
                mouse_world_clamped = WorldChunkHandler.ClampToTile(mouse_world);
            }
        }

        private void GetPressedPositions(GameWorld world)
        {
            // Each origin is only recorded on the frame its button goes down, so drags can be
            // measured from there.
            if (left == KeyState.PRESSED) mouse_world_left = mouse_world;
            if (right == KeyState.PRESSED) mouse_world_right = mouse_world;
            if (middle == KeyState.PRESSED) mouse_world_middle = mouse_world;
        }
    }
}
