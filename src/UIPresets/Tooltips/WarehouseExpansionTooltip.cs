/*
 * Builds the warehouse expansion tooltip and shared helpers that lay out storage capacity changes
 * as a two-column grid of goods icons with signed amounts or percentages. GetStorage adds the
 * panel; GetGoodsCount scales each capacity and wires a goods hover tooltip; GetNumber and
 * GetPercentage replace values closer to zero than 0.1 with bare signs.
 */
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class WarehouseExpansionTooltip : StructureTooltip
    {
        protected WarehouseExpansionTooltip(WarehouseExpansionEntity entity): base(entity)
        {
            GetStorage(this, entity.Upgrades, LabelPresets.Color_silver, Main.World.Limitations.ST_storage_warehouse);
            TryAddLimit(entity.Limit);
        }

        public static TooltipPreset Get(WarehouseExpansionEntity entity)
        {
            WarehouseExpansionTooltip tooltip = new WarehouseExpansionTooltip(entity);
            tooltip.TryAttachUpkeep(entity);

            return tooltip;
        }

        /// <summary>
        /// A count of -1 means all upgrades, and zero adds nothing. The caller's factor is raised
        /// by the world storage multiplier before any amount is scaled.
        /// </summary>
        internal static void GetStorage(IUIList preset, Capacity[] upgrades, Color text_color, float factor, int count = -1, string? header = null)
        {
            if (count == -1)
                count = upgrades.Length;

            if (count == 0)
                return;

            factor += Main.World.Limitations.M_storage;

            // Each pair of entries takes a 60-high row under a 40-high header. Example: count 5
            // gives (5 + 1) / 2 = 3 rows, a panel 220 high and a grid of 4 rows.
            Panel panel = new Panel(GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true,
                Size_local = new Vector2(400f, (count + 1) / 2 * 60 + 40)
            };

            Grid grid = new Grid(ContentRectangle.Stretched, 2, (count + 1) / 2 + 1, SizeType.Relative);
            grid.SetRow(0, SizeType.Absolute, 40f);
            panel.TransferContent(grid);

            Label header1 = LabelPresets.GetDefaultCenter(header ?? Main.data.Localization.GetBuildMode("capacity_change"), 16f);
            header1.Color = text_color;
            grid.Transfer(header1, 0, 0, 2, 1);

            for (int i = 0; i < count; i++)
            {
                // With an odd count the last entry spans both columns; for count 5, i = 4 goes to
                // column 0, row 3, spanning 2.
                if (i == count - 1 && i % 2 == 0)
                    grid.Transfer(GetGoodsCount(upgrades[i], text_color, factor), i % 2, i / 2 + 1, 2, 1);
                else
                    grid.Transfer(GetGoodsCount(upgrades[i], text_color, factor), i % 2, i / 2 + 1, 1, 1);
            }

            preset.AddControl(panel);
        }

        internal static IControl GetGoodsCount(Capacity capacity, Color text_color, float factor)
        {
            // Scales and rounds away from zero for fractional results. Example: amount 3 with
            // factor 1.2 gives 3.6 + 0.99 = 4.59, truncated to 4; amount -3 gives -4.59, truncated
            // to -4.
            float amount = (int)(capacity.Amount * factor + (capacity.Amount > 0 ? 0.99f : -0.99f));

            IControl control = GetGoodsCount(capacity.Goods.Entity.Icon, amount, capacity.Flat, text_color);

            control.OnMouseStillTime += () => GoodsTooltip.Get(control, capacity.Goods);

            return control;
        }

        internal static IControl GetWorkforceCount(Workforce workforce, Color text_color)
        { 
            // Workforce amounts are shown unscaled, with a taller 70 icon fit and a people tooltip
            // on hover.
            IControl control = GetGoodsCount(workforce.Workers.Entity.Icon, workforce.Amount, workforce.Flat, text_color, 70f);

            control.OnMouseStillTime += () => PeopleTooltip.Get(control, workforce.Workers.Entity);

            return control;
        }

        /// <summary>
        /// Flat amounts are shown as signed numbers, others as percentage changes. The width is the
        /// zoomed image width plus the text width; the height is fixed at 60.
        /// </summary>
        private static IControl GetGoodsCount(ISpriteUI icon, float amount, bool flat, Color text_color, float zoom_fit = 50f)
        {
            ControlCollection collection = new ControlCollection(ContentRectangle.Zero)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Center,
                mouse_pass = false
            };

            Image image = new Image(icon);
            image.vertical_alignment = VerticalAlignment.Center;
            image.ZoomFitHeight(zoom_fit);
            collection.Transfer(image);

            Label name = LabelPresets.GetDefault("", 16f);
            name.vertical_alignment = VerticalAlignment.Center;
            name.horizontal_alignment = HorizontalAlignment.Right;
            name.Color = text_color;
            collection.Transfer(name);
            if (flat)
                name.Text = GetNumber(amount);
            else
                name.Text = GetPercentage(amount);


            collection.Size_local = new Vector2(image.Size_local.X * image.Zoom_local + name.GetSizeText.X, 60f);
            return collection;
        }

        /// <summary>
        /// Example: 0.05 shows "++" and -0.05 shows "--"; 0.1 and above go through
        /// CleanNumberWithPlus.
        /// </summary>
        internal static string GetNumber(float amount)
        {
            if (amount >= 0f && amount < 0.1f)
                return "++";
            else if (amount < 0f && amount > -0.1f)
                return "--";
            else
                return StrConversions.CleanNumberWithPlus(amount);
        }

        internal static string GetPercentage(float amount)
        {
            if (amount >= 0f && amount < 0.1f)
                return "++%";
            else if (amount < 0f && amount > -0.1f)
                return "--%";
            else
                return StrConversions.PercentChange(amount);
        }
    }


   
}
