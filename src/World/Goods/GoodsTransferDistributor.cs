using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Sweet_Transit.World.TrainData;
using STVisual.Utility;
using Sweet_Transit.World.People;

namespace Sweet_Transit.World.Goods {

    /// <summary>
    /// A goods transfer class that distributes goods between multiple other goods containers.
    /// </summary>
    public class GoodsTransferDistributor : IGoodsTransfer, IPeopleTransfer {

        /// <summary>
        /// Fallback target, used when no factory is connected or none of them accepts.
        /// </summary>
        private GoodsTransfer general;
        /// <summary>
        /// Order here sets the rotation order; it is rebuilt fully on each Update.
        /// </summary>
        private ITransferPoint[] connections;
        /// <summary>
        /// Round-robin position for goods; people keep their own position in a separate field.
        /// </summary>
        private int goods;
        private int people;

        public int Connections => connections.Length;

        public GoodsTransferDistributor(GoodsTransfer general, GrowArrayRead<FactoryUser> factories = null) {
            Update(general, factories);
        }

        /// <summary>
        /// A null list leaves an empty array, sending goods straight to the general transfer and
        /// refusing all people transfers.
        /// </summary>
        public void Update(GoodsTransfer general, GrowArrayRead<FactoryUser> factories = null) {
            this.general = general;
            if(factories == null)
                connections = new ITransferPoint[0];
            else {
                connections = new ITransferPoint[factories.Count];
                for(int i = 0; i < factories.Count; i++)
                    connections[i] = factories[i];
            }
        }

