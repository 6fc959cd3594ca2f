/*
 * Builds the hover tooltip for a factory-type structure as a vertical stack of paper panels. The
 * sections are, in order: deposit requirement, batch time, storage, per-minute production, the
 * production chains of each output good and workforce. Get then adds attractiveness and upkeep
 * after the constructor returns. The static helpers are internal or public so other tooltips can
 * add the same sections, and most add no panel when given nothing to show: a null deposit, a zero
 * batch time or empty arrays. Per-minute rates come from the batch time the constructor derives,
 * which AddBatchTime shows and AddProduction converts. Good and worker icons open their own
 * tooltips on hover, and the deposit button looks up a matching deposit in the world.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.Entity.Upgrades;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class FactoryTooltip : StructureTooltip
    {
        /// <summary>
        /// Protected, so outside code gets a factory tooltip through Get, which also adds the
        /// attractiveness and upkeep sections; sections appear in the order of the calls below.
        /// </summary>
        protected FactoryTooltip(FactoryEntity entity) : base(entity)
        {
            // Storage lists every input container first and then every output container, so the
            // storage section shows inputs before outputs; 8 is only the starting size and the
            // array grows past it.
            STVisual.Utility.GrowArray<GoodsContainerEntity> storage = new STVisual.Utility.GrowArray<GoodsContainerEntity>(8);
            for (int i = 0; i < entity.Input.Length; i++) storage.Add(entity.Input[i]);
            for (int i = 0; i < entity.Output.Length; i++) storage.Add(entity.Output[i]);
            // Speed_tooltip is batches per frame at 60 frames a second, so batch_time is seconds
            // per batch, as FactoryUser.Production_time: a speed of 0.5 gives 1 / 30 = 0.0333 s,
            // which AddProduction turns into a per-minute rate. A speed of zero gives an infinite
            // batch time here.
            float batch_time = 1f / (entity.Speed_tooltip * 60f);
         
            // AddDeposit adds nothing when the factory's deposit entity is null.
            AddDeposit(this, entity.Deposit.Entity);
            AddBatchTime(this, batch_time);
            GetStorage(this, storage.ToArray()); 
            // Receives the batch time in seconds, not a speed; AddProduction divides it by 60
            // itself to get minutes per batch.
            AddProduction(this, entity.Input_tooltip, entity.Output_tooltip, batch_time);

            // Chains come from output goods only, one panel per chain, so a chain listed on two
            // outputs appears twice; a good with null Chains adds nothing.
            for (int i = 0; i < entity.Output_tooltip.Length; i++)
            {
                GoodsEntity goods = entity.Output_tooltip[i].Goods.Entity;
                if (goods.Chains != null)
                    for (int j = 0; j < goods.Chains.Length; j++)
                        GoodsTooltip.AttachChain(this, goods.Chains[j]);
            }

            AddWorkforce(this, entity.Workforce_tooltip); 
        }

        public static TooltipPreset Get(FactoryEntity entity)
        {
            FactoryTooltip tooltip = new FactoryTooltip(entity);
            // Attractiveness and upkeep are added here rather than in the constructor, so they
            // follow the workforce section.
            ResidentialBuildingTooltip.AddAttractiveness(tooltip, entity.Attractiveness); 
            tooltip.TryAttachUpkeep(entity); 
            return tooltip; 
        }

        internal static void GetStorage(IUIList preset, GoodsContainerEntity[] storage)
        {
            // An empty array adds no panel; otherwise each container is wrapped in a Capacity and
            // handed to the warehouse storage builder with silver text and the world's production
            // storage limit.
            if (storage.Length == 0) return;
            Capacity[] capacity = new Capacity[storage.Length];
            for (int i = 0; i < capacity.Length; i++) capacity[i] = new Capacity(storage[i]);
            WarehouseExpansionTooltip.GetStorage(preset, capacity, LabelPresets.Color_silver, Main.World.Limitations.ST_storage_production, -1, null);
        }

        /// <summary>
        /// Builds one panel of per-minute goods counts. With both inputs and outputs it uses a 2×2
        /// grid: the header row spans both columns, inputs go in the left column, outputs in the
        /// right, and the produce arrow is centered across both. With only one side it uses a
        /// one-column grid under a consumes or produces header. Inputs show as negative counts, and
        /// when both arrays are null or empty nothing is added.
        /// </summary>
        internal static void AddProduction(TooltipPreset preset, FactoryGoodsEntity[] input, FactoryGoodsEntity[] output, float speed)
        {
            STMG.UI.Control.Panel panel = new STMG.UI.Control.Panel(STMG.UI.Control.ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;
            // speed comes in as batch_time, seconds per batch; divided by 60 it is minutes per
            // batch, so Amount / speed (Amount * 60 / batch_time) is the amount per minute. With
            // batch_time 0.0333 s, speed becomes 0.000556 and an Amount of 2 shows as 3600 per
            // minute.
            speed /= 60f;

            if (input != null && input.Length > 0)
            {
                float width = 200;
                // Height is 60 per good for the longer of the two lists plus 40 for the header
                // row: 3 inputs and 2 outputs give 180 + 40 = 220.
                float y = input.Length * 60;

                if (output != null && output.Length > 0)
                {
                    STMG.UI.Control.Grid grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 2, 2, STMG.UI.Control.SizeType.Percent);
                    grid.SetRow(0, STMG.UI.Control.SizeType.Fixed, 40f);
                    panel.TransferContent(grid);
                    // With two columns the panel is at least 400 wide, each column holding a
                    // 180-wide good entry; GetHeader can only widen it further.
                    width = 400f;

                    grid.Transfer(GetHeader(Main.data.Localization.GetBuildMode("produces"), ref width), 0, 0, 2, 1);   
                    y = Microsoft.Xna.Framework.MathHelper.Max(y, output.Length * 60);

                    for (int i = 0; i < output.Length; i++)
                        grid.Transfer(GetGoodCount(output[i].Goods.Entity, (int)(output[i].Amount / speed + 0.5f), i, output.Length), 1, 1, 1, 1);

                    for (int i = 0; i < input.Length; i++)
                        grid.Transfer(GetGoodCount(input[i].Goods.Entity, -(int)(input[i].Amount / speed + 0.5f), i, input.Length), 0, 1, 1, 1);

                    STMG.UI.Control.Image arrow = new STMG.UI.Control.Image(GraphicsCollection.Icon_produce);
                    arrow.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Mid;
                    arrow.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
                    // The arrow spans both columns of the goods row and is centered, so it sits
                    // between the input and output stacks.
                    grid.Transfer(arrow, 0, 1, 2, 1);

                    if (width < 400f) width = 400f;
                }
                else
                {
                    STMG.UI.Control.Grid grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 1, 2, STMG.UI.Control.SizeType.Percent);
                    grid.SetRow(0, STMG.UI.Control.SizeType.Fixed, 40f);
                    panel.TransferContent(grid);

                    grid.Transfer(GetHeader(Main.data.Localization.GetBuildMode("consumes"), ref width), 0, 0, 1, 1);

                    for (int i = 0; i < input.Length; i++)
                        grid.Transfer(GetGoodCount(input[i].Goods.Entity, -(int)(input[i].Amount / speed + 0.5f), i, input.Length), 0, 1, 1, 1);

                    if (width < 200f) width = 200f;
                }

                // 32 of width is padding around the grid: width 400 and height 220 give a 432×260
                // panel.
                panel.Size_local = new Microsoft.Xna.Framework.Vector2(width + 32f, y + 40f); 
            }
            else if (output != null && output.Length > 0)
            {
                STMG.UI.Control.Grid grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 1, 2, STMG.UI.Control.SizeType.Percent);
                grid.SetRow(0, STMG.UI.Control.SizeType.Fixed, 40f);
                panel.TransferContent(grid);

                float width = 200;
                grid.Transfer(GetHeader(Main.data.Localization.GetBuildMode("produces"), ref width), 0, 0, 1, 1);

                float y = output.Length * 60;
                for (int i = 0; i < output.Length; i++)
                    grid.Transfer(GetGoodCount(output[i].Goods.Entity, (int)(output[i].Amount / speed + 0.5f), i, output.Length), 0, 1, 1, 1);

                panel.Size_local = new Microsoft.Xna.Framework.Vector2(width + 32f, y + 40f);
            }
            else return;

            preset.AddControl(panel);
        }

        /// <summary>
        /// Returns a centered silver header label and raises width, never lowers it, to the text
        /// width plus 32: a 250-wide text turns width 200 into 282.
        /// </summary>
        private static STMG.UI.Control.IControl GetHeader(string header, ref float width)
        {
            STMG.UI.Control.Label label = LabelPresets.GetDefaultCenter(header, 16f);
            label.Color = LabelPresets.Color_silver;

            width = Microsoft.Xna.Framework.MathHelper.Max(width, label.GetSizeText.X + 32f);
            return label;
        }

        private static STMG.UI.Control.IControl GetGoodCount(GoodsEntity entity, int production, int i, int count)
        {
            STMG.UI.Control.ControlCollection collection = new STMG.UI.Control.ControlCollection(new STMG.UI.Control.ContentRectangle(
                0f, 60 * i - (count - 1) * 30, 180f, 60f, 1f));
            collection.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Mid;
            collection.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
            collection.mouse_pass = false; 

            STMG.UI.Control.Image image = new STMG.UI.Control.Image(entity.Icon);
            image.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
            image.ZoomFitHeight(50f);
            collection.Transfer(image); 

            // A zero count shows only the icon; a negative one gets a leading minus, so -3 is
            // written as -x3/ followed by the localized minute unit.
            if (production != 0)
            {
                string text; 
                if (production < 0) text = $"-x{-production}/{Main.data.Localization.GetGeneral("unit_minute")}";
                else text = $"x{production}/{Main.data.Localization.GetGeneral("unit_minute")}"; 

                STMG.UI.Control.Label label = LabelPresets.GetDefault(text, 16f);
                label.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
                label.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Right;
                label.Color = LabelPresets.Color_silver;
                collection.Transfer(label);

                // Width is the icon's zoomed width plus the label's text width, so both fit side
                // by side.
                collection.Size_local = new Microsoft.Xna.Framework.Vector2(
                    image.Size_local.X * image.Zoom_local + label.GetSizeText.X, 60f);
            }
            else collection.Size_local = new Microsoft.Xna.Framework.Vector2(image.Size_local.X * image.Zoom_local, 60f);

            // Hovering still over the entry opens that good's own tooltip to the right of this
            // entry.
            collection.OnMouseStillTime += () => GoodsTooltip.Get(collection, entity);
            return collection; 
        }

        internal static void AddBatchTime(TooltipPreset preset, float batch_time)
        {
            // Only an exact zero batch time skips the panel.
            if (batch_time == 0f) return; 

            STMG.UI.Control.Panel panel = new STMG.UI.Control.Panel(STMG.UI.Control.ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;

            // The {time} placeholder in the localized text is replaced with the formatted batch
            // time; the panel is 32 wider than the text and 50 high.
            STMG.UI.Control.Label label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetBuildMode("batch_time").Replace("{time}", StrConversions.GetTime(batch_time)), 16f);
            label.Color = LabelPresets.Color_silver;
            panel.TransferContent(label);
            panel.Size_local = new Microsoft.Xna.Framework.Vector2(label.GetSizeText.X + 32f, 50f); 
            preset.AddControl(panel);
        }

        internal static void AddDeposit(TooltipPreset preset, DepositEntity entity)
        {
            // Factories without a deposit requirement get no deposit section.
            if (entity == null) return;

            STMG.UI.Control.Panel panel = new STMG.UI.Control.Panel(STMG.UI.Control.ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;

            STMG.UI.Control.ControlCollection collection = new STMG.UI.Control.ControlCollection(STMG.UI.Control.ContentRectangle.Stretched);
            panel.TransferContent(collection); 

            STMG.UI.Control.Label label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetFactoryUI("requires").Replace("{name}", entity.Translated_name), 16f);
            // 16 is divided by the label's zoom so the margin comes out as 16 once that zoom is
            // applied.
            label.Margin_local = new STVisual.Utility.FloatSpace(16f / label.Zoom_local); 
            label.Color = LabelPresets.Color_silver;
            collection.Transfer(label);

            // A 50×50 locate button, right-aligned in the same collection as the label; the panel
            // width adds 40 beyond the text padding for it.
            STMG.UI.Control.Button button = ButtonPresets.Icon(new STMG.UI.Control.ContentRectangle(0f, 0f, 50f, 50f, 1f), GraphicsCollection.Icon_locate);
            button.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Right;
            button.Margin_local = new STVisual.Utility.FloatSpace(1000, 0f, 0f, 0f); 
            // The deposit entity is captured, so each press runs a fresh search through
            // FindDeposit at that moment.
            button.OnButtonPress += () => FindDeposit(entity);
            collection.Transfer(button);

            panel.Size_local = new Microsoft.Xna.Framework.Vector2(label.GetSizeText.X + 32f + 40f, 50);
            preset.AddControl(panel); 
        }

        /// <summary>
        /// Looks up a deposit of the given kind through DepositSearch; if one is found the world
        /// selection selects and tracks it, otherwise the UI error sound plays and nothing is
        /// selected.
        /// </summary>
        public static void FindDeposit(DepositEntity entity)
        {
            DepositUser deposit = DepositSearch.Find(entity);
            if (deposit != null) Main.World.selected.SelectAndTrack(deposit);
            else GameData.Defaults.sound_error.PlayUI(); 
        }

        internal static void AddWorkforce(TooltipPreset preset, PeopleContainerEntity[] workforce)
        {
            // An empty workforce array adds no section.
            if (workforce.Length == 0) return; 

            STMG.UI.Control.Panel panel = new STMG.UI.Control.Panel(STMG.UI.Control.ContentRectangle.Zero, GraphicsCollection.Panel_paper);
            panel.use_multi_texture = true;

            STMG.UI.Control.Grid grid = new STMG.UI.Control.Grid(STMG.UI.Control.ContentRectangle.Stretched, 1, 2, STMG.UI.Control.SizeType.Percent);
            grid.SetRow(0, STMG.UI.Control.SizeType.Fixed, 40f);
            panel.TransferContent(grid);

            STMG.UI.Control.Label label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetBuildMode("workforce"), 16f);
            label.Color = LabelPresets.Color_silver;
            grid.Transfer(label, 0, 0, 1, 1); 

            int count = workforce.Length; 
            for (int i = 0; i < count; i++)
                grid.Transfer(GetWorkforceCount(workforce[i].People.Entity, workforce[i].Capacity, i, count), 0, 1, 1, 1);

            // Width is the larger of the header text plus 32 and 100 per worker type, so 3 types
            // give at least 300; height is fixed at 100.
            panel.Size_local = new Microsoft.Xna.Framework.Vector2(Microsoft.Xna.Framework.MathHelper.Max(label.GetSizeText.X + 32f, count * 100f), 100f); 
            preset.AddControl(panel); 
        }

        internal static STMG.UI.Control.IControl GetWorkforceCount(PeopleEntity entity, int amount, int i, int count)
        {
            // Centers count entries, spaced 100 apart and each 90 wide, about the cell middle:
            // count 2 gives x offsets -50 and 50.
            STMG.UI.Control.ControlCollection collection = new STMG.UI.Control.ControlCollection(new STMG.UI.Control.ContentRectangle(
                100 * i - (count - 1) * 50, 0f, 90f, 60f, 1f));
            collection.mouse_pass = false;
            collection.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Mid;
            collection.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;

            STMG.UI.Control.Image image = new STMG.UI.Control.Image(entity.Icon);
            image.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
            image.ZoomFitHeight(70f);
            collection.Transfer(image); 

            // Shows x and the amount only when it is positive; zero or less leaves the icon alone.
            if (amount > 0)
            {
                STMG.UI.Control.Label label = LabelPresets.GetDefault("x" + amount, 16f);
                label.vertical_alignment = STMG.UI.Control.VerticalAlignment.Mid;
                label.horizontal_alignment = STMG.UI.Control.HorizontalAlignment.Right;
                label.Color = LabelPresets.Color_silver;
                collection.Transfer(label);

                collection.Size_local = new Microsoft.Xna.Framework.Vector2(
                    image.Size_local.X * image.Zoom_local + label.GetSizeText.X, 60f);
            }
            else collection.Size_local = new Microsoft.Xna.Framework.Vector2(image.Size_local.X * image.Zoom_local, 60f); 

            // Hovering still over the entry opens the tooltip of that people type to the right of
            // this entry.
            collection.OnMouseStillTime += () => PeopleTooltip.Get(collection, entity); 
            return collection; 
        }
    }
}
