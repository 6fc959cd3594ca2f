/*
 * Selectable world object: a user to select, a settable Connects flag, a read-only
 * Needs_connection flag, and a tooltip display.
 */
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public interface ISelectable : IWorldUserInfo
    {
        WorldUser Get_select_user { get; }
        bool Connects { get; set; }
        bool Needs_connection { get; }

        void ShowTooltip();
    }
}
