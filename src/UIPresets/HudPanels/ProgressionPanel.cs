/*
 * Builds the progression HUD panel: a three-column grid whose upper row holds a pannable, zoomable
 * unlock tree with a selector and title above it, and whose fixed-height lower row holds three
 * stamp panels. The constructor's order matters, because the selector creates label_name, which
 * PopulateThreshold rewires on every repopulation. Populating links the threshold conditions into
 * a LineTree through their Opens lists and places one button per line position. Both the tree
 * container and each button forward wheel and drag events to the zoom and pan handlers, which keep
 * the tree inside the view. Picking an entry in the dropdown rebuilds the tree from global or
 * per-city conditions.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.User;
using System;
using System.Linq;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.HudPanels {
    internal class ProgressionPanel : IHudPanel {
        /// <summary>
        /// Fixed pixel height of the grid's lower row, which holds the stamp panels.
        /// </summary>
        private const int Height_stamps = 400;
        private const int Unlock_item_size = 120;
        private const int Thresholds_columns = 5;
        /// <summary>
        /// Scale the tree animates to when the panel opens; it is also the zoom used while the
        /// first tree is populated and centered.
        /// </summary>
        private const float Start_zoom = 0.5f;

        /// <summary>
        /// Required public properties
        /// </summary>
        public override IControl Main_control => main_grid;

        /// <summary>
        /// Private UI references
        /// </summary>
        private Grid main_grid;
        /// <summary>
        /// Container for the tree's line graphics and unlock buttons; its Location_local is the pan
        /// offset and its Zoom_local is the scale.
        /// </summary>
        private ControlCollection unlock_tree;
        /// <summary>
        /// Created in GetThresholdButtonList; its OnUpdate handler is replaced on each repopulation
        /// so the title follows the tree shown.
        /// </summary>
        private Label label_name;

        /// <summary>
        /// Private fields
        /// </summary>
        private Vector2 drag_offset;

        /// <summary>
        /// Constructor method
        /// </summary>
        public ProgressionPanel() {
            // Must run first, since GetUnlockTree and GetStamps transfer their controls into
            // main_grid.
            GetMainControl();
            GetUnlockTree();
            GetStamps();
        }

        /// <summary>
        /// Get the main control that represents the panel
        /// </summary>
        private void GetMainControl() {
            // Three columns and two rows in relative sizing; row 1 is then switched to the fixed
            // stamp height, leaving row 0 for the tree.
            this.main_grid = new Grid(ContentRectangle.Stretched, 3, 2, SizeType.Relative);
            this.main_grid.SetRow(1, SizeType.Fixed, Height_stamps);

            // Starts transparent and fades to full opacity over 0.2 seconds when opened, and back
            // to 0 on close.
            this.main_grid.Opacity = 0;
            this.main_grid.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            this.main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        }

        /// <summary>
        /// Gets the main unlock tree gui element
        /// </summary>
        private void GetUnlockTree() {
            this.unlock_tree = new ControlCollection(ContentRectangle.Zero);
            // Accepts all three buttons so press and hold events reach StartPan and UpdatePan;
            // UpdatePan itself rejects a plain left drag.
            this.unlock_tree.button = MouseButton.Middle | MouseButton.Left | MouseButton.Right;
            this.unlock_tree.horizontal_alignment = HorizontalAlignment.Center;
            this.unlock_tree.vertical_alignment = VerticalAlignment.Center;
            this.unlock_tree.mouse_pass = false;
            this.unlock_tree.Margin_local = new FloatSpace(100000);
            // Zoom is set before populating because the centering step and ValidateAfterPan divide
            // by Zoom_local; a zero zoom there would divide by zero.
            this.unlock_tree.Zoom_local = Start_zoom;
            // Spans all three columns of row 0.
            this.main_grid.Transfer(
                this.unlock_tree,
                0, 0, 3, 1);

            // Runs before PopulateThreshold because that method clears and rewires
            // label_name.OnUpdate, which would fail on a null label.
            this.GetThresholdButtonList();
            this.PopulateThreshold();
            // Registers pan and zoom on the container itself, so dragging empty space between
            // buttons also moves the tree.
            SetUpControls(this.unlock_tree);

            // After population the zoom is reset to 0 so the open animation grows the tree back to
            // Start_zoom.
            this.unlock_tree.Zoom_local = 0;
            this.unlock_tree.SetAnimation(AnimationPresets.Zoom(Start_zoom, 0.2f));
            this.unlock_tree.SetCloseAnimation(AnimationPresets.Zoom(0, 0.2f));
        }

        /// <summary>
        /// Poulates the thresholds collection
        /// </summary>
        private void PopulateThreshold() {
            // Shows the tree of the city that owns the current selection when its User_parent is a
            // CityHallUser; otherwise it shows the global tree.
            if (Main.World.selected.User_parent is CityHallUser pop) {
                string name = Main.data.Localization.GetInfoPanel("city").Replace("{name}", pop.name);
                PopulateThreshold(name, ((CityHallEntity)(object)pop.entity).Threshold.Entity.Start, pop.Threshold.All_conditions);
            } else {
                string name = Main.data.Localization.GetInfoPanel("global");
                PopulateThreshold(name, Main.World.threshold.Entity.Start, Main.World.threshold.All_conditions);
            }
        }

        /// <summary>
        /// Populates the threshold unlock collection
        /// </summary>
        private void PopulateThreshold(string name, ThresholdItem start, World.ThresholdCondition[] items) {
            // Removes the previous tree's lines and buttons before the new tree is built into the
            // same container.
            this.unlock_tree.ClearWithAnimation();
            // One line per condition, indexed like items; a null slot marks a condition that
            // GetLines has not yet visited.
            LineTree.Line[] lines = new LineTree.Line[items.Length];

            LineTree tree = new LineTree();            

            // Each unvisited index is attached to the root, and its Opens chain below it. A
            // condition at a lower index that is also opened by a higher index has already been
            // attached to the root and keeps that parent.
            for(int i = 0; i < items.Length; i++) {
                GetLines(i, items, lines, tree.Root, tree);
            }
            // Built only after every condition has its line, so the graphics cover the whole tree.
            tree.ConstructGraphics(unlock_tree);

            // The start item has no condition of its own, so it is wrapped in a new condition and
            // placed at the root line.
            IControl control = GetUnlockItem(new(start), tree.Root);
            SetUpControls(control);
            this.unlock_tree.Transfer(control);

            for(int i = 0; i < items.Length; i++) {
                control = GetUnlockItem(items[i], lines[i]);
                SetUpControls(control);
                this.unlock_tree.Transfer(control);
            }

            // If the scaled tree is wider than the HUD, X is shifted so the left end shows with
            // about 100 screen pixels of gap. For example, a width of 4000 at zoom 0.5 with a HUD
            // width of 1600 gives 2000 + 200 − 1600 = 600.
            float loc = 0;
            if(this.unlock_tree.Size_local.X * this.unlock_tree.Zoom_local > HudPanel.Width) {
                loc = this.unlock_tree.Size_local.X / 2 + 100 / this.unlock_tree.Zoom_local;
                loc -= HudPanel.Width / 2f / this.unlock_tree.Zoom_local;
            }
            this.unlock_tree.Location_local = new Vector2(loc, 0);
            // Clamps the starting location with the same bounds used by panning and zooming.
            ValidateAfterPan();

            // Drops the handler of the previously shown tree; without this, several handlers would
            // overwrite the title each frame.
            this.label_name.OnUpdate.Clear();
            // Recomputes the unlocked count every update, so the title follows unlocks without
            // repopulating.
            this.label_name.OnUpdate += () => {
                this.label_name.Text = GetName(name, items);
            };
            this.unlock_tree.dirty_size = true;
        }

        /// <summary>
        /// Recursively calls itself to fill the required unlocks
        /// </summary>        
        private void GetLines(int id, World.ThresholdCondition[] items, LineTree.Line[] lines, LineTree.Line parent, LineTree tree) {
            // Visited check: each condition gets one line, under the first parent that reaches it,
            // and a cycle in Opens cannot recurse forever.
            if (lines[id] != null) {
                return;
            }
            // Creates the child line of parent in the tree; the recursion below hangs each opened
            // condition under this one.
            lines[id] = tree.GetLine(parent);
            for(int i = 0; i < items[id].Opens.Length; i++) {
                // Opens entries are indexes into items, so each id must lie in the range of the
                // items array.
                GetLines(items[id].Opens[i].id, items,  lines, lines[id], tree);
            }
        }

        /// <summary>
        /// Sets up dragging and zoom events
        /// </summary>
        private void SetUpControls(IControl control) {
            // Attached to the container and to every unlock button, so wheel and drag work whether
            // the cursor is over an item or not.
            control.OnMouseWheel += UpdateZoom;
            control.OnMousePress += StartPan;
            control.OnMouseHold += UpdatePan;
        }

        /// <summary>
        /// Updates zoom using mouse wheel messages
        /// </summary>
        private void UpdateZoom() {
            ContentRectangle content = unlock_tree.GetRectangleGlobal();
            // Mouse position in the tree's unscaled local units, measured from its global
            // location.
            Vector2 offset = (unlock_tree.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom;

            // Scrolling down multiplies the zoom by 0.9 while it is above 0.25, so it can dip once
            // just below, for example 0.26 → 0.234. Scrolling up multiplies by 1.1 and caps at 1.
            if (Main.ui.Mouse.Scroll_value < 0) {
                if (unlock_tree.Zoom_local > 0.25f) {
                    unlock_tree.Zoom_local = unlock_tree.Zoom_local * 0.9f;
                }
            } else {
                if (unlock_tree.Zoom_local < 1) {
                    unlock_tree.Zoom_local = unlock_tree.Zoom_local * 1.1f;
                    if (unlock_tree.Zoom_local > 1) {
                        unlock_tree.Zoom_local = 1;
                    }
                }
            }

            // Size and global rectangle are refreshed so the second measurement reflects the new
            // zoom.
            unlock_tree.TryUpdateSize();
            content = unlock_tree.GetRectangleGlobal();
            // The difference between the cursor's local positions before and after the zoom is
            // added to the location, so the point under the cursor stays put. For example, a point
            // 400 local units from the origin that reads 380 afterwards moves the tree by −20.
            offset = ((unlock_tree.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom) - offset;
            unlock_tree.Location_local += offset;
            unlock_tree.dirty_size = true;

            // Zooming out can push the tree past its bounds, so the location is clamped again.
            ValidateAfterPan();
        }

        /// <summary>
        /// Gets an offset to iterate by
        /// </summary>
        private void StartPan() {
            ContentRectangle content = unlock_tree.GetRectangleGlobal();
            // Grab point in unscaled local units; UpdatePan moves the tree so this point stays
            // under the cursor.
            drag_offset = (unlock_tree.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom;
        }

        private void UpdatePan() {
            // An exact left-only press pans only with Ctrl held; middle and right drags always
            // pan, leaving plain left clicks for the buttons.
            if (Main.ui.Mouse.Button == MouseButton.Left && !Main.keys.Ctrl) {
                return;
            }
            ContentRectangle content = unlock_tree.GetRectangleGlobal();
            Vector2 offset = (unlock_tree.Ui.Mouse.Position.ToVector2() - content.global.Location) / content.global.zoom;
            // The cursor's current local position minus the grab point is the distance to move;
            // applying it puts the grab point back under the cursor.
            offset -= drag_offset;
            unlock_tree.Location_local += offset;
            ValidateAfterPan();
            unlock_tree.dirty_size = true;
        }

        /// <summary>
        /// Validates that the element does not go off sceen when moving it
        /// </summary>
        private void ValidateAfterPan() {
            // Half the amount by which the scaled tree overflows its parent, plus 100 pixels of
            // slack, is converted to local units. For example, a width of 3000 at zoom 0.5 (1500)
            // in a parent of 1000 gives (250 + 100) / 0.5 = 700, so X stays within ±700.
            Vector2 max = (unlock_tree.Size_local * unlock_tree.Zoom_local - unlock_tree.Parent.Size_local) / 2;
            max.X += 100;
            max.Y += 100;
            max /= unlock_tree.Zoom_local;
            Vector2 loc = unlock_tree.Location_local;
            // A non-positive bound means the tree overflows by less than the 100-pixel slack on
            // each side, or not at all, so it is held centered on that axis.
            if (max.X <= 0) {
                loc.X = 0;
            } else if (loc.X > max.X) {
                loc.X = max.X;
            } else if (loc.X < -max.X) {
                loc.X = -max.X;
            }

            if (max.Y <= 0) {
                loc.Y = 0;
            } else if (loc.Y > max.Y) {
                loc.Y = max.Y;
            } else if (loc.Y < -max.Y) {
                loc.Y = -max.Y;
            }
            unlock_tree.Location_local = loc;
        }

        /// <summary>
        /// Gets a button for a specific unlock
        /// </summary>
        private IControl GetUnlockItem(World.ThresholdCondition item, LineTree.Line line) {
            Vector2 loc = line.Position;
            // A 120 by 120 box whose center sits on the line's position.
            ControlContainer main = new(new(loc.X - 60, loc.Y - 60, 120, 120));
            main.button = MouseButton.Left | MouseButton.Right | MouseButton.Middle;

            // Inner layer that carries the icon and the hover zoom; with Mouse_visible off, mouse
            // events go to the outer box.
            ControlCollection _control = new(ContentRectangle.Stretched);
            _control.Mouse_visible = false;
            main.TransferContent(_control);

            BuildListItem.GetIcon(item.Item.Icon.Entity, _control, out IControl icon);
            // Locked items are drawn gray, and an update handler polls the condition until it
            // unlocks.
            if (!item.Unlocked) {
                icon.Color = Color.Gray;
                _control.OnUpdate += () => {
                    if (!item.Unlocked) {
                        return;
                    }
                    // Clearing removes this polling handler after the first unlock, so the recolor
                    // and line.Unlock run only once.
                    _control.OnUpdate.Clear();
                    icon.Color = Color.White;
                    line.Unlock();
                };
            } else {
                // Items that are already unlocked light up their line right away.
                line.Unlock();
            }
            
            main.OnMouseEnter += () => {
                GameData.Defaults.sound_button_enter.PlayUI();
                // Enlarges only the inner layer, so the hit box stays 120 by 120.
                _control.SetAnimation(AnimationPresets.Zoom(1.25f, 0.15f));
            };

            main.OnMouseLeave += () => {
                _control.SetAnimation(AnimationPresets.Zoom(1f, 0.15f));
            };

            // Highlights this item's line in the tree while hovered.
            main.OnMouseEnter += line.Highlight;
            main.OnMouseLeave += line.HideHighlight;
                                            

            main.OnMouseStillTime += () => {
                UnlockTooltip.AttachUnlockTree(_control, item);
            };
            return main;
        }

        /// <summary>
        /// Gets the button to select which tree is displayed
        /// </summary>
        private void GetThresholdButtonList() {
            // A 50-pixel-high dark strip aligned right in the middle column of row 0, holding the
            // arrow button and the title.
            Panel dropdown = new(new(0, 0, 0, 50), GraphicsCollection.Panel_dark_grey) {
                horizontal_alignment = HorizontalAlignment.Right,
                use_multi_texture = true,
                Margin_local = new(16)
            };
            this.main_grid.Transfer(dropdown, 1, 0, 1, 1);

            ControlCollection _collection = new(ContentRectangle.Stretched);
            dropdown.TransferContent(_collection);
            Image _outline = new(ContentRectangle.Stretched, GraphicsCollection.Panel_engraving);
            _collection.Transfer(_outline);

            Button _button = ButtonPresets.Icon(new(0, 0, 50, 0), GraphicsCollection.Icon_down);
            _button.horizontal_alignment = HorizontalAlignment.Left;
            _button.vertical_alignment = VerticalAlignment.Bottom;
            _button.Margin_local = new(1000, 0, 0, 0);
            _collection.Transfer(_button);

            // Swaps the frame between engraved and outlined so hovering the arrow also marks the
            // whole strip.
            _button.OnMouseEnter += () => {
                _outline.Graphics = GraphicsCollection.Panel_outline;
            };
            _button.OnMouseLeave += () => {
                _outline.Graphics = GraphicsCollection.Panel_engraving;
            };

            // The button's content is cast to Image so ExpandDropdown can flip the arrow between
            // down and up.
            Image _icon = (Image)_button.Content;
            _button.OnButtonPress += () => {
                ExpandDropdown(_collection, _icon);
            };
            _button.OnMouseStillTime += () => {
                GetSelectTooltip(_button);
            };
            // The selector is enabled only while at least one city exists; otherwise the global
            // tree is the only choice.
            _button.OnUpdate += () => {
                _button.Enabled = Main.World.cities.count > 0;
            };

            // Gold bold title whose text PopulateThreshold sets through its OnUpdate handler.
            label_name = LabelPresets.GetDefaultBoldCenter("");
            label_name.Color = LabelPresets.Color_gold;
            _collection.Transfer(label_name);
        }

        /// <summary>
        /// Attatches a tooltip to the parent
        /// </summary>
        public static void GetSelectTooltip(IControl parent) {
            // Static and public, so the same tooltip text can be attached to other controls.
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetInfoPanel("select_progression"));
        }

        /// <summary>
        /// Shows a dropdown menu to select which tree to display
        /// </summary>
        private void ExpandDropdown(IControl parent, Image icon) {
            // Id 10000 is the sentinel for the global tree and is checked in SelectThreshold; each
            // city uses its slot index as its id.
            GrowArray<IdItem> items = new(8);
            items.Add(new(10000, GetName(Main.data.Localization.GetInfoPanel("global"), Main.World.threshold.All_conditions)));
            // Walks the full capacity and skips empty slots, so ids match slots even when there
            // are gaps.
            for(int i =0; i < Main.World.cities.Capacity; i++) {
                if(Main.World.cities[i] != null) {
                    CityHallUser city = Main.World.cities[i];
                    string name = Main.data.Localization.GetInfoPanel("city").Replace("{name}", city.name);
                    items.Add(new(i, GetName(name, city.Threshold.All_conditions)));
                }
            }

            Dropdown dropdown = new(parent.Size_local, 10);
            dropdown.SetItems(-1, items.ToArray());
            dropdown.Sort(IdItem.Smaller);
            // A search field is added once there are more than 10 entries.
            if (items.Count > 10) {
                dropdown.AddSearch();
            }
            // The arrow points up while the list is open and goes back down when it closes.
            dropdown.PlaceBellow(parent);
            dropdown.On_select += SelectThreshold;
            dropdown.On_close += () => {
                icon.Graphics = GraphicsCollection.Icon_down;
            };
            icon.Graphics = GraphicsCollection.Icon_up;
        }

        /// <summary>
        /// Selects a threshold to display
        /// </summary>
        private void SelectThreshold(IdItem item) {

            // The sentinel from ExpandDropdown selects the global tree; any other id is used as an
            // index into the cities.
            if(item.id == 10000) {
                string name = Main.data.Localization.GetInfoPanel("global");
                PopulateThreshold(name, Main.World.threshold.Entity.Start, Main.World.threshold.All_conditions);
            } else {
                CityHallUser city = Main.World.cities[item.id];
                string name = Main.data.Localization.GetInfoPanel("city").Replace("{name}", city.name);
                PopulateThreshold(name, ((CityHallEntity)(object)city.entity).Threshold.Entity.Start, city.Threshold.All_conditions);
            }
        }

        /// <summary>
        /// Gets the string for the current threshold
        /// </summary>        
        private string GetName(string name, World.ThresholdCondition[] items) {
            // The total counts the conditions plus the start item. For example, 12 conditions with
            // 5 unlocked fill {total} with 13 and {unlocked} with 6.
            return name.Replace("{total}", (items.Length + 1).CleanNumber()).Replace("{unlocked}", GetUnlocked(items).CleanNumber());
        }

        /// <summary>
        /// Returns the amount of unlocked items
        /// </summary>
        private int GetUnlocked(World.ThresholdCondition[] items) {
            // Starts at 1 because the start item is counted as unlocked.
            int a = 1;
            for(int i = 0; i < items.Length; i++) {
                if (items[i].Unlocked) {
                    a++;
                }
            }
            return a;
        }

        /// <summary>
        /// Gets the parent control for all the stamp types
        /// </summary>
        private void GetStamps() {
            // Goods go in the left column, destination stamps in the middle, and people on the
            // right; the second argument gives each panel a different texture offset.
            this.main_grid.Transfer(GetStampPanel(Main.World.stamps_goods, 0), 0, 1, 1, 1);
            this.main_grid.Transfer(GetStampPanel(Main.World.stamps_people, 1), 2, 1, 1, 1);
            this.main_grid.Transfer(GetStampPanel(Main.World.stamps_destination, 2), 1, 1, 1, 1);
        }

        /// <summary>
        /// Gets the panel for one type of stamps
        /// </summary>
        private IControl GetStampPanel(World.Stamps stamps, float offset) {
            Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
            // Each offset index shifts where the paper texture is sampled, so the three panels do
            // not show the same patch.
            _panel.multi_texture_offset = new(offset * 523.692f, offset * 378.24f);
            _panel.use_multi_texture = true;
            _panel.OnMouseStillTime += () => {
                GetStampsTooltip(stamps, _panel);
            };

            Grid grid = new(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
            // Row 0 is a fixed 150-pixel header; the upgrade section takes the remaining height.
            grid.SetRow(0, SizeType.Fixed, 150);
            _panel.TransferContent(grid);
            grid.Transfer(GetStampsHeader(stamps), 0, 0, 1, 1);
            grid.Transfer(GetStampsBuy(stamps), 0, 1, 1, 1);
            
            return _panel;
        }

        /// <summary>
        /// Attatches a tooltip to a stamp collection
        /// </summary>
        private void GetStampsTooltip(World.Stamps stamps, IControl parent) {
            TooltipPreset t = TooltipPreset.GetAdvanced(stamps.Name, 0);
            t.AddDescription(stamps.Info);
            t.AddToControlAbove(parent);
        }

        /// <summary>
        /// Gets the header for a stamps panel, this contains the name, balance and amount info
        /// </summary>
        private IControl GetStampsHeader(World.Stamps stamps) {
            Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey) {
                use_multi_texture = true,
                Mouse_visible = false,
                Margin_local = new(32, 16),
            };
            // Two by two grid: the title spans both columns of row 0, with the amount and balance
            // side by side below.
            Grid grid = new(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
            _panel.TransferContent(grid);

            Label _title = LabelPresets.GetDefaultBold(stamps.Name, 18);
            _title.horizontal_alignment = HorizontalAlignment.Center;
            _title.Location_local = new(0, 20);
            _title.Color = LabelPresets.Color_silver;
            grid.Transfer(_title, 0, 0, grid.Columns_count, 1);

            Label _amount = LabelPresets.GetDefaultCenter("", 16);
            _amount.Color = LabelPresets.Color_silver;
            _amount.OnUpdate += () => {
                // Shown red while the stamp amount is below the upgrade cost.
                _amount.Color = stamps.Amount < stamps.Cost ? LabelPresets.Color_red : LabelPresets.Color_silver;
                _amount.Text = stamps.Amount.CleanNumber() + '/' + stamps.Cost.CleanNumber();
            };
            grid.Transfer(_amount, 0, 1, 1, 1);

            Label _balance = LabelPresets.GetDefaultCenter("", 16);
            _balance.Color = LabelPresets.Color_silver;
            _balance.OnUpdate += () => {
                // Balance per minute, written with an explicit sign before the unit.
                string number = stamps.GetBalancePerMinute().CleanNumberWithPlus();
                _balance.Text = number + '/' + Main.data.Localization.GetGeneral("unit_minute");
            };
            grid.Transfer(_balance, 1, 1, 1, 1);

            return _panel;
        }

        /// <summary>
        /// Gets the upgrade section for a stamp collection
        /// </summary>
        private IControl GetStampsBuy(World.Stamps stamps) {
            // One column per upgrade; row 0 holds the icons and row 1 is a fixed 100-pixel strip
            // with the bonus and upgrade button.
            Grid grid = new(ContentRectangle.Stretched, stamps.Upgrades.Length, 2, SizeType.Relative);
            grid.SetRow(1, SizeType.Fixed, 100);

            for(int i = 0; i < stamps.Upgrades.Length; i++) {
                // Per-iteration copy, so each closure below uses its own upgrade index instead of
                // the loop's final value.
                int _id = i;

                Image _icon = new(stamps.Upgrades[i].Icon);
                _icon.horizontal_alignment = HorizontalAlignment.Center;
                _icon.vertical_alignment = VerticalAlignment.Center;
                _icon.Margin_local = new(0, 1000);
                _icon.Mouse_visible = true;                
                grid.Transfer(_icon, i, 0, 1, 1);                

                Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
                _panel.use_multi_texture = true;
                _panel.Margin_local = new(8);
                grid.Transfer(_panel, i, 1, 1, 1);

                _icon.OnMouseStillTime += () => {
                    TooltipPreset.AttachSimpleAbove(_icon, stamps.Upgrades[_id].Tooltip);
                };

                // Hovering the panel shows the same tooltip, anchored above the icon.
                _panel.OnMouseStillTime += () => {
                    TooltipPreset.AttachSimpleAbove(_icon, stamps.Upgrades[_id].Tooltip);
                };

                Grid grid2 = new(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
                _panel.TransferContent(grid2);

                Label _bonus = LabelPresets.GetDefaultCenter("", 16);
                _bonus.Color = LabelPresets.Color_gold;
                grid2.Transfer(_bonus, 0, 0, 1, 1);

                Button _button = ButtonPresets.Text(ContentRectangle.Stretched, Main.data.Localization.GetBuildMode("upgrade"));
                grid2.Transfer(_button, 0, 1, 1, 1);
                _button.OnButtonPress += () => {
                    // Applies upgrade _id; whether it can be bought is decided by the button's
                    // enabled state set below.
                    stamps.Upgrade(_id);
                };
                _bonus.OnUpdate += () => {
                    _bonus.Text = stamps.Upgrades[_id].Percentage;
                    // Refreshed every update by the bonus label's handler: the button is enabled
                    // when the amount reaches the cost, or always in edit mode.
                    _button.Enabled = stamps.Amount >= stamps.Cost || Main.World.edit_mode;
                };
            }

            return grid;
        }

    }
}
