/*
 * A control showing one string in one font, whose local size is the unscaled measured text, so
 * scaling the text is done only through the control's zoom. Changing the font or text marks the
 * size and drawing dirty, and a real text change also raises OnTextChange. The With and Set
 * methods return the label so setup can be chained. Drawing places the text at the control's
 * global location plus the draw offset, rounded to whole pixels when snapping is on.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;

namespace STMG.UI.Control
{
    /// <summary>
    /// One text in one font. Its local size is the measured text, so the zoom is the font scale.
    /// </summary>
    public class Label : IControl
    {
        IFont font;
        /// <summary>
        /// Never null: the Text setter turns null into an empty string, so Length checks below are
        /// safe.
        /// </summary>
        string text = "";
        // The label can take the keyboard focus (UIHandler.Focus); it loses it with OnLoseFocus.
        public bool can_focus;

        /// <summary>
        /// Raised only from the Text setter, after the size and drawing have been marked dirty.
        /// </summary>
        public ControlEvent OnTextChange = new ControlEvent();
        public ControlEvent OnLoseFocus = new ControlEvent();

        public Label(IFont font) : base(ContentRectangle.Zero)
        {
            this.font = font;
        }

        public IFont Font
        {
            get => font;
            set
            {
                if (font == value) return;
                font = value;
                dirty_size = true;
                MakeDirtyDraw();
            }
        }

        public virtual string Text
        {
            get => text;
            set
            {
                // A null text is stored as an empty one, so setting null on an empty label changes
                // nothing and raises no event.
                value ??= "";
                if (text == value) return;
                text = value;
                dirty_size = true;
                MakeDirtyDraw();
                OnTextChange.Invoke();
            }
        }

        // The text size at the font's own scale.
        public Vector2 GetSizeTextAbs => font == null || text.Length == 0 ? Vector2.Zero : font.MeasureString(text);

        // The text size in the parent's units (with the label's zoom).
        public Vector2 GetSizeText => GetSizeTextAbs * Zoom_local;

        protected override void Measure()
        {
            // The unscaled size is used; the zoom is applied by the layout, not here.
            rectangle.local.Size = GetSizeTextAbs;
        }

        public Label SetColor(Color color)
        {
            Color = color;
            return this;
        }

        /// <summary>
        /// Same as SetColor.
        /// </summary>
        public Label WithColor(Color color) => SetColor(color);

        public Label WithHorizontalAlignment(HorizontalAlignment alignment)
        {
            horizontal_alignment = alignment;
            return this;
        }

        public Label WithVerticalAlignment(VerticalAlignment alignment)
        {
            vertical_alignment = alignment;
            return this;
        }

        public Label WithMargin(float margin)
        {
            // The same margin on all sides.
            Margin_local = new FloatSpace(margin);
            return this;
        }

        protected override void ClearEvents()
        {
            // The label's own events are cleared too, so handlers added to OnTextChange or
            // OnLoseFocus do not outlive the control's other events.
            base.ClearEvents();
            OnTextChange.Clear();
            OnLoseFocus.Clear();
        }

        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset)
        {
            base.Draw(layer, opacity, offset);
            opacity *= this.opacity;
            // Base drawing runs first; the text is skipped when there is nothing to draw or the
            // combined opacity is zero or below.
            if (font == null || text.Length == 0 || opacity <= 0) return;
            Vector2 position = rectangle.global.Location + offset;
            // Rounding the location avoids blurred glyphs drawn between pixels.
            if (snaps_to_pixel) position = new Vector2(MathF.Round(position.X), MathF.Round(position.Y));
            font.DrawString(layer, text, position, color * opacity, Zoom);
        }
    }
}
