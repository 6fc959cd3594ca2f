/*
 * Tracks one kind of goods' upkeep rate and how well it is supplied. Update takes whole units from
 * the container as time passes and records how many were due and how many were missing.
 * UpdateEfficiency turns that record into a step of at most 0.1 up or down, then resets it.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.Goods;
using System;

namespace Sweet_Transit.World
{
    public class UpkeepItem
    {
        public const float Efficiency_step = 0.1f;

        public GoodsEntity Goods { get; private set; }
        public float Upkeep { get; private set; }
        public float Efficiency { get; private set; }

        private Container container;
        private int change;
        private int steps;

        public UpkeepItem(GoodsEntity entity) 
        {
            Goods = entity;
            Efficiency = 1;
        }

        public void Update(float last, float current) 
        {
            // Units due are counted in whole steps of Upkeep times time: Upkeep 2.5 moving from
            // 0.9 to 1.3 gives 3 - 2 = 1 unit.
            int last_int = (int)(Upkeep * last), current_int = (int)(Upkeep * current);

            if (last_int == current_int)
                return;

            current_int -= last_int;
            steps += current_int;

            if (container == null) 
            {
                change -= current_int;
                return;
            }
            // When the container is short, only the missing part counts against the item: 4 units
            // due with 1 in stock lowers change by 3.
            if (container.Amount < current_int)
                change -= current_int - container.Amount;
            else
                change += current_int;
            
            if (Main.World == null || (Main.World.warehouse != null && !Main.World.warehouse.Infinite)) 
            {
                container.Fill(-current_int);
                Main.World?.threshold.Goods_consumed.Write(this.Goods, -current_int);
            }
        }
        public void Add(float amount) {
            lock(this.Goods)
                Upkeep += amount;
        }

        public void AssignContainer(Container container) => this.container = container;

        public void UpdateEfficiency() 
        {
            if(Upkeep > 0 && steps > 0) 
            {
                // Full supply over a period raises efficiency by 0.1, no container or an empty one
                // lowers it by 0.1, and mixed periods fall in between, clamped to 0..1.
                float efficiency_step = (float)change / steps * Efficiency_step;
            
                Efficiency = Math.Clamp(Efficiency + efficiency_step, 0, 1);
            }
            change = 0;
            steps = 0;
        }

        public void SetEfficiency(float value) => Efficiency = value;
        public void ResetEfficiency() => Efficiency = 1;
    }
}
