namespace STMG.UI.Control
{
	public static class Hotkeys
	{
		/// <summary> Key binding ids, as the game's key list numbers them (InputKey.GetKey(int) takes them). </summary>
		public static class BType
		{
			public const int ROUTES = 17;
		}
	}
}
