/*
 * Pairs a bridge, named by a definition entry, with the signal entity used on that bridge. If the
 * entry has a "replace" value, that names the signal; otherwise the owning signal is used.
 * GetArray builds one pair for each definition child. OnLoadEnd resolves both references after the
 * entities have loaded.
 */
using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity;

public class RailSignalBridgeReference {
	public EntityReference<RailBridgeEntity> Bridge { get; private set; }
	public EntityReference<RailSignalEntity> Signal { get; private set; }

	public RailSignalBridgeReference(DefValueArray definition, RailSignalEntity signal) {
		Bridge = new EntityReference<RailBridgeEntity>(definition.Name);
		string? replaced = definition.GetString("replace");
		if(replaced != null) {
			Signal = new EntityReference<RailSignalEntity>(replaced);
		} else {
			Signal = new EntityReference<RailSignalEntity>(signal);
		}
	}

	public static RailSignalBridgeReference[] GetArray(GrowArray<DefValueArray> definitions, RailSignalEntity signal) {
		RailSignalBridgeReference[] array = new RailSignalBridgeReference[definitions.Count];
		for(int i = 0; i < array.Length; i++) {
			array[i] = new RailSignalBridgeReference(definitions[i], signal);
		}
		return array;
	}

	public void OnLoadEnd(Data data) {
		Bridge.Get(data);
		Signal.Get(data);
	}
}
