/*
 * Route condition that checks a train's average passenger fill at its current node against a
 * threshold, as either a floor or a ceiling. It can be built directly, from a saved stream or from
 * a definition, and writes the same fields back to both forms in the same order.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.DefReader;

namespace Sweet_Transit.World.TrainData;

public class PassengersCondition : ITrainRouteCondition {
	public bool Is_and { get; set; }
	public RouteConditionTypes Condition_type => RouteConditionTypes.Passengers;

	public float percent;
	public bool less;

	public PassengersCondition(float percent, bool less) {
		this.percent = percent;
		this.less = less;
	}

	public PassengersCondition(SavingHeader header, ReadingStream stream) {
		SetData(header, stream);
	}

	public PassengersCondition(DefValueArray definition) {
		Is_and = definition.GetBool("and", false);
		percent = definition.GetFloat("percent", 0f);
		less = definition.GetBool("less", false);
	}

	/// <summary>
	/// With no current node it passes; less means at most the threshold, otherwise at least it.
	/// </summary>
	public bool Accepted(TrainNavigation navigation) {
		if (navigation.Current_node == null) {
			return true;
		}

		float passengers = GetPassengers(navigation);
		
		if (less) {
			return passengers <= percent;
		}

		return passengers >= percent;
	}
	
	/// <summary>
	/// Averages the passenger share over the wagons that GetPassengerPercentage counts in
	/// wagons_counted; wagons with no capacity are skipped.
	/// </summary>
	public float GetPassengers(TrainNavigation navigation) {
		if (navigation.Current_node == null) {
			return 0f;
		}

		float percent = 0f;
		int wagons_counted = 0;
		
		for (int i = 0; i < navigation.Parent.wagons.Length; i++) {
			if (navigation.Parent.wagons[i].Passengers.Capacity > 0) {
				percent += navigation.Parent.wagons[i].GetPassengerPercentage(navigation.Current_node.Transfer_settings.People, ref wagons_counted);
			}
		}

		// If no wagon was counted, the threshold itself is returned, which meets both comparisons
		// in Accepted. Example: shares 0.5 and 1.0 over 2 counted wagons give 0.75.
		if (wagons_counted == 0) {
			return this.percent;
		}
		
		return percent / wagons_counted;
	}

	public string GetPassengersPercent(TrainNavigation navigation) {
		// Truncates, so 0.756 shows as 75%.
		return $"{(int)(GetPassengers(navigation) * 100f)}%";
	}

	public bool AcceptedOptional(TrainNavigation navigation) {
		return Accepted(navigation);
	}

	public DefValueArray Record(int id) {
		DefValueArray def = new DefValueArray(null, 0, id.ToString());
		def.Write("type", (int)Condition_type);
		def.Write("and", Is_and);
		def.Write("percent", percent);
		def.Write("less", less);
		return def;
	}

	public void GetData(SavingHeader header, SavingStream stream) {
		// The type byte comes first, but SetData starts at Is_and, so a reader must already be
		// past that byte.
		stream += (byte)(int)Condition_type;
		stream += Is_and;
		stream += percent;
		stream += less;
	}

	public void SetData(SavingHeader header, ReadingStream stream) {
		Is_and = (bool)stream;
		percent = (float)stream;
		less = (bool)stream;
	}
}
