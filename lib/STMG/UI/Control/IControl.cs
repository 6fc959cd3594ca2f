using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// Base of every control (an abstract class despite its name). It holds the placement (local box,
    /// alignment, margin, zoom), colour and opacity, the parent link, the animation and the events, and
    /// lays itself out in the content area its parent gives it. Controls with children derive from
    /// ControlCollection or ControlContainer.
    /// </summary>
    public abstract class IControl
    {
        protected ContentRectangle rectangle;
        protected Color color = Color.White;
        protected float opacity = 1f;

        public MouseButton button = MouseButton.Left;
        // The control itself lets the mouse through (its children still take it).
        public bool mouse_pass;
        public bool snaps_to_pixel;
        // Drawn and hit only while it overlaps its parent (items of a scrolled list).
        public bool draw_only_on_parent;
        // The measured size (text, content) has to be worked out again.
        public bool dirty_size = true;
        protected bool dirty_draw = true;

        bool mouse_visible = true;
        Animation close_animation;
        bool destroy_on_close;
        bool closed;
        // The content area the parent gave at the last layout, kept to lay out again on request.
        private protected ContentSize last_area;
        private protected bool has_area;
        // The UI frame the control was placed in a UI; its parent first updates it in the frame after
        // (a popup that a release opens during the world's update does not see that release).
        int placed_frame = -1;

        /// <summary>Screen area of the UI root, handed down by UIHandler through Layout.</summary>
        public static ContentSize Screen;
        /// <summary>Layer the panels with use_multi_texture draw into while the UI draws (set by UIHandler).</summary>
        public static DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> Layer_multi_texture;

        public ControlEvent OnUpdate = new ControlEvent();
        public ControlEvent OnClose = new ControlEvent();
        public ControlEvent OnSizeChange = new ControlEvent();
        public ControlEvent OnAnimationEnd = new ControlEvent();
        public ControlEvent OnMouseEnter = new ControlEvent();
        public ControlEvent OnMouseLeave = new ControlEvent();
        public ControlEvent OnMousePress = new ControlEvent();
        public ControlEvent OnMouseRelease = new ControlEvent();
        public ControlEvent OnMouseHold = new ControlEvent();
        public ControlEvent OnMouseWheel = new ControlEvent();
        public ControlEvent OnMouseStillTime = new ControlEvent();
        // A press of the action button anywhere on the control or its children.
        public ControlEvent OnMouseActionPress = new ControlEvent();

        public IControl(ContentRectangle rectangle)
        {
            this.rectangle = rectangle;
        }

        #region Placement

        public HorizontalAlignment horizontal_alignment
        {
            get => rectangle.horizontal_alignment;
            set => rectangle.horizontal_alignment = value;
        }

        public VerticalAlignment vertical_alignment
        {
            get => rectangle.vertical_alignment;
            set => rectangle.vertical_alignment = value;
        }

        public bool Absolute_position
        {
            get => rectangle.absolute_position;
            set => rectangle.absolute_position = value;
        }

        // The zoom of the parents is not applied, only the control's own.
        public bool Absolute_zoom { get; set; }

        public Vector2 Location_local
        {
            get => rectangle.local.Location;
            set => rectangle.local.Location = value;
        }

        // Reading it measures first where the size follows what the control shows (text, sprite).
        public Vector2 Size_local
        {
            get
            {
                if (dirty_size) Remeasure();
                return rectangle.local.Size;
            }
            set => rectangle.local.Size = value;
        }

        public Vector2 Size_local_min { get; set; }
        public Vector2 Size_local_max { get; set; } = new Vector2(float.MaxValue);

        // Local size with the margin around it.
        public Vector2 Size_local_total
        {
            get
            {
                FloatSpace m = Margin_local;
                return Size_local + new Vector2(m.left + m.right, m.top + m.bottom);
            }
        }

        public float Zoom_local
        {
            get => rectangle.local.zoom;
            set => rectangle.local.zoom = value;
        }

        public FloatSpace Margin_local
        {
            get => (object)rectangle.local.margin == null ? new FloatSpace(0) : rectangle.local.margin;
            set => rectangle.local.margin = value;
        }

        // The margin in screen pixels.
        public FloatSpace Margin => Scale(Margin_local, Zoom);

        public Vector2 Location => rectangle.global.Location;
        public Vector2 Size => rectangle.global.Size;
        public float Zoom => rectangle.global.zoom;

        public ContentRectangle GetRectangle() => rectangle;

        /// <summary>
        /// The rectangle with its global part worked out now (without waiting for the next frame).
        /// </summary>
        public ContentRectangle GetRectangleGlobal()
        {
            if (Parent != null && Parent.has_area) Parent.Arrange(Parent.last_area);
            else if (has_area) Arrange(last_area);
            else if (Absolute_position) Arrange(Screen);
            return rectangle;
        }

        public void SetRectangle(ContentRectangle rectangle) => SetRectangle(rectangle, false);

        // With update the control is laid out in the new place at once.
        public void SetRectangle(ContentRectangle rectangle, bool update)
        {
            OverrideRectangle(rectangle);
            if (update && has_area) Arrange(last_area);
        }

        public void OverrideRectangle(ContentRectangle rectangle)
        {
            ContentSize global = this.rectangle.global;
            this.rectangle = rectangle;
            this.rectangle.global = global;
        }

        #endregion

        #region Look

        public virtual Color Color
        {
            get => color;
            set
            {
                color = value;
                dirty_draw = true;
            }
        }

        public virtual float Opacity
        {
            get => opacity;
            set
            {
                opacity = value;
                dirty_draw = true;
            }
        }

        public virtual bool Mouse_visible
        {
            get => mouse_visible;
            set => mouse_visible = value;
        }

        public void MakeDirtyDraw() => dirty_draw = true;

        public void ZoomFit(float size)
        {
            Vector2 s = MeasureSize();
            float max = Math.Max(s.X, s.Y);
            if (max > 0) Zoom_local = size / max;
        }

        public void ZoomFit(float width, float height)
        {
            Vector2 s = MeasureSize();
            if (s.X > 0 && s.Y > 0) Zoom_local = Math.Min(width / s.X, height / s.Y);
        }

        public void ZoomFitWidth(float width)
        {
            Vector2 s = MeasureSize();
            if (s.X > 0) Zoom_local = width / s.X;
        }

        public void ZoomFitHeight(float height)
        {
            Vector2 s = MeasureSize();
            if (s.Y > 0) Zoom_local = height / s.Y;
        }

        // Shrinks (never grows) the zoom so the control is at most width wide.
        public void ZoomFitMaxWidth(float width)
        {
            Vector2 s = MeasureSize();
            if (s.X * Zoom_local > width && s.X > 0) Zoom_local = width / s.X;
        }

        Vector2 MeasureSize()
        {
            TryUpdateSize();
            return Size_local;
        }

        #endregion

        #region Tree

        public IControl Parent { get; internal set; }

        UIHandler ui;
        public UIHandler Ui
        {
            get => ui;
            set => SetUi(value);
        }

        public bool Closing { get; protected set; }

        public int? Tag { get; private set; }

        public void SetTag(int tag) => Tag = tag;

        // Children, for controls that have them.
        public virtual int Count => 0;
        public virtual IControl this[int index] => null;

        protected internal virtual void SetUi(UIHandler ui)
        {
            this.ui = ui;
            for (int i = 0; i < Count; i++) this[i]?.SetUi(ui);
        }

        // Lets a parent take the control; a control kept by another parent is taken from it first.
        protected internal void Attach(IControl parent)
        {
            if (Parent != null && Parent != parent) Parent.RemoveChild(this);
            if (Parent != parent && parent?.Ui != null) placed_frame = parent.Ui.Frame;
            Parent = parent;
            Closing = false;
            closed = false;
            has_area = false;
            SetUi(parent?.Ui);
        }

        protected internal virtual void RemoveChild(IControl child) { }

        // Placed in its UI during the frame the UI is in, so not yet updated by its parent.
        internal bool Placed_this_frame => Ui != null && placed_frame == Ui.Frame;

        public virtual void MoveAbove(IControl control, IControl below) { }

        #endregion

        #region Animation and closing

        public Animation Current_animation { get; private set; }

        /// <summary>
        /// Runs the animation on the control. What the running animation moves and this one does not
        /// goes on from where it is (a fade-in set at creation, under a move or resize set just after).
        /// </summary>
        public void SetAnimation(Animation animation)
        {
            if (animation != null && Current_animation != null && animation != Current_animation)
                animation.Keep(Current_animation);
            Current_animation = animation;
        }

        public void SetCloseAnimation(Animation animation)
        {
            close_animation = animation;
        }

        /// <summary>
        /// Finishes the running animation at once: the control takes its end values and, unless it is
        /// closing, OnAnimationEnd runs (a build list's clicks come on, a loading ring shows).
        /// </summary>
        public void ClearAnimation()
        {
            Animation animation = Current_animation;
            Current_animation = null;
            if (animation == null) return;
            animation.Finish(this);
            if (!Closing) OnAnimationEnd.Invoke();
        }

        public void Close() => Close(true);

        /// <summary>
        /// Takes the control out of its parent at once, its children with it. With destroy its handlers go
        /// too, but for the frame update: the control can be placed again either way.
        /// </summary>
        public virtual void Close(bool destroy)
        {
            if (closed) return;
            closed = true;
            Closing = true;
            Current_animation = null;
            Parent?.RemoveChild(this);
            Parent = null;
            SetUi(null);
            OnClose.Invoke();
            if (destroy) ClearEvents();
        }

        // Closing with the parent: the control is told (OnClose, with destroy its handlers go) but stays the
        // parent's child, so the parent is placed again whole; one already closing on its own goes.
        internal void CloseWithParent(bool destroy)
        {
            if (Closing)
            {
                Close(destroy);
                return;
            }
            IControl parent = Parent;
            Parent = null;
            Close(destroy);
            Parent = parent;
            closed = Closing = false;
        }

        public void CloseWithAnimation() => CloseWithAnimation(true);

        /// <summary>
        /// Plays the close animation (if one is set) and closes when it ends; the control stops taking the
        /// mouse meanwhile.
        /// </summary>
        public void CloseWithAnimation(bool destroy)
        {
            if (Closing) return;
            if (close_animation == null || Ui == null)
            {
                Close(destroy);
                return;
            }
            Closing = true;
            destroy_on_close = destroy;
            Current_animation = close_animation;
            close_animation = null;
        }

        protected virtual void ClearEvents()
        {
            OnSizeChange.Clear();
            OnAnimationEnd.Clear();
            OnMouseEnter.Clear();
            OnMouseLeave.Clear();
            OnMousePress.Clear();
            OnMouseRelease.Clear();
            OnMouseHold.Clear();
            OnMouseWheel.Clear();
            OnMouseStillTime.Clear();
            OnMouseActionPress.Clear();
        }

        #endregion

        #region Update and layout

        /// <summary>
        /// One frame: runs the animation, then OnUpdate (UIHandler calls it on the roots; collections
        /// pass it on to their children).
        /// </summary>
        public virtual void Update(float frame_time)
        {
            if (Current_animation != null)
            {
                Animation animation = Current_animation;
                if (animation.Update(this, frame_time) && Current_animation == animation)
                {
                    Current_animation = null;
                    if (Closing)
                    {
                        Close(destroy_on_close);
                        return;
                    }
                    OnAnimationEnd.Invoke();
                }
            }
            OnUpdate.Invoke();
        }

        /// <summary>
        /// Lays a root control out over the whole screen area (x, y, width, height, zoom of the UI).
        /// </summary>
        public void Layout(ContentSize screen)
        {
            Screen = screen;
            Arrange(screen);
        }

        public void TryUpdateSize()
        {
            if (dirty_size) UpdateSize();
        }

        void Remeasure()
        {
            dirty_size = false;
            Measure();
        }

        /// <summary>
        /// Works out the measured size again (text, content) and places the control again in the area it
        /// had.
        /// </summary>
        public void UpdateSize()
        {
            Remeasure();
            if (has_area) Arrange(last_area);
            else
            {
                float zoom = (Parent != null ? Parent.Zoom : 1f) * Zoom_local;
                rectangle.global.zoom = zoom;
                if (horizontal_alignment != HorizontalAlignment.Stretch) rectangle.global.width = rectangle.local.width * zoom;
                if (vertical_alignment != VerticalAlignment.Stretch) rectangle.global.height = rectangle.local.height * zoom;
            }
        }

        // Sets the local size from what the control shows (text, content); nothing for a plain control.
        protected virtual void Measure() { }

        // The size follows the children, so it is measured again at every layout.
        protected virtual bool Measures_content => false;

        /// <summary>
        /// Places the control in the content area of its parent (screen pixels, zoom of the parent), then
        /// its children in its own content area.
        /// </summary>
        public void Arrange(ContentSize area)
        {
            last_area = area;
            has_area = true;
            if (dirty_size || Measures_content) Remeasure();
            Vector2 old_size = rectangle.global.Size;

            if (rectangle.absolute_position)
            {
                area.x = Screen.x;
                area.y = Screen.y;
                area.width = Screen.width;
                area.height = Screen.height;
            }
            float zoom = Absolute_zoom ? Zoom_local : area.zoom * Zoom_local;
            ContentSize local = rectangle.local;
            FloatSpace m = Margin_local;
            float left = m.left * zoom, right = m.right * zoom, top = m.top * zoom, bottom = m.bottom * zoom;

            // In a collection (a Grid's cell, a Stack's slot or rows placed by hand), an axis left at
            // size 0 fills what the collection gives it; in a container (a Panel) it stays 0, and so does
            // a control placed by absolute position (a tutorial arrow, a tooltip's anchor: a point). Placed by
            // hand at an offset on an axis, it is a point there (the challenge bar's star markers). A stack
            // left at 0 on an axis (its items all stretch across it, or it holds none) has no size there of
            // its own, so it fills in a container too (the city panel's inhabitant rows).
            bool fills = (Parent is ControlCollection || this is Stack) && !rectangle.absolute_position, cell = Parent is Grid || Parent is Stack;
            float width = fills && local.width == 0 && (cell || local.x == 0) ? Math.Max(0, area.width - left - right) : local.width * zoom, x;
            switch (rectangle.horizontal_alignment)
            {
                case HorizontalAlignment.Stretch:
                    width = Math.Max(0, area.width - left - right);
                    x = area.x + left;
                    rectangle.local.width = zoom > 0 ? width / zoom : 0;
                    break;
                case HorizontalAlignment.Right:
                    x = area.x + area.width - right - width;
                    break;
                case HorizontalAlignment.Center:
                    x = area.x + left + (area.width - left - right - width) / 2f;
                    break;
                default:
                    x = area.x + left;
                    break;
            }
            float height = fills && local.height == 0 && (cell || local.y == 0) ? Math.Max(0, area.height - top - bottom) : local.height * zoom, y;
            switch (rectangle.vertical_alignment)
            {
                case VerticalAlignment.Stretch:
                    height = Math.Max(0, area.height - top - bottom);
                    y = area.y + top;
                    rectangle.local.height = zoom > 0 ? height / zoom : 0;
                    break;
                case VerticalAlignment.Bottom:
                    y = area.y + area.height - bottom - height;
                    break;
                case VerticalAlignment.Center:
                    y = area.y + top + (area.height - top - bottom - height) / 2f;
                    break;
                default:
                    y = area.y + top;
                    break;
            }
            // A control with an absolute position is placed in screen pixels.
            x += local.x * (rectangle.absolute_position ? 1 : zoom);
            y += local.y * (rectangle.absolute_position ? 1 : zoom);
            if (snaps_to_pixel)
            {
                x = MathF.Round(x);
                y = MathF.Round(y);
                width = MathF.Round(width);
                height = MathF.Round(height);
            }
            rectangle.global = new ContentSize(x, y, width, height, zoom) { margin = Scale(m, zoom) };

            ArrangeChildren();

            if (rectangle.global.Size != old_size) OnSizeChange.Invoke();
        }

        // Lays out the children in the content area; nothing for a control without children.
        protected virtual void ArrangeChildren() { }

        static FloatSpace Scale(FloatSpace m, float zoom)
        {
            FloatSpace s = new FloatSpace(0);
            s.left = m.left * zoom;
            s.top = m.top * zoom;
            s.right = m.right * zoom;
            s.bottom = m.bottom * zoom;
            return s;
        }

        #endregion

        #region Mouse and drawing

        /// <summary>
        /// The control under the point that takes the mouse: the topmost child that does, else this control
        /// (null where none does). A closing or mouse-invisible control hides its whole branch.
        /// </summary>
        public virtual IControl GetMouseTarget(Vector2 point)
        {
            if (!Mouse_visible || Closing || mouse_pass) return null;
            return rectangle.global.Contains(point) ? this : null;
        }

        public bool Contains(Vector2 point) => rectangle.global.Contains(point);

        /// <summary>
        /// Draws the control: opacity is the product of the parents' opacities (the control multiplies its
        /// own), offset is added to the global position (scrolling, render targets).
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            dirty_draw = false;
        }

        #endregion
    }
}
