/*
 * Builds and refreshes a dark panel that shows a build cost: a fixed title, a coin row and a grid
 * of goods rows, each an icon plus a number with a hover tooltip. The constructor creates the
 * panel and title. Set rebuilds the coin and goods rows for a given cost, keeping only the title.
 * Update then recolours and rewrites those labels against the world's current coins and warehouse
 * stock. Set must run before Update, because Update indexes the goods label array that Set
 * allocates.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    public struct GoodsCapacity<T> where T : EntityWithIcon
    {
        public T entity;
        public int capacity;

        public GoodsCapacity(T entity, int capacity)
        {
            this.entity = entity;
            this.capacity = capacity;
        }
    }

    public class PresetCostUI
    {
        public IControl? Main_control => main_control;

        private Panel? main_control;
        private ControlCollection? collection;

        private Label? label_coins;
        private Label[]? label_goods;

        public PresetCostUI(string name)
        {
            GetMainControl(name);
        }

        public void Set(BuildCost price, bool invert)
        {
            // Element 0 is the title label added in GetMainControl; the collection is cleared and
            // the title put back so repeated Set calls don't pile up old rows.
            var const_element = this.collection[0];
            this.collection.Clear();
            this.collection.Transfer(const_element);

            // GetGoods reallocates label_goods to match this cost's goods count, which Update
            // later depends on.
            GetCoins(price, invert);
            GetGoods(price, invert);
        }

        public void Update(BuildCost price)
        {
            if (this.label_coins != null)
            {
                // Red when the cost exceeds coins held; the text is the cost with the held amount
                // in parentheses, e.g. cost 500 with 320 held reads 500 (320) in red.
                this.label_coins.Color = price.Coins_cost > Main.World.wealth.Coins ? LabelPresets.Color_red : LabelPresets.Color_silver;
                this.label_coins.Text = price.Coins_cost.CleanNumber() + " (" + Main.World.wealth.Coins.CleanNumber() + ")";
            }

            var goods_cost = price.Goods_cost;

            // Index i addresses both the cost list and the labels built by the last Set, so a cost
            // with a different goods count is skipped rather than read out of step.
            if (goods_cost.Count != this.label_goods.Length)
                return;

            for (var i = 0; i < this.label_goods.Length; i++)
            {
                var container = Main.World.warehouse == null ? null : Main.World.warehouse.GetGoodsContainer(goods_cost[i].Goods);

                // No warehouse, or no container for this goods, counts as zero stock and is always
                // shown red.
                if (container == null)
                {
                    this.label_goods[i].Text = goods_cost[i].Amount.CleanNumber() + " (0)";
                    this.label_goods[i].Color = LabelPresets.Color_red;
                    continue;
                }

                this.label_goods[i].Color = container.Available >= goods_cost[i].Amount ? LabelPresets.Color_silver : LabelPresets.Color_red;
                this.label_goods[i].Text = goods_cost[i].Amount.CleanNumber() + " (" + container.Available.CleanNumber() + ")";
            }
        }

        private void GetMainControl(string name)
        {
            this.main_control = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey)
            {
                use_multi_texture = true
            };

            this.collection = new(ContentRectangle.Stretched);
            this.main_control.TransferContent(this.collection);

            var label = LabelPresets.GetDefaultCenter(name, 16);
            label.vertical_alignment = VerticalAlignment.Top;
            label.Location_local = new(0, 20);
            label.Color = LabelPresets.Color_silver;
            this.collection.Transfer(label);
        }

        private void GetCoins(BuildCost price, bool invert)
        {
            // The coin row sits at y 60, below the title placed at y 20.
            Stack stack = new(new(0, 0, 0, 40, 1))
            {
                Margin_local = new(25, 5, 25, 5),
                horizontal_alignment = HorizontalAlignment.Center,
                Content_direction = Stack.Direction.Right,
                mouse_pass = false,
                Location_local = new(0, 60)
            };

            Image image = new(GraphicsCollection.Icon_income)
            {
                vertical_alignment = VerticalAlignment.Center,
            };

            stack.Transfer(image);

            // With invert the amount is shown negated, e.g. 500 becomes -500; Update later
            // rewrites this text without negating.
            string value = (invert ? -price.Coins_cost : price.Coins_cost).CleanNumber();

            this.label_coins = LabelPresets.GetDefaultCenter(value, 14);
            this.label_coins.Color = LabelPresets.Color_silver;
            stack.Transfer(this.label_coins);            

            // The tooltip is attached when the mouse rests on the row, not when the row is built.
            stack.OnMouseStillTime += delegate { GetCoinsTooltip(stack); };

            this.collection.Transfer(stack);
        }

        private void GetCoinsTooltip(IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("coins_cost"));
        }

        private void GetGoods(BuildCost price, bool invert)
        {
            var goods_cost = price.Goods_cost;
            this.label_goods = new Label[goods_cost.Count];
            // Goods fill columns of three rows, 110 apart, centred on zero; e.g. 7 goods give
            // (7+2)/3 = 3 columns, off = -(3-1)*55 = -110, so columns sit at -110, 0 and 110.
            float off = -(((goods_cost.Count + 2) / 3) - 1) * 55;

            for (var i = 0; i < goods_cost.Count; i++)
            {
                // i/3 picks the column and i%3 the row (y 100, 140, 180); this location replaces
                // the (0, 60) set inside GetGoodsLabel.
                GetGoodsLabel(goods_cost[i].Goods, out this.label_goods[i]).Location_local = new(off + ((i / 3) * 110), 100 + 40 * (i % 3));

                this.label_goods[i].Text = (invert ? -goods_cost[i].Amount : goods_cost[i].Amount).CleanNumber();
            }
        }

        private IControl GetGoodsLabel(GoodsEntity goods, out Label label)
        {
            Stack stack = new(new(0, 0, 0, 40, 1))
            {
                Margin_local = new(25, 5, 25, 5),
                horizontal_alignment = HorizontalAlignment.Center,
                Content_direction = Stack.Direction.Right,
                mouse_pass = false,
                Location_local = new(0, 60)
            };

            Image image = new(goods.Icon)
            {
                Zoom_local = 0.3f,
                Margin_local = new(10, 0),
                vertical_alignment = VerticalAlignment.Center,
            };

            stack.Transfer(image);

            // The label starts empty; GetGoods and Update fill in its text and colour.
            label = LabelPresets.GetDefaultCenter("", 14);
            label.Color = LabelPresets.Color_silver;
            stack.Transfer(label);

            stack.OnMouseStillTime += delegate { GetGoodsTooltip(goods, stack); };

            // The row is added to the shared collection here, so callers only position it.
            this.collection.Transfer(stack);
            return stack;
        }

        private void GetGoodsTooltip(GoodsEntity goods, IControl parent)
        {
            TooltipPreset.AttachSimpleRight(parent, goods.Translated_name);
        }
    }
}
