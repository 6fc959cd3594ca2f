using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI.Control;
using STMG.Utility;

namespace STMG.UI
{
	/// <summary> What the UI knows of the mouse this frame. </summary>
	public class UIMouse
	{
		public Point Position { get; internal set; }
		public Point Past_position { get; internal set; }
		// The button of the press, hold or release being handled (the last pressed one otherwise).
		public MouseButton Button { get; internal set; }
		// The control the mouse is on: the innermost one under it that does something with the mouse
		// (else the one hit; null: none).
		public IControl Control { get; internal set; }
		// Seconds the mouse has stood still over the same control, or over the map.
		public float Still_time { get; internal set; }
		public int Scroll_value { get; internal set; }
		public float Thumbstic_scroll { get; internal set; }
		// Seconds between the last press and the one before it.
		public float Last_pressed_time { get; internal set; }

		// Raised as the mouse comes onto a control and leaves one, before the control's own events.
		public event Action OnEnter;
		public event Action OnExit;

		internal void Enter() => OnEnter?.Invoke();
		internal void Exit() => OnExit?.Invoke();
	}

	/// <summary>
	/// The root of the UI: lays out, updates and draws the controls added to it, sends them the mouse
	/// (enter and leave down the branch under the mouse, press/hold/release to the control that takes the
	/// button, wheel, still time), keeps the keyboard focus and the typing, and the nested controls
	/// (menus, dropdowns) and tooltips that close when the mouse goes elsewhere.
	/// </summary>
	public class UIHandler
	{
		// A still mouse shows tooltips after this long.
		const float still_time = 0.2f;

		class Nested
		{
			public IControl control;
			public IControl parent;
			public bool close_on_parent_press;
			public bool close_on_press_outside;
			public bool close_on_mouse_leave;
			public Action on_close;
		}

		public IControl controls;
		public int metric_ui_sprites;
		public int metric_ui_draw_calls;

		public UIMouse Mouse { get; } = new UIMouse();
		public bool Mouse_on { get; private set; }
		public float Frame_time { get; private set; }
		public float Zoom { get; private set; } = 1;
		public IControl Focused { get; private set; }
		// Counts the frames; a control placed during one is first updated in the next (IControl.Attach).
		public int Frame { get; private set; }

		public event Action OnDrawBegin;

		readonly ControlCollection root;
		readonly InputKey keys;
		readonly DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer = new DrawBatchLayer<VertexPositionColorTexture, DrawTexture>();
		readonly DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer_multi = new DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture>();
		Point screen_size;

		InputMouse last_mouse;
		// Controls from the one under the mouse up to the root.
		List<IControl> hover = new List<IControl>();
		IControl pressed;
		MouseButton pressed_button;
		bool still_fired;
		float time_since_press = float.MaxValue;
		// The typed text last handed to a text block (InputKey.Typed of that input update).
		string typed_handed;

		readonly List<Nested> nested = new List<Nested>();
		IControl tooltip;
		IControl tooltip_parent;

		static readonly MouseButton[] buttons = { MouseButton.Left, MouseButton.Right, MouseButton.Middle };

		public UIHandler(GraphicsDevice graphics_device, InputKey keys) {
			this.keys = keys;
			root = new ControlCollection(ContentRectangle.Stretched);
			root.Ui = this;
			controls = root;
			if(graphics_device != null) screen_size = new Point(graphics_device.PresentationParameters.BackBufferWidth, graphics_device.PresentationParameters.BackBufferHeight);
		}

		public void AddControl(IControl control) {
			root.Transfer(control);
		}

		public void SetMultiTextureShader(Effect effect) {
			layer_multi.effect = effect;
		}

		public void SetZoom(float zoom) {
			Zoom = zoom;
		}

		public void SizeChange(Point size) {
			screen_size = size;
			Layout();
		}

		void Layout() {
			root.Layout(new ContentSize(0, 0, screen_size.X, screen_size.Y, Zoom));
		}

		#region Frame

