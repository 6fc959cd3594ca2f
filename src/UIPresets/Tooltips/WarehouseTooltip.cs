/*
 * Builds the warehouse tooltip by turning each storage container entity into a Capacity and
 * reusing the expansion tooltip's grid with the warehouse storage multiplier, followed by upkeep.
 */
using STMG.UI;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.World;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class WarehouseTooltip : StructureTooltip
    {
        protected WarehouseTooltip(WarehouseEntity entity): base(entity)
        {
            GetStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(WarehouseEntity entity)

        {
            WarehouseTooltip tooltip = new WarehouseTooltip(entity);
            tooltip.TryAttachUpkeep(entity);

            return tooltip;
        }

        internal static void GetStorage(IUIList preset, GoodsContainerEntity[] storage)
        {
            // An empty storage list adds no panel.
            if (storage.Length == 0)
                return;

            Capacity[] capacities = new Capacity[storage.Length];
            for (int i = 0; i < capacities.Length; i++)
                capacities[i] = new Capacity(storage[i]);

            // The world storage multiplier is added to this factor inside the shared GetStorage.
            WarehouseExpansionTooltip.GetStorage(preset, capacities, LabelPresets.Color_silver, Main.World.Limitations.ST_storage_warehouse);
        }
    }
}
