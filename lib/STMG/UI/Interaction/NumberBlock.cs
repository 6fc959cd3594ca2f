/*
 * Restricts a text block to number characters and reads its text back as a clamped number. Accepts
 * allows digits, one leading minus only when min is below zero, and one decimal mark unless
 * use_int is set.
 */
using System.Globalization;
using STMG.Drawing;

namespace STMG.UI.Control
{
	/// <summary> A text block that takes only a number; GetFloat/GetInt read it back within min and max. </summary>
	public class NumberBlock : TextBlock
	{
		public float min = float.MinValue;
		public float max = float.MaxValue;
		public bool use_int;

		public NumberBlock(IFont font) : base(font) { }

		protected override bool Accepts(char c, string text, int position) {
			if(char.IsDigit(c)) return true;
			if(c == '-') return position == 0 && min < 0 && !text.Contains('-');
			if(c == '.' || c == ',') return !use_int && !text.Contains('.') && !text.Contains(',');
			return false;
		}

		public float GetFloat() {
			float value;
			// Text that does not parse, such as empty text or a lone "-", counts as 0 before
			// clamping, so with min 5 it reads 5.
			if(!float.TryParse(Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) value = 0;
			value = Math.Clamp(value, min, max);
			return use_int ? MathF.Round(value) : value;
		}

		public int GetInt() {
			return (int)Math.Clamp(MathF.Round(GetFloat()), int.MinValue, int.MaxValue);
		}
	}
}
