/*
 * Builds tooltips and tooltip sections for goods. Get stacks the generic entity tooltip with a
 * bonus line when the bonus is nonzero, stamps-per-tile text, a panel per production chain, and a
 * fuel stat when fuel is positive. The Attach methods are public pieces that other tooltips
 * combine; FactoryTooltip reuses AttachChain. The three two-value Attach methods differ only in
 * their localized headers and share AttachStats, which calls the given getters on every update so
 * the numbers stay live while the tooltip is open.
 */
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public static class GoodsTooltip
    {
        /// <summary>
        /// Places the built tooltip to the right of parent; FactoryTooltip uses this as the hover
        /// handler of goods icons.
        /// </summary>
        public static void Get(IControl parent, GoodsEntity entity)
        {
            TooltipPreset preset = Get(entity);
            preset.AddToControlRight(parent); 
        }

        public static TooltipPreset Get(GoodsEntity entity)
        {
            TooltipPreset tooltip = EntityTooltip.Get(entity);
            // A zero bonus adds no bonus line; any other value is shown as a percent.
            if (entity.Bonus != 0f) AttachBonus(tooltip, entity);
            AttachStamps(tooltip, entity.Stamps_per_tile);

            if (entity.Chains != null)
                for (int i = 0; i < entity.Chains.Length; i++)
                    AttachChain(tooltip, entity.Chains[i]);

            if (entity.Fuel_amount > 0)
                tooltip.AddStats(1, new TooltipListItem[] { new TooltipListItem(Main.data.Localization.GetTrainUI("fuel"), 'x', entity.Fuel_amount) });
    
            return tooltip; 
        }

        public static void AttachBonus(TooltipPreset tooltip, GoodsEntity goods)
        {
            string text = Main.data.Localization.GetFactoryUI("bonus");
            text = text.Replace("{percent}", StrConversions.Percent(goods.Bonus));
            tooltip.AddDescription(text);
        }

        public static void AttachStamps(TooltipPreset tooltip, float amount)
        {
            // Shows tiles per stamp, the reciprocal of stamps per tile rounded to nearest: 0.3
            // gives 3.33 + 0.5 = 3.83, truncated to 3 tiles.
            int i = (int)(1f / amount + 0.5f); 

            string text = Main.data.Localization.GetInfoPanel("stamp_per_tile");
            text = text.Replace("{tiles}", StrConversions.CleanNumber(i));
            tooltip.AddDescription(text); 
        }

        public static void AttachCapacity(TooltipPreset tooltip, Func<int> get_amount, Func<int> get_capacity)
        {
            string text_amount = Main.data.Localization.GetGeneral("amount");
            string text_capacity = Main.data.Localization.GetGeneral("capacity");
            AttachStats(tooltip, get_amount, get_capacity, text_amount, text_capacity); 
        }

        public static void AttachProduction(TooltipPreset tooltip, Func<int> get_amount, Func<int> get_capacity)
        {
            string text_amount = Main.data.Localization.GetBuildMode("production_change");
            string text_capacity = Main.data.Localization.GetGeneral("upkeep");
            AttachStats(tooltip, get_amount, get_capacity, text_amount, text_capacity);
        }

        public static void AttachImportsExports(TooltipPreset tooltip, Func<int> get_amount, Func<int> get_capacity)
        {
            string text_amount = Main.data.Localization.GetGeneral("imports");
            string text_capacity = Main.data.Localization.GetGeneral("exports");
            AttachStats(tooltip, get_amount, get_capacity, text_amount, text_capacity);
        }

        public static void AttachProcuctionToLow(TooltipPreset tooltip)
        {
            tooltip.AddRedLine(Main.data.Localization.GetWarehouseUI("production_low"), 0f);
        }

        /// <summary>
        /// Lays out a 200×76 panel with a 2×2 grid of header labels on top and bold value labels
        /// below, amount on the left and capacity on the right; the value labels start empty and
        /// get text on their first update.
        /// </summary>
        private static void AttachStats(TooltipPreset tooltip, Func<int> get_amount, Func<int> get_capacity, string text_amount, string text_capacity)
        {
            STMG.UI.Control.Panel panel = new Panel(new ContentRectangle(0f, 0f, 200f, 76f, 1f), GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            tooltip.AddControl(panel);

            Grid grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Percent);
            grid.Margin_local = new STVisual.Utility.FloatSpace(8f);
            panel.TransferContent(grid);

            Label _amount = LabelPresets.GetDefaultCenter(text_amount, 16f);
            _amount.Color = LabelPresets.Color_silver;
            grid.Transfer(_amount, 0, 0, 1, 1);
            // _amount now points to the value label, as _capacity does below, so the update
            // handler writes to the value labels and the headers keep their text.
            _amount = LabelPresets.GetDefaultBoldCenter("", 16f);
            _amount.Color = LabelPresets.Color_silver;
            grid.Transfer(_amount, 0, 1, 1, 1);

            Label _capacity = LabelPresets.GetDefaultCenter(text_capacity, 16f);
            _capacity.Color = LabelPresets.Color_silver;
            grid.Transfer(_capacity, 1, 0, 1, 1);
            _capacity = LabelPresets.GetDefaultBoldCenter("", 16f);
            _capacity.Color = LabelPresets.Color_silver;
            grid.Transfer(_capacity, 1, 1, 1, 1);

            // One handler on the amount value label refreshes both values, so both getters are
            // called once per update of that label.
            _amount.OnUpdate += () =>
            {
                int a = get_amount(); 
                int c = get_capacity();

                // The threshold is checked on the amount only; when it is exceeded both labels
                // show ∞, whatever the capacity.
                if (a > 268435456) //Infinite
                {
                    _amount.Text = "∞"; 
                    _capacity.Text = "∞";
                }
                else
                {
                    _amount.Text = StrConversions.CleanNumber(a);
                    _capacity.Text = StrConversions.CleanNumber(c);
                }
            };
        }

        public static void AttachGraph(TooltipPreset tooltip, GraphValueList<int> history)
        {
            Microsoft.Xna.Framework.Color color = ColorPicker.GetColor(105f, 0.65f, 0.85f);
            tooltip.AddControl(SingleFillChartUI.Get(new ContentRectangle(0f, 0f, 200f, 100f, 1f), history, color)); 
        }

        public static void AttachChain(TooltipPreset tooltip, ItemChain chain)
        {
            tooltip.AddControl(GetChainPanel(chain)); 
        }

        /// <summary>
        /// The panel takes the chain control's size as it stands when GetControl returns, and the
        /// control is centered horizontally inside it.
        /// </summary>
        public static Panel GetChainPanel(ItemChain chain)
        {
            IControl control = chain.GetControl();
            control.horizontal_alignment = HorizontalAlignment.Mid; 

            Panel panel = new Panel(new ContentRectangle(0f, 0f, control.Size_local.X, control.Size_local.Y, 1f),
                GraphicsCollection.Panel_dark_grey);
            panel.use_multi_texture = true;

            panel.TransferContent(control);
            return panel; 
        }
    }
}
