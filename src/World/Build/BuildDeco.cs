/*
 * Places decoration entities by dragging the mouse. Each Update adds preview items under the
 * cursor, with frame, direction and leaf colour taken from the tile variation and the position.
 * Apply turns every buildable preview item into a DecoUser on its tile. While the left button is
 * held, placements closer than step to the previous one are skipped, so a drag lays decorations at
 * spaced intervals.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using STMG.Utility;
using System;

namespace Sweet_Transit.World.Build
{
	public class BuildDeco : BuildMode
	{
		public override EntityWithIcon Entity => entity;
		/// <summary>
		/// History is recorded by Apply itself, and only when at least one decoration was built and
		/// tips are not blocked.
		/// </summary>
		public override bool Record_history => false;

		/// <summary>
		/// Position of the last accepted Apply. It is parked at (-100,-100,-100) whenever the left
		/// button is up, so a fresh press is not held back by the previous drag.
		/// </summary>
		private Vector3 last_place;
		/// <summary>
		/// Minimum world distance between two placements in one drag.
		/// </summary>
		public float step = 1;

		private readonly DecoEntity entity;

		public BuildDeco (BuildData build_data, DecoEntity entity) : base (build_data)
		{
			this.entity = entity;

			build_data.build_cost_ui.AddLMBToDrag ();
			build_data.build_cost_ui.AddRMBToCancel ();
		}

		public override bool NeedsUpdate ()
			// Consistantly running drag - always at least the first block
			=> last_position != Main.mouse.mouse_world;

		private float last_sound;

		public override void Update ()
		{
			if (Main.mouse.left != KeyState.Down)
				last_place = new Vector3 (-100);

			last_position = Main.mouse.mouse_world;

			AddDeco (last_position);

			build_data.build_cost_ui.AddItems (build_data.Items, false);
			build_data.build_cost_ui.AddRemoveItems (build_data.Remove_items);
		}
		public override void Apply ()
		{
			// With step 1 and last_place at (10,0,10), a held mouse at (10.6,0,10) is 0.6 away and
			// is skipped. At (11.2,0,10) it is placed, and last_place moves there.
			if (Main.mouse.left == KeyState.Down && Vector3.Distance (last_place, Main.mouse.mouse_world) < step)
				return;

			last_place = Main.mouse.mouse_world;

			base.Apply ();

			var items = build_data.Items;
			bool any = false;

			for (int i = 0; i < items.Count; i++)
			{
				// Add users
				if (items[i].Can_build)
				{
					items[i].tile.AddUser (new DecoUser (items[i].tile, items[i]));
					any = true;
				}
			}

			if (any && !build_data.build_cost_ui.block_tips)
				build_data.history.Record (build_data);

			// Throttles the build sound. last_sound is pushed 0.1 past the current time plus
			// Second_factor, so the sound repeats only after that much time has passed.
			if (any && last_sound < Main.World.time.Seconds_passed + Main.World.time.Second_factor)
			{
				last_sound = Main.World.time.Seconds_passed + Main.World.time.Second_factor + 0.1f;
				Defaults.sound_build.PlayUI ();
			}
		}

		public override void ValidateItems ()
		{
			base.ValidateItems ();

			// Only items the base still considers buildable are rechecked; their invalid flag is
			// overwritten by this mode's own test.
			for (int i = 0; i < build_data.Items.Count; i++)
				if (build_data.Items[i].Can_build)
					build_data.Items[i].invalid = !Valid (build_data.Items[i].tile, build_data.Items[i].position,
						build_data.Items[i].entity as DecoEntity);
		}
		private void AddDeco (Vector3 position)
		{
			// Shared by reference: the first sprite added is the real item, and any later one
			// becomes a dummy layer.
			bool dummy = false;

			TileUser tile = WorldChunkHandler.GetUser (position);
			bool invalid = !Valid (tile, position, entity);

			// Example: variation 3, X 2, Z 1 gives 3+100-33 = 70 for frame and 3+20-10 = 13 for
			// direction. The cast truncates toward zero before Abs.
			int frame = Math.Abs ((int) (tile.Variation + position.X * 50 - position.Z * 33));
			int direction = Math.Abs ((int) (tile.Variation + position.X * 10 - position.Z * 10));

			var color = entity.Leaf_colors[(frame % 256) % entity.Leaf_colors.Length];

			if (entity.Sprite != null)
				AddDeco (position, tile, entity.Sprite.Sprite, frame, direction, ref dummy, invalid, color);
			if (entity.Sprite_top != null)
				AddDeco (position, tile, entity.Sprite_top.Sprite, frame, direction, ref dummy, invalid, color);

		}
		/// <summary>
		/// A spot is valid only when the entity exists, the tile can be built on, has no rails, its
		/// chunk allows building, and the entity's collision shape does not collide with the
		/// world's collisions there.
		/// </summary>
		private bool Valid (TileUser tile, Vector3 position, DecoEntity entity)
		{
			if (entity == null || !tile.Can_build || tile.objects.Has_rails || !tile.CanChunkBuild ())
				return false;

			CollisionPosition col = new (position, entity.Collision, null);

			return !col.collision.Collides (Main.World.collisions, position);
		}
		private void AddDeco (Vector3 position, TileUser tile, CustomGraphics.DynamicSprite sprite, int frame,
			int direction, ref bool dummy, bool invalid, Color color)
		{
			// Frame and direction are reduced mod 256, and the leaf colour travels in buffer.
			var settings = new BuildItemSettings ()
			{
				entity = entity,
				tile = tile,
				sprite = sprite,
				position = position,
				frame = frame % 256,
				direction = direction % 256,
				dummy = dummy,
				invalid = invalid,
				buffer = color,
			};
			dummy = true;
			build_data.Items.Add (settings);
		}
	}
}