		public void Update(InputMouse mouse, GameTime game_time, bool mouse_input) {
			Frame_time = (float)game_time.ElapsedGameTime.TotalSeconds;
			last_mouse = mouse;
			root.Update(Frame_time);
			Layout();
			UpdateMouse(mouse, mouse_input);
			UpdateNested();
			UpdateTooltip();
			UpdateKeys();
			Frame++;
		}

		public void UpdateMouseCollision() {
			if(last_mouse == null) return;
			IControl target = root.GetMouseTarget(last_mouse.mouse_screen);
			Mouse_on = target != null;
			SetHover(target);
		}

		public void Draw() {
			OnDrawBegin?.Invoke();
			Layout();
			IControl.Layer_multi_texture = layer_multi;
			// Each window is flushed on its own, so the multi-texture panels of one window stay under the
			// windows drawn after it.
			for(int i = 0; i < root.Count; i++) {
				IControl collection = root[i];
				if(collection.Opacity <= 0) continue;
				if(collection.Count == 0) {
					collection.Draw(layer, 1, Vector2.Zero);
					Flush();
					continue;
				}
				for(int j = 0; j < collection.Count; j++) {
					IControl window = collection[j];
					if(window == null || window.Opacity <= 0 || window.Zoom <= 0) continue;
					window.Draw(layer, collection.Opacity, Vector2.Zero);
					Flush();
				}
			}
			metric_ui_sprites = layer.metric_sprites + layer_multi.metric_sprites;
			metric_ui_draw_calls = layer.metric_draw_calls + layer_multi.metric_draw_calls;
			layer.metric_sprites = layer_multi.metric_sprites = 0;
			layer.metric_draw_calls = layer_multi.metric_draw_calls = 0;
		}

		void Flush() {
			layer_multi.Draw();
			layer_multi.Clear();
			layer.Draw();
			layer.Clear();
		}

		#endregion

		#region Mouse

		static bool Held(KeyState state) => state != KeyState.NONE && state != KeyState.RELEASED;

		static KeyState GetState(InputMouse mouse, MouseButton button) {
			switch(button) {
				case MouseButton.Left: return mouse.left;
				case MouseButton.Right: return mouse.right;
				default: return mouse.middle;
			}
		}

		void UpdateMouse(InputMouse mouse, bool mouse_input) {
			Vector2 position = mouse.mouse_screen;
			Mouse.Past_position = Mouse.Position;
			Mouse.Position = new Point((int)position.X, (int)position.Y);
			Mouse.Scroll_value = mouse_input ? mouse.scroll_wheel : 0;
			float stick = keys != null && mouse_input ? keys.Game_pad.thumb_stick_right.current.Y : 0;
			Mouse.Thumbstic_scroll = Math.Abs(stick) > 0.1f ? stick : 0;
			time_since_press += Frame_time;

			IControl target = mouse_input ? root.GetMouseTarget(position) : null;
			// A press a control took keeps the mouse on the UI till its release, though the control has
			// closed or the mouse left it: the game reads Mouse_on to keep that release off the map.
			Mouse_on = target != null || pressed != null;
			SetHover(target);

			// Counts over the map too: the game shows a hovered building's tooltip by it (UserSelection).
			if(Mouse.Position == Mouse.Past_position) {
				Mouse.Still_time += Frame_time;
			} else {
				Mouse.Still_time = 0;
			}
			if(!still_fired && target != null && Mouse.Still_time >= still_time) {
				still_fired = true;
				IControl still = Find(c => !c.OnMouseStillTime.Empty);
				still?.OnMouseStillTime.Invoke();
			}

			// Hold and release of the button that pressed a control.
			if(pressed != null) {
				KeyState state = GetState(mouse, pressed_button);
				Mouse.Button = pressed_button;
				if(Held(state)) {
					Hold(pressed, position);
				} else {
					IControl released = pressed;
					pressed = null;
					Release(released, hover.Contains(released));
				}
			}

			if(mouse_input) {
				for(int i = 0; i < buttons.Length; i++) {
					if(GetState(mouse, buttons[i]) == KeyState.PRESSED) Press(buttons[i], target, position);
				}
				if((Mouse.Scroll_value != 0 || Mouse.Thumbstic_scroll != 0) && target != null) {
					IControl wheel = Find(c => !c.OnMouseWheel.Empty);
					wheel?.OnMouseWheel.Invoke();
				}
			} else if(Array.Exists(buttons, b => GetState(mouse, b) == KeyState.PRESSED) && root.GetMouseTarget(position) == null) {
				// A press handed without mouse input where no control is, a press on the map that goes to
				// the game, closes what closes on a press outside, as a press on the UI outside it does; it
				// presses and focuses nothing.
				ClosePressedOutside(null);
			}
		}

