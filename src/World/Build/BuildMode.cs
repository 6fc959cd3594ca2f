/*
 * Base for build modes: it holds the shared BuildData and the last cursor position, and gives
 * default behaviour for subclasses to override. NeedsUpdate reports a change when the clamped
 * mouse position differs from last_position, so a mode recomputes only on cursor movement.
 * Invalidate forces a recompute.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
	public abstract class BuildMode : IBuildMode
	{
		protected BuildData build_data;
		protected Vector3 last_position;

		public BuildData Build_data { get { return build_data; } }
		public abstract EntityWithIcon Entity { get; }
		public virtual bool Needs_validation { get { return false; } }
		public virtual bool Record_history { get { return true; } }
		/// <summary>
		/// Reflects RemovealValidationUI.in_progress, independent of any instance's Record_history.
		/// </summary>
		public static bool Record { get { return RemovealValidationUI.in_progress; } }

		public BuildMode(BuildData build_data)
		{
			this.build_data = build_data;
			if (build_data != null)
			{
				// build_data may be null; when it is given, its entity is cleared.
				build_data.entity = null;
			}
		}

		public abstract void Update();

		public virtual bool NeedsUpdate()
		{
			return last_position != Main.mouse.mouse_world_clamped;
		}

		public virtual void Invalidate()
		{
			// Zeroing makes NeedsUpdate true unless the mouse sits exactly at the origin.
			last_position = Vector3.Zero;
		}

		public virtual void ValidateItems() { }

		/// <summary>
		/// Destroys the world objects listed for removal; marked invalid ones stay. Costs are
		/// charged by BuildData, not here.
		/// </summary>
		public virtual void Apply()
		{
			var items = build_data.Remove_items;
			for (int i = 0; i < items.Count; i++)
				if (items[i].world_user != null && !items[i].invalid)
					items[i].world_user.Destroy();
		}
	}
}
