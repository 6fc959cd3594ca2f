/*
 * Holds the world's goods stock. A Container is one goods type whose amount stays between 0 and
 * its capacity, plus a reserve (minimum) that outbound transfers leave behind. ContainerCollection
 * groups containers and routes each transfer to the entry with matching goods, and
 * ContainerDynamic lets that group grow or shrink per goods type. ContainerReservation takes
 * factory inputs out of shared containers in stages. ContainerTrain keeps a train's per-type loads
 * as light structs and moves goods to and from collections under node transfer settings and an
 * optional single-cargo lock.
 */
using STVisual.Utility;
using STMG.Utility;
using Sweet_Transit.World.User;
using Sweet_Transit.Entity.Goods;
using static System.Math;
using System;

namespace Sweet_Transit.World.Goods {
    /// <summary>
    /// Amount is kept within 0..Capacity by the clamping in Fill, TransferTo and the constructors;
    /// Capacity changes only through the constructor, ChangeContent and AddCapacity.
    /// </summary>
    public class Container {
        public Entity.GoodsEntity Goods { get; private set; }
        public int Amount { get; private set; }
        public int Capacity { get; private set; }
        /// <summary>
        /// Reserve that TransferTo never hands out, because Available is Amount minus this, floored
        /// at 0. Fill ignores it, so direct fills and drains can go below it.
        /// </summary>
        public int minimum;

        public int Free => Capacity - Amount;
        public bool Full => Amount == Capacity;
        /// <summary>
        /// E.g. Amount 12 with minimum 20 gives 0 rather than -8.
        /// </summary>
        public int Available => Max(Amount - minimum, 0);
        public float Percentage => (float) Amount / Capacity;

        public Container(Entity.GoodsEntity goods, int capacity) {
            Goods = goods;
            Capacity = capacity;
        }

        /// <summary>
        /// The starting amount is clamped into 0..capacity, so an amount above the given capacity
        /// loads as full.
        /// </summary>
        public Container(Entity.GoodsEntity goods, int capacity, int amount) : this(goods, capacity) {
            Amount = Clamp(amount, 0, capacity);
        }

        /// <summary>
        /// Moves at most the requested amount, capped first by Available and then by the target's
        /// Free space; a non-positive request or stock already below the reserve does nothing.
        /// Example: Amount 50, minimum 20, target Free 10, request 40 gives min(40, 30) = 30, then
        /// min(30, 10) = 10 moved. The caller is not told how much moved; ContainerCollection reads
        /// it back from the target's Amount.
        /// </summary>
        public void TransferTo(Container target, int amount) {
            if (amount <= 0 || Amount < minimum) return;
            // Both containers are locked so the two amount changes happen together; C# locks are
            // re-entrant, so callers that already hold these locks can call in.
            lock (this) {
                lock (target) {
                    amount = Min(amount, Available);
                    amount = Min(amount, target.Free);
                    Amount -= amount;
                    target.Amount += amount;
                }
            }
        }

        /// <summary>
        /// Negative amounts drain; the sum is clamped into 0..Capacity and the minimum is not
        /// consulted.
        /// </summary>
        public void Fill(int amount) {
            lock (this) {
                Amount = Clamp(amount + Amount, 0, Capacity);
            }
        }

        /// <summary>
        /// Switches goods type and capacity in place, trimming the stock to fit; minimum is left as
        /// it was.
        /// </summary>
        public void ChangeContent(Entity.GoodsEntity goods, int capacity) {
            Goods = goods;
            Capacity = capacity;
            Amount = Min(Amount, Capacity);
        }

        /// <summary>
        /// A negative value shrinks the container; amount and minimum are then trimmed to the new
        /// capacity.
        /// </summary>
        public void AddCapacity(int capacity) {
            Capacity += capacity;
            Amount = Min(Amount, Capacity);
            minimum = Min(minimum, Capacity);
        }

        private int Min(int a, int b) => a < b ? a : b;
        private int Max(int a, int b) => a > b ? a : b;
        private int Clamp(int value, int min, int max) => Min(Max(value, min), max);

