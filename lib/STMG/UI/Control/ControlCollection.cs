using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// A control holding any number of children, each placed by its own rectangle in the collection's
    /// box and drawn in order (the last one on top).
    /// </summary>
    public class ControlCollection : IControl
    {
        protected readonly List<IControl> children = new List<IControl>();
        // The children get no frame update while this is off (they still lay out and draw).
        public bool update_children = true;

        public ControlCollection(ContentRectangle rectangle) : base(rectangle)
        {
            mouse_pass = true;
        }

        public override int Count => children.Count;
        public override IControl this[int index] => index < children.Count ? children[index] : null;
        public IControl[] Items => children.ToArray();

        /// <summary>
        /// Adds a control as the last (topmost) child, taking it from any parent it had.
        /// </summary>
        public virtual void Transfer(IControl control)
        {
            if (control == null) return;
            if (control.Parent == this) children.Remove(control);
            control.Attach(this);
            children.Add(control);
            OnChildrenChange();
        }

        public void Remove(IControl control)
        {
            if (control?.Parent == this) control.Close(false);
        }

        protected internal override void RemoveChild(IControl child)
        {
            if (children.Remove(child)) OnChildrenChange();
        }

        // Called when children come or go; a control that places its children by their order
        // (a stack) lays out again.
        protected virtual void OnChildrenChange() { }

        // Closes every child at once.
        public void Clear()
        {
            foreach (IControl child in children.ToArray()) child.Close(true);
            children.Clear();
            OnChildrenChange();
        }

        // Closes every child with its close animation.
        public void ClearWithAnimation()
        {
            foreach (IControl child in children.ToArray()) child.CloseWithAnimation(true);
        }

        // Moves the child to the end of the order: drawn last, over the others.
        public void MoveToTop(IControl control)
        {
            if (control == null || !children.Remove(control)) return;
            children.Add(control);
            OnChildrenChange();
        }

        // Moves the child to the start of the order: drawn first, under the others.
        public void MoveToBottom(IControl control)
        {
            if (control == null || !children.Remove(control)) return;
            children.Insert(0, control);
            OnChildrenChange();
        }

        // Puts a child just after (over) another child.
        public override void MoveAbove(IControl control, IControl below)
        {
            if (control == null || below == null || control == below || !children.Contains(below) || !children.Remove(control)) return;
            children.Insert(children.IndexOf(below) + 1, control);
            OnChildrenChange();
        }

        public override void Close(bool destroy)
        {
            foreach (IControl child in children.ToArray()) child.CloseWithParent(destroy);
            base.Close(destroy);
        }

        public override void Update(float frame_time)
        {
            base.Update(frame_time);
            if (!update_children || Closing && Parent == null) return;
            foreach (IControl child in children.ToArray())
                if (child.Parent == this && !child.Placed_this_frame) child.Update(frame_time);
        }

        protected override void ArrangeChildren()
        {
            ContentSize area = GetContentArea();
            for (int i = 0; i < children.Count; i++) children[i].Arrange(area);
        }

        // The box the children are placed in (screen pixels, with the zoom they inherit).
        protected virtual ContentSize GetContentArea() => rectangle.global;

        public override IControl GetMouseTarget(Vector2 point)
        {
            if (!Mouse_visible || Closing) return null;
            // A plain leaf laid over its siblings (a trim image), or one of a child's own reaching out
            // of that child's box over them (a build list item's selection ring), does not hide the
            // ones below it that take the mouse; it is the target only when none of them is hit.
            IControl cover = null;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                IControl child = children[i];
                if (!Shown(child)) continue;
                IControl target = child.GetMouseTarget(point);
                if (target == null) continue;
                if (target.Count == 0 && !UIHandler.TakesMouse(target) && (target == child || !child.Contains(point)))
                {
                    cover ??= target;
                    continue;
                }
                return target;
            }
            if (cover != null) return cover;
            return !mouse_pass && Contains(point) ? this : null;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            DrawChildren(layer, opacity * this.opacity, offset);
        }

        protected void DrawChildren(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (opacity <= 0) return;
            for (int i = 0; i < children.Count; i++)
            {
                IControl child = children[i];
                if (Shown(child) && child.Opacity > 0 && child.Zoom > 0) child.Draw(layer, opacity, offset);
            }
        }

        protected virtual bool Shown(IControl child) => !child.draw_only_on_parent || Overlaps(child);

        protected bool Overlaps(IControl child)
        {
            ContentSize a = child.GetRectangle().global, b = rectangle.global;
            return a.x < b.x + b.width && a.x + a.width > b.x && a.y < b.y + b.height && a.y + a.height > b.y;
        }
    }
}
