/*
 * Maps game actions to keyboard bindings and gamepad buttons, and tracks which device was used
 * last. Get builds the default table from GetKeys and then overlays Keys.ini through Load and
 * LoadKey; Save writes the table back in the same "keycode:modifiers" form. Each action method
 * asks ValidatePressed or ValidateGamePad, and both call ChangeLast, so any accepted press can
 * flip Last_game_pad and raise LastChange. Several gamepad buttons are shared between actions and
 * are told apart only by world state, build mode, Steam Deck detection or whether the mouse is
 * over UI.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using STMG.Utility;
using STVisual.IO;
using System;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.Input
{
    public class InputKey : STMG.Utility.InputKey
    {
        /// <summary>
        /// Wether the last input was from a GamePad
        /// </summary>
        public bool Last_game_pad { get; private set; }

        /// <summary>
        /// Invoked when a different input type is used
        /// </summary>
        public event Action LastChange;

        /// <summary>
        /// Private, so instances come from Get, which also applies the saved bindings.
        /// </summary>
        private InputKey(KeyData[] keys) : base(keys)
        {

        }

        public static InputKey Get()
        {
            InputKey keys = new InputKey(GetKeys());
            // Load runs after the defaults are in place, so saved entries override them and
            // anything missing keeps its default.
            keys.Load();
            return keys;
        }

        public void Load()
        {
            // With no file, the defaults from GetKeys stay unchanged.
            if (!System.IO.File.Exists(GameData.Data.GetAppDataPath() + "Keys.ini"))
                return;

            IniIO ini = new IniIO(GameData.Data.GetAppDataPath() + "Keys.ini");
            // Only ids 0 to 43 are read, so Escape (id 44) and the digit, F3 and F4 bindings above
            // it always keep their defaults.
            for (int i = 0; i < 44; i++)
            {
                string key_name = ((SpecificKeys)i).ToString();
                // The ini key is the SpecificKeys name of the id. The value is "keycode" or
                // "keycode:modifiers", where modifiers is a bit mask.
                string value = ini.ReadString(key_name, null, "");
                if (value != null)
                {
                    string[] parts = value.Split(':');
                    LoadKey(i, parts, 0);

                    // The alternative entry is read only when the primary entry exists, and it
                    // fills the second slot of the same id.
                    key_name += "_alternative";
                    value = ini.ReadString(key_name, null, "");
                    if (value != null)
                    {
                        parts = value.Split(':');
                        LoadKey(i, parts, 1);
                    }
                }
            }
        }

        private void LoadKey(int i, string[] parts, int repeat)
        {
            int parsed_key = 0;
            // An entry whose key code is not an integer is skipped, leaving that binding as it
            // was.
            if (!int.TryParse(parts[0], out parsed_key))
                return;

            int parsed_modifiers = 0;
            // A missing or unparsable modifier part leaves the mask at 0, so the binding gets no
            // modifiers.
            if (parts.Length > 1)
                int.TryParse(parts[1], out parsed_modifiers);

            // The existing binding is fetched and edited, so any field not set below keeps its
            // value.
            KeyData key_data = GetKeyData(i, repeat);
            key_data.key = (Keys)parsed_key;
            // Bits are 1 for Ctrl, 2 for Shift and 4 for Alt; for example, 3 sets Ctrl and Shift
            // and clears Alt.
            key_data.ctrl = (parsed_modifiers & 1) > 0;
            key_data.shift = (parsed_modifiers & 2) > 0;
            key_data.alt = (parsed_modifiers & 4) > 0;
            SetKeyData(key_data, repeat);
        }

        public void Save()
        {
            IniIO ini = new IniIO();
            for (int i = 0; i < keys.Length; i++)
            {
                // Skips ids 44 to 68, the same range Load never reads, so the file only ever holds
                // ids 0 to 43.
                if (!(keys[i].id >= 44 && keys[i].id <= 68))
                {
                    string key_name = ((SpecificKeys)keys[i].id).ToString();
                    // Table order decides the name. The first binding of an id is written under
                    // its plain name and a later one under the "_alternative" name, matching the
                    // slots Load fills. For id 1, A is the primary and Left the alternative.
                    if (ini.Contains(key_name))
                    {
                        key_name += "_alternative";
                    }

                    // Ctrl+Shift+Z becomes "90:3", since Keys.Z is 90 and 1 + 2 = 3. A key with no
                    // modifiers is written as the code alone.
                    string value = ((int)keys[i].key).ToString();
                    int modifiers = 0;
                    if (keys[i].ctrl) modifiers += 1;
                    if (keys[i].shift) modifiers += 2;
                    if (keys[i].alt) modifiers += 4;
                    if (modifiers != 0)
                    {
                        value += $":{modifiers}";
                    }

                    ini.WriteKey(key_name, value);
                }
            }
            // The app data folder may not exist yet on the first save, so it is created before
            // writing.
            System.IO.Directory.CreateDirectory(GameData.Data.GetAppDataPath());
            ini.Save(GameData.Data.GetAppDataPath() + "Keys.ini", false);
        }

        public void ToggleBreakpoint()
        {
            GetKey(Keys.F2, KeyState.RELEASED);
        }

        public static KeyData[] GetKeys()
        {
            // One slot per binding. An id appears twice when it has two bindings, and the first of
            // the pair is treated as primary by Save.
            KeyData[] keys = new KeyData[75];
            keys[0] = new KeyData() { key = Keys.F11, id = 0 };
            keys[1] = new KeyData() { key = Keys.A, id = 1 };
            keys[2] = new KeyData() { key = Keys.Left, id = 1 };
            keys[3] = new KeyData() { key = Keys.D, id = 2 };
            keys[4] = new KeyData() { key = Keys.Right, id = 2 };
            keys[5] = new KeyData() { key = Keys.W, id = 3 };
            keys[6] = new KeyData() { key = Keys.Up, id = 3 };
            keys[7] = new KeyData() { key = Keys.S, id = 4 };
            keys[8] = new KeyData() { key = Keys.Down, id = 4 };
            // Shift on the same physical keys as ids 1 and 2 gives the separate ids 5 and 6.
            keys[9] = new KeyData() { key = Keys.A, id = 5, shift = true };
            keys[10] = new KeyData() { key = Keys.Left, id = 5, shift = true };
            keys[11] = new KeyData() { key = Keys.D, id = 6, shift = true };
            keys[12] = new KeyData() { key = Keys.Right, id = 6, shift = true };
            keys[13] = new KeyData() { key = Keys.Home, id = 7 };
            keys[14] = new KeyData() { key = Keys.PageUp, id = 8 };
            keys[15] = new KeyData() { key = Keys.PageDown, id = 9 };
            keys[16] = new KeyData() { key = Keys.F, id = 10 };
            keys[17] = new KeyData() { key = Keys.Q, id = 12 };
            keys[18] = new KeyData() { key = Keys.E, id = 11 };
            keys[19] = new KeyData() { key = Keys.Space, id = 13 };
            keys[20] = new KeyData() { key = Keys.R, id = 14 };
            keys[21] = new KeyData() { key = Keys.F5, id = 15 };
            keys[22] = new KeyData() { key = Keys.F9, id = 16 };
            keys[23] = new KeyData() { key = Keys.Escape, id = 44 };
            keys[24] = new KeyData() { key = Keys.R, id = 17, ctrl = true };
            keys[25] = new KeyData() { key = Keys.T, id = 18, ctrl = true };
            keys[26] = new KeyData() { key = Keys.F, id = 20, ctrl = true };
            keys[27] = new KeyData() { key = Keys.S, id = 23, ctrl = true };
            keys[28] = new KeyData() { key = Keys.A, id = 22, ctrl = true };
            keys[29] = new KeyData() { key = Keys.G, id = 21, ctrl = true };
            keys[30] = new KeyData() { key = Keys.U, id = 19, ctrl = true };
            keys[31] = new KeyData() { key = Keys.W, id = 24, ctrl = true };
            keys[32] = new KeyData() { key = Keys.Tab, id = 38 };
            keys[33] = new KeyData() { key = Keys.D1, id = 39, shift = true };
            keys[34] = new KeyData() { key = Keys.D2, id = 40, shift = true };
            keys[35] = new KeyData() { key = Keys.D3, id = 41, shift = true };
            keys[36] = new KeyData() { key = Keys.Delete, id = 26 };
            keys[37] = new KeyData() { key = Keys.B, id = 27 };
            keys[38] = new KeyData() { key = Keys.B, id = 28, ctrl = true };
            keys[39] = new KeyData() { key = Keys.Q, id = 29, ctrl = true };
            keys[40] = new KeyData() { key = Keys.LeftControl, id = 45, ctrl = true };
            keys[41] = new KeyData() { key = Keys.OemTilde, id = 25 };
            keys[42] = new KeyData() { key = Keys.X, id = 30 };
            keys[43] = new KeyData() { key = Keys.X, id = 31, ctrl = true };
            keys[44] = new KeyData() { key = Keys.F, id = 32 };
            keys[45] = new KeyData() { key = Keys.Z, id = 33, ctrl = true };
            keys[46] = new KeyData() { key = Keys.Z, id = 34, ctrl = true, shift = true };
            keys[47] = new KeyData() { key = Keys.D1, id = 35, alt = true };
            keys[48] = new KeyData() { key = Keys.OemPlus, id = 36 };
            keys[49] = new KeyData() { key = Keys.OemMinus, id = 37 };

            // Plain digits: i = 3 puts D3 in slot 53 with id 49.
            for (int i = 0; i < 10; i++)
            {
                keys[50 + i] = new KeyData() { key = (Keys)((int)Keys.D0 + i), id = 46 + i };
            }

            // Ctrl plus a digit: i = 3 puts Ctrl+D3 in slot 63 with id 59.
            for (int i = 0; i < 10; i++)
            {
                keys[60 + i] = new KeyData() { key = (Keys)((int)Keys.D0 + i), id = 56 + i, ctrl = true };
            }

            // Slots 70 to 74 cover the remaining ids 42, 43 and 66 to 68.
            keys[70] = new KeyData() { key = Keys.F1, id = 42 };
            keys[71] = new KeyData() { key = Keys.F3, id = 66 };
            keys[72] = new KeyData() { key = Keys.F3, id = 67, ctrl = true };
            keys[73] = new KeyData() { key = Keys.F4, id = 68, ctrl = true };
            keys[74] = new KeyData() { key = Keys.F4, id = 43 };
            return keys;
        }

        public bool Fullscreen(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Fullscreen, state);
        }

        public bool NavigationLeft(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Navigation_Left, state);
        }

        public bool NavigationRight(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Navigation_Right, state);
        }

        public bool NavigationUp(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Navigation_Up, state);
        }

        public bool NavigationDown(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Navigation_Down, state);
        }

        public bool NavigationRotateLeft(KeyState state)
        {
            if (ValidatePressed(SpecificKeys.Navigation_Rotate_Left, state)) return true;
            // The right stick counts only on the frame its X first crosses past -0.95, so holding
            // it fires once. This path ignores the requested state.
            if (Game_pad.thumb_stick_right.current.X < -0.95 && Game_pad.thumb_stick_right.past.X > -0.95f)
            {
                ChangeLast(true);
                return true;
            }
            return false;
        }

        public bool NavigationRotateRight(KeyState state)
        {
            if (ValidatePressed(SpecificKeys.Navigation_Rotate_Right, state)) return true;
            // The same edge test to the right, crossing +0.95.
            if (Game_pad.thumb_stick_right.current.X > 0.95f && Game_pad.thumb_stick_right.past.X < 0.95f)
            {
                ChangeLast(true);
                return true;
            }
            return false;
        }

        public bool NavigationZoom(KeyState state)
        {
            // Because || short-circuits, the gamepad is checked only when the keyboard binding did
            // not fire, so a keyboard press never calls ChangeLast(true) here. The same holds in
            // every method that combines both.
            return ValidatePressed(SpecificKeys.Navigation_Zoom, state) || ValidateGamePad(Buttons.RightStick, state);
        }

        public bool NavigationFocus(KeyState state)
        {
            // ValidateGamePad runs before the world check, so pressing X can switch Last_game_pad
            // to the gamepad even when focus is refused. X only focuses outside build mode, while
            // BuildRemoveToggle accepts X in any mode.
            return ValidatePressed(SpecificKeys.Navigation_Focus, state) || (ValidateGamePad(Buttons.X, state) && Main.World != null && !Main.World.Build_mode);
        }

        public bool RotateRight(KeyState state = KeyState.Pressed)
        {
            if (ValidatePressed(SpecificKeys.Rotate_Right, state)) return true;
            // Gamepad A also turns the gamepad override on, which the keyboard path leaves
            // untouched.
            if (ValidateGamePad(Buttons.A, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool RotateLeft(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Rotate_Left, state);
        }

        public bool TogglePause(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Toggle_Pause, state) || ValidateGamePad(Buttons.LeftStick, state);
        }

        public bool ChangeVariation(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Change_variation, state);
        }

        public bool QuickSave(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Quick_Save, state);
        }

        public bool QuickLoad(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Quick_Load, state);
        }

        public bool ToggleRoute(KeyState state)
        {
            if (ValidatePressed(SpecificKeys.Toggle_Route, state))
            {
                return true;
            }
            // The left shoulder switches the route and turns the gamepad override on, like the
            // other gamepad paths that call SetGamePadOverride.
            if (ValidateGamePad(Buttons.LeftShoulder, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool ToggleTrainPreset(KeyState state)
        {
            if (ValidatePressed(SpecificKeys.Toggle_Train_Preset, state))
            {
                return true;
            }
            if (ValidateGamePad(Buttons.RightShoulder, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool ToggleUpgrade(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Toggle_Upgrade, state);
        }

        public bool ToggleProgression(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Toggle_Progression, state);
        }

        public bool SaveBlueprint(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Save_Blueprint, state);
        }

        public bool ToggleBlueprints(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Toggle_Blueprints, state);
        }

        public bool ToggleStats(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Toggle_Stats, state);
        }

        public bool SelectWarehouse(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Select_Warehouse, state);
        }

        public bool Console(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Console, state);
        }

        public bool BuildRemoveOpen(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Build_Remove_Open, state);
        }

        public bool BuildModeToggle(KeyState state)
        {
            // Y opens build mode only when a world exists and build mode is off. BuildUIToggle
            // accepts Y in any mode, so inside build mode Y toggles the build UI.
            return ValidatePressed(SpecificKeys.Build_Mode_Toggle, state) || (ValidateGamePad(Buttons.Y, state) && Main.World != null && !Main.World.Build_mode);
        }

        public bool BuildViewToggle(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_View_Toggle, state);
        }

        public bool BuildUIToggle(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_UI_Toggle, state) || ValidateGamePad(Buttons.Y, state);
        }

        public bool BuildRemoveToggle(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_Remove_Toggle, state) || ValidateGamePad(Buttons.X, state);
        }

        public bool BuildRemoveToggleGeneral(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_Remove_Toggle_General, state);
        }

        public bool BuildFlipBlueprint(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_Flip_Blueprint, state);
        }

        public bool ViewPollution(KeyState state)
        {
            return ValidatePressed(SpecificKeys.View_Pollution, state);
        }

        public bool SongNext(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Song_Next, state);
        }

        public bool SongPrevious(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Song_Previous, state);
        }

        public bool SelectionCycle(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Selection_Cycle, state);
        }

        public bool SpeedNormal(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Speed_Normal, state);
        }

        public bool SpeedFast(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Speed_Fast, state);
        }

        public bool SpeedFaster(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Speed_Faster, state);
        }

        public bool DebugNoHud(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Debug_no_Hud, state);
        }

        public bool DebugEditMode(KeyState state)
        {
            return ValidatePressed(SpecificKeys.Debug_edit_Mode, state) || ValidateGamePad(Buttons.Back, state);
        }

        public bool Escape(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Escape, state) || ValidateGamePad(Buttons.B, state);
        }

        public bool BuildPrecise(KeyState state = KeyState.Pressed)
        {
            return ValidatePressed(SpecificKeys.Build_Precise, state);
        }

        public bool BuildUndo(KeyState state = KeyState.Pressed)
        {
            if (ValidatePressed(SpecificKeys.Build_Undo, state)) return true;
            // On a Steam Deck, D-pad left is left to MenuLeft; elsewhere it undoes a build step.
            if (!SteamManager.Steam_deck && ValidateGamePad(Buttons.DPadLeft, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool BuildRedo(KeyState state = KeyState.Pressed)
        {
            if (ValidatePressed(SpecificKeys.Build_Redo, state)) return true;
            if (!SteamManager.Steam_deck && ValidateGamePad(Buttons.DPadRight, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool MenuLeft(KeyState state)
        {
            // The D-pad works as menu navigation on a Steam Deck, with no world, outside build
            // mode, or while the mouse is over UI. Otherwise, in build mode off the UI, left and
            // right go to BuildUndo and BuildRedo instead.
            if (SteamManager.Steam_deck || Main.World == null || !Main.World.Build_mode || Main.mouse.on_ui)
            {
                if (ValidateGamePad(Buttons.DPadLeft, state))
                {
                    InputManager.SetGamePadOverride(true);
                    return true;
                }
            }
            return false;
        }

        public bool MenuRight(KeyState state)
        {
            if (SteamManager.Steam_deck || Main.World == null || !Main.World.Build_mode || Main.mouse.on_ui)
            {
                if (ValidateGamePad(Buttons.DPadRight, state))
                {
                    InputManager.SetGamePadOverride(true);
                    return true;
                }
            }
            return false;
        }

        public bool MenuTop(KeyState state)
        {
            // Up and down on the D-pad have no competing action here, so they are not gated.
            if (ValidateGamePad(Buttons.DPadUp, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool MenuBottom(KeyState state)
        {
            if (ValidateGamePad(Buttons.DPadDown, state))
            {
                InputManager.SetGamePadOverride(true);
                return true;
            }
            return false;
        }

        public bool ValidatePressed(SpecificKeys id, KeyState state)
        {
            bool input = GetKey((int)id, state);
            // Only states ordered at or above PRESSED count as device use, so querying a lower
            // state never moves Last_game_pad back to the keyboard.
            if (input && state >= KeyState.PRESSED) ChangeLast(false);
            return input;
        }

        public bool ValidateGamePad(Buttons button, KeyState state)
        {
            bool input = Game_pad.GetButton(button, state);
            // The same rule applies to the gamepad side.
            if (input && state >= KeyState.PRESSED) ChangeLast(true);
            return input;
        }

        public void ChangeLast(bool game_pad = false)
        {
            // Repeated input from the same device does nothing, so LastChange fires only on a
            // switch.
            if (Last_game_pad == game_pad) return;

            Last_game_pad = game_pad;
            // Switching to the gamepad while the mouse is over UI turns the gamepad override on.
            // Switching back to the keyboard does not turn it off here.
            if (Last_game_pad && Main.mouse.on_ui)
            {
                InputManager.SetGamePadOverride(true);
            }
            // Listeners run after Last_game_pad already holds the new device.
            LastChange?.Invoke();
        }
    }
}