        public override string ToString() => Goods.Translated_name + ": " + Amount + "/" + Capacity;
    }

    public class ContainerCollection {
        public Container[] Containers { get; protected set; }

        public ContainerCollection() { }

        /// <summary>
        /// Capacity is scaled by factor and rounded to nearest by adding 0.5 before truncating:
        /// capacity 10 with factor 1.25 gives 12.5 + 0.5 = 13. Containers start empty.
        /// </summary>
        public ContainerCollection(float factor, params GoodsContainerEntity[] entities) {
            Containers = new Container[entities.Length];
            for (int i = 0; i < Containers.Length; i++) {
                Containers[i] = new Container(entities[i].Goods.Entity, (int) (entities[i].Capacity * factor + 0.5f));
            }
        }

        public ContainerCollection(params FactoryGoodsEntity[] entities) {
            Containers = new Container[entities.Length];
            for (int i = 0; i < Containers.Length; i++) {
                Containers[i] = new Container(entities[i].Goods.Entity, entities[i].Capacity);
            }
        }

        /// <summary>
        /// Each source container passes on what its own transfer left unmoved, so the amount is one
        /// budget spent in array order across goods types: with 10 requested, moving 6 of the first
        /// type leaves 4 for the next. Types the target lacks leave the budget unchanged.
        /// </summary>
        public void TransferTo(ContainerCollection target, int amount) {
            for (int i = 0; i < Containers.Length; i++) {
                amount = TransferAndGetRest(Containers[i], target, amount);
            }
        }

        /// <summary>
        /// Only the first container holding the target's goods type gives; with no match nothing
        /// happens.
        /// </summary>
        public void TransferTo(Container target, int amount) {
            for (int i = 0; i < Containers.Length; i++) {
                if (Containers[i].Goods == target.Goods) {
                    Containers[i].TransferTo(target, amount);
                    return;
                }
            }
        }

        /// <summary>
        /// Mirror of TransferTo(Container); the source's minimum still limits what leaves it.
        /// </summary>
        public void ReceiveFrom(Container source, int amount) {
            for (int i = 0; i < Containers.Length; i++) {
                if (Containers[i].Goods == source.Goods) {
                    source.TransferTo(Containers[i], amount);
                    return;
                }
            }
        }

        /// <summary>
        /// Total units across all goods types, not a per-type figure.
        /// </summary>
        public int GetAmount() {
            int amount = 0;
            for (int i = 0; i < Containers.Length; i++) {
                amount += Containers[i].Amount;
            }
            return amount;
        }

