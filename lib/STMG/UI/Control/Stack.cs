using Microsoft.Xna.Framework;

namespace STMG.UI.Control
{
    /// <summary>
    /// Places its children one after another, in their order, along its direction: each takes its own
    /// size with its margin, and the stack takes the size of them all (the widest one across).
    /// </summary>
    public class Stack : ControlCollection
    {
        public enum Direction
        {
            // Down from the top, up from the bottom, right from the left, left from the right. A stack set
            // Vertical lays its last child on top, as Up does: a route stop adds its header last, a tooltip
            // moves each line under its header to the start of the order, a dropdown adds its search last.
            Down, Up, Horizontal, Left,
            Vertical = Up, horizontal = Horizontal, Right = Horizontal, right = Horizontal, Leftwards = Left, Backward_X = Left,
        }

        public Direction Content_direction { get; set; } = Direction.Down;
        // Children outside the stack's box are neither drawn nor hit (long lists).
        public bool Optimized { get; set; }

        public Stack(ContentRectangle rectangle) : base(rectangle) { }

        bool Along_x => Content_direction == Direction.Horizontal || Content_direction == Direction.Left;

        protected override bool Measures_content => true;

        protected override void Measure()
        {
            float along = 0, across = 0;
            bool along_x = Along_x;
            foreach (IControl child in children)
            {
                Vector2 size = child.Size_local_total * child.Zoom_local;
                along += along_x ? size.X : size.Y;
                bool stretched = along_x ? child.vertical_alignment == VerticalAlignment.Stretch : child.horizontal_alignment == HorizontalAlignment.Stretch;
                if (!stretched) across = Math.Max(across, along_x ? size.Y : size.X);
            }
            // An axis the stack stretches on keeps the size the layout gives it.
            Vector2 own = rectangle.local.Size;
            float width = along_x ? along : across, height = along_x ? across : along;
            if (horizontal_alignment == HorizontalAlignment.Stretch || !along_x && across == 0) width = own.X;
            if (vertical_alignment == VerticalAlignment.Stretch || along_x && across == 0) height = own.Y;
            rectangle.local.Size = new Vector2(width, height);
        }

        protected override void ArrangeChildren()
        {
            ContentSize box = rectangle.global;
            float z = box.zoom;
            float cursor = 0;
            foreach (IControl child in children)
            {
                Vector2 size = child.Size_local_total * child.Zoom_local * z;
                ContentSize slot = box;
                switch (Content_direction)
                {
                    case Direction.Down:
                        slot.y = box.y + cursor;
                        slot.height = size.Y;
                        cursor += size.Y;
                        break;
                    case Direction.Up:
                        cursor += size.Y;
                        slot.y = box.y + box.height - cursor;
                        slot.height = size.Y;
                        break;
                    case Direction.Horizontal:
                        slot.x = box.x + cursor;
                        slot.width = size.X;
                        cursor += size.X;
                        break;
                    default:
                        cursor += size.X;
                        slot.x = box.x + box.width - cursor;
                        slot.width = size.X;
                        break;
                }
                child.Arrange(slot);
            }
        }

        protected override bool Shown(IControl child) => base.Shown(child) && (!Optimized || Overlaps(child));
    }
}
