using Microsoft.Xna.Framework.Input;

namespace STMG.Utility
{
    /// <summary> One key binding: the key with its modifiers for action id; array_id is its place in InputKey's list. </summary>
    public struct KeyData
    {
        public Keys key;
        public int id;
        public bool ctrl, shift, alt;
        public int array_id;
    }

    /// <summary> A key found in a given state by InputKey.GetKey(KeyState, int). </summary>
    public class PressedKeyData
    {
        public Keys Key { get; private set; }

        public PressedKeyData(Keys key)
        {
            Key = key;
        }
    }
}
