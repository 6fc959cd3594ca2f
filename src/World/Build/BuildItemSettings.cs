/*
 * Describes one planned build or removal: the entity to place, where and how to place it, the
 * world object and tile it refers to, and screen data for draw ordering. Being a struct, it is
 * copied on assignment, so entries are changed through array indexing or a backing array.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
	public struct BuildItemSettings
	{
		public bool invalid;
		public bool dummy;
		public EntityWithCost entity;
		public SpriteBase sprite;
		public Vector3 position;
		public int frame;
		public int direction;
		public WorldUser world_user;
		public object buffer;
		public bool buffer_bool;
		public float sort_offset;
		public Vector2 screen_position;
		public TileUser tile;

		/// <summary>
		/// Dummy preview items and invalid items both fail this check, so builds, costs and history
		/// skip them.
		/// </summary>
		public bool Can_build { get { return !dummy && !invalid; } }

		public void GenerateInfo(Camera camera)
		{
			screen_position = camera.WorldToScreen(position);
			if (tile == null)
			{
				tile = WorldChunkHandler.GetUserOrNull(position);
			}
		}

		public static bool Smaller(BuildItemSettings a, BuildItemSettings b)
		{
			// Orders drawing by screen Y plus sort_offset.
			return a.screen_position.Y + a.sort_offset < b.screen_position.Y + b.sort_offset;
		}

		public static bool Compare(BuildItemSettings a, BuildItemSettings b)
		{
			return a.world_user == b.world_user;
		}
	}
}
