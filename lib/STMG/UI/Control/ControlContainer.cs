using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
    /// <summary>
    /// A control holding one content control, placed in the container's box (less the padding).
    /// With Use_scissors the content is cut to the box.
    /// </summary>
    public class ControlContainer : IControl
    {
        IControl content;

        public ControlContainer(ContentRectangle rectangle) : base(rectangle)
        {
            mouse_pass = true;
        }

        public IControl Content => content;
        public bool Use_scissors { get; set; }
        public STVisual.Utility.FloatSpace Padding_local { get; set; }

        public override int Count => content == null ? 0 : 1;
        public override IControl this[int index] => index == 0 ? content : null;

        /// <summary>
        /// Sets the content; a content that was there before is closed.
        /// </summary>
        public void TransferContent(IControl control)
        {
            if (control == content) return;
            IControl old = content;
            content = null;
            old?.Close(false);
            if (control == null) return;
            control.Attach(this);
            content = control;
        }

        public void CloseContent()
        {
            IControl old = content;
            content = null;
            old?.Close(true);
        }

        protected internal override void RemoveChild(IControl child)
        {
            if (child == content) content = null;
        }

        public override void Close(bool destroy)
        {
            content?.CloseWithParent(destroy);
            base.Close(destroy);
        }

        public override void Update(float frame_time)
        {
            base.Update(frame_time);
            if (content != null && content.Parent == this && !content.Placed_this_frame) content.Update(frame_time);
        }

        protected override void ArrangeChildren()
        {
            if (content == null) return;
            ContentSize area = rectangle.global;
            if ((object)Padding_local != null)
            {
                float z = area.zoom;
                area.x += Padding_local.left * z;
                area.y += Padding_local.top * z;
                area.width = Math.Max(0, area.width - (Padding_local.left + Padding_local.right) * z);
                area.height = Math.Max(0, area.height - (Padding_local.top + Padding_local.bottom) * z);
            }
            content.Arrange(area);
        }

        public override IControl GetMouseTarget(Vector2 point)
        {
            if (!Mouse_visible || Closing) return null;
            if (content != null && (!Use_scissors || Contains(point)))
            {
                IControl target = content.GetMouseTarget(point);
                if (target != null) return target;
            }
            // Where no content is hit, the container is the target when it stops the mouse (mouse_pass
            // off) or takes it through its own events (a progression tree item, the console's header);
            // one that does neither lets the mouse through to what lies below it.
            return (!mouse_pass || UIHandler.TakesMouse(this)) && Contains(point) ? this : null;
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            DrawContent(layer, opacity * this.opacity, offset);
        }

        protected void DrawContent(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            if (content == null || opacity <= 0 || content.Opacity <= 0 || content.Zoom <= 0) return;
            if (!Use_scissors)
            {
                content.Draw(layer, opacity, offset);
                return;
            }
            ContentSize box = rectangle.global;
            Scissors.Push(layer, new Rectangle((int)(box.x + offset.X), (int)(box.y + offset.Y), (int)Math.Ceiling(box.width), (int)Math.Ceiling(box.height)));
            content.Draw(layer, opacity, offset);
            Scissors.Pop(layer);
        }
    }
}
