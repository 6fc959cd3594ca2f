/*
 * Pairs a foliage entity with the trunk and leaf draw sprites chosen for one variation and
 * direction, plus a colour index. SetSprites must run before drawing; until then both are null and
 * the draw calls do nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World;

namespace Sweet_Transit.CustomGraphics
{
	public class FoliageSprite
	{
		public FoliageEntity Entity { get; private set; }
		public IDrawSpriteEntity Trunk { get; private set; }
		public IDrawSprite Leafs { get; private set; }
		public byte Color_id { get; private set; }

		public FoliageSprite(FoliageEntity entity, int color_id)
		{
			Entity = entity;
			// Kept in byte range; the leaf colour wraps again by palette length, so id 7 with 3
			// colours uses colour 1.
			Color_id = (byte)(color_id % 256);
		}

		public void DoDraw(Camera camera, DrawSpriteCollectionLayers layers, Vector2 screen_position, byte layer = 23, byte layer_shape = 8)
		{
			Trunk?.Draw(layers, screen_position, Color.White, layer, layer_shape, 5, camera.Zoom, 0f, DrawFlag.None);
			// The 0.0001 y nudge gives the leaves a position just past the trunk's.
			Leafs?.Draw(layers[layer], screen_position + new Vector2(0, 0.0001f), Entity.Leaf_colors[Color_id % Entity.Leaf_colors.Length], camera.Zoom);
		}

		public void SetSprites(int variation, int direction)
		{
			if (Entity.Trunk != null)
				Trunk = Entity.Trunk.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite);
			if (Entity.Leafs != null)
				Leafs = Entity.Leafs.GetDrawSprite(variation, direction, ChunkDrawHelper.direction_sprite);
		}

		public void DrawGhost(Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Color color, Vector2 screen_position)
		{
			((IDrawSprite)Trunk)?.Draw(layer, screen_position, color, camera.Zoom);
			Leafs?.Draw(layer, screen_position, color, camera.Zoom);
		}
	}
}
