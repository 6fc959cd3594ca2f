/*
 * Keeps one flat array of goods containers, built from container entities, copied from one train
 * container, or merged across all wagons of a train so each goods appears once with summed amounts
 * and capacities. Callers address containers by index, which most accessors wrap modulo the array
 * length, and GetId maps a goods back to that index or to -1. The merge path first adds each
 * wagon's loaded amounts and only then grows capacities by the wagon's free space, so the combined
 * view shows totals for the whole train.
 */
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.World.Goods {
    
    public class ContainerTrainCombined {

        /// <summary>
        /// Null until a constructor with entities or a DummyFill call assigns it; the parameterless
        /// constructor leaves it unset.
        /// </summary>
        private Container[] containers;

        public int Types {
            get {
                return containers.Length;
            }
        }

        public ContainerTrainCombined() { }
        public ContainerTrainCombined(GoodsContainerEntity[] containers, bool single_cargo, int capacity = 0) {
            this.containers = new Container[containers.Length];
            for(int i = 0; i < containers.Length; i++)
                this.containers[i] = new Container(containers[i].Goods, containers[i].Capacity);
        }

        public int GetAmount() {
            int total = 0;
            for(int i = 0; i < containers.Length; i++)
                total += containers[i].Amount;
            return total;
        }

        public int GetAmount(int id) {
            // The modulo wraps larger ids, e.g. with 3 containers id 4 reads index 1.
            return containers[id % containers.Length].Amount;
        }

        public Container GetContainer(int id) {
            return containers[id % containers.Length];
        }

        public void Fill(int id, int amount) {
            // -1 is the not-found result of GetId, so a failed lookup fills nothing.
            if(id == -1)
                return;
            containers[id % containers.Length].Fill(amount);
        }

        public void FillCurrent(int amount) {
            // Only the first container that already holds goods gets the amount; empty ones are
            // skipped, and nothing happens when all are empty.
            for(int i = 0; i < containers.Length; i++)
                if(containers[i].Amount > 0) {
                    Fill(i, amount);
                    break;
                }
        }

        public int GetId(Sweet_Transit.Entity.GoodsEntity goods) {
            for(int i = 0; i < containers.Length; i++)
                if(containers[i].Goods == goods)
                    return i;
            return -1;
        }
        
        public Sweet_Transit.Entity.GoodsEntity GetGoods(int id) {
            // Unlike GetAmount and GetContainer this index is not wrapped, so id must lie within 0
            // to Types - 1.
            return containers[id].Goods;
        }

        public void Clear(int id) {
            if(id == -1)
                return;
            // Filling by the negated amount empties the container.
            containers[id].Fill(-containers[id].Amount);
        }

        private int Min(int a, int b) => a < b ? a : b;

        public void DummyFill(ContainerTrain item) {
            // Each copy takes the whole train container's Capacity as its own, together with that
            // container's current amount.
            containers = new Container[item.containers.Length];
            for(int i = 0; i < containers.Length; i++)
                containers[i] = new Container(item.containers[i].Goods, item.Capacity, item.containers[i].amount);
        }
        public void DummyFill(Train train) {
            // Merged containers collect in a growable list and only replace the field once every
            // wagon is processed.
            GrowArray<Container> containers = new GrowArray<Container>(8);
            for(int i = 0; i < train.wagons.Length; i++) {
                ContainerTrain item = train.wagons[i].Goods;
                DummyFill(item, containers);
            }
            this.containers = containers.ToArray();
        }
        private void DummyFill(ContainerTrain item, GrowArray<Container> items) {
            for(int i = 0; i < item.containers.Length; i++)
                DummyFill(item.containers[i], items);
            // For a loaded single-cargo container the free space goes only to that cargo's goods;
            // otherwise each goods of the container gains the full free space. Example: goods A
            // holding 30 with 20 free gives a merged A of capacity 50 holding 30.
            if(item.Single_cargo && item.Amount > 0) {
                DummyCapacity(item.Single_cargo_entity, item.Free, items);
                return;
            }
            for(int i = 0; i < item.containers.Length; i++)
                DummyCapacity(item.containers[i].Goods, item.Free, items);
        }
        private void DummyCapacity(Entity.GoodsEntity entity, int amount, GrowArray<Container> items) {
            // Adds to the first merged entry for the goods; if there is none the free space is
            // dropped, which is why the amounts are merged first.
            for(int i = 0; i < items.Count; i++)
                if(items[i].Goods == entity) {
                    items[i].AddCapacity(amount);
                    break;
                }
        }
        private void DummyFill(ContainerLight item, GrowArray<Container> items) {
            // An existing goods grows capacity and amount by the same value, keeping it full; a
            // new goods starts with capacity equal to its amount.
            for(int i = 0; i < items.Count; i++)
                if(items[i].Goods == item.Goods) {
                    items.Items[i].AddCapacity(item.amount);
                    items.Items[i].Fill(item.amount);
                    return;
                }
            items.Add(new Container(item.Goods, item.amount, item.amount));
        }

    }
}
