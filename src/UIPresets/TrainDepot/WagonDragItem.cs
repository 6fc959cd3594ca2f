/*
 * Moves a wagon sprite that the user is dragging in the train depot UI. The constructor lifts the
 * sprite onto the global GUI layer at its current screen position. Update runs each frame and
 * returns true while the left button stays in the CLICK state. During that time it picks a target
 * stack and insertion index and eases the sprite toward the cursor. Once the button leaves that
 * state, Update attaches the sprite to the target, creating a new empty queue entry when there is
 * none, and returns false. The target stack is asked through RearrangeWagons to open a gap at Id,
 * and the stack that was left is asked to close its gap.
 */
using Microsoft.Xna.Framework;
using STMG;
using STMG.UI;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainDepot;

internal class WagonDragItem
{
    // Field
    public DepotStackItemUI Parent { get; private set; }
    public int Id { get; private set; }
    public WagonItem Item { get; private set; }
    public TrainAndRoute.WagonSprite Sprite { get; private set; }


    // Constructor
    public WagonDragItem(DepotStackItemUI parent, int id, WagonItem item, TrainAndRoute.WagonSprite sprite)
    {
        Parent = parent;
        Id = id;
        Item = item;
        Sprite = sprite;
        Detatch();
    }


    // Method
    public bool Update(TrainDepotUI user)
    {
        if (Main.mouse.left != KeyState.CLICK)
        {
            Attach(user);
            return false;
        }

        FindPos(user);
        var pos = Main.mouse.mouse_screen;
        // Centres the sprite on the cursor using its zoomed size. For example, a 64 by 32 sprite
        // at zoom 2 is offset by 64 and 32.
        pos -= Sprite.main_control.Size_local / 2 * Sprite.main_control.Zoom;
        Sprite.main_control.SetAnimation(AnimationPresets.Location(pos, 0.2f));
        return true;
    }

    // Find
    private void FindPos(TrainDepotUI user)
    {
        ContentRectangle rec = user.template.items.GetRectangleGlobal();
        // Inside the items area the code hunts for a stack under the cursor; outside it, the
        // cursor's side decides which way scroll_x moves.
        if (rec.CollisionRectangle.Intersects(Main.mouse.mouse_screen.X, Main.mouse.mouse_screen.Y))
        {
            for (int i = 0; i < user.depot_stack.Length; i++)
            {
                rec = user.depot_stack[i].Main_control.GetRectangleGlobal();

                if (rec.CollisionRectangle.Intersects(Main.mouse.mouse_screen.X, Main.mouse.mouse_screen.Y))
                {
                    // Stacks whose item cannot be removed are never chosen as a drop target.
                    if (!user.depot_stack[i].Item.can_remove)
                    {
                        continue;
                    }

                    rec = user.depot_stack[i].wagons.GetRectangleGlobal();

                    // Left of the wagon strip's right edge the cursor picks an insertion point;
                    // past that edge the view scrolls instead. At 600 per second with a 0.016
                    // second frame, scroll_x changes by 9.6.
                    if (Main.mouse.mouse_screen.X < rec.CollisionRectangle.x2)
                    {
                        SetParent(user.depot_stack[i]);
                        FindPosWithinAParent();
                        return;
                    }
                    else
                    {
                        user.ScrollHorizontal(user.scroll_x - 600 * Main.ui.Frame_time);
                        return;
                    }
                }
            }

            // Over the items area but over no stack, the wagon has no parent and Id 0, so
            // releasing it creates a new queue entry.
            SetParent(null);
            Id = 0;
        }
        else if (Main.mouse.mouse_screen.X < rec.CollisionRectangle.x1)
        {
            user.ScrollHorizontal(user.scroll_x + 600 * Main.ui.Frame_time);
        }
        else if (Main.mouse.mouse_screen.X > rec.CollisionRectangle.x2)
        {
            user.ScrollHorizontal(user.scroll_x - 600 * Main.ui.Frame_time);
        }
    }

    private void SetParent(DepotStackItemUI? parent)
    {
        // The parent never changes while the expansion tutorial runs, and re-selecting the same
        // stack does nothing.
        if (Parent == parent || Main.World.Tutorial is Sweet_Transit.World.Tutorial.ExpansionTutorialSystem)
        {
            return;
        }

        // Point.Zero asks the old stack to close the gap it opened.
        Parent?.RearrangeWagons(Point.Zero);
        Parent = parent;
    }

    private void FindPosWithinAParent()
    {
        if (Parent is null)
        {
            return;
        }

        var rec = Parent.Main_control.GetRectangleGlobal();
        if (!rec.CollisionRectangle.Intersects(Main.mouse.mouse_screen.X, Main.mouse.mouse_screen.Y))
        {
            return;
        }

        // These two steps reduce to the cursor x minus the wagon strip's x. The first sprite's
        // width is then subtracted before the loop starts.
        float diff = Main.mouse.mouse_screen.X - rec.global.x;
        diff -= Parent.wagons.Location.X - rec.global.x;
        if (Parent.wagon_sprites.Count > 0)
        {
            diff -= Parent.wagon_sprites[0].main_control.Size.X;
        }
        // Trace with the strip at x 100, three 40-wide wagons and the cursor at 150: diff is 50 -
        // 40 = 10, which is not negative at i 0. After subtracting the next width it is -30, so Id
        // becomes 1. If diff never drops below zero, Id becomes the count and the wagon is
        // appended.
        for (int i = 0; i < Parent.wagon_sprites.Count; i++)
        {
            if (diff < 0)
            {
                Id = i;
                // The point passes the gap's index and the dragged sprite's width.
                Parent.RearrangeWagons(new Point(i, (int)Sprite.main_control.Size_local.X));
                return;
            }

            if (i == Parent.wagon_sprites.Count - 1)
            {
                break;
            }

            diff -= Parent.wagon_sprites[i + 1].main_control.Size.X;
        }

        Id = Parent.wagon_sprites.Count;
        Parent.RearrangeWagons(new Point(Id, (int)Sprite.main_control.Size_local.X));
    }

    private void Detatch()
    {
        var pos = Sprite.main_control.GetRectangleGlobal().global.Location;
        // The location is read before the sprite changes parent and reapplied as an absolute
        // position, so the sprite does not jump.
        Main.ui_gui.Transfer(Sprite.main_control);
        Sprite.main_control.Absolute_position = true;
        Sprite.main_control.Location_local = pos;
    }

    private void Attach(TrainDepotUI user)
    {
        // The move animation from Update is stopped first so it cannot fight the reparenting.
        Sprite.main_control.ClearAnimation();
        var pos = Sprite.main_control.GetRectangleGlobal().global.Location;
        Sprite.main_control.Absolute_position = false;

        if (Parent is null)
        {
            // With no target stack, an empty queue item is added and the stacks are rebuilt, and
            // the newest stack becomes the parent.
            user.user.queue.Add(new TrainQueueItem(new WagonList(Array.Empty<WagonItem>())));
            user.Repopulate();

            Parent = user.depot_stack[^1];
        }

        Parent.wagons.Transfer(Sprite.main_control);
        // The shift between the old and new global positions is folded into the local location and
        // divided by zoom, keeping the sprite where it was on screen.
        pos -= Sprite.main_control.GetRectangleGlobal().global.Location;
        Sprite.main_control.Location_local = (Sprite.main_control.Location_local + pos) / Sprite.main_control.Zoom;

        Parent.AttachItem(this);
    }
}