		// The first control up the branch under the mouse that matches.
		IControl Find(Func<IControl, bool> match) {
			for(int i = 0; i < hover.Count; i++) {
				if(match(hover[i])) return hover[i];
			}
			return null;
		}

		void SetHover(IControl target) {
			if(hover.Count > 0 ? hover[0] == target : target == null) return;
			List<IControl> branch = new List<IControl>();
			for(IControl c = target; c != null && c != root; c = c.Parent) branch.Add(c);

			Mouse.Still_time = 0;
			still_fired = false;
			if(hover.Count > 0) Mouse.Exit();
			for(int i = 0; i < hover.Count; i++) {
				if(!branch.Contains(hover[i])) Leave(hover[i]);
			}
			List<IControl> old = hover;
			hover = branch;
			Mouse.Control = Find(TakesMouse) ?? target;
			if(target != null) Mouse.Enter();
			for(int i = branch.Count - 1; i >= 0; i--) {
				if(!old.Contains(branch[i])) Enter(branch[i]);
			}
		}

		static void Enter(IControl control) {
			if(control is Button b) b.MouseEnter();
			else control.OnMouseEnter.Invoke();
		}

		static void Leave(IControl control) {
			if(control is Button b) b.MouseLeave();
			else control.OnMouseLeave.Invoke();
		}

		internal static bool TakesMouse(IControl c) {
			return c is Button || c is TextBlock || c is Slider || !c.OnMouseEnter.Empty || !c.OnMouseLeave.Empty || !c.OnMousePress.Empty ||
				!c.OnMouseHold.Empty || !c.OnMouseRelease.Empty || !c.OnMouseWheel.Empty || !c.OnMouseStillTime.Empty;
		}

		// Whether a control does something with a press (the others let it go to their parents).
		static bool TakesPress(IControl control, MouseButton button) {
			if((control.button & button) == 0) return false;
			if(control is Button || control is TextBlock || control is Slider) return true;
			return !control.OnMousePress.Empty || !control.OnMouseHold.Empty || !control.OnMouseRelease.Empty;
		}

		void Press(MouseButton button, IControl target, Vector2 position) {
			Mouse.Button = button;
			Mouse.Last_pressed_time = time_since_press;
			time_since_press = 0;

			ClosePressedOutside(target);
			if(target == null) {
				Focus(null);
				return;
			}
			for(int i = 0; i < hover.Count; i++) hover[i].OnMouseActionPress.Invoke();

			// A press on a control takes the focus only onto a text block: one pressed elsewhere (a
			// dialog's button) keeps typing where it was; a press outside the controls is left to the
			// game, which drops it (GameWorld).
			IControl control = Find(c => TakesPress(c, button));
			if(control == null) return;
			if(control is TextBlock text_block) {
				if(Focused != text_block) Focus(text_block);
				else text_block.MousePress(position, keys != null && keys.Shift);
			}
			if(pressed != null) {
				// Another button was already down on a control: that press ends here.
				IControl released = pressed;
				pressed = null;
				Release(released, hover.Contains(released));
				Mouse.Button = button;
			}
			pressed = control;
			pressed_button = button;
			if(control is Button b) b.MousePress();
			else {
				if(control is Slider slider) slider.SetFromMouse(position);
				control.OnMousePress.Invoke();
			}
		}

		void Hold(IControl control, Vector2 position) {
			if(control is Button b) {
				b.MouseHold();
				return;
			}
			if(control is TextBlock text_block && Focused == text_block) text_block.MouseHold(position);
			if(control is Slider slider) slider.SetFromMouse(position);
			control.OnMouseHold.Invoke();
		}

