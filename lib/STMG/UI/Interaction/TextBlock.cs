using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.Drawing;
using STVisual.Utility;

namespace STMG.UI.Control
{
	/// <summary>
	/// A label the player types into while it has the focus (UIHandler.Focus, or a press on it). It keeps
	/// a caret and a selection; OnTypedTextChange comes only for changes made by typing.
	/// </summary>
	public class TextBlock : Label
	{
		public int character_limit = int.MaxValue;
		public ControlGraphics selection;
		public ControlGraphics blinker;
		public Color Selection_color { get; set; } = Color.White;

		public ControlEvent OnTypedTextChange = new ControlEvent();
		public ControlEvent OnEnterPressed = new ControlEvent();
		public ControlEvent OnGetFocus = new ControlEvent();
		public ControlEvent OnUiAttach = new ControlEvent();

		// Caret position and the other end of the selection (equal: nothing selected).
		int caret;
		int anchor;
		float blink_time;
		internal bool focused;
		// Whether the mouse places the caret: not while the press that gave the focus is held, so the
		// whole text it selected stays selected and typing replaces it.
		bool placing;

		public TextBlock(IFont font) : base(font) {
			button = MouseButton.Left;
		}

		public override string Text {
			get => base.Text;
			set {
				base.Text = value;
				int length = base.Text.Length;
				caret = Math.Min(caret, length);
				anchor = Math.Min(anchor, length);
			}
		}

		/// <summary> Puts the caret at the given place, with nothing selected. </summary>
		public void SelectText(int position) {
			caret = anchor = Math.Clamp(position, 0, Text.Length);
			blink_time = 0;
		}

		void SelectAll() {
			anchor = 0;
			caret = Text.Length;
		}

		protected internal override void SetUi(UIHandler ui) {
			bool attach = Ui == null && ui != null;
			base.SetUi(ui);
			if(attach) OnUiAttach.Invoke();
		}

		protected override void Measure() {
			base.Measure();
			// An empty block keeps the height of a line so it can still be seen and pressed.
			if(Font != null && rectangle.local.height <= 0) rectangle.local.height = Font.MeasureString("A").Y;
		}

		internal void GetFocus() {
			focused = true;
			placing = false;
			blink_time = 0;
			SelectAll();
			OnGetFocus.Invoke();
		}

		internal void LoseFocus() {
			focused = false;
			anchor = caret;
			OnLoseFocus.Invoke();
		}

		// The text grown by its margin takes the mouse, within the area its parent gives it: a large
		// margin (the save name, a search box) lets a press anywhere in the field give the focus.
		public override IControl GetMouseTarget(Vector2 point) {
			if(!Mouse_visible || Closing || mouse_pass) return null;
			FloatSpace m = Margin;
			Vector2 location = Location, size = Size;
			bool inside = point.X >= location.X - m.left && point.Y >= location.Y - m.top &&
				point.X < location.X + size.X + m.right && point.Y < location.Y + size.Y + m.bottom;
			return Contains(point) || (inside && has_area && last_area.Contains(point)) ? this : null;
		}

		// Which character boundary a screen x is nearest to.
		int GetIndexAt(float x) {
			string text = Text;
			if(Font == null || text.Length == 0) return 0;
			float local = (x - Location.X) / Math.Max(Zoom, 0.0001f);
			float last = 0;
			for(int i = 1; i <= text.Length; i++) {
				float width = Font.MeasureString(text.Substring(0, i)).X;
				if(local < (last + width) / 2) return i - 1;
				last = width;
			}
			return text.Length;
		}

		internal void MousePress(Vector2 mouse, bool extend) {
			placing = true;
			caret = GetIndexAt(mouse.X);
			if(!extend) anchor = caret;
			blink_time = 0;
		}

		internal void MouseHold(Vector2 mouse) {
			if(placing) caret = GetIndexAt(mouse.X);
		}

		/// <summary> Whether a typed character is taken (a number block takes only a number's). </summary>
		protected virtual bool Accepts(char c, string text, int position) => !char.IsControl(c);

