/*
 * Loads a road type: seven shape sprites, a map color, a range factor, and optional upgrade, tile
 * and ambience references. OnLoadEnd resolves those references and sets can_be_upgraded_to on the
 * upgrade target. A road therefore learns it is an upgrade target only from another road's
 * OnLoadEnd.
 */
using System;

using Microsoft.Xna.Framework;


using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class RoadEntity : EntityWithCost {
	/// <summary>
	/// Set by another road's OnLoadEnd when that road names this one as its upgrade; this road
	/// never sets it on itself.
	/// </summary>
	public bool can_be_upgraded_to;
	public RoadSpriteEntity Straight { get; private set; }
	public RoadSpriteEntity Corner { get; private set; }
	public RoadSpriteEntity T { get; private set; }
	public RoadSpriteEntity Cross { get; private set; }
	public RoadSpriteEntity Single { get; private set; }
	public RoadSpriteEntity End { get; private set; }
	public RoadSpriteEntity Fill { get; private set; }
	public Color Map_color { get; private set; }
	public float Range_factor { get; private set; }
	public EntityReference<RoadEntity>? Upgrade { get; private set; }
	public EntityReference<TileEntity>? Tile_replace { get; private set; }
	public EntityReference<AmbienceSoundEntity>? Ambience { get; private set; }
	public float Ambience_strength { get; private set; }

	public RoadEntity() : base() {}
	/// <summary>
	/// With false, no setup is done. With true, the base dummy preparation runs and the tile
	/// reference gets an empty name.
	/// </summary>
	public RoadEntity(bool dummy) {
		if(!dummy) return;

		PrepareADummy();
		Tile_replace = new EntityReference<TileEntity>("");
	}

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Straight = new RoadSpriteEntity(definition.GetChild("Graphics:Straight"), data);
		Corner = new RoadSpriteEntity(definition.GetChild("Graphics:Corner"), data);
		T = new RoadSpriteEntity(definition.GetChild("Graphics:T"), data);
		Cross = new RoadSpriteEntity(definition.GetChild("Graphics:Cross"), data);
		Single = new RoadSpriteEntity(definition.GetChild("Graphics:Single"), data);
		End = new RoadSpriteEntity(definition.GetChild("Graphics:End"), data);
		Fill = new RoadSpriteEntity(definition.GetChild("Graphics:Fill"), data);
		Map_color = DefValueUtility.GetColor(definition, "map_color", Color.White);
		// Defaults to 1, and CheckIntegrity rejects any value of 0 or below.
		Range_factor = definition.GetFloat("range_factor", 1);
		Upgrade = new EntityReference<RoadEntity>(definition.GetString("upgrade"));
		Tile_replace = new EntityReference<TileEntity>(definition.GetString("tile_replace"));
		Ambience = new EntityReference<AmbienceSoundEntity>(definition.GetString("ambience"));
		Ambience_strength = definition.GetFloat("ambience_strength", 1);
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		Upgrade.Get(data);
		Tile_replace.Get(data);
		Ambience.Get(data);
		if(Upgrade.Entity != null) {
			Upgrade.Entity.can_be_upgraded_to = true;
		}
	}

	public override void CheckIntegrity() {
		if(Range_factor <= 0) throw new LoadingException(this, "Range_factor cannot be smaller than 0.");
	}

	/// <summary>
	/// Free when first placement is free and none of this road type is built; removal is free when
	/// exactly one is built.
	/// </summary>
	public override bool IsFree() {
		return First_is_free && Main.World.threshold.Roads[Threshold_id].Built == 0;
	}

	public override bool IsFreeRemove() {
		return First_is_free && Main.World.threshold.Roads[Threshold_id].Built == 1;
	}
}
