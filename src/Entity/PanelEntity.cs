/*
 * Reads the shared base fields, then loads one directional sprite from the Graphics child and
 * places it on the UI layer.
 */
using Sweet_Transit.CustomGraphics;
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public class PanelEntity : EntityBase
	{
		public SpriteDirectional sprite;

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			sprite = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics"), data);
		}
	}
}
