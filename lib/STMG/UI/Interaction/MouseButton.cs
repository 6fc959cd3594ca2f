namespace STMG.UI
{
	/// <summary> Mouse buttons a control answers to (a mask), and the button behind the current mouse event. </summary>
	[Flags]
	public enum MouseButton
	{
		None = 0,
		Left = 1,
		Right = 2,
		Middle = 4,
		// A fourth button that callers treat like Ctrl + left.
		Action = 8,
		LeftRight = Left | Right,
		All = Left | Right | Middle | Action,

		none = None,
		LEFT = Left, left = Left, LeftButton = Left, left_click = Left,
		RIGHT = Right, right = Right,
		MIDDLE = Middle, middle = Middle,
		Any = All,
		// Numbered as raw values: 1 left, 2 right, 3 left and right.
		Button1 = 1, Button2 = 2, Button3 = 3,
	}
}
