/*
 * Charges ongoing upkeep in goods and coins for one owner. Update advances a time value by speed
 * and modifier, and each goods item takes the whole units due from its container. The coin rate
 * becomes whole coins removed from world wealth, or added to it when the rate is negative. Once
 * per timer period, every item's efficiency is updated.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Goods;
using Timer = STVisual.Utility.Timer;

namespace Sweet_Transit.World
{
    public class UpkeepCollection
    {
        private UpkeepItem[] items;

        private float time;
        private int coins;
        private Timer efficiency_timer;
        
        public bool enabled;
        public float modifier = 1;

        public UpkeepCollection()
        {
            items = new UpkeepItem[Main.data.Goods.Length];
            
            for (int i = 0; i < items.Length; i++)
                items[i] = new UpkeepItem(Main.data.Goods[i]);

            efficiency_timer = new Timer(1);
        }
        public UpkeepCollection(params GoodsEntity[] goods)
        {
            items = new UpkeepItem[goods.Length];

            for (int i = 0; i < items.Length; i++)
                items[i] = new UpkeepItem(goods[i]);

            efficiency_timer = new Timer(1);
        }

        public void Update(float speed)
        {
            if(!enabled)
                return;
            
            // A speed of 60 moves time forward by one unit, times the modifier.
            float time = this.time + speed / 60 * modifier;

            for (int i = 0; i < items.Length; i++)
                if (items[i].Upkeep > 0)
                    items[i].Update(this.time, time);
            
            // Only whole coins between the two times are charged: coins 30 moving from 0.9 to 1.1
            // gives 33 - 27 = 6 coins.
            int money = (int)(coins * time) - (int)(coins * this.time);

            if (money < 0)
                Main.World.wealth.Add(-money);
            else if(money > 0)
                Main.World.wealth.Remove(money);

            // Kept below 100 so the value stays bounded; the charges above already used the
            // unwrapped value.
            this.time = time % 100;
            efficiency_timer.Tick(speed);

            if (efficiency_timer.Finished) 
            {
                efficiency_timer.ResetGoal(efficiency_timer.GetFinishedTimes());

                for (int i = 0; i < items.Length; i++)
                    items[i].UpdateEfficiency();
            }
        }

        public void Add(GoodsEntity entity, float amount) => items[entity.Type_id].Add(amount);
        public void AddCoins(int amount) 
        {
            lock(this)
                coins += amount;
        }

        public void FindContainers(ContainerDynamic containers) 
        {
            // Every container link is cleared first, so goods missing from the new container set
            // are left without one.
            for (int i = 0; i < items.Length; i++)
                items[i].AssignContainer(null);

            for (int i = 0; i < containers.Containers.Length; i++)
                items[containers.Containers[i].Goods.Type_id].AssignContainer(containers.Containers[i]);
        }

        /// <summary>
        /// Rounds to the nearest whole number: upkeep 2.4 with modifier 1.5 gives 3.6 + 0.5, which
        /// becomes 4.
        /// </summary>
        public int GetUpkeep(GoodsEntity entity) => enabled ? (int)(items[entity.Type_id].Upkeep * modifier + 0.5f) : 0;
        public float GetEfficiency(GoodsEntity entity) => !enabled ? 1 : items[entity.Type_id].Efficiency;
        public int GetUpkeep() => enabled ? (int)(coins * modifier + 0.5f) : 0;
        
        public void GetData(SavingHeader header, STMG.Utility.SavingStream stream) 
        {
            stream += time;
            stream += items.Length;

            for (int i = 0; i < items.Length; i++) 
            {
                stream += header.AddEntity(Main.data.Goods[i]);
                stream += items[i].Efficiency;
            }
        }
        public void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            time = (float)stream;
            int count = (int)stream;
            
            for (int i = 0; i < count; i++) 
            {
                GoodsEntity entity = header.GetEntity<GoodsEntity>((int)stream);
                // The efficiency is read even for unknown goods, so the stream stays aligned for
                // the next entry.
                float efficiency = (float)stream;
                
                if(entity != null)
                    items[entity.Type_id].SetEfficiency(efficiency);
            }
        }
    }
}
