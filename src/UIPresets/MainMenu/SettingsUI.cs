/*
 * Builds the settings screen: a centred panel with a four-tab category bar, a clipped scroll area
 * holding a two-column grid of setting rows, and a bottom row of Back, Default, Revert and Apply
 * buttons. Each row reads and writes Main.settings directly, so most changes take effect at once.
 * The copies last_settings and last_keys, taken when the screen opens and again on Apply, are the
 * baseline for each row's original value, for the Revert/Apply enabled state, for the restart
 * prompt and for reverting. Switching tabs clears the scroll content and rebuilds it through a
 * Populate method. Hotkey rows report rebinds through the shared key_changes counter.
 */
using STVisual.Utility;
using STMG.UI.Control;
using STMG.UI;
using STMG.UI.Utility;
using SharpDX.Win32;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class SettingsUI
    {
        /// <summary>
        /// Used as the panel height in GetMainControl.
        /// </summary>
        public const int Height = 900;
        public const int Height_categories = 60;
        public const int Height_buttons = 40;
        public const int Height_item = 60;
        public const int Margin_item = 10;
        public const float TextHeight = 16;
        /// <summary>
        /// Target panel width for the opening animation: 1500 when compact_ui is on, otherwise
        /// 1600.
        /// </summary>
        public static int Width
        {
            get
            {
                return Main.settings.compact_ui ? 1500 : 1600;
            }
        }

        /// <summary>
        /// Snapshot of the settings taken at construction and refreshed by DoApplySettings.
        /// RevertSettings restores it, and it is compared with the live Main.settings to decide
        /// whether anything changed.
        /// </summary>
        GameSettings last_settings;
        /// <summary>
        /// Key bindings snapshot taken at the same points as last_settings. It is handed to every
        /// hotkey row and restored by RevertSettings.
        /// </summary>
        STMG.Utility.KeyData[] last_keys;
        ControlCollection main_control;
        /// <summary>
        /// One collection per Category, indexed by the enum value. Element 0 is always the tab
        /// label, and any later elements are underline panels added by GetCategoryLine.
        /// </summary>
        ControlCollection[] categories;
        /// <summary>
        /// Currently shown tab. It starts at the enum's default, General, and that is what the
        /// first build shows.
        /// </summary>
        Category category;
        /// <summary>
        /// Scroll helper shared by every row. It is also passed into the row item constructors.
        /// </summary>
        ScrollPresets scroll;
        /// <summary>
        /// Holds the current tab's grid. Its height is set by each Populate method and read by
        /// ValidateScroll.
        /// </summary>
        ControlCollection scroll_collection;
        /// <summary>
        /// Counter shared by reference with every hotkey row. Revert/Apply are enabled and GoBack
        /// prompts whenever it is non-zero, even if the settings themselves are unchanged.
        /// </summary>
        Helper.RefInt key_changes;

        /// <summary>
        /// The button labels are kept so that SetLanguage can retitle them without rebuilding the
        /// buttons.
        /// </summary>
        Label label_back;
        Label label_default;
        Label label_revert;
        Label label_apply;

        /// <summary>
        /// The order matters: values are cast to int to index categories, and the array size comes
        /// from the count of enum names. SetLanguage also casts indices back to Category to find
        /// each tab's localisation key.
        /// </summary>
        enum Category
        {
            General,
            Graphics,
            Audio,
            Controls
        }

        /// <summary>
        /// Both snapshots must exist before GetContent runs, because building the categories
        /// populates the first tab, and every row reads its original value from last_settings.
        /// GetMainControl must come first, since the content and the border are transferred into
        /// main_control.
        /// </summary>
        private SettingsUI()
        {
            last_settings = Main.settings.Copy();
            last_keys = Main.keys.GetKeysCopy();
            key_changes = new Helper.RefInt(0);

            GetMainControl();
            GetContent();
            GetBorder();

            GameData.Defaults.sound_open_ui_main_half.PlayUI();
        }

        /// <summary>
        /// Wraps the built panel in a ControlChild with GoBack as its callback and can_close set to
        /// false.
        /// </summary>
        public static ControlChild Get()
        {
            SettingsUI ui = new SettingsUI();
            return new ControlChild(ui.main_control, ui.GoBack) { can_close = false };
        }

        /// <summary>
        /// When force is true, the current tab is rebuilt silently even if it is already selected.
        /// Language changes, reverts and key resets use this to refresh rows that show stale text
        /// or bindings.
        /// </summary>
        void SetCategory(Category category, bool force = false)
        {
            if (this.category == category && !force) return;
            this.category = category;

            // The click sound plays only for user-initiated switches, not for forced rebuilds.
            if (!force) GameData.Defaults.sound_button_press.PlayUI();

            for (int i = 0; i < categories.Length; i++)
            {
                Label label = (Label)categories[i][0];
                // The selected tab label zooms to 1 and the others shrink to 0.8888889, over 0.2
                // seconds.
                label.SetAnimation(AnimationPresets.Zoom((int)category == i ? 1 : 0.8888889f, 0.2f));

                if (categories[i].Count > 1)
                {
                    // Children from index 1 on are underlines. Any already closing is skipped so
                    // its close animation is not restarted, which would happen on rapid clicks.
                    for (int k = 1; k < categories[i].Count; k++)
                        if (!categories[i][k].Closing)
                        {
                            categories[i][k].CloseWithAnimation();
                        }
                }

                // Only the selected tab gets a new underline, sized to its label text.
                if ((int)category == i) categories[i].Transfer(GetCategoryLine(label));
            }

            PopulateCategory();
        }

        /// <summary>
        /// Replaces the scroll content with the rows for the current tab, then recomputes the
        /// scroll range for the new height.
        /// </summary>
        void PopulateCategory()
        {
            // The old grid fades out through its close animation while the new grid, added by the
            // switch below, fades in from opacity 0.
            scroll_collection.ClearWithAnimation();

            switch (category)
            {
                case Category.General: PopulateGeneral(); break;
                case Category.Graphics: PopulateGraphics(); break;
                case Category.Audio: PopulateAudio(); break;
                case Category.Controls: PopulateControls(); break;
            }

            ValidateScroll();
        }

        /// <summary>
        /// Each Get method receives id by reference and increments it, so after the call id - 1 is
        /// that item's index, and (id - 1) % 2 puts items alternately into columns 0 and 1. For
        /// example, the first item leaves id at 1 and goes to column 0; the second leaves id at 2
        /// and goes to column 1.
        /// </summary>
        void PopulateGeneral()
        {
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative) { Opacity = 0 };
            grid.SetAnimation(AnimationPresets.Opacity(1));
            grid.SetCloseAnimation(AnimationPresets.Opacity(0));

            int id = 0;

            grid.Transfer(GetLanguage(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetRunInBackground(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetUIZoom(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetCompactUI(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMapUIZoom(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMapStationNames(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMapCityNames(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMousePan(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMouseSensitivity(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetCustomCursor(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMouseUIZoom(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetContainMouse(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetProblems(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetAutosaves(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetAutosavesInterval(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetAdvisor(ref id), (id - 1) % 2, 0, 1, 1);

            // Content height is 80 pixels per pair of items, rounding an odd count up. These 16
            // items give (16 + 1) / 2 = 8 rows, which is 640 pixels.
            scroll_collection.Size_local = new(0, (id + 1) / 2 * 80);
            scroll_collection.Transfer(grid);
        }

        void PopulateGraphics()
        {
            // Same two-column layout and fade as PopulateGeneral, using the graphics rows.
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative) { Opacity = 0 };
            grid.SetAnimation(AnimationPresets.Opacity(1));
            grid.SetCloseAnimation(AnimationPresets.Opacity(0));

            int id = 0;

            grid.Transfer(GetResolution(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetFullscreen(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetVsync(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetBorderless(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetDynamicSprites(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetTextureResolution(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetTextureCompression(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetShadows(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetLights(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMapZoomFar(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetClouds(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetBlur(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetParticles(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetFoliage(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetFilters(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetDarkMode(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetPowerSaving(ref id), (id - 1) % 2, 0, 1, 1);

            // Here 17 items give (17 + 1) / 2 = 9 rows, which is 720 pixels; the odd last item
            // leaves column 1 empty.
            scroll_collection.Size_local = new(0, (id + 1) / 2 * 80);
            scroll_collection.Transfer(grid);
        }

        void PopulateAudio()
        {
            // Same layout, with the four audio rows.
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative) { Opacity = 0 };
            grid.SetAnimation(AnimationPresets.Opacity(1));
            grid.SetCloseAnimation(AnimationPresets.Opacity(0));

            int id = 0;

            grid.Transfer(GetVolume(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetVolumeInterface(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetAmbience(ref id), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetMusic(ref id), (id - 1) % 2, 0, 1, 1);

            // Four items give (4 + 1) / 2 = 2 rows, which is 160 pixels.
            scroll_collection.Size_local = new(0, (id + 1) / 2 * 80);
            scroll_collection.Transfer(grid);
        }

        void PopulateControls()
        {
            // One hotkey row per listed Input.SpecificKeys value, placed in the order written
            // here.
            Grid grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Relative) { Opacity = 0 };
            grid.SetAnimation(AnimationPresets.Opacity(1));
            grid.SetCloseAnimation(AnimationPresets.Opacity(0));

            int id = 0;

            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Left), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Right), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Up), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Down), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Rotate_Left), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Rotate_Right), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Zoom), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_ZoomIn), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_ZoomOut), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Navigation_Focus), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Pause), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Speed_Normal), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Speed_Fast), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Speed_Faster), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Rotate_Right), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Rotate_Left), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Change_variation), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Route), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Train_Preset), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Progression), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Blueprints), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Stats), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Toggle_Upgrade), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Console), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Select_Warehouse), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Selection_Cycle), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Undo), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Redo), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Remove_Open), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Mode_Toggle), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_View_Toggle), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_UI_Toggle), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Remove_Toggle), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Remove_Toggle_General), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Build_Flip_Blueprint), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.View_Pollution), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Quick_Save), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Quick_Load), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Fullscreen), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Song_Next), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Song_Previous), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Debug_no_Hud), (id - 1) % 2, 0, 1, 1);
            grid.Transfer(GetHotkey(ref id, Input.SpecificKeys.Debug_edit_Mode), (id - 1) % 2, 0, 1, 1);

            // These 43 hotkey rows give (43 + 1) / 2 = 22 rows, which is 1760 pixels.
            scroll_collection.Size_local = new(0, (id + 1) / 2 * 80);
            scroll_collection.Transfer(grid);
        }

        /// <summary>
        /// Works in unzoomed units: the visible height is the scroll control's on-screen height
        /// divided by its zoom, so it can be compared with scroll_collection's local size.
        /// </summary>
        void ValidateScroll()
        {
            // Before the first layout the control has no height, so nothing can be computed yet
            // and the scroll is left as it is.
            if (scroll.Main_control.Size.Y == 0) return;
            float control_height = scroll.Main_control.Size.Y / scroll.Main_control.Zoom;

            if (control_height < scroll_collection.Size_local.Y)
            {
                // Worked example with a visible height of 700 and content of 1760: the maximum
                // scroll is 1060, and the thumb is max(50, 700 / 1760 × 700) ≈ 278. The thumb is
                // never shorter than 50.
                scroll.SetVerticalMaxScroll((int)(scroll_collection.Size_local.Y - control_height));
                scroll.SetVerticalScrollSize((int)Math.Max(50, (control_height / scroll_collection.Size_local.Y) * control_height));
                scroll.ShowScroll();
                // The content's Y offset is negative when scrolled. Clamping it to at least
                // visible minus content (-1060 in the example) pulls the view back when new,
                // shorter content would otherwise leave empty space below.
                float location = Math.Max(scroll_collection.Location_local.Y, control_height - scroll_collection.Size_local.Y);
                scroll_collection.SetAnimation(AnimationPresets.Location(new(0, location), 0.1f));
            }
            else
            {
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();
                // Content that fits is snapped back to the top and the scroll bar is hidden.
                scroll_collection.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
            }
        }

        // Get main control
        void GetMainControl()
        {
            // Starts 40 wide, Height tall and fully transparent, centred on both axes.
            main_control = new ControlCollection(new(0, 0, 40, Height, 1)) { Opacity = 0 };
            main_control.horizontal_alignment = HorizontalAlignment.Center;
            main_control.vertical_alignment = VerticalAlignment.Center;

            ContentRectangle rectangle = main_control.GetRectangle();
            // The close animation is built from the rectangle before its width is changed to Width
            // below, while the open animation is built after that change. This way the panel opens
            // by widening and fading in, and closes by narrowing and fading out, each over 0.15
            // seconds.
            Animation close = AnimationPresets.Bounds(rectangle, .15f, Keyframe.EaseIn);
            close.Add(AnimationPresets.Opacity(0, .15f, Keyframe.EaseIn));
            main_control.SetCloseAnimation(close);

            rectangle.local.width = Width;
            Animation animation = AnimationPresets.Opacity(1, .15f, Keyframe.EaseIn);
            animation.Add(AnimationPresets.Bounds(rectangle, .15f, Keyframe.EaseIn));
            // The opening is delayed by 0.1 seconds.
            animation.SetOffsetInSeconds(.1f);
            main_control.SetAnimation(animation);

            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background)
            {
                use_multi_texture = true
            };
            main_control.Transfer(panel);
        }

        // Get content
        void GetContent()
        {
            // Three rows: a fixed 60-pixel tab bar, a fixed 40-pixel button bar, and the settings
            // area between them taking the remaining height.
            Grid grid = new(ContentRectangle.Stretched, 1, 3, SizeType.Relative);
            grid.SetRow(0, SizeType.Pixels, 60);
            grid.SetRow(2, SizeType.Pixels, 40);
            main_control.Transfer(grid);

            // GetSettings runs before GetCategories because GetCategories calls PopulateCategory,
            // which needs scroll and scroll_collection to exist. GetButtons runs last, so the
            // button labels that SetLanguage needs are set once construction ends.
            grid.Transfer(GetSettings(), 0, 1, 1, 1);
            grid.Transfer(GetCategories(), 0, 0, 1, 1);
            grid.Transfer(GetButtons(), 0, 2, 1, 1);
        }

        // Settings
        IControl GetSettings()
        {
            // Scissors clip the scrolled rows to the middle grid cell.
            ControlContainer container = new(ContentRectangle.Stretched) { Use_scissors = true };

            scroll = ScrollPresets.GetBasicVertical();
            scroll.HideScroll();
            container.TransferContent(scroll.Main_control);

            // Starts with a zero rectangle, and each Populate method sets its height. Because it
            // is stretched horizontally, the width passed there is 0.
            scroll_collection = new(ContentRectangle.Zero);
            scroll_collection.horizontal_alignment = HorizontalAlignment.Stretched;
            scroll.SetContent(scroll_collection);
            // Dragging and wheel input over the rows themselves are forwarded to the scroll, so
            // scrolling works anywhere on the content, not only on the scroll bar.
            scroll_collection.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            scroll_collection.OnMouseWheel += scroll.ScrollVerticalWithWheel;
            return container;
        }
        // Categories
        IControl GetCategories()
        {
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true
            };
            // Four relative columns, one per tab, filled below in enum order.
            Grid grid = new(ContentRectangle.Stretched, 4, 1, SizeType.Relative);
            panel.TransferContent(grid);

            categories = new ControlCollection[typeof(Category).GetEnumNames().Length];

            grid.Transfer(GetCategoryButton(Category.General), 0, 0, 1, 1);
            grid.Transfer(GetCategoryButton(Category.Graphics), 1, 0, 1, 1);
            grid.Transfer(GetCategoryButton(Category.Audio), 2, 0, 1, 1);
            grid.Transfer(GetCategoryButton(Category.Controls), 3, 0, 1, 1);

            // Builds the initial tab's rows now that categories and scroll_collection both exist.
            PopulateCategory();
            return panel;
        }

        /// <summary>
        /// Registers the tab's collection in categories at its enum index, with the label as child
        /// 0, which SetCategory and SetLanguage rely on when they cast element 0 to Label.
        /// </summary>
        IControl GetCategoryButton(Category category)
        {
            ControlCollection collection = new(ContentRectangle.Stretched);
            categories[(int)category] = collection;
            collection.mouse_pass = false;

            // The label is created at size 18 if it is the selected tab at build time, otherwise
            // 16. Its text is looked up by the enum name.
            Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetSettings(category.ToString()), category == this.category ? 18 : 16);
            _label.Color = LabelPresets.Color_gold;
            collection.Transfer(_label);

            // Each handler captures its own category parameter and compares it with the field
            // this.category, so hover effects are skipped on the selected tab.
            collection.OnMousePress += () =>
            {
                SetCategory(category);
            };

            collection.OnMouseEnter += () =>
            {
                if (category == this.category) return;
                // Hovering an unselected tab zooms its label to 1 and plays the enter sound;
                // leaving shrinks it back to 0.8888889, the same value SetCategory uses.
                _label.SetAnimation(AnimationPresets.Zoom(1));
                GameData.Defaults.sound_button_enter.PlayUI();
            };

            collection.OnMouseLeave += () =>
            {
                if (category == this.category) return;
                _label.SetAnimation(AnimationPresets.Zoom(0.8888889f));
            };

            // Only the tab selected at build time gets an underline here; later ones are added by
            // SetCategory.
            if (category == this.category) collection.Transfer(GetCategoryLine(_label));
            return collection;
        }

        /// <summary>
        /// Creates a gold underline, 4 by 2 pixels and centred 20 pixels below the middle. The
        /// close animation is built before the rectangle's width is set to the label's text width,
        /// and the open animation after, so the line grows and fades in over 0.2 seconds and
        /// shrinks and fades out when closed.
        /// </summary>
        public static IControl GetCategoryLine(Label label)
        {
            IControl control = new Panel(new(0, 20, 4, 2, 1), GraphicsCollection.Panel_empty)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center,
                Color = LabelPresets.Color_gold,
                Opacity = 0
            };

            ContentRectangle rectangle = control.GetRectangle();
            Animation close = AnimationPresets.Bounds(rectangle, .2f, Keyframe.EaseIn);
            close.Add(AnimationPresets.Opacity(0, .2f, Keyframe.EaseIn));
            control.SetCloseAnimation(close);

            rectangle.local.width = label.GetSizeText.X;
            Animation animation = AnimationPresets.Bounds(rectangle, .2f, Keyframe.EaseIn);
            animation.Add(AnimationPresets.Opacity(1, .2f, Keyframe.EaseIn));
            control.SetAnimation(animation);

            return control;
        }

        // Buttons
        IControl GetButtons()
        {
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true
            };
            // Five columns: Back takes column 0, column 1 stays empty, and Default, Revert and
            // Apply fill the last three, counted back from Columns_count.
            Grid grid = new(ContentRectangle.Stretched, 5, 1, SizeType.Relative);
            panel.TransferContent(grid);

            Button back = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("go_back"));
            back.OnButtonPress += GoBack;
            grid.Transfer(back, 0, 0, 1, 1);

            Button _default = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetSettings("default"));
            _default.OnButtonPress += DefaultSettings;
            grid.Transfer(_default, grid.Columns_count - 3, 0, 1, 1);

            Button revert = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetSettings("revert"));
            // Revert and Apply refresh their enabled state on every update, so they light up as
            // soon as any setting or binding differs from the snapshot.
            revert.OnUpdate += () => ButtonOnChange(revert);
            revert.OnButtonPress += RevertSettings;
            grid.Transfer(revert, grid.Columns_count - 2, 0, 1, 1);

            Button apply = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetSettings("apply"));
            apply.OnUpdate += () => ButtonOnChange(apply);
            apply.OnButtonPress += ApplySettings;
            grid.Transfer(apply, grid.Columns_count - 1, 0, 1, 1);

            // Each button's Content is cast to Label, so these presets must keep a Label as the
            // button content.
            label_back = (Label)back.Content;
            label_default = (Label)_default.Content;
            label_revert = (Label)revert.Content;
            label_apply = (Label)apply.Content;

            return panel;
        }

        /// <summary>
        /// Enabled when the live settings compare unequal to the snapshot under GameSettings' != or
        /// when at least one hotkey was rebound.
        /// </summary>
        void ButtonOnChange(Button button)
        {
            button.Enabled = last_settings != Main.settings || key_changes.value > 0;
        }

        /// <summary>
        /// Resets only the current tab's fields. It reads settings through GameSettings.LoadIni
        /// with a new IniIO, then applies first-time settings, and uses the result as the default
        /// source. The result is applied but not saved and the snapshot is left alone, so Revert
        /// and Apply still act on it.
        /// </summary>
        void DefaultSettings()
        {
            GameSettings initial = GameSettings.LoadIni(new STVisual.IO.IniIO());
            initial.ApplyFirstTimeSettings();

            switch (category)
            {
                case Category.General:
                    {
                        Main.settings.run_in_background = initial.run_in_background;
                        Main.settings.ui_zoom_base = initial.ui_zoom_base;
                        Main.settings.ui_zoom_map = initial.ui_zoom_map;
                        Main.settings.custom_cursor = initial.custom_cursor;
                        Main.settings.contain_mouse = initial.contain_mouse;
                        Main.settings.ui_zoom_mouse = initial.ui_zoom_mouse;
                        Main.settings.compact_ui = initial.compact_ui;
                        Main.settings.map_station_names = initial.map_station_names;
                        Main.settings.map_city_names = initial.map_city_names;
                        Main.settings.problems = initial.problems;
                        Main.settings.autosaves = initial.autosaves;
                        Main.settings.autosave_interval = initial.autosave_interval;
                        Main.settings.advisor = initial.advisor;
                        Main.settings.fast_start = initial.fast_start;
                        Main.settings.mouse_pan = initial.mouse_pan;
                        Main.settings.Apply();
                        break;
                    }

                case Category.Audio:
                    {
                        Main.settings.volume = initial.volume;
                        Main.settings.volume_interface = initial.volume_interface;
                        Main.settings.ambience = initial.ambience;
                        Main.settings.music = initial.music;
                        Main.settings.Apply();
                        break;
                    }

                case Category.Graphics:
                    {
                        Main.settings.resolution = initial.resolution;
                        Main.settings.full_screen = initial.full_screen;
                        Main.settings.v_sync = initial.v_sync;
                        Main.settings.borderless = initial.borderless;
                        Main.settings.dynamic_sprites = initial.dynamic_sprites;
                        Main.settings.texture_resolution = initial.texture_resolution;
                        Main.settings.texture_compression = initial.texture_compression;
                        Main.settings.map_zoom_far = initial.map_zoom_far;
                        Main.settings.shadows = initial.shadows;
                        Main.settings.lights = initial.lights;
                        Main.settings.clouds = initial.clouds;
                        Main.settings.blur = initial.blur;
                        Main.settings.particles = initial.particles;
                        Main.settings.foliage = initial.foliage;
                        Main.settings.people = initial.people;
                        Main.settings.filter = initial.filter;
                        Main.settings.dark_mode = initial.dark_mode;
                        Main.settings.power_saving = initial.power_saving;
                        Main.settings.Apply();
                        break;
                    }

                case Category.Controls:
                    {
                        // The bindings come from Input.InputKey.GetKeys(). The tab is then rebuilt
                        // so the hotkey rows show them, and key_changes is recomputed from
                        // scratch.
                        Main.keys.RevertKeys(Input.InputKey.GetKeys());
                        SetCategory(category, true);
                        key_changes.value = 0;

                        // Counts the bindings that differ from last_keys in key, ctrl, alt or
                        // shift, matching entries by index. For example, if two actions now differ
                        // from the snapshot, key_changes ends at 2 and Revert/Apply stay enabled.
                        for (int i = 0; i < last_keys.Length; i++)
                        {
                            if (last_keys[i].key != Main.keys.Key_data[i].key || last_keys[i].ctrl != Main.keys.Key_data[i].ctrl || last_keys[i].alt != Main.keys.Key_data[i].alt || last_keys[i].shift != Main.keys.Key_data[i].shift)
                            {
                                key_changes.value++;
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Restores the snapshot fully, applies it and saves it to disk, whichever tab is shown.
        /// GoBack also calls this when nothing changed.
        /// </summary>
        void RevertSettings()
        {
            // If the borderless flag changed while the snapshot was fullscreen, the flag is
            // restored and the window is taken out of fullscreen and back in, as ToggleBorderless
            // does.
            if (Main.settings.borderless != last_settings.borderless && last_settings.full_screen)
            {
                Main.settings.borderless = last_settings.borderless;
                Main.settings.SetWindowType(false, false);
                Main.settings.SetWindowType(true, false);
            }

            // This is computed before Main.settings is replaced; afterwards the two languages
            // would always compare equal. The Controls tab also needs a rebuild, because its rows
            // display the bindings being reverted.
            bool reload = category == Category.Controls || last_settings.language != Main.settings.language;

            if (last_settings.language != Main.settings.language)
            {
                // The localisation and fonts are reloaded before the copy, so the rebuilt rows use
                // the snapshot's language.
                SetLanguage(last_settings.language);
            }

            key_changes.value = 0;
            // A copy is installed, so later edits to Main.settings cannot alter last_settings.
            Main.settings = last_settings.Copy();
            Main.settings.Apply();
            Main.settings.Save();
            Main.keys.RevertKeys(last_keys);

            if (reload) SetCategory(category, true);
        }

        /// <summary>
        /// Shows a confirmation on the tooltip layer. The second text is a restart notice only when
        /// RestartRequired is true. Declining does nothing; confirming runs DoApplySettings.
        /// </summary>
        void ApplySettings()
        {
            IControl control = AknowledgeUI.Get(Main.data.Localization.GetSettings("apply_settings"), RestartRequired() ? Main.data.Localization.GetSettings("restart") : null, () => { }, DoApplySettings);
            Main.ui_tooltip.Transfer(control);
        }

        /// <summary>
        /// True if any of seven fields differs from the snapshot: texture resolution, shadows,
        /// lights, dynamic sprites, particles, foliage or people.
        /// </summary>
        bool RestartRequired()
        {
            return (Main.settings.texture_resolution != last_settings.texture_resolution) || (Main.settings.shadows != last_settings.shadows) || (Main.settings.lights != last_settings.lights) || (Main.settings.dynamic_sprites != last_settings.dynamic_sprites) || (Main.settings.particles != last_settings.particles) || (Main.settings.foliage != last_settings.foliage) || (Main.settings.people != last_settings.people);
        }

        void DoApplySettings()
        {
            // Main actions
            this.last_settings = Main.settings.Copy();
            // Takes new snapshots before saving, so the applied state becomes the baseline for any
            // later revert.
            last_keys = Main.keys.GetKeysCopy();
            Main.settings.Save();
            Main.keys.Save();

            // Close
            main_control.CloseWithAnimation();
            // The screen closes after applying. If a world is loaded, its rendered flag is
            // cleared.
            if (Main.World != null) Main.World.rendered = false;
        }

        /// <summary>
        /// Leaving with pending changes asks the same confirmation as Apply. Declining reverts and
        /// closes; confirming applies, and DoApplySettings does the closing. With no pending
        /// changes, the settings are still reverted and saved before closing.
        /// </summary>
        void GoBack()
        {
            if (last_settings != Main.settings || key_changes.value != 0)
            {
                IControl control = AknowledgeUI.Get(Main.data.Localization.GetSettings("apply_settings"), RestartRequired() ? Main.data.Localization.GetSettings("restart") : null, () =>
                {
                    RevertSettings();
                    this.main_control.CloseWithAnimation();
                }, DoApplySettings);
                Main.ui_tooltip.Transfer(control);
            }
            else
            {
                RevertSettings();
                this.main_control.CloseWithAnimation();
            }
        }

        // Border
        void GetBorder()
        {
            var image = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
            main_control.Transfer(image);
        }

        // Outputs
        IControl GetHotkey(ref int id, Input.SpecificKeys key)
        {
            // The row gets its 0-based position (id before the increment), the scroll, the key
            // snapshot and the shared counter it updates on rebinds.
            SettingsHotkeyItem item = new(id, key, scroll, last_keys, key_changes);
            id++;
            return item.Main_control;
        }

        /// <summary>
        /// This is the shared pattern for every row helper. original is the snapshot value, get
        /// reads the live setting and set writes it; the row is built with id before the increment.
        /// An enable condition is attached only when one is given.
        /// </summary>
        IControl GetToggle(string name, ref int id, bool original, Func<bool> get, Action<bool> set, Func<bool> enable_condition = null)
        {
            SettingsToggleItem item = new(name, id, original, get, set, scroll);
            if (enable_condition != null) item.SetEnableCondition(enable_condition);

            id++;
            return item.Main_control;
        }

        IControl GetButton(string name, string text, ref int id, Action action, Func<bool> enable_condition = null)
        {
            SettingsButtonItem item = new(name, text, id, action, scroll);
            if (enable_condition != null) item.SetEnableCondition(enable_condition);

            id++;
            return item.Main_control;
        }

        /// <summary>
        /// Unlike the other helpers, enable_condition comes before the params options, so callers
        /// must pass it explicitly, often as null.
        /// </summary>
        IControl GetDropdown(string name, ref int id, int original, Func<int> get, Action<IdItem> set, Func<bool> enable_condition, params IdItem[] options)
        {
            SettingsDropdownItem item = new(name, id, original, get, set, scroll, options);
            if (enable_condition != null) item.SetEnableCondition(enable_condition);

            id++;
            return item.Main_control;
        }

        /// <summary>
        /// use_int is passed to the slider together with min and max. The autosave count sets it to
        /// true and casts the value back to int in its setter.
        /// </summary>
        IControl GetSlider(string name, ref int id, float original, Func<float> get, Action<float> set, float min, float max, bool use_int = false, Func<bool> enable_condition = null)
        {
            SettingsSliderItem item = new(name, id, original, get, set, scroll, min, max, use_int);
            if (enable_condition != null) item.SetEnableCondition(enable_condition);

            id++;
            return item.Main_control;
        }

        // General
        IControl GetRunInBackground(ref int id)
        {
            return GetToggle("run_in_background", ref id, last_settings.run_in_background,
                () => Main.settings.run_in_background,
                (value) => Main.settings.run_in_background = value);
        }

        IControl GetCustomCursor(ref int id)
        {
            return GetToggle("custom_cursor", ref id, last_settings.custom_cursor, 
                () => Main.settings.custom_cursor,
                SetCustomCursor);
        }
        /// <summary>
        /// Also switches the pointer's graphics on or off, so the cursor changes at once instead of
        /// waiting for Apply.
        /// </summary>
        void SetCustomCursor(bool value)
        {
            Main.settings.custom_cursor = value;
            Main.pointer.Use_graphics = value;
        }

        IControl GetMapZoomFar(ref int id)
        {
            return GetToggle("map_zoom_far", ref id, last_settings.map_zoom_far,
                () => Main.settings.map_zoom_far,
                (value) => Main.settings.map_zoom_far = value);
        }

        IControl GetMapStationNames(ref int id)
        {
            return GetToggle("map_station_names", ref id, last_settings.map_station_names,
                () => Main.settings.map_station_names,
                (value) => Main.settings.map_station_names = value);
        }

        IControl GetMapCityNames(ref int id)
        {
            return GetToggle("map_city_names", ref id, last_settings.map_city_names,
                () => Main.settings.map_city_names,
                (value) => Main.settings.map_city_names = value);
        }

        IControl GetProblems(ref int id)
        {
            // Option ids are cast straight to ProblemVisibility, so ids 0, 1 and 2 must equal the
            // enum values for all, important and off.
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("all")), new(1, Main.data.Localization.GetSettings("important")), new(2, Main.data.Localization.GetSettings("off")) };
            return GetDropdown("problems", ref id, (int)last_settings.problems,
                () => (int)Main.settings.problems,
                (item) => Main.settings.problems = (ProblemVisibility)item.id,
                null, options);
        }

        IControl GetMousePan(ref int id)
        {
            // As with problems, ids 0 to 3 are cast directly to MousePan.
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("grab")), new(1, Main.data.Localization.GetSettings("grab_inverted")), new(2, Main.data.Localization.GetSettings("slide")), new(3, Main.data.Localization.GetSettings("slide_inverted")) };
            return GetDropdown("mouse_pan", ref id, (int)last_settings.mouse_pan,
                () => (int)Main.settings.mouse_pan,
                (item) => Main.settings.mouse_pan = (MousePan)item.id,
                null, options);
        }

        IControl GetAdvisor(ref int id)
        {
            return GetToggle("advisor", ref id, last_settings.advisor,
                () => Main.settings.advisor,
                SetAdvisor);
        }
        void SetAdvisor(bool value)
        {
            Main.settings.advisor = value;
        }

        // Language
        IControl GetLanguage(ref int id)
        {
            // One option per entry in Language_list, in list order, so each option's id is that
            // language's index.
            IdItem[] _options = new IdItem[GameData.Localization.Language_list.Length];
            for (int i = 0; i < _options.Length; i++) _options[i] = new(i, Main.data.Localization.GetLanguage(GameData.Localization.Language_list[i]));

            return GetDropdown("language", ref id, GetCurrentLanguage(last_settings.language),
                () => GetCurrentLanguage(Main.data.Localization.Current),
                SetLanguage,
                () => _options.Length > 1,
                _options);
        }

        /// <summary>
        /// Returns the index of the named language in Language_list, or 0, the first entry, when
        /// the name is not listed.
        /// </summary>
        int GetCurrentLanguage(string name)
        {
            for (int i = 0; i < GameData.Localization.Language_list.Length; i++)
            {
                if (GameData.Localization.Language_list[i] == name) return i;
            }
            return 0;
        }

        /// <summary>
        /// Switches the localisation immediately, records the choice in the live settings and
        /// rebuilds the tab so every row shows text in the new language.
        /// </summary>
        void SetLanguage(IdItem item)
        {
            string language = GameData.Localization.Language_list[item.id];
            SetLanguage(language);

            Main.settings.language = language;
            SetCategory(category, true);
        }

        /// <summary>
        /// Replaces the loaded localisation, reloads the fonts, then retitles the four tab labels
        /// by enum name and the four buttons. It needs GetButtons to have run already, since it
        /// uses the stored labels.
        /// </summary>
        void SetLanguage(string language)
        {
            Main.data.Localization = GameData.Localization.Load(language);
            GraphicsCollection.ReloadFonts();

            for (int i = 0; i < categories.Length; i++)
            {
                ((Label)categories[i][0]).Text = Main.data.Localization.GetSettings(((Category)i).ToString());
            }

            label_back.Text = Main.data.Localization.GetGeneral("go_back");
            label_default.Text = Main.data.Localization.GetSettings("default");
            label_revert.Text = Main.data.Localization.GetSettings("revert");
            label_apply.Text = Main.data.Localization.GetSettings("apply");
        }

        // Zoom
        IControl GetUIZoom(ref int id)
        {
            // The maximum comes from GetMaxZoom when the row is built, so it depends on the
            // current back-buffer size and compact_ui.
            return GetSlider("ui_zoom", ref id, last_settings.ui_zoom_base,
                () => Main.settings.ui_zoom_base,
                SetUIZoom,
                0.5f, GetMaxZoom());
        }

        IControl GetCompactUI(ref int id)
        {
            return GetToggle("compact_ui", ref id, last_settings.compact_ui,
                () => Main.settings.compact_ui,
                SetCompactUI);
        }
        /// <summary>
        /// The tab is repopulated because compact_ui changes GetMaxZoom, and the UI zoom slider's
        /// range is fixed when its row is built.
        /// </summary>
        void SetCompactUI(bool value)
        {
            Main.settings.compact_ui = value;
            PopulateCategory();
        }

        /// <summary>
        /// Compares the back buffer with a 2560×1440 reference, takes the smaller axis ratio, and
        /// never goes below 1. For example, 3840×2160 gives 1.5 (1.26 with compact_ui), while
        /// 1920×1080 gives 0.75, which is raised to 1.
        /// </summary>
        public static float GetMaxZoom()
        {
            float one = Main.graphics.PreferredBackBufferHeight / 1440.0f;
            float two = Main.graphics.PreferredBackBufferWidth / 2560.0f;
            float value = Max(Min(one, two), 1);
            return Main.settings.compact_ui ? value * 0.84f : value;
        }

        /// <summary>
        /// Small float min and max helpers used only by GetMaxZoom.
        /// </summary>
        static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        IControl GetMouseSensitivity(ref int id)
        {
            return GetSlider("mouse_sensitivity", ref id, last_settings.mouse_sensitivity,
                () => Main.settings.mouse_sensitivity,
                (value) => Main.settings.mouse_sensitivity = value,
                0.5f, 2);
        }

        /// <summary>
        /// Applies the zoom to both the GUI and tooltip layers at once, so the settings screen
        /// itself rescales while dragging.
        /// </summary>
        void SetUIZoom(float value)
        {
            Main.settings.ui_zoom_base = value;
            Main.ui_gui.Zoom_local = value;
            Main.ui_tooltip.Zoom_local = value;
        }

        IControl GetMapUIZoom(ref int id)
        {
            return GetSlider("map_ui_zoom", ref id, last_settings.ui_zoom_map,
                () => Main.settings.ui_zoom_map,
                (value) => Main.settings.ui_zoom_map = value,
                0.5f, 1.5f);
        }

        IControl GetMouseUIZoom(ref int id)
        {
            // Enabled only while the custom cursor is on.
            return GetSlider("mouse_ui_zoom", ref id, last_settings.ui_zoom_mouse,
                () => Main.settings.ui_zoom_mouse,
                (value) => Main.settings.ui_zoom_mouse = value,
                0.5f, 1.5f,
                false,
                () => Main.settings.custom_cursor);
        }

        // Autosaves
        IControl GetAutosaves(ref int id)
        {
            // Integer slider from 1 to 10. It is enabled only while autosaving is on, that is,
            // while the interval is greater than 0.
            return GetSlider("autosaves", ref id, last_settings.autosaves,
                () => Main.settings.autosaves,
                (value) => Main.settings.autosaves = (int)value,
                1, 10, true,
                () => Main.settings.autosave_interval > 0);
        }

        /// <summary>
        /// Presets map to option ids 0 to 5. When the live interval is not a preset, a seventh
        /// option labelled with that interval through GetTime is added. The value is captured in
        /// interval so choosing it again restores the same custom value.
        /// </summary>
        IControl GetAutosavesInterval(ref int id)
        {
            if (GetAutosaveInterval(Main.settings.autosave_interval) <= 5)
            {
                return GetDropdown("autosaves_interval", ref id, GetAutosaveInterval(last_settings.autosave_interval),
                () => GetAutosaveInterval(Main.settings.autosave_interval),
                (item) => SetAutosaveInterval(item, 0),
                null,
                new IdItem(0, Main.data.Localization.GetSettings("off")), new IdItem(1, Main.data.Localization.GetSettings("1_minute")), new IdItem(2, Main.data.Localization.GetSettings("5_minutes")), new IdItem(3, Main.data.Localization.GetSettings("10_minutes")), new IdItem(4, Main.data.Localization.GetSettings("30_minutes")), new IdItem(5, Main.data.Localization.GetSettings("60_minutes")));
            }
            else
            {
                // For example, with a live interval of 120 seconds, GetAutosaveInterval returns 6,
                // so this branch runs and option 6 writes 120 back if selected.
                float interval = Main.settings.autosave_interval;
                return GetDropdown("autosaves_interval", ref id, GetAutosaveInterval(last_settings.autosave_interval),
                () => GetAutosaveInterval(Main.settings.autosave_interval),
                (item) => SetAutosaveInterval(item, interval),
                null,
                new IdItem(0, Main.data.Localization.GetSettings("off")), new IdItem(1, Main.data.Localization.GetSettings("1_minute")), new IdItem(2, Main.data.Localization.GetSettings("5_minutes")), new IdItem(3, Main.data.Localization.GetSettings("10_minutes")), new IdItem(4, Main.data.Localization.GetSettings("30_minutes")), new IdItem(5, Main.data.Localization.GetSettings("60_minutes")), new IdItem(6, interval.GetTime()));
            }
        }

        /// <summary>
        /// Maps seconds to option ids by exact match: 0, 60, 300, 600, 1800 and 3600 become 0 to 5,
        /// and any other value, such as 120 or 59.5, becomes 6.
        /// </summary>
        int GetAutosaveInterval(float interval)
        {
            switch (interval)
            {
                case 0: return 0;
                case 60: return 1;
                case 300: return 2;
                case 600: return 3;
                case 1800: return 4;
                case 3600: return 5;
                default: return 6;
            }
        }

        /// <summary>
        /// The inverse of GetAutosaveInterval. Id 6, or any id above 5, stores the custom value
        /// passed in.
        /// </summary>
        void SetAutosaveInterval(IdItem item, float custom)
        {
            switch (item.id)
            {
                case 0: Main.settings.autosave_interval = 0; break;
                case 1: Main.settings.autosave_interval = 60; break;
                case 2: Main.settings.autosave_interval = 300; break;
                case 3: Main.settings.autosave_interval = 600; break;
                case 4: Main.settings.autosave_interval = 1800; break;
                case 5: Main.settings.autosave_interval = 3600; break;
                default: Main.settings.autosave_interval = custom; break;
            }
        }

        IControl GetVolume(ref int id)
        {
            return GetSlider("volume", ref id, last_settings.volume,
                () => Main.settings.volume,
                (value) => Main.settings.volume = value,
                0, 1);
        }

        IControl GetVolumeInterface(ref int id)
        {
            // The interface, ambience and music sliders are all enabled only while master volume
            // is above 0.
            return GetSlider("volume_interface", ref id, last_settings.volume_interface,
                () => Main.settings.volume_interface,
                (value) => Main.settings.volume_interface = value,
                0, 1,
                false,
                () => Main.settings.volume > 0);
        }

        IControl GetAmbience(ref int id)
        {
            return GetSlider("ambience", ref id, last_settings.ambience,
                () => Main.settings.ambience,
                (value) => Main.settings.ambience = value,
                0, 1,
                false,
                () => Main.settings.volume > 0);
        }

        IControl GetMusic(ref int id)
        {
            return GetSlider("music", ref id, last_settings.music,
                () => Main.settings.music,
                (value) => Main.settings.music = value,
                0, 1,
                false,
                () => Main.settings.volume > 0);
        }

        IControl GetFullscreen(ref int id)
        {
            // The setter goes through SetWindowType instead of assigning full_screen, while the
            // getter reads full_screen back.
            return GetToggle("fullscreen", ref id, last_settings.full_screen, 
                () => Main.settings.full_screen, 
                (value) => Main.settings.SetWindowType(value, false));
        }
        IControl GetBorderless(ref int id)
        {
            // Enabled only in fullscreen.
            return GetToggle("borderless", ref id, last_settings.borderless,
                () => Main.settings.borderless,
                ToggleBorderless,
                () => Main.settings.full_screen);
        }
        /// <summary>
        /// The flag alone does not change the window. When it is fullscreen, the window is switched
        /// out and back into fullscreen so the new mode takes effect.
        /// </summary>
        void ToggleBorderless(bool value)
        {
            Main.settings.borderless = value;

            if (Main.settings.full_screen)
            {
                Main.settings.SetWindowType(false, false);
                Main.settings.SetWindowType(true, false);
            }
        }

        IControl GetDynamicSprites(ref int id)
        {
            return GetToggle("dynamic_sprites", ref id, last_settings.dynamic_sprites, 
                () => Main.settings.dynamic_sprites,
                (value) => Main.settings.dynamic_sprites = value,
                () => Main.settings.texture_resolution != TextureResolution.Low);
        }

        IControl GetClouds(ref int id)
        {
            return GetToggle("clouds", ref id, last_settings.clouds, 
                () => Main.settings.clouds, 
                (value) => Main.settings.clouds = value);
        }

        IControl GetBlur(ref int id)
        {
            return GetToggle("blur", ref id, last_settings.blur, 
                () => Main.settings.blur, 
                (value) => Main.settings.blur = value);
        }

        IControl GetContainMouse(ref int id)
        {
            return GetToggle("contain_mouse", ref id, last_settings.contain_mouse, 
                () => Main.settings.contain_mouse, 
                (value) => Main.settings.contain_mouse = value);
        }

        IControl GetDarkMode(ref int id)
        {
            return GetToggle("dark_mode", ref id, last_settings.dark_mode, 
                () => Main.settings.dark_mode, 
                (value) => Main.settings.dark_mode = value);
        }

        IControl GetVsync(ref int id)
        {
            return GetToggle("vsync", ref id, last_settings.v_sync, 
                () => Main.settings.v_sync, 
                SetVSync);
        }
        /// <summary>
        /// Writes one value to both the setting and the graphics device manager. With vsync on, the
        /// game runs a fixed 1/60-second step (about 16.7 ms); with it off, the step is variable.
        /// ApplyChanges commits the change to the device.
        /// </summary>
        void SetVSync(bool value)
        {
            Main.settings.v_sync = Main.graphics.SynchronizeWithVerticalRetrace = value;

            if (Main.settings.v_sync)
            {
                Main.main.TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
                Main.main.IsFixedTimeStep = true;
            }
            else
            {
                Main.main.IsFixedTimeStep = false;
            }

            Main.graphics.ApplyChanges();
        }

        IControl GetParticles(ref int id)
        {
            return GetToggle("particles", ref id, last_settings.particles, 
                () => Main.settings.particles, 
                (value) => Main.settings.particles = value);
        }

        IControl GetFoliage(ref int id)
        {
            return GetToggle("foliage", ref id, last_settings.foliage, 
                () => Main.settings.foliage, 
                (value) => Main.settings.foliage = value);
        }

        IControl GetPeople(ref int id)
        {
            return GetToggle("people", ref id, last_settings.people, 
                () => Main.settings.people, 
                (value) => Main.settings.people = value);
        }

        // Filter
        IControl GetFilters(ref int id)
        {
            // One option per filter plus a trailing off option, whose id equals Filters.Length.
            // For example, with 3 filters, ids 0 to 2 are filters and id 3 is off.
            IdItem[] options = new IdItem[Main.data.Filters.Length + 1];

            for (int i = 0; i < Main.data.Filters.Length; i++)
            {
                options[i] = new(i, Main.data.Filters[i].Translated_name);
            }

            options[options.Length - 1] = new(options.Length - 1, Main.data.Localization.GetSettings("off"));

            return GetDropdown("filter", ref id, GetFilter(last_settings.filter),
                () => GetFilter(Main.settings.filter),
                SetFilter,
                null,
                options);
        }

        /// <summary>
        /// Returns the filter's index, or Filters.Length, which is the off option, for any name
        /// that is not found.
        /// </summary>
        int GetFilter(string name)
        {
            for (int i = 0; i < Main.data.Filters.Length; i++)
            {
                if (Main.data.Filters[i].name == name) return i;
            }

            return Main.data.Filters.Length;
        }

        /// <summary>
        /// Choosing off stores the name "None" instead of a filter name.
        /// </summary>
        void SetFilter(IdItem item)
        {
            if (item.id == Main.data.Filters.Length)
            {
                Main.settings.filter = "None";
            }
            else
            {
                Main.settings.filter = Main.data.Filters[item.id].name;
            }
        }

        IControl GetPowerSaving(ref int id)
        {
            return GetToggle("power_saving", ref id, last_settings.power_saving,
                () => Main.settings.power_saving,
                (value) => Main.settings.power_saving = value);
        }

        // Textures
        IControl GetTextureResolution(ref int id)
        {
            // Option ids 0, 1 and 2 are High, Medium and Low, converted both ways by the two
            // methods below.
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("high")), new(1, Main.data.Localization.GetSettings("medium")), new(2, Main.data.Localization.GetSettings("low")) };
            return GetDropdown("texture_resolution", ref id, GetTextureResolution(last_settings.texture_resolution),
                () => GetTextureResolution(Main.settings.texture_resolution),
                SetTextureResolution,
                null,
                options);
        }

        /// <summary>
        /// An unlisted value displays as option 0, High.
        /// </summary>
        int GetTextureResolution(TextureResolution resolution)
        {
            switch (resolution)
            {
                case TextureResolution.High: return 0;
                case TextureResolution.Medium: return 1;
                case TextureResolution.Low: return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Any id outside 0 to 2 leaves the setting unchanged; the compression, shadows and lights
        /// setters behave the same way.
        /// </summary>
        void SetTextureResolution(IdItem item)
        {
            switch (item.id)
            {
                case 0: Main.settings.texture_resolution = TextureResolution.High; break;
                case 1: Main.settings.texture_resolution = TextureResolution.Medium; break;
                case 2: Main.settings.texture_resolution = TextureResolution.Low; break;
            }
        }

        IControl GetTextureCompression(ref int id)
        {
            // Full, partial and off are ids 0, 1 and 2.
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("full")), new(1, Main.data.Localization.GetSettings("partial")), new(2, Main.data.Localization.GetSettings("off")) };
            return GetDropdown("texture_compression", ref id, GetTextureCompression(last_settings.texture_compression),
                () => GetTextureCompression(Main.settings.texture_compression),
                SetTextureCompression,
                null,
                options);
        }

        int GetTextureCompression(TextureCompression compression)
        {
            switch (compression)
            {
                case TextureCompression.Full: return 0;
                case TextureCompression.Partial: return 1;
                case TextureCompression.Off: return 2;
                default: return 0;
            }
        }

        void SetTextureCompression(IdItem item)
        {
            switch (item.id)
            {
                case 0: Main.settings.texture_compression = TextureCompression.Full; break;
                case 1: Main.settings.texture_compression = TextureCompression.Partial; break;
                case 2: Main.settings.texture_compression = TextureCompression.Off; break;
            }
        }

        IControl GetShadows(ref int id)
        {
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("high")), new(1, Main.data.Localization.GetSettings("low")), new(2, Main.data.Localization.GetSettings("off")) };
            return GetDropdown("shadows", ref id, GetShadows(last_settings.shadows), 
                () => GetShadows(Main.settings.shadows),
                SetShadows,
                null,
                options);
        }
        /// <summary>
        /// Shared with the lights row, since lights uses the same ShadowsResolution values.
        /// </summary>
        int GetShadows(ShadowsResolution resolution)
        {
            switch (resolution)
            {
                case ShadowsResolution.High: return 0;
                case ShadowsResolution.Low: return 1;
                case ShadowsResolution.Off: return 2;
                default: return 0;
            }
        }
        void SetShadows(IdItem item)
        {
            switch (item.id)
            {
                case 0: Main.settings.shadows = ShadowsResolution.High; break;
                case 1: Main.settings.shadows = ShadowsResolution.Low; break;
                case 2: Main.settings.shadows = ShadowsResolution.Off; break;
            }
        }

        IControl GetLights(ref int id)
        {
            IdItem[] options = new IdItem[] { new(0, Main.data.Localization.GetSettings("high")), new(1, Main.data.Localization.GetSettings("low")), new(2, Main.data.Localization.GetSettings("off")) };
            // The lights row reuses GetShadows for the value-to-id mapping, with only a separate
            // setter.
            return GetDropdown("lights", ref id, GetShadows(last_settings.lights),
                () => GetShadows(Main.settings.lights),
                SetLights,
                null,
                options);
        }
        void SetLights(IdItem item)
        {
            switch (item.id)
            {
                case 0: Main.settings.lights = ShadowsResolution.High; break;
                case 1: Main.settings.lights = ShadowsResolution.Low; break;
                case 2: Main.settings.lights = ShadowsResolution.Off; break;
            }
        }

        // Monitor Resolution
        IControl GetResolution(ref int id)
        {
            // One option per supported display mode, labelled as width×height, with a localised
            // auto entry appended last.
            var items = Main.graphics.GraphicsDevice.Adapter.SupportedDisplayModes.GetEnumerator();
            GrowArray<IdItem> options = new(8);
            int resolution = -1;
            int counter = 0;

            while (items.MoveNext())
            {
                options.Add(new(counter, $"{items.Current.Width}x{items.Current.Height}"));
                // If the adapter lists the same size more than once, later matches overwrite
                // earlier ones, so the last one becomes the initial index.
                if (options.Last.name == last_settings.resolution) resolution = counter;
                counter++;
            }
            // A snapshot resolution that matches no mode, such as "Auto", selects the appended
            // auto entry.
            if (resolution == -1) resolution = options.Count;
            options.Add(new(options.Count, Main.data.Localization.GetSettings("auto")));
            IdItem[] _result = options.ToArray();

            return GetDropdown("resolution", ref id, resolution,
                () => GetResolution(_result),
                SetResolution,
                () => Main.settings.full_screen && !Main.settings.borderless, 
                _result);
        }

        /// <summary>
        /// Maps the live resolution string to an option index. "Auto" maps to the last entry;
        /// otherwise width and height are parsed and compared with each option's label.
        /// </summary>
        int GetResolution(IdItem[] items)
        {
            if (Main.settings.resolution == "Auto") return items.Length - 1;

            try
            {
                string[] seg = Main.settings.resolution.Split("x");
                int width = int.Parse(seg[0]);
                int height = int.Parse(seg[1]);

                for (int i = 0; i < items.Length; i++)
                {
                    seg = items[i].name.Split("x");
                    if (width == int.Parse(seg[0]) && height == int.Parse(seg[1])) return i;
                }
            }
            catch { }

            return items.Length - 1;
        }

        void SetResolution(IdItem item)
        {
            // Stores the option's displayed label as the resolution string.
            Main.settings.resolution = item.name;

            // The window is resized only in exclusive fullscreen; otherwise the value is just
            // stored. "Auto" or an unparseable label is passed on as 0×0.
            if (Main.settings.full_screen && !Main.settings.borderless)
            {
                int width = 0;
                int height = 0;

                if (item.name != "Auto")
                {
                    try
                    {
                        string[] seg = item.name.Split("x");
                        width = int.Parse(seg[0]);
                        height = int.Parse(seg[1]);
                    }
                    catch
                    {
                        width = height = 0;
                    }
                }

                Main.window.SetFullScreen(new(width, height), Main.settings.borderless);
            }
        }
    }
}
