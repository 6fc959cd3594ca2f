/*
 * Loads UI-layer directional sprites for the four rail shapes and maps a variation number to one
 * of them.
 */
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity;

public class RailsUIEntity : EntityBase {
	public SpriteDirectional diagonal;
	public SpriteDirectional cross;
	public SpriteDirectional corner_a;
	public SpriteDirectional corner_b;

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		diagonal = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:Diagonal"), data, null, 0);
		cross = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:Cross"), data, null, 0);
		corner_a = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:CornerA"), data, null, 0);
		corner_b = SpriteDirectional.Get(SpriteLayer.UI, definition.GetChild("Graphics:CornerB"), data, null, 0);
	}

	/// <summary>
	/// The numbering differs from RailsEntity.GetCollision: here 0 is the cross and 1 the diagonal,
	/// while there 1 is the cross. Any other value returns null.
	/// </summary>
	public SpriteDirectional? GetFromVariation(int variation) {
		switch(variation) {
			case 0: return cross;
			case 1: return diagonal;
			case 2: return corner_a;
			case 3: return corner_b;
		}
		return null;
	}
}
