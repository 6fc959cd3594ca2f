/*
 * Builds and refreshes the selection panel for a residential building: a top block with the
 * inhabitants icon, inhabitant, happiness and tax readouts, a strip of service icons and a
 * happiness warning, and a bottom block with one tile per needed goods. GetBody creates a two-row
 * grid, fills the lower row with goods tiles and the upper row with the readouts, and keeps the
 * labels, the services collection and the warning icon in fields. Update, hooked to the grid's
 * per-frame update, rewrites those fields from the building user and rebuilds the service icons
 * when their count changes. Hover handlers build tooltips on demand from the same user data.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.City
{
    public class ResidenceContext : ContextTemplate
    {
        /// <summary>
        /// Pixel heights of the top info block and of each row of goods tiles; UpdateHappiness also
        /// compares against Info_height as its 150 threshold.
        /// </summary>
        const int Info_height = 150, Goods_height = 100;
        /// <summary>
        /// Pixel height of the service icon strip; UpdateHappiness also uses it as its 60
        /// threshold.
        /// </summary>
        public const int Service_height = 60;

        readonly ResidentialBuildingUser user;

        Grid main_grid;
        Label label_inhabitants, label_taxes, label_happiness;
        Image icon_happiness;
        Image problem_happiness;
        ControlCollection services;
        /// <summary>
        /// Service count the current service icons were built for; CheckForServicesRepopulate
        /// compares the live count against it to decide when to rebuild.
        /// </summary>
        int services_count;

        public ResidenceContext(ResidentialBuildingUser user)
        {
            this.user = user;
            // main_grid is assigned only in GetMainGrid, reached through GetBody, so it has to
            // exist once this call returns for the subscription below to work.
            Construct(user.Entity.Translated_name, user.Entity, 1);
            AddUpgrade();
            main_grid.OnUpdate += Update;
        }

        void AddUpgrade()
        {
            var upgrade = user.Entity.Upgrade.Entity;
            // Outside edit mode the upgrade is offered only when its threshold is unlocked both in
            // the world-wide threshold and in this building's city; edit mode skips both unlock
            // checks.
            if (upgrade == null || !Main.World.edit_mode && 
                (!Main.World.threshold.Residential_buildings[upgrade.Threshold_id].Unlocked ||
                !user.City.Threshold.Residential_buildings[upgrade.Threshold_id].Unlocked))
            {
                return;
            }
            AddUpgrade(user.Upgrade, user, user.entity, upgrade);
        }

        void Update()
        {
            // Stops refreshing once the building is destroyed or has no city, because the service
            // rebuild below reads user.City.Threshold.
            if (user.destroyed || user.City == null)
            {
                return;
            }
            label_inhabitants.Text = $"{user.Inhabitants}/{user.Max_inhabitants}";
            label_taxes.Text = "+" + user.Taxes.CleanNumber();
            UpdateHappiness(user.Happiness, label_happiness, icon_happiness);
            CheckForServicesRepopulate();
            // Happiness under 1 shows the warning at full opacity and lets it receive the mouse
            // for its tooltip.
            if (user.Happiness < 1)
            {
                problem_happiness.Mouse_visible = true;
                problem_happiness.Opacity = 1;
                problem_happiness.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_happiness.Opacity == 1)
            {
                // Runs once after the warning was shown; the opacity check keeps it from rewriting
                // the hidden state every frame.
                problem_happiness.Mouse_visible = false;
                problem_happiness.Opacity = 0;
            }
        }

        protected override IControl GetBody()
        {
            GetMainGrid();
            GetBottom();
            GetTop();
            return main_grid;
        }

        void GetMainGrid()
        {
            // Height is the fixed top block plus one goods row per pair of goods, rounded up; for
            // 3 goods: 3 / 2 = 1 row = 100, plus 100 for the odd one, so the grid is 150 + 60 +
            // 200 = 410 tall.
            int top = Info_height + Service_height;
            int bottom = user.Entity.Goods_needed.Length / 2 * Goods_height;
            if (user.Entity.Goods_needed.Length % 2 != 0)
            {
                bottom += Goods_height;
            }
            main_grid = new Grid(new ContentRectangle(0, 0, 0, top + bottom), 1, 2, SizeType.Auto);
            main_grid.horizontal_alignment = HorizontalAlignment.Stretch;
            main_grid.SetColumn(SizeType.Relative);
            main_grid.SetRow(SizeType.Relative);
            // Row 0 is pinned to the top height, leaving row 1 for the goods tiles.
            main_grid.SetRow(0, SizeType.Absolute, top);
        }

        void GetTop()
        {
            var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve)
            {
                use_multi_texture = true
            };
            main_grid.Transfer(panel, 0, 0);
            ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
            panel.TransferContent(collection);
            // The people icon sits 100 left of centre; the three readouts below are left-aligned
            // at x 200, stacked at y 15, 50 and 85.
            Image _icon = new(Main.data.People[user.Entity.Inhabitants_type.Entity.Threshold_id].Icon)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Top,
                Location_local = new Vector2(-100, 0),
                Mouse_visible = true
            };
            collection.Transfer(_icon);
            _icon.OnMouseStillTime += () => GetPeopleTooltip(_icon, user.Entity.Inhabitants_type.Entity);
            _icon.OnMousePress += () =>
            {
                // Clicking the icon changes anything only in edit mode while Ctrl is held.
                if (Main.World.edit_mode && Main.keys.Ctrl)
                {
                    user.ForceFillPeople(-1);
                }
            };
            var _inhabitants = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_inhabitants, out label_inhabitants);
            _inhabitants.OnMouseStillTime += () => GetInhabitantsTooltip(_inhabitants);
            _inhabitants.horizontal_alignment = HorizontalAlignment.Left;
            _inhabitants.vertical_alignment = VerticalAlignment.Top;
            _inhabitants.Location_local = new Vector2(200, 15);
            collection.Transfer(_inhabitants);
            var _happiness = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_happiness_4, out label_happiness);
            _happiness.OnMouseStillTime += () => InhabitantsUI.GetHappinessTooltip(_happiness, user.City, user);
            _happiness.horizontal_alignment = HorizontalAlignment.Left;
            _happiness.vertical_alignment = VerticalAlignment.Top;
            _happiness.Location_local = new Vector2(200, 50);
            collection.Transfer(_happiness);
            var _taxes = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out label_taxes);
            _taxes.OnMouseStillTime += () => GetTaxesTooltip(_taxes);
            _taxes.horizontal_alignment = HorizontalAlignment.Left;
            _taxes.vertical_alignment = VerticalAlignment.Top;
            _taxes.Location_local = new Vector2(200, 85);
            collection.Transfer(_taxes);
            // The first child of the happiness info label is its icon, kept so UpdateHappiness can
            // swap the face graphic as happiness changes.
            icon_happiness = (Image)_happiness[0];
            services = new ControlCollection(new ContentRectangle(0, 0, 0, Service_height));
            services.SetTag(10);
            services.horizontal_alignment = HorizontalAlignment.Stretch;
            services.vertical_alignment = VerticalAlignment.Bottom;
            collection.Transfer(services);
            // Records the count the first build uses, so the first Update does not rebuild unless
            // the count has changed.
            services_count = user.GetServicesCount();
            PopulateServices(services, services_count, user, user.Entity.Service_needed);
            // The warning starts fully transparent; Update raises its opacity when happiness drops
            // below 1.
            problem_happiness = new Image(GraphicsCollection.Icon_problem_happiness)
            {
                horizontal_alignment = HorizontalAlignment.Right,
                vertical_alignment = VerticalAlignment.Bottom,
                Margin_local = new(8),
                Opacity = 0
            };
            collection.Transfer(problem_happiness);
            problem_happiness.OnMouseStillTime += () => HudNotifications.HudProblemsItem.GetTooltip(HudNotifications.HudProblemsItem.ProblemType.Happiness, problem_happiness);
        }

        void GetTaxesTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("taxes"));
            // Per-inhabitant tax uses integer division and guards the empty case; Taxes 250 with
            // 20 inhabitants shows 12, with 0 inhabitants it shows 0.
            int base_tax = user.Inhabitants == 0 ? 0 : user.Taxes / user.Inhabitants;
            tooltip.AddLine(Main.data.Localization.GetCityUI("taxes_body").Replace("{tax}", base_tax.ToString()));
            float percentage = user.GetTaxPercentageByHappiness();
            // A happiness tax factor under 1 adds the unhappy explanation above the source list.
            if (percentage < 1)
            {
                tooltip.AddDescription(Main.data.Localization.GetCityUI("unhappy_tax"));
            }
            AddTaxSource(tooltip, percentage);
            tooltip.AddToControlRight(parent);
        }

		void AddTaxSource(TooltipPreset tooltip, float percentage)
        {
            // Initial capacity covers the base row, one row per goods, and one more when a
            // happiness factor row will be added.
            GrowArray<TooltipListItem> stats = new(user.Entity.Goods_needed.Length + (percentage != 1 ? 2 : 1));
            stats.Add(new TooltipListItem(Main.data.Localization.GetGeneral("base"), '+', user.Entity.Tax));
            for (int i = 0; i < user.Entity.Goods_needed.Length; i++)
            {
                // Goods contribute a tax row only when they carry a positive tax and are currently
                // provided.
                if (user.Entity.Goods_needed[i].Tax > 0 && user.IsGoodsProvided(i))
                {
                    stats.Add(new TooltipListItem(user.Entity.Goods_needed[i].Goods.Entity.Translated_name, '+', user.Entity.Goods_needed[i].Tax));
                }
            }
            if (percentage != 1)
            {
                // The happiness row shows the factor as a change; a factor of 0.8 passes -0.2 to
                // PercentChange.
                stats.Add(new TooltipListItem(Main.data.Localization.GetCityUI("happiness"), () => (percentage - 1).PercentChange()));
            }
            tooltip.AddStats(Main.data.Localization.GetGeneral("source"), stats.Count, stats.Items);
        }

        public static void GetPeopleTooltip(IControl parent, Entity.PeopleEntity people)
        {
            EntityTooltip.AddToControlRight(parent, people);
        }

		void GetInhabitantsTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("inhabitants"));
            GetInhabitantsStats(tooltip);
            AddInhabitantsCapacity(tooltip);
            tooltip.AddToControlRight(parent);
        }

        void AddInhabitantsCapacity(TooltipPreset tooltip)
        {
            // Capacity is the base row plus at most one row per goods that raises the inhabitant
            // limit while provided.
            GrowArray<TooltipListItem> stats = new(user.Entity.Goods_needed.Length + 1);
            stats.Add(new TooltipListItem(Main.data.Localization.GetGeneral("base"), '+', user.Entity.Initial_inhabitants));
            for (int i = 0; i < user.Entity.Goods_needed.Length; i++)
            {
                if (user.Entity.Goods_needed[i].Unlocks > 0 && user.IsGoodsProvided(i))
                {
                    stats.Add(new TooltipListItem(user.Entity.Goods_needed[i].Goods.Entity.Translated_name, '+', user.Entity.Goods_needed[i].Unlocks));
                }
            }
            tooltip.AddStats(Main.data.Localization.GetGeneral("source"), stats.Count, stats.Items);
        }

        void GetInhabitantsStats(TooltipPreset tooltip)
        {
            // Each row holds a lambda, so the value is read from the user when the tooltip shows
            // it rather than fixed when the tooltip is built.
            var stats = new TooltipListItem[]{
                new(Main.data.Localization.GetCityUI("rested"), () => user.GetRested().CleanNumber(), true),
                new(Main.data.Localization.GetCityUI("resting"), () => user.GetResting().CleanNumber(), true),
                new(Main.data.Localization.GetCityUI("working"), () => user.GetWorking().CleanNumber(), true),
                new(Main.data.Localization.GetCityUI("rest_speed"), () => user.GetRestSpeed().Percent(), true)
            };
            tooltip.AddStats(stats.Length, stats);
        }

        void CheckForServicesRepopulate()
        {
            // Rebuilds the icons only when the count differs; clearing first keeps old icons and
            // their handlers from piling up.
            int count = user.GetServicesCount();
            if (count == services_count)
            {
                return;
            }
            services_count = count;
            services.Clear();
            PopulateServices(services, services_count, user, user.Entity.Service_needed);
        }

        public static void PopulateServices(ControlCollection parent, int count, World.User.CityBuildingUser user, Entity.EntityReference<Entity.ServiceEntity>[] services, Action on_leave = null)
        {
            // Icons are spread over a 400 wide band centred on the strip; with count 3, distance
            // is 100 and the 1st, 2nd and 3rd shown icons land at x -100, 0 and 100.
            float distance = 400f / (count + 1);
            // i walks every service entry while a counts only those shown, so locked services
            // leave no gap between icons.
            for (int i = 0, a = 1; i < services.Length; i++)
            {
                if (user.City.Threshold.Services[services[i].Entity.Threshold_id].Unlocked)
                {
                    // Per-iteration copy captured by the lambdas below, so each handler reads its
                    // own service index.
                    int _i = i; //Closure
                    var _entity = services[i].Entity;
                    Image _service = new(_entity.Icon)
                    {
                        horizontal_alignment = HorizontalAlignment.Center,
                        vertical_alignment = VerticalAlignment.Center,
                        Location_local = new Vector2(distance * a - 200f, 0),
                        Graphics = user.IsServiceProvided(_i) ? _entity.Icon : _entity.Icon_off
                    };
                    parent.Transfer(_service);
                    _service.Mouse_visible = true;
                    _service.OnMouseStillTime += () => GetServiceTooltip(_service, services[_i].Entity);
                    // Entering draws the service's road visualization for this building and
                    // leaving clears it; an optional on_leave handler runs on leave as well.
                    _service.OnMouseEnter += () => RoadVisualization.PrepareServiceGhost(services[_i], user);
                    _service.OnMouseLeave += () => RoadVisualization.ClearDraw(user);
                    if (on_leave != null)
                    {
                        _service.OnMouseLeave += on_leave;
                    }
                    // The icon switches between the on and off graphics every frame to follow
                    // whether the service is provided.
                    _service.OnUpdate += () => _service.Graphics = user.IsServiceProvided(_i) ? _entity.Icon : _entity.Icon_off;
                    a++;
                }
            }
        }

        public static void GetServiceTooltip(IControl parent, Entity.ServiceEntity service)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("service").Replace("{service}", service.Translated_name));
            tooltip.AddLine(Main.data.Localization.GetCityUI("service_body"));
            tooltip.AddToControlBellow(parent);
        }

        void GetBottom()
        {
            var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background)
            {
                use_multi_texture = true
            };
            main_grid.Transfer(panel, 0, 1);
            ControlCollection goods = new ControlCollection(ContentRectangle.Stretched);
            goods.SetTag(11);
            panel.TransferContent(goods);
            for (int i = 0; i < user.Entity.Goods_needed.Length; i++)
            {
                int _i = i;
                var goods_need = GetGoodsNeed(user.Entity.Goods_needed[i], new Func<bool>(() => user.IsGoodsProvided(_i)));
                // Tiles fill two columns, left to right and then down; goods index 3 goes to
                // column 1 at x Width / 2 - 100 and to row 1 at y 100.
                goods_need.Location_local = new Vector2(i % 2 * Width / 2f - 100, i / 2 * Goods_height);
                goods.Transfer(goods_need);
            }
        }

        IControl GetGoodsNeed(GoodsConsumption goods, Func<bool> provided)
        {
            ControlCollection _collection = new(new ContentRectangle(0, 0, 200, 100))
            {
                horizontal_alignment = HorizontalAlignment.Center,
                mouse_pass = false
            };
            _collection.OnMouseStillTime += () => GetGoodsNeedTooltip(_collection, goods);
            _collection.OnMousePress += () => GetGoodsNeedTooltip(_collection, goods);
            // The goods icon is drawn at half zoom and shifted left by half its full width, while
            // the marker below is shifted right by half of Icon_false's width, so the pair
            // straddles the tile centre.
            Image _goods = new(goods.Goods.Entity.Icon)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center,
                Location_local = new Vector2(-goods.Goods.Entity.Icon.Width / 2f, 0),
                Zoom_local = 0.5f
            };
            _collection.Transfer(_goods);
            // The provided check runs once for the first graphic and then on every update, so the
            // tick or cross follows supply.
            Image _provided = new(provided() ? GraphicsCollection.Icon_true : GraphicsCollection.Icon_false);
            _provided.OnUpdate += () => _provided.Graphics = provided() ? GraphicsCollection.Icon_true : GraphicsCollection.Icon_false;
            _provided.horizontal_alignment = HorizontalAlignment.Center;
            _provided.vertical_alignment = VerticalAlignment.Center;
            _provided.Location_local = new Vector2(GraphicsCollection.Icon_false.Width / 2f, 0);
            _collection.Transfer(_provided);
            return _collection;
        }

        void GetGoodsNeedTooltip(IControl parent, GoodsConsumption goods)
        {
            var tooltip = TooltipPreset.GetAdvanced(goods.Goods.Entity.Translated_name);
            tooltip.AddControl(GetGoodsNeedTooltipBody(goods));
            tooltip.AddLine(Main.data.Localization.GetCityUI("goods_need_consumes").Replace("{amount}", goods.Consumes.CleanNumber()));
            string restock = Main.data.Localization.GetCityUI("goods_need_restock");
            string second = Main.data.Localization.GetGeneral("unit_second");
            // The restock row is flagged to update, so the seconds shown keep counting while the
            // tooltip is open.
            tooltip.AddStats(1, new TooltipListItem[] { new TooltipListItem(restock, () => user.Second_until_restock + second) { update = true } });
            tooltip.AddToControlRight(parent);
        }

        IControl GetGoodsNeedTooltipBody(GoodsConsumption goods)
        {
            Panel main = new(GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true
            };
            Grid grid = new(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
            grid.SetRow(0, SizeType.Absolute, 40);
            main.TransferContent(grid);
            var label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetCityUI("goods_need_provides"), 16);
            label.Color = LabelPresets.Color_silver;
            grid.Transfer(label, 0, 0, 2);
            // The tooltip width starts at the header text width plus 32 and grows below to fit the
            // reward labels.
            float max_x = label.GetSizeText.X + 32;
            if (goods.Unlocks > 0)
            {
                // When the goods also pay tax, the inhabitants reward takes the left cell;
                // otherwise it spans both columns and the width is at least 100.
                var unlocks = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_inhabitants, out Label value);
                value.Text = "+" + goods.Unlocks;
                if (goods.Tax > 0)
                {
                    grid.Transfer(unlocks, 0, 1);
                }
                else
                {
                    grid.Transfer(unlocks, 0, 1, 2);
                    max_x = MathHelper.Max(max_x, 100);
                }
            }
            if (goods.Tax > 0)
            {
                var taxes = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out Label value);
                value.Text = "+" + goods.Tax;
                // Both rewards side by side need at least 200 width; tax alone spans both columns
                // and needs at least 100.
                if (goods.Unlocks > 0)
                {
                    grid.Transfer(taxes, 1, 1);
                    max_x = MathHelper.Max(max_x, 200);
                }
                else
                {
                    grid.Transfer(taxes, 0, 1, 2);
                    max_x = MathHelper.Max(max_x, 100);
                }
            }
            // Height is fixed at 90: the 40 pixel header row plus the reward row.
            main.Size_local = new Vector2(max_x, 90);
            return main;
        }

        internal static void UpdateHappiness(float happiness, Label label, Image icon)
        {
            // Happiness becomes a truncated percentage that picks one of seven icons at the
            // cut-offs 20, 40, 60, 80, 125 and 150; 0.65 gives 65 and icon 4, 1.3 gives 130 and
            // icon 6, and 0.199 truncates to 19 and gives icon 1.
            int total = (int)(happiness * 100);
            label.Text = happiness.Percent();
            if (total < 125)
            {
                if (total < Service_height)
                {
                    if (total < 40)
                    {
                        if (total < 20)
                        {
                            icon.Graphics = GraphicsCollection.Icon_happiness_1;
                        }
                        else
                        {
                            icon.Graphics = GraphicsCollection.Icon_happiness_2;
                        }
                    }
                    else
                    {
                        icon.Graphics = GraphicsCollection.Icon_happiness_3;
                    }
                }
                else
                {
                    if (total < 80)
                    {
                        icon.Graphics = GraphicsCollection.Icon_happiness_4;
                    }
                    else
                    {
                        icon.Graphics = GraphicsCollection.Icon_happiness_5;
                    }
                }
            }
            else
            {
                if (total < Info_height)
                {
                    icon.Graphics = GraphicsCollection.Icon_happiness_6;
                }
                else
                {
                    icon.Graphics = GraphicsCollection.Icon_happiness_7;
                }
            }
        }
	}
}
