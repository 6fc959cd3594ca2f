/*
 * Loads the art drawn past the playable map edge. After the base fields are read, the straight
 * edges and the corners each get a background-layer directional sprite and a water-mask tile for
 * their bottom part. Each comes from its own child node of the Graphics section.
 */
using Sweet_Transit.CustomGraphics;
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public class OutOfMapEntity : EntityBase
	{
		public SpriteDirectional sides;
		public SpriteDirectional corner;
		public TileWaterMaskEntity sides_bottom;
		public TileWaterMaskEntity corner_bottom;

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			sides = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("Graphics:Sides"), data);
			corner = SpriteDirectional.Get(SpriteLayer.Background, definition.GetChild("Graphics:Corner"), data);

			sides_bottom = new TileWaterMaskEntity(definition.GetChild("Graphics:SidesBottom"), data);
			corner_bottom = new TileWaterMaskEntity(definition.GetChild("Graphics:CornerBottom"), data);
		}
	}
}
