/*
 * Builds and runs the build-mode list window: a single draggable window with a header, a row of
 * five mode buttons and a scrollable list of build items grouped into four sections. The sections
 * cover the selected object's expansions, logistics, industries and environment. Open creates the
 * window or rebuilds it for the current BuildHud.List_type. Every rebuild goes through
 * PopulateItems, which reuses existing item controls by taking them out of the previous section
 * arrays and lays the sections out with one running height. It then resizes the window, updates
 * the scrollbar and scrolls to the section that matches the list type. The static fields main and
 * last_position hold the open instance and the window position, and OnUnlock only sets a dirty
 * flag that the grid's update handler consumes.
 */
using System;
using System.Linq;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Tutorial;
using Sweet_Transit.World.User;
using STMG;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using STVisual;

namespace Sweet_Transit.UIPresets.BuildMode
{
    /// <summary>
    /// Only one instance is live at a time, held in main; the constructor is private and only Open
    /// calls it.
    /// </summary>
    public class BuildListUI
    {
        // Size
        public static int Items_per_line { get => Main.settings.compact_ui ? 4 : 6; }
        /// <summary>
        /// With compact UI this is 4 * 100 + 16 + 32 = 448 pixels; otherwise it is 6 * 100 + 48 =
        /// 648.
        /// </summary>
        public static int Width { get => Items_per_line * 100 + 16 + 32; } // Buttonsize*amount + padding + scrollbar offset
        /// <summary>
        /// Lower clamp for the list area in PopulateItems, and part of the starting rectangle
        /// height in GetMainGrid.
        /// </summary>
        private const int Min_bottom_height = 200; // Just under 2 lines of items

        // Parent object
        public const int Header_height = 53;
        /// <summary>
        /// Pixel height of grid row 1, which holds the five mode buttons.
        /// </summary>
        private const int Top_height = 80;
        /// <summary>
        /// Upper clamp for the list area; content taller than this makes ValidateScroll show the
        /// scrollbar.
        /// </summary>
        private static int Max_bottom_height { get => Main.settings.compact_ui ? 600 : 800; }

        // Singleton
        private static BuildListUI main;
        /// <summary>
        /// Static so a reopened window comes back where it was; a zero X or Y makes GetMainGrid
        /// compute a default for that axis. Dragging and CloseOnMap store it, while Close does not.
        /// </summary>
        public static Vector2 last_position;

        // UI
        private Grid main_grid;

        // Bottom
        private ControlCollection items;
        /// <summary>
        /// Sections from the last PopulateItems for each category; GetItem searches these to reuse
        /// controls, and SetUpItems replaces them.
        /// </summary>
        private BuildSectionCollection[] items_selection;
        private BuildSectionCollection[] items_logistics;
        private BuildSectionCollection[] items_infrastructure;
        private BuildSectionCollection[] items_environment;
        /// <summary>
        /// Section headings; each one is null while its section is empty, created when the section
        /// gets items and closed when it empties.
        /// </summary>
        private Label selection, logistics, infrastructure, environment;

        // Header
        private Vector2 drag_offset;

        // Scroll
        private ScrollPresets scroll;

        // Items dirty
        private bool dirty = false;

        /// <summary>
        /// The order is required here: the arrays must exist before GetBottom, and main_grid must
        /// exist before any part is transferred into it.
        /// </summary>
        private BuildListUI()
        {
            // Set singleton
            main = this;

            // Sections
            items_selection = new BuildSectionCollection[0];
            items_logistics = new BuildSectionCollection[0];
            items_infrastructure = new BuildSectionCollection[0];
            items_environment = new BuildSectionCollection[0];

            // UI            
            GetMainGrid(last_position);
            // GetBottom calls PopulateItems, which can set main_grid's size, so GetMainGrid has to
            // run first.
            GetBottom();
            GetTop();
            GetTrim();
            GetHeader();

            // Size change
            main_grid.OnSizeChange += () => STMG.UI.Utility.ControlPlacement.ClampToScreen(main_grid, Main.window.GWidth, Main.window.GHeight);

            // Transfer object
            Main.ui_gui.Transfer(main_grid);
        }

        /// <summary>
        /// Returns the control of the listed item for an entity, or null when the window is closed,
        /// the entity is null or it is not listed. The sections are checked in the order
        /// infrastructure, logistics, environment, then selection.
        /// </summary>
        public static IControl GetItemControl(EntityWithIcon entity)
        {
            if (main == null || entity == null) return null;

            return
                GetItemControl(main.items_infrastructure, entity) ??
                GetItemControl(main.items_logistics, entity) ??
                GetItemControl(main.items_environment, entity) ??
                GetItemControl(main.items_selection, entity);
        }

        /// <summary>
        /// Only the first section whose ID equals the entity's Sort_id.Section is searched, and the
        /// break stops the loop after it. Null slots are skipped because GetItem clears every slot
        /// it moves an item out of.
        /// </summary>
        public static IControl GetItemControl(BuildSectionCollection[] build_items, EntityWithIcon entity)
        {
            for (int i = 0; i < build_items.Length; i++)
            {
                if (build_items[i].ID != entity.Sort_id.Section) continue;

                BuildSectionCollection sec = build_items[i];
                for (int j = 0; j < sec.Items.Count; j++)
                {
                    if (sec.Items[j] != null && sec.Items[j].Entity == entity)
                        return sec.Items[j].Main_control;
                }
                break;
            }
            return null;
        }

        /// <summary>
        /// Drops any running animation on the window and applies its pending size at once.
        /// </summary>
        public static void FinishAnimation()
        {
            if (main == null) return;

            main.main_grid.ClearAnimation();
            main.main_grid.TryUpdateSize();
        }
        /// <summary>
        /// True only while an instance exists, is attached to a UI and is not in its closing
        /// animation.
        /// </summary>
        public static bool Opened => main != null && main.main_grid.Ui != null && !main.main_grid.Closing;
        /// <summary>
        /// Reads main directly, so it needs an open instance.
        /// </summary>
        public static IControl Main_control => main.main_grid;

