/*
 * A selectable object that bridges can be added to and removed from.
 */
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface IBridgeHolder : ISelectable
    {
        void AddBridge(BridgeData bridge);
        void RemoveBridge(BridgeData bridge);
    }
}
