/*
 * Describes an add-on that a factory lists among its expansions, with its own upgrades, an
 * optional required expansion and a build limit. Load keeps names, OnLoadEnd resolves them, and
 * Apply passes the upgrade effects on to a values object. The free-build checks use the factory
 * expansion threshold counters.
 */
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.GameData;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class FactoryExpansionEntity : StructureEntity
    {
        public EntityReference<FactoryUpgradeEntity>[] Upgrades { get; private set; }
        public EntityReference<EntityWithCost> Build_next { get; private set; }
        public int Limit { get; private set; }
        public string Resource { get; private set; }
        public EntityReference<FactoryExpansionEntity> Requires { get; private set; }
        public bool Multiply_by_requirement { get; private set; }
        public bool Needs_road { get; private set; }
        public int Walker_every_batch { get; private set; }

        public FactoryExpansionEntity() : base()
        {
        }
        public FactoryExpansionEntity(int width, int height) : base(width, height)
        {
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            // Read from an "upgrades" name array. The later loops treat a null Upgrades as no
            // upgrades.
            Upgrades = EntityReference<FactoryUpgradeEntity>.GetReferenceArray(definition.GetArray("upgrades", null));
            Build_next = new EntityReference<EntityWithCost>(definition.GetString("build_next", null));
            // A negative limit is clamped to 0 just below.
            Limit = definition.GetInt("limit", 0);
            Resource = definition.GetString("resource", null);
            if (Limit < 0)
                Limit = 0;
            Requires = new EntityReference<FactoryExpansionEntity>(definition.GetString("requires", null));
            Multiply_by_requirement = definition.GetBool("multiply_by_requirement", false);
            Needs_road = definition.GetBool("needs_road", false);
            Walker_every_batch = definition.GetInt("walker_every_batch", 1);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            if (Upgrades != null)
                for (int i = 0; i < Upgrades.Length; i++)
                    Upgrades[i].Get(data);
            // Both throw if a name is given but not found, so a missing requirement or next build
            // stops loading.
            Build_next.Get(data);
            Requires.Get(data);
        }
        /// <summary>
        /// Hands the same values object and efficiency to each upgrade in order. The upgrades must
        /// be resolved by OnLoadEnd first, since Entity is read directly.
        /// </summary>
        public void Apply(UpgradeValues values, float efficiency = 1)
        {
            if (Upgrades != null)
                for (int i = 0; i < Upgrades.Length; i++)
                    Upgrades[i].Entity.Apply(values, efficiency);
        }

        public override bool IsFree()
        {
            return First_is_free && Main.World.threshold.Factory_expansions[Threshold_id].Built == 0;
        }
        public override bool IsFreeRemove()
        {
            return First_is_free && Main.World.threshold.Factory_expansions[Threshold_id].Built == 1;
        }
    }
}
