/*
 * Builds and runs the new-world screen: a draggable window over a live terrain preview. In it the
 * player sets seed, size, terrain offsets, generator sliders and difficulty values, all written
 * straight into one NewWorldSettings object. Every control reads and writes that object through
 * getter and setter delegates, so a replaced or changed settings object shows up on the controls'
 * next read. Terrain changes set settings.dirty, and the per-frame Update rebuilds the preview
 * only when the left mouse button is up. Layout is built top-down with a running float pos passed
 * by ref, each builder adding its own height. Pressing generate unhooks Update and passes the
 * settings to a background task that builds the world and switches the game state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.AdvancedTerrain;
using Sweet_Transit.GameData;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using System;
using System.Linq;
using Clipboard = System.Windows.Forms.Clipboard;
using TextDataFormat = System.Windows.Forms.TextDataFormat;
using KeyState = STMG.Utility.KeyState;

namespace Sweet_Transit.UIPresets.MainMenu
{
    /// <summary>
    /// Screen for configuring and previewing a new world before it is generated.
    /// </summary>
    public class NewGame
    {
        private const int Width = 550;
        private const int Header_height = 53;
        /// <summary>
        /// Equals 65535. Random seeds come from Random.Next(0, Max_seed), which excludes the upper
        /// bound, while the number field accepts values up to this limit.
        /// </summary>
        private const uint Max_seed = ushort.MaxValue;
        /// <summary>
        /// Per-instance cap on world width and length in chunks. It is Defaults.max_world_size but
        /// never above 512, and is set in the constructor.
        /// </summary>
        private readonly int Max_world_size;
        /// <summary>
        /// Written into the new world's real_time_of_day once the world is built. The land-problem
        /// checks also compare terrain shares against this same 0.35.
        /// </summary>
        public const float Time_of_day = 0.35f;
        private const int Margin = 16;

        public IControl Main_control => main_grid;
        private NewWorldSettings settings;
        private WorldPreviewMap preview;
        private Camera camera;
        private Grid main_grid;
        private Image trim;

        private ControlCollection body_collection;
        /// <summary>
        /// Number of children in body_collection that belong to the tab bar. PopulateTab closes
        /// only children from this index up, so the tabs survive a tab switch.
        /// </summary>
        private int body_items_lock;

        private Grid buttons_grid;
        private ControlCollection generator_settings;
        /// <summary>
        /// Vertical offset where the generator slider block begins. SetGenerator and PasteSettings
        /// rebuild that block from here without laying out the settings above it again.
        /// </summary>
        private float generator_pos;

        /// <summary>
        /// One collection per Tab value, indexed by the enum's integer. Child 0 is always the tab
        /// label, and any later children are the active-tab underline.
        /// </summary>
        private ControlCollection[] tabs;
        private IControl load_indicator_ui;
        /// <summary>
        /// Used first by the preview indicator. After generate is pressed it is replaced by the one
        /// WorldMaker.NewWorld reports progress into.
        /// </summary>
        private LoadInfo load_info;

        private Tab tab;
        /// <summary>
        /// Offset just below the tab bar, where PopulateTab starts laying out each tab's content.
        /// </summary>
        private float tab_pos;

        /// <summary>
        /// Build order matters: settings must exist before the preview and camera read its size,
        /// and main_grid must exist before GetBody and GetHeader transfer into it. The instance
        /// stays alive only through the event handlers it registers on the UI.
        /// </summary>
        private NewGame()
        {
            Max_world_size = Defaults.max_world_size;
            if (Defaults.max_world_size > 512)
            {
                Max_world_size = 512;
            }

            // The starting world is 64 by 64 chunks, using the first game rules and the first
            // terrain generator, with a seed from 0 to 65534.
            Random rng = new();
            settings = new(Main.data.GameRules[0], Main.data.AdvancedTerrainGenerators[0],
                64, 64, (uint)rng.Next(0, (int)Max_seed));
            // The generator is reset before GetGeneratorSettings reads its properties into
            // sliders.
            settings.Generator.Reset();
            // Sized from the enum, so each Tab value gets a slot, which GetTabButton fills.
            tabs = new ControlCollection[typeof(Tab).GetEnumValues().Length];

            GetPreview();
            GetMainControl();
            GetBody();
            GetHeader();
            GetLoadIndicator();
        }

        /// <summary>
        /// Sets the game state before constructing the screen, so its controls are created while
        /// the state is already NewGame. Nothing keeps the constructed instance.
        /// </summary>
        public static void Open()
        {
            Main.game_state = GameState.NewGame;
            new NewGame();
            Defaults.sound_open_ui_soft.PlayUI();
        }

        private void OnWindowSizeChange()
        {
            // Keeps the preview camera's projection matched to the window after a resize.
            camera.SetMatrix(new Vector2(Main.window.GWidth, Main.window.GHeight));
        }

        private void Update()
        {
            // Once the window is closing, everything on main_grid.OnUpdate is cleared, including
            // this handler, so later frames no longer touch the settings or preview.
            if (main_grid.Closing)
            {
                main_grid.OnUpdate.Clear();
                return;
            }
            // Escape returns to the main menu and unhooks the per-frame handlers the same way.
            if (Main.keys.Escape(KeyState.Click))
            {
                Main.GoToMainMenu();
                main_grid.OnUpdate.Clear();
                return;
            }

            // The dirty flag is acted on only while the left button is up. Dragging a slider
            // therefore waits for release before the preview regenerates, instead of rebuilding on
            // every frame of the drag.
            if (Main.mouse.left == KeyState.Up && settings.dirty)
            {
                preview.Regenerate(settings);
            }

            // Publishes the pending world size in world units, as chunk count times
            // Chunk.chunk_size; 64 chunks become 64 * chunk_size.
            WorldChunkHandler.New_world_width = settings.Width * Chunk.chunk_size;
            WorldChunkHandler.New_world_length = settings.Length * Chunk.chunk_size;

            // Mouse world positions are refreshed against the preview camera. Then the camera
            // advances by the last frame time at the current window size.
            Main.mouse.GetWorldPositions(camera);
            camera.Update(Main.Last_time, new Vector2(Main.window.GWidth, Main.window.GHeight));


            // Only the fractional part of preview.progress goes to the indicator, so a progress of
            // 2.4 shows as 40 percent done.
            if (preview.Working)
            {
                load_indicator_ui.Opacity = 1f;
                load_info.SetProgressDone(preview.progress % 1f);
            }
            else
            {
                load_indicator_ui.Opacity = 0f;
            }
        }

        /// <summary>
        /// Unhooks Update first, so the preview no longer regenerates or drives the old indicator.
        /// It then covers the screen with a dark fading panel holding a new loading indicator and
        /// queues the world build on the background worker. The generator_settings and load_info
        /// fields are reused for this overlay, so they stop pointing at the slider block and the
        /// preview's progress.
        /// </summary>
        private void CreateNewGame()
        {
            main_grid.OnUpdate.Clear();
            generator_settings = new(ContentRectangle.Stretched);
            generator_settings.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.4f));

            // The overlay goes into the tooltip layer, which CreateNewGameBackground later moves
            // to the top before closing it.
            Main.ui_tooltip.Transfer(generator_settings);

            Image back = new(ContentRectangle.Stretched, GraphicsCollection.Panel_empty)
            {
                Color = new Color(15, 15, 15),
                Opacity = 0f
            };
            // The background fades from fully transparent to opaque over 0.2 seconds.
            back.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));

            generator_settings.Transfer(back);

            load_info = new();
            load_indicator_ui = LoadingUI.GetIndicator(GraphicsCollection.Loading_back, GraphicsCollection.Loading_front, generator_settings, load_info);
            load_indicator_ui.ClearAnimation();

            // The build is queued on ThreadWorker and started with Run, so CreateNewGameBackground
            // runs off the frame that pressed the button.
            ThreadWorker.Background_tasks.Add(CreateNewGameBackground, true);
            ThreadWorker.Run();
        }

        /// <summary>
        /// Runs as a background task. It builds the world from the settings while reporting into
        /// load_info, then sets the time of day, enters InGame, opens the world transition and
        /// fades the overlay out over 0.4 seconds.
        /// </summary>
        private void CreateNewGameBackground()
        {
            // The generator is unloaded before the build only when settings.dirty is still set.
            // Otherwise it is passed to NewWorld as the preview left it.
            if (settings.dirty)
            {
                settings.Generator.Unload();
            }
            WorldMaker.NewWorld(settings, load_info);

            // Each new world starts at the fixed 0.35 time of day.
            Main.World.time.real_time_of_day = Time_of_day;
            Main.game_state = GameState.InGame;
            GameWorldTransition.GetOpen();
            Main.ui_tooltip.MoveToTop(generator_settings);
            generator_settings.CloseWithAnimation();
        }


        /// <summary>
        /// The camera starts centred on the world: for 64 by 64 chunks, look_at_position is (32, 0,
        /// 32) times chunk_size. Zoom starts at one sixth of the minimum clamp taken from
        /// Defaults.Map_zoom_threshold.
        /// </summary>
        private void GetPreview()
        {
            camera = new(new(Main.window.GWidth, Main.window.GHeight))
            {
                look_at_position = new Vector3(settings.Width, 0, settings.Length) * Chunk.chunk_size / 2f
            };
            preview = new(settings, camera);

            //set camera
            camera.zoom_min_clamp = Defaults.Map_zoom_threshold;
            camera.Zoom = camera.zoom_min_clamp / 6f;

            // The preview image is transferred into ui_gui before main_grid, which GetMainControl
            // adds next.
            Image image = new(preview);
            Main.ui_gui.Transfer(image);
        }

        /// <summary>
        /// One column and two relative rows. Row 0 becomes the fixed 53-pixel header, and the metal
        /// background spans from row 1 to the last row.
        /// </summary>
        private void GetMainControl()
        {
            main_grid = new(ContentRectangle.Zero, 1, 2, SizeType.Relative);
            // Window resizes refresh the camera matrix, and Update runs every frame for as long as
            // it stays hooked here.
            main_grid.OnSizeChange += OnWindowSizeChange;
            main_grid.OnUpdate += Update;
            Main.ui_gui.Transfer(main_grid);

            main_grid.SetRow(0, SizeType.Pixel, Header_height);

            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background)
            {
                use_multi_texture = true,
            };
            main_grid.Transfer(panel, 0, 1, 1, main_grid.Rows_count - 1);
        }

        /// <summary>
        /// The header panel is also the drag handle. Pressing records the grab offset, holding
        /// moves the window, and releasing clamps it back onto the preferred back buffer size.
        /// </summary>
        private void GetHeader()
        {
            //back panel
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header)
            {
                use_multi_texture = true,
            };
            main_grid.Transfer(panel, 0, 0, 1, 1);

            ControlCollection collection = new(ContentRectangle.Stretched);
            panel.TransferContent(collection);

            //menu
            Label heading = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetMainMenu("world_generation"), 20);
            heading.Color = LabelPresets.Color_gold;
            collection.Transfer(heading);

            //drag
            panel.OnMousePress += StartWindowDrag;
            panel.OnMouseHold += WindowDrag;
            panel.OnMouseRelease += () => ControlPlacement.ClampToScreen(main_grid, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
        }

        /// <summary>
        /// Indicator for preview regeneration, placed in ui_gui. Update sets its opacity to 1 while
        /// preview.Working is true and to 0 otherwise.
        /// </summary>
        private void GetLoadIndicator()
        {
            load_info = new LoadInfo();
            load_indicator_ui = LoadingUI.GetIndicator(GraphicsCollection.Loading_back, GraphicsCollection.Loading_front,
                Main.ui_gui, load_info);
            load_indicator_ui.ClearAnimation();
        }

        /// <summary>
        /// Set window drag.
        /// </summary>
        private void StartWindowDrag()
        {
            // The grab offset is the mouse position minus the parent's global origin and the
            // window's Location. WindowDrag uses it to keep the grabbed point under the cursor.
            var cr = Main_control.Parent.GetRectangleGlobal();
            drag_offset = Main_control.Ui.Mouse.Position.ToVector2() - cr.global.Location - Main_control.Location;
        }

        /// <summary>
        /// Keep window in positon regardless of resize or anchor movement.
        /// </summary>
        private void WindowDrag()
        {
            var cr = Main_control.Parent.GetRectangleGlobal();
            // Applies the offset from StartWindowDrag. If the mouse has moved 10 pixels right
            // since the press, the local location also moves 10 pixels right, however the parent
            // has moved.
            Vector2 target = Main_control.Ui.Mouse.Position.ToVector2() - cr.global.Location - drag_offset;
            Main_control.Location_local = target;
        }

        /// <summary>
        /// Builds the tab bar, records how many children it added, fills the active tab and adds
        /// the trim. It then sizes the window to the content height plus the 53-pixel header. On a
        /// repeat call the existing collection is emptied with an animation instead of being
        /// recreated.
        /// </summary>
        private void GetBody()
        {
            //stop if exist
            if (body_collection == null)
            {
                body_collection = new(ContentRectangle.Stretched);
                main_grid.Transfer(body_collection, 0, 1, 1, 1);
            }
            else
            {
                body_collection.ClearWithAnimation();
            }

            float pos = 0f;
            GetTabs(body_collection, ref pos);
            // Everything added up to here belongs to the tab bar, and PopulateTab leaves indices
            // below this count alone.
            body_items_lock = body_collection.Count;

            tab_pos = pos;
            pos = PopulateTab();

            //back
            trim = new(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            // On the first build the trim is added after the content. Later rebuilds in
            // PopulateTab move it back above the new content.
            body_collection.Transfer(trim);

            //transition in from the left
            if (main_grid.Size_local.X > 0)
            {
                main_grid.Size_local = new(Width, pos + Header_height);
            }
            else
            {
                ContentRectangle c1 = new(-570, 50, Width, pos + Header_height);
                c1.absolute_position = true;
                ContentRectangle c0 = c1;
                c0.local.x = 0;
                main_grid.SetRectangle(c1);
                main_grid.SetAnimation(AnimationPresets.Bounds(c0, 0.08f, Keyframe.EaseIn));
                main_grid.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.1f, Keyframe.EaseIn));
            }
        }

        /// <summary>
        /// Set by StartWindowDrag on press and read by WindowDrag while the header is held.
        /// </summary>
        private Vector2 drag_offset;

        /// <summary>
        /// Closes all content below the tab bar except the trim and lays out the current tab from
        /// tab_pos downward. It returns the bottom offset, which callers add to the header height
        /// to size the window.
        /// </summary>
        private float PopulateTab()
        {
            float pos = tab_pos;

            //clear everything except tabs
            for (int i = body_collection.Count - 1; i >= body_items_lock; i--)
            {
                if (body_collection[i] != trim)
                {
                    body_collection[i].CloseWithAnimation();
                }
            }

            // The old buttons close with the rest, so GetGeneratorSettings does not move them
            // and add their height again.
            buttons_grid = null;

            // World tab: a curved dark panel behind seed, size, terrain sliders and the generator
            // choice, followed by the generator's own sliders and the buttons.
            if (tab == Tab.World)
            {
                //back panel
                Panel panel = new(GraphicsCollection.Panel_dark_grey_curve)
                {
                    horizontal_alignment = HorizontalAlignment.Stretch,
                    use_multi_texture = true,
                    Mouse_visible = false,
                    Margin_local = new(0, pos, 0, 0)
                };
                body_collection.Transfer(panel);

                //categories
                GetMainSettings(body_collection, ref pos);
                GetGeneralSettings(body_collection, ref pos);

                // The panel's height is known only after its rows are placed. 32 pixels of padding
                // are added, the height is measured from the panel's top margin, and another 32
                // pixels separate it from the generator block.
                pos += Margin * 2;
                panel.Size_local = new(0, pos - panel.Margin_local.top);
                pos += Margin * 2;

                GetGeneratorSettings(body_collection, ref pos);
                GetButtons(body_collection, ref pos);
            }
            else
            {
                // Difficulty tab: preset and achievement status, rules and cost sliders, deposit
                // sliders, then the same buttons.
                GetDifficulty(body_collection, ref pos);
                GetSliders(body_collection, ref pos);
                GetDeposits(body_collection, ref pos);
                GetButtons(body_collection, ref pos);
            }


            // The trim is moved above the freshly added content each time. On the very first call
            // it does not exist yet, and GetBody adds it afterward.
            if (trim != null) body_collection.MoveToTop(trim);

            return pos;
        }

        /// <summary>
        /// Two equal columns, one per tab, over a 60-pixel bar. pos advances by 80, so a 20-pixel
        /// gap follows the bar.
        /// </summary>
        private void GetTabs(ControlCollection collection, ref float pos)
        {
            Grid grid = new(new ContentRectangle(0, pos, 0, 60), 2, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            collection.Transfer(grid);

            //back
            Panel back = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true,
            };
            grid.Transfer(back, 0, 0, grid.Columns_count, grid.Rows_count);

            // Column order follows the Tab values, the same order SetTab uses to index tabs.
            grid.Transfer(GetTabButton(Tab.World), 0, 0, 1, 1);
            grid.Transfer(GetTabButton(Tab.Difficulty), 1, 0, 1, 1);

            pos += 80;
        }

        //categories
        private void GetMainSettings(ControlCollection collection, ref float pos)
        {
            // The seed grid comes first, then the size grid, each advancing pos by its total
            // height.
            collection.Transfer(GetSeed(ref pos));
            collection.Transfer(GetSize(ref pos));
        }

        /// <summary>
        /// The land-problem icon takes pos by value and sits above the water row without using
        /// height. The water and mountain sliders follow, then 16 pixels and the generator
        /// dropdown.
        /// </summary>
        private void GetGeneralSettings(ControlCollection collection, ref float pos)
        {
            //special terrain stuff
            collection.Transfer(GetLandProblems(pos));
            collection.Transfer(GetWater(ref pos));
            collection.Transfer(GetMountains(ref pos));

            pos += Margin;

            //generation type
            collection.Transfer(GetGenerator(ref pos));
        }

        /// <summary>
        /// Replaces the generator slider block at pos with one slider per property group of the
        /// current generator. Rows are laid out inside the block from 0, and pos is then rebuilt as
        /// the block's start plus its total height. On later calls the existing buttons move below
        /// the new block and the window height is updated. During PopulateTab the buttons are added
        /// afterward, so the method returns before that step.
        /// </summary>
        private void GetGeneratorSettings(ControlCollection collection, ref float pos)
        {
            generator_pos = pos;
            generator_settings?.CloseWithAnimation();
            // The initial height of 400 is replaced below by the measured height of the rows.
            generator_settings = new(new(0, pos, 0, 400));
            generator_settings.horizontal_alignment = HorizontalAlignment.Stretch;
            collection.Transfer(generator_settings);
            pos = 0f;

            var groups = settings.Generator.GetProperties();
            for (int i = 0; i < groups.Length; i++)
            {
                // property_group is declared inside the loop body, so each lambda captures its own
                // group. Only the first item of every group sets the slider's range and value.
                CustomPropertyGroup property_group = groups[i];
                generator_settings.Transfer(GetSlider(property_group.Translated_name, ref pos,
                    property_group.Items[0].Min, property_group.Items[0].Max,
                    () => property_group.Items[0].Value, (float value) => { SetCustomProperty(property_group, value); },
                    property_group.Tooltip));
            }

            pos += Margin;
            generator_settings.Size_local = new Vector2(0, pos);
            pos = generator_pos + generator_settings.Size_local_total.Y;

            if (buttons_grid == null)
            {
                return;
            }

            buttons_grid.Location_local = new(0, pos);
            pos += buttons_grid.Size_local_total.Y;
            main_grid.Size_local = new(Width, pos + Header_height);
        }

        /// <summary>
        /// Shortens set code and makes generator function nicely.
        /// </summary>
        private void SetCustomProperty(CustomPropertyGroup property, float value)
        {
            // An unchanged value is ignored, so a slider sending the same value again does not
            // mark the settings dirty and cause a preview rebuild.
            if (property.Items[0].Value == value)
                return;
            property.Set(value);
            settings.dirty = true;
        }

        //create
        private void GetButtons(ControlCollection collection, ref float pos)
        {
            // A 50-pixel row with go back on the left and generate on the right over a shared
            // panel. pos grows by the row height before the transfer.
            buttons_grid = new(new ContentRectangle(0, pos, 0, 50), 2, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            pos += buttons_grid.Size_local.Y;
            collection.Transfer(buttons_grid);

            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true,
            };
            buttons_grid.Transfer(panel, 0, 0, 2, 1);

            Button back = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("go_back"));
            back.OnButtonPress += () => Main.GoToMainMenu();

            Button create = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetMainMenu("generate"));
            create.OnButtonPress += CreateNewGame;

            buttons_grid.Transfer(back, 0, 0, 1, 1);
            buttons_grid.Transfer(create, 1, 0, 1, 1);
        }

        //size categories
        private IControl GetSeed(ref float pos)
        {
            // Two 50-pixel rows in three columns: a ratio label column, the value column, and a
            // 66-pixel column (50 plus Margin) for the randomize icon. Copy and paste share row 1
            // across columns 1 and 2.
            Grid grid = new(new ContentRectangle(0, pos, 0, 2 * 50), 3, 2, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                Margin_local = new(Margin),
            };
            grid.SetColumn(0, SizeType.Ratio, 1);
            grid.SetColumn(2, SizeType.Pixel, 50 + Margin);

            Label seed = LabelPresets.GetDefault(Main.data.Localization.GetMainMenu("seed"));
            seed.vertical_alignment = VerticalAlignment.Centre;
            seed.Margin_local = new(Margin);
            seed.Color = LabelPresets.Color_silver;
            grid.Transfer(seed, 0, 0, 1, 1);

            Image background = new(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            grid.Transfer(background, 1, 0, 1, 1);

            // The number field accepts 0 to 65535 and casts the typed value to uint before
            // SetSeed.
            NumberBlock number = TextBlockPresets.GetNumber(0, Max_seed, () => settings.Seed, (float value) => settings.SetSeed((uint)value));
            number.vertical_alignment = VerticalAlignment.Stretch;
            number.horizontal_alignment = HorizontalAlignment.Stretch;
            number.Margin_local = new(Margin, 0);
            grid.Transfer(number, 1, 0, 1, 1);

            Button random = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_randomize);
            // A new Random is created on each press, and the seed lands in 0 to 65534.
            random.OnButtonPress += () => settings.SetSeed((uint)new Random().Next(0, (int)Max_seed));
            grid.Transfer(random, 2, 0, 1, 1);

            Label settings_label = LabelPresets.GetDefault(Main.data.Localization.GetMainMenu("settings"));
            settings_label.vertical_alignment = VerticalAlignment.Centre;
            settings_label.Margin_local = new(Margin);
            settings_label.Color = LabelPresets.Color_silver;
            grid.Transfer(settings_label, 0, 1, 1, 1);

            Grid sub_grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            grid.Transfer(sub_grid, 1, 1, grid.Columns_count - 1, 1);

            Button copy = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("copy"));
            copy.OnButtonPress += CopySettings;
            sub_grid.Transfer(copy, 0, 0, 1, 1);

            Button paste = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("paste"));
            paste.OnButtonPress += PasteSettings;
            sub_grid.Transfer(paste, 1, 0, 1, 1);

            pos += grid.Size_local_total.Y;
            return grid;
        }

        /// <summary>
        /// Puts the code from settings.GetCode on the clipboard as Unicode text. Any exception from
        /// that call is caught, and nothing else happens.
        /// </summary>
        private void CopySettings()
        {
            try
            {
                Clipboard.SetText(settings.GetCode(), TextDataFormat.UnicodeText);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds a whole new settings object from the clipboard text. If reading the clipboard or
        /// the constructor throws, the current settings stay and nothing is rebuilt.
        /// </summary>
        private void PasteSettings()
        {
            try
            {
                NewWorldSettings new_settings = new(Clipboard.GetText(TextDataFormat.UnicodeText));
                // Every control reads settings through lambdas, so swapping the field is enough
                // for them to show the pasted values. Only the generator block must be rebuilt,
                // because its slider count depends on the generator.
                settings = new_settings;
            }
            catch
            {
                return;
            }

            float pos = generator_pos;
            GetGeneratorSettings(body_collection, ref pos);
            // Marking the settings dirty makes Update regenerate the preview on the next frame in
            // which the left button is up.
            settings.dirty = true;
            // The pasted world may be smaller, so the preview looks at its centre again.
            camera.look_at_position = new Vector3(settings.Width, 0, settings.Length) * Chunk.chunk_size / 2f;
        }

        /// <summary>
        /// A 90-pixel grid. Row 0 holds the width field, an x and the length field. Row 1 holds the
        /// width slider, lock button and length slider. Row 2 holds the size category, refreshed
        /// every frame. The middle column is 30 percent wide.
        /// </summary>
        private IControl GetSize(ref float pos)
        {
            Grid grid = new(new ContentRectangle(0, pos, 0, 360 / 4), 3, 3, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                Margin_local = new(Margin),
            };
            grid.SetColumn(1, SizeType.Relative, 0.3f);
            grid.SetRow(2, SizeType.Relative, 0.8f);

            Label label = LabelPresets.GetDefaultCenter("x");
            label.Color = LabelPresets.Color_silver;
            grid.Transfer(label, 1, 0, 1, 1);

            Label _label_size = LabelPresets.GetDefaultCenter(GetSizeText());
            _label_size.Color = LabelPresets.Color_silver;
            grid.Transfer(_label_size, 1, 2, 1, 1);

            var lock_button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_lock);
            var icon = (Image)lock_button.Content;
            // Toggles square sizing. When locking, length is copied from width so the two start
            // equal.
            lock_button.OnButtonPress += () =>
            {
                settings.square_size = !settings.square_size;
                if (settings.square_size)
                {
                    icon.Graphics = GraphicsCollection.Icon_lock;
                    settings.SetLength(settings.Width);
                }
                else
                {
                    icon.Graphics = GraphicsCollection.Icon_unlock;
                }
            };
            grid.Transfer(lock_button, 1, 1, 1, 1);

            _label_size.OnUpdate += () =>
            {
                _label_size.Text = GetSizeText();
            };

            //x axis
            var width_block = TextBlockPresets.GetNumber(1, Max_world_size, () => settings.Width, (int value) => SetWidth(value));
            width_block.horizontal_alignment = HorizontalAlignment.Right;
            width_block.Margin_local = new(Margin, 0);
            width_block.vertical_alignment = VerticalAlignment.Stretch;

            grid.Transfer(width_block, 0, 0, 1, 1);
            // The field and slider both go through SetWidth, range 1 to Max_world_size, so the
            // camera stays on the same relative spot.
            var width_slider = SliderPresets.GetHorizontal(1, Max_world_size, () => settings.Width, (int value) => SetWidth(value));
            grid.Transfer(width_slider, 0, 1, 1, 1);

            //y axis
            var length_block = TextBlockPresets.GetNumber(1, Max_world_size, () => settings.Length, (int value) => SetLength(value));
            length_block.horizontal_alignment = HorizontalAlignment.Left;
            length_block.Margin_local = new(Margin, 0);
            length_block.vertical_alignment = VerticalAlignment.Stretch;

            grid.Transfer(length_block, 2, 0, 1, 1);
            var length_slider = SliderPresets.GetHorizontal(1, Max_world_size, () => settings.Length, (int value) => SetLength(value));
            grid.Transfer(length_slider, 2, 1, 1, 1);

            // Checked every frame. When Can_control_size is false, the size inputs dim to half
            // opacity and stop taking the mouse, and the lock button is disabled.
            lock_button.OnUpdate += () =>
            {
                if (settings.Can_control_size)
                {
                    lock_button.Enabled = true;
                    width_block.Opacity = 1;
                    width_slider.Opacity = 1;
                    width_block.Mouse_visible = true;
                    width_slider.Mouse_visible = true;

                    length_block.Opacity = 1;
                    length_slider.Opacity = 1;
                    length_block.Mouse_visible = true;
                    length_slider.Mouse_visible = true;
                }
                else
                {
                    lock_button.Enabled = false;
                    width_block.Opacity = 0.5f;
                    width_slider.Opacity = 0.5f;
                    width_block.Mouse_visible = false;
                    width_slider.Mouse_visible = false;

                    length_block.Opacity = 0.5f;
                    length_slider.Opacity = 0.5f;
                    length_block.Mouse_visible = false;
                    length_slider.Mouse_visible = false;
                }
            };

            pos += grid.Size_local_total.Y;
            return grid;
        }

        /// <summary>
        /// Keep world centered.
        /// </summary>
        private void SetWidth(int value)
        {
            // Clamps to 1 through Max_world_size, then rescales the camera target so it keeps its
            // fraction of the world. Example: with width 64 and look-at X at 32 chunk_size units,
            // dividing gives 0.5; after the width becomes 100, X becomes 50 chunk_size units,
            // still the centre. Both axes are rescaled, so the fraction holds whichever dimension
            // SetWidth changes.
            value = Math.Clamp(value, 1, Max_world_size);

            Vector3 pos = camera.look_at_position;
            pos.X /= settings.Width;
            pos.Z /= settings.Length;
            settings.SetWidth(value);

            pos.X *= settings.Width;
            pos.Z *= settings.Length;
            camera.look_at_position = pos;
        }

        /// <summary>
        /// Keep world centered.
        /// </summary>
        private void SetLength(int value)
        {
            // Same proportional recentring as SetWidth, driven by the length value.
            value = Math.Clamp(value, 1, Max_world_size);

            Vector3 pos = camera.look_at_position;
            pos.X /= settings.Width;
            pos.Z /= settings.Length;
            settings.SetLength(value);

            pos.X *= settings.Width;
            pos.Z *= settings.Length;
            camera.look_at_position = pos;
        }

        //world categories
        private string GetSizeText()
        {
            // The category comes from the area in chunks: below 100 tiny, below 625 small, below
            // 2500 average, below 6400 big, otherwise huge. The starting 64 by 64 is 4096, so big;
            // 80 by 80 is 6400, so huge.
            int size = settings.Width * settings.Length;
            if (size < 100)
            {
                return Main.data.Localization.GetMainMenu("tiny");
            }
            if (size < 625)
            {
                return Main.data.Localization.GetMainMenu("small");
            }
            if (size < 2500)
            {
                return Main.data.Localization.GetMainMenu("average");
            }
            if (size < 6400)
            {
                return Main.data.Localization.GetMainMenu("big");
            }
            return Main.data.Localization.GetMainMenu("huge");
        }

        private IControl GetWater(ref float pos)
        {
            // Water offset slider from -0.5 to 0.5 in twentieths through GetSlider.
            return GetSlider(Main.data.Localization.GetMainMenu("water"), ref pos, -0.5f, 0.5f, GetWater, SetWater, Main.data.Localization.GetMainMenu("water_info"));
        }

        private float GetWater()
        {
            return settings.Water_offset;
        }

        private void SetWater(float value)
        {
            settings.SetWater(value);
        }

        private IControl GetMountains(ref float pos)
        {
            // Mountain offset slider over the same -0.5 to 0.5 range and steps as water.
            return GetSlider(Main.data.Localization.GetMainMenu("mountains"), ref pos, -0.5f, 0.5f, GetMountains, SetMountains, Main.data.Localization.GetMainMenu("mountains_info"));
        }

        private float GetMountains()
        {
            return settings.Mountains_offset;
        }

        private void SetMountains(float value)
        {
            settings.SetMountain(value);
        }

        private IControl GetGameRules(ref float pos)
        {
            // Option ids are positions in Main.data.GameRules, which SetGameRules uses to index
            // back.
            IdItem[] items = new IdItem[Main.data.GameRules.Length];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new(i, Main.data.GameRules[i].Translated_name);
            }
            return GetDropdown(Main.data.Localization.GetMainMenu("game_rules"), ref pos, GetGameRules, SetGameRules, items);
        }

        /// <summary>
        /// Finds the current rules by reference and falls back to index 0 when none match.
        /// </summary>
        private int GetGameRules()
        {
            for (int i = 0; i < Main.data.GameRules.Length; i++)
            {
                if (Main.data.GameRules[i] == settings.Game_rules)
                {
                    return i;
                }
            }
            return 0;
        }

        private void SetGameRules(IdItem item)
        {
            settings.SetGameRules(Main.data.GameRules[item.id]);
        }

        private IControl GetGenerator(ref float pos)
        {
            // The getter returns settings.Generator.Local_id, and GetDropdown uses it as an index
            // into items. Local_id must therefore equal the generator's position in
            // AdvancedTerrainGenerators.
            IdItem[] items = new IdItem[Main.data.AdvancedTerrainGenerators.Length];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new(i, Main.data.AdvancedTerrainGenerators[i].Translated_name);
            }
            return GetDropdown(Main.data.Localization.GetMainMenu("generator"), ref pos, () => settings.Generator.Local_id, SetGenerator, items);
        }

        private void SetGenerator(IdItem item)
        {
            // After switching, the generator's properties are reset and the slider block is
            // rebuilt from generator_pos, which also moves the buttons and resizes the window.
            settings.SetGenerator(Main.data.AdvancedTerrainGenerators[item.id]);
            settings.Generator.Reset();

            float pos = generator_pos;
            GetGeneratorSettings(body_collection, ref pos);
        }

        /// <summary>
        /// Dropdown items that do not change based on the settings.
        /// </summary>
        private static IControl GetDropdown(string name, ref float pos, Func<int> get, Action<IdItem> set, params IdItem[] options)
        {
            // A 40-pixel row (50 * 4 / 5) with the name on the left and a 1.5-relative value
            // column showing options[get()], refreshed every frame. get must return a valid index
            // into options.
            Grid grid = new(new ContentRectangle(0, pos, 0, 50 * 4 / 5), 2, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            grid.SetColumn(1, SizeType.Relative, 1.5f);
            grid.Margin_local = new(Margin, 0f);


            Label label = LabelPresets.GetDefault(name);
            label.Color = LabelPresets.Color_silver;
            label.vertical_alignment = VerticalAlignment.Centre;
            label.Margin_local = new(Margin);
            grid.Transfer(label, 0, 0, 1, 1);

            Image _engraving = new(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            grid.Transfer(_engraving, 1, 0, 1, 1);

            int _current = get.Invoke();
            Label _label = LabelPresets.GetDefaultCenter(options[_current].name);
            _label.Color = LabelPresets.Color_gold;
            _label.OnUpdate += () => _label.Text = options[get.Invoke()].name;
            grid.Transfer(_label, 1, 0, 1, 1);

            Image arrow = new(GraphicsCollection.Icon_down)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                vertical_alignment = VerticalAlignment.Centre,
                Margin_local = new(Margin),
            };
            grid.Transfer(arrow, 1, 0, 1, 1);

            // With a single option, the arrow is half visible and no mouse handlers are attached,
            // so the list cannot open.
            if (options.Length == 1)
            {
                arrow.Opacity = 0.5f;
            }
            else
            {
                _engraving.Mouse_visible = true;
                _engraving.OnMouseEnter += () =>
                {
                    Defaults.sound_menu_enter.PlayUI();
                    _engraving.Graphics = GraphicsCollection.Panel_outline;
                };
                _engraving.OnMouseLeave += () => _engraving.Graphics = GraphicsCollection.Panel_engraving;
                _engraving.OnMousePress += () =>
                {
                    Defaults.sound_menu_press.PlayUI();
                    // Each press copies the options into a new array and reads the current index
                    // again.
                    IdItem[] items = new IdItem[options.Length];
                    _current = get.Invoke();

                    for (int i = 0, j = 0; i < options.Length; i++)
                    {
                        items[j++] = new(options[i].id, options[i].name);
                    }

                    // The dropdown is as wide as the engraving, with 40-pixel rows. It opens below
                    // the engraving and forwards the selected item to set.
                    Dropdown dd = new(new(_engraving.Size_local.X, 50 * 4 / 5), 10);
                    dd.SetItems(_current, items);
                    dd.PlaceBellow(_engraving);
                    dd.On_select += set;
                };
            }

            pos += grid.Size_local_total.Y;
            return grid;
        }

        //descriptive tooltip for players, which does not poison the settings code
        private IControl GetLandProblems(float pos)
        {
            // The icon is right-aligned and placed at pos minus its own height minus 16, so it
            // sits above the water row. Since pos is not by ref, the icon does not advance the
            // layout.
            var icon = new Image(GraphicsCollection.Icon_problems)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                Margin_local = new(Margin),
                Mouse_visible = true,
            };
            icon.Location_local = new(0, pos - icon.Size_local.Y - Margin);

            // Visibility and pulsing are re-evaluated every frame, while the tooltip is built only
            // after the mouse rests on the icon.
            icon.OnUpdate += () => UpdateLandProblems(icon);
            icon.OnMouseStillTime += () => GetLandProblemTooltip(icon);

            return icon;
        }

        private void UpdateLandProblems(Image icon)
        {
            var blueprint = preview;
            // When no cells have been counted, the icon is hidden before any division.
            int blocks = blueprint.Water + blueprint.Ground + blueprint.Mountains;
            if (blocks == 0)
            {
                icon.Mouse_visible = false;
                icon.Opacity = 0f;
                return;
            }
            // Shares are truncated to two decimals: 1234 water cells of 5000 is 24.68 percent, cut
            // to 24, so 0.24. The mountain share is the remainder, so it absorbs the truncation
            // loss.
            float water_percent = (int)((float)blueprint.Water / blocks * 100) / (float)100;
            float ground_percent = (int)((float)blueprint.Ground / blocks * 100) / (float)100;
            float mountain_percent = 1f - water_percent - ground_percent;


            // Warns when ground is below 30 percent, under 49152 cells (3 * 128 * 128), smaller
            // than the mountain share, or when mountains exceed 0.35.
            if (ground_percent < 0.3f || blueprint.Ground < 3 * 128 * 128
                || ground_percent < mountain_percent || mountain_percent > Time_of_day)
            {
                icon.Mouse_visible = true;
                // A running animation means the pulse is already on, so it is not restarted every
                // frame.
                if (icon.Current_animation != null)
                {
                    return;
                }
                icon.Opacity = 0.5f;
                // The pulse raises opacity from 0.5 to 1 over 0.66 seconds, and a second keyframe
                // returns it to 0.5 over another 0.66 seconds, looping.
                Animation anim = AnimationPresets.Opacity(1f, 0.66f, Keyframe.EaseInOut);
                anim.Keyframes[0].AddKeyframe(new(0.5f, Keyframe.EaseInOut), 0.66f);
                anim.loop = true;
                icon.SetAnimation(anim);
            }
            else
            {
                icon.ClearAnimation();
                icon.Mouse_visible = false;
                icon.Opacity = 0f;
            }
        }

        private void GetLandProblemTooltip(Image icon)
        {
            // Recomputes the same truncated shares as UpdateLandProblems.
            var blueprint = preview;
            int blocks = blueprint.Water + blueprint.Ground + blueprint.Mountains;
            if (blocks == 0)
            {
                return;
            }
            float water_percent = (int)((float)blueprint.Water / blocks * 100) / (float)100;
            float ground_percent = (int)((float)blueprint.Ground / blocks * 100) / (float)100;
            float mountain_percent = 1f - water_percent - ground_percent;

            TooltipPreset tp;
            // The land message applies when ground is below 0.35 or under 49152 cells. Otherwise
            // the mountain message covers ground smaller than mountains or mountains above 0.35,
            // and in any other case no tooltip is attached.
            if (ground_percent < Time_of_day || blueprint.Ground < 3 * 128 * 128)
            {
                tp = TooltipPreset.GetAdvanced(Main.data.Localization.GetMainMenu("hard_map"), Icons.problem);
                tp.AddDescription(Main.data.Localization.GetMainMenu("problem_land"));
            }
            else if (ground_percent < mountain_percent || mountain_percent > Time_of_day)
            {
                tp = TooltipPreset.GetAdvanced(Main.data.Localization.GetMainMenu("hard_map"), Icons.problem);
                tp.AddDescription(Main.data.Localization.GetMainMenu("problem_mountains"));
            }
            else
            {
                return;
            }
            tp.AddToControlRight(icon);
        }



        /// <summary>
        /// Registers the tab's collection in tabs and adds the label first, since SetTab reads
        /// child 0 as the label. The active tab gets an 18-size label and an underline; the other
        /// gets 16. Hovering a non-active label zooms it to 1, and leaving zooms it back to 8/9.
        /// </summary>
        private IControl GetTabButton(Tab tab)
        {
            ControlCollection collection = new(ContentRectangle.Stretched);
            tabs[(int)tab] = collection;

            collection.mouse_pass = false;
            Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetMainMenu(tab.ToString()), tab == this.tab ? 18 : Margin);
            label.Color = LabelPresets.Color_gold;
            collection.Transfer(label);

            collection.OnMousePress += () => SetTab(tab);
            collection.OnMouseEnter += () =>
            {
                if (tab == this.tab)
                {
                    return;
                }
                label.SetAnimation(AnimationPresets.Zoom(1f, 0.2f));
                Defaults.sound_button_enter.PlayUI();
            };
            collection.OnMouseLeave += () =>
            {
                if (tab == this.tab)
                {
                    return;
                }
                label.SetAnimation(AnimationPresets.Zoom(1f / 9 * 8, 0.2f));
            };
            if (tab == this.tab)
            {
                collection.Transfer(SettingsUI.GetCategoryLine(label));
            }
            return collection;
        }


        private void SetTab(Tab tab)
        {
            // Selecting the already active tab does nothing.
            if (this.tab == tab)
            {
                return;
            }
            this.tab = tab;
            Defaults.sound_button_press.PlayUI();
            // For each tab, the label zooms to 1 if active or 8/9 otherwise. Every child after the
            // label that is not already closing is closed, and the active tab gets a new
            // underline.
            for (int i = 0; i < tabs.Length; i++)
            {
                var label = (Label)tabs[i][0];
                label.SetAnimation(AnimationPresets.Zoom(i == (int)tab ? 1f : 1f / 9 * 8, 0.2f));
                if (tabs[i].Count > 1)
                {
                    for (int j = 1; j < tabs[i].Count; j++)
                    {
                        if (!tabs[i][j].Closing)
                        {
                            tabs[i][j].CloseWithAnimation();
                        }
                    }
                }
                if ((int)tab == i)
                {
                    tabs[i].Transfer(SettingsUI.GetCategoryLine(label));
                }
            }
            // Lays out the content below the tabs again and resizes the window to that height plus
            // the header.
            var pos = PopulateTab();
            main_grid.Size_local = new(Width, pos + Header_height);
        }

        private void GetDifficulty(ControlCollection collection, ref float pos)
        {
            // The panel starts at zero height. It is sized at the end to pos minus its top, after
            // the preset dropdown and achievement row are placed, and 20 more pixels follow it.
            Panel panel = new(new ContentRectangle(0, pos, 0, 0), GraphicsCollection.Panel_dark_grey)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                use_multi_texture = true,
                Mouse_visible = false
            };
            collection.Transfer(panel);

            pos += Margin;

            // Ids 0 to 3 match the values GetPreset returns and the cases of SetPreset.
            IdItem[] items = new IdItem[]
            {
                new(0, Main.data.Localization.GetMainMenu("preset_sandbox")),
                new(1, Main.data.Localization.GetMainMenu("preset_easy")),
                new(2, Main.data.Localization.GetMainMenu("preset_standard")),
                new(3, Main.data.Localization.GetMainMenu("preset_custom"))
            };

            collection.Transfer(GetDropdown(Main.data.Localization.GetMainMenu("preset"), ref pos, GetPreset, SetPreset, items));
            pos += Margin;

            // Four columns: column 1 is a 50-pixel icon, and column 2 takes the remaining ratio
            // width for the status text.
            Grid grid = new(new ContentRectangle(0, pos, 0, 50), 4, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            collection.Transfer(grid);

            pos += grid.Size_local.Y;
            grid.SetColumn(1, SizeType.Pixel, 50);
            grid.SetColumn(2, SizeType.Ratio, 1);

            Label label = LabelPresets.GetDefault("");
            label.vertical_alignment = VerticalAlignment.Centre;
            label.Color = LabelPresets.Color_silver;
            grid.Transfer(label, 2, 0, 1, 1);

            Image icon = new(GraphicsCollection.Icon_true)
            {
                horizontal_alignment = HorizontalAlignment.Centre,
                vertical_alignment = VerticalAlignment.Centre,
            };
            grid.Transfer(icon, 1, 0, 1, 1);

            // The status text and icon are refreshed every frame from the current settings.
            panel.OnUpdate += () => ValidateAchievements(label, icon);

            pos += Margin;
            panel.Size_local = new(0, pos - panel.Location_local.Y);
            pos += 20;
        }

        private int GetPreset()
        {
            // Matches exact values. Standard is 1, 1, 1, 1 with rules_default; sandbox and easy
            // are checked only when upkeep is below 1. Example: upkeep 0.5, build cost 0.5,
            // storage 2 and taxes 1 with rules_default returns 1. Any other mix is custom (3).
            if (settings.upkeep == 1f && settings.build_cost == 1f && settings.storage == 1f && settings.taxes == 1f && settings.Game_rules.name == "rules_default")
            {
                return 2;
            }
            if (settings.upkeep < 1f)
            {
                if (settings.upkeep == 0f && settings.build_cost == 0f && settings.storage == 5f && settings.taxes == 5f && settings.Game_rules.name == "rules_unlocked")
                {
                    return 0;
                }
                if (settings.upkeep == 0.5f && settings.build_cost == 0.5f && settings.storage == 2f && settings.taxes == 1f && settings.Game_rules.name == "rules_default")
                {
                    return 1;
                }
            }
            return 3;
        }

        private void SetPreset(IdItem item)
        {
            switch (item.id)
            {
                case 0:
                    settings.upkeep = 0f;
                    settings.build_cost = 0f;
                    settings.storage = 5f;
                    settings.taxes = 5f;
                    // Rules are looked up by name here, and GetPreset compares Game_rules.name
                    // against the same names.
                    settings.SetGameRules(Main.data.GameRules["rules_unlocked"]);
                    break;
                case 1:
                    settings.upkeep = 0.5f;
                    settings.build_cost = 0.5f;
                    settings.storage = 2f;
                    settings.taxes = 1f;
                    settings.SetGameRules(Main.data.GameRules["rules_default"]);
                    break;
                case 2:
                    settings.upkeep = 1f;
                    settings.build_cost = 1f;
                    settings.storage = 1f;
                    settings.taxes = 1f;
                    settings.SetGameRules(Main.data.GameRules["rules_default"]);
                    break;
                // Custom keeps the current values when they already match no named preset. Coming
                // from a named preset, it sets upkeep 1.5 and build cost 2, with storage and taxes
                // at 1, keeping the rules; GetPreset then reports 3.
                case 3:
                    if (GetPreset() == 3)
                    {
                        break;
                    }
                    settings.upkeep = 1.5f;
                    settings.build_cost = 2f;
                    settings.storage = 1f;
                    settings.taxes = 1f;
                    break;
            }
        }

        private void ValidateAchievements(Label label, Image icon)
        {
            string txt = Main.data.Localization.GetMainMenu("achievements_enabled");
            // Fully enabled only when storage and taxes are at most 1, build cost and upkeep are
            // at least 1, and the rules use the first threshold entity. Otherwise the status is
            // disabled if storage is above 2, upkeep below 1 or build cost below 0.5, and partial
            // in any other case. Example: storage 2, taxes 3, build cost 1 and upkeep 1 is
            // partial; the easy preset, with upkeep 0.5, is disabled.
            if (settings.storage > 1f || settings.taxes > 1f || settings.build_cost < 1f || settings.upkeep < 1f
                || Main.data.Thresholds[0] != settings.Game_rules.Threshold.Entity)
            {
                if (settings.storage > 2f || settings.upkeep < 1f || settings.build_cost < 0.5f)
                {
                    txt = Main.data.Localization.GetMainMenu("achievements_disabled");
                }
                else
                {
                    txt = Main.data.Localization.GetMainMenu("achievements_partial");
                }
                icon.Graphics = GraphicsCollection.Icon_false;
            }
            else
            {
                icon.Graphics = GraphicsCollection.Icon_true;
            }
            label.Text = txt;
        }


        private void GetSliders(ControlCollection collection, ref float pos)
        {
            // The game rules dropdown and four cost sliders share one panel, sized afterward the
            // same way as in GetDifficulty.
            Panel panel = new(new ContentRectangle(0, pos, 0, 0), GraphicsCollection.Panel_dark_grey_curve)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                use_multi_texture = true,
                Mouse_visible = false
            };
            collection.Transfer(panel);

            pos += Margin;
            collection.Transfer(GetGameRules(ref pos));

            pos += Margin;

            collection.Transfer(GetUpkeep(ref pos));
            collection.Transfer(GetBuildCost(ref pos));
            collection.Transfer(GetStorage(ref pos));
            collection.Transfer(GetTaxes(ref pos));

            pos += Margin;
            panel.Size_local = new(0, pos - panel.Location_local.Y);
            pos += 20;
        }

        private IControl GetUpkeep(ref float pos)
        {
            // Upkeep runs from 0 to 2 around 1, with 10 steps of 0.1 on each side.
            return GetMiddleSlider(Main.data.Localization.GetDepotUI("cost_upkeep"), ref pos, 0f, 2f, GetUpkeep, SetUpkeep, 10, 10, tooltip: Main.data.Localization.GetMainMenu("upkeep_info"));
        }

        private float GetUpkeep()
        {
            return settings.upkeep;
        }

        private void SetUpkeep(float value)
        {
            settings.upkeep = value;
        }

        private IControl GetBuildCost(ref float pos)
        {
            // Build cost has 10 steps from 0 to 1 and 20 from 1 to 5, so each step above the
            // middle is 0.2.
            return GetMiddleSlider(Main.data.Localization.GetDepotUI("cost_buy"), ref pos, 0f, 5f, GetBuildCost, SetBuildCost, 10, 20, tooltip: Main.data.Localization.GetMainMenu("cost_buy_info"));
        }

        private float GetBuildCost()
        {
            return settings.build_cost;
        }

        private void SetBuildCost(float value)
        {
            settings.build_cost = value;
        }

        private IControl GetStorage(ref float pos)
        {
            // Storage runs from 0.5 to 5: 5 steps of 0.1 below 1 and 20 steps of 0.2 above.
            return GetMiddleSlider(Main.data.Localization.GetMainMenu("storage"), ref pos, 0.5f, 5f, GetStorage, SetStorage, 5, 20, tooltip: Main.data.Localization.GetMainMenu("storage_info"));
        }

        private float GetStorage()
        {
            return settings.storage;
        }

        private void SetStorage(float value)
        {
            settings.storage = value;
        }

        private IControl GetTaxes(ref float pos)
        {
            // Taxes use the same range and steps as storage.
            return GetMiddleSlider(Main.data.Localization.GetCityUI("taxes"), ref pos, 0.5f, 5f, GetTaxes, SetTaxes, 5, 20, tooltip: Main.data.Localization.GetMainMenu("taxes_info"));
        }

        private float GetTaxes()
        {
            return settings.taxes;
        }

        private void SetTaxes(float value)
        {
            settings.taxes = value;
        }


        private void GetDeposits(ControlCollection collection, ref float pos)
        {
            // One slider per settings.deposits entry, named from Main.data.Deposits at the same
            // index, so the two arrays must line up.
            for (int i = 0; i < settings.deposits.Length; i++)
            {
                // Each iteration gets its own copy, because lambdas capturing i itself would all
                // read the loop's final value.
                int _i = i;
                collection.Transfer(GetMiddleSlider(Main.data.Deposits[i].Translated_name, ref pos, 0.5f, 5f, () => settings.deposits[_i], (float value) => settings.deposits[_i] = value, 5, 20, tooltip: Main.data.Localization.GetMainMenu("deposits_info")));
            }
            pos += Margin;
        }

        /// <summary>
        /// Builds a 40-pixel labelled row whose 0 to 1 slider maps linearly onto min to max in 20
        /// steps, with an optional hover tooltip.
        /// </summary>
        private static IControl GetSlider(string name, ref float pos, float min, float max, Func<float> get, Action<float> set, string tooltip = null)
        {
            Grid _grid = new(new ContentRectangle(0, pos, 0, 50 * 4 / 5), 2, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            _grid.SetColumn(1, SizeType.Relative, 1.5f);
            _grid.mouse_pass = false;
            _grid.Margin_local = new(Margin, 0f);

            if (tooltip != null)
            {
                _grid.OnMouseStillTime += () => TooltipPreset.AttachSimpleRight(_grid, tooltip);
            }

            //name
            int allocated_text_length = 220;
            LongText name_label = LabelPresets.GetDefaultText(name);
            name_label.Color = LabelPresets.Color_silver;
            name_label.vertical_alignment = VerticalAlignment.Centre;
            name_label.Margin_local = new(Margin);
            // The name is first measured at the full 550 width. If it is wider than 220 times the
            // label zoom it needs wrapping, so the row grows to 80 pixels, and the label is then
            // limited to 220.
            name_label.Desired_width = Width;
            _grid.Transfer(name_label, 0, 0, 1, 1);


            if (name_label.GetSizeText.X > allocated_text_length * name_label.Zoom_local)
            {
                _grid.Size_local = new(0, 80);
            }
            name_label.Desired_width = allocated_text_length;

            //voxel space : voxel elevation is stepped
            var _old_get = get;
            // The getter maps the value to a slider position truncated to twentieths. With the
            // water range of -0.5 to 0.5, a value of 0.1 gives 0.6 * 20 = 12, so 0.6.
            get = () => (int)((_old_get() - min) / (max - min) * 20f) / 20f;
            var _old_set = set;
            // The setter truncates the slider position to twentieths and maps it back: 0.63
            // becomes 0.6, then 0.6 * 1 - 0.5 = 0.1.
            set = (float val) =>
            {
                val = (int)(val * 20f) / 20f;
                _old_set(val * (max - min) + min);
            };
            var slider = SliderPresets.GetHorizontalWithText(0, 1, get, set, 60);
            _grid.Transfer(slider, 1, 0, 1, 1);

            pos += _grid.Size_local_total.Y;
            return _grid;
        }

        /// <summary>
        /// Like GetSlider, but the slider is split at 0.5. The left half covers min to middle in
        /// min_steps steps and the right half covers middle to max in max_steps. A 60-pixel column
        /// shows the value as a percent.
        /// </summary>
        private static IControl GetMiddleSlider(string name, ref float pos, float min, float max, Func<float> get, Action<float> set, int min_steps, int max_steps, float middle = 1f, string tooltip = null)
        {
            Grid _grid = new(new ContentRectangle(0, pos, 0, 50 * 4 / 5), 3, 1, SizeType.Relative)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
            };
            _grid.SetColumn(1, SizeType.Relative, 1.5f);
            _grid.SetColumn(2, SizeType.Pixel, 60);
            _grid.mouse_pass = false;
            _grid.Margin_local = new(Margin, 0f);

            if (tooltip != null)
            {
                _grid.OnMouseStillTime += () => TooltipPreset.AttachSimpleRight(_grid, tooltip);
            }

            //name
            int allocated_text_length = 220;
            LongText name_label = LabelPresets.GetDefaultText(name);
            name_label.Color = LabelPresets.Color_silver;
            name_label.vertical_alignment = VerticalAlignment.Centre;
            name_label.Margin_local = new(Margin);
            name_label.Desired_width = Width;
            _grid.Transfer(name_label, 0, 0, 1, 1);

            if (name_label.GetSizeText.X > allocated_text_length * name_label.Zoom_local)
            {
                _grid.Size_local = new(0, 80);
            }
            name_label.Desired_width = allocated_text_length;

            Label _percent = LabelPresets.GetDefaultCenter("");
            _percent.Color = LabelPresets.Color_gold;
            _grid.Transfer(_percent, 2, 0, 1, 1);

            var _old_get = get;
            get = () =>
            {
                float val = _old_get();
                // The percent label is refreshed whenever the slider reads its value.
                _percent.Text = val.Percent();

                if (val == middle)
                {
                    return 0.5f;
                }

                // Below middle, the position is rounded to the nearest step. Upkeep 0.5 over 0 to
                // 1 with 10 steps gives 0.5 * 10 + 0.5 = 5.5, cut to 5, so 5 / 10 * 0.5 = 0.25.
                if (val < middle)
                {
                    val = (val - min) / (middle - min);
                    val = (int)(val * min_steps + 0.5f) / (float)min_steps * 0.5f;
                }
                else
                {
                    val = (val - middle) / (max - middle);
                    val = (int)(val * max_steps + 0.5f) / (float)max_steps * 0.5f + 0.5f;
                }

                return val;
            };

            var _old_set = set;

            // The setter doubles the position so that 1 is the middle. Example: build cost with
            // the slider at 0.75 gives 1.5; minus 1 is 0.5; 0.5 * 20 is 10 steps, so the value is
            // 0.5 * (5 - 1) + 1 = 3.
            set = (float val) =>
            {
                val *= 2;

                if (val == 1)
                {
                    _old_set(middle);
                }
                else if (val < 1)
                {
                    // Below middle, the step is rounded to the nearest. Upkeep with the slider at
                    // 0.26 gives 0.52 * 10 + 0.5 = 5.7, cut to 5, so 0.5.
                    val = (int)(val * min_steps + 0.5f) / (float)min_steps;
                    val = val * (middle - min) + min;
                }
                else
                {
                    val -= 1;
                    val = (int)(val * max_steps) / (float)max_steps;
                    val = val * (max - middle) + middle;
                }
                _old_set(val);
            };

            var slider = SliderPresets.GetHorizontal(0, 1, get, set);
            _grid.Transfer(slider, 1, 0, 1, 1);

            pos += _grid.Size_local_total.Y;
            return _grid;
        }

        /// <summary>
        /// The values index tabs and fix the column order in GetTabs. World is the initial tab,
        /// since the tab field starts at the enum's zero value.
        /// </summary>
        enum Tab
        {
            World, Difficulty
        }
    }
}
