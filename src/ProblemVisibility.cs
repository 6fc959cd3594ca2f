namespace Sweet_Transit
{
	public enum ProblemVisibility
	{
		/// <summary>
		/// Display all problems.
		/// </summary>
		All,
		/// <summary>
		/// Display only essential problems.
		/// </summary>
		Important,
		/// <summary>
		/// Show no problems.
		/// </summary>
		Off
	}
}
