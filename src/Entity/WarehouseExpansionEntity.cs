/*
 * Describes a warehouse expansion structure that carries a limit and a list of capacity upgrades.
 * Load builds one Capacity per child of the Storage node, and OnLoadEnd resolves their goods.
 * Apply then adds each upgrade to an UpgradeValues, always on the input side.
 */
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class WarehouseExpansionEntity : StructureEntity
    {
        public Capacity[] Upgrades { get; private set; }
        public int Limit { get; private set; }

        /* Constructor */

        public WarehouseExpansionEntity()
        {
        }

        public WarehouseExpansionEntity(int width, int height) : base(width, height)
        {
        }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);

            Limit = definition.GetInt("limit");
            var g = definition.GetChild("Storage");
            // Without a Storage node, or with one that has no children, Upgrades stays null.
            // OnLoadEnd and Apply check for that case.
            if (g != null && g.Children.Count > 0)
            {
                Upgrades = new Capacity[g.Children.Count];
                for (int i = 0; i < Upgrades.Length; i++)
                {
                    // Passing false makes each upgrade add to input capacity, with the goods named
                    // by the child node itself.
                    Upgrades[i] = new Capacity(g.Children[i], false);
                }
            }
        }

        /* Logic */

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);

            if (Upgrades != null)
            {
                for (int i = 0; i < Upgrades.Length; i++)
                {
                    Upgrades[i].OnLoadEnd(data);
                }
            }
        }

        /* Modifiers */

        public void Apply(UpgradeValues values)
        {
            if (Upgrades != null)
            {
                for (int i = 0; i < Upgrades.Length; i++)
                {
                    // Uses the default efficiency of 1; Capacity does not use efficiency in any
                    // case.
                    Upgrades[i].Calculate(values);
                }
            }
        }

        /* Locals */

        public override bool IsFree()
        {
            // True only while First_is_free is set and the expansion threshold entry at
            // Threshold_id has Built equal to 0.
            return First_is_free && Main.World.threshold.Warehouse_expansions[Threshold_id].Built == 0;
        }

        public override bool IsFreeRemove()
        {
            // The same as IsFree, but with Built equal to 1.
            return First_is_free && Main.World.threshold.Warehouse_expansions[Threshold_id].Built == 1;
        }
    }
}
