/*
 * Builds the train depot's wagon picker: a search box above a scrolling column of four
 * AddWagonListUI sections for locomotives, tenders, passenger wagons and cargo wagons. GetItems
 * sorts every wagon from the game data into these sections, and PopulateItems re-filters them with
 * the search text and stacks them vertically. The collection's size change then drives
 * ValidateScroll, which sizes the scrollbar and clamps the scroll position. The constructor's
 * order matters, because the sections need the scroll and collection, and populating needs the
 * search box.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using System;
using static Sweet_Transit.GameData.Defaults;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    public class AddWagonUI
    {
        private const int Height_search = 50;



        private Panel main_panel;
        public IControl Main_control => main_panel;

        private ControlCollection collection;
        private ScrollPresets scroll;

        private TextBlock search;

        private AddWagonListUI locomotives;
        private AddWagonListUI tenders;
        private AddWagonListUI passenger;
        private AddWagonListUI cargo;



        public AddWagonUI()
        {
            // Creates the collection, scroll and search box, which GetItems and PopulateItems both
            // use.
            GetMainControl();
            GetItems();
            PopulateItems();
        }

        public void SetColor(Color color)
        {
            locomotives.SetColor(color);
            tenders.SetColor(color);
            passenger.SetColor(color);
            cargo.SetColor(color);
        }

        public void PopulateItems()
        {
            // Each section's PopulateItems resizes it first, so the section's total height read
            // right after is current when the next offset is computed.
            float height = 0f;
            locomotives.PopulateItems(search.Text.ToLower());
            locomotives.Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0f, height), 0.2f));
            height += locomotives.Main_control.Size_local_total.Y;

            tenders.PopulateItems(search.Text.ToLower());
            tenders.Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0f, height), 0.2f));
            height += tenders.Main_control.Size_local_total.Y;

            passenger.PopulateItems(search.Text.ToLower());
            passenger.Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0f, height), 0.2f));
            height += passenger.Main_control.Size_local_total.Y;

            cargo.PopulateItems(search.Text.ToLower());
            cargo.Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0f, height), 0.2f));
            height += cargo.Main_control.Size_local_total.Y;

            // Changing the size fires OnSizeChange, which runs ValidateScroll.
            collection.Size_local = new Vector2(0f, height);
        }

        /// <summary>
        /// Tries the sections in order and returns the first match. A wagon listed in several
        /// sections resolves to the earliest one, such as locomotives before cargo.
        /// </summary>
        public IControl GetWagon(WagonEntity entity)
            => locomotives.GetWagon(entity) ?? tenders.GetWagon(entity) ?? passenger.GetWagon(entity) ?? cargo.GetWagon(entity);

        private void GetItems()
        {
            GrowArray<WagonEntity> _locomotives = new(Main.data.Wagons.Length);
            GrowArray<WagonEntity> _tenders = new(Main.data.Wagons.Length);
            GrowArray<WagonEntity> _wagons_passenger = new(Main.data.Wagons.Length);
            GrowArray<WagonEntity> _wagons_goods = new(Main.data.Wagons.Length);
            
            for (int a = 0; a < Main.data.Wagons.Length; a++)
            {
                // A wagon with power at either end is a locomotive. Only unpowered wagons that
                // store fuel count as tenders.
                if (Main.data.Wagons[a].Front_power > 0f || Main.data.Wagons[a].Back_power > 0f) _locomotives.Add(Main.data.Wagons[a]);
                else if (Main.data.Wagons[a].Fuel_capacity > 0) _tenders.Add(Main.data.Wagons[a]);

                // The passenger and cargo checks are independent of the locomotive and tender test
                // and of each other, so one wagon can appear in several sections. A capacity with
                // an empty type list is left out.
                if (Main.data.Wagons[a].Passengers_capacity > 0)
                {
                    if (Main.data.Wagons[a].Passengers.Length != 0) _wagons_passenger.Add(Main.data.Wagons[a]);
                }
                if (Main.data.Wagons[a].Cargo_capacity > 0)
                {
                    if (Main.data.Wagons[a].Cargo.Length != 0) _wagons_goods.Add(Main.data.Wagons[a]);
                }
            }

            // Locomotives
            WagonEntity[] items = _locomotives.Items;
            // Sorts the first Count entries of the backing array in place, before ToArray takes
            // the section's entities.
            InsertionSort.Sort(items, 0, _locomotives.Count, WagonSprite.Smaller);
            locomotives = new AddWagonListUI(Main.data.Localization.GetDepotUI("locomotives"), _locomotives.ToArray(), scroll);
            collection.Transfer(locomotives.Main_control);

            // Tenders
            items = _tenders.Items;
            InsertionSort.Sort(items, 0, _tenders.Count, WagonSprite.Smaller);
            tenders = new AddWagonListUI(Main.data.Localization.GetDepotUI("tenders"), _tenders.ToArray(), scroll);
            collection.Transfer(tenders.Main_control);

            // Passenger
            items = _wagons_passenger.Items;
            InsertionSort.Sort(items, 0, _wagons_passenger.Count, WagonSprite.Smaller);
            passenger = new AddWagonListUI(Main.data.Localization.GetDepotUI("wagons_passenger"), _wagons_passenger.ToArray(), scroll);
            collection.Transfer(passenger.Main_control);

            // Cargo
            items = _wagons_goods.Items;
            InsertionSort.Sort(items, 0, _wagons_goods.Count, WagonSprite.Smaller);
            cargo = new AddWagonListUI(Main.data.Localization.GetDepotUI("wagons_goods"), _wagons_goods.ToArray(), scroll);
            collection.Transfer(cargo.Main_control);
        }

        private void GetMainControl()
        {
            main_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            main_panel.use_multi_texture = true;

            ControlCollection main_row = new ControlCollection(ContentRectangle.Stretched);
            main_panel.TransferContent(main_row);

            ControlContainer classic = new ControlContainer(ContentRectangle.Stretched);
            classic.Use_scissors = true;
            main_row.Transfer(classic);

            // Collection
            collection = new ControlCollection(ContentRectangle.Zero);
            collection.horizontal_alignment = HorizontalAlignment.Stretched;
            collection.OnSizeChange += ValidateScroll;

            // Scroll
            scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0f, 8f, 4f, 8f));
            scroll.Main_control.Margin_local = new FloatSpace(0f, 58f, 4f, 8f);
            scroll.wheel_scroll_sensitivity = 80f;
            scroll.SetContent(collection);
            scroll.HideScroll();
            classic.TransferContent(scroll.Main_control);

            // Search
            GetSearch(main_row);

            // Overlay
            ISpriteUI trim = Main.settings.compact_ui ? GraphicsCollection.Panel_trim_full : GraphicsCollection.Panel_trim_right;
            Image overlay = new Image(ContentRectangle.Stretched, trim);
            main_row.Transfer(overlay);

            main_panel.button = MouseButton.Button2;
            main_panel.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            main_panel.OnMouseWheel += scroll.ScrollVerticalWithWheel;
            collection.button = MouseButton.Button2;
            collection.mouse_pass = false;
            collection.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            collection.OnMouseWheel += scroll.ScrollVerticalWithWheel;
        }

        private void ValidateScroll()
        {
            scroll.Main_control.TryUpdateSize();
            // Content height plus 8 pixels of padding above and below.
            float max_scroll = collection.Size_local_total.Y + 8f * 2f;
            // Visible height in unzoomed units, minus the search bar above the list.
            float stencil_height = (int)(scroll.Main_control.Size.Y / scroll.Main_control.Zoom) - Height_search;
            // A view height of zero, such as before layout, is treated like content that fits.
            if (stencil_height < max_scroll && stencil_height != 0f)
            {
                // The thumb shrinks with the visible fraction but never below 50. Example: view
                // 400, content 616 gives 400/616 × 400 ≈ 259, a maximum scroll of 216, and a
                // collection at y = -300 is pulled back to -216.
                scroll.SetVerticalScrollSize((int)Math.Max(50f, (stencil_height / max_scroll) * stencil_height));
                scroll.SetVerticalMaxScroll((int)(max_scroll - stencil_height));
                scroll.ShowScroll();

                float location = Math.Max(collection.Location_local.Y, stencil_height - max_scroll);
                if (location != collection.Location_local.Y)
                {
                    collection.SetAnimation(AnimationPresets.Location(new Vector2(0f, location), 0.1f));
                }
            }
            else
            {
                // The content fits, so the scrollbar hides and the list returns to the top.
                scroll.SetVerticalMaxScroll(0);
                scroll.HideScroll();
                collection.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
            }
        }
        

        private void GetSearch(ControlCollection parent)
        {
            Panel top = new Panel(new ContentRectangle(0, 0, 0, Height_search), GraphicsCollection.Panel_paper);
            top.horizontal_alignment = HorizontalAlignment.Stretched;
            top.use_multi_texture = true;

            // Connect
            ControlCollection inner = new ControlCollection(ContentRectangle.Stretched);
            top.TransferContent(inner);

            // Text block
            search = TextBlockPresets.Get("", 16f, true);
            inner.Transfer(search);

            // Label
            Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetGeneral("search"), 16f);
            _label.Color = LabelPresets.Color_silver;
            _label.Opacity = 0.5f;
            inner.Transfer(_label);

            search.OnTextChange += () =>
            {
                // The hint stays half visible only while the box is empty and unfocused. Every
                // text change re-filters all four sections.
                if (search.Text == "" && Main.ui.Focused != search) _label.Opacity = 0.5f;
                else _label.Opacity = 0f;
                PopulateItems();
            };
            parent.Transfer(top);
        }
    }
}
