using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace STMG.Utility
{
    /// <summary>
    /// Keyboard (and game pad) state, read once a frame in Update, and the key bindings: a list of KeyData where
    /// several bindings may share an action id (the first is the primary, the next the alternative).
    /// </summary>
    public class InputKey
    {
        protected KeyData[] keys;
        public KeyData[] Key_data => keys;
        public InputGamePad Game_pad { get; private set; } = new InputGamePad();

        public bool Ctrl { get; private set; }
        public bool Shift { get; private set; }
        public bool Alt { get; private set; }

        /// <summary> Characters typed since the last Update (after InitialiseTyping). </summary>
        public string Typed { get; private set; } = "";

        private KeyboardState current, past;
        // Frames each key has been down, now and one update before (kept on the frame a key is released).
        private readonly float[] hold = new float[256], hold_past = new float[256];
        private readonly StringBuilder typing = new StringBuilder();

        public InputKey(KeyData[] keys)
        {
            SetKeys(keys);
        }

        private void SetKeys(KeyData[] keys)
        {
            this.keys = (KeyData[])keys.Clone();
            for (int i = 0; i < this.keys.Length; i++)
                this.keys[i].array_id = i;
        }

        public void InitialiseTyping(Game game)
        {
            game.Window.TextInput += (sender, e) =>
            {
                lock (typing)
                    typing.Append(e.Character);
            };
        }

        /// <summary> frames: time since the last update in 60 fps frames. Inactive, every key reads as up. </summary>
        public void Update(bool active, float frames)
        {
            Update(active ? Keyboard.GetState() : default, frames);
            Game_pad.Update(active);
        }

        internal void Update(KeyboardState state, float frames)
        {
            past = current;
            current = state;
            for (int i = 0; i < hold.Length; i++)
            {
                bool was_down = past.IsKeyDown((Keys)i), is_down = current.IsKeyDown((Keys)i);
                hold_past[i] = was_down ? hold[i] : 0;
                if (is_down)
                    hold[i] = hold_past[i] + frames;
                else if (!was_down)
                    hold[i] = 0;
            }
            Ctrl = current.IsKeyDown(Keys.LeftControl) || current.IsKeyDown(Keys.RightControl);
            Shift = current.IsKeyDown(Keys.LeftShift) || current.IsKeyDown(Keys.RightShift);
            Alt = current.IsKeyDown(Keys.LeftAlt) || current.IsKeyDown(Keys.RightAlt);
            lock (typing)
            {
                Typed = typing.ToString();
                typing.Clear();
            }
        }

        internal static KeyState GetState(bool was_down, bool is_down)
        {
            if (is_down)
                return was_down ? KeyState.Hold : KeyState.Pressed;
            return was_down ? KeyState.Released : KeyState.Up;
        }

        /// <summary> Asking for Hold means "is down", which includes the frame it was pressed. </summary>
        internal static bool Matches(KeyState actual, KeyState asked) => asked == KeyState.Hold ? actual >= KeyState.Pressed : actual == asked;

        public KeyState GetState(Keys key) => GetState(past.IsKeyDown(key), current.IsKeyDown(key));

        /// <summary> The key itself, whatever modifiers are held. </summary>
        public bool GetKey(Keys key, KeyState state = KeyState.Pressed) => Matches(GetState(key), state);

        /// <summary> Any binding of the action in that state, with exactly its modifiers held. </summary>
        public bool GetKey(int id, KeyState state)
        {
            for (int i = 0; i < keys.Length; i++)
                if (keys[i].id == id && keys[i].key != Keys.None && ModifiersHeld(keys[i]) && GetKey(keys[i].key, state))
                    return true;
            return false;
        }

        public bool GetKey(Enum id, KeyState state) => GetKey(Convert.ToInt32(id), state);

        /// <summary> The name of the action's primary binding, e.g. "Ctrl + S". </summary>
        public string GetKey(int id)
        {
            for (int i = 0; i < keys.Length; i++)
                if (keys[i].id == id)
                    return GetKeyString(keys[i], true);
            return "";
        }

        public string GetKey(Enum id) => GetKey(Convert.ToInt32(id));

        /// <summary> True on the press, then again every interval frames while the binding stays down. </summary>
        public bool GetRepeatKey(Enum id, int interval) => GetRepeatKey(Convert.ToInt32(id), interval);

        public bool GetRepeatKey(int id, int interval)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (keys[i].id != id || keys[i].key == Keys.None || !ModifiersHeld(keys[i]))
                    continue;
                int k = (int)keys[i].key;
                KeyState state = GetState(keys[i].key);
                if (state == KeyState.Pressed || state == KeyState.Hold && (int)(hold[k] / interval) != (int)(hold_past[k] / interval))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A key (modifier keys left out) in the given state: Released gives a key let go this frame after being
        /// down at most frames; Pressed or Hold a key down for at least frames. Null when there is none.
        /// </summary>
        public PressedKeyData GetKey(KeyState state, int frames)
        {
            Keys[] pressed = (state == KeyState.Released ? past : current).GetPressedKeys();
            foreach (Keys key in pressed)
            {
                if (key >= Keys.LeftShift && key <= Keys.RightAlt)
                    continue;
                KeyState actual = GetState(key);
                if (state == KeyState.Released ? actual == KeyState.Released && hold[(int)key] <= frames : actual >= KeyState.Pressed && hold[(int)key] >= frames)
                    return new PressedKeyData(key);
            }
            return null;
        }

        private bool ModifiersHeld(KeyData key) => key.ctrl == Ctrl && key.shift == Shift && key.alt == Alt;

        /// <summary> The repeat-th binding (0 primary, 1 alternative) of the action, or an empty one (key None) for it. </summary>
        public KeyData GetKeyData(int id, int repeat)
        {
            int index = IndexOf(id, repeat);
            return index < 0 ? new KeyData() { id = id, array_id = -1 } : keys[index];
        }

        /// <summary> Replaces the repeat-th binding of key.id, or adds it when the action has fewer bindings. </summary>
        public void SetKeyData(KeyData key, int repeat)
        {
            int index = IndexOf(key.id, repeat);
            if (index < 0)
            {
                index = keys.Length;
                Array.Resize(ref keys, index + 1);
            }
            key.array_id = index;
            keys[index] = key;
        }

        private int IndexOf(int id, int repeat)
        {
            for (int i = 0; i < keys.Length; i++)
                if (keys[i].id == id && repeat-- == 0)
                    return i;
            return -1;
        }

        public KeyData GetKeyDataByArrayid(int array_id) => keys[array_id];

        /// <summary> Unbinds the key; the entry keeps its place so array ids stay valid. </summary>
        public void RemoveKey(int array_id)
        {
            keys[array_id].key = Keys.None;
            keys[array_id].ctrl = keys[array_id].shift = keys[array_id].alt = false;
        }

        public KeyData[] GetKeysCopy() => (KeyData[])keys.Clone();

        public void RevertKeys(KeyData[] keys) => SetKeys(keys);

        public static string GetKeyString(KeyData key, bool modifiers)
        {
            string text = key.key.ToString();
            if (modifiers)
            {
                if (key.shift) text = "Shift + " + text;
                if (key.alt) text = "Alt + " + text;
                if (key.ctrl) text = "Ctrl + " + text;
            }
            return text;
        }
    }
}
