/*
 * Builds a context panel for a distribution center. While the panel is open, the user's
 * connection-ghost drawers are hooked into the world selection. Both drawers are cleared when the
 * panel closes.
 */
using Microsoft.Xna.Framework.Graphics;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.Station
{
    internal class DistributionCenterContextcs : ContextTemplate
    {
        private DistributionCenterUser user;

        const int Height = 200;
        public DistributionCenterContextcs(DistributionCenterUser user)
        {
            this.user = user;
            Construct(user.entity.Translated_name, user.entity);
            AddRange(PrepareDrawRange);
            // Nulling both hooks on close stops the ghost from drawing after the panel is gone.
            Main_control.OnClose += () =>
            {
                Main.World.selected.additional_draw = null;
                Main.World.selected.additional_draw_map = null;
            };
        }

        private void PrepareDrawRange()
        {
            Main.World.selected.additional_draw = user.DrawConnectionGhost;
            Main.World.selected.additional_draw_map = user.DrawConnectionGhostMap;
        }
    }
}