		static void Release(IControl control, bool over) {
			if(control is Button b) b.MouseRelease(over);
			else control.OnMouseRelease.Invoke();
		}

		static bool IsInside(IControl control, IControl parent) {
			for(IControl c = control; c != null; c = c.Parent) {
				if(c == parent) return true;
			}
			return false;
		}

		#endregion

		#region Focus and keys

		public void Focus(IControl control) {
			if(Focused == control) return;
			IControl old = Focused;
			Focused = control;
			if(old is TextBlock old_block) old_block.LoseFocus();
			else if(old is Label old_label) old_label.OnLoseFocus.Invoke();
			if(control is TextBlock block) block.GetFocus();
		}

		void UpdateKeys() {
			if(Focused != null && (Focused.Ui == null || Focused.Closing)) Focus(null);
			TextBlock block = Focused as TextBlock;
			if(block == null || keys == null) return;
			// The characters typed since the last frame (with backspace, delete and enter as characters),
			// handed out once per input update: an Update run again from a handler (enter) gets none.
			string typed = ReferenceEquals(keys.Typed, typed_handed) ? "" : typed_handed = keys.Typed;
			foreach(char c in typed) {
				block.Type(c);
				// Typing may take the focus away (enter); the rest of the text goes nowhere.
				if(Focused != block) return;
			}
			block.UpdateKeys(keys);
		}

		#endregion

		#region Nested controls and tooltips

		/// <summary>
		/// Ties a control (menu, dropdown, popup) to the control it was opened from: it closes with that
		/// parent, on a press outside both (and outside what is nested in it), and, with
		/// close_on_mouse_leave, when the mouse is over neither.
		/// </summary>
		public void AddNestedControl(IControl control, IControl parent, bool close_on_parent_press = false, bool close_on_press_outside = true,
			bool close_on_mouse_leave = false, Action on_close = null, bool close_previous = true) {
			if(control == null) return;
			// A menu that closes when the mouse leaves it holds the mouse over its whole box: the mouse
			// crosses the empty parts beside its narrower rows (a tooltip menu placed beside its control)
			// to reach them, and there it is on the menu, not on what lies under it.
			if(close_on_mouse_leave) control.mouse_pass = false;
			nested.RemoveAll(n => n.control == control);
			if(close_previous) {
				foreach(Nested n in nested.ToArray()) {
					if(n.parent == parent) CloseNested(n);
				}
			}
			nested.Add(new Nested() {
				control = control, parent = parent,
				close_on_parent_press = close_on_parent_press,
				close_on_press_outside = close_on_press_outside,
				close_on_mouse_leave = close_on_mouse_leave,
				on_close = on_close
			});
		}

		void CloseNested(Nested entry) {
			if(!nested.Remove(entry)) return;
			// What was opened from inside it goes with it.
			foreach(Nested n in nested.ToArray()) {
				if(n.parent != null && IsInside(n.parent, entry.control)) CloseNested(n);
			}
			if(entry.control.Ui != null && !entry.control.Closing) entry.control.CloseWithAnimation(true);
			entry.on_close?.Invoke();
		}

		// Whether a control is inside a nested control or in anything nested from it.
		bool InNestedBranch(IControl control, Nested entry) {
			if(IsInside(control, entry.control)) return true;
			for(int i = 0; i < nested.Count; i++) {
				Nested n = nested[i];
				if(n != entry && n.parent != null && IsInside(n.parent, entry.control) && InNestedBranch(control, n)) return true;
			}
			return false;
		}

		void ClosePressedOutside(IControl target) {
			foreach(Nested n in nested.ToArray()) {
				if(!nested.Contains(n) || !n.close_on_press_outside) continue;
				if(target != null && InNestedBranch(target, n)) continue;
				if(target != null && !n.close_on_parent_press && n.parent != null && IsInside(target, n.parent)) continue;
				CloseNested(n);
			}
		}

