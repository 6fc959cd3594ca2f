/*
 * Builds one collapsible section of the depot's add-wagon panel: a header with the section name,
 * item count and collapse button, followed by one clickable panel per wagon entity. The
 * constructor creates every item panel hidden, and PopulateItems decides which ones show by
 * checking edit mode, unlock state, the unlock condition and the search text, then stacks the
 * shown panels below the header and resizes the section to fit. Each panel's own event handlers
 * grey it out while locked, show tooltips and, on a left click, charge the build cost once
 * TrainDepotUI.AddWagon accepts the wagon.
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
using static Sweet_Transit.GameData.Defaults;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    public class AddWagonListUI
    {
        private const int Height = 70;
        private const int Height_header = 50;
        private const int Margin = 4;



        /// <summary>
        /// Holds the header and every item panel; PopulateItems sets its height so the parent can
        /// stack sections one after another.
        /// </summary>
        private ControlCollection main_control;

        public STMG.UI.Control.IControl Main_control => main_control;


        private Label name_label;
        private string name;

        private Button collapse_button;
        /// <summary>
        /// Collapsed sections still count their matching items but hide them; the flag only takes
        /// effect on the next PopulateItems call.
        /// </summary>
        private bool collapse;

        /// <summary>
        /// Array of structs, so writes such as items[a].condition go straight into the stored
        /// element; copying an element into a local first would drop the change.
        /// </summary>
        private WagonItem[] items;

        public AddWagonListUI(string name, WagonEntity[] entities, ScrollPresets scroll)
        {
            this.name = name;
            // Must run before AddEntityItem, which transfers each panel into main_control.
            GetMainControl(scroll);
            items = new WagonItem[entities.Length];
            for (int a = 0; a < items.Length; a++) items[a] = AddEntityItem(entities[a], scroll);
        }

        public void PopulateItems(string search)
        {
            // Starts at the header height (Height_header is 50), so the first shown item sits just
            // below the header.
            float height = 50;
            int items_count = 0;
            for (int a = 0; a < items.Length; a++)
            {
                WagonEntity entity = items[a].Wagon.GetEntity();
                // Update
                if (!Main.World.threshold.Wagons[entity.Threshold_id].Unlocked && items[a].condition == null) items[a].condition = Main.World.threshold.GetCondition(entity);
                else if (Main.World.threshold.Wagons[entity.Threshold_id].Unlocked && items[a].condition != null) items[a].condition = null;

                if (Main.World.edit_mode || Main.World.threshold.Wagons[entity.Threshold_id].Unlocked || items[a].condition != null)
                {
                    // The search text is expected already lower-cased, since SearchMatches
                    // compares it against lower-cased names.
                    if (SearchMatches(items[a].Wagon.GetEntity(), search))
                    {
                        if (!collapse)
                        {
                            items[a].Control.Mouse_visible = true;
                            Animation anim = AnimationPresets.Opacity(1f, 0.2f);
                            // An item that was hidden snaps to its slot and only fades in; an item
                            // already visible also slides to its new slot. This keeps new items
                            // from flying in from a stale position.
                            if (items[a].Control.Opacity == 0)
                            {
                                items[a].Control.SetAnimation(anim);
                                items[a].Control.Location_local = new Vector2(0f, height);
                            }
                            else
                            {
                                anim.Add(AnimationPresets.Location(new Vector2(0f, height), 0.2f));
                                items[a].Control.SetAnimation(anim);
                            }
                            // Example: with two matches whose total heights are 78 each, they are
                            // placed at 50 and 128, and the section ends up 206 tall.
                            height += items[a].Control.Size_local_total.Y;
                        }
                        else if (items[a].Control.Mouse_visible)
                        {
                            items[a].Control.Mouse_visible = false;
                            items[a].Control.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
                        }
                        // Counted even when collapsed, so the header shows how many wagons match
                        // while they are hidden.
                        items_count++;
                        continue;
                    }
                }
                // Reached for items that are filtered out or locked without a condition; the
                // Mouse_visible check fades each one out only once instead of restarting the
                // animation on every call.
                if (items[a].Control.Mouse_visible)
                {
                    items[a].Control.Mouse_visible = false;
                    items[a].Control.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
                }
            }
            main_control.Size_local = new Vector2(0f, height);
            name_label.Text = $"{name} ({items_count})";
            // An empty section cannot be expanded and its label is dimmed.
            if (items_count == 0)
            {
                collapse_button.Enabled = false;
                name_label.Opacity = 0.5f;
            }
            else
            {
                collapse_button.Enabled = true;
                name_label.Opacity = 1f;
            }
        }

        

        private static bool SearchMatches(WagonEntity entity, string search)
        {
            // An empty or null search shows everything. Otherwise a match on the wagon's name, its
            // fuel, or any of its passenger or cargo types is enough, so searching a goods name
            // lists every wagon that carries it.
            if (search == null || search == "") return true;
            if (entity.Translated_name.ToLower().Contains(search)) return true;

            // The fuel name is only checked for wagons that store or burn fuel.
            if (entity.Fuel_capacity > 0 || entity.Fuel_consumption > 0)
            {
                if (entity.Fuel.Entity != null && entity.Fuel.Entity.Translated_name.ToLower().Contains(search)) return true;
            }
            if (entity.Passengers_capacity > 0)
            {
                for (int a = 0; a < entity.Passengers.Length; a++)
                    if (entity.Passengers[a].People.Entity.Translated_name.ToLower().Contains(search)) return true;
            }
            if (entity.Cargo_capacity > 0)
            {
                for (int a = 0; a < entity.Cargo.Length; a++)
                    if (entity.Cargo[a].Goods.Entity.Translated_name.ToLower().Contains(search)) return true;
            }
            return false;
        }

        public void SetColor(Color color)
        {
            for (int a = 0; a < items.Length; a++)
                items[a].Wagon.SetColor(color);
        }

        /// <summary>
        /// Compares entities by reference and returns the sprite's control, not the item panel. It
        /// returns null when the entity is not in this section.
        /// </summary>
        public STMG.UI.Control.IControl GetWagon(WagonEntity entity)
        {
            for (int a = 0; a < items.Length; a++)
                if (items[a].Wagon.GetEntity() == entity) return items[a].Wagon.main_control;
            return null;
        }

        private WagonItem AddEntityItem(WagonEntity entity, ScrollPresets scroll)
        {
            // Starts transparent and ignoring the mouse, so nothing shows until PopulateItems
            // makes it visible.
            Panel panel = new Panel(new ContentRectangle(0f, 0f, 0f, Height), GraphicsCollection.Panel_paper)
            {
                horizontal_alignment = HorizontalAlignment.Stretched,
                button = MouseButton.Button3,
                Margin_local = new FloatSpace(Margin),
                use_multi_texture = true,
                Opacity = 0f,
                Mouse_visible = false,
            };
            // Holding or wheeling over an item scrolls the shared list, so dragging across items
            // scrolls it too.
            panel.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            panel.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            // The second column is fixed at 40 pixels for the add button. The sprite
            // (right-aligned) and the name (left-aligned) share the first cell.
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            grid.SetColumn(1, SizeType.Absolute, 40f);
            panel.TransferContent(grid);

            Sweet_Transit.World.TrainData.WagonItem item = new Sweet_Transit.World.TrainData.WagonItem(entity);
            WagonSprite wagon = new WagonSprite(item, -1);
            wagon.main_control.horizontal_alignment = HorizontalAlignment.Right;
            wagon.main_control.vertical_alignment = VerticalAlignment.Middle;
            wagon.main_control.Zoom_local = .5f;
            grid.Transfer(wagon.main_control, 0, 0, 1, 1);

            Label name = LabelPresets.GetDefault(entity.Translated_name, 16f);
            name.vertical_alignment = VerticalAlignment.Middle;
            name.Margin_local = new FloatSpace(8f, 0);
            name.Color = LabelPresets.Color_gold;
            grid.Transfer(name, 0, 0, 1, 1);

            Button button_add = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
            button_add.Mouse_visible = false;

            grid.Transfer(button_add, 1, 0, 1, 1);
            
            // Re-evaluated every update, so unlocking a wagon or toggling edit mode restyles the
            // item without rebuilding the list. Locked items turn grey with a silver name and
            // their add button is hidden and disabled.
            panel.OnUpdate += () =>
            {
                if (Main.World.edit_mode || Main.World.threshold.Wagons[entity.Threshold_id].Unlocked)
                {
                    button_add.Enabled = true;
                    button_add.Mouse_visible = false;
                    button_add.Opacity = 1f;
                    wagon.main_control.Color = Color.White;
                    name.Color = LabelPresets.Color_gold;
                }
                else
                {
                    button_add.Enabled = false;
                    button_add.Opacity = 0f;
                    wagon.main_control.Color = Color.Gray;
                    name.Color = LabelPresets.Color_silver;
                }
            };

            // Hover effects only play for wagons that can be added.
            panel.OnMouseEnter += () =>
            {
                if (!button_add.Enabled) return;
                sound_button_enter.PlayUI();
                button_add.Content.SetAnimation(AnimationPresets.Zoom(1.25f, 0.15f));
                wagon.main_control.SetAnimation(AnimationPresets.Zoom(0.6f, 0.2f));
            };

            // Unlocked wagons get their stats tooltip; locked ones get a tooltip built from a
            // freshly fetched unlock condition.
            panel.OnMouseStillTime += () =>
            {
                if (Main.World.edit_mode || Main.World.threshold.Wagons[entity.Threshold_id].Unlocked) WagonTooltip.Get(entity).AddToControlRight(panel);
                else UnlockTooltip.AttacRight(panel, Main.World.threshold.GetCondition(entity), entity.Translated_name);
            };

            panel.OnMouseLeave += () =>
            {
                wagon.main_control.SetAnimation(AnimationPresets.Zoom(0.5f, 0.2f));
                button_add.Content.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            };

            panel.OnMousePress += () =>
            {
                // Only a left click on an enabled item adds a wagon. The cost is checked first,
                // and because && short-circuits, AddWagon is never tried when the cost is not
                // valid. Money is only taken after AddWagon succeeds; any failure plays the error
                // sound.
                if (Main.ui.Mouse.Button == MouseButton.Button1 && button_add.Enabled == true)
                {
                    // Check money
                    BuildCost cost = new BuildCost();
                    cost.AddBuildCost(item.entity);
                    cost.Update();
                    if (cost.Valid && TrainDepotUI.AddWagon(item))
                    {
                        cost.ApplyCost();
                        sound_button_press.PlayUI();
                        button_add.Content.SetAnimation(AnimationPresets.Zoom(0.75f, 0.15f));
                    }
                    else sound_error.PlayUI();
                }
            };
            main_control.Transfer(panel);
            return new WagonItem(panel, wagon);
        }

        private void GetMainControl(ScrollPresets scroll)
        {
            main_control = new ControlCollection(ContentRectangle.Zero);
            main_control.horizontal_alignment = HorizontalAlignment.Stretched;
            main_control.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
            main_control.OnMouseWheel += scroll.ScrollVerticalWithWheel;

            ControlCollection header = new ControlCollection(new ContentRectangle(0f, 0f, 0f, Height_header));
            header.horizontal_alignment = HorizontalAlignment.Stretched;
            main_control.Transfer(header);

            name_label = LabelPresets.GetDefaultBoldCenter(name, 16f);
            name_label.Color = LabelPresets.Color_silver;
            name_label.horizontal_alignment = HorizontalAlignment.Left;
            name_label.Margin_local = new FloatSpace(4f);
            header.Transfer(name_label);

            // A square button as tall as the header, placed at its right end.
            collapse_button = ButtonPresets.Icon(new ContentRectangle(0f, 0f, Height_header, Height_header), GraphicsCollection.Icon_up);
            collapse_button.horizontal_alignment = HorizontalAlignment.Right;
            header.Transfer(collapse_button);

            Image _icon = (Image)collapse_button.Content;
            collapse_button.OnButtonPress += () =>
            {
                // Only the flag and the icon change here; the items themselves are re-laid out by
                // the next PopulateItems call.
                collapse = !collapse;
                if (collapse) _icon.Graphics = GraphicsCollection.Icon_down;
                else _icon.Graphics = GraphicsCollection.Icon_up;
                if (TrainPresetUI.Opened) TrainPresetUI.main.ValidateEditModeChange();
            };
        }

        /// <summary>
        /// Pairs an item panel with its wagon sprite and caches the unlock condition PopulateItems
        /// uses to decide whether a locked wagon is still listed.
        /// </summary>
        private struct WagonItem
        {
            public IControl Control { readonly get; private set; }
            public WagonSprite Wagon { readonly get; private set; }
            public ThresholdCondition condition;

            public WagonItem(IControl control, WagonSprite wagon)
            {
                Control = control;
                Wagon = wagon;
                condition = null;
            }
        }
    }
}
