/*
 * Base for city buildings. It adds an attractiveness score stored as a scaled integer, and a flag
 * that upgrade links on other entities set.
 */
using Sweet_Transit.World;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    /// <summary>
    /// Additional variables for city buildings.
    /// </summary>
    public abstract class CityBuildingEntity : StructureEntity
    {
        public const int Atr_accuracy = 100;

        public bool can_be_upgraded_to = false;

        public int Attractiveness { get; protected set; }

        public CityBuildingEntity() { }

        public CityBuildingEntity(int width, int height) : base(width, height) { }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);

            // Scaled by Atr_accuracy and truncated, so 0.257 becomes 25.
            Attractiveness = (int)(definition.GetFloat("attractiveness", 0f) * Atr_accuracy);
        }
    }
}
