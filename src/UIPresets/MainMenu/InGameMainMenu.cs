/*
 * Builds and runs the pause menu shown over a running game: opening it leaves build mode, stores
 * the world state and freezes the world, then stacks a blur, a back panel, a front button column
 * and, when music is audible, a music player into one collection on the GUI layer. One static
 * instance tracks the open menu, and Toggle, Open and Close all go through it. Sub-screens such as
 * save, load and settings register through AddChild, which hides the front column and player until
 * they close. Each frame Update prunes closed children, handles Escape and the gamepad Start
 * button, and rebuilds the front column once the last child has gone. When the collection's
 * animation ends, CloseSaveUI records which HUD panels were open and closes the other GUI
 * collections, and Close with reopen restores them through ReopenUI.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudPanels;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using STMG.UI;
using STMG.UI.Control;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class InGameMainMenu
    {
        /// <summary>
        /// Contact address used by OpenMail, both in the mailto link and for the clipboard copy.
        /// </summary>
        public const string Email = "contact@studio.example";

        /// <summary>
        /// Width of the back panel that GetBack centres horizontally and stretches vertically.
        /// </summary>
        const int Back_width = 520;
        /// <summary>
        /// Fixed height of the front panel built by GetFrontPanel.
        /// </summary>
        internal const int Front_height = 900;
        /// <summary>
        /// Width the front panel widens to in its open animation; GetFrontPanel starts it at 0 or
        /// -40.
        /// </summary>
        const int Front_width = 380;

        /// <summary>
        /// Vertical spacing for GetFront: the first button sits at Offset_start, each later button
        /// Offset_buttons lower, and a separator adds Offset_separator, so continue is at 50,
        /// restart at 100, the first separator at 190, save_game at 240 and exit_game at 530.
        /// </summary>
        internal const int Offset_start = 50;
        internal const int Offset_buttons = 50;
        internal const int Offset_separator = 90;

        /// <summary>
        /// The open menu, or null when closed; Last_state reads through it, so it throws a
        /// NullReferenceException when no menu is open.
        /// </summary>
        static InGameMainMenu main;
        /// <summary>
        /// World state from before the menu froze it; Close writes it back.
        /// </summary>
        GameWorld.State last_state;

        ControlCollection main_collection;
        Panel front;
        /// <summary>
        /// Music player from GetRight; null when music is silent, there is no song manager, or
        /// AddChild has closed it.
        /// </summary>
        IControl player;
        /// <summary>
        /// Sub-screens opened from the menu, newest last; Escape acts on the last entry.
        /// </summary>
        GrowArray<ControlChild> children;

        /// <summary>
        /// route, info_category and build_list_type hold the HUD layout captured by CloseSaveUI so
        /// ReopenUI can restore it.
        /// </summary>
        bool route;
        HudPanel.Category? info_category;
        BuildHud.ListType build_list_type;

        public static bool Opened => main != null;
        public static GameWorld.State Last_state => main.last_state;

        InGameMainMenu()
        {
            // Set here as well as in Toggle and Open, so Opened is already true while construction
            // runs.
            main = this;

            // Build mode is switched off, not saved, so Close does not turn it back on.
            if (Main.World.Build_mode)
            {
                Main.World.ToggleBuildMode();
            }

            last_state = Main.World.state;
            Main.World.state = GameWorld.State.Freeze;
            children = new GrowArray<ControlChild>(2);

            // The collection must exist before anything is transferred into it; blur, back panel,
            // front column and player are then added in that order.
            GetMainControls();
            main_collection.Transfer(GetBlur());
            GetBack(main_collection);
            GetFront();
            GetRight();

            Main.ui_gui.Transfer(main_collection);
            Defaults.sound_open_ui_main.PlayUI();
            ColorController.SetMenuState();

            // When the last input came from a gamepad, the gamepad override is enabled on open.
            if (Main.keys.Last_game_pad)
            {
                InputManager.SetGamePadOverride(true);
            }
        }

        public static void Toggle()
        {
            // Opens a menu when none is open; otherwise closes it with the HUD restored.
            if (main == null)
            {
                main = new InGameMainMenu();
            }
            else
            {
                Close(true);
            }
        }

        /// <summary>
        /// Unlike Toggle, does nothing when a menu is already open.
        /// </summary>
        public static void Open()
        {
            if (main == null)
            {
                main = new InGameMainMenu();
            }
        }

        /// <summary>
        /// With reopen false the HUD panels closed by CloseSaveUI are not rebuilt; with no menu
        /// open this returns at once.
        /// </summary>
        public static void Close(bool reopen = true)
        {
            if (main == null) return;

            Main.World.state = main.last_state;
            // Sets draw_on_freeze back on, undoing CloseSaveUI.
            Main.World.draw_on_freeze = true;
            main.main_collection.CloseWithAnimation(true);

            if (reopen)
            {
                main.ReopenUI();
            }

            // Cleared last so ReopenUI still runs against this instance.
            main = null;
        }

        /// <summary>
        /// Registers a sub-screen and closes the music player and front column while it is open;
        /// Update rebuilds the column, and the player if it is null, once the child list empties.
        /// Does nothing with no menu open.
        /// </summary>
        public static void AddChild(ControlChild child)
        {
            if (main == null) return;

            if (main.player != null)
            {
                main.player.CloseWithAnimation(true);
                main.player = null;
            }

            main.children.Add(child);

            if (main.front != null)
            {
                main.front.CloseWithAnimation(true);
                main.front = null;
            }
        }

        public static void SaveCurrentGame()
        {
            // Records the save time, so the restart and exit prompts skip the save question until
            // Real_time_total passes this value plus 10.
            Main.World.last_manaul_save = Main.World.Real_time_total;

            if (Main.World.last_save_name != null)
            {
                string name = Main.World.last_save_name;
                // The extension is removed before saving, e.g. "city.save" becomes "city"; Save
                // receives the bare name.
                WorldMaker.Save(Main.World, name.EndsWith(".save") ? name.Substring(0, name.Length - ".save".Length) : name, true, false);
            }
            else
            {
                // With no earlier save name, probes "save name.save", then "save name 1.save",
                // "save name 2.save" and so on until no such file exists.
                int i = 0;
                string name = $"{Data.GetSaveGamePath()}save name.save";

                while (File.Exists(name))
                {
                    i++;
                    name = $"{Data.GetSaveGamePath()}save name {i}.save";
                }
                WorldMaker.Save(Main.World, name.Replace(".save", ""), true, false);
            }
        }

        /// <summary>
        /// Captures which HUD panels are open before anything is closed, because closing them would
        /// lose that state; then removes the selection UI and build list and disables the tutorial.
        /// </summary>
        void CloseSaveUI()
        {
            // Cleared while the menu covers the world; Close sets it again.
            Main.World.draw_on_freeze = false;

            route = RoutesUI.Opened;
            info_category = HudPanel.Open_category;
            build_list_type = BuildHud.List_type;

            if (Main.World.selected.User_parent != null)
            {
                Main.World.UIRemove(Main.World.selected.User_parent);
            }
            BuildListUI.Close();

            // Every GUI collection except the menu itself is closed; ReopenUI rebuilds the HUD
            // with PopulateGUI.
            for (int i = Main.ui_gui.Count - 1; i >= 0; i--)
            {
                if (Main.ui_gui[i] != main_collection)
                {
                    Main.ui_gui[i].Close(false);
                }
            }

            Main.World.Tutorial.Disable();
        }

        /// <summary>
        /// Rebuilds the HUD, restores selection, route window, info panel and build list from the
        /// captured values, and moves the menu collection back on top of the rebuilt HUD.
        /// </summary>
        void ReopenUI()
        {
            WorldMaker.PopulateGUI();
            Main.World.selected.TryReselect();
            if (route) RoutesUI.Open(null, false);
            if (info_category != null) HudPanel.Open(info_category.Value, false);
            Main.ui_gui.MoveToTop(main_collection);
            BuildHud.List_type = build_list_type;
            BuildHud.Reopen();
            Main.World.Tutorial.Enable();
        }

        void Update()
        {
            // Input is ignored while the collection is fading, both in and out.
            if (main_collection.Opacity != 1)
            {
                return;
            }

            // Read before pruning, so a child that closed this frame still triggers the front
            // column rebuild below.
            bool children_opened = children.Count > 0;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                // Children that are closing or no longer attached to a UI are dropped.
                if (children[i].control.Closing || children[i].control.Ui == null)
                {
                    children.RemoveAt(i);
                }
            }

            //Close
            if (WorldMaker.Saving == WorldMaker.State.None && Main.keys.Escape(KeyState.Tap) && !AknowledgeUI.Created)
            {
                // Escape goes to the newest child first: its close_action runs and it is removed
                // only when can_close is set; with no children the menu closes. Nothing happens
                // while a save runs or a confirmation dialog exists.
                if (children.Count > 0)
                {
                    children.Last.close_action.Invoke();
                    if (children.Last.can_close)
                    {
                        children.RemoveAt(children.Count - 1);
                    }
                }
                else
                {
                    Close();
                }
            }

            // Start on a gamepad closes the whole menu, even with children open.
            if (WorldMaker.Saving == WorldMaker.State.None && Main.keys.ValidateGamePad(Buttons.Start, KeyState.Tap) && !AknowledgeUI.Created)
            {
                Close();
            }

            // Example: a settings screen was open, so children_opened is true, and it was pruned
            // this frame, leaving the count at 0; the front column is rebuilt, plus the player if
            // AddChild had closed it.
            if (children_opened && children.Count == 0)
            {
                GetFront();
                if (player == null)
                {
                    GetRight();
                }

                Defaults.sound_open_ui_main_half.PlayUI();
            }
        }

        void GetMainControls()
        {
            main_collection = GetMainCollection();
            // Update runs on every update of the collection; CloseSaveUI runs when its animation
            // ends.
            main_collection.OnUpdate += Update;
            main_collection.OnAnimationEnd += CloseSaveUI;
        }

        /// <summary>
        /// Full-screen collection that fades from 0 to 1 over 0.15 and, on close, fades out over
        /// 0.15 after a 0.1 delay.
        /// </summary>
        internal static ControlCollection GetMainCollection()
        {
            ControlCollection _menu = new ControlCollection(ContentRectangle.Stretched)
            {
                Opacity = 0
            };
            _menu.SetAnimation(AnimationPresets.Opacity(1f, 0.15f));

            Animation close = AnimationPresets.Opacity(0f, 0.15f, Keyframe.EaseIn);
            close.SetOffsetInSeconds(0.1f);
            _menu.SetCloseAnimation(close);
            return _menu;
        }

        /// <summary>
        /// Window-sized blur panel that re-sizes to the window on each update and uses the selected
        /// filter's effect, or none when that filter entry is null; a size change marks the world
        /// as not rendered.
        /// </summary>
        internal static IControl GetBlur()
        {
            Color[] gradient = new Color[] { Color.White, Color.White, Color.Black, Color.Black };
            Panel _panel = new Panel(ContentRectangle.Zero, new BlurPanelUI(gradient))
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center
            };

            _panel.Size_local = new Vector2(Main.window.Width, Main.window.Height);
            _panel.Absolute_zoom = true;

            _panel.OnUpdate += () =>
            {
                FilterEntity filter = Main.data.Filters[Main.settings.filter];
                if (filter == null)
                {
                    _panel.Effect = null;
                }
                else
                {
                    _panel.Effect = filter.Effect;
                }

                _panel.Size_local = new Vector2(Main.window.Width, Main.window.Height);
            };

            _panel.OnSizeChange += () =>
            {
                if (Main.World != null)
                {
                    Main.World.rendered = false;
                }
            };

            return _panel;
        }

        internal static void GetBack(ControlCollection parent)
        {
            ContentRectangle rectangle = new ContentRectangle(0f, 0f, Back_width, 0f)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Stretch
            };

            // The close animation is built while the margin is FloatSpace(0, 500), and the open
            // one after it is reset to 0, so the panel opens toward the zero margin and closes
            // toward the 500 one.
            rectangle.local.margin = new FloatSpace(0f, 500f);

            Panel back = new Panel(rectangle, GraphicsCollection.Panel_main_back)
            {
                use_multi_texture = true
            };

            parent.Transfer(back);

            Animation animation = AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseIn);
            animation.SetOffsetInSeconds(0.1f);
            back.SetCloseAnimation(animation);

            rectangle.local.margin = new FloatSpace(0f);
            back.SetAnimation(AnimationPresets.Bounds(rectangle, 0.15f));
        }

        void GetRight()
        {
            // No player when volume times music volume is 0, e.g. either slider at zero, or when
            // there is no song manager.
            if (Main.settings.volume * Main.settings.music == 0 || Main.sound_system.Song_manager == null) return;

            player = MusicPlayerUI.Get();
            main_collection.Transfer(player);
        }

        /// <summary>
        /// Builds a fresh front column; runs on open and again from Update after the last child
        /// closes, since AddChild discards the previous panel.
        /// </summary>
        void GetFront()
        {
            front = GetFrontPanel();
            main_collection.Transfer(front);
            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched);
            front.TransferContent(_collection);

            float y = Offset_start;
            _collection.Transfer(GetButton("continue", y, delegate
            {
                Close();
            }));

            y += Offset_buttons;
            _collection.Transfer(GetButton("restart", y, RestartPrompt));

            y += Offset_separator;
            _collection.Transfer(GetSeparatorA(y));

            y += Offset_buttons;
            _collection.Transfer(GetButton("save_game", y, Save));

            y += Offset_buttons;
            _collection.Transfer(GetButton("load_game", y, Load));

            y += Offset_buttons;
            _collection.Transfer(GetButton("settings", y, GetSettings));

            y += Offset_separator;
            _collection.Transfer(GetSeparatorB(y));

            y += Offset_buttons;
            _collection.Transfer(GetButton("exit", y, ExitToMenuPrompt));


            y += Offset_buttons;
            _collection.Transfer(GetButton("exit_game", y, ExitPrompt));

            // The contact row is skipped when GetContactButtons returns null.
            IControl _links = GetContactButtons();
            if (_links != null)
            {
                _collection.Transfer(_links);
            }

            _collection.Transfer(GetVersionInfo());

            Image _trim = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
            _collection.Transfer(_trim);
            // Animations are set after the content is in place, taking the panel's current
            // rectangle as the closed shape.
            SetFrontAnimation(front);
        }

        internal static Panel GetFrontPanel()
        {
            // Starting width is 0 in compact UI and -40 otherwise; the open animation widens it to
            // Front_width.
            float offset = Main.settings.compact_ui ? 0 : -40;

            return new Panel(new ContentRectangle(0, 0, offset, Front_height), GraphicsCollection.Panel_main_front)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center,
                use_multi_texture = true,
                Opacity = 0f
            };
        }

        /// <summary>
        /// Close shrinks back to the control's current rectangle while fading out; open waits 0.1,
        /// then fades in and widens to Front_width. The close animation is built before the width
        /// is changed.
        /// </summary>
        internal static void SetFrontAnimation(IControl _control)
        {
            ContentRectangle inside = _control.GetRectangle();
            Animation close = AnimationPresets.Bounds(inside, 0.15f, Keyframe.EaseIn);
            close.Add(AnimationPresets.Opacity(0f, 0.15f, Keyframe.EaseIn));
            _control.SetCloseAnimation(close);

            inside.local.width = Front_width;
            Animation open = AnimationPresets.Opacity(1, 0.15f, Keyframe.EaseIn);
            open.Add(AnimationPresets.Bounds(inside, 0.15f, Keyframe.EaseIn));
            open.SetOffsetInSeconds(0.1f);
            _control.SetAnimation(open);
        }

        internal static IControl GetSeparatorA(float offset)
        {
            IControl _separator = new Image(GraphicsCollection.Separator_main_menu_a)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                Location_local = new Vector2(0, offset - GraphicsCollection.Separator_main_menu_b.Height / 2f),
                Opacity = 0f
            };
            _separator.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
            _separator.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

            return _separator;
        }

        /// <summary>
        /// Centred separator placed half its image height above offset, so offset marks its middle;
        /// fades in and out over 0.2.
        /// </summary>
        internal static IControl GetSeparatorB(float offset)
        {
            IControl _separator = new Image(GraphicsCollection.Separator_main_menu_b)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                Location_local = new Vector2(0, offset - GraphicsCollection.Separator_main_menu_b.Height / 2f),
                Opacity = 0f
            };
            _separator.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
            _separator.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

            return _separator;
        }

        /// <summary>
        /// Full-width button 50 tall at the given offset, with a localized gold label fitted to 332
        /// wide. Without an action it fades only to 0.5 and hides from the mouse; with one, hover
        /// and release scale the label to 1.1 of its fitted zoom, press to 0.9 and runs the action,
        /// leave returns to 1.
        /// </summary>
        internal static IControl GetButton(string name, float offset, Action action = null)
        {
            name = Main.data.Localization.GetMainMenu(name);

            ControlContainer _button = new ControlContainer(new ContentRectangle(0, offset, 0f, 50))
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Top,
                mouse_pass = false,
                Opacity = 0f
            };
            _button.SetAnimation(AnimationPresets.Opacity(action == null ? 0.5f : 1.0f, 0.2f));
            _button.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

            Label _label = LabelPresets.GetDefaultBoldCenter(name);
            _label.Color = LabelPresets.Color_gold;

            _button.TransferContent(_label);
            _label.ZoomFitMaxWidth(332);
            // _scale keeps the fitted zoom before Zoom_local is zeroed; e.g. a fitted 0.8 gives
            // 0.88 on hover and 0.72 on press.
            float _scale = _label.Zoom_local;
            _label.SetAnimation(AnimationPresets.Zoom(_label.Zoom_local, 0.2f));
            // The label starts at zoom 0 and grows to the fitted zoom in its open animation.
            _label.Zoom_local = 0f;
            _label.SetCloseAnimation(AnimationPresets.Zoom(0f, 0.2f));

            if (action == null)
            {
                _button.Mouse_visible = false;
                return _button;
            }

            _button.OnMouseEnter += delegate
            {
                Defaults.sound_button_enter.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(_scale * 1.1f, 0.15f));
            };

            _button.OnMousePress += delegate
            {
                Defaults.sound_button_press.PlayUI();
                _label.SetAnimation(AnimationPresets.Zoom(_scale * 0.9f, 0.15f));
                action();
            };

            _button.OnMouseLeave += delegate
            {
                _label.SetAnimation(AnimationPresets.Zoom(_scale, 0.15f));
            };

            _button.OnMouseRelease += delegate
            {
                _label.SetAnimation(AnimationPresets.Zoom(_scale * 1.1f, 0.15f));
            };

            return _button;
        }

        internal static IControl GetContactButtons()
        {
            const int width = 2;

            // No contact row is built when SteamManager.Steam_deck is set.
            if (SteamManager.Steam_deck) return null;

            // Two-column, one-row grid 80 tall, placed at -120 from the bottom: column 0 holds the
            // mail button, column 1 the chat link button.
            Grid _links = new Grid(new ContentRectangle(0, -120, 0f, 80), width, 1, SizeType.Fill)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Bottom
            };

            Button _mail = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_mail);
            _mail.OnButtonPress += delegate
            {
                OpenMail(_mail);
            };
            _links.Transfer(_mail, 0, 0);

            Button _discord = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_discord);
            _discord.OnButtonPress += OpenDiscord;
            _links.Transfer(_discord, 1, 0);

            return _links;
        }

        /// <summary>
        /// Tries to open a mail client through the shell and ignores any failure; the address is
        /// copied to the clipboard and a tooltip under parent says so in either case.
        /// </summary>
        static void OpenMail(IControl parent)
        {
            try
            {
                const string subject = "mailto:" + Email + "?subject=Feedback";
                Process.Start(new ProcessStartInfo(subject) { UseShellExecute = true });
            }
            catch { }

            Clipboard.SetText(Email, TextDataFormat.Text);
            TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetMainMenu("email_copied"));
        }

        /// <summary>
        /// Opens the invite link with the shell; any exception is ignored.
        /// </summary>
        static void OpenDiscord()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://discord.gg/DhMfR75CWx") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Opens the store page with the shell; any exception is ignored.
        /// </summary>
        static void OpenSteam()
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://store.steampowered.com/app/1612770/Sweet_Transit/") { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Centred gold label at size 14 showing Defaults.version, placed 70 up from the bottom.
        /// </summary>
        internal static Label GetVersionInfo()
        {
            Label _version = LabelPresets.GetDefaultCenter(Defaults.version.ToString(), 14);
            _version.vertical_alignment = VerticalAlignment.Bottom;
            _version.Location_local = new Vector2(0, -70);
            _version.Color = LabelPresets.Color_gold;
            return _version;
        }

        /// <summary>
        /// Restarts at once when Real_time_total is under 120 or under 10 past the last manual
        /// save, e.g. saved at 500 and now 505; otherwise a dialog on the tooltip layer offers
        /// restart or save and restart.
        /// </summary>
        void RestartPrompt()
        {
            if (Main.World.Real_time_total < 120 || Main.World.Real_time_total < Main.World.last_manaul_save + 10)
            {
                Restart();
                return;
            }

            IControl aknowledge = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("save_question"), Main.data.Localization.GetMainMenu("unsaved"), Restart, SaveAndRestart, Main.data.Localization.GetMainMenu("restart"), Main.data.Localization.GetMainMenu("save_restart"));
            Main.ui_tooltip.Transfer(aknowledge);
        }

        void SaveAndRestart()
        {
            SaveCurrentGame();
            Restart();
        }

        /// <summary>
        /// A tutorial or scenario restarts through its own MainMenu starter; any other game gets a
        /// new world from the stored settings string, or, when that is null or empty, from the
        /// first generator and rules with the same size and seed plus one.
        /// </summary>
        void Restart()
        {
            if (Main.World.Tutorial is BasicsTutorialSystem)
            {
                MainMenu.StartBasicsTutorial();

            }
            else if (Main.World.Tutorial is SignalsTutorialSystem signals)
            {
                MainMenu.StartSignalsTutorial(signals);
            }
            else if (Main.World.Tutorial is VillageTutorialSystem)
            {
                MainMenu.StartVillageBuildingTutorial();
            }
            else if (Main.World.Tutorial is ExpansionTutorialSystem)
            {
                MainMenu.StartExpansionTutorial();
            }
            else if (Main.World.Tutorial is ScenarioSystem scenario)
            {
                MainMenu.StartScenario(scenario.Entity);
            }
            else
            {
                // Captured before NewWorld so its position, zoom and rotation can be copied onto
                // the new world's camera.
                Camera camera = Main.World.camera;
                NewWorldSettings settings;

                if (Main.World.Settings == null || Main.World.Settings == "")
                {
                    ATGenerationEntity generator = Main.data.AdvancedTerrainGenerators[0];
                    settings = new NewWorldSettings(Main.data.GameRules[0], generator, Main.World.World_size_local.X, Main.World.World_size_local.Y, Main.World.seed + 1);
                }
                else
                {
                    settings = new NewWorldSettings(Main.World.Settings);
                }

                WorldMaker.NewWorld(settings, null);
                // The new world starts at time of day 0.35.
                Main.World.time.real_time_of_day = 0.35f;
                Main.World.camera.look_at_position = camera.look_at_position;
                Main.World.camera.Zoom = camera.Zoom;
                Main.World.camera.Rotation = camera.Rotation;
                GameWorldTransition.GetOpen();
            }
        }

        void Load()
        {
            // The child goes on the GUI layer, and AddChild registers it so Escape and the front
            // column rebuild follow it.
            ControlChild child = LoadSaveUI.GetLoad();
            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        void Save()
        {
            ControlChild child = LoadSaveUI.GetSave();
            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        void GetSettings()
        {
            ControlChild child = SettingsUI.Get();
            Main.ui_gui.Transfer(child.control);
            AddChild(child);
        }

        void ExitToMenuPrompt()
        {
            // Same age and recent-save check as RestartPrompt, leading to ExitToMenu or save and
            // exit.
            if (Main.World.Real_time_total < 120 || Main.World.Real_time_total < Main.World.last_manaul_save + 10)
            {
                ExitToMenu();
                return;
            }

            IControl aknowledge = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("save_question"), Main.data.Localization.GetMainMenu("unsaved"), ExitToMenu, SaveAndExitToMenu, Main.data.Localization.GetMainMenu("exit"), Main.data.Localization.GetMainMenu("save_exit"));
            Main.ui_tooltip.Transfer(aknowledge);
        }

        void SaveAndExitToMenu()
        {
            SaveCurrentGame();
            ExitToMenu();
        }

        void ExitToMenu()
        {
            Main.GoToMainMenu(MainMenu.State.Main);
        }

        void ExitPrompt()
        {
            // Same check again; the dialog offers quitting the game or saving first.
            if (Main.World.Real_time_total < 120 || Main.World.Real_time_total < Main.World.last_manaul_save + 10)
            {
                Exit();
                return;
            }

            IControl aknowledge = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("save_question"), Main.data.Localization.GetMainMenu("unsaved"), Exit, SaveAndExit, Main.data.Localization.GetMainMenu("exit_game"), Main.data.Localization.GetMainMenu("save_exit"));
            Main.ui_tooltip.Transfer(aknowledge);
        }

        void SaveAndExit()
        {
            SaveCurrentGame();
            Exit();
        }

        /// <summary>
        /// Shuts the whole game down through Main.main.Exit.
        /// </summary>
        internal static void Exit()
        {
            Main.main.Exit();
        }
    }
}
