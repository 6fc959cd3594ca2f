using STMG.UI.Control;

namespace STMG.UI.Utility
{
	/// <summary> One entry of a context menu: its text and what it does with the menu row it was picked from. </summary>
	public class MenuItem
	{
		public Action<IControl> action;
		public string name;

		public MenuItem(Action<IControl> action, string name) {
			this.action = action;
			this.name = name;
		}
	}

	public class MenuIconItem : MenuItem
	{
		public ISpriteUI icon;

		public MenuIconItem(Action<IControl> action, string name, ISpriteUI icon) : base(action, name) {
			this.icon = icon;
		}
	}
}
