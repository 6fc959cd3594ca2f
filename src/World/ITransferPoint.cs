/*
 * ITransferPointGet lets a selectable object return a transfer point. ITransferPoint supplies the
 * people and goods transfer handlers and takes station users through AddStation and RemoveStation.
 */
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface ITransferPoint : ITransferPointGet
    {
        IPeopleTransfer People_transfer { get; }
        IGoodsTransfer Goods_transfer { get; }

        void AddStation(StationUser user);
        void RemoveStation(StationUser user);
    }

    public interface ITransferPointGet : ISelectable
    {
        ITransferPoint GetGoodsTransfer();
    }
}
