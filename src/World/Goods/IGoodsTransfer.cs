/*
 * Contract for moving goods to or from a container collection or a train container. Every call
 * takes an amount and returns a bool.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.World.Goods
{
    public interface IGoodsTransfer
    {
        bool Receive(ContainerCollection from, int amount, TransferSettings settings);
        bool Provide(ContainerCollection to, int amount, TransferSettings settings);
        /// <summary>
        /// The train overloads take a TrainNavigation and an optional GoodsStatsCollection, which
        /// defaults to null.
        /// </summary>
        bool Receive(ContainerTrain from, int amount, TrainNavigation navigation, GoodsStatsCollection? stats = null);
        bool Provide(ContainerTrain to, int amount, TrainNavigation navigation, GoodsStatsCollection? stats = null);
    }
}
