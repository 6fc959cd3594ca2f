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

		// No filter: a control given none answers every button (the add-condition row).
		none = All,
		left = Left, left_click = Left,
		right = Right,
		// The drag that scrolls a list (ScrollVerticalWithMouseObject reads Right): the charts' rows,
		// a route's stops and the train spawner's items answer only it.
		middle = Right, MIDDLE = Right, LeftButton = Right,
		// The settings rows' pair: RIGHT is the click that sets a value, LEFT the drag that
		// scrolls the list.
		LEFT = Right, RIGHT = Left,
		Any = All,
		// Numbered as raw values: 1 left, 2 right, 3 left and right.
		Button1 = 1, Button2 = 2, Button3 = 3,
	}
}
