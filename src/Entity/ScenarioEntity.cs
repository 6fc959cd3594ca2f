/*
 * Loads a scenario save with unlock names, star thresholds, tips, a category and a next scenario.
 * OnLoadEnd adds each scenario to its successor's predecessor list and adds its weight along the
 * chain of next scenarios. Locked checks those predecessors against saved scores.
 */
using System;

using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity;

public class ScenarioEntity : SaveGameEntity {
	string? tip_1;
	string? tip_2;
	string? tip_3;
	GrowArray<ScenarioEntity>? previous;

	public string[]? Unlock { get; private set; }
	public int[] Stars { get; private set; }
	public EntityReference<ScenarioEntity> Next { get; private set; }
	public string Category { get; private set; }
	public int Weight { get; private set; }

	public override void Load(DefValueArray definition, Data data) {
		base.Load(definition, data);
		DefValueArray unlock = definition.GetChild("Unlock");
		if(unlock != null) Unlock = unlock.GetChildNameArray();
		Next = new EntityReference<ScenarioEntity>(definition.GetString("next"));
		Category = definition.GetString("category", "mods");
		tip_1 = definition.GetString("star_1_tip");
		tip_2 = definition.GetString("star_2_tip");
		tip_3 = definition.GetString("star_3_tip");
		Stars = new int[] { definition.GetInt("star_1", 0), definition.GetInt("star_2", 0), definition.GetInt("star_3", 0) };
		// Sorted ascending, so Stars[0] is the lowest threshold, whichever star key held it.
		Array.Sort(Stars);
		Weight = 1;
	}

	public override void OnLoadEnd(Data data) {
		base.OnLoadEnd(data);
		Next.Get(data);
		ScenarioEntity? actual = this;
		if(actual.Next.Entity == null) return;

		actual.Next.Entity.previous ??= new GrowArray<ScenarioEntity>(1);
		actual.Next.Entity.previous.Add(this);
		// Adds this scenario's weight to every successor down the chain. Comparing against this
		// ends a chain that loops back to the start.
		while(actual.Next.Entity != null) {
			actual = actual.Next.Entity;
			actual.Weight += Weight;
			if(actual == this) break;
		}
	}

	/// <summary>
	/// Unlocked when there are no predecessors, or when any predecessor's saved score reaches that
	/// predecessor's lowest star threshold.
	/// </summary>
	public bool Locked() {
		if(previous == null) return false;
		for(int i = 0; i < previous.Count; i++) {
			if(previous[i].Stars[0] <= Main.data.Scenario_data.Get(previous[i].name).Score) {
				return false;
			}
		}
		return true;
	}

	public string? Tip1() {
		return tip_1 == null ? null : Main.data.Localization.GetMod(tip_1);
	}
	public string? Tip2() {
		return tip_2 == null ? null : Main.data.Localization.GetMod(tip_2);
	}
	public string? Tip3() {
		return tip_3 == null ? null : Main.data.Localization.GetMod(tip_3);
	}
}
