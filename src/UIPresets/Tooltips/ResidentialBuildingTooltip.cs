/*
 * Builds the hover tooltip for a residential building on top of the structure tooltip: an
 * inhabitants panel, the goods storage, and an attractiveness panel when it is nonzero. The
 * constructor adds the sections that only need the entity. Get then appends attractiveness and
 * upkeep, in that order. GetStorage and AddAttractiveness are internal static helpers that the
 * service building tooltip also calls.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using STMG.UI;
using STMG.UI.Control;
using System;
using System.Collections.Generic;
using System.Linq;
using static STMG.UI.Control.ControlContainer;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using static Sweet_Transit.UIPresets.Tooltips.FactoryTooltip;
using static Sweet_Transit.UIPresets.Tooltips.StationTooltip;
using static Sweet_Transit.UIPresets.Tooltips.WarehouseExpansionTooltip;
using static Sweet_Transit.UIPresets.Tooltips.WealthTooltip;
using static Sweet_Transit.UIPresets.City.CityUI;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class ResidentialBuildingTooltip : StructureTooltip
    {
        protected ResidentialBuildingTooltip(ResidentialBuildingEntity entity) : base(entity)
        {
            AddResidents(entity);
            GetStorage(this, entity.Storage);
        }

        public static TooltipPreset Get(ResidentialBuildingEntity entity)
        {
            ResidentialBuildingTooltip preset = new(entity);
            AddAttractiveness(preset, entity.Attractiveness);

            preset.TryAttachUpkeep(entity);
            return preset;
        }
        private void AddResidents(ResidentialBuildingEntity entity)
        {
            Panel panel = new(ContentRectangle.Zero, Panel_paper)
            {
                use_multi_texture = true
            };
            // One column and two ratio rows. The header row is then fixed at 40 pixels, leaving
            // the rest of the 100-pixel panel to the workforce count.
            Grid grid = new(ContentRectangle.Stretched, 1, 2, SizeType.Ratio);
            grid.SetRow(0, SizeType.Absolute, 40);
            panel.TransferContent(grid);


            Label text = LabelPresets.GetDefaultCenter(Main.data.Localization.GetCityUI("inhabitants"), 16);
            text.Color = LabelPresets.Color_silver;

            grid.Transfer(text, 0, 0);
            grid.Transfer(GetWorkforceCount(entity.Inhabitants_type.Entity, entity.Inhabitants, 0, 1), 0, 1);

            // Width is the header text plus 32 but never below 100. A 50-pixel header gives 100,
            // and a 90-pixel header gives 122.
            panel.Size_local = new Vector2(MathHelper.Max(text.GetSizeText.X + 32, 100), 100);
            AddControl(panel);
        }

        internal static void GetStorage(IUIList preset, GoodsContainerEntity[] storage)
        {
            // Buildings with no containers add no storage section.
            if (storage.Length == 0) return;

            //Convert to capacities
            Capacity[] capacity = new Capacity[storage.Length];
            for (int i = 0; i < capacity.Length; i++)
                capacity[i] = new Capacity(storage[i]);

            // Each container is wrapped in a Capacity. The shared warehouse layout then draws them
            // with the settlement storage limitation passed in.
            WarehouseExpansionTooltip.GetStorage(preset, capacity, LabelPresets.Color_silver, Main.World.Limitations.ST_storage_settlement, -1, null);
        }
        internal static void AddAttractiveness(TooltipPreset preset, int attractiveness)
        {
            // An attractiveness of zero adds no panel at all.
            if (attractiveness == 0) return;
            Panel panel = new(ContentRectangle.Zero, Panel_paper)
            {
                use_multi_texture = true
            };

            Stack info = SelectionUITemplate.GetInfoLabel(Icon_attractiveness, out Label lbl);
            panel.TransferContent(info);

            lbl.Color = LabelPresets.Color_silver;
            // Attractiveness is held scaled by 100, so a value of 150 becomes 1.5 before
            // CleanNumber formats it with 2.
            lbl.Text = ((double)(attractiveness / 100f)).CleanNumber(2);
            // Hovering still over the label opens the attractiveness explanation tooltip.
            info.OnMouseStillTime += () => GetAttractivenessTooltip(info);

            panel.Size_local = new Vector2(lbl.GetSizeText.X + 32 + 20, 50);
            preset.AddControl(panel);
        }
    }
}
