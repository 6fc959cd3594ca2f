namespace Sweet_Transit
{
	/// <summary>
	/// The top-level phase of the game.
	/// </summary>
	public enum GameState
	{
		Loading,
		EndLoad,
		Menu,
		InGame,
		NewGame,
		// Entered by no part of this game; BuildData skips its build tools in it.
		EntityEditor
	}
}
