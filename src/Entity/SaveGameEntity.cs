/*
 * Adds one value to the base entity: a path read from the "path" key.
 */
using STVisual.DefReader;

using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class SaveGameEntity : EntityBase{
	public string Path{ get; private set; }

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Path = DefValueUtility.GetPath(definition, "path", data);
	}
}
