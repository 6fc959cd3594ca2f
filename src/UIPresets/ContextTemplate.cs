/*
 * Builds a context panel for a selected entity: a fixed-width, bottom-aligned grid whose rows hold
 * a header, an optional upgrade button, a body supplied by subclasses and an upkeep strip of coin
 * and goods costs. Construct has to run first, because it creates Main_control, then the upkeep
 * panel, border and header that AddUpgrade, AddRange and SetName attach to. Total height is summed
 * from the header, the upkeep rows, the body height and the upgrade flag, and is recomputed
 * whenever the displayed upkeep entity changes. last_upkeep stops the upkeep strip from being
 * rebuilt for the same entity. The public static helpers for cost labels, tooltips and row/column
 * counts need no instance.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets
{
    public class ContextTemplate
    {
        public const int Width = 400;
        /// <summary>
        /// Header row height, 45 + 8 = 53.
        /// </summary>
        const int Height_header = 45 + 8;
        const int Height_upgrade = 60;
        const int Height_upkeep = 40;

        /// <summary>
        /// Root grid with one column and four rows: 0 header, 1 upgrade (height 0 until
        /// AddUpgrade), 2 body, 3 upkeep.
        /// </summary>
        public Grid Main_control { get; private set; }

        protected Label label_name;

        private Panel upkeep_panel;
        private IControl content;
        /// <summary>
        /// Set once AddUpgrade has run, so later height recalculations add Height_upgrade.
        /// </summary>
        private bool upgrade;

        /// <summary>
        /// Entity whose upkeep is currently shown; it is compared by GetUpkeep to skip rebuilds and
        /// is drawn as the left icon of the upgrade tooltip.
        /// </summary>
        private EntityWithCost last_upkeep;
        private ControlCollection header_collection;
        private Stack header_stack;

        /// <summary>
        /// The base template reports false; subclasses may override this and SoftChange.
        /// </summary>
        public virtual bool Soft_change => false;

        /// <summary>
        /// Order matters: GetMainControl creates the grid everything else is transferred into, and
        /// GetHeader creates header_stack, which AddRange needs. upkeep_count multiplies every
        /// displayed upkeep amount. Returns this for chaining.
        /// </summary>
        public ContextTemplate Construct(string name, EntityWithCost entity, int upkeep_count = 1)
        {
            GetMainControl(entity);
            GetUpkeep(entity, upkeep_count);
            GetBorder();
            GetHeader(name);
            return this;
        }

        /// <summary>
        /// Adds a 60-high upgrade button in row 1 and grows the panel by the same amount. The
        /// button is usable only when every requirement count is nonzero (or edit mode is on) and
        /// the combined cost is valid.
        /// </summary>
        public void AddUpgrade(Action upgrade, WorldUser user, EntityWithCost from, EntityWithCost to, TooltipListItem[] requirements = null)
        {
            Button _button = new Button(new ContentRectangle(0, 0, 0, Height_upgrade), GraphicsCollection.Panel_metal_background) { use_multi_texture = true, horizontal_alignment = HorizontalAlignment.Stretched };
            _button.SetTag(22);

            ControlCollection _collection = new ControlCollection(ContentRectangle.Stretched) { Mouse_visible = false };
            _button.TransferContent(_collection);

            Label b = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetBuildMode("upgrade"), 16);
            b.Color = (LabelPresets.Color_gold);
            _collection.Transfer(b);

            Image c = new Image(GraphicsCollection.Icon_upgrade) { vertical_alignment = VerticalAlignment.Center, horizontal_alignment = HorizontalAlignment.Right, Margin_local = new(32) };
            _collection.Transfer(c);

            c = new Image(GraphicsCollection.Icon_upgrade) { vertical_alignment = VerticalAlignment.Center, horizontal_alignment = HorizontalAlignment.Left, Margin_local = new(32) };
            _collection.Transfer(c);

            // The cost combines removing 'from' and building 'to'; its Valid flag gates the button
            // together with the requirements.
            BuildCost _cost = new BuildCost();
            _cost.AddRemoveCost(from);
            _cost.AddBuildCost(to);

            _button.OnUpdate += () =>
            {
                _cost.Update();
                if (requirements != null)
                {
                    // Each requirement's value delegate is invoked on every update, ahead of the
                    // RequirementsMet check below.
                    for (int i = 0; i < requirements.Length; i++)
                        requirements[i].value.Invoke();
                }
                // Unmet requirements or an invalid cost dim the content to half opacity instead of
                // hiding the button.
                if (RequirementsMet(requirements) && _cost.Valid)
                    _collection.Opacity = 1;
                else
                    _collection.Opacity = 0.5f;
            };
            _button.OnButtonPress += () =>
            {
                // Presses are ignored while the world is saving, as well as when the upgrade is
                // unavailable.
                if (!RequirementsMet(requirements) || !_cost.Valid || WorldMaker.Saving == WorldMaker.State.Saving)
                    return;
                GameData.Defaults.sound_button_press.PlayUI();
                UpgradeAndRecord(upgrade, user);
                _collection.SetAnimation(AnimationPresets.Zoom(0.75f, 0.2f));
            };
            _button.OnMouseEnter += () =>
            {
                if (!RequirementsMet(requirements) || !_cost.Valid)
                    return;
                GameData.Defaults.sound_button_enter.PlayUI();
                _collection.SetAnimation(AnimationPresets.Zoom(1.25f, 0.2f));
            };
            _button.OnMouseLeave += () =>
            {
                _collection.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
            };
            _button.OnMouseStillTime += () =>
            {
                GetUpgradeTooltip(_button, from, to, requirements);
            };

            // Row 1 goes from 0 to the button height, and the grid grows by the same amount, e.g.
            // 53 + 40 + body becomes 53 + 40 + body + 60.
            Main_control.SetRow(1, SizeType.Absolute, _button.Size_local.Y);
            Main_control.Transfer(_button, 0, 1, 1, 1);
            Main_control.MoveToBottom(_button);
            Main_control.Size_local += new Vector2(0, _button.Size_local.Y);

            this.upgrade = true;

            // If the opening slide is still running, it is restarted with the grown rectangle at y
            // 0, so it ends at the new size.
            if (Main_control.Current_animation != null)
            {
                ContentRectangle rectangle = Main_control.GetRectangle();
                rectangle.local.y = 0;
                Main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseOut));
            }
        }
        
        /// <summary>
        /// Clears the shared build lists, records one history entry whose settings appear in both
        /// Items and Remove_items, clears the lists again and only then runs the upgrade action.
        /// The history is therefore recorded before the world changes.
        /// </summary>
        static void UpgradeAndRecord(Action upgrade, WorldUser user)
        {
            Main.World.build_data.Items.Clear();
            Main.World.build_data.Remove_items.Clear();

            BuildItemSettings upgrade_settings = UpgradeMode.GetSettings(null, user);
            Main.World.build_data.Items.Add(upgrade_settings);
            upgrade_settings.entity = user.Cost_entity;
            Main.World.build_data.Remove_items.Add(upgrade_settings);
            Main.World.build_data.history.Record(Main.World.build_data);
            
            Main.World.build_data.Items.Clear();
            Main.World.build_data.Remove_items.Clear();

            upgrade.Invoke();
        }

        /// <summary>
        /// Tooltip titled with the target name, showing an arrow from the last_upkeep icon to the
        /// 'to' icon, then the requirement list if there is one, then any cost information.
        /// </summary>
        void GetUpgradeTooltip(IControl parent, EntityWithCost from, EntityWithCost to, TooltipListItem[] requirements)
        {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("upgrade_to").Replace("{name}", to.Translated_name));

            Panel panel = new Panel(new ContentRectangle(0, 0, 300, 100), GraphicsCollection.Panel_paper) { Padding_local = new(50, 0), use_multi_texture = true };
            Grid grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            panel.TransferContent(grid);

            Arrow path = new Arrow(GraphicsCollection.Selection_arrow.draw_sprites[0], Vector2.Zero) { Color = LabelPresets.Color_gold };
            // Centres the arrow between the two cells: for a 200x100 grid, size is (100,50), the
            // origin becomes (50,50) and the location (150,50).
            grid.OnSizeChange += () =>
            {
                Vector2 size = grid.Size_local / 2;
                path.origin = size;
                path.origin.X -= size.X / 2;
                path.Location_local = new Vector2(size.X + size.X / 2, size.Y);
            };

            grid.Transfer(path, 0, 0, 1, 1);
            grid.Transfer(GetEntityIcon(last_upkeep), 0, 0, 1, 1);
            grid.Transfer(GetEntityIcon(to), 1, 0, 1, 1);

            tooltip.AddControl(panel);

            if (requirements != null)
                tooltip.AddStats(Main.data.Localization.GetGeneral("requirements"), requirements.Length, requirements);

            EntityTooltip.TryAttachCost(tooltip, from, to);

            tooltip.AddToControlRight(parent);
        }
        private static IControl GetEntityIcon(EntityWithIcon entity)
        {
            IControl control = ItemChain.GetEntityIcon(entity);
            control.horizontal_alignment = HorizontalAlignment.Center;
            control.vertical_alignment = VerticalAlignment.Center;
            // Scales the icon to fit 85 units, inside a 100-unit cell.
            control.ZoomFit(100 * 0.85f);
            return control;
        }
        /// <summary>
        /// Null requirements, or world edit mode, always pass; an empty array also passes; any
        /// requirement with count 0 fails.
        /// </summary>
        private static bool RequirementsMet(TooltipListItem[] requirements)
        {
            if (requirements == null || Main.World.edit_mode)
                return true;
            for (int i = 0; i < requirements.Length; i++)
            {
                if (requirements[i].count == 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the range preparation right away and adds a toggle button to the header. While the
        /// toggle is on, holding or pressing the left mouse in build mode reruns the preparation,
        /// or queues it in remove_tasks when remove mode is active. Turning it off clears both
        /// additional draw callbacks on the selection.
        /// </summary>
        public void AddRange(Action prepeare_range)
        {
            bool _enabled = true;

            prepeare_range.Invoke();

            Button _button = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32), GraphicsCollection.Icon_range);
            _button.vertical_alignment = VerticalAlignment.Center;
            _button.Margin_local = new(5, 15);
            _button.OnButtonPress += () =>
            {
                _enabled = !_enabled;
                if (_enabled)
                    prepeare_range.Invoke();
                else
                {
                    Main.World.selected.additional_draw = null;
                    Main.World.selected.additional_draw_map = null;
                }
            };
            _button.OnUpdate += () =>
            {
                if (!_enabled)
                    return;
                // Both Hold and Press count, so the range keeps refreshing while a drag is in
                // progress.
                if (Main.World.Build_mode && (Main.mouse.left == STMG.Utility.KeyState.Hold || Main.mouse.left == STMG.Utility.KeyState.Press))
                {
                    if (!Main.World.build_data.Remove_mode)
                        prepeare_range.Invoke();
                    else
                        Main.World.remove_tasks.Add(prepeare_range, true);
                }
            };
            _button.OnMouseStillTime += () =>
            {
                GetRangeTooltip(_button);
            };

            header_stack.Transfer(_button);
        }
        private static void GetRangeTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("range"));
        }

        public virtual bool SoftChange(ISelectable user)
        {
            return false;
        }

        /// <summary>
        /// Height = 53 + 40 per upkeep row + body height; e.g. 2 rows and a 200-high body give 333.
        /// The grid starts at y = height + 20 (353) and animates to y 0 over 0.15 s, so it slides
        /// up into place; closing fades it out.
        /// </summary>
        void GetMainControl(EntityWithCost entity)
        {
            // main control
            int upkeep_rows = GetUpkeepRows(entity);
            float height = Height_header + Height_upkeep * upkeep_rows;
            content = GetBody();
            if (content != null)
            {
                height += content.Size_local.Y;
            }
            Main_control = new Grid(new ContentRectangle(0, height + 20, Width, height), 1, 4, SizeType.Auto) { vertical_alignment = VerticalAlignment.Bottom };
            Main_control.SetColumn(SizeType.Relative, 1);
            Main_control.SetRow(0, SizeType.Absolute, Height_header);
            // Kept at zero height so the row is reserved for AddUpgrade.
            Main_control.SetRow(1, SizeType.Absolute, 0);
            // The body row takes whatever height remains after the absolute rows.
            Main_control.SetRow(2, SizeType.Relative, 1);
            Main_control.SetRow(3, SizeType.Absolute, Height_upkeep * upkeep_rows);
            // Clicking anywhere on the panel raises it above other GUI controls.
            Main_control.OnMouseActionPress += () => Main.ui_gui.MoveToTop(Main_control);
            Main_control.SetTag(9);
            ContentRectangle rectangle = Main_control.GetRectangle();
            rectangle.local.y = 0;
            Main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.15f, Keyframe.EaseOut));
            Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.15f, Keyframe.EaseIn));

            if (content != null)
            {
                Main_control.Transfer(content, 0, 2, 1, 1);
            }
        }

        /// <summary>
        /// Returns early until Construct has built the upkeep panel. Reads content's height without
        /// a null check, so callers rely on GetBody having returned a control. GetUpkeep then
        /// rebuilds the strip only if the entity differs from last_upkeep.
        /// </summary>
        protected void UpdateSize(EntityWithCost entity)
        {
            if (upkeep_panel == null)
                return;

            int upkeep_rows = GetUpkeepRows(entity);
            float height = Height_header + Height_upkeep * upkeep_rows + content.Size_local.Y;
            if (upgrade)
                height += Height_upgrade;
            Main_control.Size_local = new(Width, height);
            GetUpkeep(entity);
        }
        /// <summary>
        /// Subclasses return the body control; null leaves row 2 empty. It is called from
        /// GetMainControl during Construct, before the header exists.
        /// </summary>
        protected virtual IControl GetBody()
        {
            return null;
        }

        void GetHeader(string name)
        {
            // header
            Panel header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header) { use_multi_texture = true };
            Main_control.Transfer(header, 0, 0, 1, 1);

            header_collection = new ControlCollection(ContentRectangle.Stretched);
            header.TransferContent(header_collection);

            label_name = LabelPresets.GetDefaultBoldCenter(name, 20);
            label_name.Color = (LabelPresets.Color_gold);
            header_collection.Transfer(label_name);
            SetName(name);
            
            // Right-aligned stack filled by AddRange with header buttons.
            header_stack = new Stack(ContentRectangle.Zero) { horizontal_alignment = HorizontalAlignment.Right, vertical_alignment = VerticalAlignment.Stretched, Content_direction = Stack.Direction.Backward_X };
            header_collection.Transfer(header_stack);
        }

        public void SetName(string name)
        {
            // Text wider than 360 is shrunk to fit, e.g. width 400 gives zoom 0.9; narrow text is
            // capped at 1.1111112.
            label_name.Text = name;
            (label_name).Zoom_local = MathHelper.Min(1.1111112f, 360f / label_name.GetSizeTextAbs.X);
        }

        // Upkeep
        private void GetUpkeep(EntityWithCost entity, int upkeep_count = 1)
        {
            // Same entity: nothing is rebuilt, and upkeep_count is ignored in that case.
            if (last_upkeep == entity)
                return;

            last_upkeep = entity;

            // The old strip fades out over 0.2 s while its replacement fades in from opacity 0.
            if (upkeep_panel != null)
                upkeep_panel.CloseWithAnimation(true);
            upkeep_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey) { use_multi_texture = true, Opacity = 0 };
            Main_control.Transfer(upkeep_panel, 0, 3, 1, 1);
            upkeep_panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            upkeep_panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));

            GetUpkeepItems(entity, upkeep_count);

            Main_control.MoveToBottom(upkeep_panel);
            Main_control.MoveToBottom(content);
        }
        protected void GetUpkeepItems(EntityWithCost entity, int upkeep_count = 1)
        {
            // Clears the old items first. The height animation and row-3 resize run only once the
            // grid is attached to a UI, so during Construct the size from GetMainControl is kept.
            upkeep_panel.CloseContent();
            if (Main_control.Ui != null)
            {
                int upkeep_rows = GetUpkeepRows(entity);
                float height = Height_header + Height_upkeep * upkeep_rows;
                if (content != null)
                {
                    height += content.Size_local.Y;
                }
                if (upgrade)
                    height += Height_upgrade;
                ContentRectangle rectangle = Main_control.GetRectangle();
                rectangle.local.height = height;
                Main_control.SetAnimation(AnimationPresets.Bounds(rectangle, 0.1f));
                Main_control.SetRow(3, SizeType.Absolute, Height_upkeep * upkeep_rows);
            }

            int columns = GetUpkeepColumns(entity);
            // No coins and no goods give zero columns, so the strip is left empty.
            if (columns == 0)
                return;
            Grid _grid = new Grid(ContentRectangle.Stretched, columns, GetUpkeepRows(entity), SizeType.Auto);
            upkeep_panel.TransferContent(_grid);
            _grid.SetRow(SizeType.Relative, 1);
            _grid.SetColumn(SizeType.Relative, 1);
            if (entity.Upkeep_coins_cost > 0)
            {
                // With coins, a single column means there are no goods, so only the coin item is
                // added.
                if (_grid.Columns_count == 1)
                {
                    GetUpkeepCostItem(_grid, entity.Upkeep_coins_cost * upkeep_count, GetUpkeepCostTooltip, true);
                }
                else
                {
                    GetUpkeepCostGoods(_grid, entity, upkeep_count);
                }
            }
            else
            {
                GetUpkeepOnlyGoods(_grid, entity, upkeep_count);
            }
        }
        /// <summary>
        /// With coins, goods fill three per row and the coin item takes the last column across all
        /// rows. A separator spans the last two columns, centred on their boundary. E.g. 5 goods: 4
        /// columns, 2 rows, goods at row 0 columns 0–2 and row 1 columns 0–1, coins in column 3.
        /// </summary>
        void GetUpkeepCostGoods(Grid grid, EntityWithCost entity, int upkeep_count)
        {
            Image separator = new Image(new ContentRectangle(0, 0, 2, 0), GraphicsCollection.Separator_engraving_vertical) { horizontal_alignment = HorizontalAlignment.Center, vertical_alignment = VerticalAlignment.Stretched, Margin_local = new(4) };
            grid.Transfer(separator, grid.Columns_count - 2, 0, 2, grid.Rows_count);

            GetUpkeepCostItem(grid, entity.Upkeep_coins_cost * upkeep_count, GetUpkeepCostTooltip, true);

            // Goods
            for (int i = 0; i < entity.Upkeep.Length; i++)
            {
                GoodsEntity _goods = entity.Upkeep[i].Goods.Entity;
                GetUpkeepGoodsItem(grid, i / 3, i % 3, entity.Upkeep[i], upkeep_count, control => GetUpkeepGoodsTooltip(control, _goods), true);
            }
        }
        void GetUpkeepOnlyGoods(Grid grid, EntityWithCost entity, int upkeep_count)
        {
            // Goods
            for (int i = 0; i < entity.Upkeep.Length; i++)
            {
                GoodsEntity _goods = entity.Upkeep[i].Goods.Entity;
                // Without coins, goods fill four per row; e.g. 6 goods give rows 0 (columns 0–3)
                // and 1 (columns 0–1).
                GetUpkeepGoodsItem(grid, i / 4, i % 4, entity.Upkeep[i], upkeep_count, control => GetUpkeepGoodsTooltip(control, _goods), true);
            }
        }

        /// <summary>
        /// Upkeep amounts go through HudInfoUI.GetUpkeep; build amounts are scaled by M_build_cost
        /// and rounded by adding 0.5 then truncating (10 × 1.25 = 12.5 → 13). Negative amounts are
        /// shown with "+", others, including zero, with "-". The icon spans the last column over
        /// all rows.
        /// </summary>
        public static Label GetUpkeepCostItem(Grid grid, int amount, Action<IControl> tooltip, bool upkeep)
        {
            if (upkeep)
                amount = HudInfoUI.GetUpkeep(amount);
            else
                amount = (int)(amount * Main.World.Limitations.M_build_cost + 0.5f);
            IControl icon = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out Label label, 1);

            if (tooltip != null)
                icon.OnMouseStillTime += () => tooltip(icon);
            else
                icon.Mouse_visible = false;

            if (amount < 0)
                label.Text = "+" + StrConversions.CleanNumber(-amount);
            else
                label.Text = "-" + StrConversions.CleanNumber(amount);
            label.Zoom_local = 0.7777778f;
            grid.Transfer(icon, grid.Columns_count - 1, 0, 1, grid.Rows_count);

            return label;
        }
        public static void GetUpkeepCostTooltip(IControl parent)
        {
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("coins_cost"));
            tooltip.AddDescription(Main.data.Localization.GetGeneral("upkeep_per_min"));
            tooltip.AddToControlRight(parent);
        }
        /// <summary>
        /// Amounts are scaled as floats by the upkeep or build multiplier and multiplied by count
        /// only when formatted, with no rounding here. The sign convention matches
        /// GetUpkeepCostItem, and the icon goes in the given cell.
        /// </summary>
        public static Label GetUpkeepGoodsItem(Grid grid, int row, int column, GoodsCost cost, int count, Action<IControl> tooltip, bool upkeep)
        {
            float amount = cost.Amount;
            if (upkeep)
                amount *= Main.World.Limitations.M_upkeep;
            else
                amount *= Main.World.Limitations.M_build_cost;
            IControl icon = SelectionUITemplate.GetInfoLabel(cost.Goods.Entity.Icon, out Label label, 0.3f);
            if (tooltip != null)
                icon.OnMouseStillTime += () => tooltip(icon);
            else
                icon.Mouse_visible = false;

            if (amount < 0)
                label.Text = "+" + StrConversions.CleanNumber(-amount * count);
            else
                label.Text = "-" + StrConversions.CleanNumber(amount * count);
            label.Zoom_local = 0.7777778f;
            grid.Transfer(icon, column, row, 1, 1);

            return label;
        }
        internal static void GetUpkeepGoodsTooltip(IControl parent, GoodsEntity goods)
        {
            TooltipPreset tooltip = GoodsTooltip.Get(goods);
            tooltip.AddDescription(Main.data.Localization.GetGeneral("upkeep_per_min"));
            tooltip.AddToControlRight(parent);
        }

        int GetUpkeepColumns(EntityWithCost entity)
        {
            return GetUpkeepColumns(entity.Upkeep, entity.Upkeep_coins_cost);
        }
        int GetUpkeepRows(EntityWithCost entity)
        {
            return GetUpkeepRows(entity.Upkeep, entity.Upkeep_coins_cost);
        }

        /// <summary>
        /// Coins take one extra column, and the total is capped at 4: 2 goods plus coins give 3,
        /// and 5 goods without coins give 4.
        /// </summary>
        public static int GetUpkeepColumns(GoodsCost[] cost, int coins)
        {
            if (coins == 0)
                return Math.Min(cost.Length, 4);
            return Math.Min(cost.Length + 1, 4);
        }
        /// <summary>
        /// Ceiling of goods per row, three per row when coins take a column and four otherwise; no
        /// goods still gives one row. E.g. 7 goods with coins → 3 rows, 8 without → 2.
        /// </summary>
        public static int GetUpkeepRows(GoodsCost[] cost, int coins)
        {
            if (cost.Length == 0)
                return 1;
            if (coins != 0)
            {if (cost.Length % 3 == 0)
                    return cost.Length / 3;
                return cost.Length / 3 + 1;
            }
            if (cost.Length % 4 == 0)
                return cost.Length / 4;
            return cost.Length / 4 + 1;
        }

        void GetBorder()
        {
            Image border = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
            // The trim spans rows 1 to 3, everything below the header.
            Main_control.Transfer(border, 0, 1, 1, 3);
        }
    }
}
