using System;

namespace Sweet_Transit.CustomGraphics.Drawing
{
	/// <summary>
	/// Some values combine others. Bridge equals UnderTrain | UnderTrainOnBridge, and TrainVertical
	/// equals Train | UnderTrain.
	/// </summary>
	[Flags]
	public enum DrawFlag : byte
	{
		None = 0b0000,
		UnderTrain = 0b0001,
		UnderTrainOnBridge = 0b0010,
		Bridge = 0b011,
		Train = 0b0100,
		TrainVertical = 0b0101,
		TrainOnBridge = 0b0110
	}

	public static class DrawFlagDistances
	{
		/// <summary>
		/// If train is covered by entity, amount of offset given to entity.
		/// </summary>
		public const float Distance_under_train = 50f;

		/// <summary>
		/// If train is covered by entity, amount of offset given to entity, when entity is above train.
		/// </summary>
		public const float Distance_under_train_above = 30f;

		/// <summary>
		/// If train is covered by bridge, amount of offset given to bridge.
		/// </summary>
		public const float Distance_train_under_bridge = 30f;

		/// <summary>
		/// If train is above by bridge, amount of offset given to train.
		/// </summary>
		public const float Distance_train_above_bridge = 80f;
	}
}
