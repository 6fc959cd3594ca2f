using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.World.Goods {

    /// <summary>
    /// Goods transfer class meant to be used by factories.
    /// It Reference the factories respective FactoryContainer,
    /// which makes it able to properly pick any valid goods.
    /// </summary>
    public class GoodsTransferFactory : IGoodsTransfer {

        /// <summary>
        /// Factory input, output and bonus storage are kept as three separate transfers.
        /// </summary>
        private GoodsTransfer input;
        private GoodsTransfer output;
        private GoodsTransfer bonus;

        public GoodsTransferFactory(FactoryContainer input, FactoryContainer output, FactoryContainer bonus) {
            this.input = input.GetGoodsTransfer();
            this.output = output.GetGoodsTransfer();
            this.bonus = bonus.GetGoodsTransfer();
        }

        /// <summary>
        /// Transfer goods from a goods container into the hold goods container.
        /// </summary>
        /// <param name="from">The goods container delivering the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Receive(ContainerCollection from, int amount, TransferSettings settings) {
            // Short-circuit order means bonus goods fill first; input is tried only when the bonus
            // transfer reports no success.
            return bonus.Receive(from, amount, settings) || input.Receive(from, amount, settings);
        }
        /// <summary>
        /// Transfer goods to a goods container from the hold goods container.
        /// </summary>
        /// <param name="to">The goods container to recieve the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Provide(ContainerCollection to, int amount, TransferSettings settings) {
            // Factories only ever hand out from output; input and bonus stock are never provided.
            return output.Provide(to, amount, settings);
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
            // Same bonus-first order for deliveries by train.
            return bonus.Receive(from, amount, navigation, stats) || input.Receive(from, amount, navigation, stats);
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
            return output.Provide(to, amount, navigation, stats);
        }

    }
}
