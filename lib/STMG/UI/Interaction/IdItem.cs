using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace STMG.UI.Utility
{
	/// <summary> A selectable entry (dropdowns, lists): an id with its shown name. </summary>
	public class IdItem
	{
		public int id;
		public string name;
		public Color? color;
		/// <summary> The control that shows this item, set by whoever builds it. </summary>
		public IControl control;
		/// <summary> Called with the item's control to show a tooltip for it. </summary>
		public Action<IControl> tooltip;

		public IdItem(int id, string name) {
			this.id = id;
			this.name = name;
		}

		public IdItem(int id, string name, Action<IControl> tooltip) : this(id, name) {
			this.tooltip = tooltip;
		}

		public static bool Smaller(IdItem a, IdItem b) {
			return Smaller(a.name, b.name);
		}

		public static bool Smaller(string a, string b) {
			return string.Compare(a ?? "", b ?? "", StringComparison.CurrentCultureIgnoreCase) < 0;
		}
	}
}
