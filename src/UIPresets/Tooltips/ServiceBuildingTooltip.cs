/*
 * Builds the hover tooltip for a service building on top of the structure tooltip. It shows a
 * panel with the service description and icon, then production inputs, storage, workforce, road
 * range and an inhabitants panel. Get then adds attractiveness and upkeep. The sections come from
 * static helpers of the factory, residential, station and other tooltip classes, and the order of
 * calls sets the order in which they are added.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using STMG.UI;
using STMG.UI.Control;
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
    public class ServiceBuildingTooltip : StructureTooltip
    {
        protected ServiceBuildingTooltip(ServiceBuildingEntity entity) : base(entity)
        {
            // Speed is per frame at 60 frames per second, so this is seconds per batch; a Speed of
            // 0 gives infinity.
            float batch_time = 1f / (entity.Speed * 60);
            AddService(entity);
            AddProduction(this, entity.Input, null, batch_time);
            ResidentialBuildingTooltip.GetStorage(this, entity.Storage);
            AddWorkforce(this, entity.Workforce);
            GetRoadRange(this, entity.Road_range);
            GetInhabitantsTooltip(entity.Inhabitants_capacity);
        }

        public static TooltipPreset Get(ServiceBuildingEntity entity)
        {
            ServiceBuildingTooltip preset = new(entity);
            ResidentialBuildingTooltip.AddAttractiveness(preset, entity.Attractiveness);
            preset.TryAttachUpkeep(entity);
            return preset;
        }
        private void AddService(ServiceBuildingEntity entity)
        {
            Panel panel = new(ContentRectangle.Zero, Panel_paper)
            {
                use_multi_texture = true
            };
            Grid grid = new(ContentRectangle.Stretched, 1, 2, SizeType.Ratio);
            panel.TransferContent(grid);

            LongText text = LabelPresets.GetDefaultText(entity.Service.Entity.Description, 16);
            text.horizontal_alignment = HorizontalAlignment.Center;
            text.vertical_alignment = VerticalAlignment.Center;
            text.Color = LabelPresets.Color_silver;
            // The description wraps at 500 pixels wide and is centred both ways in the top row.
            text.Desired_width = 500;
            grid.Transfer(text, 0, 0);

            // The top row gets the text height plus 16, and the panel adds 60 for the icon row. A
            // 40-pixel text gives a 56-pixel top row and a 116-pixel panel.
            float height = text.GetSizeText.Y + 16;
            grid.SetRow(0, SizeType.Absolute, height);
            height += 60;

            Image image = new(entity.Service.Entity.Icon)
            {
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Center
            };
            grid.Transfer(image, 0, 1);

            // Width follows the text plus 32, with 100 as the minimum.
            panel.Size_local = new Vector2(MathHelper.Max(text.GetSizeText.X + 32, 100), height);
            AddControl(panel);
        }
        private void GetInhabitantsTooltip(int amount)
        {
            // Buildings that house nobody add no inhabitants panel.
            if (amount == 0) return;
            Panel panel = new(ContentRectangle.Zero, Panel_paper)
            {
                use_multi_texture = true
            };

            Stack info = SelectionUITemplate.GetInfoLabel(Icon_inhabitants, out Label lbl);
            panel.TransferContent(info);

            lbl.Color = LabelPresets.Color_silver;
            // Capacity is scaled by the world population limitation and rounded by adding 0.5
            // before truncating. For example, 10 with a 0.25 bonus gives 12.5, plus 0.5 is 13,
            // which CleanNumberWithPlus then formats.
            lbl.Text = ((int)(amount * (1f + Main.World.Limitations.ST_population) + 0.5f)).CleanNumberWithPlus();
            info.OnMouseStillTime += () => TooltipPreset.AttachSimpleRight(info, Main.data.Localization.GetCityUI("inhabitants"));

            panel.Size_local = new Vector2(lbl.GetSizeText.X + 32 + 20, 50);
            AddControl(panel);
        }
    }
}
