/*
 * Builds the goods statistics panel: a header, a horizontal bar chart of goods on the left, and
 * line charts on the right. Each good becomes a GraphItem over its made and consumed histories.
 * The collapsed layout shows one production line chart. The expanded layout grows the bar chart
 * and stacks a fading-in consumption chart under a shortened production chart, which is closed
 * again on collapse. Hovering a bar highlights the same entity in whichever line charts exist, and
 * interval changes are pushed to every item.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World;
namespace Sweet_Transit.UIPresets.HudPanels
{
    class GoodsStatsPanel : IStatsPanel
    {
        Panel main_panel;
        ControlCollection main_collection;
        GraphItem[] items;

        HorizontalBarChart production;
        LineChart production_lines, consumption_lines;

        public override IControl Main_control => main_panel;

        /// <summary>
        /// Half the parent height minus 48 when collapsed; GetExpanded sizes the charts from the
        /// full Parent_height instead.
        /// </summary>
        public override Vector2 Size => new Vector2(HudPanel.Width - 64, Parent_height / 2 - 48);
        public GoodsStatsPanel(StatsPanel parent) : base(parent)
        {
            // The order matters: GetCollapsed needs main_collection and items, and it creates
            // production and production_lines, which GetExpanded uses without null checks.
            GetMainControl();
            GetItems();
            GetCollapsed();
        }

        protected override void UpdateInternal()
        {
            // The null-conditional calls cover consumption_lines, which exists only while
            // expanded.
            production?.Update(true, Highlight, ClearHighlight);
            production_lines?.Update(0);
            consumption_lines?.Update(1);
        }

        private void Highlight(EntityWithIcon entity)
        {
            production_lines?.Highlight(entity);
            consumption_lines?.Highlight(entity);
        }
        private void ClearHighlight()
        {
            production_lines?.ClearHighlight();
            consumption_lines?.ClearHighlight();
        }

        private void GetMainControl()
        {
            main_panel = new Panel(new ContentRectangle(0, 0, Size.X, Size.Y), GraphicsCollection.Panel_paper);
            main_panel.use_multi_texture = true;
            main_panel.Use_scissors = true;

            main_collection = new ControlCollection(ContentRectangle.Stretched);
            main_panel.TransferContent(main_collection);

            main_collection.Transfer(GetHeader(Main.data.Localization.GetInfoPanel("goods")));
        }

        private void GetItems()
        {
            // Index i lines up Main.data.Goods with the threshold Goods_made and Goods_consumed
            // arrays; each item's history is ordered made, then consumed.
            items = new GraphItem[Main.data.Goods.Length];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new GraphItem(
                        Main.data.Goods[i],
                        new ValueHistory<int>[]
                        {
                            Main.World.threshold.Goods_made[i],
                            Main.World.threshold.Goods_consumed[i],
                        });
                items[i].return_type = Interval;
            }
        }

        protected override void GetCollapsed()
        {
            // Rows of 50 units after 82 units of header space: Size.Y 382 gives (382 - 82) / 50 =
            // 6 rows.
            int max_rows = (int)(Size.Y - 32 - 50) / 50;
            if(production == null)
            {
                string[] headers =
                {
                    Main.data.Localization.GetHUD("Name"),
                    Main.data.Localization.GetBuildMode("production_change"),
                    Main.data.Localization.GetBuildMode("consumption_change"),
                };

                // The bar chart fills the left half and the production line chart starts 8 units
                // right of centre, taking the same size as the bar chart.
                production = new HorizontalBarChart((int)(Size.X / 2 - 24), max_rows, headers, items);
                production.Main_control.Location_local = new Vector2(16, 66);
                main_collection.Transfer(production.Main_control);

                production_lines = new LineChart(production.Main_control.Size_local, 100, items, false, Main.data.Localization.GetBuildMode("production_change"));
                production_lines.Main_control.Location_local = new Vector2(Size.X / 2 + 8, 66);
                main_collection.Transfer(production_lines.Main_control);
            }
            else
            {
                Vector2 chartSize = production.ChangeSize(max_rows);
                production_lines.ChangeSize(chartSize, 100);
                // Collapsing closes the consumption chart with its animation and drops the
                // reference, so later updates and highlights skip it.
                consumption_lines?.Main_control.CloseWithAnimation();
                consumption_lines = null;
            }
        }

        protected override void GetExpanded()
        {
            // Expanded rows use the full parent height less 146: Parent_height 846 gives 14 rows.
            int max_rows = (Parent_height - 32 - 50 - 64) / 50;
            Vector2 chartSize = production.ChangeSize(max_rows);
            production_lines.ChangeSize(new Vector2(production_lines.Main_control.Size_local.X, chartSize.Y / 2 - 8), 100);
            if(consumption_lines == null)
            {
                consumption_lines = new LineChart(new Vector2(production_lines.Main_control.Size_local.X, chartSize.Y / 2 - 8), 100, items, true, Main.data.Localization.GetBuildMode("consumption_change"));
                // The production chart ends at 66 + h/2 - 8, so placing this chart at 74 + h/2
                // leaves a 16-unit gap between the two.
                consumption_lines.Main_control.Location_local = new Vector2(Size.X / 2 + 8, 74 + chartSize.Y / 2);
                // Starts invisible and animates to full opacity; the close animation set below
                // fades it out again when GetCollapsed closes it.
                consumption_lines.Main_control.Opacity = 0;
                main_collection.Transfer(consumption_lines.Main_control);
                consumption_lines.Main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
                consumption_lines.Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
            }
        }

        protected override void OnIntervalChange()
        {
            for (int i = 0; i < items.Length; i++)
            {
                items[i].return_type = Interval;
            }
        }
    }

    /// <summary>
    /// Wraps an entity with one or more value histories and reads them at the granularity chosen by
    /// return_type.
    /// </summary>
    public class GraphItem
    {
        public string name;
        public EntityWithIcon Entity { get; private set; }
        ValueHistory<int>[] history;
        public int Count => history.Length;

        public enum ReturnType
        {
            Last,
            PerMin,
            PerHour,
            Per60Hours,
        }

        public ReturnType return_type = ReturnType.PerHour;
        public GraphItem(EntityWithIcon entity, params ValueHistory<int>[] history)
        {
            Entity = entity;
            this.history = history;
        }

        public int GetAuto(int id)
        {
            switch (return_type)
            {
                case ReturnType.Last: return GetLast(id);
                case ReturnType.PerMin: return GetPerMin(id);
                case ReturnType.PerHour: return GetPerHour(id);
                case ReturnType.Per60Hours: return GetPer60Hours(id);
                default: return 0;
            }
        }
        /// <summary>
        /// Last and PerMin both read intervals[0], PerHour reads intervals[1] and Per60Hours reads
        /// intervals[2], matching GetAuto's sums.
        /// </summary>
        public ValueHistory<int>.Interval GetInterval(int id)
        {
            switch (return_type)
            {
                case ReturnType.PerHour: return history[id].intervals[1];
                case ReturnType.Per60Hours: return history[id].intervals[2];
                default: return history[id].intervals[0];
            }
        }

        public int GetLast(int id) => history[id].intervals[0].LastValue();
        public int GetPerMin(int id) => GoodsGraph.Sum(history[id].intervals[0].values);
        public int GetPerHour(int id) => GoodsGraph.Sum(history[id].intervals[1].values);
        public int GetPer60Hours(int id) => GoodsGraph.Sum(history[id].intervals[2].values);

        public int GetMax(int id)
        {
            switch (return_type)
            {
                case ReturnType.PerHour: return GetMax(history[id].intervals[1].values);
                case ReturnType.Per60Hours: return GetMax(history[id].intervals[2].values);
                default: return GetMax(history[id].intervals[0].values);
            }
        }

        /// <summary>
        /// Zero never replaces max, so an empty or all-zero array returns 0. A positive value
        /// replaces max only if it is larger, and a negative one only if it is smaller: [5, -3, 2]
        /// goes 5, then -3, then 2, and returns 2.
        /// </summary>
        public static int GetMax(int[] values)
        {
            int max = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] > 0 && values[i] > max || values[i] < 0 && values[i] < max)
                {
                    max = values[i];
                }
            }
            return max;
        }

        /// <summary>
        /// White unless the entity is goods or people, which supply their own chart colour.
        /// </summary>
        public Microsoft.Xna.Framework.Color GetColor()
        {
            var color = Microsoft.Xna.Framework.Color.White;
            if (Entity is GoodsEntity goods)
            {
                color = goods.Chart_color;
            }
            else if (Entity is PeopleEntity people)
            {
                color = people.Chart_color;
            }
            return color;
        }

        /// <summary>
        /// Compares array references, not contents: true only when both items hold the same history
        /// array instance.
        /// </summary>
        public bool Compare(GraphItem item)
        {
            return history == item.history;
        }
    }
}
