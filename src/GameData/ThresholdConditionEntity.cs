/*
 * One unlock condition read from a definition: a check type, an entity name, a required amount and
 * a count of unlocked items, optionally chained to a further condition in an "After" child.
 * CheckIntegrity checks the amount and, for most types, that the name exists in the matching data
 * table.
 */
using STVisual.DefReader;
using Sweet_Transit.Entity;

namespace Sweet_Transit.GameData
{
    /// <summary>
    /// Player achievements.
    /// </summary>
    public class ThresholdConditionEntity
    {

        /// <summary>
        /// Condition type.
        /// </summary>
        public Type Check { get; private set; }

        /// <summary>
        /// Name of entity.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Entity amount.
        /// </summary>
        public int Amount { get; private set; }

        /// <summary>
        /// Amount of new items unlocked.
        /// </summary>
        public int Unlocks { get; private set; }

        /// <summary>
        /// Extended condition
        /// </summary>
        public ThresholdConditionEntity After { get; private set; }

        /// <summary>
        /// Load the specified definition.
        /// </summary>
        public ThresholdConditionEntity(DefValueArray definition)
        {
            // The type defaults to Build when absent.
            Check = (Type)definition.GetEnum("type", Type.Build, typeof(Type));
            // The ?? "" guards a null result so Trim can't throw.
            Name = definition.GetString("name", "") ?? "";
            Name = Name.Trim();
            Amount = definition.GetInt("amount", 1);
            Unlocks = definition.GetInt("unlocks", 0);

            definition = definition.GetChild("After");
            // Chains recursively: each After child builds its own condition. CheckIntegrity on
            // this object checks only its own fields.
            if (definition != null) After = new(definition);
        }

        public void CheckIntegrity()
        {
            // Amount must be positive; the default is 1.
            if (Amount <= 0) throw new LoadingException("Threshold " + Name + " condition amount cannot be <= 0");
            switch (Check)
            {
                // Build requires an entity that has a cost and is not a tree.
                case Type.Build:
                    var b = Main.data.GetByName(Name);
                    if (b != null && b is EntityWithCost && (b is not TreeEntity))
                        return;
                    throw new LoadingException("Entity was not found:" + Name);

                case Type.Population:
                    if (Main.data.People[Name] != null) return;
                    throw new LoadingException("Entity was not found:" + Name);

                // The three goods-based types share one lookup in the goods table. PopulationTotal
                // has no case, so only the amount check applies to it.
                case Type.GoodsMade or Type.GoodsMadePerMin or Type.GoodsMadePerHour:
                    if (Main.data.Goods[Name] != null) return;
                    throw new LoadingException("Entity was not found:" + Name);
            }
        }

        public void CheckIntegrityCity()
        {
        }

        public enum Type
        {
            Build,
            Population,
            PopulationTotal,
            GoodsMade,
            GoodsMadePerMin,
            GoodsMadePerHour,
        }
    }
}
