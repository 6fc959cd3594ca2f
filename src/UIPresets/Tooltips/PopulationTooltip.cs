/*
 * Builds a hover tooltip that lists the population of each people type from the world threshold
 * data, then a separator and a total row. The private constructor creates the advanced preset with
 * a localized header. It then lays out one paper panel whose size comes from the rows added to it.
 * Get builds the tooltip and attaches it below a parent control. The row helpers Add and
 * AddSeparator come in through static imports and move a shared position passed by reference.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using STMG.UI.Control;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using static Sweet_Transit.UIPresets.Tooltips.FactoryTooltip;
using static Sweet_Transit.UIPresets.Tooltips.WarehouseExpansionTooltip;
using static Sweet_Transit.UIPresets.Tooltips.WealthTooltip;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class PopulationTooltip
    {
        private readonly TooltipPreset preset;

        private PopulationTooltip()
        {
            preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetHUD("tooltip_population"), 0);
            GetItems();
        }
        public static void Get(IControl parent)
        {
            var tooltip = new PopulationTooltip();
            tooltip.preset.AddToControlBellow(parent);
        }
        private void GetItems()
        {
            Panel panel = new(GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true
            };
            ControlCollection collection = new(ContentRectangle.Stretched);
            panel.TransferContent(collection);

            Vector2 size = PopulateItems(collection);

            panel.Size_local = size;
            preset.AddControl(panel);
        }
        private Vector2 PopulateItems(ControlCollection collection)
        {
            Vector3 position = new Vector3(0, 8, 0);

            // Only people types with a count above zero get a row, so types with zero population
            // are left out.
            for (int p = 0; p < Main.data.People.Length; p++)
            {
                if (Main.World.threshold.Population[(byte)p] > 0)
                {
                    // The index is copied into a variable declared inside the loop. A for-loop
                    // counter is one variable shared by every closure, so each lambda would
                    // otherwise read its final value instead of its own type's count.
                    byte index = (byte)p;
                    Add(collection, Main.data.People[p].Translated_name, () => Main.World.threshold.Population[index], ref position);
                }
            }

            AddSeparator(collection, ref position);
            Add(collection, Main.data.Localization.GetGeneral("total"), () => Main.World.threshold.Population.Total, ref position);

            // The returned size keeps Y as the row helpers left it. X is widened by a fixed 64
            // plus the Z component those helpers accumulated.
            position.X += 64 + position.Z;
            return new Vector2(position.X, position.Y);
        }
    }
}
