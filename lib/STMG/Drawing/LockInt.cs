namespace STMG.Drawing
{
	/// <summary>
	/// An object to lock on (BuildData.update_lock).
	/// </summary>
	public sealed class LockInt
	{
	}
}
