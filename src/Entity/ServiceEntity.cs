/*
 * Adds a second UI sprite, read from the "icon_off" definition path, to what the base icon entity
 * loads.
 */
using STVisual.DefReader;

using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class ServiceEntity : EntityWithIcon {
	public SpriteSingle Icon_off { get; protected set; }

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Icon_off = new SpriteSingle(SpriteLayer.UI, DefValueUtility.GetPath(definition, "icon_off", data), data);
	}
}
