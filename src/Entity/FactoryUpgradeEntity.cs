/*
 * Holds a list of upgrade effects built from the Upgrades block and applies them in order to a
 * shared values object.
 */
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.GameData;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class FactoryUpgradeEntity : EntityWithIcon
    {
        public IUpgrade[] Upgrades { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            // The Upgrades block is read without a null check, so every upgrade definition needs
            // one.
            var array = definition.GetChild("Upgrades");
            Upgrades = new IUpgrade[array.Children.Count];
            for (int i = 0; i < Upgrades.Length; i++)
                Upgrades[i] = UpgradeBuilder.Get(array.Children[i]);
        }
        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            for (int i = 0; i < Upgrades.Length; i++)
                Upgrades[i].OnLoadEnd(data);
        }
        /// <summary>
        /// Each effect's Calculate receives the same values and efficiency.
        /// </summary>
        internal void Apply(UpgradeValues values, float efficiency = 1)
        {
            for (int i = 0; i < Upgrades.Length; i++)
                Upgrades[i].Calculate(values, efficiency);
        }
    }
}
