using Sweet_Transit.Entity;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Sweet_Transit.World.People;
using STVisual.Utility;

namespace Sweet_Transit.World.Goods {

    /// <summary>
    /// Generalized goods transfer class between any two goods containers.
    /// </summary>
    public class GoodsTransfer : IGoodsTransfer {

        /// <summary>
        /// Shared reference to the container collection, so transfers change the owner's stock
        /// directly.
        /// </summary>
        private ContainerCollection goods;
        
        public GoodsTransfer(ContainerCollection goods) {
            this.goods = goods;
        }

        /// <summary>
        /// Transfer goods from a goods container into the hold goods container.
        /// </summary>
        /// <param name="from">The goods container delivering the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Receive(ContainerCollection from, int amount, TransferSettings settings) {
            return Transfer(from, goods, amount, settings);
        }
        /// <summary>
        /// Transfer goods to a goods container from the hold goods container.
        /// </summary>
        /// <param name="to">The goods container to recieve the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Provide(ContainerCollection to, int amount, TransferSettings settings) {
            return Transfer(goods, to, amount, settings);
        }

        /// <summary>
        /// amount is a total budget over all matching goods, spent in the order of the receiving
        /// containers.
        /// </summary>
        private static bool Transfer(ContainerCollection from, ContainerCollection to, int amount, TransferSettings settings) {
            // transfer goods from 'from' to 'to'
            for(int i = 0; i < to.Containers.Length; i++)
                if(settings.ContainsGoods(to.Containers[i].Goods)) {
                    int id = from.GetContainerID(to.Containers[i].Goods);
                    if(id != -1) {
                        // Locks the source container so concurrent transfers from it cannot both
                        // use the same available amount.
                        lock(from.Containers[id]) {
                            int prev_available = from.Containers[id].Available;
                            from.Containers[id].TransferTo(to.Containers[i], amount);
                            // The amount actually moved is the drop in the source's Available,
                            // which can be less than requested.
                            amount -= prev_available - from.Containers[id].Available;
                        }
                        // Only true once the whole budget is used; a partial transfer that leaves
                        // amount above zero returns false.
                        if(amount == 0)
                            return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Transfer goods from a train into the hold goods container.
        /// </summary>
        /// <param name="from">The train delivering the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="navigation">The train navigation to match the train against.</param>
        /// <param name="stats">Optional transfer evaluation statistics.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Receive(ContainerTrain from, int amount, TrainNavigation navigation, GoodsStatsCollection stats = null) {
            // The train does the matching and statistics itself, so this only passes the hold
            // collection on.
            return from.Provide(goods, amount, navigation, stats);
        }
        /// <summary>
        /// Transfer goods to a train from the hold goods container.
        /// </summary>
        /// <param name="to">The train to recieve the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="navigation">The train navigation to match the train against.</param>
        /// <param name="stats">Optional transfer evaluation statistics.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Provide(ContainerTrain to, int amount, TrainNavigation navigation, GoodsStatsCollection stats = null) {
            return to.Receive(goods, amount, navigation, stats);
        }

    }
}
