/*
 * Builds hover tooltips for threshold unlock conditions: the requirement for the next stage, what
 * the condition unlocks or gifts, an optional icon badge, and, in edit mode, a button that forces
 * the unlock. AttachLeft and AttacRight attach a requirement tooltip made by GetCondition.
 * AttachUnlockTree builds that requirement part without badge or button and hands it to
 * AttachRightUnlockList, which appends unlock and gift panels and then adds the badge and button
 * once. Each list panel sizes itself from running row heights and its widest label. Text comes
 * from Main.data localization; edit mode, the cheated flag and multipliers come from Main.World.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Engine;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Goods;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using System;
using Sweet_Transit.GameData;
using TrainData = Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public static class UnlockTooltip
    {
        /// <summary>
        /// A null condition attaches nothing, and neither does a condition whose item has no
        /// condition entity, since GetCondition then returns null.
        /// </summary>
        public static void AttachLeft(IControl parent, ThresholdCondition condition, string? name = null) 
        {
            if (condition == null)
                return;

            TooltipPreset? tooltip = GetCondition(condition, name);

            tooltip?.AddToControlLeft(parent);
        }

        /// <summary>
        /// Same as AttachLeft, but the tooltip is placed to the right of the parent.
        /// </summary>
        public static void AttacRight(IControl parent, ThresholdCondition condition, string? name = null)
        {
            if (condition == null)
                return;

            TooltipPreset? tooltip = GetCondition(condition, name);

            tooltip?.AddToControlRight(parent);
        }

        /// <summary>
        /// The condition part is built without the unlock button and badge, so the list below
        /// adds each only once.
        /// </summary>
        public static void AttachUnlockTree(IControl parent, ThresholdCondition condition)
        {
            // This part is null when the item has no condition entity; AttachRightUnlockList then
            // creates its own preset with an "unlocks" or "gifts" header.
            TooltipPreset? prev_tooltip = GetCondition(condition, null, false);

            AttachRightUnlockList(parent, condition, prev_tooltip);
        }

        private static TooltipPreset? GetCondition(ThresholdCondition condition, string? name = null, bool cheats = true)
        {
            // When a name is given it becomes the header, and the lines below add the default
            // header text as a description instead.
            TooltipPreset tooltip = TooltipPreset.GetAdvanced(name ?? condition.GetHeader("unlock_condition"), 0);

            AddDescription(tooltip, condition);

            if (name != null)
                tooltip.AddDescription(condition.GetHeader("unlock_condition"));

            ThresholdConditionEntity? entity = condition.Item.Condition;

            // The tooltip built above is dropped here, so callers get null rather than a tooltip
            // with no requirement line.
            if (entity == null)
                return null;

            // Moves to the last stage whose Unlocks value the item's unlocked count has reached.
            // Example: unlocked = 2, stage A followed by B (Unlocks 1) and then C (Unlocks 3): 2
            // >= 1 moves to B, 2 < 3 stops there, so B's requirement is shown.
            while (entity.After != null && condition.Item.unlocked >= entity.After.Unlocks)
                entity = entity.After;

            // Each case fills a localized template's {name} and {amount} placeholders; a Check
            // value not listed here adds no requirement line, but the tooltip is still returned.
            switch (entity.Check)
            {
                case ThresholdConditionEntity.Type.Population:

                    PeopleEntity people = Main.data.People[entity.Name];

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("population")
                        .Replace("{name}", people.Translated_name)
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

                case ThresholdConditionEntity.Type.PopulationTotal:

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("population_total")
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

                case ThresholdConditionEntity.Type.Build:

                    // Build requirements take the display name from the world's threshold unlock
                    // for that name, not from the data tables the other cases read.
                    ThresholdUnlock other = Main.World.threshold.GetUnlock(entity.Name);

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("build")
                        .Replace("{name}", other.Entity.Translated_name)
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

                case ThresholdConditionEntity.Type.GoodsMade:

                    GoodsEntity goodsEntity = Main.data.Goods[entity.Name];

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("goods_made")
                        .Replace("{name}", goodsEntity.Translated_name)
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

                case ThresholdConditionEntity.Type.GoodsMadePerHour:

                    GoodsEntity goods_entity_per_hour = Main.data.Goods[entity.Name];

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("goods_made_per_hour")
                        .Replace("{name}", goods_entity_per_hour.Translated_name)
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

                case ThresholdConditionEntity.Type.GoodsMadePerMin:

                    GoodsEntity goods_entity_per_min = Main.data.Goods[entity.Name];

                    tooltip.AddDescription(Main.data.Localization.GetUnlocking("goods_made_per_minute")
                        .Replace("{name}", goods_entity_per_min.Translated_name)
                        .Replace("{amount}", StrConversions.CleanNumber(entity.Amount)));

                    break;

            }

            // The cheats flag lets AttachUnlockTree keep the badge and button off this part,
            // because the unlock list adds its own.
            if (cheats)
                AddAchievement(tooltip, condition);

            // The unlock button is offered only while the world is in edit mode.
            if (Main.World.edit_mode && cheats)
                AddCheats(tooltip, condition);

            return tooltip;
        }


        /// <summary>
        /// Adds unlock and gift panels to a new or given preset, then the badge and, in edit mode,
        /// the unlock button. With a given preset each panel carries its own inner heading, because
        /// the preset's header already describes the requirement. With nothing to list, the
        /// fallbacks below still attach something: a described tooltip, an edit-mode button
        /// tooltip, or a plain "unlocks_next_task" line.
        /// </summary>
        public static void AttachRightUnlockList(IControl parent, ThresholdCondition condition, TooltipPreset? _preset = null)
        {
            if (condition.Item.Entities.Length != 0)
            {
                if (_preset == null)
                {
                    _preset = TooltipPreset.GetAdvanced(condition.GetHeader("unlocks"), 0);

                    AddDescription(_preset, condition);
                    // A preset created here already has the "unlocks" header, so the panel gets no
                    // inner heading.
                    _preset.AddControl(GetUnlocks(condition));
                }
                else
                    _preset.AddControl(GetUnlocks(condition, condition.GetHeader("unlocks")));
            }

            // Gifts count as present when any gift goods exist or the coin or wealth capacity gift
            // is positive, even if the goods list is empty.
            if (condition.Item.Gifts.Length != 0 || condition.Item.Coins_gift > 0 || condition.Item.Wealth_capacity > 0)
            {
                // If the unlock block above already created a preset, this branch is skipped and
                // the gift panel gets its inner heading instead.
                if (_preset == null)
                {
                    _preset = TooltipPreset.GetAdvanced(condition.GetHeader("gifts"), 0);

                    AddDescription(_preset, condition);
                    _preset.AddControl(GetGifts(condition, false));
                }
                else
                    _preset.AddControl(GetGifts(condition, true));
            }


            // Badge and button are added here, after both panels, so each appears once.
            if (_preset != null)
            {
                AddAchievement(_preset, condition);

                if (Main.World.edit_mode)
                    AddCheats(_preset, condition);

                _preset.AddToControlRight(parent);
            }
            else if (condition.Item.Info != null || (condition.icon != null && !Main.World.cheated))
            {
                // Reached when there is nothing to list; the test matches the guards of
                // AddDescription and AddAchievement, so this tooltip holds at least a description
                // or a badge.
                _preset = TooltipPreset.GetAdvanced(condition.GetHeader("unlocks"), 0);

                AddDescription(_preset, condition);
                AddAchievement(_preset, condition);
                
                if (Main.World.edit_mode)
                    AddCheats(_preset, condition);


                _preset.AddToControlRight(parent);
            }
            else if (Main.World.edit_mode)
            {
                // Without info or badge, edit mode still needs a tooltip to carry the unlock
                // button; outside edit mode only a plain header line is attached.
                _preset = TooltipPreset.GetAdvanced(condition.GetHeader("unlocks_next_task"), 0);

                AddCheats(_preset, condition);
                _preset.AddToControlRight(parent);
            }
            else
                TooltipPreset.AttachSimpleRight(parent, condition.GetHeader("unlocks_next_task"));
        }

        /// <summary>
        /// Info is a key resolved through the achievement localization; without it no description
        /// is added.
        /// </summary>
        private static void AddDescription(TooltipPreset tooltip, ThresholdCondition condition)
        {
            if (condition.Item.Info == null)
                return;

            tooltip.AddDescription(Main.data.Localization.GetAchievement(condition.Item.Info));
        }

        /// <summary>
        /// The badge is skipped when there is no icon or the world is flagged as cheated. The paper
        /// panel is the icon plus 16 on each side, e.g. a 64 by 64 icon gives a 96 by 96 panel,
        /// stretched to the tooltip width with the icon centred.
        /// </summary>
        private static void AddAchievement(TooltipPreset tooltip, ThresholdCondition condition)
        {
            if (condition.icon == null || Main.World.cheated)
                return;

            const float Padding = 16f;

            Panel panel_icon = new Panel(new ContentRectangle(
                0f, 
                0f,
                condition.icon.Width + Padding * 2f, 
                condition.icon.Height + Padding * 2f), 
                GraphicsCollection.Panel_paper)
            {
                horizontal_alignment = HorizontalAlignment.Stretched,
                use_multi_texture = true
            };

            Image image = new Image(condition.icon)
            {
                horizontal_alignment = HorizontalAlignment.Middle,
                vertical_alignment = VerticalAlignment.Center,
            };

            panel_icon.TransferContent(image);
            tooltip.AddControl(panel_icon);
        }

        /// <summary>
        /// Lists unlocked entities as 50-high rows stacked by the running height, each with a
        /// preview in a fixed 50-wide column and the name beside it. An optional header takes the
        /// first 50, its text centred at 25. Width keeps the larger of the header text plus 24 and
        /// each name plus 80; the panel adds 16 to both sizes for the 8 margin on each side.
        /// Example: a header and two entities give height 150 and a panel 166 high.
        /// </summary>
        private static IControl GetUnlocks(ThresholdCondition condition, string? header = null)
        {
            float height = 0f;
            float width = 0f;

            Panel panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true,
            };

            ControlCollection unlocks = new ControlCollection(ContentRectangle.Stretched);
            unlocks.Margin_local = new STVisual.Utility.FloatSpace(8f);
            panel.TransferContent(unlocks);

            if (header != null)
            {
                Label label = LabelPresets.GetDefaultBold(header, 16f);

                label.horizontal_alignment = HorizontalAlignment.Middle;
                label.Color = LabelPresets.Color_silver;

                unlocks.Transfer(label);

                Vector2 size = label.GetSizeText;
                label.Location_local = new Vector2(0f, 25f - size.Y / 2f);

                height = 50f;
                width = size.X + 24f;
            }


            for (int i = 0; i < condition.Item.Entities.Length; i++)
            {
                // The row starts at the current height and is 50 high; the second column takes the
                // width left after the 50 icon column.
                Grid grid = new Grid(new ContentRectangle(0f, height, 0f, 50f, 1f), 2, 1, SizeType.Relative);
                grid.SetColumn(0, SizeType.Absolute, 50f);
                grid.horizontal_alignment = HorizontalAlignment.Stretched;
                grid.mouse_pass = false;

                unlocks.Transfer(grid);

                if (condition.Item.Entities[i].Entity is WagonEntity wagon)
                {
                    WagonSprite sprite = new WagonSprite(new TrainData.WagonItem(wagon), -1);

                    // (0, 30) / 0.5 evaluates to (0, 60).
                    sprite.main_control.Location_local = new Vector2(0f, 30f) / 0.5f;
                    sprite.main_control.Zoom_local = 0.3f;
                    sprite.main_control.horizontal_alignment = HorizontalAlignment.Left;
                    grid.Transfer(sprite.main_control, 0, 0 , 1, 1);
                }
                else if (condition.Item.Entities[i].Entity is TreeEntity tree)
                {
                    // Trunk and leaves are separate optional sprites layered in the same cell; the
                    // leaves take the first leaf colour.
                    if (tree.Foliage.Trunk != null) 
                    {
                        UISprite sprite = new UISprite(ContentRectangle.Zero, tree.Foliage.Trunk.Sprite.GetDrawSprite(0, 0));

                        sprite.horizontal_alignment = HorizontalAlignment.Middle;
                        sprite.vertical_alignment = VerticalAlignment.Center;

                        sprite.Location_local = new Vector2(0f, 100f);
                        sprite.Zoom_local = 0.3f;
                        grid.Transfer(sprite, 0, 0, 1, 1);
                    }

                    if (tree.Foliage.Leafs != null)
                    {
                        UISprite sprite = new UISprite(ContentRectangle.Zero, tree.Foliage.Leafs.GetDrawSprite(0, 0));

                        sprite.horizontal_alignment = HorizontalAlignment.Middle;
                        sprite.vertical_alignment = VerticalAlignment.Center;

                        sprite.Location_local = new Vector2(0f, 100f);
                        sprite.Zoom_local = 0.3f;
                        sprite.Color = tree.Foliage.Leaf_colors[0];
                        grid.Transfer(sprite, 0, 0, 1, 1);
                    }

                }
                else if (condition.Item.Entities[i].Entity is DecoEntity deco)
                {
                    // Base and top sprites are layered in the same cell and both tinted with the
                    // first leaf colour.
                    if (deco.Sprite != null)
                    {
                        UISprite sprite = new UISprite(ContentRectangle.Zero, deco.Sprite.Sprite.GetDrawSprite(0, 0));

                        sprite.horizontal_alignment = HorizontalAlignment.Middle;
                        sprite.vertical_alignment = VerticalAlignment.Center;

                        sprite.Color = deco.Leaf_colors[0];
                        sprite.Zoom_local = 0.35f;
                        grid.Transfer(sprite, 0, 0, 1, 1);
                    }

                    if (deco.Sprite_top != null)
                    {
                        UISprite sprite = new UISprite(ContentRectangle.Zero, deco.Sprite_top.Sprite.GetDrawSprite(0, 0));

                        sprite.horizontal_alignment = HorizontalAlignment.Middle;
                        sprite.vertical_alignment = VerticalAlignment.Center;

                        sprite.Color = deco.Leaf_colors[0];
                        sprite.Zoom_local = 0.35f;
                        grid.Transfer(sprite, 0, 0, 1, 1);
                    }
                }
                else
                {
                    // Entities without a special preview show their plain icon.
                    Image icon = new Image(condition.Item.Entities[i].Entity.Icon)
                    {
                        horizontal_alignment = HorizontalAlignment.Middle,
                        vertical_alignment = VerticalAlignment.Center,
                        Zoom_local = 0.35f
                    };

                    grid.Transfer(icon, 0, 0, 1, 1);
                }


                Label name = LabelPresets.GetDefault(condition.Item.Entities[i].Entity.Translated_name, 16f);
                name.Color = LabelPresets.Color_silver;
                name.Location_local = new Vector2(12f / name.Zoom_local, 0f);
                name.vertical_alignment = VerticalAlignment.Center;
                grid.Transfer(name, 1, 0, 1, 1);

                // Copied into a local so each hover handler keeps its own entity; capturing the
                // loop variable i would read its final value when the handler runs.
                EntityWithCost entity = condition.Item.Entities[i].Entity;
                grid.OnMouseStillTime += () => EntityTooltip.GetAuto(entity).AddToControlRight(grid);

                height += 50f;
                // The 80 leaves room for the 50-wide icon column in front of the name.
                width = MathF.Max(width, name.GetSizeText.X + 80f);
            }

            panel.Size_local = new Vector2(width + 16f, height + 16f);

            return panel;
        }

        /// <summary>
        /// Lists gifts as 30-high rows: coins, then wealth capacity, then each gift good, after an
        /// optional heading of text height plus 8. Width and height accumulate as in GetUnlocks,
        /// and the panel adds 16 for the margins.
        /// </summary>
        private static IControl GetGifts(ThresholdCondition condition, bool header)
        {
            float height = 0f;
            float width = 0f;

            Panel panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true,
            };

            ControlCollection gifts = new ControlCollection(ContentRectangle.Stretched);
            gifts.Margin_local = new STVisual.Utility.FloatSpace(8f);
            panel.TransferContent(gifts);

            // Only goods gifts are scaled by this build cost multiplier; coin and wealth capacity
            // amounts are shown unscaled. Example: a gift of 10 goods with a factor of 1.5 is
            // shown from 15.
            float goods_factor = Main.World.Limitations.M_build_cost;

            if (header)
            {
                Label label = LabelPresets.GetDefaultBold(Main.data.Localization.GetUnlocking("gifts"), 16f);
                label.Color = LabelPresets.Color_silver;

                label.horizontal_alignment = HorizontalAlignment.Middle;
                gifts.Transfer(label);

                height = TooltipPreset.Text_height + 8f;
                width = label.GetSizeText.X;
            }



            if (condition.Item.Coins_gift > 0)
            {
                ControlCollection group = new ControlCollection(new ContentRectangle(0f, height, 0f, 30f, 1f));
                group.horizontal_alignment = HorizontalAlignment.Stretched;
                gifts.Transfer(group);

                // The coin row and the wealth capacity row both use the income icon; the wealth
                // row tells them apart with a localized prefix.
                Image icon = new Image(GraphicsCollection.Icon_income);
                icon.vertical_alignment = VerticalAlignment.Center;
                group.Transfer(icon);


                Label name = LabelPresets.GetDefault(StrConversions.CleanNumberWithPlus(condition.Item.Coins_gift), 16f);
                name.Color = LabelPresets.Color_silver;
                name.Location_local = new Vector2(60f / name.Zoom_local, 0f);
                name.vertical_alignment = VerticalAlignment.Center;
                group.Transfer(name);

                height += 30f;
                width = MathF.Max(width, name.GetSizeText.X + 80f);
            }

            if (condition.Item.Wealth_capacity > 0)
            {
                ControlCollection group = new ControlCollection(new ContentRectangle(0f, height, 0f, 30f, 1f));
                group.horizontal_alignment = HorizontalAlignment.Stretched;
                gifts.Transfer(group);

                Image icon = new Image(GraphicsCollection.Icon_income);
                icon.vertical_alignment = VerticalAlignment.Center;
                group.Transfer(icon);


                Label name = LabelPresets.GetDefault(Main.data.Localization.GetUnlocking("wealth_capacity") + " " + StrConversions.CleanNumberWithPlus(condition.Item.Wealth_capacity), 16f);
                name.Color = LabelPresets.Color_silver;
                name.Location_local = new Vector2(60f / name.Zoom_local, 0f);
                name.vertical_alignment = VerticalAlignment.Center;
                group.Transfer(name);

                height += 30f;
                width = MathF.Max(width, name.GetSizeText.X + 80f);
            }


            for (int i = 0; i < condition.Item.Gifts.Length; i++)
            {
                ControlCollection group = new ControlCollection(new ContentRectangle(0f, height, 0f, 30f, 1f));
                group.horizontal_alignment = HorizontalAlignment.Stretched;
                gifts.Transfer(group);

                Image icon = new Image(condition.Item.Gifts[i].Goods.Entity.Icon)
                {
                    vertical_alignment = VerticalAlignment.Center,
                    Zoom_local = 0.3f,
                };
                group.Transfer(icon);


                Label name = LabelPresets.GetDefault(StrConversions.CleanNumberWithPlus(condition.Item.Gifts[i].Amount * goods_factor), 16f);
                name.Color = LabelPresets.Color_silver;
                name.Location_local = new Vector2(60f / name.Zoom_local, 0f);
                name.vertical_alignment = VerticalAlignment.Center;
                group.Transfer(name);

                height += 30f;
                width = MathF.Max(width, name.GetSizeText.X + 80f);
            }

            panel.Size_local = new Vector2(width + 16f, height + 16f);

            return panel;
        }

        /// <summary>
        /// The button panel is 40 high and as wide as the button text plus 32; pressing it runs
        /// Unlock for this condition.
        /// </summary>
        private static void AddCheats(TooltipPreset preset, ThresholdCondition condition)
        {
            Panel panel = new Panel(GraphicsCollection.Panel_paper)
            {
                use_multi_texture = true
            };
            Button button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetUnlocking("unlock"));
            panel.TransferContent(button);

            button.OnButtonPress += () => Unlock(condition);


            Label text = (Label)button.Content;
            panel.Size_local = new Vector2(32f + text.GetSizeText.X, 40f);

            preset.AddControl(panel);
        }

        /// <summary>
        /// Does nothing for a condition already unlocked. If the world threshold's Unlock returns
        /// true the cities are not touched; otherwise the condition is handed to
        /// city.Threshold.Unlock through Main.World.cities.Invoke.
        /// </summary>
        private static void Unlock(ThresholdCondition condition)
        {
            if (condition.Unlocked)
                return;

            if (Main.World.threshold.Unlock(condition))
                return;
            
            Main.World.cities.Invoke((city) => 
            {
                city.Threshold.Unlock(condition);
            });
        }
    }
}
