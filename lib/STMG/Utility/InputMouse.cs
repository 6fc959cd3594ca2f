using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace STMG.Utility
{
    /// <summary> Mouse buttons and position, read once a frame in Update. Positions are in window pixels. </summary>
    public class InputMouse
    {
        public KeyState left, right, middle, back, forward;

        /// <summary> The position clamped to the window, and as read. </summary>
        public Vector2 mouse_screen, mouse_screen_raw;

        /// <summary> Where each button went down last. </summary>
        public Vector2 mouse_screen_left, mouse_screen_right, mouse_screen_middle;

        /// <summary> Wheel movement this frame (120 a notch, up positive). </summary>
        public int scroll_wheel;

        /// <summary> Set to drop the current left press: left reads Up until the button is let go. </summary>
        public bool left_cancel;
        public bool left_cancel_this_frame;
        public bool gamepad_override;

        private MouseState current, past;

        public void Update(Rectangle bounds, bool is_active)
        {
            past = current;
            current = Mouse.GetState();
            // Inactive, the buttons read as up.
            if (!is_active)
                current = new MouseState(current.X, current.Y, current.ScrollWheelValue, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
            left_cancel_this_frame = false;

            mouse_screen_raw = new Vector2(current.X, current.Y);
            mouse_screen = Vector2.Clamp(mouse_screen_raw, Vector2.Zero, new Vector2(bounds.Width, bounds.Height));
            scroll_wheel = current.ScrollWheelValue - past.ScrollWheelValue;

            left = GetState(past.LeftButton, current.LeftButton);
            right = GetState(past.RightButton, current.RightButton);
            middle = GetState(past.MiddleButton, current.MiddleButton);
            back = GetState(past.XButton1, current.XButton1);
            forward = GetState(past.XButton2, current.XButton2);

            if (left == KeyState.Pressed) mouse_screen_left = mouse_screen;
            if (right == KeyState.Pressed) mouse_screen_right = mouse_screen;
            if (middle == KeyState.Pressed) mouse_screen_middle = mouse_screen;

            if (left_cancel)
            {
                if (current.LeftButton == ButtonState.Released)
                    left_cancel = false;
                left = KeyState.Up;
            }
        }

        private static KeyState GetState(ButtonState was, ButtonState now) => InputKey.GetState(was == ButtonState.Pressed, now == ButtonState.Pressed);

        public bool MouseOnWindow(Rectangle bounds, bool is_active)
        {
            return is_active && mouse_screen_raw.X >= 0 && mouse_screen_raw.Y >= 0 && mouse_screen_raw.X < bounds.Width && mouse_screen_raw.Y < bounds.Height;
        }
    }
}