		void UpdateNested() {
			IControl target = Mouse.Control;
			foreach(Nested n in nested.ToArray()) {
				if(!nested.Contains(n)) continue;
				if(n.control.Ui == null || n.control.Closing) {
					CloseNested(n);
				} else if(n.parent != null && (n.parent.Ui == null || n.parent.Closing)) {
					CloseNested(n);
				} else if(n.close_on_mouse_leave && (target == null || (!InNestedBranch(target, n) && (n.parent == null || !IsInside(target, n.parent))))) {
					CloseNested(n);
				}
			}
		}

		public void RemoveNestedControls(IControl control) {
			foreach(Nested n in nested.ToArray()) {
				if(n.control == control) CloseNested(n);
			}
		}

		/// <summary> Closes what was opened from the control; true if there was something. </summary>
		public bool RemoveNestedControlsByParent(IControl parent) {
			bool removed = false;
			foreach(Nested n in nested.ToArray()) {
				if(n.parent == parent && nested.Contains(n)) {
					CloseNested(n);
					removed = true;
				}
			}
			return removed;
		}

		public void ClearNestedControls() {
			foreach(Nested n in nested.ToArray()) CloseNested(n);
		}

		// Whether something was opened from the control (or the control is itself one opened).
		public bool HasNestedControl(IControl control) {
			return nested.Exists(n => (n.parent == control || n.control == control) && n.control.Ui != null && !n.control.Closing);
		}

		// Whether something was opened from inside the control.
		public bool NestedHasChild(IControl control) {
			return nested.Exists(n => n.parent != null && IsInside(n.parent, control) && n.control.Ui != null && !n.control.Closing);
		}

		/// <summary>
		/// Shows a tooltip for a control: it closes once the mouse is no longer on the control, so the
		/// mouse passes through it (one pushed back over its control onto the screen leaves the mouse on
		/// the control). A tooltip the mouse uses is opened as a nested control.
		/// </summary>
		public void SetTooltip(IControl tooltip, IControl control) {
			if(this.tooltip != null && this.tooltip != tooltip) CloseTooltip();
			tooltip.Mouse_visible = false;
			this.tooltip = tooltip;
			tooltip_parent = control;
		}

		void CloseTooltip() {
			IControl closing = tooltip;
			bool instant = tooltip_parent != null && tooltip_parent.Tag == (int)ControlTag.InstantCloseTooltip;
			tooltip = null;
			tooltip_parent = null;
			if(closing.Ui == null || closing.Closing) return;
			if(instant) closing.Close(true);
			else closing.CloseWithAnimation(true);
		}

		void UpdateTooltip() {
			if(tooltip == null) return;
			if(tooltip.Ui == null) {
				tooltip = null;
				tooltip_parent = null;
				return;
			}
			// The mouse is on the control while the control is in the hovered branch, or the control that
			// takes the mouse for it is (itself or its nearest parent that does: a progression item for
			// its icon).
			IControl owner = tooltip_parent;
			while(owner != null && !TakesMouse(owner)) owner = owner.Parent;
			if(tooltip_parent == null || tooltip_parent.Ui == null || tooltip_parent.Closing || !hover.Contains(tooltip_parent) && !hover.Contains(owner)) CloseTooltip();
		}

		#endregion

		#region Tags

		public IControl GetTagged(short tag) => GetTagged(tag, 0);
		public IControl GetTagged(Enum tag) => GetTagged(Convert.ToInt16(tag), 0);

		/// <summary>
		/// The index-th control with the tag, in the order of the tree (null: none); a closing control
		/// and what it holds are passed over, so a panel closing while its successor opens does not
		/// answer for it.
		/// </summary>
		public IControl GetTagged(short tag, int index) {
			int found = 0;
			return Search(root, tag, index, ref found);
		}

		static IControl Search(IControl control, int tag, int index, ref int found) {
			if(control == null || control.Closing) return null;
			if(control.Tag == tag) {
				if(found == index) return control;
				found++;
			}
			for(int i = 0; i < control.Count; i++) {
				IControl result = Search(control[i], tag, index, ref found);
				if(result != null) return result;
			}
			return null;
		}

		#endregion
	}
}
