/*
 * A small "D" button that opens cascading debug dropdowns: world size and regeneration, debug
 * drawing toggles, and texture atlases. Each submenu is opened next to the dropdown and item that
 * chose it, and choosing from a submenu removes every dropdown nested under the button. World
 * entries rebuild the world as a square of the chosen size. Drawing entries toggle debug options
 * or the performance panel, and the notifications HUD is repositioned to match. The instance is
 * reachable only through the event handlers attached to its button.
 */
using STMG.UI.Control;
using STMG.UI.Utility;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.UIPresets.Console;

namespace Sweet_Transit.UIPresets.Debug
{
    public class DebugMenu
    {
        private Button main_control;



        public DebugMenu()
        {
            GetMainControl();
        }

        public static IControl Get()
        {
            // Only the button is returned; the DebugMenu instance stays alive through the handlers
            // attached to it.
            return new DebugMenu().main_control;
        }

        public static void CreateWorld(int size, uint seed = 0)
        {
            // The world is always square: the same size is passed for both dimensions.
            CWorld.CreateWorld(size, size, seed);
        }



        private void GetMainControl()
        {
            main_control = new(new(0, 0, 40, 40, 1f), GraphicsCollection.Panel_dark_grey)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                vertical_alignment = VerticalAlignment.Middle,
                use_multi_texture = true,
                button_press_on_release = false,
                snaps_to_pixel = true
            };

            Label _label = LabelPresets.GetDefaultBoldCenter("D", 18f);
            _label.Color = LabelPresets.Color_gold;
            main_control.TransferContent(_label);

            main_control.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                // The label grows to 1.25 on hover, shrinks to 0.75 on press, returns to 1.25 on
                // release while still hovered, and goes back to 1 on leave.
                _label.SetAnimation(AnimationPresets.Zoom(1.25f, 0.15f));
            };
            main_control.OnMousePress += () =>
            {
                Defaults.sound_menu_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(0.75f, 0.15f));
            };
            main_control.OnMouseLeave += () => _label.SetAnimation(AnimationPresets.Zoom(1, 0.15f));
            main_control.OnMouseRelease += () => _label.SetAnimation(AnimationPresets.Zoom(1.25f, 0.15f));

            main_control.OnButtonPress += OpenDebugSettings;
        }



        // DEBUG SETTINGS ================================================================================

        private void OpenDebugSettings()
        {
            // Item ids 0–2 select the world, drawing and atlas submenus in OnDebugSettingsSelect.
            IdItem[] items = new IdItem[]
            {
                new(0, Main.data.Localization.GetOther("debug_world")),
                new(1, Main.data.Localization.GetOther("debug_drawing")),
                new(2, Main.data.Localization.GetOther("debug_atlases")),
            };
            Dropdown dropdown = new(main_control.Size_local, 10);
            dropdown.SetItems(-1, items);
            dropdown.PlaceLeft(main_control);

            // The top dropdown and the chosen item are passed on so the submenu can be placed next
            // to them.
            dropdown.On_select += (item) => OnDebugSettingsSelect(dropdown.Main_control, item);
        }

        private void OnDebugSettingsSelect(IControl parent, IdItem item)
        {
            switch (item.id)
            {
                case 0:
                    OpenWorldSettings(parent, item.control);
                    break;
                case 1:
                    OpenDrawSettings(parent, item.control);
                    break;
                case 2:
                    OpenAtlas();
                    break;
                default:
                    break;
            }
        }



        // WORLD SETTINGS ================================================================================

        private void OpenWorldSettings(IControl parent, IControl control)
        {
            // Ids 0–7 map to powers of two (size 2^id, 1 to 128), while 8 and 9 map to 192 and
            // 256. The negative ids are the two actions, regenerate and biomes.
            IdItem[] items = new IdItem[]
            {
                new(0, "1x1"),
                new(1, "2x2"),
                new(2, "4x4"),
                new(3, "8x8"),
                new(4, "16x16"),
                new(5, "32x32"),
                new(6, "64x64"),
                new(7, "128x128"),
                new(8, "192x192"),
                new(9, "256x256"),
                new(-1, Main.data.Localization.GetOther("debug_regenerate")),
                new(-2, Main.data.Localization.GetOther("debug_biomes"))
            };
            Dropdown dropdown = new(main_control.Size_local, 10);
            dropdown.SetItems(-1, items);
            dropdown.PlaceLeft(parent, control);

            dropdown.On_select += OnWorldSettingsSelect;
        }

        private void OnWorldSettingsSelect(IdItem item)
        {
            switch (item.id)
            {
                case -1:
                    // Regenerates using the current world's X size and its current seed, so the
                    // result is again square.
                    CreateWorld(Main.World.World_size_local.X, Main.World.seed);
                    break;
                case -2:
                    UIPresets.Debug.BiomesUI.Open();
                    break;
                case 0:
                    CreateWorld(1);
                    break;
                case 1:
                    CreateWorld(2);
                    break;
                case 2:
                    CreateWorld(4);
                    break;
                case 3:
                    CreateWorld(8);
                    break;
                case 4:
                    CreateWorld(16);
                    break;
                case 5:
                    CreateWorld(32);
                    break;
                case 6:
                    CreateWorld(64);
                    break;
                case 7:
                    CreateWorld(128);
                    break;
                case 8:
                    CreateWorld(192);
                    break;
                case 9:
                    CreateWorld(256);
                    break;
                default:
                    break;
            }
            // Runs for every id, including unknown ones, and closes all dropdowns nested under the
            // debug button.
            Main.ui.RemoveNestedControlsByParent(main_control);
        }



        // RENDER SETTINGS ================================================================================

        private void OpenDrawSettings(IControl parent, IControl control)
        {
            // The ids are not contiguous (0, 5, 4) and must match the cases in
            // OnDrawSettingsSelect.
            IdItem[] items = new IdItem[]
            {
                new(0, Main.data.Localization.GetOther("debug_collision")),
                new(5, Main.data.Localization.GetOther("debug_walking_nodes")),
                new(4, Main.data.Localization.GetOther("debug_fps"))
            };
            Dropdown dropdown = new(main_control.Size_local, 10);
            dropdown.SetItems(-1, items);
            dropdown.PlaceLeft(parent, control);

            dropdown.On_select += OnDrawSettingsSelect;
        }

        private void OnDrawSettingsSelect(IdItem item)
        {
            // Here the dropdowns are removed before the option is applied, so a newly opened
            // performance panel is not caught by the removal.
            Main.ui.RemoveNestedControlsByParent(main_control);
            switch (item.id)
            {
                case 0:
                    DebugOptions.Toggle(DebugOptions.Option.Collisions);
                    break;
                case 5:
                    DebugOptions.Toggle(DebugOptions.Option.WalkingNodes);
                    break;
                case 4:
                    Defaults.show_performance_stats = !Defaults.show_performance_stats;

                    if (Defaults.show_performance_stats)
                    {
                        // Get returns null when a panel is already open, so nothing is placed
                        // twice.
                        IControl _control = DebugDrawInfo.Get();
                        if (_control != null) Main.ui_tooltip.Transfer(_control);
                    }
                    else DebugDrawInfo.Close();

                    // The notifications HUD is moved only when it is open and the current world
                    // allows HUD notifications, which also requires a world to exist.
                    if (HudNotifications.HudNotificationsUI.Opened && Main.World != null && Main.World.Limitations.Hud_notifications)
                    {
                        HudNotifications.HudNotificationsUI.Relocate();
                    }
                    break;
            }
            return;
        }



        // ATLAS ================================================================================

        private void OpenAtlas()
        {
            Atlases.Open();
        }
    }
}
