/*
 * Lets the mouse drag one control, the target, by pressing and holding another, the handle, and
 * pushes the target back inside a bounding space control. A press records where the target and the
 * mouse were. Each hold then moves the target by the mouse delta and clamps it, and size changes
 * on the target clamp it as well. The object stays reachable only through those event
 * subscriptions.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets;

internal class MoveLogic
{
    private readonly IControl control;
    private readonly IControl target;
    private readonly IControl space;
    /// <summary>
    /// Both are in unzoomed UI units: the target's local location and the mouse position at the
    /// last press or clamp.
    /// </summary>
    private Vector2 pressed_control;
    private Vector2 pressed_position;

    private MoveLogic(IControl control, IControl target, IControl space)
    {
        this.control = control;
        this.target = target;
        this.space = space;
    }

    public static void Attach(IControl control, IControl target, IControl space)
    {
        MoveLogic logic = new MoveLogic(control, target, space);
        logic.Attach();
    }

    private void Attach()
    {
        control.OnMousePress += OnMousePress;
        control.OnMouseHold += OnMouseHold;
        target.OnSizeChange += ClampToBounds;
    }

    private void OnMousePress()
    {
        pressed_control = target.Location_local;
        pressed_position = target.Ui.Mouse.Position.ToVector2() / target.Zoom;
    }

    private void OnMouseHold()
    {
        // Example: pressed at mouse (100, 50) with location (300, 200); the mouse now at (130, 40)
        // gives (330, 190).
        Vector2 _position = target.Ui.Mouse.Position.ToVector2() / target.Zoom - pressed_position + pressed_control;
        target.Location_local = _position;
        // Runs before ClampToBounds, which tests target.Location and Size rather than
        // Location_local.
        target.TryUpdateSize();
        ClampToBounds();
    }

    private void ClampToBounds()
    {
        Vector2 _position = target.Location_local;

        // Crossing the left edge switches any alignment other than Left or Middle to Left at
        // offset 0. A Left-aligned target is shifted in by the overshoot over zoom, so Location.X
        // 90, left margin 5, space X 100 and zoom 2 add 7.5. Middle stays unchanged.
        if (target.Location.X - target.Margin.left < space.Location.X)
        {
            if (target.horizontal_alignment != HorizontalAlignment.Middle && target.horizontal_alignment != HorizontalAlignment.Left)
            {
                _position.X = 0;
                target.horizontal_alignment = HorizontalAlignment.Left;
            }
            else if (target.horizontal_alignment == HorizontalAlignment.Left)
            {
                _position.X += (space.Location.X - target.Location.X + target.Margin.left) / target.Zoom;
            }
        }
        else if (target.Location.X + target.Size.X - target.Margin.right > space.Location.X + space.Size.X - space.Margin.Width)
        {
            if (target.horizontal_alignment != HorizontalAlignment.Middle && target.horizontal_alignment != HorizontalAlignment.Right)
            {
                _position.X = 0;
                target.horizontal_alignment = HorizontalAlignment.Right;
            }
            else if (target.horizontal_alignment == HorizontalAlignment.Right)
            {
                _position.X += (space.Location.X + space.Size.X - space.Margin.Width - target.Location.X - target.Size.X + target.Margin.right) / target.Zoom;
            }
        }

        // The vertical checks repeat the same pattern with Top, Bottom and the vertical margins.
        if (target.Location.Y - target.Margin.top < space.Location.Y)
        {
            if (target.vertical_alignment != VerticalAlignment.Middle && target.vertical_alignment != VerticalAlignment.Top)
            {
                _position.Y = 0;
                target.vertical_alignment = VerticalAlignment.Top;
            }
            else if (target.vertical_alignment == VerticalAlignment.Top)
            {
                _position.Y += (space.Location.Y - target.Location.Y + target.Margin.top) / target.Zoom;
            }
        }
        else if (target.Location.Y + target.Size.Y - target.Margin.bottom > space.Location.Y + space.Size.Y - space.Margin.Height)
        {
            if (target.vertical_alignment != VerticalAlignment.Middle && target.vertical_alignment != VerticalAlignment.Bottom)
            {
                _position.Y = 0;
                target.vertical_alignment = VerticalAlignment.Bottom;
            }
            else if (target.vertical_alignment == VerticalAlignment.Bottom)
            {
                _position.Y += (space.Location.Y + space.Size.Y - space.Margin.Height - target.Location.Y - target.Size.Y + target.Margin.bottom) / target.Zoom;
            }
        }

        target.Location_local = _position;
        // Re-records the press state at the clamped spot, so a continuing drag measures from here
        // and the overshoot past the edge is dropped rather than replayed on the next hold.
        OnMousePress();
    }
}
