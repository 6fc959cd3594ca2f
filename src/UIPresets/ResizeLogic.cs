/*
 * Lets one control act as a drag handle that resizes another control along a single edge. A static
 * Attach method builds an instance that holds the handle and the target. It then subscribes the
 * instance's handlers to the handle's mouse events, and those subscriptions are the only thing
 * that keeps the instance alive. A press records the mouse position in the target's zoom-divided
 * units. Each hold frame then applies the movement since that position to the target's size,
 * within its min and max, and records the position again, so every frame applies only the new
 * movement.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets
{
    /// <summary>
    /// The constructor is private, so instances exist only through the static Attach methods, and
    /// those return nothing that would let a caller unsubscribe the handlers.
    /// </summary>
    public class ResizeLogic //A control class for controls which can be resized by clicking and moving at their edges.
    {
        /// <summary>
        /// Control whose press, hold and release events are subscribed; it receives the input but
        /// is not resized itself.
        /// </summary>
        private IControl control;
        /// <summary>
        /// Control whose Size_local and Location_local are changed by the hold handlers.
        /// </summary>
        private IControl target;
        /// <summary>
        /// Last recorded mouse position divided by target.Zoom, so deltas are in the target's local
        /// units, matching Size_local.
        /// </summary>
        private Vector2 pressed_position;

        private ResizeLogic(IControl control, IControl target)
        {
            this.control = control;
            this.target = target;
        }

        public static void AttachRight(IControl control, IControl target, Action on_start, Action on_end)
        {
            ResizeLogic logic = new ResizeLogic(control, target);
            logic.AttachRight(on_start, on_end);
        }

        public static void AttachLeft(IControl control, IControl target, Action on_start, Action on_end)
        {
            ResizeLogic logic = new ResizeLogic(control, target);
            logic.AttachLeft(on_start, on_end);
        }

        public static void AttachBottom(IControl control, IControl target, Action on_start, Action on_end)
        {
            ResizeLogic logic = new ResizeLogic(control, target);
            logic.AttachBottom(on_start, on_end);
        }

        public static void AttachTop(IControl control, IControl target, Action on_start, Action on_end)
        {
            ResizeLogic logic = new ResizeLogic(control, target);
            logic.AttachTop(on_start, on_end);
        }

        /// <summary>
        /// Also subscribed to OnMouseHold after the resize handler, where it acts as the reset that
        /// makes the next frame's delta relative to this frame.
        /// </summary>
        private void OnMousePress()
        {
            this.pressed_position = target.Ui.Mouse.Position.ToVector2() / target.Zoom;
        }

        /// <summary>
        /// The other three instance Attach methods follow the same pattern and differ only in the
        /// hold handler.
        /// </summary>
        private void AttachRight(Action on_start, Action on_end)
        {
            control.OnMousePress += OnMousePress;
            if (on_start != null) control.OnMousePress += on_start;
            // Order matters: the resize handler must be subscribed before the position reset,
            // otherwise each frame would reset first and measure a zero delta. on_start runs after
            // the first recording on press, and on_end runs on release.
            control.OnMouseHold += ControlRight;
            control.OnMouseHold += OnMousePress;
            if (on_end != null) control.OnMouseRelease += on_end;
        }

        private void AttachLeft(Action on_start, Action on_end)
        {
            control.OnMousePress += OnMousePress;
            if (on_start != null) control.OnMousePress += on_start;
            control.OnMouseHold += ControlLeft;
            control.OnMouseHold += OnMousePress;
            if (on_end != null) control.OnMouseRelease += on_end;
        }

        private void AttachBottom(Action on_start, Action on_end)
        {
            control.OnMousePress += OnMousePress;
            if (on_start != null) control.OnMousePress += on_start;
            control.OnMouseHold += ControlBottom;
            control.OnMouseHold += OnMousePress;
            if (on_end != null) control.OnMouseRelease += on_end;
        }

        private void AttachTop(Action on_start, Action on_end)
        {
            control.OnMousePress += OnMousePress;
            if (on_start != null) control.OnMousePress += on_start;
            control.OnMouseHold += ControlTop;
            control.OnMouseHold += OnMousePress;
            if (on_end != null) control.OnMouseRelease += on_end;
        }

        private void ControlRight()
        {
            // Worked example: with Zoom 2, a press at screen X 300 and a hold frame at 340 give
            // 170 - 150 = 20 units wider.
            float delta_x = (target.Ui.Mouse.Position.ToVector2().X / target.Zoom) - pressed_position.X;

            // Clamp so the new width stays within Size_local_min.X and Size_local_max.X; e.g.
            // width 200, min 100 and a delta of -150 becomes -100, leaving the width exactly 100.
            if (target.Size_local.X + delta_x < target.Size_local_min.X)
                delta_x = target.Size_local_min.X - target.Size_local.X;
            else if (target.Size_local.X + delta_x > target.Size_local_max.X)
                delta_x = target.Size_local_max.X - target.Size_local.X;

            target.Size_local = new Vector2(target.Size_local.X + delta_x, target.Size_local.Y);

            // Location shifts by the full delta for Right alignment and by half of it for Middle;
            // other alignments keep their location.
            if (target.horizontal_alignment == HorizontalAlignment.Right)
                target.Location_local = new Vector2(target.Location_local.X + delta_x, target.Location_local.Y);
            else if (target.horizontal_alignment == HorizontalAlignment.Middle)
                target.Location_local = new Vector2(target.Location_local.X + delta_x / 2, target.Location_local.Y);
        }

        private void ControlLeft()
        {
            // Mouse movement to the right gives a positive delta, which narrows the target because
            // the left edge is being dragged.
            float delta_x = (target.Ui.Mouse.Position.ToVector2().X / target.Zoom) - pressed_position.X;

            // Mirrored clamp: width 200, min 100 and a delta of 150 becomes 100, leaving the width
            // at 100; a negative delta widens the target up to Size_local_max.X.
            if (target.Size_local.X - delta_x < target.Size_local_min.X)
                delta_x = target.Size_local.X - target.Size_local_min.X;
            else if (target.Size_local.X - delta_x > target.Size_local_max.X)
                delta_x = target.Size_local.X - target.Size_local_max.X;

            target.Size_local = new Vector2(target.Size_local.X - delta_x, target.Size_local.Y);

            // Here Left alignment takes the full delta and Middle takes half; other alignments
            // keep their location.
            if (target.horizontal_alignment == HorizontalAlignment.Left)
                target.Location_local = new Vector2(target.Location_local.X + delta_x, target.Location_local.Y);
            else if (target.horizontal_alignment == HorizontalAlignment.Middle)
                target.Location_local = new Vector2(target.Location_local.X + delta_x / 2, target.Location_local.Y);
        }

        private void ControlBottom()
        {
            // Same as ControlRight on the Y axis: moving the mouse down gives a positive delta and
            // a taller target, clamped to the min and max height.
            float delta_y = (target.Ui.Mouse.Position.ToVector2().Y / target.Zoom) - pressed_position.Y;

            if (target.Size_local.Y + delta_y < target.Size_local_min.Y)
                delta_y = target.Size_local_min.Y - target.Size_local.Y;
            else if (target.Size_local.Y + delta_y > target.Size_local_max.Y)
                delta_y = target.Size_local_max.Y - target.Size_local.Y;

            target.Size_local = new Vector2(target.Size_local.X, target.Size_local.Y + delta_y);

            if (target.vertical_alignment == VerticalAlignment.Bottom)
                target.Location_local = new Vector2(target.Location_local.X, target.Location_local.Y + delta_y);
            else if (target.vertical_alignment == VerticalAlignment.Middle)
                target.Location_local = new Vector2(target.Location_local.X, target.Location_local.Y + delta_y / 2);
        }

        private void ControlTop()
        {
            // Moving the mouse up gives a negative delta, which increases the height because the
            // top edge is dragged; clamping mirrors ControlLeft.
            float delta_y = (target.Ui.Mouse.Position.ToVector2().Y / target.Zoom) - pressed_position.Y;

            if (target.Size_local.Y - delta_y < target.Size_local_min.Y)
                delta_y = target.Size_local.Y - target.Size_local_min.Y;
            else if (target.Size_local.Y - delta_y > target.Size_local_max.Y)
                delta_y = target.Size_local.Y - target.Size_local_max.Y;

            target.Size_local = new Vector2(target.Size_local.X, target.Size_local.Y - delta_y);

            // Top alignment shifts by the full delta and Middle by half.
            if (target.vertical_alignment == VerticalAlignment.Top)
                target.Location_local = new Vector2(target.Location_local.X, target.Location_local.Y + delta_y);
            else if (target.vertical_alignment == VerticalAlignment.Middle)
                target.Location_local = new Vector2(target.Location_local.X, target.Location_local.Y + delta_y / 2);
        }
    }
}
