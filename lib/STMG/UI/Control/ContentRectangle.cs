using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// Where a control sits: its local box (own units, relative to the parent's content area), how it
    /// aligns in that area, and the global box (screen pixels) the last layout gave it.
    /// </summary>
    public struct ContentRectangle
    {
        public ContentSize local;
        public ContentSize global;
        public HorizontalAlignment horizontal_alignment;
        public VerticalAlignment vertical_alignment;
        // Placed against the screen instead of the parent's content area.
        public bool absolute_position;

        public ContentRectangle(float x, float y, float width, float height, float zoom = 1f)
        {
            local = new ContentSize(x, y, width, height, zoom);
            global = new ContentSize(x, y, width, height, zoom);
            horizontal_alignment = HorizontalAlignment.Left;
            vertical_alignment = VerticalAlignment.Top;
            absolute_position = false;
        }

        public static ContentRectangle Zero => new ContentRectangle(0, 0, 0, 0);

        public static ContentRectangle Stretched => new ContentRectangle(0, 0, 0, 0)
        {
            horizontal_alignment = HorizontalAlignment.Stretch,
            vertical_alignment = VerticalAlignment.Stretch
        };

        // The local size a stretched rectangle keeps on its axes that do not stretch.
        public Vector2 Base_size
        {
            get => local.Size;
            set => local.Size = value;
        }

        public VectorRectangle CollisionRectangle => new VectorRectangle(global.x, global.y, global.x + global.width, global.y + global.height);

        public VectorRectangle GetDrawRectangle(Vector2 offset) =>
            new VectorRectangle(global.x + offset.X, global.y + offset.Y, global.x + offset.X + global.width, global.y + offset.Y + global.height);

        /// <summary>
        /// Moves this rectangle the given part of the way to another one (0 keeps this, 1 gives the other).
        /// </summary>
        public void Interpolate(ContentRectangle to, float percent)
        {
            local = Lerp(local, to.local, percent);
            global = Lerp(global, to.global, percent);
            if (percent >= 1)
            {
                horizontal_alignment = to.horizontal_alignment;
                vertical_alignment = to.vertical_alignment;
                absolute_position = to.absolute_position;
            }
        }

        static ContentSize Lerp(ContentSize a, ContentSize b, float t) => new ContentSize(
            a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t,
            a.width + (b.width - a.width) * t, a.height + (b.height - a.height) * t,
            a.zoom + (b.zoom - a.zoom) * t) { margin = t < 1 ? a.margin : b.margin };
    }
}
