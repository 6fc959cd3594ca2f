/*
 * Reads population classes as named amounts from a definition's values and returns them sorted by
 * amount. The smallest amount has to be 0, or loading fails. Display names are localized city UI
 * text looked up on each access.
 */
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public struct PopulationClass
	{
		private string name;

		public int Amount { get; private set; }

		public string Name => Main.data.Localization.GetCityUI(name);

		public PopulationClass(DefValue value)
		{
			name = value.name;
			Amount = value.GetInt();
		}

		public static PopulationClass[] Get(DefValueArray definition)
		{
			GrowArray<PopulationClass> values = new GrowArray<PopulationClass>(definition.Values.Count);
			for(int i = 0; i < definition.Values.Count; i++)
				values.Add(new PopulationClass(definition.Values[i]));

			// Sorts ascending by amount using the Smaller comparison, so index 0 holds the
			// smallest class.
			values.Sort(Smaller);

			// For example, amounts 50, 0 and 200 sort to 0, 50, 200 and pass; amounts 10 and 50
			// throw.
			if(values[0].Amount != 0) throw new LoadingException("Smallest population class needs to be 0.");

			return values.Items;
		}

		/// <summary>
		/// Smaller comparison function
		/// </summary>
		private static bool Smaller(PopulationClass a, PopulationClass b)
		{
			return a.Amount < b.Amount;
		}
	}
}