        /// <summary>
        /// Creates the window on the first call; later calls rebuild the list for the new List_type
        /// and raise the window. A List_type of None closes an open window, and the sound plays
        /// only when neither early return is taken.
        /// </summary>
        public static void Open(bool play_sound = true)
        {
            if (main == null)
            {
                if (BuildHud.List_type == BuildHud.ListType.None) return;

                main = new BuildListUI();
            }
            else
            {
                if (BuildHud.List_type == BuildHud.ListType.None)
                {
                    Close();
                    return;
                }

                main.ChangeType();
                Main.ui_gui.MoveToTop(main.main_grid);
            }

            if (play_sound)
                Defaults.sound_open_ui_soft.PlayUI();
        }

        /// <summary>
        /// Resets List_type to None, so a later Open with the same state does not bring the window
        /// back. main is cleared at once, while the old grid still animates closed, so an Open
        /// during that animation builds a new instance.
        /// </summary>
        public static void Close()
        {
            if (main == null) return;

            BuildHud.List_type = BuildHud.ListType.None;
            main.main_grid.CloseWithAnimation();
            main = null;
        }

        /// <summary>
        /// Unlike Close, this keeps List_type and stores the position, so the next Open recreates
        /// the window at the same place with the same section.
        /// </summary>
        public static void CloseOnMap()
        {
            if (main == null) return;

            last_position = main.main_grid.Location_local;
            main.main_grid.CloseWithAnimation();
            main = null;
        }

        /// <summary>
        /// Refreshes the counts shown on every section without rebuilding the list.
        /// </summary>
        public static void UpdateCount()
        {
            if (main == null) return;

            for (int i = 0; i < main.items_selection.Length; i++)
                main.items_selection[i].UpdateCount();

            for (int i = 0; i < main.items_logistics.Length; i++)
                main.items_logistics[i].UpdateCount();

            for (int i = 0; i < main.items_infrastructure.Length; i++)
                main.items_infrastructure[i].UpdateCount();

            for (int i = 0; i < main.items_environment.Length; i++)
                main.items_environment[i].UpdateCount();
        }

        /// <summary>
        /// Defers the rebuild to the grid's next update, so several unlocks in one frame trigger
        /// one PopulateItems.
        /// </summary>
        public static void OnUnlock()
        {
            if (main == null) return;

            main.dirty = true;
        }

        /// <summary>
        /// A rebuild is enough to change type, because PopulateItems ends by scrolling to the
        /// section that matches List_type.
        /// </summary>
        private void ChangeType()
        {
            PopulateItems();
        }

        /// <summary>
        /// Works out the resting position that the opening animation moves to. Example for X with
        /// no stored value, no compact UI, zoom 1 and a window 1920 wide: 1920 - 648 - 18 = 1254.
        /// </summary>
        private void GetMainGrid(Vector2 position)
        {
            float x = position.X == 0 ? Main.window.GWidth - Width * Main.ui_gui.Zoom - (Main.settings.compact_ui ? 0 : 18) : position.X;
            float y = position.Y;
            // With no stored Y, compact UI centres the top edge vertically; otherwise the window
            // is placed so its full maximum height, including the trim, ends at the bottom of the
            // screen.
            if (y == 0)
            {
                if (Main.settings.compact_ui)
                    y = Main.window.GHeight * 0.5f;
                else
                {
                    y = Header_height + Top_height + Max_bottom_height + GraphicsCollection.Panel_bm_trim.Height;
                    y = Main.window.GHeight - y * Main.ui_gui.Zoom;
                }
            }
            // Written even when defaults were computed, so later drags and reopenings start from a
            // known position.
            last_position = new Vector2(x, y);

            // Rectangle
            ContentRectangle rec = new(Main.mouse.mouse_screen.X, Main.mouse.mouse_screen.Y, Width, Header_height + Top_height + Min_bottom_height, 0.5f); // Start size to ge the center
            rec.absolute_position = true;

            // Grid
            main_grid = new Grid(rec, 1, 3, SizeType.Ratio);
            main_grid.SetRow(0, SizeType.Pixel, Header_height);
            main_grid.SetRow(1, SizeType.Pixel, Top_height);

            // Animations
            main_grid.Opacity = 0;
            // Mouse input stays off until the opening animation ends. The handler below turns it
            // back on and then clears all end handlers, so later size animations do not run it
            // again.
            main_grid.Mouse_visible = false;

            Animation anim = AnimationPresets.Zoom(0.5f, 0.08f);
            anim.Add(AnimationPresets.Opacity(0, 0.08f));
            main_grid.SetCloseAnimation(anim);

            anim = AnimationPresets.Location(new(x, y), 0.2f);
            anim.Add(AnimationPresets.Opacity(1, 0.2f));
            anim.Add(AnimationPresets.Zoom(1, 0.2f));
            main_grid.SetAnimation(anim);

            main_grid.OnAnimationEnd += () =>
            {
                main_grid.Mouse_visible = true;
                main_grid.OnAnimationEnd.Clear();
            };

            main_grid.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_grid);
            // Handles a pending rebuild from OnUnlock, but only while the window is attached and
            // not closing.
            main_grid.OnUpdate += () =>
            {
                if (!dirty || main_grid.Closing || main_grid.Ui == null) return;

                dirty = false;
                PopulateItems();
            };
        }

        /// <summary>
        /// The header panel also works as the drag handle. Releasing the mouse invokes
        /// OnSizeChange, whose constructor handler clamps the dragged window back onto the screen.
        /// </summary>
        private void GetHeader()
        {
            // Panel
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 0);

            // Content
            ControlCollection coll = new(ContentRectangle.Stretched);
            panel.TransferContent(coll);

