using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace STMG.Utility
{
    /// <summary> A thumb stick this frame and the frame before; reads as its current position. </summary>
    public struct StickState
    {
        public Vector2 current, past;

        public static implicit operator Vector2(StickState stick) => stick.current;
    }

    /// <summary> The first game pad, read once a frame by InputKey.Update. </summary>
    public class InputGamePad
    {
        private GamePadState current, past;
        public StickState thumb_stick_left, thumb_stick_right;

        public void Update(bool active)
        {
            past = current;
            current = active ? GamePad.GetState(PlayerIndex.One) : GamePadState.Default;
            // Stick Y is turned to screen direction (down is positive).
            thumb_stick_left.past = thumb_stick_left.current;
            thumb_stick_left.current = current.ThumbSticks.Left * new Vector2(1, -1);
            thumb_stick_right.past = thumb_stick_right.current;
            thumb_stick_right.current = current.ThumbSticks.Right * new Vector2(1, -1);
        }

        public KeyState GetButtonState(Buttons button) => InputKey.GetState(past.IsButtonDown(button), current.IsButtonDown(button));

        public bool GetButton(Buttons button, KeyState state) => InputKey.Matches(GetButtonState(button), state);
    }
}
