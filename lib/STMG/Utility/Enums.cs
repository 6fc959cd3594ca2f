namespace STMG.Utility
{
    // State of a key or mouse button this frame. Order matters: the game checks `state >= PRESSED`.
    // The callers spell the four states many ways; the rare spellings point at the common ones.
    public enum KeyState
    {
        Up, Released, Pressed, Hold,
        NONE = Up,
        RELEASED = Released, Release_action = Released,
        Pressing = Pressed, PRESSED = Pressed, Press = Pressed, press = Pressed, FIRST_PRESS = Pressed, Process = Pressed,
        Click = Pressed, InputPress = Pressed, Tap = Pressed, DOWN = Pressed,
        Holding = Hold, HOLD = Hold, hold = Hold, Held = Hold, HELD = Hold, Hold_down = Hold, Down = Hold, Toggle = Hold,
        Handled = Hold, CLICK = Hold,
    }

    /// <summary> Camera key binding ids (the game's SpecificKeys numbers). </summary>
    public static class KM
    {
        public const int MOVE_LEFT = 1, MOVE_RIGHT = 2, MOVE_UP = 3, MOVE_DOWN = 4;
        public const int ROTATE_LEFT = 5, ROTATE_RIGHT = 6, RESET_ZOOM = 7, ZOOM_IN = 8, ZOOM_OUT = 9;
    }

    /// <summary> Draw layer ids (the game's DrawLayers numbers). </summary>
    public static class Sublayers
    {
        public const int Train_Construction = 20;
    }

    // Type tags written in front of a saved world user (the game's UserID numbers).
    public enum SavingIdentifier : byte { CityBuilding = 10, CityDecoration = 18 }

    public enum UserType : byte { Deposit = 12, Deco = 26 }
}