            // Title
            Label title = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetBuildMode("build_list"), 20);
            title.Color = LabelPresets.Color_gold;
            coll.Transfer(title);

            // Close button
            Button close = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32, 1), GraphicsCollection.Icon_close);
            close.horizontal_alignment = HorizontalAlignment.Right;
            close.vertical_alignment = VerticalAlignment.Bottom;
            close.Margin_local = new(5, 15, 5, 6);
            coll.Transfer(close);

            // Action
            close.OnButtonPress += Close;
            close.OnMouseStillTime += () => RoutesUI.GetCloseTooltip(close);

            // Dragging
            panel.OnMousePress += StartWindowDrag;
            panel.OnMouseHold += WindowDrag;
            panel.OnMouseRelease += () =>
            {
                main_grid.OnSizeChange.Invoke();
            };
        }

        /// <summary>
        /// Stores the pointer position minus the window location, both divided by the parent's
        /// zoom. WindowDrag subtracts this offset, so the grabbed point stays under the pointer.
        /// </summary>
        private void StartWindowDrag()
        {
            if (!Opened) return;

            ContentRectangle content = main_grid.Parent.GetRectangleGlobal();
            drag_offset = (main_grid.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom - main_grid.Location_local / content.global.zoom;
        }

        /// <summary>
        /// Example with the parent at the origin and zoom 2: the pointer at (400,300) and the
        /// location at (200,100) give an offset of (100,100). Moving the pointer to (500,300) gives
        /// pos (150,50) and a location of (300,100).
        /// </summary>
        private void WindowDrag()
        {
            if (!Opened) return;

            ContentRectangle content = main_grid.Parent.GetRectangleGlobal();
            Vector2 pos = (main_grid.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom - drag_offset;
            main_grid.Location_local = pos * content.global.zoom;
            last_position = main_grid.Location_local;
        }
        /// <summary>
        /// Fills row 1 with a five-column grid, one mode button per column.
        /// </summary>
        private void GetTop()
        {
            // Wrapper
            Panel wrapper = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
            wrapper.use_multi_texture = true;
            main_grid.Transfer(wrapper, 0, 1);

            ControlCollection wrapper_coll = new(ContentRectangle.Stretched);
            wrapper.TransferContent(wrapper_coll);

            // Grid
            Grid grid = new(ContentRectangle.Stretched, 5, 1, SizeType.Ratio);
            wrapper_coll.Transfer(grid);

            // Buttons
            grid.Transfer(GetRemoveButton(), 0, 0);
            grid.Transfer(GetRemoveRailsButton(), 1, 0);
            grid.Transfer(GetRemoveSignalsButton(), 2, 0);
            grid.Transfer(GetBlueprintButton(), 3, 0);
            grid.Transfer(GetUpgradeButton(), 4, 0);
        }

        /// <summary>
        /// Builds the list area: items is the moving content inside a vertical scroll wrapper, and
        /// dragging or using the wheel on the panel scrolls it.
        /// </summary>
        private void GetBottom()
        {
            // Panel
            Panel panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            panel.use_multi_texture = true;
            panel.Use_scissors = true;
            panel.button = MouseButton.Right;
            main_grid.Transfer(panel, 0, 2);

            // Controls
            items = new(new ContentRectangle(0, 0, 0, 0));
            items.horizontal_alignment = HorizontalAlignment.Stretch;
            items.draw_only_on_parent = true;
            scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0, 8, 4, 8));
            scroll.SetContent(items);
            // Hidden at first; ValidateScroll shows the scrollbar only when the content is taller
            // than the visible height.
            scroll.HideScroll();
            scroll.wheel_scroll_sensitivity = 98;
            items.OnUpdate += scroll.UpdatePos;
            panel.TransferContent(scroll.Main_control);

            // Scroll
            panel.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            panel.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            // Start
            PopulateItems();
        }

        /// <summary>
        /// Added to the grid from row 1 with span arguments, so it covers the button row and the
        /// list.
        /// </summary>
        private void GetTrim()
        {
            Image bm = new(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            main_grid.Transfer(bm, 0, 1, 1, 2);
        }

        /// <summary>
        /// The enabled state of each mode button is evaluated again on every update from the
        /// world's limitations and unlocks.
        /// </summary>
        private IControl GetRemoveButton()
        {
            Button _button = GetButton(GraphicsCollection.Icon_remove_mode);
            _button.OnButtonPress += SetRemoveMode;
            _button.OnMouseStillTime += () => GetRemoveModeTooltip(_button);
            _button.OnUpdate += () => { _button.Enabled = CanDestroySomething(); };
            return _button;
        }

        private IControl GetRemoveRailsButton()
        {
            Button _button = GetButton(GraphicsCollection.Icon_remove_mode_rails);
            _button.OnButtonPress += SetRemoveModeRails;
            _button.OnMouseStillTime += () => GetRemoveModeRailsTooltip(_button);
            _button.OnUpdate += () => { _button.Enabled = CanRemoveRails(); };
            return _button;
        }

        private IControl GetRemoveSignalsButton()
        {
            Button _button = GetButton(GraphicsCollection.Icon_remove_mode_signals);
            _button.OnButtonPress += SetRemoveModeSignals;
            _button.OnMouseStillTime += () => GetRemoveModeSignalsTooltip(_button);
            _button.OnUpdate += () => { _button.Enabled = Main.World.Limitations.D_rails; };
            return _button;
        }

        private IControl GetBlueprintButton()
        {
            Button _button = GetButton(GraphicsCollection.Icon_blueprint);
            _button.OnButtonPress += SetBlueprint;
            _button.OnMouseStillTime += () => GetBlueprintTooltip(_button);
            // && binds tighter than ||, so the button is enabled when rails are allowed inside an
            // advisor tutorial, or inside any scenario whatever D_rails says.
            _button.OnUpdate += () => _button.Enabled = Main.World.Limitations.D_rails && Main.World.Tutorial is AdvisorTutorialSystem || Main.World.Tutorial is ScenarioSystem;
            return _button;
        }

        private IControl GetUpgradeButton()
        {
            Button _button = GetButton(GraphicsCollection.Icon_upgrade_big);
            _button.OnButtonPress += SetUpgrade;
            _button.OnMouseStillTime += () => GetUpgradeTooltip(_button);
            _button.OnUpdate += () => { _button.Enabled = Main.World.threshold.can_upgrade; };
            _button.SetTag((short)UITag.building_city_hall);
            return _button;
        }

        /// <summary>
        /// Shared style for the mode buttons: centred, a 32-pixel margin and fading in from zero
        /// opacity.
        /// </summary>
        private Button GetButton(ISpriteUI sprite)
        {
            Button bn = ButtonPresets.Icon(new ContentRectangle(0, 0, sprite.Width, sprite.Height, 0.8f) { horizontal_alignment = HorizontalAlignment.Center, vertical_alignment = VerticalAlignment.Center }, sprite);
            bn.Margin_local = new FloatSpace(32);
            bn.Opacity = 0;
            bn.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            bn.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            return bn;
        }

        /// <summary>
        /// Rails must be allowed; after that, edit mode is enough, and otherwise at least one rail
        /// type must be unlocked.
        /// </summary>
        private bool CanRemoveRails()
        {
            if (!Main.World.Limitations.D_rails) return false;

            if (Main.World.edit_mode) return true;

            for (int i = 0; i < Main.World.threshold.Rails.Length; i++)
            {
                if (Main.World.threshold.Rails[i].Unlocked)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True if any one of the city, factory, station or warehouse limitations is set.
        /// </summary>
        private bool CanDestroySomething()
        {
            return
                Main.World.Limitations.D_city ||
                Main.World.Limitations.D_factories ||
                Main.World.Limitations.D_stations ||
                Main.World.Limitations.D_warehouse;
        }

        // Remove mode
        private void SetRemoveMode()
        {
            // When the current build type falls in the general range and is not Upgrade, it is
            // kept and only remove mode is switched on. Otherwise the first unlocked city hall is
            // chosen, with warehouse index 0 as the fallback.
            if (RemoveModeGeneralType() && Main.World.build_data.Build_id != BuildID.Upgrade)
            {
                if (!Main.World.Build_mode) Main.World.ToggleBuildMode();
                Main.World.build_data.Remove_mode = true;
                return;
            }

            for (int i = 0; i < Main.World.threshold.City_halls.Length; i++)
            {
                if (Main.World.threshold.City_halls[i].Unlocked)
                {
                    Main.World.build_data.SetBuildMode(BuildID.CityHall, i);
                    Main.World.build_data.Remove_mode = true;
                    return;
                }
            }

            Main.World.build_data.SetBuildMode(BuildID.Warehouse, 0);
            Main.World.build_data.Remove_mode = true;
        }

        private bool RemoveModeGeneralType()
        {
            // Depends on the declaration order of BuildID: every value from FactoryExpansion to
            // Road counts, except TrainDepot. Reordering the enum changes what this accepts.
            return Main.World.build_data.Build_id is >= BuildID.FactoryExpansion and <= BuildID.Road && Main.World.build_data.Build_id != BuildID.TrainDepot;
        }

        private void GetRemoveModeTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetBuildMode("remove_mode"));
        }

        // Remove Mode Rails
        private void SetRemoveModeRails()
        {
            // Keeps an active rail or bridge build. Otherwise it picks the first unlocked rail
            // index, or index 0 in edit mode; if nothing qualifies, nothing changes.
            if (Main.World.Build_mode && Main.World.build_data.Build_id is BuildID.Rails or BuildID.RailBridge)
            {
                Main.World.build_data.Remove_mode = true;
                return;
            }

            for (int i = 0; i < Main.World.threshold.Rails.Length; i++)
            {
                if (Main.World.threshold.Rails[i].Unlocked || Main.World.edit_mode)
                {
                    Main.World.build_data.SetBuildMode(BuildID.Rails, i);
                    Main.World.build_data.Remove_mode = true;
                    return;
                }
            }
        }

        private void GetRemoveModeRailsTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetBuildMode("remove_mode_rails"));
        }

        // Remove Mode Rail Signal
        private void SetRemoveModeSignals()
        {
            // Same pattern for signals, but without the edit-mode override that the rails have.
            if (Main.World.Build_mode && Main.World.build_data.Build_id == BuildID.RailSignal)
            {
                Main.World.build_data.Remove_mode = true;
                return;
            }

            for (int i = 0; i < Main.World.threshold.Rail_signals.Length; i++)
            {
                if (Main.World.threshold.Rail_signals[i].Unlocked)
                {
                    Main.World.build_data.SetBuildMode(BuildID.RailSignal, i);
                    Main.World.build_data.Remove_mode = true;
                    return;
                }
            }
        }

        private void GetRemoveModeSignalsTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetBuildMode("remove_mode_signals"));
        }

        // Blueprint
        private void SetBlueprint()
        {
            // Remove mode is cleared first so the new mode does not start in removal; blueprints
            // use index -1 and upgrade uses index 0.
            if (Main.World.build_data.Remove_mode) Main.World.build_data.Remove_mode = false;
            Main.World.build_data.SetBuildMode(BuildID.Blueprint, -1);
        }

        // Upgrade
        private void SetUpgrade()
        {
            if (Main.World.build_data.Remove_mode) Main.World.build_data.Remove_mode = false;
            Main.World.build_data.SetBuildMode(BuildID.Upgrade, 0);
        }

        private void GetBlueprintTooltip(IControl parent)
        {
            TooltipPreset tp = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("blueprint"));
            tp.AddDescription(Main.data.Localization.GetBuildMode("blueprint_info"));
            tp.AddToControlBellow(parent);
        }

        private void GetUpgradeTooltip(IControl parent)
        {
            TooltipPreset tp = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("upgrade"));
            tp.AddDescription(Main.data.Localization.GetBuildMode("upgrade_info"));
            tp.AddToControlBellow(parent);
        }

        // Populate items
        private void PopulateItems()
        {
            // Sections are laid out in a fixed order with one running height. Each snapshot taken
            // after a section is where the next section starts, and the scroll target below uses
            // these snapshots.
            float height = 0;

            GetSelection(ref height);
            float h_select = height;

            GetLogistics(ref height);
            float h_logi = height;

            GetInfrastructure(ref height);
            float h_infra = height;

            GetEnvironment(ref height);
            // Gives the height of the last non-empty section among logistics, infrastructure and
            // environment. If environment is empty, height - h_infra is 0, so infrastructure's
            // height is used, and so on; the result is 0 when all three are empty.
            float h_env = height - h_infra;
            if (h_env == 0) h_env = height - h_logi;
            if (h_env == 0) h_env = height - h_select;

            // Subtracts 132 and adds the rest as extra space below the content, so the last
            // section can be scrolled towards the top. Example: a last section 500 tall adds 368.
            // Padding of Max_bottom_height or more is dropped.
            h_env -= 32 * 4 + 4;
            if (h_env >= Max_bottom_height) h_env = 0;

            // Animation
            items.Size_local = new Vector2(0, height + h_env);

            // The clamped value is the visible list height, which ValidateScroll compares with the
            // full content height.
            height = MathHelper.Clamp(height, Min_bottom_height, Max_bottom_height);

            ValidateScroll(height);

            height += Header_height + Top_height;

            // While the window is still invisible, before the opening animation, the size is set
            // directly; once visible, it animates.
            if (main_grid.Size_local.Y != height)
            {
                if (main_grid.Opacity == 0)
                {
                    main_grid.Size_local = new Vector2(main_grid.Size_local.X, height);
                }
                else
                {
                    main_grid.SetAnimation(AnimationPresets.Size(new Vector2(main_grid.Size_local.X, height), 0.2f));
                }
            }

            // Moves the content so the chosen section's top sits 8 pixels from the top. Example: a
            // selection section 300 tall with Logistics chosen gives Y = -292. An empty target
            // section leaves Y at 0.
            Vector2 pos = default;
            switch (BuildHud.List_type)
            {
                case BuildHud.ListType.Logistics:
                    if (logistics != null) pos.Y = -h_select + 8;
                    break;
                case BuildHud.ListType.Infrastructure:
                    if (infrastructure != null) pos.Y = -h_logi + 8;
                    break;
                case BuildHud.ListType.Environment:
                    if (environment != null) pos.Y = -h_infra + 8;
                    break;
                case BuildHud.ListType.Selection:
                    if (selection != null) pos.Y = 8;
                    break;
            }
            items.SetAnimation(AnimationPresets.Location(pos, 0.2f));
        }

        /// <summary>
        /// Example with 800 visible and 1600 of content: the thumb is 800 / 1600 * 800 = 400,
        /// clamped to between 50 and 720, and the maximum scroll is 800.
        /// </summary>
        private void ValidateScroll(float height)
        {
            float size = items.Size_local.Y;
            if (height < size)
            {
                scroll.SetVerticalScrollSize((int)Math.Clamp(height / size * height, 50, height * 0.9f));
                scroll.SetVerticalMaxScroll((int)(size - height));
                scroll.ShowScroll();

                // height - size is the lowest allowed Y, here -800, so the current position is
                // kept unless it would scroll past the end of the content.
                size = Math.Max(items.Location_local.Y, height - size);
                items.SetAnimation(AnimationPresets.Location(new(0, size), 0.1f));
            }
            else
            {
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();
                items.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
            }
        }

        /// <summary>
        /// Labels are dim, fading-in children of items; SetUpItems gives them their position.
        /// </summary>
        private Label GetLabel(string name)
        {
            Label lb = LabelPresets.GetDefaultBold(name);
            lb.horizontal_alignment = HorizontalAlignment.Center;
            lb.Color = Color.White * 0.2f;
            lb.Opacity = 0;
            items.Transfer(lb);
            lb.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            lb.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            return lb;
        }

        // Logistics
        private void GetLogistics(ref float height)
        {
            // This local hides the items field, which is why GetItem refers to this.items for the
            // control collection.
            GrowArray<BuildSectionCollection> items = new(4);

            GetBuildItems(Main.data.Rails, Main.World.threshold.Rails, BuildID.Rails, items, items_logistics);
            GetBuildItems(Main.data.RailBridges, Main.World.threshold.Rail_bridges, BuildID.RailBridge, items, items_logistics);
            // show_hidden is false, so hidden signals stay out of the list even in edit mode.
            GetBuildItems(Main.data.RailSignals, Main.World.threshold.Rail_signals, BuildID.RailSignal, items, items_logistics, false);
            GetBuildItems(Main.data.Stations, Main.World.threshold.Stations, BuildID.Station, items, items_logistics);
            GetBuildItems(Main.data.DistributionCenters, Main.World.threshold.Distribution_centers, BuildID.DistributionCenter, items, items_logistics);
            GetBuildItems(Main.data.TrainDepots, Main.World.threshold.Train_depots, BuildID.TrainDepot, items, items_logistics);

            // Blueprints are listed only in an advisor tutorial, a scenario or edit mode.
            if (Main.World.Tutorial is AdvisorTutorialSystem || Main.World.Tutorial is ScenarioSystem || Main.World.edit_mode)
                GetBuildItems(Main.data.Blueprints, Main.World.threshold.Blueprints, BuildID.Blueprint, items, items_logistics);

            if (Main.World.edit_mode)
            {
                GetBuildItems(Main.data.Wagons, Main.World.threshold.Wagons, BuildID.Train, items, items_logistics);
                GetBuildItems(Main.data.Rails, BuildID.TrainSpawner, items, items_environment);
            }

            // Closes the heading when the section empties and creates it when items appear; in the
            // other cases the existing heading is kept.
            if (items.Count == 0 && logistics != null)
            {
                logistics.CloseWithAnimation();
                logistics = null;
            }
            else if (items.Count > 0 && logistics == null)
                logistics = GetLabel(Main.data.Localization.GetBuildMode("logistics"));

            items_logistics = SetUpItems(logistics, items_logistics, items, ref height);
        }

        /// <summary>
        /// Replaces a category's sections with the newly gathered ones, positions its label and
        /// advances height. The old sections are cleaned up first; by this point GetItem has nulled
        /// every slot it reused, so only items that were not requested again remain in them.
        /// </summary>
        private BuildSectionCollection[] SetUpItems(Label label, BuildSectionCollection[] items, GrowArray<BuildSectionCollection> new_items, ref float height)
        {
            for (int i = 0; i < items.Length; i++)
                items[i].CleanUp();

            new_items.Sort(BuildSectionCollection.Smaller);
            items = new_items.ToArray();
            // An empty category adds no height, so the next section starts where this one would
            // have.
            if (items.Length == 0) return items;

            // Example: from 0, the 16-pixel gap puts the label at Y 16, and the label takes
            // another 56, so the items start at 72.
            height += 16;
            if (label != null)
            {
                // The target Y is divided by the label's zoom, matching the units of its
                // Location_local.
                Vector2 pos = new(0, height / label.Zoom_local);
                if (label.Opacity == 0)
                    label.Location_local = pos;
                else
                    label.SetAnimation(AnimationPresets.Location(pos, 0.2f));

                height += 32 * 2 - 8; // Height of text + margin
            }

            // A category with a single section is laid out centred; otherwise each section stacks
            // below the previous one.
            if (items.Length == 1) items[0].SortItemsCenter(ref height);
            else for (int i = 0; i < items.Length; i++) items[i].SortItems(ref height);
            return items;
        }

        // Infrastructure
        private void GetInfrastructure(ref float height)
        {
            GrowArray<BuildSectionCollection> items = new(4);

            GetBuildItems(Main.data.Warehouses, Main.World.threshold.Warehouses, BuildID.Warehouse, items, items_infrastructure);
            GetBuildItems(Main.data.CityHalls, Main.World.threshold.City_halls, BuildID.CityHall, items, items_infrastructure);
            GetBuildItems(Main.data.Factories, Main.World.threshold.Factories, BuildID.Factory, items, items_infrastructure);

            // Managing the label
            if (items.Count == 0 && infrastructure != null)
            {
                infrastructure.CloseWithAnimation();
                infrastructure = null;
            }
            else if (items.Count > 0 && infrastructure == null)
                infrastructure = GetLabel(Main.data.Localization.GetBuildMode("industries"));

            items_infrastructure = SetUpItems(infrastructure, items_infrastructure, items, ref height);
        }

        // Environment
        private void GetEnvironment(ref float height)
        {
            GrowArray<BuildSectionCollection> items = new(4);

            if (Main.World.edit_mode) GetBuildItems(Main.data.Tiles, BuildID.Tile, items, items_environment);

            GetBuildItems(Main.data.Trees, Main.World.threshold.Trees, BuildID.Tree, items, items_environment);
            GetBuildItems(Main.data.Deco, Main.World.threshold.Deco, BuildID.Deco, items, items_environment);

            if (Main.World.edit_mode)
                GetBuildItems(Main.data.Deposits, BuildID.Deposit, items, items_environment);

            // Managing the label
            if (items.Count == 0 && environment != null)
            {
                environment.CloseWithAnimation();
                environment = null;
            }
            else if (items.Count > 0 && environment == null)
                environment = GetLabel(Main.data.Localization.GetBuildMode("environment"));

            items_environment = SetUpItems(environment, items_environment, items, ref height);
        }

        // Selection
        private void GetSelection(ref float height)
        {
            // Only the first matching type of the selected object is used; other selections leave
            // the expansion section empty.
            GrowArray<BuildSectionCollection> items = new(4);

            if (Main.World.selected.User_parent is CityHallUser city)
                GetCity(city, items);
            else if (Main.World.selected.User_parent is FactoryUser factory)
                GetFactory(factory, items);
            else if (Main.World.selected.User_parent is StationUser station)
                GetStation(station, items);
            else if (Main.World.selected.User_parent is WarehouseUser warehouse)
                GetWarehouse(warehouse, items);
            else if (Main.World.selected.User_parent is DistributionCenterUser distribution_center)
                GetDistributionCenter(distribution_center, items);

            // Managing the label
            if (items.Count == 0 && selection != null)
            {
                selection.CloseWithAnimation();
                selection = null;
            }
            else if (items.Count > 0 && selection == null)
                selection = GetLabel(Main.data.Localization.GetBuildMode("expansion"));

            items_selection = SetUpItems(selection, items_selection, items, ref height);
        }

        // Selection City
        private void GetCity(CityHallUser user, GrowArray<BuildSectionCollection> items)
        {
            CityHallEntity entity = (CityHallEntity)user.entity;

            GetBuildItems(entity.Roads, Main.World.threshold.Roads, user.Threshold.Roads, user.Threshold.Open_conditions, BuildID.Road, items, items_selection);
            GetBuildItems(entity.Bridges, Main.World.threshold.Bridges, user.Threshold.Bridges, user.Threshold.Open_conditions, BuildID.Bridge, items, items_selection);
            GetBuildItems(entity.Residences, Main.World.threshold.Residential_buildings, user.Threshold.Residential_buildings, user.Threshold.Open_conditions, BuildID.ResidentialBuilding, items, items_selection);
            GetBuildItems(entity.Storages, Main.World.threshold.City_storage, user.Threshold.City_storage, user.Threshold.Open_conditions, BuildID.CityStorage, items, items_selection);
            GetBuildItems(entity.Commercial, Main.World.threshold.Commercial_buildings, user.Threshold.Commercial_buildings, user.Threshold.Open_conditions, BuildID.CommercialBuilding, items, items_selection);
            GetBuildItems(entity.Services, Main.World.threshold.Service_buildings, user.Threshold.Service_buildings, user.Threshold.Open_conditions, BuildID.ServiceBuilding, items, items_selection);
            GetBuildItems(entity.Decorations, Main.World.threshold.City_decorations, user.Threshold.City_decorations, user.Threshold.Open_conditions, BuildID.CityDecoration, items, items_selection);
        }

        // Selection Factory
        private void GetFactory(FactoryUser user, GrowArray<BuildSectionCollection> items)
        {
            FactoryEntity entity = (FactoryEntity)user.entity;

            // Each lambda counts how many of an entity this factory already has. Plantations and
            // expansions both read Settings.Expansion.
            Func<EntityWithCost, int> GetPlants = (entity) => GetFactoriesCount(user, entity);
            Func<EntityWithCost, int> GetRoads = (entity) => GetRoadsCount(user.Settings.Roads, entity);
            Func<EntityWithCost, int> GetBridges = (entity) => GetBridgesCount(user.Settings.Bridges.GetReadOnly(), entity);

            GetBuildItems(entity.Roads, Main.World.threshold.Roads, BuildID.Road, items, GetRoads, items_selection);
            GetBuildItems(entity.Bridges, Main.World.threshold.Bridges, BuildID.Bridge, items, GetBridges, items_selection);
            GetBuildItems(entity.Plantations, Main.World.threshold.Plantations, BuildID.Plantation, items, GetPlants, items_selection);
            GetBuildItems(entity.Expansions, Main.World.threshold.Factory_expansions, BuildID.FactoryExpansion, items, GetPlants, items_selection);
        }

        private int GetRoadsCount(ThreadSafeUserArray<RoadUser> roads, EntityWithCost entity)
        {
            int count = 0;

            // Walks a sparse array that has null holes: j moves over slots and i counts non-null
            // entries, stopping after roads.count of them. Example: slots [A, null, B] with count
            // 2 stop after j = 2.
            for (int i = 0, j = 0; i < roads.count; j++)
            {
                if (roads[j] == null) continue;

                i++;
                if (roads[j].Entity == entity)
                    count++;
            }

            return count;
        }

        private int GetFactoriesCount(FactoryUser user, EntityWithCost entity)
        {
            int count = 0;

            for (int i = 0; i < user.Settings.Expansion.Count; i++)
            {
                if (user.Settings.Expansion[i].entity == entity)
                    count++;
            }

            return count;
        }

        private int GetBridgesCount(GrowArrayRead<BridgeData> bridges, EntityWithCost entity)
        {
            int count = 0;

            for (int i = 0; i < bridges.Count; i++)
            {
                // A bridge is matched by the entity of its starting ramp.
                if (bridges[i].ramp_start.entity == entity)
                    count++;
            }

            return count;
        }

        // Selection Distribution Center
        private void GetDistributionCenter(DistributionCenterUser user, GrowArray<BuildSectionCollection> items)
        {
            DistributionCenterEntity entity = user.Entity;
            // Expansions are counted like a warehouse's, from the user's expansion list.
            Func<EntityWithCost, int> GetCount = (entity) => GetWarehouseCount(user.Expansions, entity);
            Func<EntityWithCost, int> GetRoads = (entity) => GetRoadsCount(user.Roads, entity);
            Func<EntityWithCost, int> GetBridges = (entity) => GetBridgesCount(user.Bridges.GetReadOnly(), entity);

            GetBuildItems(user.Entity.Expansions, Main.World.threshold.Warehouse_expansions, BuildID.WarehouseExpansion, items, GetCount, items_selection);
            GetBuildItems(entity.Roads, Main.World.threshold.Roads, BuildID.Road, items, GetRoads, items_selection);
            GetBuildItems(entity.Bridges, Main.World.threshold.Bridges, BuildID.Bridge, items, GetBridges, items_selection);
        }

        // Selection Station
        private void GetStation(StationUser user, GrowArray<BuildSectionCollection> items)
        {
            // Platforms and man-made decor are counted from the station's own lists; bridges use
            // the shared bridge count.
            Func<EntityWithCost, int> GetCount = (entity) => GetStationCount(user, entity);
            Func<EntityWithCost, int> GetManMadeCount = (entity) => GetStationManMadeCount(user, entity);
            Func<EntityWithCost, int> GetBridges = (entity) => GetBridgesCount(user.bridges.GetReadOnly(), entity);

            GetBuildItems(user.entity.Platforms, Main.World.threshold.Station_platforms, BuildID.StationPlatform, items, GetCount, items_selection);
            GetBuildItems(user.entity.ManMade, Main.World.threshold.Man_made_decor, BuildID.ManMade, items, GetManMadeCount, items_selection);
            GetBuildItems(user.entity.Bridges, Main.World.threshold.Bridges, BuildID.Bridge, items, GetBridges, items_selection);
        }

        private int GetStationCount(StationUser user, EntityWithCost entity)
        {
            int count = 0;

            for (int i = 0; i < user.platforms.Count; i++)
            {
                if (user.platforms[i].Entity == entity)
                    count++;
            }

            return count;
        }
        private int GetStationManMadeCount(StationUser user, EntityWithCost entity)
        {
            int count = 0;

            for (int i = 0; i < user.man_made.Count; i++)
            {
                if (user.man_made[i].Entity == entity)
                    count++;
            }

            return count;
        }

        // Selection Warehouse
        private void GetWarehouse(WarehouseUser user, GrowArray<BuildSectionCollection> items)
        {
            // Uses the same counting helpers as the distribution center, on this warehouse's
            // lists.
            Func<EntityWithCost, int> GetCount = (entity) => GetWarehouseCount(user.Expansions, entity);
            Func<EntityWithCost, int> GetRoads = (entity) => GetRoadsCount(user.Roads, entity);
            Func<EntityWithCost, int> GetBridges = (entity) => GetBridgesCount(user.Bridges, entity);

            GetBuildItems(user.Entity.Expansions, Main.World.threshold.Warehouse_expansions, BuildID.WarehouseExpansion, items, GetCount, items_selection);
            GetBuildItems(user.Entity.Roads, Main.World.threshold.Roads, BuildID.Road, items, GetRoads, items_selection);
            GetBuildItems(user.Entity.Bridges, Main.World.threshold.Bridges, BuildID.Bridge, items, GetBridges, items_selection);
        }

        private int GetWarehouseCount(GrowArrayRead<WarehouseExpansionUser> expansions, EntityWithCost entity)
        {
            int count = 0;

            for (int i = 0; i < expansions.Count; i++)
            {
                if (expansions[i].entity == entity)
                    count++;
            }

            return count;
        }

        // General get build items

        // Not decided yet item
        private void GetBuildItems<T>(EntityCollection<T> entities, BuildID id, GrowArray<BuildSectionCollection> items, BuildSectionCollection[] build_items) where T : EntityWithIcon
        {
            for (int i = 0; i < entities.Length; i++)
            {
                GetItem(entities[i], id, items, build_items).SetUnlocked(() => -1);
            }
        }

        private void GetBuildItems<T>(EntityCollection<T> entities, ThresholdUnlock[] threshold, BuildID id, GrowArray<BuildSectionCollection> items, BuildSectionCollection[] build_items, bool show_hidden = true) where T : EntityWithCost
        {
            for (int i = 0; i < entities.Length; i++)
            {
                // Hidden entities are skipped unless edit mode is on and show_hidden is true.
                if (!entities[i].Visible && (!Main.World.edit_mode || !show_hidden)) continue;

                // A locked entity gets the open condition that unlocks it. Without one, it is
                // skipped unless Show_locked is set, and then the general condition list is
                // searched instead.
                if (!threshold[entities[i].Threshold_id].Unlocked && !Main.World.edit_mode)
                {
                    ThresholdCondition con = GetCondition(Main.World.threshold.Open_conditions, entities[i]);
                    if (con == null)
                    {
                        if (!entities[i].Show_locked) continue;

                        // Specific condition not found, set generic condition
                        con = GetCondition(new GrowArray<ThresholdCondition>(Main.World.threshold.All_conditions), entities[i]);
                    }

                    GetItem(entities[i], id, items, build_items).SetLocked(con);
                }
                else
                {
                    // Copies i because every iteration of a for loop shares one i. The lambda runs
                    // later, after the loop, and would otherwise read i as entities.Length.
                    int _i = i;

                    if (entities[i] is BlueprintEntity)
                        GetItem(entities[i], id, items, build_items).SetUnlocked(() => -1);
                    else GetItem(entities[i], id, items, build_items).SetUnlocked(() => threshold[entities[_i].Threshold_id].Built);
                }
            }
        }

        /// <summary>
        /// For per-object expansions, a locked entity is listed only when an open condition names
        /// it, and unlocked ones show the count from the given function.
        /// </summary>
        private void GetBuildItems<T>(EntityReference<T>[] entities, ThresholdUnlock[] threshold, BuildID id, GrowArray<BuildSectionCollection> items, Func<EntityWithCost, int> count, BuildSectionCollection[] build_items, bool show_hidden = true) where T : EntityWithCost
        {
            for (int i = 0; i < entities.Length; i++)
            {
                if (!entities[i].Entity.Visible && (!Main.World.edit_mode || !show_hidden)) continue;

                if (!threshold[entities[i].Entity.Threshold_id].Unlocked && !Main.World.edit_mode)
                {
                    ThresholdCondition con = GetCondition(Main.World.threshold.Open_conditions, (T)entities[i]);

                    // Just one item could have a break condition hidden
                    if (con != null)
                        GetItem((T)entities[i], id, items, build_items).SetLocked(con);
                }
                else
                {
                    int _i = i;
                    GetItem((T)entities[i], id, items, build_items).SetUnlocked(() => count((T)entities[_i]));
                }
            }
        }

        private void GetBuildItems<T>(EntityReference<T>[] entities, ThresholdUnlock[] threshold_a, ThresholdUnlock[] threshold_b, GrowArray<ThresholdCondition> open_conditions, BuildID id, GrowArray<BuildSectionCollection> items, BuildSectionCollection[] build_items, bool show_hidden = true) where T : EntityWithCost
        {
            for (int i = 0; i < entities.Length; i++)
            {
                // We only have this parameter for the toggle edit mode so it is not very elegant
                if (!entities[i].Entity.Visible && (!Main.World.edit_mode || !show_hidden)) continue;

                // The entity is locked unless both the world threshold and the object's own
                // threshold are unlocked; edit mode lists everything as unlocked.
                if ((!threshold_a[entities[i].Entity.Threshold_id].Unlocked || !threshold_b[entities[i].Entity.Threshold_id].Unlocked) && !Main.World.edit_mode)
                {
                    ThresholdCondition con = GetCondition(open_conditions, (T)entities[i]);

                    if (con == null)
                    {
                        // The world's conditions are searched only when the object's own threshold
                        // is unlocked; if no condition is found at all, the entity is left out of
                        // the list.
                        if (threshold_b[entities[i].Entity.Threshold_id].Unlocked)
                            con = GetCondition(Main.World.threshold.Open_conditions, (T)entities[i]) ?? GetCondition(Main.World.threshold.All_conditions, (T)entities[i]);

                        // One item could not have a condition
                        if (con == null) continue;
                    }
                    GetItem((T)entities[i], id, items, build_items).SetLocked(con);
                }
                else
                {
                    int _i = i;
                    // The count shown is Built from the object's own threshold, threshold_b, not
                    // from the world's.
                    GetItem((T)entities[i], id, items, build_items).SetUnlocked(() => threshold_b[entities[_i].Entity.Threshold_id].Built);
                }
            }
        }

        private ThresholdCondition GetCondition(ThresholdCondition[] open_conditions, EntityWithCost entity)
        {
            return GetCondition(new GrowArray<ThresholdCondition>(open_conditions), entity);
        }

        /// <summary>
        /// Returns the first condition whose unlock list contains the entity, or null when none
        /// does.
        /// </summary>
        private ThresholdCondition GetCondition(GrowArray<ThresholdCondition> open_conditions, EntityWithCost entity)
        {
            for (int i = 0; i < open_conditions.Count; i++)
            {
                for (int j = 0; j < open_conditions[i].Unlocks.Length; j++)
                {
                    if (open_conditions[i].Unlocks[j].Entity == entity)
                        return open_conditions[i];
                }
            }
            return null;
        }

        // Get item from list
        private BuildListItem GetItem(EntityWithIcon entity, BuildID id, GrowArray<BuildSectionCollection> items, BuildSectionCollection[] build_items)
        {
            // Try to find build item
            for (int i = 0; i < build_items.Length; i++)
            {
                if (build_items[i].ID != entity.Sort_id.Section) continue;

                BuildSectionCollection sec = build_items[i];
                for (int j = 0; j < sec.Items.Count; j++)
                {
                    if (sec.Items[j] != null && sec.Items[j].Entity == entity)
                    {
                        BuildListItem item = sec.Items[j];
                        sec.Items[j] = null;
                        return AddItem(item, items);
                    }
                }
                break;
            }

            // Create item
            BuildListItem new_item = new(entity, id);
            // New items pass drag and wheel input on to the scroll, so the list scrolls over items
            // as it does over the panel background.
            new_item.Main_control.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            new_item.Main_control.OnMouseWheel += scroll.ScrollVerticalWithWheel;
            this.items.Transfer(new_item.Main_control);
            return AddItem(new_item, items);
        }

        /// <summary>
        /// Groups the item into the first new section with the same section ID, or opens a new
        /// section for it.
        /// </summary>
        private BuildListItem AddItem(BuildListItem item, GrowArray<BuildSectionCollection> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].ID == item.Section)
                {
                    items[i].Items.Add(item);
                    return item;
                }
            }
            items.Add(new(item));
            return item;
        }
    }
}
