/*
 * A transfer point that holds warehouse expansions. It offers a read-only list of them, a way to
 * add an expansion from build settings, Invalidate, and hooks for connections on build and on
 * removal.
 */
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;

namespace Sweet_Transit.World.User
{
    public interface IWarehouseExpansionHolder : ITransferPoint
    {
        GrowArrayRead<WarehouseExpansionUser> Expansions { get; }

        void AddExpansionBuilding(BuildItemSettings settings);

        void Invalidate();

        void ConnectionsOnBuild();
        void ConnectionsOnRemove();
    }
}
