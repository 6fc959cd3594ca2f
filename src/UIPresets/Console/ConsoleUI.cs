/*
 * A single draggable in-game console window that shows a scrolling list of output lines above a
 * one-line command input, together with several console commands that use it. ConsoleUI keeps one
 * static instance in main: Open builds it and hands its grid to the GUI, Close animates the grid
 * out and drops the reference, and Opened checks both. Text submitted with Enter goes into a
 * static history and then to InputParser through Parse, and commands answer through WriteLine,
 * which appends a line, animates out the oldest one past max_lines and recomputes scrolling. The
 * command classes toggle world flags, add wealth, evaluate formulas or render screenshots to
 * files, optionally once per built item.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Steamworks;
using STMG.Drawing;
using STMG.Drawing.FreeType;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.Helper;
using Sweet_Transit.World;
using System;

namespace Sweet_Transit.UIPresets.Console
{
    public class ConsoleUI
    {
        // fields

        private static ConsoleUI main;

        /// <summary>
        /// Text that was in the input before history browsing began, put back when Down moves past
        /// the newest entry.
        /// </summary>
        private string current;

        /// <summary>
        /// -1 means the input is not browsing history; otherwise this is an index into history.
        /// </summary>
        private int history_step = -1;

        private Grid main_grid;
        private FreeFontSystem font;

        private ScrollPresets scroll;
        private Stack lines;
        private TextBlock text_block;

        /// <summary>
        /// Distance from the grid's local origin to the mouse, in the parent's unzoomed
        /// coordinates, captured when a header drag starts.
        /// </summary>
        private Vector2 drag_offset;

        /// <summary>
        /// Static, so a newly built console opens where the last one was dragged.
        /// </summary>
        private static Vector2 last_position;

        /// <summary>
        /// Limit on stored output lines; once the count reaches it, each new line animates the
        /// oldest one out.
        /// </summary>
        public int max_lines = 200;

        // getters

        private static int Lines
        {
            // Number of visible output rows: Font_size (14) in compact UI, otherwise 20.
            get => Main.settings.compact_ui ? Font_size : 20;
        }

        /// <summary>
        /// For example 20 * 30 + 32 + 40 = 672 pixels normally, and 14 * 30 + 72 = 492 in compact
        /// UI.
        /// </summary>
        private static int Height => Lines * Line_height + Header_height + Input_height;

        /// <summary>
        /// Reports false during the closing animation, so Open can build a fresh console while the
        /// old one is still fading.
        /// </summary>
        public static bool Opened => main != null && main.main_grid.Ui != null && !main.main_grid.Closing;

        public IControl Main_control => main_grid;

        // constructor

        private ConsoleUI()
        {
            // Open returns main right after construction, so the static is set here before
            // anything else.
            main = this;

            // The font is loaded before any control is built, because GetInput and GetLabel both
            // use it; the same 'W' glyph later sizes the input's character limit.
            font = new FreeFontSystem(GameData.Loading.GetValidFile("Base\\Other\\FiraCode-Regular.ttf"), Font_size);
            font.mono_space = 'W';
            font.Load(Main.main.GraphicsDevice);

            // The grid must exist first since every later step transfers into it; GetHeader only
            // refers to text_block inside its handler, which runs after GetInput has set it.
            GetMainGrid();
            GetBack();
            GetBody();
            GetHeader();
            GetInput();

            // Keeps the whole window on screen whenever its size changes; releasing the header
            // invokes this handler too.
            main_grid.OnSizeChange += () => ControlPlacement.ClampToScreen(main_grid, Main.window.GWidth, Main.window.GHeight);

            WriteHelp();
        }

        // methods

        public static ConsoleUI Open()
        {
            if (!Opened)
            {
                // The constructor assigns main, so the return below yields the new instance, or
                // the existing one if already open.
                Main.ui_gui.Transfer(new ConsoleUI().main_grid);
            }
            return main;
        }

        public static void Close()
        {
            if (!Opened)
            {
                return;
            }

            // main is cleared at once, so Opened is false while the close animation plays; the
            // font is disposed through the grid's OnClose.
            main.main_grid.CloseWithAnimation();
            main = null;
        }

        public static void Toggle()
        {
            if (Opened)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public void WriteLine(string text)
        {
            // Once the count reaches max_lines, the oldest line is animated out before the new one
            // is added.
            if (lines.Count >= max_lines)
            {
                lines[0].CloseWithAnimation();
            }
            lines.Transfer(GetLine(text));

            // Offsets the list so its last line ends at the bottom of the visible area; with 25
            // lines and 20 rows this is (20 - 25) * 30 = -150, showing the newest line.
            // UpdateScroll keeps this value when lines overflow and resets it to zero otherwise.
            lines.Location_local = new Vector2(0, (Lines - lines.Count) * Line_height);

            UpdateScroll();
        }

        public void Clear()
        {
            lines.ClearWithAnimation();

            UpdateScroll();
        }

        public void Parse(string text)
        {
            // Null or empty input is ignored and never reaches the parser.
            if (text == null || text == "")
            {
                return;
            }
            InputParser.Parse(text, this);
        }

        public void WriteHelp()
        {
            WriteLine("Type \"help\" for command list.");
        }

        private void GetMainGrid()
        {
            // One column and three rows; the header and input rows get fixed pixel heights below,
            // and the middle output row takes what remains of Height.
            main_grid = new Grid(new ContentRectangle(last_position.X, last_position.Y, 900, Height), 1, 3, SizeType.Relative);
            main_grid.snaps_to_pixel = true;

            main_grid.SetRow(0, SizeType.Pixel, Header_height);
            main_grid.SetRow(2, SizeType.Pixel, Input_height);

            // position
            if (Main.settings.compact_ui)
            {
                // Compact UI anchors the window to the right edge, and GetHeader also disables
                // dragging there.
                main_grid.horizontal_alignment = HorizontalAlignment.Right;
            }

            // Pressing anywhere on the window raises it above other GUI windows.
            main_grid.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_grid);

            // The font belongs to this window and is released with it.
            main_grid.OnClose += () => font.Dispose();
        }

        private static readonly Color Color_top = new Color(45, 45, 45);

        private void GetBack()
        {
            var back = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            back.Color = Color_top;
            // Spans every row and column, giving the header colour behind the whole window.
            main_grid.Transfer(back, 0, 0, main_grid.Columns_count, main_grid.Rows_count);
        }

        private static readonly Color Color_body = new Color(15, 15, 15);

        private static readonly Color Color_text = new Color(245, 245, 245);

        private void GetBody()
        {
            // panel
            var main_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            // The middle mouse button is added so middle-button holds reach the scroll handlers;
            // scissors clip lines scrolled outside the panel.
            main_panel.Margin_local = new FloatSpace(4, 0);
            main_panel.Color = Color_body;
            main_panel.button |= MouseButton.Middle;
            main_panel.Use_scissors = true;
            main_grid.Transfer(main_panel, 0, 1, 1, 1);

            // scroll
            scroll = new ScrollPresets();
            scroll.SetVerticalScrollControls(GraphicsCollection.Panel_empty, 24, new FloatSpace(4), Color_text);
            scroll.wheel_scroll_sensitivity = 30;
            // The scroll bar starts hidden; UpdateScroll shows it only once lines overflow the
            // visible rows.
            scroll.HideScroll();
            main_panel.TransferContent(scroll.Main_control);

            // lines
            lines = new Stack(ContentRectangle.Zero);
            // Lines are right-aligned inside the list and drawn only where the parent covers them.
            lines.horizontal_alignment = HorizontalAlignment.Right;
            lines.button |= MouseButton.Middle;
            lines.Optimized = true;
            lines.draw_only_on_parent = true;

            scroll.SetContent(lines);

            // events

            main_panel.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            main_panel.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            lines.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            lines.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }

        private void GetInput()
        {
            // panel
            var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
            panel.Margin_local = new FloatSpace(4);
            panel.Color = Color_body;
            panel.Use_scissors = true;
            main_grid.Transfer(panel, 0, 2, 1, 1);

            // Two columns: the ">" prompt at auto width, and the text block in the relative column
            // that takes the remaining width.
            var grid_main = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Auto);
            grid_main.SetColumn(0, SizeType.Relative, 1);
            panel.TransferContent(grid_main);

            grid_main.Transfer(GetLabel(">"), 0, 0, 1, 1);

            text_block = new TextBlock(font);
            text_block.Margin_local = new FloatSpace(0, (20), Width, 20);
            text_block.vertical_alignment = VerticalAlignment.Center;
            // Caps input length at how many 'W' glyphs fit in 900 pixels; with an 8-pixel-wide
            // glyph this is 112 characters.
            text_block.character_limit = Width / font.Font.GetGlyph('W').Width;
            text_block.Color = Color_text;
            text_block.Selection_color = Color.Black;

            var selection = new ControlGraphics() { sprite = GraphicsCollection.Panel_empty, color = Color_text };
            var blinker = new ControlGraphics() { sprite = GraphicsCollection.Panel_empty, color = Color_text };
            text_block.selection = selection;
            text_block.blinker = blinker;

            // events

            text_block.OnMouseEnter += () => Main.pointer.Set(PointerControl.PointerType.Text);
            text_block.OnMouseLeave += () => Main.pointer.Set(PointerControl.PointerType.Default);

            grid_main.Transfer(text_block, 1, 0, 1, 1);

            // Focuses the input as soon as it is attached, so typing goes straight into the
            // console.
            text_block.OnUiAttach += () => Main.ui.Focus(text_block);

            text_block.OnUpdate += () =>
            {
                // Clears the input whenever its entire text is a single backtick.
                text_block.Text = text_block.Text == "`" ? "" : text_block.Text;
            };

            text_block.OnEnterPressed += () =>
            {
                // Whitespace-only input is neither stored in history nor parsed.
                if (text_block.Text.Trim() == "")
                {
                    return;
                }

                // History is recorded before parsing, so a command that fails or closes the
                // console still appears in history.
                history.Add(text_block.Text);
                Parse(text_block.Text);
                text_block.Text = "";
                // If the command closed the console or opened an acknowledge dialog, focus is not
                // taken back and the history position is left as it was.
                if (!Opened || AknowledgeUI.Created)
                {
                    return;
                }
                Main.ui.Focus(text_block);
                history_step = -1;
            };

            text_block.OnUpdate += () =>
            {
                // Arrow keys browse history only while the input has focus.
                if (Main.ui.Focused != text_block)
                {
                    return;
                }

                if (Main.keys.GetKey(Microsoft.Xna.Framework.Input.Keys.Up, KeyState.Click))
                {
                    if (history.Count == 0)
                    {
                        return;
                    }
                    // The first Up saves the typed text and jumps to the newest entry; later
                    // presses step back and stop at 0. With three entries: Up gives 2, then 1,
                    // then 0, then stays at 0.
                    if (history_step == -1)
                    {
                        current = text_block.Text;
                        history_step = history.Count - 1;
                    }
                    else if (history_step > 0)
                    {
                        history_step--;
                    }

                    text_block.Text = history[history_step];
                    // Places the caret at the end of the recalled text.
                    text_block.SelectText(text_block.Text.Length);
                }
                else if (Main.keys.GetKey(Microsoft.Xna.Framework.Input.Keys.Down, KeyState.Click))
                {
                    // Down does nothing unless browsing. From step 2 of three entries, step
                    // becomes 3, which is not below the count, so browsing ends and the saved text
                    // returns.
                    if (history_step == -1)
                    {
                        return;
                    }
                    history_step++;
                    if (history_step < history.Count)
                    {
                        text_block.Text = history[history_step];
                    }
                    else
                    {
                        history_step = -1;
                        text_block.Text = current;
                    }
                    text_block.SelectText(text_block.Text.Length);
                }
            };

            text_block.OnGetFocus += () =>
            {
                // Steam's floating single-line keyboard is shown over the input only when the last
                // input came from a gamepad.
                if (!Main.keys.Last_game_pad)
                {
                    return;
                }
                SteamUtils.ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine,
                    (int)text_block.Location.X,
                    (int)text_block.Location.Y,
                    (int)text_block.Size.X,
                    (int)text_block.Size.Y);
            };
        }

        private void GetHeader()
        {
            var back = new ControlContainer(ContentRectangle.Stretched);
            main_grid.Transfer(back, 0, 0, 1, 1);

            // Releasing the header re-runs the size-change handler, clamping the window on screen
            // after a drag, and returns focus to the input.
            back.OnMouseRelease += () =>
            {
                main_grid.OnSizeChange.Invoke();
                Main.ui.Focus(text_block);
            };

            if (Main.settings.compact_ui)
            {
                return; // no dragging
            }

            // Press records the grab point and each hold frame moves the window relative to it.
            back.OnMousePress += StartWindowDrag;
            back.OnMouseHold += WindowDrag;
        }

        private void StartWindowDrag()
        {
            var rect = main_grid.Parent.GetRectangleGlobal();
            // Converts the mouse into the parent's local space. Parent at (100, 0), zoom 2, mouse
            // at (500, 100), grid at (50, 20): (400, 100) / 2 - (50, 20) = (150, 30).
            drag_offset = ((main_grid.Ui.Mouse.Position.ToVector2() - rect.global.Location) / rect.global.zoom) - main_grid.Location_local;
        }

        private void WindowDrag()
        {
            var rect = main_grid.Parent.GetRectangleGlobal();
            // Same conversion minus the offset keeps the grab point under the cursor; continuing
            // the example, mouse at (600, 100) gives (250, 50) - (150, 30) = (100, 20), also kept
            // in last_position for the next console.
            var pos = ((main_grid.Ui.Mouse.Position.ToVector2() - rect.global.Location) / rect.global.zoom) - drag_offset;
            main_grid.Location_local = pos;
            last_position = pos;
        }

        private IControl GetLine(string text)
        {
            // Each output line is a fixed-height row that ignores the mouse, so hold and wheel
            // fall through to the list.
            var main = new ControlContainer(new ContentRectangle(0, 0, 0, Line_height));
            main.horizontal_alignment = HorizontalAlignment.Right;
            main.Mouse_visible = false;

            main.TransferContent(GetLabel(text));

            return main;
        }

        private Label GetLabel(string text)
        {
            return new Label(font) { Margin_local = new FloatSpace(4), Text = text, Color = Color_text, vertical_alignment = VerticalAlignment.Center };
        }

        private const int Line_height = 30;
        private const int Font_size = 14;
        private const int Header_height = 32;
        private const int Input_height = 40;
        private const int Width = 900;

        private void UpdateScroll()
        {
            // With more lines than rows, 40 lines and 20 rows give a max scroll of 600 and a thumb
            // of half the scroll area's height, never under 50 pixels.
            if (Lines < lines.Count)
            {
                var size = scroll.Main_control.Size_local.Y;
                scroll.SetVerticalMaxScroll((lines.Count - Lines) * Line_height);
                scroll.SetVerticalScrollSize((int)Math.Max(50, ((float)Lines / lines.Count) * size));
                scroll.ShowScroll();
                // Keeps the current scroll position unless it lies above the newest-line position,
                // in which case it snaps down to it.
                size = Math.Max(lines.Location_local.Y, (Lines - lines.Count) * Line_height);
                lines.Location_local = new Vector2(0, size);
            }
            else
            {
                // When everything fits, scrolling is disabled and the list sits at the top.
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();
                lines.Location_local = Vector2.Zero;
            }
        }

        /// <summary>
        /// Static, so entered commands persist across console instances for as long as the program
        /// runs.
        /// </summary>
        private static GrowArray<string> history = new GrowArray<string>(8);

        /// <summary>
        /// Registered command instances; each supplies a name, a cheat flag, argument parsing and
        /// short and full help text.
        /// </summary>
        internal static IConsoleCommand[] Commands = new IConsoleCommand[]
        {
            new CHelp(),
            new CClear(),

            new CCheats(),
            new CWealth(),
            new CWealthCap(),
            new CRCheats(),

            new CUpkeep(),
            new CFps(),
            new CZoom(),
            new CDefaults(),
            new CWorld(),
            new CScreenShot(),
            new CMap(),
            new CSegments(),
            new CLocalization(),
            new CAchievements(),
            new CAnim(),
            new CSum(),

            new CModifiers(),
        };
    }

    /// <summary>
    /// Toggles World.resource_cheats; with no argument it prints the current value, and more than
    /// one argument or an unknown value prints usage.
    /// </summary>
    class CRCheats : IConsoleCommand
    {
        public string Name => "rcheats";

        public bool Cheat => true;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length > 1)
            {
                GetFullInfo(console);
                return;
            }
            if (arguments.Length == 0)
            {
                console.WriteLine(Main.World.resource_cheats.ToString());
                return;
            }

            if (arguments[0] == "true")
            {
                Enable();
            }
            else if (arguments[0] == "false")
            {
                Disable();
            }
            else
            {
                GetFullInfo(console);
            }
        }

        private void Enable()
        {
            Main.World.resource_cheats = true;
            // Enabling also refills every train's fuel and recalculates its fuel change data;
            // disabling only clears the flag.
            Main.World.trains.Invoke(train =>
            {
                train.fuel.Fill();
                train.CalculateFuelChangeData();
            });
        }

        private void Disable()
        {
            Main.World.resource_cheats = false;
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            // pad_right pads the name so descriptions of all commands line up in one column.
            console.WriteLine(Name.PadRight(pad_right) + "Enabled or disabled fuel usage and build costs.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <true/false>");
        }
    }

    // screenshot

    public class CScreenShot : IConsoleCommand
    {
        public string Name => "sc";

        public bool Cheat => false;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length < 1)
            {
                GetFullInfo(console);
                return;
            }

            // The first argument is the file name inside the screenshot folder; the rest are
            // option pairs, and unset options default to the current view size, camera zoom, no
            // UI, and map view whenever the zoom is below the map threshold.
            var name = GetScreenshotDirectory() + arguments[0];
            var width = Main.game_view.Width;
            var height = Main.game_view.Height;
            var zoom = Main.World.camera.Zoom;
            var ui = false;
            var map = zoom < GameWorld.map_zoom_threshold;
            var auto = 0;

            // Options are read in flag/value pairs from index 1; a final flag without a value is
            // skipped. "sc shot -w 1920 -u true" sets width 1920 and UI on; sizes of 10 or less,
            // zoom of 0 or less and values other than true/false are ignored.
            for (int i = 1; i < arguments.Length - 1; i += 2)
            {
                if (arguments[i] == "-w")
                {
                    int val = EquationParser.GetInt(arguments[i + 1]);
                    if (val > 10)
                    {
                        width = val;
                    }
                }
                else if (arguments[i] == "-h")
                {
                    int val = EquationParser.GetInt(arguments[i + 1]);
                    if (val > 10)
                    {
                        height = val;
                    }
                }
                else if (arguments[i] == "-z")
                {
                    float val = EquationParser.GetFloat(arguments[i + 1]);
                    if (val > 0)
                    {
                        zoom = val;
                    }
                }
                else if (arguments[i] == "-u")
                {
                    if (arguments[i + 1] == "false")
                    {
                        ui = false;
                    }
                    else if (arguments[i + 1] == "true")
                    {
                        ui = true;
                    }
                }
                else if (arguments[i] == "-m")
                {
                    if (arguments[i + 1] == "false")
                    {
                        map = false;
                    }
                    else if (arguments[i + 1] == "true")
                    {
                        map = true;
                    }
                }
                else if (arguments[i] == "-a")
                {
                    auto = EquationParser.GetInt(arguments[i + 1]);
                }
            }

            if (auto > 0)
            {
                // Auto mode needs a '#' in the name, since CMap.GetFileName derives each file name
                // from this pattern and an id.
                if (name.Contains("#"))
                {
                    if (!name.EndsWith(".png"))
                    {
                        name += ".png";
                    }

                    int id = 0;
                    // Numbering starts at the first id whose file does not yet exist, so earlier
                    // screenshots are not overwritten.
                    while (System.IO.File.Exists(CMap.GetFileName(name, id)))
                    {
                        id++;
                    }

                    // Every automatic shot uses the camera position captured when the command ran.
                    var pos = Main.World.camera.look_at_position;

                    // Setting built to auto lets the first call pass its check and take a shot at
                    // once; on_build repeats the attempt, and because id is a captured local, its
                    // increments carry across calls.
                    Main.World.build_data.built = auto;
                    TrySaveScreenshot(name, width, height, zoom, ui, map, pos, auto, ref id);
                    Main.World.build_data.on_build = () => TrySaveScreenshot(name, width, height, zoom, ui, map, pos, auto, ref id);
                }
                else
                {
                    console.WriteLine("Name must contain # character.");
                }
            }
            else
            {
                SaveScreenshot(name, width, height, zoom, ui, map);
            }
        }

        private static void TrySaveScreenshot(string path, int width, int height, float zoom, bool ui, bool map, Vector3 pos, int count, ref int id)
        {
            // Shoots only once built has reached count, then resets the counter to zero.
            if (Main.World.build_data.built < count)
            {
                return;
            }
            Main.World.build_data.built = 0;

            // The camera is moved to the stored position just for this shot and restored right
            // after.
            var last = Main.World.camera.look_at_position;

            Main.World.camera.look_at_position = pos;
            SaveScreenshot(CMap.GetFileName(path, id), width, height, zoom, ui, map);
            Main.World.camera.look_at_position = last;

            id++;
        }

        /// <summary>
        /// Every global that the render changes is saved first and restored at the end, so the live
        /// view is left as it was.
        /// </summary>
        public static void GetAScreenshot(DrawTexture target, Camera camera, bool ui, bool map)
        {
            // save current state
            var map_zoom = Defaults.Map_zoom_threshold;
            var map_fade = Main.World.world_map_fade;
            var hud = Main.World.no_hud;
            var filter = Main.settings.filter;
            var camera_last = Main.World.camera;

            // get screenshot
            Main.World.camera = camera;
            Main.settings.filter = "None";
            Main.World.no_hud = !ui;

            // enable regular build view
            bool use_build = false;
            // Without UI, a special build view is turned off for the shot and turned back on
            // after.
            if (!ui && Main.World.Build_mode)
            {
                if (Main.World.build_data.use_build_view)
                {
                    Main.World.build_data.use_build_view = false;
                    Main.World.build_data.SetShaders();
                    use_build = true;
                }
            }

            // A threshold one above the camera zoom guarantees the map is drawn, after invalid map
            // parts are rerendered and background tasks are flushed; a threshold of 0 keeps the
            // map out.
            if (map)
            {
                Main.World.world_map.RerenderInvalid();
                Threading.ThreadWorker.Background_tasks.Flush();
                Defaults.map_zoom_threshold = camera.Zoom + 1;
                Main.World.world_map_fade = 1;
            }
            else
            {
                Defaults.map_zoom_threshold = 0;
                Main.World.world_map_fade = 0;
            }

            Main.batch_system.UpdateMatrix(target.Width, target.Height);
            Main.batch_system.Clear();
            Main.batch_system.SetUpDraw(null, null, Main.settings.World_sampler, null);

            Main.World.Draw(Main.batch_system, target, null);

            if (ui)
            {
                // The UI is laid out at target size, drawn with the cursor into the target, then
                // resized and updated back to the game view.
                Main.ui.SizeChange(new Point(target.Width, target.Height));
                Main.ui.Update(Main.mouse, new GameTime(), false);

                Main.main.GraphicsDevice.SetRenderTarget(target.Render_target);
                Main.batch_system.Clear();
                Main.batch_system.SetUpDraw(null, null, Main.settings.World_sampler, null);
                Main.batch_system.CalculateMetrics();
                Main.ui.Draw();
                Main.main.DrawCursor();

                Main.ui.SizeChange(new Point(Main.game_view.Width, Main.game_view.Height));
                Main.ui.Update(Main.mouse, new GameTime(), false);
            }

            // reset state
            Main.batch_system.UpdateMatrix(Main.game_view.Width, Main.game_view.Height);
            Main.batch_system.Clear();
            Main.main.GraphicsDevice.SetRenderTarget(null);

            Defaults.map_zoom_threshold = map_zoom;
            Main.World.world_map_fade = map_fade;
            Main.World.no_hud = hud;
            Main.settings.filter = filter;
            Main.World.camera = camera_last;

            if (use_build)
            {
                Main.World.build_data.use_build_view = true;
                Main.World.build_data.SetShaders();
            }
        }

        public static void SaveScreenshot(string path, int width, int height, float zoom, bool ui, bool map)
        {
            // Rejects the same sizes and zooms that the command's options ignore, so direct
            // callers get the same bounds.
            if (width <= 10 || height <= 10 || zoom <= 0)
            {
                return;
            }

            // get screenshot

            RenderTarget2D target;
            // The render target is created and drawn while holding a lock on the graphics device.
            lock (Main.graphics.GraphicsDevice)
            {
                target = new RenderTarget2D(Main.graphics.GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

                // Copies the current view position and rotation but uses the requested zoom,
                // fitted to the target size.
                var screenshot_cam = new Camera
                {
                    Zoom = zoom,
                    look_at_position = Main.World.camera.look_at_position,
                    Rotation = Main.World.camera.Rotation
                };
                screenshot_cam.UpdateSimple(new Vector2(target.Width, target.Height));

                GetAScreenshot(new DrawTexture(target), screenshot_cam, ui, map);
            }

            TextureData data = new TextureData(target);
            try
            {
                // .png and .jpg names keep their format; any other name gets ".png" appended. Save
                // exceptions are caught and ignored, and the data is disposed either way.
                if (path.EndsWith(".png"))
                {
                    data.SavePng(path);
                }
                else if (path.EndsWith(".jpg"))
                {
                    data.SaveJpeg(path);
                }
                else
                {
                    data.SavePng(path + ".png");
                }
            }
            catch
            {
            }
            data.Dispose();
        }

        public static string GetScreenshotDirectory()
        {
            // Folder under the app data path, created the first time it is needed.
            var path = Data.GetAppDataPath() + $"Screenshots{Data.Sp}";
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Creates a screenshot.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <name> <arguments>");

            console.WriteLine("  -w <value>     Width");
            console.WriteLine("  -h <value>     Height");
            console.WriteLine("  -z <value>     Zoom");
            console.WriteLine("  -u <value>     UI");
            console.WriteLine("  -m <value>     Map");
            console.WriteLine("  -a <value>     Auto for every built item");
        }
    }

    class CSegments : IConsoleCommand
    {
        public string Name => "segments";

        public bool Cheat => false;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // Same pattern as rcheats: no argument prints the flag, "true" or "false" sets it,
            // anything else prints usage.
            if (arguments.Length > 1)
            {
                GetFullInfo(console);
                return;
            }
            if (arguments.Length == 0)
            {
                console.WriteLine(World.User.RailsUser.Show_segments.ToString());
                return;
            }

            if (arguments[0] == "true")
            {
                World.User.RailsUser.Show_segments = true;
            }
            else if (arguments[0] == "false")
            {
                World.User.RailsUser.Show_segments = false;
            }
            else
            {
                GetFullInfo(console);
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Enabled or disabled signal segment visualization.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <true/false>");
        }
    }

    public class CSum : IConsoleCommand
    {
        public string Name => "sum";

        public bool Cheat => false;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            var solve = "";
            // Arguments are joined without separators, so "sum 2 + 3" and "sum 2+3" both evaluate
            // "2+3"; with no arguments an empty string is evaluated.
            for (int i = 0; i < arguments.Length; i++)
            {
                solve += arguments[i];
            }
            console.WriteLine("= " + EquationParser.GetFloat(solve).ToString());
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Calculates the given formula.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <formula> Calculates the given formula.");
        }
    }

    class CUpkeep : IConsoleCommand
    {
        public string Name => "upkeep";

        public bool Cheat => true;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            if (arguments.Length > 1)
            {
                GetFullInfo(console);
                return;
            }
            // No argument prints whether upkeep is enabled.
            if (arguments.Length == 0)
            {
                console.WriteLine(Main.World.upkeep.enabled.ToString());
                return;
            }

            if (arguments[0] == "true")
            {
                Main.World.upkeep.enabled = true;
            }
            else if (arguments[0] == "false")
            {
                Main.World.upkeep.enabled = false;
            }
            else
            {
                GetFullInfo(console);
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Enabled or disabled upkeep.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <true/false>");
        }
    }

    class CWealth : IConsoleCommand
    {
        public string Name => "wealth";

        public bool Cheat => true;

        public void Parse(ConsoleUI console, ReadOnlySpan<string> arguments)
        {
            // Exactly one amount is required; it is evaluated as an equation.
            if (arguments.Length != 1)
            {
                GetFullInfo(console);
                return;
            }

            int wealth = EquationParser.GetInt(arguments[0]);
            // Positive amounts are added; zero or negative amounts remove their negation, so
            // "wealth -500" removes 500.
            if (wealth > 0)
            {
                Main.World.wealth.Add(wealth);
            }
            else
            {
                Main.World.wealth.Remove(-wealth);
            }
        }

        public void GetInfo(ConsoleUI console, int pad_right)
        {
            console.WriteLine(Name.PadRight(pad_right) + "Adds wealth.");
        }

        public void GetFullInfo(ConsoleUI console)
        {
            console.WriteLine("Usage: \"" + Name + "\" <amount>");
        }
    }
}
