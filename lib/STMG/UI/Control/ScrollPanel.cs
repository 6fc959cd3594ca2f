/*
 * A scrolling container with one content control that is moved by an offset clamped between zero
 * and Max_offset and drawn inside a scissor rectangle of the panel's box. Mouse panning and
 * ScrollControl bars change Offset, whose setter does all the clamping. ArrangeChildren places
 * each thumb along its track from the current offset, then arranges the content shifted by the
 * offset and every other child in the plain box. GetScrollSize sizes thumbs from the share of
 * content in view and only when it is called, so it should follow changes to Max_offset or the
 * panel's size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// A scroll bar of a ScrollPanel: a thumb that shows and drags the offset along one direction, and
    /// optional back and forward controls that step it.
    /// </summary>
    public class ScrollControl
    {
        public enum Direction { Vertical, Horizontal }

        public readonly Direction direction;
        public readonly IControl back, forward, thumb;
        /// <summary>
        /// Distance one press of back or forward moves the offset, in content units.
        /// </summary>
        public float step;

        public ScrollControl(Direction direction, IControl back, IControl forward, IControl thumb, float step = 20)
        {
            this.direction = direction;
            this.back = back;
            this.forward = forward;
            this.thumb = thumb;
            this.step = step;
        }
    }

    /// <summary>
    /// Shows its content cut to its box and moved by an offset from 0 up to Max_offset (in the content's
    /// units), set by panning with the mouse or by its scroll controls along the edges.
    /// </summary>
    public class ScrollPanel : ControlCollection
    {
        IControl content;
        Vector2 offset, max_offset;
        readonly List<ScrollControl> scroll_controls = new List<ScrollControl>();
        Vector2 last_mouse;

        public ScrollPanel(ContentRectangle rectangle) : base(rectangle)
        {
            // Presumably the panel keeps mouse input for its own panning instead of passing it
            // through.
            mouse_pass = false;
        }

        public Vector2 Max_offset
        {
            get => max_offset;
            set
            {
                // Negative values become zero, and the Offset setter then re-clamps the current
                // offset. E.g. an offset of (0, 300) with Max_offset set to (0, 200) becomes (0,
                // 200).
                max_offset = Vector2.Max(value, Vector2.Zero);
                Offset = offset;
            }
        }

        public Vector2 Offset
        {
            get => offset;
            // Every write, including the += and -= used by the scroll controls, ends up between
            // zero and max_offset.
            set => offset = Vector2.Clamp(value, Vector2.Zero, max_offset);
        }

        public void TransferContent(IControl control)
        {
            // The previous content is closed, unless it is the same control being set again.
            if (content != null && content != control) content.Close(false);
            content = control;
            if (control == null) return;
            // A null control only clears the content; otherwise it becomes a child and is moved to
            // the bottom of the child order.
            Transfer(control);
            MoveToBottom(control);
        }

        protected internal override void RemoveChild(IControl child)
        {
            // Forgetting the removed content keeps ArrangeChildren and Draw from shifting or
            // clipping a control that is no longer a child.
            if (child == content) content = null;
            base.RemoveChild(child);
        }

        // Dragging with the panel's mouse button moves the content with the mouse.
        public void SetUpPaning()
        {
            // The press records the start point, so the first hold step moves by the distance from
            // it.
            OnMousePress += () => last_mouse = Ui?.Mouse.Position.ToVector2() ?? last_mouse;
            OnMouseHold += () =>
            {
                if (Ui == null) return;
                Vector2 mouse = Ui.Mouse.Position.ToVector2();
                // Screen movement is divided by the zoom to get content units, and subtracted so
                // the content follows the mouse. E.g. dragging 30 pixels down at zoom 2 lowers
                // offset.Y by 15. A zoom of zero or below skips the move.
                if (Zoom > 0) Offset -= (mouse - last_mouse) / Zoom;
                last_mouse = mouse;
            };
        }

        public void AddScrollControls(ScrollControl scroll)
        {
            scroll_controls.Add(scroll);
            // The bar's direction chooses which offset axis its controls change.
            bool vertical = scroll.direction == ScrollControl.Direction.Vertical;
            Vector2 axis = vertical ? Vector2.UnitY : Vector2.UnitX;
            if (scroll.back != null)
            {
                Place(scroll.back, vertical, true);
                // Each press moves one step; the Offset setter clamps at the ends.
                scroll.back.OnMousePress += () => Offset -= axis * scroll.step;
            }
            if (scroll.forward != null)
            {
                Place(scroll.forward, vertical, false);
                scroll.forward.OnMousePress += () => Offset += axis * scroll.step;
            }
            if (scroll.thumb != null)
            {
                // Placed at the track start here; ArrangeChildren then moves it along the track
                // from the offset.
                Place(scroll.thumb, vertical, true);
                scroll.thumb.OnMousePress += () => last_mouse = Ui?.Mouse.Position.ToVector2() ?? last_mouse;
                scroll.thumb.OnMouseHold += () =>
                {
                    if (Ui == null) return;
                    Vector2 mouse = Ui.Mouse.Position.ToVector2();
                    // Track is in the panel's own units, so it is multiplied by the zoom to
                    // compare with mouse pixels; free is how far the thumb can travel.
                    float track = Track(scroll) * Zoom, free = track - Along(scroll.thumb.Size, vertical);
                    // Thumb movement is scaled from free track length to the whole offset range.
                    // E.g. a 200 pixel track with a 50 pixel thumb leaves 150, so with Max_offset
                    // 600 a 15 pixel drag adds 60. With no free track nothing moves.
                    if (free > 0) Offset += axis * (Along(mouse - last_mouse, vertical) / free * Along(max_offset, vertical));
                    last_mouse = mouse;
                };
            }
        }

        void Place(IControl control, bool vertical, bool start)
        {
            // Vertical bars sit on the right edge, back at the top and forward at the bottom;
            // horizontal bars sit on the bottom edge, back on the left and forward on the right.
            control.horizontal_alignment = vertical ? HorizontalAlignment.Right : start ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            control.vertical_alignment = vertical ? start ? VerticalAlignment.Top : VerticalAlignment.Bottom : VerticalAlignment.Bottom;
            Transfer(control);
        }

        static float Along(Vector2 v, bool vertical) => vertical ? v.Y : v.X;

        // Length the thumb moves in (own units): the edge less the step controls.
        float Track(ScrollControl scroll)
        {
            bool vertical = scroll.direction == ScrollControl.Direction.Vertical;
            // The panel's local length along the bar, less back and forward at their own zoom,
            // never below zero.
            float length = Along(Size_local, vertical);
            if (scroll.back != null) length -= Along(scroll.back.Size_local * scroll.back.Zoom_local, vertical);
            if (scroll.forward != null) length -= Along(scroll.forward.Size_local * scroll.forward.Zoom_local, vertical);
            return Math.Max(0, length);
        }

        /// <summary>
        /// Sizes the thumbs to the part of the content in view: at least min_size long and at least
        /// min_share of the track.
        /// </summary>
        public void GetScrollSize(int min_size, float min_share)
        {
            foreach (ScrollControl scroll in scroll_controls)
            {
                if (scroll.thumb == null) continue;
                bool vertical = scroll.direction == ScrollControl.Direction.Vertical;
                float view = Along(Size_local, vertical), track = Track(scroll);
                // Share is the visible part of view plus hidden range, e.g. view 200 and
                // Max_offset 600 give 0.25. With nothing to show it counts as fully visible.
                float share = view + Along(max_offset, vertical) > 0 ? view / (view + Along(max_offset, vertical)) : 1;
                // The length is raised to min_size and to min_share of the track but never beyond
                // the track. E.g. a 160 track at share 0.25 gives 40, which a min_size of 24
                // leaves unchanged.
                float length = Math.Min(track, Math.Max(min_size, track * Math.Max(min_share, share)));
                Vector2 size = scroll.thumb.Size_local;
                // Only the length along the bar changes; the thumb keeps its thickness.
                scroll.thumb.Size_local = vertical ? new Vector2(size.X, length) : new Vector2(length, size.Y);
            }
        }

        protected override void ArrangeChildren()
        {
            ContentSize box = rectangle.global;
            // Thumbs are positioned before the children are arranged, so the loop below arranges
            // them at their new locations in the same pass.
            foreach (ScrollControl scroll in scroll_controls)
            {
                if (scroll.thumb == null) continue;
                bool vertical = scroll.direction == ScrollControl.Direction.Vertical;
                float start = scroll.back != null ? Along(scroll.back.Size_local * scroll.back.Zoom_local, vertical) : 0;
                float free = Track(scroll) - Along(scroll.thumb.Size_local * scroll.thumb.Zoom_local, vertical);
                float max = Along(max_offset, vertical);
                // The thumb sits after the back control, moved along the free track by offset /
                // Max_offset. E.g. free 150, offset 300 and max 600 put it 75 past the start. With
                // Max_offset zero it stays at the start.
                float at = start + (max > 0 ? Math.Max(0, free) * Along(offset, vertical) / max : 0);
                scroll.thumb.Location_local = vertical ? new Vector2(0, at) : new Vector2(at, 0);
            }
            for (int i = 0; i < children.Count; i++)
            {
                ContentSize area = box;
                if (children[i] == content)
                {
                    // Only the content is shifted; the offset is in content units, so it is scaled
                    // by the box's zoom to global coordinates.
                    area.x -= offset.X * box.zoom;
                    area.y -= offset.Y * box.zoom;
                }
                children[i].Arrange(area);
            }
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            // Base drawing is not called, so the panel clears its own dirty flag and draws its
            // children itself.
            dirty_draw = false;
            opacity *= this.opacity;
            if (opacity <= 0) return;
            ContentSize box = rectangle.global;
            for (int i = 0; i < children.Count; i++)
            {
                IControl child = children[i];
                // Children with no opacity or zoom are skipped without drawing.
                if (child.Opacity <= 0 || child.Zoom <= 0) continue;
                if (child != content) child.Draw(layer, opacity, offset);
                else
                {
                    // The clip covers the panel's box plus the draw offset, with width and height
                    // rounded up so partial pixels stay visible; each push is matched by the pop
                    // after drawing the content.
                    Scissors.Push(layer, new Rectangle((int)(box.x + offset.X), (int)(box.y + offset.Y), (int)Math.Ceiling(box.width), (int)Math.Ceiling(box.height)));
                    child.Draw(layer, opacity, offset);
                    Scissors.Pop(layer);
                }
            }
        }
    }
}
