/*
 * Builds and refreshes the selection panel for a commercial building. When the entity's Speed is
 * not positive, GetBody returns only a storage summary list. Otherwise it builds a two-row grid.
 * The top row holds revenue, the output goods, the services and the efficiency problem icon. The
 * bottom row holds the gear, the efficiency label, the batch-time pie, the workforce and the input
 * goods. Update, hooked to Main_control.OnUpdate, refreshes those controls and the gear angle on
 * each update. It rebuilds the services when their count changes and redraws the storage ghost
 * when the user's storage reference changes. The static helpers PopulateWorkforceAndInput and
 * GetBatchTimeTooltip take all their data as parameters.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;
using FactoryContainer = Sweet_Transit.World.People.FactoryContainer;

namespace Sweet_Transit.UIPresets.City
{
    public class CommercialContext : ContextTemplate
    {
        /// <summary>
        /// Casts on every access, so user.entity must be a CommercialBuildingEntity or this throws
        /// InvalidCastException.
        /// </summary>
        private CommercialBuildingEntity entity => (CommercialBuildingEntity)user.entity;
        private readonly CommercialBuildingUser user;
        /// <summary>
        /// Height given to each goods row when GetMainGrid sizes the panel.
        /// </summary>
        private const int Item_height = 100;
        private const int Margin = 40;

        private Grid main_grid;
        /// <summary>
        /// Service count the services collection was last built for; CheckForServicesRepopulate
        /// compares against it.
        /// </summary>
        private int services_count;
        private ControlCollection services;
        private UISpriteRotatable gear;
        private Label info_efficiency;
        private Label income;
        private Image problem_people;
        private Image problem_efficiency;
        private ProductionGoodsUI[] input_goods;
        private ProductionGoodsUI[] output_goods;
        private GoodsUI[] workforce;
        /// <summary>
        /// Storage reference last drawn by PrepareVisualization; resetting it to null makes the
        /// next update redraw a non-null storage.
        /// </summary>
        private IStorage last_storage;

        public CommercialContext(CommercialBuildingUser user)
        {
            this.user = user;

            Construct(user.entity.Translated_name, user.entity, 1);
            AddUpgrade();
            Main_control.OnUpdate += Update;
            // Removes whatever PrepareVisualization drew for this user, so the ghost does not
            // outlive the panel.
            Main_control.OnClose += () => { RoadVisualization.ClearDraw(user); };
        }

        /// <summary>
        /// Offers the upgrade only when the entity has one. Outside edit mode, its threshold must
        /// also be unlocked both in the world threshold and in the user's own city.
        /// </summary>
        private void AddUpgrade()
        {
            var upgrade = ((CommercialBuildingEntity)user.entity).Upgrade.Entity;

            if (upgrade == null) { return; }

            if (!Main.World.edit_mode && (!Main.World.threshold.Commercial_buildings[upgrade.Threshold_id].Unlocked || !user.City.Threshold.Commercial_buildings[upgrade.Threshold_id].Unlocked))
            {
                return;
            }

            AddUpgrade(user.Upgrade, user, user.entity, upgrade, null);
        }

        private void Update()
        {
            // A destroyed building or one without a city has no goods containers to read, so
            // nothing is refreshed.
            if (user.destroyed || user.City == null) { return; }

            if (income != null)
            {
                income.Text = user.GetIncome().CleanNumberWithPlus();
            }

            // With Speed <= 0 GetBody built only the storage list, so gear, goods arrays,
            // info_efficiency, services and problem_efficiency are still null; everything below
            // would dereference them.
            if (entity.Speed <= 0) { return; }

            GetEfficiency();

            if (user.Producing && Main.World.state == GameWorld.State.Play)
            {
                //Gear animation
                gear.angle -= Main.World.time.tick_speed * 0.03f;
                // The angle falls by 0.03 per unit of tick_speed, and adding 3.14 once it passes
                // -3.14 keeps it roughly within [-3.14, 0) instead of growing without bound.
                if (gear.angle < -3.14f) { gear.angle += 3.14f; }
            }

            if (workforce != null)
            {
                for (int i = 0; i < workforce.Length; i++)
                {
                    // workforce[i] is paired with Workers.Containers[i] by index, the same pairing
                    // PopulateWorkforceAndInput used when creating the controls.
                    workforce[i].UpdateFull(user.Workers.Containers[i].Count, user.Workers.Containers[i].Capacity);
                }
            }

            for (int i = 0; i < input_goods.Length; i++)
            {
                input_goods[i].UpdateInfo(user.City.GetGoodsContainer((GoodsEntity)entity.Input[i].Goods));
                // Per-minute consumption is Amount * (60 / Production_time), scaled by efficiency
                // and then by specialization, rounded by +0.5 before truncation and negated
                // afterwards. Example: Amount 2, Production_time 30 gives 4 per minute; at
                // efficiency 0.8 that is 3.2 + 0.5 = 3.7, truncated to 3, shown as -3.
                input_goods[i].UpdateInfo(
                    -(int)(entity.Input[i].Amount * (60f / user.Production_time) * user.Efficiency + 0.5f),
                    -(int)(entity.Input[i].Amount * (60f / user.Production_time) * user.GetSpecialization() + 0.5f),
                    entity.Input[i].Amount
                    );
            }
            for (int i = 0; i < output_goods.Length; i++)
            {
                output_goods[i].UpdateInfo(user.City.GetGoodsContainer((GoodsEntity)entity.Output[i].Goods));
                // Same per-minute formula as the inputs, but kept positive because these goods are
                // produced.
                output_goods[i].UpdateInfo(
                    (int)(entity.Output[i].Amount * (60f / user.Production_time) * user.Efficiency + 0.5f),
                    (int)(entity.Output[i].Amount * (60f / user.Production_time) * user.GetSpecialization() + 0.5f),
                    entity.Output[i].Amount
                    );
            }

            CheckForServicesRepopulate();
            PrepareVisualization();

            // The icon colour is reassigned on each update while shown. Hiding happens only when
            // the icon is currently fully opaque, so the hidden state is written once rather than
            // every frame.
            if (user.Efficiency < 1)
            {
                problem_efficiency.Mouse_visible = true;
                problem_efficiency.Opacity = 1;
                problem_efficiency.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_efficiency.Opacity == 1)
            {
                problem_efficiency.Mouse_visible = false;
                problem_efficiency.Opacity = 0;
            }

            //Population capacity check
            if  (problem_people == null) { return; }

            // problem_people is null when the entity has no workforce, and the early return above
            // covers that case. Otherwise the icon is shown whenever Workers reports it is not
            // full.
            if (!user.Workers.Full())
            {
                problem_people.Mouse_visible = true;
                problem_people.Opacity = 1;
                problem_people.Color = WorldProblemIcons.GetColor();
            }
            else if (problem_people.Opacity == 1)
            {
                problem_people.Mouse_visible = false;
                problem_people.Opacity = 0;
            }
        }

        /// <summary>
        /// Does nothing while the panel is closing, has no Ui, or the world is not loaded. It also
        /// does nothing when the storage reference is unchanged, so the ghost is rebuilt only when
        /// the user's storage changes.
        /// </summary>
        private void PrepareVisualization()
        {
            if (Main_control.Closing || Main_control.Ui == null || !Main.World.loaded || last_storage == user.Storage) { return; }

            // Recorded before drawing so later updates with the same storage skip straight out.
            last_storage = user.Storage;

            if (last_storage != null)
            {
                RoadVisualization.PrepareStorageGhost(last_storage, user);
            }
            else
            {
                RoadVisualization.ClearDraw(user);
            }
        }

        /// <summary>
        /// Buildings with Speed &lt;= 0 show just their storage info. GetMainGrid must run before
        /// GetBottom and GetTop, because both transfer their panels into main_grid.
        /// </summary>
        protected override IControl GetBody()
        {
            if (entity.Speed <= 0)
            {
                var list = new ContextList();

                CommercialBuildingTooltip.GetStorage(list, (CommercialBuildingEntity)user.entity, LabelPresets.Color_gold);

                return list.GetControl();
            }

            GetMainGrid();
            GetBottom();
            GetTop();

            return main_grid;
        }

        private void GetMainGrid()
        {
            // section1 matches GetTop's rows: one Item_height per output, plus 50 for revenue and
            // 60 for services; two outputs give 310. section2 matches GetBottom: the gear row plus
            // one row per input, plus 150 with workforce. One input with workforce gives 200 + 150
            // = 350.
            int section1 = Item_height * entity.Output.Length + 60 + 50;
            int section2 = Item_height * (1 + entity.Input.Length);

            if (entity.Workforce.Length > 0)
            {
                section2 += 150;
            }

            // One column with two rows: row 0 is fixed to section1 and row 1 takes the remaining
            // proportion.
            main_grid = new Grid(new ContentRectangle(0, 0, 0, section1 + section2, 1), 1, 2, SizeType.Content);

            main_grid.horizontal_alignment = HorizontalAlignment.Stretch;
            main_grid.SetColumn(SizeType.Proportion, 1);
            main_grid.SetRow(SizeType.Proportion, 1);
            main_grid.SetRow(0, SizeType.Exact, section1);
        }

        private void GetTop()
        {
            var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve);

            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 0);

            // Row 0 is the 50-high revenue label, rows 1..n are outputs, and the last row is the
            // 60-high services strip.
            var grid = new Grid(ContentRectangle.Stretched, 1, entity.Output.Length + 2, SizeType.Proportion);

            grid.SetRow(0, SizeType.Exact, 50);
            grid.SetRow(grid.Rows_count - 1, SizeType.Exact, 60);

            panel.TransferContent(grid);

            //Revenue Info
            var stack = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out income);
            // The tooltip is built only when the mouse rests on the label, so it reads the
            // entity's current Visit_revenue each time.
            stack.OnMouseStillTime += () => GetRevenueTooltip(stack);
            grid.Transfer(stack, 0, 0);

            //Products produced
            output_goods = new ProductionGoodsUI[entity.Output.Length];
            for (int i = 0; i < output_goods.Length; i++)
            {
                // The initial rate ignores efficiency and specialization; Update replaces it with
                // the scaled figures.
                var ui = new ProductionGoodsUI((GoodsEntity)entity.Output[i].Goods, (int)(entity.Output[i].Amount * (60f / user.Production_time) + 0.5f), user.City.GetGoodsContainer((GoodsEntity)entity.Output[i].Goods), user.City.Goods_graph, user.City.goods, user.City.Goods_stats);

                ui.Main_control.Opacity = 1;
                ui.Main_control.vertical_alignment = VerticalAlignment.Center;
                ui.Main_control.Margin_local = new FloatSpace(Margin, 0);
                grid.Transfer(ui.Main_control, 0, i + 1);

                output_goods[i] = ui;
            }

            //Service
            services = new ControlCollection(new ContentRectangle(0, 0, 0, 60, 1));
            services.horizontal_alignment = HorizontalAlignment.Stretch;
            grid.Transfer(services, 0, grid.Rows_count - 1);

            // The count is stored so CheckForServicesRepopulate rebuilds only on change.
            // ClearLastStorage is handed over so ResidenceContext can force PrepareVisualization
            // to redraw.
            services_count = user.GetServicesCount();
            ResidenceContext.PopulateServices(services, services_count, user, ((CommercialBuildingEntity)user.entity).Service_needed, ClearLastStorage);

            problem_efficiency = new Image(GraphicsCollection.Icon_problem_efficiency);
            problem_efficiency.horizontal_alignment = HorizontalAlignment.Right;
            problem_efficiency.vertical_alignment = VerticalAlignment.Bot;
            problem_efficiency.Margin_local = new FloatSpace(8);
            problem_efficiency.Opacity = 0;
            // Shares the services row, pinned to its bottom-right corner.
            grid.Transfer(problem_efficiency, 0, grid.Rows_count - 1);

            problem_efficiency.OnMouseStillTime += () => HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.Efficiency, problem_efficiency);
        }

        private void GetRevenueTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("revenue"), 0);
            tooltip.AddDescription(Main.data.Localization.GetCityUI("commercial_revenue_info"));
            // The "{amount}" placeholder in the localized text is replaced with the formatted
            // visit revenue.
            tooltip.AddLine(Main.data.Localization.GetCityUI("revenue_amount").Replace("{amount}", entity.Visit_revenue.CleanNumber()), 0);
            tooltip.AddToControlRight(parent);
        }

        private void ClearLastStorage() { last_storage = null; }

        /// <summary>
        /// Polled from Update; the services controls are rebuilt only when GetServicesCount differs
        /// from the cached count.
        /// </summary>
        private void CheckForServicesRepopulate()
        {
            int count = user.GetServicesCount();

            if (count == services_count) { return; }

            services_count = count;
            // Cleared first so the repopulated services replace the old ones rather than being
            // appended to them.
            services.Clear();

            ResidenceContext.PopulateServices(services, services_count, user, ((CommercialBuildingEntity)user.entity).Service_needed, ClearLastStorage);
        }

        private void GetBottom()
        {
            var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);

            panel.use_multi_texture = true;
            main_grid.Transfer(panel, 0, 1);

            // Row 0 holds the gear, an optional workforce row follows, then one row per input;
            // this is the layout section2 was sized for.
            int rows = entity.Input.Length + 1;

            if (entity.Workforce.Length > 0) { rows++; }

            var grid = new Grid(ContentRectangle.Stretched, 1, rows, SizeType.Proportion);

            panel.TransferContent(grid);

            //Center
            var gear_pos = new ContentRectangle(0, 0, GraphicsCollection.Production_gear.Width, GraphicsCollection.Production_gear.Height);
            gear = new UISpriteRotatable(gear_pos, GraphicsCollection.Production_gear.draw_sprites[0]);
            gear.horizontal_alignment = HorizontalAlignment.Center;
            gear.vertical_alignment = VerticalAlignment.Center;
            gear.Mouse_visible = true;
            grid.Transfer(gear, 0, 0);

            // The efficiency label and the time pie are placed in the same cell as the gear and
            // overlap it, separated only by alignment.
            grid.Transfer(GetEfficiencyInfo(), 0, 0);

            var time = new UIPie(GraphicsCollection.Production_time);
            time.horizontal_alignment = HorizontalAlignment.Center;
            time.vertical_alignment = VerticalAlignment.Center;
            grid.Transfer(time, 0, 0);
            time.OnUpdate += () => { time.Progress = user.Progress; };
            // Lambdas are passed so the tooltip reads live Production_left and Efficiency while it
            // stays open.
            gear.OnMouseStillTime += () => GetBatchTimeTooltip(gear, user.Production_time, () => user.Production_left, () => user.Efficiency);

            // Starts at row 1 because row 0 is taken by the gear group.
            PopulateWorkforceAndInput(user.City, grid, 1, entity.Workforce, entity.Input, user.Workers, user.Production_time, user.City.GetGoodsContainer, out input_goods, out workforce, out problem_people);
        }

        /// <summary>
        /// GetEfficiency is called right away so the label has a value before the first Update.
        /// </summary>
        private IControl GetEfficiencyInfo()
        {
            var stack = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_efficiency, out info_efficiency);
            stack.horizontal_alignment = HorizontalAlignment.Left;
            stack.vertical_alignment = VerticalAlignment.Center;
            stack.Margin_local = new FloatSpace(16);
            GetEfficiency();

            stack.OnMouseStillTime += () => GetEfficiencyTooltip(stack);

            return stack;
        }

        private void GetEfficiencyTooltip(IControl parent)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetFactoryUI("efficiency"), 0);
            tooltip.AddDescription(Main.data.Localization.GetFactoryUI("efficiency_body"));

            string percent = GameData.Defaults.specialization_bonus.PercentChange();
            tooltip.AddDescription(Main.data.Localization.GetCityUI("specialization").Replace("{percent}", percent));

            var stats = new GrowArray<TooltipListItem>(1);

            // The stats row appears only when specialization changes the rate. Its value,
            // specialization_count * specialization_bonus, is recomputed by the lambda while the
            // tooltip is open.
            if (user.GetSpecialization() != 1)
            {
                stats.Add(new TooltipListItem(Main.data.Localization.GetGeneral("specialization"), () => (user.City.specialization_count * GameData.Defaults.specialization_bonus).PercentChange(), true));
            }

            if (stats.Count > 0)
            {
                tooltip.AddStats(stats.Count, stats.Items);
            }

            tooltip.AddToControlRight(parent);
        }

        private void GetEfficiency()
        {
            // Rounds to the nearest whole percent: 0.876 gives 87.6 + 0.5 = 88.1, truncated to
            // 88%.
            info_efficiency.Text = ((int)(user.Efficiency * 100 + 0.5f)).ToString() + "%";
        }

        /// <summary>
        /// Both values are divided by the current efficiency, so lower efficiency shows longer
        /// times; a batch of 30 at efficiency 0.5 shows 60. Math.Max clamps negative results to 0.
        /// </summary>
        public static void GetBatchTimeTooltip(IControl parent, float time, Func<float> time_left, Func<float> efficiency)
        {
            var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetBuildMode("production_change"), 0);

            tooltip.AddStats(2,
                new TooltipListItem(Main.data.Localization.GetGeneral("batch_time"), () => Math.Max((int)(time / efficiency() + 0.5f), 0).GetTime(), true),
                new TooltipListItem(Main.data.Localization.GetGeneral("time_left"), () => Math.Max((int)(time_left() / efficiency() + 0.5f), 0).GetTime(), true)
            );

            tooltip.AddToControlRight(parent);
        }

        /// <summary>
        /// Fills grid from row pos downward: one workforce row if e_workforce is not empty, then
        /// one row per input. Without workforce, both workforce and problem_people come back null,
        /// and callers must check for that. workers.Containers and workers.Types are indexed up to
        /// e_workforce.Length.
        /// </summary>
        internal static void PopulateWorkforceAndInput(World.User.CityHallUser city, Grid grid, int pos, PeopleContainerEntity[] e_workforce, FactoryGoodsEntity[] e_input, FactoryContainer workers, float production_time, Func<GoodsEntity, Container> GetGoodsContainer, out ProductionGoodsUI[] input_goods, out GoodsUI[] workforce, out Image problem_people)
        {
            //Workers
            if (e_workforce.Length > 0)
            {
                workforce = new GoodsUI[e_workforce.Length];
                var grid_workforce = new Grid(ContentRectangle.Stretched, e_workforce.Length, 1, SizeType.Proportion);
                // pos++ moves the insertion row so the inputs land below the workforce strip.
                grid.Transfer(grid_workforce, 0, pos++);
                for (int i = 0; i < workforce.Length; i++)
                {
                    var w_container = workers.Containers[i];
                    var people_ui = new GoodsUI(Main.data.People[workers.Types[i]], w_container.Count, w_container.Capacity);

                    people_ui.Main_control.horizontal_alignment = HorizontalAlignment.Center;
                    people_ui.Main_control.vertical_alignment = VerticalAlignment.Center;
                    people_ui.UpdateText();
                    people_ui.Main_control.OnMouseStillTime += () => PeopleTooltip.Get(people_ui.Main_control, (PeopleEntity)people_ui.Entity);

                    workforce[i] = people_ui;
                    grid_workforce.Transfer(people_ui.Main_control, i, 0);
                }

                problem_people = new Image(GraphicsCollection.Icon_problem_people);
                problem_people.horizontal_alignment = HorizontalAlignment.Right;
                problem_people.vertical_alignment = VerticalAlignment.Bot;
                problem_people.Margin_local = new FloatSpace(8);
                problem_people.Opacity = 0;
                // The people problem icon goes in row 0 of the caller's grid, not in the workforce
                // row.
                grid.Transfer(problem_people, 0, 0);

                // C# forbids using an out parameter inside a lambda, so the icon is copied to a
                // local before the tooltip handler captures it.
                var problem_icon = problem_people;
                problem_icon.OnMouseStillTime += () => HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.People, problem_icon);
            }
            else
            {
                problem_people = null;
                workforce = null;
            }

            //Input
            input_goods = new ProductionGoodsUI[e_input.Length];
            for (int i = 0; i < input_goods.Length; i++)
            {
                // Negated because inputs are consumed; like the outputs, this unscaled rate is
                // replaced on each update.
                var ui = new ProductionGoodsUI((GoodsEntity)e_input[i].Goods, -(int)(e_input[i].Amount * (60f / production_time) + 0.5f), GetGoodsContainer((GoodsEntity)e_input[i].Goods), city.Goods_graph, city.goods, city.Goods_stats);

                ui.Main_control.Opacity = 1;
                ui.Main_control.vertical_alignment = VerticalAlignment.Center;
                ui.Main_control.Margin_local = new FloatSpace(Margin, 0);
                grid.Transfer(ui.Main_control, 0, pos++);

                input_goods[i] = ui;
            }
        }
    }
}
