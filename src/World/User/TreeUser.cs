/*
 * Places a single tree in the world and draws it. The tree holds a tree entity plus a byte
 * variation and direction. When zoomed in it draws trunk and leaves with a time-based sway, when
 * zoomed out it draws them still or skips them, and it adds the tree's ambience sounds. OnCreate
 * registers a collision and adds the entity's pollution, and DoDestroy undoes both, so the two
 * stay paired. The static DrawTree and DrawColor share the sway and cull math and need no
 * instance. Saved data is a user id byte, X, Z, entity index, variation and direction, and an
 * entity that cannot be found on load becomes a dummy that CheckIfValid rejects.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.GameData;
using Sweet_Transit.World.Build;
using STMG.Drawing;
using STMG.Utility;
using System;

namespace Sweet_Transit.World.User
{
	public class TreeUser : WorldUser, ICollisionCheckUser, ICollisionCheck
	{
		public TreeEntity entity;
		public byte direction;
		/// <summary>
		/// Both come from the build settings reduced modulo 256, so a frame of 257 gives variation
		/// 1; they pick the sprite and feed Color_id.
		/// </summary>
		public byte variation;
		/// <summary>
		/// Created in OnCreate and added to the world's first collision list; DoDestroy removes
		/// this same instance.
		/// </summary>
		public CollisionPosition collision_position;

		/// <summary>
		/// Water edge sprite chosen by SetSprites; stays null when the entity has no water mask or
		/// the tile below is not water, and then nothing is drawn on layer 10.
		/// </summary>
		private IDrawSpriteDirectional mask;

		public ICollision Collision { get { return entity.collision; } }

		/// <summary>
		/// Sum of this tree's variation and the tile's variation; it shifts the sway phase and
		/// frequency, picks the leaf color and sets the zoom below which the tree is skipped, so
		/// trees on different tiles differ.
		/// </summary>
		private int Color_id { get { return variation + tile.Variation; } }

		public override EntityWithCost Cost_entity => entity;

		public TreeUser()
		{
		}

		public TreeUser(TileUser tile, BuildItemSettings settings) : base(settings.position, tile)
		{
			entity = (TreeEntity)settings.entity;
			direction = (byte)(settings.direction % 256);
			variation = (byte)(settings.frame % 256);
		}

		protected override void DoDraw(Camera camera, DrawSpriteCollectionLayers layers)
		{
			Vector2 screen_pos = camera.WorldToScreen(position);
			DrawTree(camera.Zoom, layers, screen_pos, entity, variation, direction, Color_id);
			mask?.Draw(layers[10], screen_pos, Color.White, camera.Zoom);

			if (entity.Ambience_day.Entity != null)
				layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, 0.5f);

			if (entity.Ambience_night.Entity != null)
				layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, 0.5f);

			// Each drawn tree adds 4 to the sample count of its entity's state tile id.
			layers.state_samples[(byte)entity.State_tile.Id] += 4;
		}

		public static void DrawTree(float zoom, DrawSpriteCollectionLayers layers, Vector2 screen_pos, TreeEntity entity, int variation, int direction, int color_id)
		{
			// Above the sway zoom the tree is drawn rotated by a wind angle; between the per-tree
			// threshold and that zoom it is drawn still; below the threshold it is not drawn.
			if (zoom > Defaults.tree_sway_zoom)
			{
				// Phase is game seconds plus their fractional factor plus color_id/32, so color_id
				// 13 shifts the phase by 0.40625.
				float angle = Main.World.time.Second_gametime + Main.World.time.Second_gametime_factor + color_id / 32f;
				// Frequency is Wind_speed plus (color_id % 8)/80; for color_id 13 that adds 5/80 =
				// 0.0625. The sine is scaled by Wind_strength, so the angle stays within plus or
				// minus Wind_strength.
				angle = (float)Math.Sin(angle * (entity.Wind_speed + color_id % 8 / 10f / 8f) * Math.PI) * entity.Wind_strength;

				entity.Foliage.Trunk?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).DrawAngle(layers, screen_pos, Color.White, 23, 8, 5, angle, zoom);
				// Leaves go on layer 23 with a color picked by color_id modulo the number of leaf
				// colors, so any color_id maps to a valid entry.
				entity.Foliage.Leafs?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).DrawAngle(layers[23], screen_pos, entity.Foliage.Leaf_colors[color_id % entity.Foliage.Leaf_colors.Length], angle, zoom, 0.01f);
			}
			else if (zoom > ((color_id + variation) * 0.3218f) % Defaults.tree_sway_zoom)
			{
				// Reached only when zoom is above ((color_id + variation) * 0.3218) modulo the
				// sway zoom, a per-tree threshold that makes trees drop out gradually while
				// zooming out; color_id 3 with variation 1 gives 1.2872 before the modulo.
				entity.Foliage.Trunk?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers, screen_pos, Color.White, 23, 8, 5, zoom, 0f);
				entity.Foliage.Leafs?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layers[23], screen_pos, entity.Foliage.Leaf_colors[color_id % entity.Foliage.Leaf_colors.Length], zoom, 0.01f);
			}
		}

		/// <summary>
		/// Build mode view: the tree is drawn in one muted color, tinted by pollution only for the
		/// pollution, residential and city decoration tools; unlike DoDraw it adds no state sample.
		/// </summary>
		protected override void DoDrawBuildMode(Camera camera, DrawSpriteCollectionLayers layers, BuildID build_id)
		{
			Vector2 screen_pos = camera.WorldToScreen(position);

			Color color = BuildData.Color_world_not_important;
			if (build_id == BuildID.Pollution || build_id == BuildID.ResidentialBuilding || build_id == BuildID.CityDecoration)
			{
				// Positive pollution moves the color toward the remove color and negative
				// pollution toward the helper color, by the absolute amount; pollution 0.25 goes a
				// quarter of the way.
				if (entity.Pollution > 0f)
					color = Color.Lerp(color, BuildData.Color_remove, entity.Pollution);
				else if (entity.Pollution < 0f)
					color = Color.Lerp(color, BuildData.Color_helpers, -entity.Pollution);
			}

			// Drawn on layer 23, the layer the leaves use in DoDraw.
			DrawColor(camera, layers[23], color, screen_pos);

			mask?.Draw(layers[10], screen_pos, Color.White, camera.Zoom);

			if (entity.Ambience_day.Entity != null)
				layers.sound_list.AddAmbienceDay(entity.Ambience_day.Entity.id, 0.5f);

			if (entity.Ambience_night.Entity != null)
				layers.sound_list.AddAmbienceNight(entity.Ambience_night.Entity.id, 0.5f);
		}

		/// <summary>
		/// Changes mask only when the entity has a water mask: it is set when the neighbour at
		/// t_bottom exists and is water, and cleared otherwise.
		/// </summary>
		public override void SetSprites()
		{
			if (entity.Water_mask != null)
			{
				if (tile[ChunkDrawHelper.t_bottom] != null && tile[ChunkDrawHelper.t_bottom].Is_water)
					mask = entity.Water_mask.Sprite.GetDrawSprite(variation, direction);
				else
					mask = null;
			}
		}

		public override void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
		{
			var screen_pos = camera.WorldToScreen(position);
			// Ghost previews go to layer 2.
			DrawColor(camera, layers[2], color, screen_pos);
		}

		private void DrawColor(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Color color, Vector2 screen_pos)
		{
			DrawColor(entity, variation, direction, camera, layer, color, screen_pos, Color_id);
		}

		/// <summary>
		/// Same sway and cull rules as DrawTree, but trunk and leaves share one color and one
		/// layer.
		/// </summary>
		public static void DrawColor(TreeEntity entity, int variation, int direction, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Color color, Vector2 screen_pos, int color_id)
		{
			if (camera.Zoom > Defaults.tree_sway_zoom)
			{
				float angle = Main.World.time.Second_gametime + Main.World.time.Second_gametime_factor + color_id / 32f;
				angle = (float)Math.Sin(angle * (entity.Wind_speed + color_id % 8 / 10f / 8f) * Math.PI) * entity.Wind_strength;

				entity.Foliage.Trunk?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).DrawAngle(layer, screen_pos, color, angle, camera.Zoom, 0f);
				entity.Foliage.Leafs?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).DrawAngle(layer, screen_pos, color, angle, camera.Zoom, 0.01f);
			}
			else if (camera.Zoom > ((color_id + variation) * 0.3218f) % Defaults.tree_sway_zoom)
			{
				entity.Foliage.Trunk?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layer, screen_pos, color, camera.Zoom, 0f);
				entity.Foliage.Leafs?.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite).Draw(layer, screen_pos, color, camera.Zoom, 0.01f);
			}
		}

		public void DrawCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
		{
			collision_position.Draw(camera, layer, color);
		}

		/// <summary>
		/// Blends the map color into one of four pixels: position.X below tile.X picks offset,
		/// otherwise offset + 1; position.Z at or above tile.Y adds length for the next row. X past
		/// tile.X with Z below tile.Y writes buffer[offset + 1].
		/// </summary>
		public override void DrawMap(Color[] buffer, int offset, int length, TileUser tile)
		{
			if (position.X < tile.X)
			{
				if (position.Z < tile.Y)
					buffer[offset] = ColorUtility.Blend(entity.Map_color, buffer[offset]);
				else
					buffer[offset + length] = ColorUtility.Blend(entity.Map_color, buffer[offset + length]);
			}
			else
			{
				if (position.Z < tile.Y)
					buffer[offset + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + 1]);
				else
					buffer[offset + length + 1] = ColorUtility.Blend(entity.Map_color, buffer[offset + length + 1]);
			}
		}

		public override void OnCreate(TileUser tile)
		{
			// Base call first so tile is set and upkeep added before the collision is built.
			base.OnCreate(tile);
			collision_position = new CollisionPosition(position, Collision, this);
			Chunk.World.collisions[0].Add(collision_position);

			// Pollution is added at the tree's X/Z; DoDestroy subtracts the same amount at the
			// same point.
			Main.World.pollution.AddChange(new Vector2(position.X, position.Z), entity.Pollution);
		}

		protected override void DoDestroy()
		{
			// Removes this user from its tile by its current id.
			tile.RemoveUser(ref id);
			Chunk.World.collisions[0].Remove(collision_position);

			Main.World.pollution.AddChange(new Vector2(position.X, position.Z), -entity.Pollution);
		}

		public override bool CheckIfValid()
		{
			// A dummy entity is created by SetData when the saved entity index does not resolve.
			return !entity.Dummy;
		}

		public override void GetData(SavingHeader header, SavingStream stream)
		{
			// The user id byte is read by UserArray.GetUser to construct the right user type
			// before SetData runs, so SetData starts at X.
			stream += (byte)UserID.Tree;
			stream += position.X; stream += position.Z;
			stream += header.AddEntity(entity);
			stream += variation;
			stream += direction;
		}

		public override void SetData(SavingHeader header, ReadingStream stream)
		{
			// Arguments are evaluated left to right, so X is read before Z; Y is always 0.
			position = new Vector3((float)stream, 0f, (float)stream);
			entity = header.GetEntity<TreeEntity>((int)stream);
			variation = (byte)stream;
			direction = (byte)stream;
			// Falls back to a dummy entity, which CheckIfValid then reports as invalid.
			if (entity == null)
				entity = new TreeEntity(true);
		}
	}
}
