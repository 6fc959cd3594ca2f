/*
 * Builds the tooltip for a station platform: the generic entity tooltip plus a fuel storage
 * section, then upkeep added in Get.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using STMG.UI;
using STMG.UI.Control;
using static STMG.UI.Control.ControlContainer;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using static Sweet_Transit.UIPresets.Tooltips.FactoryTooltip;
using static Sweet_Transit.UIPresets.Tooltips.ResidentialBuildingTooltip;
using static Sweet_Transit.UIPresets.SelectionUITemplate;
using static Sweet_Transit.UIPresets.Tooltips.WarehouseExpansionTooltip;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class StationPlatformTooltip : EntityTooltip
    {
        protected StationPlatformTooltip(StationPlatformEntity entity) : base(entity)
        {
            GetFuelStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(StationPlatformEntity entity)
        {
            StationPlatformTooltip preset = new(entity);
            preset.TryAttachUpkeep(entity);
            return preset;
        }
        internal static void GetFuelStorage(IUIList preset, GoodsContainerEntity[] storage)
        {
            // Platforms with no containers add no fuel section.
            if (storage.Length == 0) return;

            //Get capacities
            Capacity[] capacity = new Capacity[storage.Length];
            for (int i = 0; i < capacity.Length; i++)
                capacity[i] = new Capacity(storage[i]);

            // Follows the residential storage helper, but passes 0 instead of the settlement
            // storage limitation and a localized fuel storage string as the last argument.
            WarehouseExpansionTooltip.GetStorage(preset, capacity, LabelPresets.Color_silver, 0, -1, Main.data.Localization.GetGeneral("fuel_storage"));
        }
    }
}
