/*
 * Loads a rail signal type: its sprite, four state lights, flags, map color, icon and an optional
 * Bridges section. Each child of that section becomes a RailSignalBridgeReference, and OnLoadEnd
 * resolves those references. ContainsBridge and GetBridgeSignalEntity then compare resolved bridge
 * entities to find the signal variant used on a bridge.
 */
using Microsoft.Xna.Framework;

using STVisual.DefReader;

using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class RailSignalEntity : EntityWithCost {
	public SpriteEntity Sprite { get; private set; }
	public LightEntity Light_disabled { get; private set; }
	public LightEntity Light_reserved { get; private set; }
	public LightEntity Light_enabled { get; private set; }
	public LightEntity Light_possible { get; private set; }
	public SpriteSingle BM_icon{ get; private set; }
	public bool Chain { get; private set; }
	public bool Requirements { get; private set; }
	public Color Map_color { get; private set; }
	public RailSignalBridgeReference[]? Bridges { get; private set; }
	public float Bridge_height { get; private set; }
	public float Bridge_sort { get; private set; }

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Sprite = SpriteEntity.Get(definition.GetChild("Graphics:Sprite"), data, SpriteLayer.Entity, SpriteLayer.Shape);
		Light_disabled = LightEntity.Get(definition.GetChild("Graphics:LightDisabled"), data);
		Light_reserved = LightEntity.Get(definition.GetChild("Graphics:LightReserved"), data);
		Light_enabled = LightEntity.Get(definition.GetChild("Graphics:LightEnabled"), data);
		Light_possible = LightEntity.Get(definition.GetChild("Graphics:LightPossible"), data);
		Chain = definition.GetBool("chain", false);
		Requirements = definition.GetBool("requirements", false);
		Map_color = DefValueUtility.GetColor(definition, "map_color", Color.White);
		BM_icon = new SpriteSingle(SpriteLayer.UI, DefValueUtility.GetPath(definition, "bm_icon", data), data);
		
		// The variable now points at the Bridges section, so draw height and sort offset are read
		// from that section. Without the section, Bridges stays null and both values stay 0.
		definition = definition.GetChild("Bridges");
		if(definition == null) return;
		Bridges = RailSignalBridgeReference.GetArray(definition.Children, this);
		Bridge_height = definition.GetFloat("draw_height", 1);
		Bridge_sort = definition.GetFloat("sort_offset_y", 45);
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		if(Bridges == null) return;
		for(int i = 0; i < Bridges.Length; i++) {
			Bridges[i].OnLoadEnd(data);
		}
	}

	public bool ContainsBridge(RailBridgeEntity bridge) {
		if(Bridges == null) return false;
		for(int i = 0; i < Bridges.Length; i++) {
			if(Bridges[i].Bridge.Entity == bridge) return true;
		}
		return false;
	}

	/// <summary>
	/// Returns this signal both when there is no Bridges section and when the bridge is not listed.
	/// </summary>
	public RailSignalEntity GetBridgeSignalEntity(RailBridgeEntity bridge) {
		if(Bridges == null) return this;
		for(int i = 0; i < Bridges.Length; i++) {
			if(Bridges[i].Bridge.Entity == bridge) {
				return Bridges[i].Signal.Entity;
			}
		}
		return this;
	}

	/// <summary>
	/// Free only when first placement is free and none of this signal type is built; removal is
	/// free when exactly one is built.
	/// </summary>
	public override bool IsFree() {
		return First_is_free && Main.World.threshold.Rail_signals[Threshold_id].Built == 0;
	}

	public override bool IsFreeRemove() {
		return First_is_free && Main.World.threshold.Rail_signals[Threshold_id].Built == 1;
	}
}
