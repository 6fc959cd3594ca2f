using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;

using Vector3 = Microsoft.Xna.Framework.Vector3;


namespace Sweet_Transit.World.User
{
	/// <summary>
	/// Describes a position in the rails system.
	/// </summary>
	public struct RailPosition
	{
		/// <summary>
		/// Rail connection.
		/// </summary>
		public RailsConnection target;
		/// <summary>
		/// Value between 0, and target.Parent.Total_distance.
		/// </summary>
		public float point;

		/// <summary>
		/// point is a distance along the track, between 0 and target.Parent.Total_distance, not a
		/// fraction.
		/// </summary>
		public RailPosition(float point, RailsConnection target)
		{
			this.point = point;
			this.target = target;
		}
		/// <summary>
		/// Gets world position
		/// </summary>
		/// <returns>A world position.</returns>
		public Vector3 GetPosition()
		{
			// Converts the distance to the 0..1 fraction that GetRailPosition expects. For
			// example, 0.5 on a length of 2 gives 0.25.
			return target.Parent.GetRailPosition(point / target.Parent.Total_distance);
		}
		/// <summary>
		/// Moves point over the rail tiles by a specified amount.
		/// </summary>
		/// <param name="distance">Amount to move by.</param>
		/// <returns>New position.</returns>
		public RailPosition MoveTo(float distance, WagonWheel wheel)
		{
			return RailsUtility.GetRailPosition(target.Parent, this, distance, wheel);
		}
		public int GetDirection(SpriteEntity sprite, WagonWheel wheel)
		{
			// The heading comes from a point 0.02 ahead. The angle fraction times the sprite's
			// direction count is rounded to the nearest frame.
			return (int)(UserBase.GetAngle(MoveTo(0.02f, wheel).GetPosition(), GetPosition()) * sprite.Sprite.Total_directions + 0.5f);
		}
		/// <summary>
		/// Gets pitch angle.
		/// </summary>
		/// <param name="sprite">Wheel prefab sprite.</param>
		/// <param name="distance">Distance to move by.</param>
		/// <returns>Pitch angle, or -1 if doesn't need to pitch.</returns>
		public int GetPitchAngle(SpriteEntity sprite, float distance)
		{
			Vector3 pos_now = GetPosition();
			Vector3 pos_next = MoveTo(distance, null).GetPosition();
			if (!WagonWheel.NeedsVertical(sprite, pos_now, pos_next, out int angle))
				return -1;
			return angle;
		}
	}
}
