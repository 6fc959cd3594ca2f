/*
 * Defines a kind of person and loads its limits, prices, chart colour and worker graphics from a
 * definition. Load stores walker and graphics references by name only. OnLoadEnd later resolves
 * each one against the loaded data. Unlock marks this kind in the world's threshold table, using
 * the same Threshold_id that Type_id exposes.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using Sweet_Transit.World;

namespace Sweet_Transit.Entity
{
	public class PeopleEntity : EntityWithIcon
	{
		/// <summary>
		/// Exposes Threshold_id as a byte: the getter casts it down, and the setter assigns the
		/// byte back to it.
		/// </summary>
		public byte Type_id
		{
			get { return (byte)Threshold_id; }
			set { Threshold_id = value; }
		}
		public int Max_not_working { get; private set; }
		public float Max_not_working_percent { get; private set; }
		public float Max_travelers_percent { get; private set; }
		public float Travelers_percentage { get; private set; }
		public float Price_per_tile { get; private set; }
		public float Stamps_per_tile { get; private set; }
		public EntityReference<PopWorkerEntity>[] Graphics { get; private set; }
		public EntityReference<PopWorkerEntity>[] Walkers { get; private set; }
		public Color Chart_color { get; private set; }

		/// <summary>
		/// Looks up the localized entity text under this entity's name with "_single" appended, on
		/// every access.
		/// </summary>
		public string Name_single => Main.data.Localization.GetEntity(name + "_single");

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			Max_not_working = definition.GetInt("max_not_working", 100);
			Max_not_working_percent = definition.GetFloat("max_not_working_percent", 0.5f);
			Max_travelers_percent = definition.GetFloat("max_travelers_percent", 0.5f);
			Travelers_percentage = definition.GetFloat("travelers_percentage", -1);
			Price_per_tile = definition.GetFloat("travelers_price_per_tile", 1);
			Stamps_per_tile = definition.GetFloat("stamps_per_tile", 0);
			// Only the names of the Graphics child's children become references; the worker
			// entities themselves are resolved in OnLoadEnd.
			Graphics = EntityReference<PopWorkerEntity>.GetReferenceArray(definition.GetChild("Graphics").GetChildNameArray());

			GetWalkers(definition.GetChild("Walkers"));

			Chart_color = DefValueUtility.GetColor(definition, "chart_color");
		}

		/// <summary>
		/// With no Walkers node, or one with no children, a single reference named "walker_01" is
		/// used, so Walkers always holds at least one entry.
		/// </summary>
		private void GetWalkers(DefValueArray definition)
		{
			if(definition != null && definition.Children.Count > 0)
				Walkers = EntityReference<PopWorkerEntity>.GetReferenceArray(definition.GetChildNameArray());
			else
				Walkers = EntityReference<PopWorkerEntity>.GetReferenceArray(new string[] { "walker_01" });
		}

		/// <summary>
		/// Replaces the max_travelers_percent value that Load read from the definition.
		/// </summary>
		public void SetTravelers(float percent)
		{
			Max_travelers_percent = percent;
		}

		/// <summary>
		/// Resolves every graphics and walker reference; Load has to have filled both arrays first.
		/// </summary>
		public override void OnLoadEnd(Data data)
		{
			base.OnLoadEnd(data);

			for(int i = 0; i < Graphics.Length; i++)
				Graphics[i].Get(data);
			for(int i = 0; i < Walkers.Length; i++)
				Walkers[i].Get(data);
		}

		public void Unlock()
		{
			Main.World.threshold.People[Threshold_id] = true;
		}
	}
}