        /// <summary>
        /// Transfer goods from a goods container into the goods container held by the distributor. Uses frequent fairness to try and evenly distribute goods,
        /// compared to solely relying on the general goods transfer.
        /// </summary>
        /// <param name="from">The goods container delivering the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Receive(ContainerCollection from, int amount, TransferSettings settings) {
            if(connections.Length == 0)
                return general.Receive(from, amount, settings);
            // The start position moves by one each call, so the same factory is not always tried
            // first; e.g. with 3 connections the starts go 1, 2, 0, 1.
            int offset = IncrementGoods();
            // Stops at the first connection that reports success, so one call serves at most one
            // connection.
            for(int i = 0; i < connections.Length; i++)
                if(connections[(i + offset) % connections.Length].Goods_transfer.Receive(from, amount, settings))
                    return true;
            // Reached when no connection took part, so the shared hold still gets a turn.
            return general.Receive(from, amount, settings);
        }
        /// <summary>
        /// Transfer goods to a goods container from the goods container held by the distributor. Uses frequent fairness to try and evenly distribute goods,
        /// compared to solely relying on the general goods transfer.
        /// </summary>
        /// <param name="to">The goods container to recieve the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="settings">The goods requirements.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Provide(ContainerCollection to, int amount, TransferSettings settings) {
            if(connections.Length == 0)
                return general.Provide(to, amount, settings);
            // Same rotation as Receive, sharing the goods counter.
            int offset = IncrementGoods();
            for(int i = 0; i < connections.Length; i++)
                if(connections[(i + offset) % connections.Length].Goods_transfer.Provide(to, amount, settings))
                    return true;
            return general.Provide(to, amount, settings);
        }

        /// <summary>
        /// Transfer goods from a train into the goods container held by the distributor.
        ///  Uses frequent fairness to try and evenly distribute goods, compared to solely relying on the general goods transfer.
        /// </summary>
        /// <param name="from">The train delivering the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="navigation">The train navigation to match the train against.</param>
        /// <param name="stats">Optional transfer evaluation statistics.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Receive(ContainerTrain from, int amount, TrainNavigation navigation, GoodsStatsCollection stats = null) {
            if(connections.Length == 0)
                return general.Receive(from, amount, navigation, stats);
            // Train deliveries share the goods counter with collection transfers.
            int offset = IncrementGoods();
            for(int i = 0; i < connections.Length; i++)
                if(connections[(i + offset) % connections.Length].Goods_transfer.Receive(from, amount, navigation, stats))
                    return true;
            return general.Receive(from, amount, navigation, stats);
        }
        /// <summary>
        /// Transfer goods to a train from the goods container held by the distributor.
        /// Uses frequent fairness to try and evenly distribute goods, compared to solely relying on the general goods transfer.
        /// </summary>
        /// <param name="to">The train to recieve the goods.</param>
        /// <param name="amount">The amount to be transferred.</param>
        /// <param name="navigation">The train navigation to match the train against.</param>
        /// <param name="stats">Optional transfer evaluation statistics.</param>
        /// <returns>True if any goods were transferred.</returns>
        public bool Provide(ContainerTrain to, int amount, TrainNavigation navigation, GoodsStatsCollection stats = null) {
            if(connections.Length == 0)
                return general.Provide(to, amount, navigation, stats);
            int offset = IncrementGoods();
            for(int i = 0; i < connections.Length; i++)
                if(connections[(i + offset) % connections.Length].Goods_transfer.Provide(to, amount, navigation, stats))
                    return true;
            return general.Provide(to, amount, navigation, stats);
        }

        /// <summary>
        /// Locks general so parallel calls cannot lose a counter update; the result lies in 0 to
        /// Connections - 1, and it is only called with at least one connection.
        /// </summary>
        private int IncrementGoods() {
            lock(general)
                return goods = (goods + 1) % connections.Length;
        }

        #region People transfer stuff

        /// <summary>
        /// Transfers matching people from another source to the distributor.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="from">The source containing people.</param>
        /// <returns>True if anyone could be transfered.</returns>
        public bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount) {
            // Unlike goods, people have no general fallback, so with no connections nothing moves.
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                // Connections without a people transfer are skipped.
                if(point.People_transfer != null && point.People_transfer.Receive(navigation, from, amount))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Transfers matching people from the distributor to another source.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="to">The receiver of people.</param>
        /// <param name="amount">The amount to transfer.</param>
        /// <returns>True if anyone could be transfered.</returns>
        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount) {
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                if(point.People_transfer != null && point.People_transfer.Provide(navigation, to, amount))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Transfers matching people from a station.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="from">The statioan to withdraw people from.</param>
        /// <param name="amount">The amount to transfer.</param>
        /// <param name="types">The types to filter by.</param>
        /// <returns>True if people were recieved, otherwise false.</returns>
        public bool Receive(TrainNavigation navigation, PersonLinkContainer from, int amount, byte[] types) {
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                if(point.People_transfer != null && point.People_transfer.Receive(navigation, from, amount, types))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Transfers matching people into a station.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="to">The station to transfer people to.</param>
        /// <param name="amount">The amount to transfer.</param>
        /// <param name="types">The types to filter by.</param>
        /// <returns>True if people were provided, otherwise false.</returns>
        public bool Provide(TrainNavigation navigation, PersonLinkContainer to, int amount, byte[] types) {
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                if(point.People_transfer != null && point.People_transfer.Provide(navigation, to, amount, types))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Transfers matching people to and from a source.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="with">The source to swap people with.</param>
        /// <param name="amount">The amount to transfer.</param>
        /// <returns>True if anyone could be transfered.</returns>
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount) {
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                if(point.People_transfer != null && point.People_transfer.Swap(navigation, with, amount))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Transfers matching people to and from a source.
        /// </summary>
        /// <param name="navigation">The train navigation to match against.</param>
        /// <param name="with">The source to swap people with.</param>
        /// <param name="amount">The amount to transfer.</param>
        /// <param name="types">The filter to match people against.</param>
        /// <returns>True if anyone could be transfered.</returns>
        public bool Swap(TrainNavigation navigation, PersonLinkContainer with, int amount, byte[] types) {
            if(connections.Length == 0)
                return false;
            int offset = IncrementPeople();
            for(int i = 0; i < connections.Length; i++) {
                ITransferPoint point = connections[(i + offset) % connections.Length];
                if(point.People_transfer != null && point.People_transfer.Swap(navigation, with, amount, types))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Same locked round-robin as IncrementGoods, with a counter of its own.
        /// </summary>
        private int IncrementPeople() {
            lock(general)
                return people = (people + 1) % connections.Length;
        }

        #endregion

    }
}
