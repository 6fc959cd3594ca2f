/*
 * Loads a residential building type: inhabitant count and growth, people type, upgrade target,
 * service and goods needs, storage, tax and happiness curves. Load reads raw values and names.
 * OnLoadEnd resolves the references and marks any upgrade target as upgradeable-to. CheckIntegrity
 * then rejects bad counts, a mismatched upgrade size or unresolved inhabitants.
 * DebugSetInhabitants overwrites the counts and collision directly.
 */
using System;

using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.Entity;

public class ResidentialBuildingEntity : CityBuildingEntity {
	public int Inhabitants { get; private set; }
	public int Inhabitants_start { get; private set; }
	public int Initial_inhabitants { get; private set; }
	public float Inhabitants_grow_speed { get; private set; }
	public float Inhabitants_rest_modifier { get; private set; }
	public int Move_out_rate { get; private set; }
	public int Travelers { get; private set; }
	public int Visitors { get; private set; }
	public EntityReference<PeopleEntity> Inhabitants_type { get; private set; }
	public EntityReference<ResidentialBuildingEntity>? Upgrade { get; private set; }
	public EntityReference<ServiceEntity>[] Service_needed { get; private set; }
	public GoodsConsumption[] Goods_needed { get; private set; }
	public GoodsContainerEntity[] Storage { get; private set; }
	public int Tax { get; private set; }
	public float[] Tax_happiness_influence { get; private set; }
	public float[] Rest_happiness_influence { get; private set; }
	public int Wanderers { get; private set; }
	public int Inhabitants_per_wanderer { get; private set; }

	public ResidentialBuildingEntity() : base() {}
	/// <summary>
	/// Gives an instance built without Load empty storage and goods needs, with the first loaded
	/// people type.
	/// </summary>
	public ResidentialBuildingEntity(int width, int height) : base(width, height) {
		Storage = new GoodsContainerEntity[0];
		Inhabitants_type = new EntityReference<PeopleEntity>(Main.data.People[0]);
		Goods_needed = new GoodsConsumption[0];
	}

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		Inhabitants = definition.GetInt("inhabitants", 0);
		Inhabitants_grow_speed = definition.GetFloat("inhabitants_grow_speed", 0);
		// Stored scaled by 255, so a definition value of 1 becomes 255 and 0.5 becomes 127.5.
		Inhabitants_rest_modifier = definition.GetFloat("inhabitants_rest_modifier", 1) * 255f;
		Inhabitants_type = new EntityReference<PeopleEntity>(definition.GetString("inhabitants_type", ""));
		Move_out_rate = definition.GetInt("move_out_rate", 1);
		Travelers = definition.GetInt("travelers", 0);
		Visitors = definition.GetInt("visitors", 0);
		Upgrade = new EntityReference<ResidentialBuildingEntity>(definition.GetString("upgrade"));
		Service_needed = EntityReference<ServiceEntity>.GetReferenceArray(definition.GetChild("ServiceNeeded"), 0);
		// GoodsConsumption.GetArray receives this count by ref. The value left afterwards becomes
		// Initial_inhabitants, which also caps Inhabitants_start.
		int inhabitants_left = Inhabitants;
		Goods_needed = GoodsConsumption.GetArray(definition.GetChild("GoodsNeeded"), ref inhabitants_left);
		Storage = GoodsContainerEntity.GetArrayValues(definition.GetChild("Storage"));

