/*
 * Internal contract for a HUD notification entry, which exposes its main control and is advanced
 * through Update.
 */
using Sweet_Transit.World;
using STMG.UI.Control;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.Input;
using Microsoft.Xna.Framework;
using STMG.Drawing;
using Sweet_Transit.Helper;

namespace Sweet_Transit.UIPresets.HudNotifications
{
    internal interface IHudNotificationItem
    {
        IControl Main_control { get; }

        void Update();
    }
}
