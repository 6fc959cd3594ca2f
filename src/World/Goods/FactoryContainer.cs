/*
 * Holds a factory's goods slots, each with a per-step rate, and turns fractional rates into whole
 * units over repeated Consume or Produce calls. The constructor taking values builds one slot and
 * one rate for each goods with a positive rounded amount, sizing storage from world limits;
 * requirements[i], factor[i] and goods.Containers[i] are matched by index. MeetsRequirements and
 * HasCapacityForProduction test one step of each rate against stock or free space, while Consume
 * and Produce move whole units and report them to the world threshold counters.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Upgrades;
using STMG.Utility;

namespace Sweet_Transit.World.Goods {

    /// <summary>
    /// Goods container that can consume and produce with timing.
    /// </summary>
    public class FactoryContainer {

        private ContainerDynamic goods;
        private float[] requirements;
        /// <summary>
        /// Carries the fractional remainder of each rate between calls; with nonnegative rates it
        /// stays below 1 after each call.
        /// </summary>
        private float[] factor;

        public int Count => requirements.Length;
        /// <summary>
        /// Only the constructor taking values assigns requirements, so a container made with the
        /// minimal constructor reports false.
        /// </summary>
        public bool Valid => requirements != null;
        public Container this[int i] => goods.Containers[i];

        /// <summary>
        /// Minimal constructor.
        /// </summary>
        public FactoryContainer() {
            goods = new ContainerDynamic();
        }
        public FactoryContainer(GrowArray<GoodsValues> values, int capacity = 1) : this() {
            GrowArray<float> requirements = new GrowArray<float>(values.Count);
            // The capacity argument multiplies the combined storage limit.
            float max_storage = (Main.World.Limitations.M_storage + Main.World.Limitations.ST_storage_production) * capacity;
            for(int i = 0; i < values.Count; i++) {
                // Rounds the amount to two decimals, e.g. 0.456 becomes (int)(45.6 + 0.5) / 100 =
                // 0.46; goods whose rounded amount is 0 get no slot.
                float amount = (int)(values[i].amount.Get() * 100 + 0.5f) / 100.0f;
                if(amount > 0) {
                    int storage = (int)(values[i].capacity.Get() * max_storage + 0.5f);
                    // Keeps at least one unit of storage even when the capacity fraction rounds to
                    // zero.
                    if(storage <= 0)
                        storage = 1;
                    goods.AddCapacity(values[i].Goods, storage);
                    requirements.Add(amount);
                }
            }
            this.requirements = requirements.ToArray();
            factor = new float[this.requirements.Length];
        }

        /// <summary>
        /// Check if the goods container contains the necessary goods for consumption.
        /// </summary>
        /// <returns>True if the necessary goods are available, otherwise false.</returns>
        public bool MeetsRequirements() {
            for(int i = 0; i < goods.Containers.Length; i++)
                if(goods.Containers[i].Amount < requirements[i])
                    return false;
            return true;
        }

        public bool HasCapacityForProduction() {
            for(int i = 0; i < goods.Containers.Length; i++)
                if(goods.Containers[i].Free < requirements[i])
                    return false;
            return true;
        }

        public void Consume() {
            for(int i = 0; i < goods.Containers.Length; i++)
                Consume(i);
        }
        public void Consume(int id, float percent = 1) {
            // Example with rate 0.46: two calls leave factor at 0.92, the third reaches 1.38,
            // removes 1 unit and keeps 0.38.
            factor[id] += requirements[id] * percent;
            if(factor[id] >= 1) {
                int amount = (int)factor[id];
                factor[id] -= amount;
                goods.Containers[id].Fill(-amount);
                // The amount is negated, so consumption is written as a negative value.
                Main.World.threshold.Goods_consumed.Write(goods.Containers[id].Goods, -amount);
            }
        }
        public void Produce() {
            for(int i = 0; i < goods.Containers.Length; i++) {
                // Same accumulation as Consume, without a percent scale, adding units instead of
                // removing them.
                factor[i] += requirements[i];
                if(factor[i] >= 1) {
                    int amount = (int)factor[i];
                    factor[i] -= amount;
                    goods.Containers[i].Fill(amount);
                    Main.World.threshold.Goods_made.Write(goods.Containers[i].Goods, amount);
                }
            }
        }

        public void Fill() {
            for(int i = 0; i < goods.Containers.Length; i++)
                goods.Containers[i].Fill(goods.Containers[i].Free);
        }
        public void Clear() {
            for(int i = 0; i < goods.Containers.Length; i++)
                goods.Containers[i].Fill(-goods.Containers[i].Amount);
        }
        public void TransferTo(FactoryContainer target) {
            // Passes the total amount of all slots as the limit for the move.
            goods.TransferTo(target.goods, goods.GetAmount());
        }

        public float GetRequirement(int id) => requirements[id];

        public GoodsEntity GetGoods(int id) => goods.Containers[id].Goods;
        public int GetAmount(int id) => goods.Containers[id].Amount;
        public int GetCapacity(int id) => goods.Containers[id].Capacity;

        public GoodsTransfer GetGoodsTransfer() => new GoodsTransfer(goods);
        public ContainerCollection GetContainerCollection() => goods;

        public virtual void GetData(SavingHeader header, SavingStream stream) {
            goods.GetData(header, stream);
        }
        public virtual void SetData(SavingHeader header, ReadingStream stream) {
            goods.SetData(header, stream);
            // requirements and factor are not part of the saved data; only container contents are
            // loaded, then CleanUpInvalid runs on them.
            goods.CleanUpInvalid();
        }

    }
}
