/*
 * Bundles the sprites for a rail piece: streamed ground, middle and top layers, their shape
 * sprites and two visualization sprites. Each sprite is loaded by its own ThreadWorker task. After
 * load, one draw object is built per Ground cell. Lookups apply the world rotation and then map
 * through Ground's frame layout.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.Entity;
using STVisual.DefReader;
using Sweet_Transit.Threading;

namespace Sweet_Transit.CustomGraphics
{
	public class RailSpriteEntity : SpriteBase
	{
		private DrawRailSpriteEntity[] draw_sprites;
		public DynamicSprite Ground { get; private set; }
		public DynamicSprite Middle { get; private set; }
		public DynamicSprite Top { get; private set; }
		public SpriteDirectional Ground_shape { get; private set; }
		public SpriteDirectional Middle_shape { get; private set; }
		public SpriteDirectional Top_shape { get; private set; }
		public SpriteDirectional Visualization { get; private set; }
		public SpriteDirectional Visualization_map { get; private set; }

		/// <summary>
		/// The base gets downscale 0, while every child sprite gets the passed downscale.
		/// </summary>
		public RailSpriteEntity(DefValueArray definition, Data data, int downscale = 0) : base(SpriteLayer.Entity, data, 0)
		{
			ThreadWorker.Tasks.Add(() => Ground = DynamicSprite.Get(SpriteLayer.Background, definition.GetChild("Ground"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Middle = DynamicSprite.Get(SpriteLayer.Background, definition.GetChild("Middle"), data, null,downscale), true);
			ThreadWorker.Tasks.Add(() => Top = DynamicSprite.Get(SpriteLayer.Background, definition.GetChild("Top"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Ground_shape = SpriteDirectional.Get(SpriteLayer.ShapeBackground, definition.GetChild("GroundShape"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Middle_shape = SpriteDirectional.Get(SpriteLayer.ShapeBackground, definition.GetChild("MiddleShape"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Top_shape = SpriteDirectional.Get(SpriteLayer.ShapeBackground, definition.GetChild("TopShape"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Visualization = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("Visualization"), data, null, downscale), true);
			ThreadWorker.Tasks.Add(() => Visualization_map = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("VisualizationMap"), data, null, downscale), true);
		}

		protected override void DoRunAfterLoad()
		{
			base.DoRunAfterLoad();
			GenerateDrawSprites();
		}
		private void GenerateDrawSprites()
		{
			// Ground defines the cell count and layout, so its task must have finished before this
			// runs; cells are direction-major, so with 8 frames, i 19 is frame 3, direction 2.
			draw_sprites = new DrawRailSpriteEntity[Ground.Draw_sprites];
			for (int i = 0; i < draw_sprites.Length; i++)
				draw_sprites[i] = new DrawRailSpriteEntity(this, i % Ground.Frames, i / Ground.Frames);
		}

		public virtual DrawRailSpriteEntity GetDrawSprite(int variation = 0, int direction = 0, int world_sprite_direction = 0)
		{
			// Quarter-turn rotation, then Ground.GetFrame, which uses the resolution Ground chose
			// in its last Update.
			direction += (int)(world_sprite_direction / 4f * Ground.Total_directions);
			return draw_sprites[Ground.GetFrame(variation, direction)];
		}
	}
}
