/*
 * Builds a route-editor strip whose top row holds a station dropdown and a button for picking a
 * station on the map, with a hint text below. The constructor must build the grid first, because
 * every later builder transfers its controls into it. Choosing a dropdown entry adds a smart route
 * point to RoutesUI.Route and then revalidates its nodes. The select button registers a left-click
 * action on the world and shows an arrow until that action runs, is cancelled or the grid closes.
 * Mouse wheel and hold on both buttons go to the parent's scroll, so the surrounding list still
 * scrolls while the pointer is over them.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using System;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    internal class RouteControlsUI
    {
        RouteStandardUI parent;

        Grid main_grid;
        ControlCollection dropdown;
        Image dropdown_icon;
        public IControl Main_control => main_grid;
        SelectionArrow arrow;

        /// <summary>
        /// The order of the builder calls matters: GetMainControl creates main_grid, which the
        /// other three need. GetStationSelect and GetStationSample also read parent.scroll, so the
        /// parent must already have it.
        /// </summary>
        public RouteControlsUI(RouteStandardUI parent) 
        {
            this.parent = parent;

            GetMainControl();
            GetTooltip();
            GetStationSample();
            GetStationSelect();
        }

        void GetMainControl()
        {
            main_grid = new Grid(new ContentRectangle(0f, 0f, 0f, 120f, 1f),2,2, SizeType.RemainingSpace);
            // Column 1 is fixed at 48 units for the select button, and column 0 takes the
            // remaining width.
            main_grid.SetColumn(1, SizeType.Absolute, 48f);
            main_grid.Opacity = 0f;

            main_grid.horizontal_alignment = HorizontalAlignment.center;
            main_grid.Margin_local = new FloatSpace(12f, 6f);
            main_grid.SetCloseAnimation(AnimationPresets.Opacity(0,0.1f));
            // Closing the grid also drops the pending world click action and the arrow, so neither
            // outlives the UI that created them.
            main_grid.OnClose += CloseArrow;
        }

        void GetStationSelect()
        {
            dropdown = new ControlCollection(ContentRectangle.Stretched);
            dropdown.mouse_pass = false;
            main_grid.Transfer(dropdown,0,0);

            var _name_panel = new Panel(ContentRectangle.Stretched,GraphicsCollection.Panel_engraving);
            _name_panel.Mouse_visible = false;
            dropdown.Transfer(_name_panel);

            var _name_label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("select_station"),16f);
            _name_label.Color = LabelPresets.Color_gold;
            dropdown.Transfer(_name_label);

            var dropdown_button = ButtonPresets.Icon(new ContentRectangle(0f,0f,50f,0f,1f),GraphicsCollection.Icon_right);

            dropdown_button.horizontal_alignment = HorizontalAlignment.right;
            dropdown_button.vertical_alignment = VerticalAlignment.center;
            dropdown_button.Margin_local = new FloatSpace(5000f,0f,0f,0f);
            dropdown_button.button = MouseButton.left_click;
            dropdown.Transfer(dropdown_button);
            // The cast assumes the icon button's content is an Image. The reference is kept so the
            // arrow icon can be flipped while the dropdown is open.
            dropdown_icon = (Image)dropdown_button.Content;

            dropdown_button.OnMouseWheel += parent.scroll.ScrollVerticalWithWheel;
            dropdown_button.OnMouseHold += parent.scroll.ScrollVerticalWithMouseObject;

            dropdown_button.OnMouseEnter += () => _name_panel.Graphics = GraphicsCollection.Panel_outline;
            dropdown_button.OnMouseLeave += () => _name_panel.Graphics = GraphicsCollection.Panel_engraving;


            dropdown_button.OnButtonPress += () =>
            {
                if (Main.ui.Mouse.Button == MouseButton.left)
                    ExpandNameDropdown();
            };
        }

        void ExpandNameDropdown()
        {
            // With no stations there is nothing to list, so the dropdown never opens.
            var count = Main.World.stations.count;
            if (count == 0)
                return;

            // If a dropdown is already nested under this control, a second press only removes it,
            // so the button works as a toggle.
            if (Main.ui.RemoveNestedControlsByParent(this.dropdown))
                return;

            var entries = new IdItem[count];
            int id = 0, b = 0;
            // The loop walks station slots by index, skips null slots and stops once count entries
            // are filled, so each item id is the slot index. For example, slots [A, null, B] with
            // count 2 give entries (0, A) and (2, B).
            while(b < count)
            {
                if(Main.World.stations[id] != null)
                {
                    entries[b++] = new IdItem(id, Main.World.stations[id].Name);
                }
                id++;
            }

            const float shortcut_width = 40f;
            const int amount = 10;
            
            float width = this.dropdown.Size_local.X;
            var dropdown = new Dropdown(new Vector2(width, shortcut_width), amount);
            dropdown.SetItems(-1, entries);
            dropdown.Sort(IdItem.Smaller);

            // A search field is added only when there are more entries than the 10 visible rows.
            if (entries.Length > amount)
                dropdown.AddSearch();

            dropdown.PlaceRight(this.dropdown);

            dropdown.On_select += SelectStation;
            // The icon points left while the list is open and turns back to right when it closes.
            dropdown.On_close += () => dropdown_icon.Graphics = GraphicsCollection.Icon_right;
            dropdown_icon.Graphics = GraphicsCollection.Icon_left;
        }

        void SelectStation(IdItem item)
        {
            // item.id is the slot index collected above, so the station is looked up directly by
            // it.
            StationGuessing.AddSmartRoutePoint(Main.World.stations[item.id],RoutesUI.Route);
            TrainUI.ValidateNodes(RoutesUI.Route);
        }

        void GetStationSample()
        {
            Button _button_select = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_select);

            _button_select.button = MouseButton.left_click;
            main_grid.Transfer(_button_select,1,0);

            _button_select.OnMouseStillTime += () => GetSelectTooltip(_button_select);
            _button_select.OnButtonPress += () => { if (Main.ui.Mouse.Button == MouseButton.left) Select(_button_select); };
            _button_select.OnMouseHold += parent.scroll.ScrollVerticalWithMouseObject;
            _button_select.OnMouseWheel += parent.scroll.ScrollVerticalWithWheel;
        }

        void Select(IControl parent)
        {
            CloseArrow();

            // Removing first keeps this owner registered only once, even if select is pressed
            // again while an action is pending.
            Main.World.Mouse_left_action.Remove(this);
            // CloseArrow is also passed as the action's cancel callback, so the arrow goes away
            // however the action ends.
            Main.World.Mouse_left_action.Add(this,SelectAction,CloseArrow);
            arrow = new SelectionArrow(GraphicsCollection.Selection_arrow.draw_sprites[0], parent);
            Main.ui_tooltip.Transfer(arrow);
        }

        void SelectAction()
        {
            // A click after the grid started closing or lost its UI adds no route point and only
            // clears the arrow.
            if (main_grid.Closing || main_grid.Ui == null)
            {
                CloseArrow();
                return;
            }
            RoutesUI.AddRouteByClick();
            Main.World.Mouse_left_action.Remove(this);
            CloseArrow();
        }

        void CloseArrow()
        {
            // The null-conditional skips the removal when no world exists, for example when the
            // grid closes without one.
            Main.World?.Mouse_left_action.Remove(this);
            if (arrow != null)
            {
                arrow.Close(false);
                arrow = null;
            }
        }

        public static void GetSelectTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent,Main.data.Localization.GetTrainUI("select_station"));
        }

        void GetTooltip()
        {
            // The keyboard hint is not added on Steam Deck.
            if (SteamManager.Steam_deck)
                return;

            var text = LabelPresets.GetDefaultText(Main.data.Localization.GetTrainUI("add_station_key"), 16f);
            text.horizontal_alignment = HorizontalAlignment.left;
            text.vertical_alignment = VerticalAlignment.top;
            text.Desired_width = 570;
            // White at 30% opacity keeps the hint faint under the controls.
            text.Color = Color.White * 0.3f;
            main_grid.Transfer(text, 0, 1, 2);
        }
    }
}
