using Microsoft.Xna.Framework;

namespace STMG.UI.Control
{
	/// <summary>
	/// A panel that is pressed: OnButtonPress comes on the release over it (or on the press with
	/// button_press_on_release off). Its content shows but does not take the mouse; a disabled
	/// button lets the mouse through to what lies under it.
	/// </summary>
	public class Button : Panel
	{
		public enum State { Idle, Hover, Pressed, Off }

		public bool button_press_on_release = true;
		// Without it OnMouseRelease comes even when the mouse was let go away from the button.
		public bool require_collision_for_mouse_release = true;

		public ControlEvent OnButtonPress = new ControlEvent();
		public ControlEvent OnEnabled = new ControlEvent();
		public ControlEvent OnDisabled = new ControlEvent();
		public ControlEvent OnStateChange = new ControlEvent();

		bool enabled = true;
		bool hover;
		bool pressed;

		public Button(ContentRectangle rectangle, ISpriteUI graphics = null) : base(rectangle, graphics) {
			button = MouseButton.Left;
		}

		public bool Enabled {
			get => enabled;
			set {
				if(enabled == value) return;
				enabled = value;
				if(!enabled) pressed = false;
				if(enabled) OnEnabled.Invoke(); else OnDisabled.Invoke();
				UpdateState();
			}
		}

		public State Current_state { get; private set; } = State.Idle;

		void UpdateState() {
			State state = !enabled ? State.Off : pressed ? State.Pressed : hover ? State.Hover : State.Idle;
			if(state == Current_state) return;
			Current_state = state;
			OnStateChange.Invoke();
		}

		public override IControl GetMouseTarget(Vector2 point) {
			if(!Mouse_visible || Closing || mouse_pass || !enabled) return null;
			return Contains(point) ? this : null;
		}

		// Called by UIHandler in place of raising the mouse events itself.
		internal void MouseEnter() {
			hover = true;
			OnMouseEnter.Invoke();
			UpdateState();
		}

		internal void MouseLeave() {
			hover = false;
			OnMouseLeave.Invoke();
			UpdateState();
		}

		internal void MousePress() {
			if(!enabled) return;
			pressed = true;
			OnMousePress.Invoke();
			UpdateState();
			if(!button_press_on_release) OnButtonPress.Invoke();
		}

		internal void MouseHold() {
			if(enabled) OnMouseHold.Invoke();
		}

		internal void MouseRelease(bool over) {
			if(!pressed) return;
			pressed = false;
			if(over || !require_collision_for_mouse_release) OnMouseRelease.Invoke();
			UpdateState();
			if(over && button_press_on_release && enabled) OnButtonPress.Invoke();
		}

		protected override void ClearEvents() {
			base.ClearEvents();
			OnButtonPress.Clear();
			OnEnabled.Clear();
			OnDisabled.Clear();
			OnStateChange.Clear();
		}
	}
}
