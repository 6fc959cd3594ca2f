using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace STMG.UI.Control
{
	/// <summary>
	/// Text broken into lines: at Desired_width (font units, before the zoom), or at its own width when it
	/// is stretched. With split_letters a line may break inside a word.
	/// </summary>
	public class LongText : Label
	{
		public bool split_letters;
		string raw = "";
		int desired_width;
		float wrapped_at = -1;

		public LongText(IFont font) : base(font) { }

		public int Desired_width {
			get => desired_width;
			set {
				if(desired_width == value) return;
				desired_width = value;
				Wrap();
			}
		}

		public override string Text {
			get => raw;
			set {
				raw = value ?? "";
				Wrap();
			}
		}

		float WrapWidth() {
			if(desired_width > 0) return desired_width;
			if(horizontal_alignment == HorizontalAlignment.Stretch) return rectangle.local.width;
			return 0;
		}

		void Wrap() {
			float width = WrapWidth();
			wrapped_at = width;
			base.Text = width > 0 && Font != null ? Break(raw, width) : raw;
		}

		string Break(string text, float width) {
			var result = new System.Text.StringBuilder();
			foreach(string paragraph in text.Split('\n')) {
				if(result.Length > 0) result.Append('\n');
				string line = "";
				string[] words = split_letters ? paragraph.Select(c => c.ToString()).ToArray() : paragraph.Split(' ');
				string space = split_letters ? "" : " ";
				foreach(string word in words) {
					string attempt = line.Length == 0 ? word : line + space + word;
					if(line.Length > 0 && Font.MeasureString(attempt).X > width) {
						result.Append(line).Append('\n');
						line = word;
					} else {
						line = attempt;
					}
				}
				result.Append(line);
			}
			return result.ToString();
		}

		public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, float opacity, Vector2 offset) {
			// A stretched text breaks again once the layout has given it another width.
			if(desired_width <= 0 && horizontal_alignment == HorizontalAlignment.Stretch && rectangle.local.width != wrapped_at) Wrap();
			base.Draw(layer, opacity, offset);
		}
	}
}