		void ReplaceSelection(string insert) {
			int from = Math.Min(caret, anchor), to = Math.Max(caret, anchor);
			string text = Text;
			string result = text.Substring(0, from) + insert + text.Substring(to);
			caret = anchor = from + insert.Length;
			if(result == text) return;
			Text = result;
			OnTypedTextChange.Invoke();
		}

		internal void Type(char c) {
			blink_time = 0;
			switch(c) {
				case '\b':
					if(caret == anchor && caret > 0) anchor = caret - 1;
					ReplaceSelection("");
					return;
				case (char)127:
					if(caret == anchor && caret < Text.Length) anchor = caret + 1;
					ReplaceSelection("");
					return;
				case '\r':
				case '\n':
					// Enter ends the editing (the route name step waits for it); a handler may take the
					// focus back (console).
					Ui.Focus(null);
					OnEnterPressed.Invoke();
					return;
			}
			int from = Math.Min(caret, anchor), to = Math.Max(caret, anchor);
			if(Text.Length - (to - from) >= character_limit) return;
			if(!Accepts(c, Text, from)) return;
			ReplaceSelection(c.ToString());
		}

		/// <summary> Caret keys of a frame while the block has the focus. </summary>
		internal void UpdateKeys(STMG.Utility.InputKey keys) {
			bool shift = keys.Shift;
			int length = Text.Length;
			int moved = -1;
			if(keys.GetKey(Keys.Left, STMG.Utility.KeyState.PRESSED)) moved = Math.Max(caret - 1, 0);
			else if(keys.GetKey(Keys.Right, STMG.Utility.KeyState.PRESSED)) moved = Math.Min(caret + 1, length);
			else if(keys.GetKey(Keys.Home, STMG.Utility.KeyState.PRESSED)) moved = 0;
			else if(keys.GetKey(Keys.End, STMG.Utility.KeyState.PRESSED)) moved = length;
			else if(keys.Ctrl && keys.GetKey(Keys.A, STMG.Utility.KeyState.PRESSED)) SelectAll();
			if(moved < 0) return;
			if(!shift && caret != anchor) moved = moved < caret ? Math.Min(caret, anchor) : Math.Max(caret, anchor);
			caret = moved;
			if(!shift) anchor = caret;
			blink_time = 0;
		}

		public override void Update(float frame_time) {
			blink_time += frame_time;
			base.Update(frame_time);
		}

		public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset) {
			base.Draw(layer, opacity, offset);
			opacity *= this.opacity;
			if(!focused || Font == null || opacity <= 0) return;
			string text = Text;
			float zoom = Zoom;
			Vector2 position = Location + offset;
			float height = Font.MeasureString("A").Y * zoom;
			int from = Math.Min(caret, anchor), to = Math.Max(caret, anchor);
			if(from != to && selection?.sprite != null) {
				float x1 = Font.MeasureString(text.Substring(0, from)).X * zoom;
				float x2 = Font.MeasureString(text.Substring(0, to)).X * zoom;
				selection.sprite.Draw(layer, new VectorRectangle(position.X + x1, position.Y, position.X + x2, position.Y + height), selection.color * opacity, zoom);
				Font.DrawString(layer, text.Substring(from, to - from), position + new Vector2(x1, 0), Selection_color * opacity, zoom);
			}
			// The caret shows for half of each second.
			if(blinker?.sprite != null && blink_time % 1f < 0.5f) {
				float x = position.X + Font.MeasureString(text.Substring(0, caret)).X * zoom;
				blinker.sprite.Draw(layer, new VectorRectangle(x, position.Y, x + Math.Max(1, 2 * zoom), position.Y + height), blinker.color * opacity, zoom);
			}
		}

		protected override void ClearEvents() {
			base.ClearEvents();
			OnTypedTextChange.Clear();
			OnEnterPressed.Clear();
			OnGetFocus.Clear();
			OnUiAttach.Clear();
		}
	}
}