        public int GetContainerID(Entity.GoodsEntity goods) {
            for (int i = 0; i < Containers.Length; i++) {
                if (Containers[i].Goods == goods) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Weighted by capacity rather than averaged per container: 5 of 10 and 0 of 30 give 5 / 40
        /// = 0.125, not 0.25.
        /// </summary>
        public float GetPercentage() {
            float max = 0;
            float amount = 0;
            for (int i = 0; i < Containers.Length; i++) {
                max += Containers[i].Capacity;
                amount += Containers[i].Amount;
            }
            return amount / max;
        }

        public bool Empty() {
            for (int i = 0; i < Containers.Length; i++) {
                if (Containers[i].Amount > 0) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tops each container up to its capacity by adding exactly its Free space.
        /// </summary>
        public void Fill() {
            for (int i = 0; i < Containers.Length; i++) {
                Containers[i].Fill(Containers[i].Free);
            }
        }

        /// <summary>
        /// Empties every container by draining its whole amount through Fill.
        /// </summary>
        public void Clear() {
            for (int i = 0; i < Containers.Length; i++) {
                Containers[i].Fill(-Containers[i].Amount);
            }
        }

        /// <summary>
        /// Finds the target container with the same goods type and returns how much of the request
        /// it did not take; with no such container the full amount comes back.
        /// </summary>
        private int TransferAndGetRest(Container source, ContainerCollection target, int amount) {
            for (int i = 0; i < target.Containers.Length; i++) {
                if (source.Goods == target.Containers[i].Goods) {
                    return TransferAndGetRest(source, target.Containers[i], amount);
                }
            }
            return amount;
        }

        /// <summary>
        /// The source's minimum is set to 0 for the move so all of its stock is available, and the
        /// old reserve is copied onto the target, trimmed to the target's capacity; the source
        /// keeps minimum 0 afterwards. The unmoved rest is the request minus the target's gain:
        /// request 10, target 3 before and 7 after gives 10 + 3 - 7 = 6.
        /// </summary>
        private int TransferAndGetRest(Container source, Container target, int amount) {
            lock (source) {
                lock (target) {
                    int before_transfer = target.Amount;
                    int min_old = source.minimum;
                    source.minimum = 0;
                    source.TransferTo(target, amount);
                    target.minimum = Min(min_old, target.Capacity);
                    return amount + before_transfer - target.Amount;
                }
            }
        }

        /// <summary>
        /// Writes the count, then for each container its goods entity reference from the header,
        /// capacity, amount and minimum; SetData reads the same order.
        /// </summary>
        public virtual void GetData(SavingHeader header, SavingStream stream) {
            stream += Containers.Length;
            for (int i = 0; i < Containers.Length; i++) {
                stream += header.AddEntity(Containers[i].Goods);
                stream += Containers[i].Capacity;
                stream += Containers[i].Amount;
                stream += Containers[i].minimum;
            }
        }

        public virtual void SetData(SavingHeader header, ReadingStream stream) {
            Containers = new Container[stream];
            for (int i = 0; i < Containers.Length; i++) {
                // C# evaluates arguments left to right, so goods entity, capacity and amount are
                // read in the order GetData wrote them.
                Containers[i] = new Container(header.GetEntity<Entity.GoodsEntity>(stream), stream, stream);
                // Saves whose header version is below this one carry no minimum field, so it stays
                // 0 for them.
                if (header.version >= new STVisual.Utility.Version(0, 3, 17)) {
                    Containers[i].minimum = stream;
                }
            }
        }

        /// <summary>
        /// Drops null entries and containers without goods, keeping the order of the rest; when
        /// none are invalid the array is not replaced.
        /// </summary>
        public void CleanUpInvalid() {
            int valid_count = 0;
            for (int i = 0; i < Containers.Length; i++) {
                if (Containers[i] != null && Containers[i].Goods != null) {
                    valid_count++;
                }
            }

            if (valid_count == Containers.Length) return;
            Container[] valid = new Container[valid_count];

            for (int i = 0, j = 0; i < Containers.Length; i++) {
                if (Containers[i] != null && Containers[i].Goods != null) {
                    valid[j++] = Containers[i];
                }
            }

            Containers = valid;
        }

        /// <summary>
        /// Matches each container's goods against the given list: unmatched entries become null,
        /// which CleanUpInvalid removes, and matched ones take the listed goods and capacity,
        /// losing any stock above it.
        /// </summary>
        public void ValidateAfterSaving(GoodsContainerEntity[] entities) {
            for (int i = 0; i < Containers.Length; i++) {
                int id = GetEntityID(Containers[i].Goods, entities);
                if (id == -1) {
                    Containers[i] = null;
                }
                else {
                    Containers[i].ChangeContent(entities[id].Goods, entities[id].Capacity);
                }
            }
        }

        private int GetEntityID(Entity.GoodsEntity goods, GoodsContainerEntity[] entities) {
            for (int i = 0; i < entities.Length; i++) {
                if (entities[i].Goods.Entity == goods) {
                    return i;
                }
            }
            return -1;
        }
    }

    public class ContainerDynamic : ContainerCollection {
        /// <summary>
        /// Passes no entities to the scaled constructor, so it starts with an empty array rather
        /// than null.
        /// </summary>
        public ContainerDynamic() : base(1f) { }
        public ContainerDynamic(float factor, params GoodsContainerEntity[] entities) : base(factor, entities) { }
        public ContainerDynamic(params FactoryGoodsEntity[] entities) : base(entities) { }

        /// <summary>
        /// Under a lock on the collection, adds capacity to the container of that goods type and
        /// returns it; if its capacity falls to 0 or below it is removed and null is returned, e.g.
        /// 10 plus -10 gives 0 and removes it. An unknown type with positive capacity gets a new
        /// empty container appended at the end and returned; otherwise null.
        /// </summary>
        public Container AddCapacity(Entity.GoodsEntity goods, int capacity) {
            lock (this) {
                for (int i = 0; i < Containers.Length; i++) {
                    if (Containers[i].Goods == goods) {
                        Containers[i].AddCapacity(capacity);
                        if (Containers[i].Capacity <= 0) {
                            RemoveContainer(i);
                        }
                        else {
                            return Containers[i];
                        }
                        return null;
                    }
                }
                if (capacity > 0) {
                    AddNewContainer(goods, capacity);
                    return Containers[Containers.Length - 1];
                }
                return null;
            }
        }

        /// <summary>
        /// Builds an array one longer, copies the existing references over and appends the new
        /// container at the last index.
        /// </summary>
        private void AddNewContainer(Entity.GoodsEntity goods, int capacity) {
            Container[] old = new Container[Containers.Length + 1];
            Containers.CopyTo(old, 0);
            Containers = old;
            Containers[Containers.Length - 1] = new Container(goods, capacity);
        }

        /// <summary>
        /// Copies every entry except index id into an array one shorter, keeping their order.
        /// </summary>
        private void RemoveContainer(int id) {
            Container[] old = new Container[Containers.Length - 1];
            for (int j = 0, i = 0; j < Containers.Length; j++) {
                if (j != id) {
                    old[i++] = Containers[j];
                }
            }
            Containers = old;
        }
    }

    /// <summary>
    /// Value type, so changes must be written into the array element (containers[i].amount += ...);
    /// changing a local copy would not update the stored load.
    /// </summary>
    internal struct ContainerLight {
        public Entity.GoodsEntity Goods { readonly get; private set; }
        public int amount;

        public ContainerLight(Entity.GoodsEntity goods, int amount = 0) {
            Goods = goods;
            this.amount = amount;
        }
    }

    /// <summary>
    /// Takes factory input goods out of shared containers one input at a time, possibly over
    /// several calls, and tracks whether the full set has been taken.
    /// </summary>
    public class ContainerReservation {
        public bool Has_resources { get; private set; }

        /// <summary>
        /// Index of the next input to reserve; it persists between calls so a partial reservation
        /// resumes where it stopped.
        /// </summary>
        private int last_input = 0;
        private Container[] inputs;
        /// <summary>
        /// Running reserved quantity per input; only whole units are removed from the containers
        /// and the fractional remainder carries over.
        /// </summary>
        private float[] reserved;

        public ContainerReservation() { }

        /// <summary>
        /// Reserves from the given containers directly; the default constructor leaves both arrays
        /// null until SetUp runs.
        /// </summary>
        public ContainerReservation(params Container[] inputs) {
            this.inputs = inputs;
            reserved = new float[inputs.Length];
        }

        public ContainerReservation(CityHallUser city, FactoryGoodsEntity[] entities) {
            SetUp(city, entities);
        }

        /// <summary>
        /// Clears the ready flag and drops the whole part of each reservation while keeping the
        /// fraction, so 2.25 becomes 0.25. No goods go back to the containers.
        /// </summary>
        public void Reset() {
            Has_resources = false;
            for (int i = 0; i < reserved.Length; i++) {
                reserved[i] -= (int) reserved[i];
            }
        }

        /// <summary>
        /// Runs once: while inputs exist it does nothing. Each input container is the one the city
        /// returns when adding that goods capacity, so it is shared with the city's stock.
        /// </summary>
        public void SetUp(CityHallUser city, FactoryGoodsEntity[] entities) {
            if (inputs != null) return;
            inputs = new Container[entities.Length];
            reserved = new float[inputs.Length];
            for (int i = 0; i < entities.Length; i++) {
                inputs[i] = city.AddGoodsCapacity(entities[i].Goods.Entity, entities[i].Capacity);
            }
        }

        /// <summary>
        /// Returns true at once when resources are already held. Otherwise inputs are reserved in
        /// order from last_input; if one lacks the needed amount the method returns false and
        /// leaves last_input there, so the next call resumes without retaking earlier inputs. After
        /// every input succeeds, last_input goes back to 0 and Has_resources is set.
        /// </summary>
        public bool TryGetResources(FactoryGoodsEntity[] entities) {
            if (Has_resources) return true;
            while (!Has_resources && last_input < inputs.Length) {
                lock (inputs[last_input]) {
                    if (inputs[last_input].Amount < entities[last_input].Amount) {
                        return false;
                    }
                    // Only the change in the whole-number part is taken: a reservation of 0.5 plus
                    // 0.75 becomes 1.25, the whole part goes from 0 to 1, and 1 unit is removed
                    // and recorded as consumed.
                    int reserved_old = (int) reserved[last_input];
                    reserved[last_input] += entities[last_input].Amount;
                    reserved_old = (int) reserved[last_input] - reserved_old;
                    if (reserved_old > 0) {
                        inputs[last_input].Fill(-reserved_old);
                        Main.World?.threshold.Goods_consumed.Write(inputs[last_input].Goods, -reserved_old);
                    }
                }
                last_input++;
            }
            last_input = 0;
            Has_resources = true;
            return true;
        }

        /// <summary>
        /// Refills only inputs below last_input, those taken during an unfinished TryGetResources;
        /// after a completed one last_input is 0 and nothing is refilled. Each input gets back the
        /// whole part of its reservation.
        /// </summary>
        public void ReleaseResources(FactoryGoodsEntity[] entities) {
            for (int i = 0; i < last_input; i++) {
                lock (inputs[i]) {
                    inputs[i].Fill((int) reserved[i]);
                }
            }
            last_input = 0;
            Has_resources = false;
        }

        /// <summary>
        /// Hands the capacity added in SetUp back to the city and drops the input array, so a later
        /// SetUp builds it again.
        /// </summary>
        public void RemoveCapacity(CityHallUser city, FactoryGoodsEntity[] entities) {
            for (int i = 0; i < inputs.Length; i++) {
                city.AddGoodsCapacity(entities[i].Goods.Entity, -entities[i].Capacity);
            }
            inputs = null;
        }

        /// <summary>
        /// Only the flag and resume index are stored; reserved amounts and input containers are not
        /// part of the saved data.
        /// </summary>
        public void GetData(SavingHeader header, SavingStream stream) {
            stream += Has_resources;
            stream += last_input;
        }

        public void SetData(SavingHeader header, ReadingStream stream) {
            Has_resources = stream;
            last_input = stream;
        }
    }

    /// <summary>
    /// Per-type load of a train under one shared capacity. single_cargo encodes the mode: -2 allows
    /// mixed cargo, -1 means single cargo with no type chosen yet, and 0 or more is the index of
    /// the one type allowed while loaded.
    /// </summary>
    public class ContainerTrain {
        private int single_cargo;
        internal ContainerLight[] containers;

        public int Capacity { get; private set; }
        public int Amount { get; private set; }
        public int Free => Capacity - Amount;
        public bool Full => Amount == Capacity;
        /// <summary>
        /// A zero capacity counts as full.
        /// </summary>
        public float Percentage => Capacity == 0 ? 1f : (float) Amount / Capacity;
        public bool Single_cargo => single_cargo >= -1;
        public Entity.GoodsEntity Single_cargo_entity => single_cargo < 0 ? null : containers[single_cargo].Goods;
        public int Types => containers.Length;
        /// <summary>
        /// The goods type when the train has exactly one slot, otherwise null.
        /// </summary>
        public Entity.GoodsEntity Get_lock => Types == 1 ? containers[0].Goods : null;

        public ContainerTrain() { }

        /// <summary>
        /// Each goods type gets an empty slot; capacity defaults to 0 and is independent of the
        /// slots.
        /// </summary>
        public ContainerTrain(GoodsContainerEntity[] containers, bool single_cargo, int capacity = 0) {
            Capacity = capacity;
            this.single_cargo = single_cargo ? -1 : -2;
            this.containers = new ContainerLight[containers.Length];
            for (int i = 0; i < containers.Length; i++) this.containers[i] = new ContainerLight(containers[i].Goods, 0);
        }

        public ContainerTrain(GoodsContainerEntity container, bool single_cargo, int capacity = 0) {
            Capacity = capacity;
            this.single_cargo = single_cargo ? -1 : -2;
            containers = new ContainerLight[] { new ContainerLight(container.Goods, 0) };
        }

        /// <summary>
        /// Loads from a collection as much as the request and free space allow, for goods types the
        /// current node's transfer settings permit. A loaded single-cargo train takes only its
        /// locked type; otherwise slots are tried in order, and in single-cargo mode the first type
        /// that loads anything becomes the lock. Returns true when the request was met or the train
        /// filled: request 30 with Free 20 loads 20, leaves 10 requested and min(10, 0) = 0 room,
        /// and returns true.
        /// </summary>
        public bool Receive(ContainerCollection from, int amount, World.TrainData.TrainNavigation navigation, GoodsStatsCollection stats = null) {
            TransferSettings allow = navigation.Current_node.Transfer_settings;
            lock (this) {
                int transferred = Min(amount, Free);
                if (Single_cargo && Amount > 0) { // Train can carry only a single cargo type at this time.
                    int id_from = from.GetContainerID(containers[single_cargo].Goods); // Find the container of such goods in the source.
                    if (id_from == -1 || !allow.ContainsGoods(containers[single_cargo].Goods)) {
                        return false;
                    }
                    ReceiveFrom(from.Containers[id_from], single_cargo, ref transferred);
                    stats?.RegisterExports(transferred, containers[single_cargo].Goods);
                    return amount == transferred;
                }
                else {
                    for (int i = 0; i < containers.Length; i++) {
                        int id_from = from.GetContainerID(containers[i].Goods);
                        if (id_from != -1 && allow.ContainsGoods(containers[i].Goods)) {
                            ReceiveFrom(from.Containers[id_from], i, ref transferred);
                            stats?.RegisterExports(transferred, containers[i].Goods);
                            if (Single_cargo && transferred > 0) {
                                single_cargo = i;
                                return amount == transferred;
                            }
                            // The remaining request shrinks by what this type gave, and the next
                            // type is offered at most the new request or the remaining space.
                            amount -= transferred;
                            transferred = Min(amount, Free);
                            if (transferred == 0) {
                                return true;
                            }
                        }
                    }
                    // Reached when goods types ran out before the request or the space did.
                    return false;
                }
            }
        }

        /// <summary>
        /// Unloads into a collection for permitted goods types; an empty train reports success only
        /// for a request of 0. Each unloaded unit adds stamps: units times distance since the last
        /// station times the type's per-tile rate, so 5 units over 4 tiles at 2 per tile add 40.
        /// When a single-cargo train empties, its lock is cleared for the next load.
        /// </summary>
        public bool Provide(ContainerCollection to, int amount, World.TrainData.TrainNavigation navigation, GoodsStatsCollection stats = null) {
            if (Amount == 0) {
                return amount == 0;
            }
            TransferSettings allow = navigation.Current_node.Transfer_settings;
            lock (this) {
                int transferred = Min(amount, Amount);
                if (Single_cargo) {
                    int id_to = to.GetContainerID(containers[single_cargo].Goods);
                    if (id_to == -1 || !allow.ContainsGoods(containers[single_cargo].Goods)) {
                        return false;
                    }
                    TransferTo(to.Containers[id_to], single_cargo, ref transferred);
                    stats?.RegisterImports(transferred, containers[single_cargo].Goods);
                    Main.World.stamps_goods.Add(transferred * navigation.Last_station_distance * Single_cargo_entity.Stamps_per_tile);
                    if (Amount == 0) {
                        single_cargo = -1;
                    }
                    return transferred == amount;
                }
                for (int i = 0; i < containers.Length; i++) {
                    int id_to = to.GetContainerID(containers[i].Goods);
                    if (id_to != -1 && allow.ContainsGoods(containers[i].Goods)) {
                        // Capped by this type's own load, since the running value is otherwise
                        // only bounded by the train total.
                        transferred = Min(transferred, containers[i].amount);
                        TransferTo(to.Containers[id_to], i, ref transferred);
                        stats?.RegisterImports(transferred, containers[i].Goods);
                        Main.World.stamps_goods.Add(transferred * navigation.Last_station_distance * containers[i].Goods.Stamps_per_tile);
                        amount -= transferred;
                        // Becomes 0 once the request is met or the train is empty, which ends the
                        // unloading.
                        transferred = Min(amount, Amount);
                        if (transferred == 0) {
                            if (Single_cargo) {
                                single_cargo = -1;
                            }
                            return amount == 0;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Takes only the source's Available stock, so its minimum is respected; only the source is
        /// locked, and the train's totals change after the lock is released.
        /// </summary>
        private void ReceiveFrom(Container from, int to, ref int amount) {
            lock (from) {
                amount = Min(amount, from.Available);
                from.Fill(-amount);
            }
            Amount += amount;
            containers[to].amount += amount;
        }

        /// <summary>
        /// Limited by the destination's Free space; the train's total and slot shrink by what
        /// actually went in.
        /// </summary>
        private void TransferTo(Container to, int from, ref int amount) {
            lock (to) {
                amount = Min(amount, to.Free);
                to.Fill(amount);
            }
            Amount -= amount;
            containers[from].amount -= amount;
        }

        /// <summary>
        /// Moves cargo train to train without locking either. A target locked to a type takes only
        /// that type; otherwise each loaded type goes into the target's matching slot up to its
        /// free space, and a single-cargo target locks to the first type it receives and stops
        /// there.
        /// </summary>
        public void TransferTo(ContainerTrain target) {
            if (Amount == 0) return;
            if (target.Single_cargo && target.single_cargo >= 0) {
                int id = GetId(target.Single_cargo_entity);
                if (id == -1 || containers[id].amount == 0) return;

                int transferred = Min(containers[id].amount, target.Free);
                target.containers[target.single_cargo].amount += transferred;
                target.Amount += transferred;
                Amount -= transferred;
                containers[id].amount -= transferred;
            }
            else {
                for (int i = 0; i < containers.Length; i++) {
                    if (containers[i].Goods != null && containers[i].amount != 0) {
                        int id = target.GetId(containers[i].Goods);
                        if (id != -1) {
                            int transferred = Min(containers[i].amount, target.Free);
                            Amount -= transferred;
                            containers[i].amount -= transferred;
                            target.Amount += transferred;
                            target.containers[id].amount += transferred;
                            if (target.Single_cargo && target.containers[id].amount > 0) {
                                target.single_cargo = id;
                                return;
                            }
                        }
                    }
                }
            }
        }

        public int GetAmount(int id) => containers[id].amount;

        /// <summary>
        /// In single-cargo mode a fill for a type other than the locked one is ignored, and a fill
        /// on an unlocked train locks it to id even when no space is left. The added amount is
        /// capped by Free.
        /// </summary>
        public void Fill(int id, int amount) {
            if (id == -1) return;
            if (Single_cargo) {
                if (single_cargo != -1 && single_cargo != id) {
                    return;
                }
                single_cargo = id;
            }
            amount = Min(amount, Free);
            containers[id].amount += amount;
            Amount += amount;
        }

        /// <summary>
        /// Adds to the first slot that already holds goods; an empty train is not filled.
        /// </summary>
        public void FillCurrent(int amount) {
            for (int i = 0; i < containers.Length; i++) {
                if (containers[i].amount > 0) {
                    Fill(i, amount);
                    return;
                }
            }
        }

        public int GetId(Entity.GoodsEntity goods) {
            for (int i = 0; i < containers.Length; i++) {
                if (containers[i].Goods == goods) {
                    return i;
                }
            }
            return -1;
        }

        public Entity.GoodsEntity GetGoods(int id) => containers[id].Goods;

        /// <summary>
        /// A loaded single-cargo train accepts only its locked type; otherwise any type that has a
        /// slot.
        /// </summary>
        public bool CanTransfer(Entity.GoodsEntity goods) {
            if (Single_cargo && Amount > 0) {
                return containers[single_cargo].Goods == goods;
            }
            for (int i = 0; i < containers.Length; i++) {
                if (containers[i].Goods == goods) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empties one slot and, if that leaves the train empty, releases a single-cargo lock.
        /// </summary>
        public void Clear(int id) {
            if (id == -1) return;
            Amount -= containers[id].amount;
            containers[id].amount = 0;
            if (Amount == 0 && Single_cargo) single_cargo = -1;
        }

        private int Min(int a, int b) => a < b ? a : b;

        /// <summary>
        /// Copies the other train's slot structs, so later changes here do not alter it; the cargo
        /// mode is not copied.
        /// </summary>
        public void DummyFill(ContainerTrain item) {
            containers = new ContainerLight[item.containers.Length];
            item.containers.CopyTo(containers, 0);
            Capacity = item.Capacity;
            Amount = item.Amount;
        }

        /// <summary>
        /// Builds a summary of a whole train: every wagon's capacity and amount are summed, and
        /// slots with the same goods merge in order of first appearance.
        /// </summary>
        public void DummyFill(Train train) {
            GrowArray<ContainerLight> items = new GrowArray<ContainerLight>(8);
            Capacity = 0;
            Amount = 0;
            for (int i = 0; i < train.wagons.Length; i++) {
                ContainerTrain container = train.wagons[i].Goods;
                Capacity += container.Capacity;
                Amount += container.Amount;
                DummyFill(container, items);
            }
            containers = items.ToArray();
        }

        private void DummyFill(ContainerTrain item, GrowArray<ContainerLight> items) {
            for (int i = 0; i < item.containers.Length; i++) {
                DummyFill(item.containers[i], items);
            }
        }

        /// <summary>
        /// Adds the load to an existing entry of the same goods, or appends it as a new entry.
        /// </summary>
        private void DummyFill(ContainerLight item, GrowArray<ContainerLight> items) {
            for (int i = 0; i < items.Count; i++) {
                if (items[i].Goods == item.Goods) {
                    items.Items[i].amount += item.amount;
                    return;
                }
            }
            items.Add(item);
        }

        /// <summary>
        /// Order: capacity, cargo mode, slot count, then goods reference and amount per slot, as
        /// SetData reads it back.
        /// </summary>
        public virtual void GetData(SavingHeader header, SavingStream stream) {
            stream += Capacity;
            stream += single_cargo;
            stream += containers.Length;
            for (int i = 0; i < containers.Length; i++) {
                stream += header.AddEntity(containers[i].Goods);
                stream += containers[i].amount;
            }
        }

        public virtual void SetData(SavingHeader header, ReadingStream stream) {
            Capacity = stream;
            single_cargo = stream;
            containers = new ContainerLight[stream];
            for (int i = 0; i < containers.Length; i++) {
                containers[i] = new ContainerLight(header.GetEntity<Entity.GoodsEntity>(stream), stream);
                // Amount is rebuilt as the sum of the slot loads, which relies on it starting at 0
                // on a fresh object.
                Amount += containers[i].amount;
            }
        }
    }
}
