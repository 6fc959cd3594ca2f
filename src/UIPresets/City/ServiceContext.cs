/*
 * Builds the selection panel for a service building: a top section with income and the provided
 * service's icon and description, and a bottom section with the consumption gear, timer, input
 * goods and workforce rows. The main grid's update handler refreshes these each tick while the
 * building exists. The constructor also adds an upgrade control when the upgrade target is
 * unlocked, and registers a range preview. That preview flood-fills the road network from the
 * building's roads through pieces that report this building's service, then adds same-city
 * residential and commercial buildings beside those roads that need the service, and draws them
 * all as ghosts. The static road-walk helpers and comparer are also used by StorageContext.
 */
using STMG.UI.Control;
using System;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using STMG.Drawing;
using Sweet_Transit.World.User;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Goods;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.UIPresets.Factory;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.UIPresets.City
{
    public class ServiceContext : ContextTemplate
    {
        /// <summary>
        /// Height of the fixed top row; GetMainGrid adds Item_height for each bottom row on top of
        /// it.
        /// </summary>
        const int Height_top = 190;
        const int Item_height = 100, Margin = 40;

        ServiceBuildingUser user;
        Grid main_grid;
        ProductionGoodsUI[] input_goods;
        GoodsUI[] workforce;
        UISpriteRotatable gear;
        Label timer, income;
        Image problem_people;
        /// <summary>
        /// World objects drawn as the range ghost; PrepareRangeGhost rebuilds it and both draw
        /// callbacks read it.
        /// </summary>
        GrowArray<WorldUser> additional_draw;

        public ServiceContext(ServiceBuildingUser user)
        {
            additional_draw = new GrowArray<WorldUser>(8);

            this.user = user;
            Construct(user.entity.Translated_name, user.entity, 1);
            AddUpgrade();
            // PrepareRange is handed over as a callback; it rebuilds the ghost list from the
            // current road network each time it runs, not just once here.
            AddRange(PrepareRange);
        }

        private void AddUpgrade()
        {
            // An upgrade is offered only when the entity has an upgrade target. Outside edit mode,
            // that target's threshold id must also be unlocked both world-wide and in this
            // building's own city. Edit mode skips both unlock checks.
            if(user.entity.Upgrade.Entity == null || (!Main.World.edit_mode && (!Main.World.threshold.Service_buildings[user.entity.Upgrade.Entity.Threshold_id].Unlocked || !user.City.Threshold.Service_buildings[user.entity.Upgrade.Entity.Threshold_id].Unlocked)))
            {
                return;
            }
            else
            {
                AddUpgrade(user.Upgrade, user, user.entity, user.entity.Upgrade.Entity, null);
            }
        }

        private void Update()
        {
            // Once the building is destroyed the panel stops refreshing, and the labels keep their
            // last values.
            if (user.destroyed)
                return;

            // workforce is filled by PopulateWorkforceAndInput and is checked for null; row i
            // shows Workers.Containers[i].
            if(workforce != null)
            {
                for (int i = 0; i < workforce.Length; i++)
                {
                    workforce[i].UpdateFull(user.Workers.Containers[i].Count, user.Workers.Containers[i].Capacity);
                }
            }

            income.Text = StrConversions.CleanNumberWithPlus(user.GetIncome());

            // timer and gear exist only when the entity has inputs (see GetBottom), so this block
            // relies on input_goods being non-empty only in that case.
            if(input_goods.Length > 0)
            {
                // Seconds left are rounded to the nearest whole second and shown as at least 1:
                // 0.3 shows as 1 s and 12.6 as 13 s.
                timer.Text = StrConversions.GetTime(Math.Max((int)(user.Consumption_left + 0.5f), 1));

                // The gear turns 0.02 per unit of game update speed each tick and stands still
                // while nothing is consumed.
                if (user.Consuming)
                    gear.angle += Main.World.time.update_speed * 0.02f;

                for (int i = 0; i < input_goods.Length; i++)
                {
                    // The first call shows the city's shared container for this input's goods,
                    // since inputs are drawn from city stock.
                    input_goods[i].UpdateInfo(user.City.GetGoodsContainer((GoodsEntity)user.entity.Input[i].Goods));
                    // Per-minute rate = amount * 60 / Consumption_time, rounded and negated
                    // because it is consumption, e.g. 2 per 30 s gives -4. The second value uses
                    // integer 60, and Consumption_time is an int, so it divides as integers before
                    // multiplying (for 45 s, 60/45 = 1).
                    input_goods[i].UpdateInfo(-(int)(user.entity.Input[i].Amount * (60f / user.Consumption_time) + 0.5f), -(int)(user.entity.Input[i].Amount * (60 / user.Consumption_time) + 0.5f), user.entity.Input[i].Amount);
                }
            }

            if(problem_people != null)
            {
                // While the workforce isn't full, the icon is shown, made hoverable and recoloured
                // from WorldProblemIcons every tick.
                if (!user.Workers.Full())
                {
                    problem_people.Mouse_visible = true;
                    problem_people.Opacity = 1;
                    problem_people.Color = WorldProblemIcons.GetColor();
                }
                else
                {
                    // The opacity check makes the hide run only on the first tick after the
                    // workforce fills, not on every tick.
                    if (problem_people.Opacity == 1)
                    {
                        problem_people.Mouse_visible = false;
                        problem_people.Opacity = 0;
                    }
                }
            }
        }

        protected override IControl GetBody()
        {
            // main_grid must exist before GetBottom and GetTop, because both transfer their panels
            // into it.
            GetMainGrid();
            GetBottom();
            GetTop();

            return main_grid;
        }

        private void GetMainGrid()
        {
            // Row count mirrors GetBottom: one gear/timer row plus one per input, one more for
            // workforce, or a 125 block for workforce alone. Example: 2 inputs with workforce
            // gives 190 + 100*3 + 100 = 590; no inputs with workforce gives 315; neither gives
            // 190.
            int height = Height_top;
            if(user.entity.Input.Length != 0)
            {
                height += Item_height * (user.entity.Input.Length + 1);

                if(user.entity.Workforce.Length != 0)
                {
                    height += Item_height;
                }
            }
            else if(user.entity.Workforce.Length != 0)
            {
                height += 125;
            }

            // One column and two rows: row 0 is pinned to Height_top and row 1 takes the remaining
            // height by weight.
            main_grid = new Grid(new ContentRectangle(0, 0, 0, height), 1, 2, SizeType.Relative);
            main_grid.horizontal_alignment = HorizontalAlignment.Stretch;
            main_grid.SetColumn(SizeType.Weight, 1);
            main_grid.SetRow(SizeType.Weight, 1);
            main_grid.SetRow(0, SizeType.Absolute, Height_top);

            // Update runs on the main grid's update, so it refreshes only while this body is being
            // updated.
            main_grid.OnUpdate += Update;
        }

        private void GetTop()
        {
            Panel background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey_curve);
            background.use_multi_texture = true;
            main_grid.Transfer(background, 0, 0, 1, 1);

            // Inner grid: a 50-high row for the income label, with the rest for the service icon
            // and description.
            Grid grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Weight);
            grid.SetRow(0, SizeType.Absolute, 50);
            background.TransferContent(grid);

            // income comes back as an out parameter so Update can write the current revenue into
            // it.
            Stack income_stack = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out income);
            // The tooltip is built anew on each hover, so it reads Visit_revenue at that moment.
            income_stack.OnMouseStillTime += delegate { GetRevenueTooltip(income_stack); };
            grid.Transfer(income_stack, 0, 0, 1, 1);

            Image icon = new Image(user.entity.Service.Entity.Icon);
            icon.horizontal_alignment = HorizontalAlignment.Centre;
            icon.vertical_alignment = VerticalAlignment.Centre;
            // Icon at -38 and description at +38 share one centred cell, so they sit above and
            // below its middle.
            icon.Location_local = new Vector2(0, -38);
            icon.Mouse_visible = true;
            icon.Margin_local = new STVisual.Utility.FloatSpace(16);
            grid.Transfer(icon, 0, 1, 1, 1);

            icon.OnMouseStillTime += delegate { ResidenceContext.GetServiceTooltip(icon, (ServiceEntity)user.entity.Service); };

            // With an empty description the icon stays alone in its cell.
            if (user.entity.Service.Entity.Description == "")
                return;

            LongText desc = LabelPresets.GetDefaultText(user.entity.Service.Entity.Description, 14);
            desc.horizontal_alignment = HorizontalAlignment.Centre;
            desc.vertical_alignment = VerticalAlignment.Centre;
            desc.Desired_width = 360;
            desc.Color = LabelPresets.Color_gold;
            desc.Location_local = new Vector2(0, 38);
            grid.Transfer(desc, 0, 1);
        }

        private void GetRevenueTooltip(IControl parent)
        {
            TooltipPreset revenue = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("revenue"));
            revenue.AddDescription(Main.data.Localization.GetCityUI("service_revenue_info"));
            // The {amount} placeholder is replaced with the entity's visit revenue.
            revenue.AddLine(Main.data.Localization.GetCityUI("revenue_amount").Replace("{amount}", user.entity.Visit_revenue.CleanNumber()));

            revenue.AddToControlRight(parent);
        }

        private void GetBottom()
        {
            Panel background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
            background.use_multi_texture = true;
            main_grid.Transfer(background, 0, 1);
            
            // Must agree with the height in GetMainGrid. Example: 2 inputs and a workforce give 3
            // + 1 = 4 weighted rows.
            int rows = user.entity.Input.Length == 0 ? 0 : user.entity.Input.Length + 1;
            if (user.entity.Workforce.Length != 0) rows++;

            Grid grid = new Grid(ContentRectangle.Stretched, 1, rows, SizeType.Weight);
            background.TransferContent(grid);

            if(user.entity.Input.Length != 0)
            {
                // Gear and timer share row 0, with the timer text drawn over the gear.
                ContentRectangle content = new ContentRectangle(0, 0, GraphicsCollection.Production_gear.Width, GraphicsCollection.Production_gear.Height);
                gear = new UISpriteRotatable(content, GraphicsCollection.Production_gear.draw_sprites[0]);
                gear.horizontal_alignment = HorizontalAlignment.Centre;
                gear.vertical_alignment = VerticalAlignment.Centre;
                grid.Transfer(gear, 0, 0, 1, 1);

                // Initial text only; Update overwrites it each tick.
                timer = LabelPresets.GetDefaultBoldCenter("9/16s", 16);
                timer.Color = LabelPresets.Color_gold;
                grid.Transfer(timer, 0, 0, 1, 1);
            }

            // The start row is 1 when row 0 holds the gear, else 0. The out results supply
            // input_goods, workforce and problem_people to Update.
            CommercialContext.PopulateWorkforceAndInput(user.City, grid, user.entity.Input.Length == 0 ? 0 : 1, user.entity.Workforce, user.entity.Input, user.Workers, user.Consumption_time, user.City.GetGoodsContainer, out input_goods, out workforce, out problem_people);
        }

        private void PrepareRange()
        {
            if (user.destroyed)
                return;

            PrepareRangeGhost();

            // These hooks point the world selection's extra drawing at this panel's ghost list.
            Main.World.selected.additional_draw = DrawRangeGhost;
            Main.World.selected.additional_draw_map = DrawRangeGhostMap;
        }

        private void PrepareRangeGhost()
        {
            // Cleared first so repeated preparations don't pile up entries.
            additional_draw.Clear();

            GrowArray<IRoadUser> roads = user.GetRoads();

            // Iterates only the roads GetRoads returned. AddRoads appends at the end and expands
            // those new entries itself by recursion, so counting down from the original count
            // never reaches them.
            for (int i = roads.Count - 1; i >= 0; i--)
            {
                AddRoadsAround(roads, roads[i], AddRoads);
            }

            // Buildings are gathered before the roads are appended, from every road in the filled
            // list.
            for (int i = 0; i < roads.Count; i++)
            {
                AddBuilding(roads[i]);
            }

            for (int i = 0; i < roads.Count; i++)
                additional_draw.Add((WorldUser)roads[i]);
        }

        private void AddBuilding(IRoadUser road)
        {
            // Checks the four tiles connected to the road's tile for buildings that use this
            // service.
            TileUser tile = ((WorldUser)road).tile;

            AddBuilding(tile.ConnectionTop);
            AddBuilding(tile.ConnectionRight);
            AddBuilding(tile.ConnectionLeft);
            AddBuilding(tile.ConnectionBottom);

        }

        private void AddBuilding(TileUser tile)
        {
            // Anything that isn't a city building, and any building of another city, is skipped.
            CityBuildingUser building = tile.objects.Locked as CityBuildingUser;

            if (building == null || building.Id_city != user.Id_city)
                return;

            // Residential and commercial buildings are added when any entry in their
            // Service_needed matches this building's service; scanning stops at the first match.
            // Other city building kinds are ignored.
            if(building is ResidentialBuildingUser)
            {
                ResidentialBuildingUser res = (ResidentialBuildingUser)building;

                for (int i = 0; i < res.Entity.Service_needed.Length; i++)
                {
                    if(res.Entity.Service_needed[i].Entity == user.entity.Service.Entity)
                    {
                        additional_draw.AddSingle(res);
                        break;
                    }
                }
            }
            else if(building is CommercialBuildingUser)
            {
                CommercialBuildingUser comm = (CommercialBuildingUser)building;
                CommercialBuildingEntity entity = (CommercialBuildingEntity)comm.entity;

                for (int i = 0; i < entity.Service_needed.Length; i++)
                {
                    if (entity.Service_needed[i].Entity == user.entity.Service.Entity)
                    {
                        additional_draw.AddSingle(comm);
                        break;
                    }
                }
            }
        }

        private void AddRoads(GrowArray<IRoadUser> roads, IRoadUser user)
        {
            // Rejects an empty neighbour, a piece without service data, one where GetService for
            // this building is false, or one already listed. The Contains check is what stops the
            // depth-first recursion from cycling around road loops.
            if (user == null || user.Services == null || !user.GetService(this.user) || roads.Contains(user, CompareRoads))
                return;

            roads.Add(user);
            AddRoadsAround(roads, user, AddRoads);
        }

        /// <summary>
        /// A RoadUser expands to its tile's four neighbours. Any other IRoadUser is cast to
        /// BridgeRampUser, so callers may pass only those two kinds.
        /// </summary>
        internal static void AddRoadsAround(GrowArray<IRoadUser> roads, IRoadUser user, Action<GrowArray<IRoadUser>, IRoadUser> add)
        {
            if(user is RoadUser)
            {
                RoadUser road = (RoadUser)user;
                AddRoadsAround(roads, road.tile, add);
            }
            else
            {
                BridgeRampUser ramp = (BridgeRampUser)user;
                AddRoadsAround(roads, ramp.tile, add);

                // Switches to the opposite ramp of the same bridge, so the walk continues past the
                // far end.
                if (ramp == ramp.data.ramp_start)
                    ramp = ramp.data.ramp_end;
                else
                    ramp = ramp.data.ramp_start;

                AddRoadsAround(roads, ramp.tile, add);
            }
            
        }

        /// <summary>
        /// The add callback decides whether to keep each of the four neighbours.
        /// </summary>
        private static void AddRoadsAround(GrowArray<IRoadUser> roads, TileUser tile, Action<GrowArray<IRoadUser>, IRoadUser> add)
        {
            add(roads, tile.ConnectionLeft.GetRoadUser());
            add(roads, tile.ConnectionTop.GetRoadUser());
            add(roads, tile.ConnectionRight.GetRoadUser());
            add(roads, tile.ConnectionBottom.GetRoadUser());
        }

        /// <summary>
        /// Reference equality, used as the duplicate test for GrowArray.Contains.
        /// </summary>
        internal static bool CompareRoads(IRoadUser a, IRoadUser b) => a == b;

        /// <summary>
        /// Objects destroyed since the list was built are skipped, because the list changes only in
        /// PrepareRangeGhost.
        /// </summary>
        private void DrawRangeGhostMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            for (int i = 0; i < additional_draw.Count; i++)
            {
                if (!additional_draw[i].destroyed)
                    additional_draw[i].DrawSelectionMap(camera, layer, color);
            }
        }

        private void DrawRangeGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            for (int i = 0; i < additional_draw.Count; i++)
            {
                if (!additional_draw[i].destroyed)
                    additional_draw[i].DrawGhost(camera, layers, color);
            }
        }
    }
}
