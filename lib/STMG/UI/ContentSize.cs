using Microsoft.Xna.Framework;
using STVisual.Utility;

namespace STMG.UI
{
    /// <summary>
    /// A placed box: position, size, zoom and margin. The local one of a control is in its own units
    /// (before zoom), the global one in screen pixels.
    /// </summary>
    public struct ContentSize
    {
        public float x, y, width, height;
        public float zoom;
        public FloatSpace margin;

        public ContentSize(float x, float y, float width, float height, float zoom = 1f)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            this.zoom = zoom;
            margin = default;
        }

        public Vector2 Location
        {
            get => new Vector2(x, y);
            set { x = value.X; y = value.Y; }
        }

        public Vector2 Size
        {
            get => new Vector2(width, height);
            set { width = value.X; height = value.Y; }
        }

        public Vector2 Center => new Vector2(x + width / 2f, y + height / 2f);

        public void Offset(float x, float y)
        {
            this.x += x;
            this.y += y;
        }

        public bool Contains(Vector2 point) => point.X >= x && point.Y >= y && point.X < x + width && point.Y < y + height;
    }
}
