/*
 * Shows a two-column summary of a queued train's capacity: the left cell lists what its wagons can
 * carry and the right cell lists the fuel they need. The constructor builds a fixed panel and grid
 * once, and each Update call refills both cells from the given TrainQueueItem. Cargo totals are
 * collected per carried entity and drawn by TrainStatsTooltip. Fuel is grouped per fuel goods
 * entity into FuelItem totals. The fuel column is set to zero width when there is no fuel to show
 * and to a quarter of the width otherwise.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.TrainData;

using Microsoft.Xna.Framework;

namespace Sweet_Transit.UIPresets.TrainDepot
{
    internal class CapacityUI
    {
        private Panel main_panel;
        private Grid grid;
        private ControlContainer cargo;
        private ControlContainer fuel;

        /// <summary>
        /// Root control that the caller places in its layout; everything else in this class lives
        /// inside it.
        /// </summary>
        public IControl Main_control => main_panel;

        public CapacityUI()
        {
            GetMainControl();
        }

        public void Update(TrainQueueItem item)
        {
            // The cargo cell is cleared first, so an empty or null item ends with only the
            // placeholder label in it.
            cargo.CloseContent();

            TryAddCargo(item);
            TryAddFuel(item);
        }

        private void GetMainControl()
        {
            main_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
            main_panel.use_multi_texture = true;

            // Two relative columns and one row: column 0 holds the cargo container and column 1
            // holds the fuel container.
            grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Relative);
            main_panel.TransferContent(grid);

            cargo = new ControlContainer(ContentRectangle.Stretched);
            grid.Transfer(cargo, 0, 0, 1, 1);

            fuel = new ControlContainer(ContentRectangle.Stretched);
            grid.Transfer(fuel, 1, 0, 1, 1);
        }

        private void GetNoCargo()
        {
            // An existing placeholder is kept rather than built again, so repeated empty updates
            // add no duplicate label.
            if(cargo.Content is Label)
                return;
            
            Label l = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("no_cargo"), 22);
            l.Color = Color.White * 0.2f;
            cargo.TransferContent(l);
        }

        private void GetNoFuel()
        {
            if(fuel.Content != null)
                fuel.CloseContent();

            // The fuel column gets zero relative width, so the cargo cell takes the full panel
            // width.
            grid.SetColumn(1, SizeType.Relative, 0);
        }
        
        private void TryAddCargo(TrainQueueItem item)
        {
            if(item == null)
            {
                GetNoCargo();
                return;
            }
            
            // Passenger entries are gathered before goods entries, so they are added to the list
            // first.
            GrowArray<GoodsCapacity<EntityWithIcon>> goods = new GrowArray<GoodsCapacity<EntityWithIcon>>(8);

            for(int i = 0; i < item.wagons.Count; i++)
            {
                // A people lock counts the wagon's whole passenger capacity once, for the first
                // locked people entry. Without a lock, every passenger slot entry gets the full
                // capacity.
                if(item.wagons[i].People_lock != null)
                {
                    AddCapacity(goods, Main.data.People[item.wagons[i].People_lock[0]], item.wagons[i].entity.Passengers_capacity);
                    continue;
                }
                
                // For example, a wagon with two passenger entries and capacity 20 calls
                // AddCapacity twice with 20 each.
                for(int j = 0; j < item.wagons[i].entity.Passengers.Length; j++)
                    AddCapacity(goods, item.wagons[i].entity.Passengers[j].People.Entity, item.wagons[i].entity.Passengers_capacity);
            }

            for(int i = 0; i < item.wagons.Count; i++)
            {
                if(item.wagons[i].Goods_lock != null)
                {
                    AddCapacity(goods, item.wagons[i].Goods_lock, item.wagons[i].entity.Cargo_capacity);
                    continue;
                }
                
                for(int j = 0; j < item.wagons[i].entity.Cargo.Length; j++)
                    AddCapacity(goods, item.wagons[i].entity.Cargo[j].Goods, item.wagons[i].entity.Cargo_capacity);
            }
            
            if(goods.Count == 0)
            {
                GetNoCargo();
                return;
            }

            Panel panel = TrainStatsTooltip.GetCapacity(goods, 14, Main.data.Localization.GetTrainUI("cargo"));
            cargo.TransferContent(panel.Content);
        }
        
        private void AddCapacity(GrowArray<GoodsCapacity<EntityWithIcon>> goods, EntityWithIcon entity, int capacity)
        {
            TrainStatsTooltip.AddCapacity(goods, entity, capacity);
        }

        private void TryAddFuel(TrainQueueItem item)
        {
            if(item == null)
            {
                GetNoFuel();
                return;
            }

            GrowArray<WagonEntity> entities = new GrowArray<WagonEntity>(8);

            for(int i = 0; i < item.wagons.Count; i++)
            {
                WagonEntity entity = item.wagons[i].entity;

                // Wagons without a fuel goods entity are skipped. So are wagons whose capacity and
                // consumption are both zero or below.
                if(entity.Fuel.Entity == null)
                    continue;
                    
                if(entity.Fuel_capacity <= 0 && entity.Fuel_consumption <= 0)
                    continue;
                    
                entities.Add(entity);
            }
            
            if(entities.Count == 0)
            {
                GetNoFuel();
                return;
            }

            AddFuel(entities);
        }

        private void AddFuel(GrowArray<WagonEntity> entities)
        {
            // The fuel column becomes visible at a quarter of the width. The same column is set to
            // zero in GetNoFuel.
            grid.SetColumn(1, SizeType.Relative, 0.25f);

            GrowArray<FuelItem> items = new GrowArray<FuelItem>(entities.Count);

            for(int i = 0; i < entities.Count; i++)
                AddFuelItem(items, entities[i]);

            AddFuel(items);
        }

        private void AddFuelItem(GrowArray<FuelItem> items, WagonEntity entity)
        {
            GoodsEntity g = entity.Fuel.Entity;
            
            for(int i = 0; i < items.Count; i++)
                if(items[i].entity == g)
                {
                    // Writes through the Items storage so the stored struct itself is updated. A
                    // struct returned by the indexer would be a copy.
                    items.Items[i].Add(entity);
                    return;
                }

            items.Add(new FuelItem(entity));
        }

        private void AddFuel(GrowArray<FuelItem> items)
        {
            // The local grid hides the field. It has one column per fuel kind and three rows:
            // title, icon and the amount labels.
            Grid grid = new Grid(ContentRectangle.Stretched, items.Count, 3, SizeType.Relative);
            grid.Margin_local = new FloatSpace(16, 0);
            fuel.TransferContent(grid);

            Label label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI("fuel"), 16);
            label.Color = LabelPresets.Color_silver;

            // The title spans every column of row 0.
            grid.Transfer(label, 0, 0, grid.Columns_count, 1);

            for(int i = 0; i < items.Count; i++)
            {
                Image image = new Image(items[i].entity.Icon);
                image.horizontal_alignment = HorizontalAlignment.Center;
                image.vertical_alignment = VerticalAlignment.Center;
                image.ZoomFitWidth(80);
                image.Mouse_visible = true;

                grid.Transfer(image, i, 1, 1, 1);

                // Each lambda captures its own copy of the index. Capturing i directly would give
                // every handler the value it holds after the loop, which is past the last item.
                int _i = i;
                image.OnMouseStillTime += () => {
                    EntityTooltip.AddToControlRight(image, items[_i].entity);
                    };

                // Capacity is shown in fuel units. For example, a capacity of 200 with a
                // Fuel_amount of 50 shows "x4".
                string capacity = (items[i].capacity / items[i].entity.Fuel_amount).CleanNumber();

                Label l = LabelPresets.GetDefaultCenter("x" + capacity, 15);
                l.Color = LabelPresets.Color_silver;
                l.vertical_alignment = VerticalAlignment.Top;

                grid.Transfer(l, i, 2, 1, 1);

                // Consumption is multiplied by 60 for a per-minute figure. For example, a
                // consumption of 5 with a Fuel_amount of 50 gives 5*60/50 = 6, shown as "-6/" plus
                // the minute unit.
                string consumption = (items[i].consumption * 60f / items[i].entity.Fuel_amount).CleanNumber();

                Label l2 = LabelPresets.GetDefaultCenter("-" + consumption + "/" + Main.data.Localization.GetGeneral("unit_minute"), 15);
                l2.Color = LabelPresets.Color_silver;
                l2.vertical_alignment = VerticalAlignment.Bottom;

                // Both labels share the cell at row 2, separated by top and bottom alignment.
                grid.Transfer(l2, i, 2, 1, 1);
            }
        }

        /// <summary>
        /// Summed fuel totals for all wagons that burn the same fuel goods entity.
        /// </summary>
        private struct FuelItem
        {
            public GoodsEntity entity;

            public int capacity;
            public int consumption;

            /// <summary>
            /// Starts the totals from the first wagon found using this fuel.
            /// </summary>
            public FuelItem(WagonEntity entity)
            {
                this.entity = entity.Fuel.Entity;
                this.capacity = entity.Fuel_capacity;
                this.consumption = entity.Fuel_consumption;
            }

            public void Add(WagonEntity entity)
            {
                capacity += entity.Fuel_capacity;
                consumption += entity.Fuel_consumption;
            }
        }
    }
}
