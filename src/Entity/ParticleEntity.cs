/*
 * Loads the base fields, then builds the dynamic particle set from the Particles child node;
 * nothing outside this class can replace it.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
	public class ParticleEntity : EntityBase
	{
		public DynamicParticleEntity[] Particles { get; private set; }

		public override void Load(DefValueArray definition, Data data)
		{
			base.Load(definition, data);

			Particles = DynamicParticleEntity.LoadArray(definition.GetChild("Particles"), data);
		}
	}
}
