/*
 * Builds the city hall's context panel, showing the population class and an optional upgrade with
 * two live requirement lines. The constructor passes the hall's name and entity to the base
 * template and then registers the upgrade. When the base calls GetBody, it builds a two-row grid
 * and fills the top row with the class section, which holds the previous, current and next class
 * names and a progress bar between the class bounds. Update is hooked to the grid's OnUpdate in
 * GetMainGrid. GetClass runs immediately after and creates the labels and panels, and every later
 * update rewrites those fields from the user.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.City
{
    public class CityHallContext : ContextTemplate
    {
        /// <summary>
        /// Fixed pixel height of the grid's first row, which holds the class section. GetMainGrid
        /// adds Item_height to it, giving a total grid height of 160.
        /// </summary>
        private const int Top_height = 120;
        private const int Item_height = 40;

        /// <summary>
        /// City hall data that every label, bar and requirement in this panel reads.
        /// </summary>
        private CityHallUser user;

        private Grid main_grid;
        private Label label_class;
        private Label label_class_last;
        private Label label_class_next;
        private Label label_class_min;
        private Label label_class_max;
        /// <summary>
        /// Fill and unfill are sized together in UpdateClassBar so their widths add up to the bar
        /// width.
        /// </summary>
        private Panel panel_class_fill;
        private Panel panel_class_unfill;

        public CityHallContext(CityHallUser user)
        {
            this.user = user;

            // The base template is built before AddUpgrade, because that method passes the upgrade
            // into the template.
            Construct(user.entity.Translated_name, user.entity, 1);

            AddUpgrade();
        }

        protected override IControl GetBody()
        {
            GetMainGrid();
            GetClass();

            return main_grid;
        }

        private void AddUpgrade()
        {
            // This casts user.entity to CityHallEntity. A null upgrade entity means there is no
            // further tier, and nothing is added.
            CityHallEntity upgrade = ((CityHallEntity)user.entity).Upgrade.Entity;

            // Outside edit mode, the upgrade is offered only once the world threshold indexed by
            // the upgrade's Threshold_id is unlocked. Edit mode skips that check.
            if (upgrade == null || (!Main.World.edit_mode && !Main.World.threshold.City_halls[upgrade.Threshold_id].Unlocked)) return;

            TooltipListItem[] _requirements = new TooltipListItem[] { 
                new TooltipListItem(Main.data.Localization.GetCityUI("inhabitants")),
                new TooltipListItem(Main.data.Localization.GetCityUI("happiness"))
            };
            // Each lambda captures its own list item, so every time the tooltip evaluates a value
            // it also refreshes that item's count.
            _requirements[0].value = () => { return GetInhabitants((CityHallEntity)user.entity, _requirements[0]); };
            _requirements[1].value = () => { return GetHappiness(_requirements[1]); };

            AddUpgrade(user.Upgrade, user, user.entity, upgrade, _requirements);
        }

        private string GetInhabitants(CityHallEntity entity, TooltipListItem item)
        {
            // Count is 1 when the requirement is met and 0 otherwise. For example, 950 inhabitants
            // against an upgrade population of 1000 gives "950/1000" and a count of 0.
            if (user.Inhabitants >= entity.Upgrade_population)
            {
                item.count = 1;
            }
            else
            {
                item.count = 0;
            }

            return $"{user.Inhabitants}/{entity.Upgrade_population}";
        }

        private string GetHappiness(TooltipListItem item)
        {
            float happiness = user.GetHappiness();
            // Happiness is a fraction, so the requirement is met only at 1 or above, which is the
            // "100%" the returned text is compared to.
            if(happiness >= 1)
            {
                item.count = 1;
            }
            else
            {
                item.count = 0;
            }

            return StrConversions.Percent(happiness) + "/100%";
        }

        /// <summary>
        /// Runs on every update of the main grid, so the class names and bar follow population
        /// changes without rebuilding the panel.
        /// </summary>
        private void Update()
        {
            UpdateClassNames();
            UpdateClassBar();
        }

        private void UpdateClassNames()
        {
            label_class.Text = user.GetPopulationClass();
            label_class_last.Text = user.GetPopulationClass(-1);
            label_class_next.Text = user.GetPopulationClass(1);
        }

        private void UpdateClassBar()
        {
            // A max of -1 means the current class has no upper bound. In that case the max label
            // stays empty and the bar shows full.
            user.GetPopulationClassBounds(out int min, out int max);

            label_class_min.Text = StrConversions.CleanNumber(min);
            label_class_max.Text = max == -1 ? "" : StrConversions.CleanNumber(max);

            // Subtracts 48 to match the 24-unit margin that GetClass sets on both sides of each
            // bar panel.
            float width = panel_class_fill.Parent.Size_local.X - 48;
            if (max == -1)
            {
                panel_class_fill.Opacity = 1;
                panel_class_fill.Size_local = new Vector2(width, panel_class_fill.Size_local.Y);
                panel_class_unfill.Opacity = 0;
            }
            else
            {
                // Gives the share of the current class range already reached. For min 1000, max
                // 3000 and 1500 inhabitants, percent is 0.25, so fill gets a quarter of the width
                // and the right-aligned unfill gets the other three quarters.
                float percent = (user.Inhabitants - min) / (float)(max - min);
                panel_class_fill.Size_local = new Vector2(width * percent, panel_class_fill.Size_local.Y);
                panel_class_unfill.Size_local = new Vector2(width * (1f - percent), panel_class_fill.Size_local.Y);

                SetOpacity(panel_class_fill);
                SetOpacity(panel_class_unfill);
            }
        }

        /// <summary>
        /// Fades thin bar segments. Widths above 16 are opaque, widths below 6 are hidden, and
        /// widths in between use 10 divided by the width less 6, which gives 1 at exactly 16.
        /// </summary>
        private static void SetOpacity(IControl control)
        {
            if (control.Size_local.X > 16)
            {
                control.Opacity = 1;
            }
            else if (control.Size_local.X < 6)
            {
                control.Opacity = 0;
            }
            else
            {
                control.Opacity = 10 / (control.Size_local.X - 6f);
            }
        }

        private void GetMainGrid()
        {
            int height = Top_height + Item_height;
            // One column and two rows. The first row is then fixed at Top_height, and the
            // remaining Item_height goes to the second row.
            main_grid = new Grid(new ContentRectangle(0, 0, 0, height, 1), 1, 2, SizeType.Relative);
            main_grid.horizontal_alignment = HorizontalAlignment.Center;
            main_grid.SetRow(0, SizeType.Absolute, Top_height);
            main_grid.OnUpdate += Update;

            Panel top = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            top.use_multi_texture = true;
            // The metal background spans column 0 across both rows, so it sits behind the whole
            // panel.
            main_grid.Transfer(top, 0, 0, 1, 2);
        }

        private void GetClass()
        {
            Panel class_background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve);
            class_background.use_multi_texture = true;
            // Scissors clip the class grid's contents to this curved background.
            class_background.Use_scissors = true;
            main_grid.Transfer(class_background, 0, 0, 1, 1);

            // A 3×3 layout. Row 0 holds the previous, current and next class names. The 20-pixel
            // middle row holds the bar. Row 2 holds the min and max numbers under the outer
            // columns, and the wider middle column gives the current class name more room.
            Grid grid = new Grid(ContentRectangle.Stretched, 3, 3, SizeType.Relative);
            grid.SetColumn(1, SizeType.Relative, 1.5f);
            grid.SetRow(1, SizeType.Absolute, 20);
            class_background.TransferContent(grid);

            label_class = LabelPresets.GetDefaultCenter(user.GetPopulationClass(), 16);
            label_class.Margin_local = new STVisual.Utility.FloatSpace(25, 5);
            label_class.Color = LabelPresets.Color_gold;
            label_class.Mouse_visible = true;
            // Hovering still over the current class name opens the tooltip that lists the class
            // ranges.
            label_class.OnMouseStillTime += () => { GetClassTooltip(label_class); };
            grid.Transfer(label_class, 1, 0, 1, 1);

            label_class_last = LabelPresets.GetDefaultCenter(user.GetPopulationClass(-1), 15);
            // Neighbouring classes use the same gold at half intensity, so the current class
            // stands out.
            label_class_last.Color = LabelPresets.Color_gold * 0.5f;
            grid.Transfer(label_class_last, 0, 0, 1, 1);

            label_class_next = LabelPresets.GetDefaultCenter(user.GetPopulationClass(1), 15);
            label_class_next.Color = LabelPresets.Color_gold * 0.5f;
            grid.Transfer(label_class_next, 2, 0, 1, 1);

            label_class_min = LabelPresets.GetDefaultCenter("", 14);
            label_class_min.Color = LabelPresets.Color_gold;
            grid.Transfer(label_class_min, 0, 2, 1, 1);

            label_class_max = LabelPresets.GetDefaultCenter("", 14);
            label_class_max.Color = LabelPresets.Color_gold;
            grid.Transfer(label_class_max, 2, 2, 1, 1);

            panel_class_fill = new Panel(GraphicsCollection.Panel_work_fill);
            panel_class_fill.vertical_alignment = VerticalAlignment.Center;
            panel_class_fill.Margin_local = new STVisual.Utility.FloatSpace(24);
            // Both bar panels span all three columns of the middle row and overlap there. Unfill
            // is right-aligned, so their widths from UpdateClassBar fill the row from opposite
            // ends.
            grid.Transfer(panel_class_fill, 0, 1, 3, 1);

            panel_class_unfill = new Panel(GraphicsCollection.Panel_work_unfill);
            panel_class_unfill.horizontal_alignment = HorizontalAlignment.Right;
            panel_class_unfill.vertical_alignment = VerticalAlignment.Center;
            panel_class_unfill.Margin_local = new STVisual.Utility.FloatSpace(24);
            grid.Transfer(panel_class_unfill, 0, 1, 3, 1);
        }

        private void GetClassTooltip(IControl parent)
        {
            // Uses the localized class tooltip text as the header, adds the population range text
            // as a line, and places the tooltip to the right of the hovered control.
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("class_tooltip"));
            tooltip.AddLine(user.GetPopulationClassRange());
            tooltip.AddToControlRight(parent);
        }
    }
}
