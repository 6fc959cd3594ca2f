using Microsoft.Xna.Framework;

namespace STMG.UI.Control
{
	/// <summary>
	/// A track (the panel's sprite) with a knob placed along it by Value between MinValue and MaxValue.
	/// Pressing or dragging on it sets the value from the mouse; OnValueChange tells of such a change.
	/// </summary>
	public class Slider : Panel
	{
		// Holds what the knob shows; placed by the value.
		public ControlContainer knob;
		// The value is rounded to a multiple of this (0: not rounded).
		public float precision;

		public ControlEvent OnValueChange = new ControlEvent();

		float value;

		public Slider(ContentRectangle rectangle, Vector2 knob_size, ISpriteUI track, ISpriteUI knob_graphics = null) : base(rectangle, track) {
			button = MouseButton.Left;
			knob = new ControlContainer(new ContentRectangle(0, 0, knob_size.X, knob_size.Y) { vertical_alignment = VerticalAlignment.Center });
			if(knob_graphics != null) knob.TransferContent(new Panel(ContentRectangle.Stretched, knob_graphics) { Mouse_visible = false });
			TransferContent(knob);
		}

		public float MinValue { get; set; } = 0;
		public float MaxValue { get; set; } = 1;
		// How many stops the range has (0: any value).
		public float Steps { get; set; }

		public float Value {
			get => value;
			set => this.value = value;
		}

		float Fraction => MaxValue > MinValue ? Math.Clamp((value - MinValue) / (MaxValue - MinValue), 0, 1) : 0;

		public override IControl GetMouseTarget(Vector2 point) {
			if(!Mouse_visible || Closing) return null;
			return Contains(point) ? this : null;
		}

		// From UIHandler on press and hold: the value under the mouse.
		internal void SetFromMouse(Vector2 mouse) {
			float knob_width = knob.Size.X;
			float width = Size.X - knob_width;
			float fraction = width > 0 ? Math.Clamp((mouse.X - Location.X - knob_width / 2) / width, 0, 1) : 0;
			if(Steps > 0) fraction = MathF.Round(fraction * Steps) / Steps;
			float result = MinValue + fraction * (MaxValue - MinValue);
			if(precision > 0) result = Math.Clamp(MathF.Round(result / precision) * precision, MinValue, MaxValue);
			if(result == value) return;
			value = result;
			OnValueChange.Invoke();
		}

		protected override void ArrangeChildren() {
			// The knob moves along the track in the track's own units.
			float zoom = Zoom > 0 ? Zoom : 1;
			knob.Location_local = new Vector2(Fraction * Math.Max(0, Size.X / zoom - knob.Size_local.X), 0);
			base.ArrangeChildren();
		}

		protected override void ClearEvents() {
			base.ClearEvents();
			OnValueChange.Clear();
		}
	}
}
