/*
 * Builds and drives the editable card for one train route node: a vertical stack holding a header
 * (index, destination name, select/locate/edit/remove buttons), an action row (action label, goods
 * and people filter buttons, add-filter button) and a conditions section. Clicks either edit the
 * node directly or open dropdowns and popups whose callbacks edit it. Most route edits sit between
 * RoutesUI.Route.RemoveFromStations and AddToStations, then notify TrainUI. Layout and reordering
 * go through the parent RouteStandardUI, which reads the public y, height and Id fields while a
 * card is dragged.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class RouteDestinationUI
    {
        /// <summary>
        /// Route node shown and edited by this card; every label and action is read from or written
        /// to it.
        /// </summary>
        public TrainRouteNode Node { get; private set; }
        /// <summary>
        /// Zero-based position of this card in the parent's Items; used to reach neighbours while
        /// dragging and passed to parent and TrainUI calls.
        /// </summary>
        public int Id { get; private set; }
        /// <summary>
        /// Vertical position and total height in the parent's layout. y is not assigned in this
        /// class, but Drag and GetCenter read it on this card and its neighbours; height comes from
        /// GetHeight.
        /// </summary>
        public float y, height;
        private readonly RouteStandardUI parent;
        private Stack main_stack;
        private Label label_id, label_name;
        private ControlCollection collection_action;
        private Label label_action;
        private Button button_add_filter;
        /// <summary>
        /// Maximum number of filter buttons; at this count the add button fades out and
        /// OnAddFilterPress does nothing.
        /// </summary>
        public const int Filter_limit = 8;
        /// <summary>
        /// One link per filter button, goods first and then people, in Transfer_settings order;
        /// SetFilters replaces the whole list.
        /// </summary>
        private GrowArray<FilterLink> filters;
        private RouteConditionsUI conditions;

        /// <summary>
        /// Gap between the mouse and the card's top, in unzoomed local units, taken at drag start
        /// so the card keeps its grip point instead of jumping to the cursor.
        /// </summary>
        private float drag_offset;
        /// <summary>
        /// Arrow shown while a world click is awaited for a new destination; null when none is
        /// open.
        /// </summary>
        private SelectionArrow arrow;
        public IControl Main_control => main_stack;
        public ScrollPresets Scroll => parent.scroll;

        /// <summary>
        /// Order matters: the stack must exist before anything is transferred into it, conditions
        /// before GetHeight (which reads conditions.Height), and GetHeader before SetId and
        /// UpdateDestination, which write to its labels.
        /// </summary>
        public RouteDestinationUI(TrainRouteNode node, int id, RouteStandardUI parent)
        {
            Node = node;
            this.parent = parent;
            GetMainStack();
            GetConditions();
            GetAction();
            GetHeader();
            GetHeight();
            SetId(id);
            UpdateDestination();
        }

        public void SetId(int id)
        {
            Id = id;
            // Shown one-based, so id 0 displays as "1.".
            label_id.Text = $"{id + 1}.";
        }

        /// <summary>
        /// Picks the name text from whether the node has a station and/or rails, appends the
        /// optional marker, then rescales the label to fit.
        /// </summary>
        public void UpdateDestination()
        {
            if (Node.Station == null)
            {
                if (Node.Rails == null)
                    label_name.Text = Main.data.Localization.GetTrainUI("destination_none");
                else
                    label_name.Text = Main.data.Localization.GetTrainUI("destination_rail");
            }
            else
            {
                if (Node.Rails == null)
                {
                    // The station's name object lists more than one user, so the count is
                    // appended; three stations sharing a name show as "Name (3)".
                    if (Node.Station.Name.Users.Length > 1)
                        label_name.Text = $"{Node.Station.Name.Name} ({Node.Station.Name.Users.Length})";
                    else
                        label_name.Text = Node.Station.Name;
                }
                else
                    label_name.Text = Main.data.Localization.GetTrainUI("destination_station_rail").Replace("{station}", Node.Station.Name);
            }

            if (Node.optional)
            {
                // Appends a separator and a colour tag built from the silver hex value, so the
                // localized "optional" word that follows uses that colour.
                label_name.Text += " - <!#" + ColorUtility.GetHex(LabelPresets.Color_silver) + ">";
                label_name.Text += Main.data.Localization.GetTrainUI("optional");
            }

            // Caps the width at 370 units: text 740 units wide gets zoom 370/740 = 0.5, while
            // short text keeps the 0.8888889 maximum.
            label_name.Zoom_local = MathHelper.Min(0.8888889f, 370f / label_name.GetSizeTextAbs.X);
        }

        /// <summary>
        /// Called when the conditions section changes size; the parent re-lays out all cards with
        /// the new height.
        /// </summary>
        public void InvalidateHeight()
        {
            GetHeight();
            parent.Relocate(true);
        }

        /// <summary>
        /// SetFilters must run first so RelocateFilters positions the rebuilt list.
        /// </summary>
        public void InvalidateFilters()
        {
            SetFilters();
            RelocateFilters();
        }

        #region Header
        private void GetMainStack()
        {
            // Starts fully transparent; on close it fades out over 0.15 s.
            main_stack = new Stack(ContentRectangle.Zero)
            {
                Content_direction = Stack.Direction.Vertical,
                horizontal_alignment = HorizontalAlignment.Stretch,
                Margin_local = new STVisual.Utility.FloatSpace(12, 6),
                Opacity = 0,
            };
            main_stack.SetCloseAnimation(AnimationPresets.Opacity(0, 0.15f, Keyframe.EaseIn));
            // A closed card must not keep receiving the pending world click or leave its arrow on
            // screen.
            main_stack.OnClose += () =>
            {
                Main.World?.Mouse_left_action.Remove(this);
                CloseArrow();
            };
        }

        private void GetHeader()
        {
            // Accepts both buttons: left drags the card to reorder it, right scrolls the list (see
            // Drag).
            Panel main_panel = new(new(0, 0, 0, 40), GraphicsCollection.Panel_dark_grey)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                use_multi_texture = true,
                button = MouseButton.Left | MouseButton.Right
            };
            main_stack.Transfer(main_panel);
            // The same handlers are attached to label_name below, because that label is
            // mouse-visible and takes presses over its area.
            main_panel.OnMousePress += BeginDrag;
            main_panel.OnMouseRelease += EndDrag;
            main_panel.OnMouseHold += Drag;
            main_panel.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
            ControlCollection main_collection = new(ContentRectangle.Stretched);
            main_panel.TransferContent(main_collection);

            ControlContainer id_container = new(new(0, 0, 50, 0));
            id_container.vertical_alignment = VerticalAlignment.Stretch;
            // The id column takes no mouse input.
            id_container.Mouse_visible = false;
            main_collection.Transfer(id_container);
            label_id = LabelPresets.GetDefaultCenter("");
            label_id.Color = LabelPresets.Color_gold;
            id_container.TransferContent(label_id);
            
            label_name = LabelPresets.GetDefault("");
            label_name.vertical_alignment = VerticalAlignment.Center;
            // Starts just right of the 50-wide id column.
            label_name.Location_local = new(56, 0);
            label_name.Color = LabelPresets.Color_gold;
            label_name.Mouse_visible = true;
            main_collection.Transfer(label_name);
            label_name.OnMousePress += BeginDrag;
            label_name.OnMouseRelease += EndDrag;
            label_name.OnMouseHold += Drag;
            label_name.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
            label_name.OnMouseStillTime += () => GetNameDuplicationTooltip(main_panel);
            // Re-evaluated on every update, so the name turns red as soon as the node becomes
            // invalid and gold again once valid.
            label_name.OnUpdate += () => label_name.Color = Node.Valid ? LabelPresets.Color_gold : LabelPresets.Color_red;
                
            // The four icon buttons are 30 wide and right-aligned at offsets -10, -40, -70 and
            // -100, forming a row from the right edge leftward.
            Button button_remove = ButtonPresets.Icon(new(-10, 0, 30, 0), GraphicsCollection.Icon_destroy);
            button_remove.horizontal_alignment = HorizontalAlignment.Right;
            button_remove.vertical_alignment = VerticalAlignment.Stretch;
            main_collection.Transfer(button_remove);
            button_remove.OnMouseStillTime += () => GetRemoveTooltip(button_remove);
            // Removal goes through the parent by Id, so Id must match this card's position in the
            // parent.
            SetUpButton(button_remove, () => parent.RemoveNode(Id));

            Button button_edit = ButtonPresets.Icon(new(-40, 0, 30, 0), GraphicsCollection.Icon_gear);
            button_edit.horizontal_alignment = HorizontalAlignment.Right;
            button_edit.vertical_alignment = VerticalAlignment.Stretch;
            main_collection.Transfer(button_edit);
            button_edit.OnMouseStillTime += () => GetEditTooltip(button_edit);
            SetUpButton(button_edit, () => GetEditOptions(button_edit));

            Button button_locate = ButtonPresets.Icon(new(-70, 0, 30, 0), GraphicsCollection.Icon_locate);
            button_locate.horizontal_alignment = HorizontalAlignment.Right;
            button_locate.vertical_alignment = VerticalAlignment.Stretch;
            main_collection.Transfer(button_locate);
            button_locate.OnMouseStillTime += () => SelectionUITemplate.GetLocateTooltip(button_locate);
            SetUpButton(button_locate, Locate);

            Button button_select = ButtonPresets.Icon(new(-100, 0, 30, 0), GraphicsCollection.Icon_select);
            button_select.horizontal_alignment = HorizontalAlignment.Right;
            button_select.vertical_alignment = VerticalAlignment.Stretch;
            main_collection.Transfer(button_select);
            button_select.OnMouseStillTime += () => GetReselectTooltip(button_select);
            SetUpButton(button_select, () => Select(button_select));
        }

        /// <summary>
        /// Shows the duplicate-name explanation only when the destination station's name has more
        /// than one user.
        /// </summary>
        private void GetNameDuplicationTooltip(IControl parent)
        {
            if (Node.Station == null || Node.Station.Name.Users.Length == 1)
                return;

            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetStationUI("name_duplicates"), 200);
            tooltip.AddDescription(Main.data.Localization.GetStationUI("name_duplicates_info"));
            tooltip.AddToControlRight(parent);
        }

        private static void GetRemoveTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("remove_destination"));
        }
        public static void GetReselectTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("reselect_destination"), 0);
            tooltip.AddDescription(Main.data.Localization.GetTrainUI("reselect_destination_info"));
            tooltip.AddToControlRight(parent);
        }
        public static void GetEditTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("edit"));
        }

        /// <summary>
        /// Left press runs the action; right-button hold scrolls the list and the wheel scrolls it
        /// too. The Ui null checks skip events on a control that has no Ui.
        /// </summary>
        private void SetUpButton(Button button, Action action)
        {
            button.button = MouseButton.Left | MouseButton.Right;
            button.OnButtonPress += () =>
            {
                if (button.Ui != null && button.Ui.Mouse.Button == MouseButton.Left)
                    action.Invoke();
            };
            button.OnMouseHold += () =>
            {
                if (button.Ui != null && button.Ui.Mouse.Button == MouseButton.Right)
                    Scroll.ScrollVerticalWithMouseObject();
            };
            button.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
        }

        /// <summary>
        /// Rails take priority: the first press centres the camera on the rails; if the camera is
        /// already there, or there are no rails, it moves to the station. With both set, repeated
        /// presses alternate. With rails only, a second press does nothing.
        /// </summary>
        private void Locate()
        {
            if (Node.Rails != null && Main.World.camera.look_at_position != Node.Rails.User.position)
                Main.World.camera.look_at_position = Node.Rails.User.position;
            else if (Node.Station != null)
                Main.World.camera.look_at_position = Node.Station.position;
        }
        /// <summary>
        /// Only one pending selection per card: any earlier arrow and registration are removed
        /// before SelectAction is registered for the next world left click, with CloseArrow passed
        /// as the other callback.
        /// </summary>
        private void Select(IControl parent)
        {
            CloseArrow();
            Main.World.Mouse_left_action.Remove(this);
            Main.World.Mouse_left_action.Add(this, SelectAction, CloseArrow);
            // The arrow points at the pressed select button and lives in the tooltip layer.
            arrow = new(GraphicsCollection.Selection_arrow.draw_sprites[0], parent);
            Main.ui_tooltip.Transfer(arrow);
        }
        /// <summary>
        /// Applies a world click as the new destination: a hovered station, the station nearest the
        /// hover, or the rails under the mouse. Cleanup and notifications below run on every path,
        /// including the error-sound ones.
        /// </summary>
        private void SelectAction()
        {
            RoutesUI.Route.RemoveFromStations();
            // Holding Ctrl skips hover handling and forces the rail-tile path, even when something
            // is hovered.
            if (Main.World.selected.Hover != null && !Main.keys.Ctrl)
            {
                // Fallback used when the hovered object is not itself a StationUser; if that is
                // null too, the click only plays the error sound.
                StationUser closest = RoutesUI.GetClosestHover();
                if (Main.World.selected.Hover.Get_select_user is StationUser)
                {
                    Node.SetDestination((StationUser)Main.World.selected.Hover.Get_select_user);
                    Defaults.sound_select.PlayUI();
                }
                else if (closest != null)
                {
                    Node.SetDestination(closest);
                    Defaults.sound_select.PlayUI();
                }
                else Defaults.sound_error.PlayUI();
            }
            else
            {
                TileUser tile = WorldChunkHandler.GetUser(Main.mouse.mouse_world);
                if (tile.objects.Has_rails)
                {
                    // If the node already has a station and the precise-build toggle is on, the
                    // tile's rails are added to the existing destination instead of replacing it.
                    if (Node.Station != null && Main.keys.BuildPrecise(KeyState.Toggle))
                        Node.AddRailToDestination(tile.GetRailsUser());
                    else
                    {
                        Node.SetDestination(RoutesUI.Route, tile.GetRailsUser());
                        // Rail destinations are limited to Visit or Pass (SetActionNext only
                        // offers those without a station). Any other action becomes Pass here, the
                        // conditions section is disabled, and the card may shrink.
                        if (Node.Destination_action != TrainRouteNode.Action.Visit && Node.Destination_action != TrainRouteNode.Action.Pass)
                        {
                            Node.SetDestinationAction(RoutesUI.Route, TrainRouteNode.Action.Pass);
                            TrainUI.ChangeWaitConditions(RoutesUI.Route, Id);
                            label_action.Text = GetActionText();
                            if (conditions.Enabled)
                                conditions.Disable();

                            // Relocates the parent only when the height really changed.
                            float height = this.height;
                            GetHeight();
                            if (height != this.height)
                                parent.Relocate(true);
                        }
                    }
                    Defaults.sound_select.PlayUI();
                }
                else Defaults.sound_error.PlayUI();
            }
            // Runs after every click, so the pending action and arrow are cleared even when
            // nothing valid was picked.
            UpdateDestination();
            Main.World.Mouse_left_action.Remove(this);
            // The parent and TrainUI are told about the new destination before the route is
            // re-added to stations.
            parent.InvalidateDestination(Id);
            TrainUI.ChangeDestination(RoutesUI.Route, Id);
            RoutesUI.Route.AddToStations();
            CloseArrow();
            parent.Relocate(true);
        }

        private void GetEditOptions(IControl parent)
        {
            // Edit menu with a single entry (id 0) that toggles the optional flag; its text
            // reflects the current state.
            Dropdown dropdown = new(new Vector2(parent.Size_local.X, 40), 10);
            GrowArray<IdItem> items = new(4);
            items.Add(new IdItem(0, Main.data.Localization.GetTrainUI(Node.optional ? "optional_unset" : "optional_set"), (control) => GetEditTooltip(control, dropdown.Main_control, 0)));

            // -1 matches no item id, so no entry starts selected.
            dropdown.SetItems(-1, items.ToArray());
            dropdown.PlaceBellow(parent);
            dropdown.On_select += (item) => OnOptionSelect(item, dropdown.Main_control);
        }

        private void GetEditTooltip(IControl parent, IControl nest_parent, int id)
        {
            // Suppresses the item tooltip while the dropdown has a nested child open.
            if (Main.ui.NestedHasChild(nest_parent))
                return;

            if (id == 0)
                TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("optional_info"));
        }

        private void OnOptionSelect(IdItem item, IControl parent)
        {
            // Flipping the flag only changes the node and the name suffix.
            if (item.id == 0)
            {
                Node.optional = !Node.optional;
                UpdateDestination();
            }
        }

        private void CloseArrow()
        {
            if (arrow != null)
            {
                arrow.Close(false);
                arrow = null;
            }
        }

        /// <summary>
        /// Records the grab point; the parent is told which card (by Id) is being dragged.
        /// </summary>
        private void BeginDrag()
        {
            if (Main_control.Ui == null)
                return;

            ContentRectangle rectangle = Main_control.Parent.GetRectangleGlobal();
            // Mouse offset converted to local units and measured from the card top: parent top at
            // 100, zoom 2, mouse at 300 and card local y 80 give (300 - 100) / 2 - 80 = 20.
            drag_offset = (Main_control.Ui.Mouse.Position.Y - rectangle.global.y) / rectangle.global.zoom - Main_control.Location_local.Y;
            parent.BeginDrag(Id);
        }
        private void EndDrag()
        {
            parent.EndDrag();
        }
        /// <summary>
        /// Called on every held-mouse frame: right button scrolls the list instead; left moves the
        /// card and swaps it with a neighbour once its centre passes the swap point.
        /// </summary>
        private void Drag()
        {
            if (Main_control.Ui == null)
                return;

            if (Main_control.Ui.Mouse.Button == MouseButton.Right)
            {
                Scroll.ScrollVerticalWithMouseObject();
                return;
            }
            ContentRectangle own_parent_rectangle = Main_control.Parent.GetRectangleGlobal();
            Main_control.GetRectangle();

            // Card top under the mouse, in the same local units as drag_offset.
            float y = (Main_control.Ui.Mouse.Position.Y - own_parent_rectangle.global.y) / own_parent_rectangle.global.zoom - drag_offset;
            // Clamped so the card can rise at most 10 units above the parent's top and never past
            // its bottom edge.
            if (y < -10)
                y = -10;
            else if (y + height > own_parent_rectangle.local.height)
                y = own_parent_rectangle.local.height - height;

            // Checks the next card first, then the previous one; the swap is decided by the
            // parent, which may change Id and Items.
            if (Id < parent.Count - 1)
            {
                RouteDestinationUI other = parent.Items[Id + 1];
                if (GetCenter(other) < y + height / 2)
                    parent.DragSwap(Id + 1);
            }
            if (Id > 0)
            {
                RouteDestinationUI other = parent.Items[Id - 1];
                if (GetCenter(other) > y + height / 2)
                    parent.DragSwap(Id - 1);
            }
            // The card eases to the dragged y over 0.2 s rather than snapping.
            Main_control.SetAnimation(AnimationPresets.Location(new(0, y), 0.2f));
        }
        /// <summary>
        /// Returns the point halfway between this card's stored centre (from the field y, not the
        /// dragged y) and the other card's centre. With y 0, height 100, other y 110 and height
        /// 100: centres 50 and 160, result (160 - 50) / 2 + 50 = 105.
        /// </summary>
        private float GetCenter(RouteDestinationUI other)
        {
            float mid_point = y + height / 2;
            return (other.y + other.height / 2 - mid_point) / 2 + mid_point;
        }
        #endregion
        #region Action
        private void GetAction()
        {
            // The action row passes mouse input through; its children handle their own input.
            Panel action_panel = new(new(0, 0, 0, 35), GraphicsCollection.Panel_paper)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                use_multi_texture = true,
                mouse_pass = true
            };
            main_stack.Transfer(action_panel);
            collection_action = new(ContentRectangle.Stretched);
            action_panel.TransferContent(collection_action);

            label_action = LabelPresets.GetDefault(GetActionText(), 14);
            label_action.vertical_alignment = VerticalAlignment.Center;
            label_action.Margin_local = new(14, 4, 50, 4);
            label_action.Color = LabelPresets.Color_gold;
            label_action.button = MouseButton.Left | MouseButton.Right;
            label_action.Mouse_visible = true;
            label_action.SetTag(7);
            // Hover grows the label from zoom 0.7777778 to 0.8888889 and leaving shrinks it back,
            // both over 0.1 s.
            label_action.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                label_action.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.1f));
            };
            label_action.OnMouseLeave += () => label_action.SetAnimation(AnimationPresets.Zoom(0.7777778f, 0.1f));
            // A left press cycles or opens the action choice; SetActionNext ignores right presses
            // so that the right-hold below can scroll.
            label_action.OnMousePress += SetActionNext;
            label_action.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
            label_action.OnMouseHold += () =>
            {
                if (label_action.Ui.Mouse.Button == MouseButton.Right)
                    Scroll.ScrollVerticalWithMouseObject();
            };
            label_action.OnMouseStillTime += () => GetActionTooltip(Node.Destination_action, label_action);
            collection_action.Transfer(label_action);

            button_add_filter = ButtonPresets.Icon(new(0, 0, 35, 35), GraphicsCollection.Icon_add);
            button_add_filter.horizontal_alignment = HorizontalAlignment.Right;
            button_add_filter.vertical_alignment = VerticalAlignment.Center;
            button_add_filter.button = MouseButton.Left | MouseButton.Right;
            // Starts hidden; RelocateFilters positions it and fades it in.
            button_add_filter.Opacity = 0;
            collection_action.Transfer(button_add_filter);
            button_add_filter.OnButtonPress += () => OnAddFilterPress(button_add_filter);
            button_add_filter.OnMouseStillTime += () => GetAddFilterTooltip(button_add_filter);
            button_add_filter.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
            button_add_filter.OnMouseHold += () =>
            {
                if (label_action.Ui.Mouse.Button == MouseButton.Right)
                    Scroll.ScrollVerticalWithMouseObject();
            };

            Label label_filer = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("add_filter"));
            label_filer.horizontal_alignment = HorizontalAlignment.Right;
            label_filer.Margin_local = new(0, 0, 50, 0);
            label_filer.Color = Color.White * 0.3f;
            collection_action.Transfer(label_filer);
            // The "add filter" hint is shown only while there are no filter buttons.
            label_filer.OnUpdate += () => label_filer.Opacity = filters.Count > 0 ? 0 : 1;

            // Sized for the filter limit before the first rebuild, because SetFilters and
            // GetFilterControl read the current list.
            filters = new(Filter_limit);

            InvalidateFilters();
        }

        private static void GetActionTooltip(TrainRouteNode.Action action, IControl parent)
        {
            // Only the six listed actions get a help text; any other value gives a tooltip with
            // just the title.
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetTrainUI("action"));
            switch (action)
            {
                case TrainRouteNode.Action.Visit:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_visit_help"));
                    break;
                case TrainRouteNode.Action.Load:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_load_help"));
                    break;
                case TrainRouteNode.Action.Unload:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_unload_help"));
                    break;
                case TrainRouteNode.Action.Pass:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_pass_help"));
                    break;
                case TrainRouteNode.Action.Swap:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_swap_help"));
                    break;
                case TrainRouteNode.Action.SwapTravelers:
                    tooltip.AddDescription(Main.data.Localization.GetTrainUI("action_swap_travelers_help"));
                    break;
            }
            tooltip.AddToControlRight(parent);
        }

        /// <summary>
        /// Left button only, and only below the limit; the selection dropdown opens below the
        /// button, is clamped to the screen and registered as a nested child of it.
        /// </summary>
        private void OnAddFilterPress(IControl parent)
        {
            if (button_add_filter.Ui.Mouse.Button != MouseButton.Left || filters.Count >= Filter_limit)
                return;

            IControl drop = FilterSelectionUI.Get(this);
            drop.Absolute_position = true;
            ControlPlacement.MoveBellowMiddleControl(parent, drop);
            ControlPlacement.ClampToScreen(drop, Main.game_view.Width, Main.game_view.Height);
            Main.ui_gui.Transfer(drop);
            Main.ui.AddNestedControl(drop, parent, false, true, false, null, false);
        }
        /// <summary>
        /// Lays buttons out right to left: the first sits at x -5 (or 0 when there are none) and
        /// each next one moves left by its width plus 5. Two 35-wide filters land at -5 and -45,
        /// and the add button at -85.
        /// </summary>
        private void RelocateFilters()
        {
            int amount = filters.Count == 0 ? 0 : -5;
            for (int i = 0; i < filters.Count; i++)
            {
                // A transparent control is new, so it is placed directly and faded in; visible
                // ones slide to their new spot over 0.1 s.
                if (filters[i].control.Opacity == 0)
                {
                    filters[i].control.Location_local = new(amount, 0);
                    filters[i].control.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
                }
                else
                    filters[i].control.SetAnimation(AnimationPresets.Location(new(amount, 0), 0.1f));

                amount -= (int)filters[i].control.Size_local.X + 5;
            }
            // At the limit the add button fades out; below it, it appears or slides just left of
            // the last filter.
            if (filters.Count >= Filter_limit)
                button_add_filter.SetAnimation(AnimationPresets.Opacity(0, 0.1f));
            else
            {
                if (button_add_filter.Opacity < 1)
                {
                    button_add_filter.Location_local = new(amount, 0);
                    button_add_filter.SetAnimation(AnimationPresets.Opacity(1, 0.1f));
                }
                else
                    button_add_filter.SetAnimation(AnimationPresets.Location(new(amount, 0), 0.1f));
            }
        }
        /// <summary>
        /// Rebuilds the filter list from the node's transfer settings. Existing controls are reused
        /// through GetFilterControl, which searches the old list, so the new list is assigned only
        /// at the end.
        /// </summary>
        private void SetFilters()
        {
            int length = Node.Transfer_settings.Filter_count;
            // With no filters, every existing control is closed with animation and the list
            // emptied.
            if (length == 0)
            {
                for (int i = 0; i < filters.Count; i++)
                    filters[i].control.CloseWithAnimation(true);

                filters.Clear();
                return;
            }
            GrowArray<FilterLink> controls = new(length);
            if (Node.Transfer_settings.Goods != null)
            {
                for (int i = 0; i < Node.Transfer_settings.Goods.Length; i++)
                {
                    // Goods filters are keyed by Threshold_id, which is also the index into
                    // Main.data.Goods used for the icon and tooltip.
                    int threshold_id = Node.Transfer_settings.Goods[i].Threshold_id;
                    controls.Add(new(threshold_id, true, GetFilterControl(threshold_id, true)));
                }
            }
            if (Node.Transfer_settings.People != null)
            {
                for (int i = 0; i < Node.Transfer_settings.People.Length; i++)
                {
                    int people_id = Node.Transfer_settings.People[i];
                    controls.Add(new(people_id, false, GetFilterControl(people_id, false)));
                }
            }
            // Old controls whose goods or people entry is no longer in the settings are closed;
            // reused ones stay because they are still found.
            for (int i = 0; i < filters.Count; i++)
            {
                if (filters[i].goods && !Node.Transfer_settings.ContainsGoods(Main.data.Goods[filters[i].id]))
                    filters[i].control.CloseWithAnimation(true);
                else if (!filters[i].goods && !Node.Transfer_settings.ContainsPeople(filters[i].id))
                    filters[i].control.CloseWithAnimation(true);
            }
            filters = controls;
        }

        /// <summary>
        /// Returns the existing control for the same id and kind, so it keeps its place and
        /// opacity. Otherwise it creates a hidden 35 by 25 button that RelocateFilters will place
        /// and fade in.
        /// </summary>
        private IControl GetFilterControl(int id, bool goods)
        {
            for (int i = 0; i < filters.Count; i++)
            {
                if (filters[i].id == id && filters[i].goods == goods)
                    return filters[i].control;
            }
            Button button = new(new(0, 0, 35, 25))
            {
                Opacity = 0,
                button_press_on_release = false,
            };
            button.SetCloseAnimation(AnimationPresets.Opacity(0, 0.1f));
            button.horizontal_alignment = HorizontalAlignment.Right;
            button.vertical_alignment = VerticalAlignment.Center;

            Image icon = new(goods ? Main.data.Goods[id].Icon : Main.data.People[id].Icon)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center,
                Zoom_local = 0.3f,
            };
            button.TransferContent(icon);
            button.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                icon.SetAnimation(AnimationPresets.Zoom(0.4f, 0.15f));
            };
            button.OnMouseLeave += () => icon.SetAnimation(AnimationPresets.Zoom(0.3f, 0.15f));
            // Pressing a filter opens its remove popup.
            button.OnButtonPress += () =>
            {
                Defaults.sound_menu_press.PlayUI();
                OnFilterPress(button, id, goods);
            };
            if (goods)
                button.OnMouseStillTime += () => GetEntityTooltip(button, Main.data.Goods[id]);
            else
                button.OnMouseStillTime += () => GetEntityTooltip(button, Main.data.People[id]);

            collection_action.Transfer(button);
            return button;
        }

        /// <summary>
        /// Opens a small popup under the filter holding one destroy button. Pressing it removes the
        /// first link matching the id and kind from both the list and the node's settings, re-lays
        /// the row, and re-adds the route to stations.
        /// </summary>
        private void OnFilterPress(IControl parent, int id, bool goods)
        {
            Panel panel = new(new ContentRectangle(0, 0, 40, 40), GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true,
                Absolute_position = true
            };
            Button button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_destroy);
            panel.TransferContent(button);
            button.OnButtonPress += () =>
            {
                for (int i = 0; i < filters.Count; i++)
                {
                    if (filters[i].id == id && filters[i].goods == goods)
                    {
                        RoutesUI.Route.RemoveFromStations();
                        filters[i].control.CloseWithAnimation(true);
                        filters.RemoveAt(i);
                        if (goods)
                            Node.Transfer_settings.RemoveGoods(Main.data.Goods[id]);
                        else
                            Node.Transfer_settings.RemovePeople((byte)id);

                        RelocateFilters();
                        RoutesUI.Route.AddToStations();
                        return;
                    }
                }
            };
            Main.ui_tooltip.Transfer(panel);
            ControlPlacement.MoveBellowMiddleControl(parent, panel);
            Main.ui.AddNestedControl(panel, parent, false, true, false, null, false);
        }
        private static void GetAddFilterTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("add_filter"));
        }

        private void GetEntityTooltip(IControl parent, EntityWithIcon entity)
        {
            TooltipPreset.AttachSimpleRight(parent, entity.Translated_name);
        }

        /// <summary>
        /// An action outside the six known values yields an empty label.
        /// </summary>
        private static string GetActionText(TrainRouteNode.Action action)
        {
            return action switch
            {
                TrainRouteNode.Action.Visit => Main.data.Localization.GetTrainUI("action_visit"),
                TrainRouteNode.Action.Load => Main.data.Localization.GetTrainUI("action_load"),
                TrainRouteNode.Action.Unload => Main.data.Localization.GetTrainUI("action_unload"),
                TrainRouteNode.Action.Pass => Main.data.Localization.GetTrainUI("action_pass"),
                TrainRouteNode.Action.Swap => Main.data.Localization.GetTrainUI("action_swap"),
                TrainRouteNode.Action.SwapTravelers => Main.data.Localization.GetTrainUI("action_swap_travelers"),
                _ => "",
            };
        }

        private string GetActionText()
        {
            return GetActionText(Node.Destination_action);
        }

        /// <summary>
        /// Without a station the action toggles between Visit and Pass directly, with no dropdown.
        /// With a station, a dropdown lists action ids from 0 up to length inclusive.
        /// </summary>
        private void SetActionNext()
        {
            if (Main_control.Ui.Mouse.Button == MouseButton.Right)
                return;

            Defaults.sound_menu_press.PlayUI();
            if (Node.Station == null)
            {
                if (Node.Destination_action == TrainRouteNode.Action.Visit)
                {
                    string action_pass = Main.data.Localization.GetTrainUI("action_pass");
                    OnActionSelect(new IdItem((int)TrainRouteNode.Action.Pass, action_pass, (_control) => GetActionTooltip(TrainRouteNode.Action.Pass, _control)));
                }
                else
                {
                    string action_visit = Main.data.Localization.GetTrainUI("action_visit");
                    OnActionSelect(new IdItem((int)TrainRouteNode.Action.Visit, action_visit, (_control) => GetActionTooltip(TrainRouteNode.Action.Visit, _control)));
                }
                return;
            }
            // With one city the loop offers ids 0 to 4 (five entries); with more cities it also
            // offers id 5.
            int length = Main.World.cities.count > 1 ? 5 : 4;
            GrowArray<IdItem> items = new(length);
            for (int i = 0; i <= length; i++)
            {
                // Copied per iteration because the loop variable i is shared across iterations;
                // capturing it directly would give every tooltip the final value.
                int _i = i;
                items.Add(new IdItem(i, GetActionText((TrainRouteNode.Action)i), (_control) => GetActionTooltip((TrainRouteNode.Action)_i, _control)));
            }

            Dropdown dropdown = new(new(label_action.Size_local.X, 45), 10);
            dropdown.SetItems((int)Node.Destination_action, items.ToArray());
            dropdown.PlaceBellow(label_action);
            dropdown.On_select += OnActionSelect;
        }

        /// <summary>
        /// Applies the chosen action. Pass disables the wait conditions and any other action
        /// enables them. TrainUI hears about a wait-condition change only when the enabled state
        /// actually flips.
        /// </summary>
        private void OnActionSelect(IdItem item)
        {
            RoutesUI.Route.RemoveFromStations();
            Node.SetDestinationAction(RoutesUI.Route, (TrainRouteNode.Action)item.id);
            label_action.Text = GetActionText();
            if (Node.Destination_action != TrainRouteNode.Action.Pass && conditions.Disabled)
            {
                conditions.Enable();
                TrainUI.ChangeWaitConditions(RoutesUI.Route, Id);
            }
            else if (Node.Destination_action == TrainRouteNode.Action.Pass && conditions.Enabled)
            {
                conditions.Disable();
                TrainUI.ChangeWaitConditions(RoutesUI.Route, Id);
            }
            // The parent re-lays out only when enabling or disabling conditions changed the card's
            // height.
            float height = this.height;
            GetHeight();
            if (height != this.height)
                parent.Relocate(true);

            TrainUI.ChangeDestination(RoutesUI.Route, Id);
            RoutesUI.Route.AddToStations();
        }
        #endregion
        #region Height
        private void GetHeight()
        {
            // Fixed 87 units for header and action row, plus whatever the conditions section
            // currently needs.
            height = 87 + conditions.Height;
        }
        #endregion
        #region Conditions
        private void GetConditions()
        {
            // Conditions get this card so they can reach it; their Height feeds GetHeight.
            conditions = new(Node, this);
            main_stack.Transfer(conditions.Main_control);
        }
        #endregion
    }
}