		Initial_inhabitants = inhabitants_left;
		// Example: with 40 initial inhabitants, a start value of 60 is clamped to 40 and -5 is
		// clamped to 0.
		Inhabitants_start = Math.Clamp(definition.GetInt("inhabitants_start", 0), 0, Initial_inhabitants);
		Wanderers = definition.GetInt("wanderers", 1);
		Inhabitants_per_wanderer = definition.GetInt("inhabitants_per_wanderer", 1);
		Tax = definition.GetInt("tax", 0);
		Tax_happiness_influence = SortHappinessInfluence(definition.GetFloatArray("tax_happiness_influence", Array.Empty<float>()));
		Rest_happiness_influence = SortHappinessInfluence(definition.GetFloatArray("rest_happiness_influence", Array.Empty<float>()));
	}

	/// <summary>
	/// Treats the array as pairs and insertion-sorts them in place by their first element, largest
	/// first, moving each pair's second element along. An odd length returns an empty array.
	/// Example: [1,a, 3,b, 2,c] becomes [3,b, 2,c, 1,a].
	/// </summary>
	private static float[] SortHappinessInfluence(float[] items) {
		if(items.Length % 2 != 0) return Array.Empty<float>();
		for(int i = 2; i < items.Length; i += 2) {
			int j = i;
			// j stops at 0 because the first pair has nothing before it. Since the length is even,
			// j + 1 stays in range.
			while(j > 0 && items[j] > items[j - 2]) {
				// Swap values
				float temp = items[j];
				items[j] = items[j - 2];
				items[j - 2] = temp;
				// Swap colors
				temp = items[j + 1];
				items[j + 1] = items[j - 1];
				items[j - 1] = temp;
				j = j - 2;
			}
		}
		return items;
	}

	/// <summary>
	/// Sets one zero-size collision rectangle, and uses the same amount for inhabitants, travelers
	/// and visitors.
	/// </summary>
	public void DebugSetInhabitants(PeopleEntity inhabitants_type, int amount) {
		Inhabitants_type = new EntityReference<PeopleEntity>(inhabitants_type);
		Collision = new CollisionRectangle[] { new CollisionRectangle(new VectorRectangle(0)) };

		Inhabitants = amount;
		Travelers = amount;
		Visitors = amount;
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		Inhabitants_type.Get(data);
		Upgrade.Get(data);
		if(Upgrade.Entity != null) {
			Upgrade.Entity.can_be_upgraded_to = true;
		}
		for(int i = 0; i < Service_needed.Length; i++) {
			Service_needed[i].Get(data);
		}
		for(int i = 0; i < Goods_needed.Length; i++) {
			Goods_needed[i].OnLoadEnd(data);
		}
		for(int i = 0; i < Storage.Length; i++) {
			Storage[i].OnLoadEnd(data);
		}
	}

	/// <summary>
	/// Grow speed and inhabitants must be above zero. Example: 45 inhabitants fails the
	/// divisible-by-10 check and suggests 40 or 50. Service and goods needs are each capped at 16.
	/// </summary>
	public override void CheckIntegrity() {
		if(Inhabitants_grow_speed <= 0) throw new LoadingException(this, "Grow speed cannot be smaller than 0.");
		if(Inhabitants <= 0) throw new LoadingException(this, "Inhabitants cannot be smaller than 0.");
		if(Inhabitants % 10 != 0) {
			int possibility_down = Inhabitants / 10 * 10;
			throw new LoadingException(this, $"Inhabitant count must be divisible by 10. You could try {possibility_down} or {possibility_down + 10}");
		}
		if(Inhabitants_type.Entity == null) throw new LoadingException(this, "Inhabitants were not found.");
		if(Upgrade.Entity != null) {
			if(Upgrade.Entity.Width != Width || Upgrade.Entity.Length != Length)
				throw new LoadingException(this, "Upgrade needs to be the same width and length");
		}
		if(Service_needed.Length > 16) throw new LoadingException(this, "Only 16 service needs are supported.");
		if(Goods_needed.Length > 16) throw new LoadingException(this, "Only 16 good needs are supported.");
	}

	public override bool IsFree() {
		return First_is_free && Main.World.threshold.Residential_buildings[Threshold_id].Built == 0;
	}

	public override bool IsFreeRemove() {
		return First_is_free && Main.World.threshold.Residential_buildings[Threshold_id].Built == 1;
	}
}
