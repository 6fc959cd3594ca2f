/*
 * Builds a stats panel for worker populations. A collapsed view shows a bar chart of each people
 * type's latest count and a line chart of their history over the chosen interval. An expanded view
 * moves the line chart to the right, resizes the bar chart and fades in a per-city bar chart.
 * Hovering a bar highlights that type's series in the line chart. Each update also rebuilds the
 * city items when the number of cities changes.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.HudPanels
{
    internal class PeopleStatsPanel : IStatsPanel
    {
        private Panel main_panel;
        private ControlCollection main_collection;

        /// <summary>
        /// Line-chart items; their return type follows Interval. The bar chart gets its own items
        /// that always return the last value.
        /// </summary>
        private GraphItem[] items;
        private HorizontalBarChart people;
        private LineChart people_lines;

        /// <summary>
        /// One item per city, rebuilt whenever the city count changes.
        /// </summary>
        private GraphItem[] items_cities;
        private HorizontalBarChart cities;

        public override IControl Main_control => this.main_panel;
        public override Vector2 Size => new Vector2(HudPanel.Width / 2 - 48, Parent_height / 2 - 48);

        /// <summary>
        /// Order matters here: main_collection and items must exist before GetCollapsed builds the
        /// charts. cities is still null at this point, so GetCities only fills items_cities.
        /// </summary>
        public PeopleStatsPanel(StatsPanel parent) : base(parent)
        {
            this.GetMainControl();
            this.items = this.GetItems(this.Interval);
            this.GetCities();
            this.GetCollapsed();
        }

        protected override void UpdateInternal()
        {
            this.people?.Update(false, this.Highlight, this.ClearHighlight);
            this.people_lines?.Update(0);

            // Fires only on a count change; a renamed or replaced city with the same count keeps
            // its old item.
            if (Main.World.cities.count != this.items_cities.Length)
                this.GetCities();
            this.cities?.Update(false, null, null);
        }

        private void Highlight(EntityWithIcon entity)
        {
            this.people_lines?.Highlight(entity);
        }

        private void ClearHighlight()
        {
            this.people_lines?.ClearHighlight();
        }

        private void GetMainControl()
        {
            this.main_panel = new Panel(new ContentRectangle(0, 0, this.Size.X, this.Size.Y, 1), GraphicsCollection.Panel_paper);
            this.main_panel.use_multi_texture = true;
            this.main_panel.Use_scissors = true;

            this.main_collection = new ControlCollection(ContentRectangle.Stretched);
            this.main_panel.TransferContent(this.main_collection);

            this.main_collection.Transfer(this.GetHeader(Main.data.Localization.GetInfoPanel("workers")));
        }

        /// <summary>
        /// Each item wraps one history, Main.World.threshold.Population[i], for people type i.
        /// </summary>
        private GraphItem[] GetItems(GraphItem.ReturnType return_type)
        {
            GraphItem[] items = new GraphItem[Main.data.People.Length];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = new GraphItem(Main.data.People[i], new ValueHistory<int>[] { Main.World.threshold.Population[i] });
                items[i].return_type = return_type;
            }
            return items;
        }

        private void GetCities()
        {
            this.items_cities = new GraphItem[Main.World.cities.count];

            for (int i = 0; i < this.items_cities.Length; i++)
            {
                // GetByCount is called with 1-based positions 1 to count. The last entry of each
                // inhabitants array is used. The four histories line up with the expanded header
                // columns after the name.
                CityHallUser city = Main.World.cities.GetByCount(i + 1);
                int index = city.inhabitants.Total.Length - 1;
                this.items_cities[i] = new GraphItem(null,
                    new ValueHistory<int>[]
                    {
                        city.inhabitants.Total[index],
                        city.inhabitants.Rested[index],
                        city.inhabitants.Resting[index],
                        city.inhabitants.Working[index]
                    })
                {
                    name = city.name,
                    return_type = GraphItem.ReturnType.Last,
                };
            }

            cities?.ChangeItems(this.items_cities);
        }

        /// <summary>
        /// The first call builds both charts with a 16-pixel margin and a 16-pixel gap between
        /// them. Later calls animate back to that layout over 0.2 seconds and close the city chart,
        /// which fades out because of the close animation set in GetExpanded.
        /// </summary>
        protected override void GetCollapsed()
        {
            if (this.people == null)
            {
                string[] header = new string[] { Main.data.Localization.GetHUD("Name"), Main.data.Localization.GetGeneral("total")};
                this.people = new HorizontalBarChart((int)(this.Size.X - 32), 4, header, this.GetItems(GraphItem.ReturnType.Last));

                this.people.Main_control.Location_local = new Vector2(16, 66);
                this.main_collection.Transfer(this.people.Main_control);

                // The line chart fills the rest of the panel height below the bar chart.
                float line_height = this.Size.Y - 50 - this.people.Main_control.Size_local.Y - 48;
                this.people_lines = new LineChart(new Vector2(this.Size.X - 32, line_height), 100, this.items, false, null);
                this.people_lines.Main_control.Location_local = new Vector2(16, 82 + this.people.Main_control.Size_local.Y);
                this.main_collection.Transfer(this.people_lines.Main_control);
            }
            else
            {
                var size = new Vector2((int)(this.Size.X - 32), this.people.Main_control.Size_local.Y);
                this.people.Main_control.SetAnimation(AnimationPresets.Size(size, 0.2f, null));

                var bounds = new ContentRectangle(16, 82 + this.people.Main_control.Size_local.Y, size.X, this.Size.Y - 50 - this.people.Main_control.Size_local.Y - 48, 1);
                this.people_lines.Main_control.SetAnimation(AnimationPresets.Bounds(bounds, 0.2f, null));

                this.cities?.Main_control.CloseWithAnimation(true);
                this.cities = null;
            }
        }

        /// <summary>
        /// Needs GetCollapsed to have run, because people and people_lines are used directly. The
        /// line chart moves to the right half at the bar chart's row, with the same size.
        /// </summary>
        protected override void GetExpanded()
        {
            var size = new Vector2(HudPanel.Width / 2 - 32 - 24, this.people.Main_control.Size_local.Y);
            this.people.Main_control.SetAnimation(AnimationPresets.Size(size, 0.2f, null));

            var bounds = new ContentRectangle((HudPanel.Width / 2 + 8) - 32, 66, size.X, size.Y, 1);
            this.people_lines.Main_control.SetAnimation(AnimationPresets.Bounds(bounds, 0.2f, null));

            string[] header = new string[] { Main.data.Localization.GetGeneral("settlement"), Main.data.Localization.GetGeneral("total"),
                Main.data.Localization.GetCityUI("rested"), Main.data.Localization.GetCityUI("resting"), Main.data.Localization.GetCityUI("working")};
            // The second argument is the room left below the charts, divided by 50 with integer
            // division. Example: Parent_height 800 and chart height 200 give (800-200-146)/50 = 9.
            this.cities = new HorizontalBarChart(HudPanel.Width - 64 - 32, (int)(Parent_height - size.Y - 32 - 50 - 64) / 50, header, this.items_cities);
            this.cities.Main_control.Location_local = new Vector2(this.people.Main_control.Location_local.X, this.people.Main_control.Location_local.Y + size.Y + 16);

            // Starts transparent and fades in over 0.2 seconds after being added.
            this.cities.Main_control.Opacity = 0;
            this.main_collection.Transfer(this.cities.Main_control);
            this.cities.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f, null));
            this.cities.Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f, null));
        }

        /// <summary>
        /// Only the line-chart items follow the interval; the bar-chart items keep returning the
        /// last value.
        /// </summary>
        protected override void OnIntervalChange()
        {
            for (int i = 0; i < this.items.Length; i++)
            {
                this.items[i].return_type = this.Interval;
            }
        }
    }
}
