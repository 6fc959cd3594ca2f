/*
 * Builds a structure tooltip for a commercial building, reusing the factory and goods tooltip
 * helpers. The constructor adds batch time, production and each output's goods chains only when
 * Speed is positive, then storage and workforce. Get appends attractiveness and upkeep. The static
 * GetStorage merges inputs and outputs into one capacity entry per goods and passes them to the
 * warehouse expansion storage display.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class CommercialBuildingTooltip : StructureTooltip
    {
        protected CommercialBuildingTooltip(CommercialBuildingEntity entity) : base(entity)
        {
            if (entity.Speed > 0)
            {
                // Inverts Speed scaled by 60; for example, Speed 0.01 gives 1 / 0.6 ≈ 1.67. The
                // Speed > 0 check keeps this from dividing by zero.
                float batch_time = 1 / (entity.Speed * 60);

                FactoryTooltip.AddBatchTime(this, batch_time);
                FactoryTooltip.AddProduction(this, entity.Input, entity.Output, batch_time);

                for (int i = 0; i < entity.Output.Length; i++)
                {
                    GoodsEntity good = entity.Output[i].Goods.Entity;

                    // Chains can be null, in which case no chains are shown for that goods.
                    if (good.Chains != null)
                        for (int j = 0; j < good.Chains.Length; j++)
                            GoodsTooltip.AttachChain(this, good.Chains[j]);
                }
            }

            GetStorage(entity);
            FactoryTooltip.AddWorkforce(this, entity.Workforce);
        }

        public static TooltipPreset Get(CommercialBuildingEntity entity)
        {
            CommercialBuildingTooltip prodtp = new CommercialBuildingTooltip(entity);

            ResidentialBuildingTooltip.AddAttractiveness(prodtp, entity.Attractiveness);
            prodtp.TryAttachUpkeep(entity);

            return prodtp;
        }

        private void GetStorage(CommercialBuildingEntity entity)
        {
            GetStorage(this, entity, LabelPresets.Color_silver);
        }
        public static void GetStorage(IUIList list, CommercialBuildingEntity entity, Color color)
        {
            // Nothing is shown when the building has neither inputs nor outputs.
            if (entity.Input.Length == 0 && entity.Output.Length == 0)
                return;

            GrowArray<Entity.Upgrades.Capacity> capacity = new GrowArray<Entity.Upgrades.Capacity>(8);

            for (int i = 0; i < entity.Input.Length; i++)
                capacity.Add(new Entity.Upgrades.Capacity(entity.Input[i]));
            for (int i = 0; i < entity.Output.Length; i++)
            {
                // Find also sees entries added by earlier outputs. An output whose goods already
                // has an entry, from an input or another output, adds its Amount to that entry
                // instead of creating a second one.
                int id = capacity.Find(other => other.Goods == entity.Output[i].Goods);

                if (id == -1)
                    capacity.Add(new Entity.Upgrades.Capacity(entity.Output[i]));
                else
                    capacity[id].AddAmount(entity.Output[i].Amount);
            }

            // The merged entries are shown against the world's ST_storage_settlement limitation.
            WarehouseExpansionTooltip.GetStorage(
                list, capacity.ToArray(), color, Main.World.Limitations.ST_storage_settlement);
        }
    }
}
