/*
 * Describes a road piece: a streamed Ground layer, a Visualization sprite, a Top entity sprite and
 * a blend colour. Ground and Visualization load in worker tasks, while Top loads immediately.
 * After load, one road draw object is built per Ground cell. Lookups go through Ground's frame
 * layout with the world rotation applied.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity;
using STVisual.DefReader;
using static Sweet_Transit.GameData.DefReader.DefValueUtility;
using Sweet_Transit.Threading;

namespace Sweet_Transit.CustomGraphics
{
	public class RoadSpriteEntity : SpriteBase
	{
		private DrawRoadSpriteEntity[] draw_sprites;
		public DynamicSprite Ground { get; private set; }
		public SpriteEntity Top { get; private set; }
		public SpriteDirectional Visualization { get; private set; }
		public Color Blend { get; private set; }

		public RoadSpriteEntity(DefValueArray definition, Data data) : base(SpriteLayer.Entity, data, 0)
		{
			// White when the definition has no blend.
			Blend = definition.GetColor("blend", Color.White);
			ThreadWorker.Tasks.Add(() => Ground = DynamicSprite.Get(SpriteLayer.Background, definition.GetChild("Ground"), data), true);
			ThreadWorker.Tasks.Add(() => Visualization = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("Visualization"), data, null, 0), true);
			Top = SpriteEntity.Get(definition.GetChild("Top"), data, SpriteLayer.Entity, SpriteLayer.Shape);
		}

		protected override void DoRunAfterLoad()
		{
			base.DoRunAfterLoad();
			GenerateDrawSprites();
		}
		private void GenerateDrawSprites()
		{
			// Ground must be loaded by now; cells are direction-major, i % Frames being the frame
			// and i / Frames the direction.
			draw_sprites = new DrawRoadSpriteEntity[Ground.Draw_sprites];
			for (int i = 0; i < draw_sprites.Length; i++)
				draw_sprites[i] = new DrawRoadSpriteEntity(this, i % Ground.Frames, i / Ground.Frames);
		}

		public virtual DrawRoadSpriteEntity GetDrawSprite(int variation = 0, int direction = 0, int world_sprite_direction = 0)
		{
			// Quarter-turn rotation: with 8 total directions, world_sprite_direction 2 adds 4.
			direction += (int)(world_sprite_direction / 4f * Ground.Total_directions);
			return draw_sprites[Ground.GetFrame(variation, direction)];
		}
	}
}
