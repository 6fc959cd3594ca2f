using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace STMG.UI.Utility
{
    /// <summary>
    /// Puts a control (menus, tooltips, windows) next to another one, or back on the screen, by moving
    /// its local location so that its box on screen lands where asked.
    /// </summary>
    public static class ControlPlacement
    {
        // Moves the control so that its global box starts at the given screen point.
        static void MoveTo(IControl control, Vector2 location)
        {
            ContentSize now = control.GetRectangleGlobal().global;
            if (now.zoom <= 0) return;
            control.Location_local += (location - now.Location) / (control.Absolute_position ? 1 : now.zoom);
            control.GetRectangleGlobal();
        }

        static ContentSize Box(IControl control) => control.GetRectangleGlobal().global;

        public static void MoveAboveMiddleControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x + (a.width - c.width) / 2f, a.y - c.height));
        }

        public static void MoveBellowMiddleControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x + (a.width - c.width) / 2f, a.y + a.height));
        }

        public static void MoveLeftMiddleControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x - c.width, a.y + (a.height - c.height) / 2f));
        }

        // Left of the anchor, reaching down from its top.
        public static void MoveLeftBellowControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x - c.width, a.y));
        }

        // Left of the anchor, reaching up from its bottom.
        public static void MoveLeftControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x - c.width, a.y + a.height - c.height));
        }

        public static void MoveRightMiddleControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x + a.width, a.y + (a.height - c.height) / 2f));
        }

        // Right of the anchor, reaching down from its top.
        public static void MoveRightBellowControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor);
            MoveTo(control, new Vector2(a.x + a.width, a.y));
        }

        // Right of the anchor, reaching up from its bottom.
        public static void MoveRightControl(IControl anchor, IControl control)
        {
            ContentSize a = Box(anchor), c = Box(control);
            MoveTo(control, new Vector2(a.x + a.width, a.y + a.height - c.height));
        }

        /// <summary>
        /// Moves the control back inside the screen (0, 0, width, height); one larger than the screen
        /// keeps its top left corner on it.
        /// </summary>
        public static void ClampToScreen(IControl control, float width, float height)
        {
            ContentSize c = Box(control);
            float x = Math.Max(0, Math.Min(c.x, width - c.width));
            float y = Math.Max(0, Math.Min(c.y, height - c.height));
            if (x != c.x || y != c.y) MoveTo(control, new Vector2(x, y));
        }
    }
}
