using System;

namespace Sweet_Transit.World.Pollution
{
	/// <summary>
	/// A tile that holds pollution information.
	/// </summary>
	internal struct PollutionTile
	{
		/// <summary>
		/// The amount of pollution.
		/// </summary>
		private float aog;
		/// <summary>
		/// Amount is changed only by UpdateEnd.
		/// </summary>
		public float Amount { readonly get => aog; private set => aog = value; }

		/// <summary>
		/// The change of pollution (from producers).
		/// </summary>
		public float change;

		/// <summary>
		/// The amount of pollution in buffer (from neighbours).
		/// </summary>
		public float buffer;

		/// <summary>
		/// Updates this tile.
		/// </summary>
		public void Update()
		{
			// Producer change is added to the buffer here and applied in UpdateEnd.
			buffer += change;
		}

		/// <summary>
		/// Updates the ending stage of this tile, applying buffer to amount.
		/// </summary>
		public bool UpdateEnd()
		{
			float previous = Amount;
			// Amount never goes below zero; the buffer empties every end stage.
			Amount = MathF.Max(Amount + buffer, 0);
			buffer = 0;
			// Changes of 0.01 or less count as settled, which lets the system finish.
			return MathF.Abs(previous - Amount) > 0.01f;
		}
	}
}
