/*
 * Builds one HUD row for a threshold condition. The row is a dark panel holding a grid with a gold
 * header and a gold progress line. The header names the condition chain's current step, and the
 * progress line shows a current count over the step's Amount. Update walks the chain again on each
 * call and rewrites only the progress text. It reads counts from the selected city hall when one
 * is selected and from world totals otherwise, then widens the panel if the header text needs more
 * room.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.HudNotifications
{
    /// <summary>
    /// HudUnlocksUI creates one of these per open condition and keeps it across list rebuilds for
    /// as long as the same Condition object stays in the open list.
    /// </summary>
    internal class HudUnlockItem : IHudNotificationItem
    {
        /// <summary>
        /// Root control exposed as Main_control; it owns the grid, and its width is what the header
        /// measurements adjust.
        /// </summary>
        STMG.UI.Control.Panel main_panel;
        Grid grid;
        /// <summary>
        /// Second grid cell; UpdateProgress overwrites its text, and when no case applies the
        /// previous text is left in place.
        /// </summary>
        Label progress;

        /// <summary>
        /// HudUnlocksUI compares this by reference to decide whether a row can be reused, so it is
        /// set only once, in the constructor.
        /// </summary>
        public ThresholdCondition Condition { get; private set; }

        public IControl Main_control
        {
            get { return main_panel; }
        }

        public HudUnlockItem(ThresholdCondition condition)
        {
            Condition = condition;

            // The order matters: the grid must exist before the labels are transferred into it,
            // and GetHeader must place the header before GetProgress, because UpdateProgress reads
            // the header back from grid[0].
            GetMainControl();
            GetHeader();
            GetProgress();
        }

        /// <summary>
        /// Only the progress text and width are refreshed here; the header text keeps the step name
        /// chosen at construction, even after the chain has moved past that step.
        /// </summary>
        public void Update()
        {
            UpdateProgress();
        }

        /// <summary>
        /// Creates the panel hidden at opacity 0 and sets its close animation and tooltip triggers;
        /// the header later goes into grid cell (0,0) and the progress label into (0,1).
        /// </summary>
        void GetMainControl()
        {
            // Starts 200 wide and offset left by its own width, from where it slides in to sit
            // against the list's left edge like the other rows; GetHeader may widen it.
            main_panel = new STMG.UI.Control.Panel(
                new ContentRectangle(-200f, 0f, 200f, 70f, 1f),
                GraphicsCollection.Panel_dark_grey);
            main_panel.horizontal_alignment = HorizontalAlignment.left;
            main_panel.Opacity = 0f;
            main_panel.Margin_local = new FloatSpace(11f, 4f);
            main_panel.use_multi_texture = true;

            grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
            grid.Margin_local = new FloatSpace(4f);
            main_panel.TransferContent(grid);

            // On close, the panel animates its location toward (200, 0) and its opacity to 0, both
            // with a duration argument of 0.2.
            var animation = AnimationPresets.Location(new Vector2(200f, 0f), .2f);
            animation.Add(AnimationPresets.Opacity(0f, .2f));
            main_panel.SetCloseAnimation(animation);

            // A still hover and a mouse press both attach the same right-side unlock-list tooltip
            // for Condition.
            main_panel.OnMouseStillTime += () => { UnlockTooltip.AttachRightUnlockList(main_panel, Condition); };
            main_panel.OnMousePress += () => { UnlockTooltip.AttachRightUnlockList(main_panel, Condition); };
        }

        void GetHeader()
        {
            var header = LabelPresets.GetDefault("Condition", 16f);
            header.vertical_alignment = VerticalAlignment.center;
            // The margin is 8 divided by the label's zoom, so at a zoom of 2 the local margin is
            // 4.
            header.Margin_local = new FloatSpace(8f / header.Zoom_local);
            header.Color = LabelPresets.Color_gold;
            grid.Transfer(header, 0, 0);

            // The text is set after the label enters the grid and before the measurement below,
            // because the width check needs the final string.
            header.Text = GetHeaderName(Condition);
            // Required width is the text width plus 32 scaled by zoom. With text 250 wide at zoom
            // 1 that is 282, so the 200-wide panel grows to 282. Text 150 wide gives 182 and
            // leaves the panel at 200.
            float width = header.GetSizeText.X + 32f * header.Zoom_local;
            if (main_panel.Size_local.X < width)
                main_panel.Size_local = new Vector2(width, main_panel.Size_local.Y);
        }
        /// <summary>
        /// Public and static so other code can name a condition the same way. It starts at
        /// Item.Condition and follows After while Item.unlocked has reached the next step's
        /// Unlocks. Example: chain A, B (Unlocks 1), C (Unlocks 3) with unlocked 2 moves to B,
        /// stops before C, and names B.
        /// </summary>
        public static string GetHeaderName(ThresholdCondition condition)
        {
            var current_condition = condition.Item.Condition;
            // Find lowest unfinished condition
            while (current_condition.After != null)
            {
                if (condition.Item.unlocked >= current_condition.After.Unlocks)
                    current_condition = current_condition.After;
                else
                    break;
            }

            // For Population, Build and the goods types, a translated name is put into the {name}
            // placeholder of a short unlocking string. The name is looked up by the step's Name in
            // the people data, the world's threshold unlocks, or the goods data. PopulationTotal
            // needs no name, and any type not listed returns an empty string.
            ThresholdConditionEntity.Type type = current_condition.Check;
            switch (type)
            {
                case ThresholdConditionEntity.Type.Population:
                    var person_entity = Main.data.People[current_condition.Name];
                    return Main.data.Localization.GetUnlocking("population_short").
                        Replace("{name}", person_entity.Translated_name).ToString();
                case ThresholdConditionEntity.Type.PopulationTotal:
                    return Main.data.Localization.GetUnlocking("population_total_short");
                case ThresholdConditionEntity.Type.Build:
                    var threshold_unlock = Main.World.threshold.GetUnlock(current_condition.Name);
                    return Main.data.Localization.GetUnlocking("build_short").
                        Replace("{name}", threshold_unlock.Entity.Translated_name).ToString();
                case ThresholdConditionEntity.Type.GoodsMade:
                    var goods_entity = Main.data.Goods[current_condition.Name];
                    return Main.data.Localization.GetUnlocking("goods_made_short").
                        Replace("{name}", goods_entity.Translated_name).ToString();
                case ThresholdConditionEntity.Type.GoodsMadePerHour:
                    var goods_per_h_entity = Main.data.Goods[current_condition.Name];
                    return Main.data.Localization.GetUnlocking("goods_made_per_hour_short").
                        Replace("{name}", goods_per_h_entity.Translated_name).ToString();
                case ThresholdConditionEntity.Type.GoodsMadePerMin:
                    var goods_per_m_entity = Main.data.Goods[current_condition.Name];
                    return Main.data.Localization.GetUnlocking("goods_made_per_minute_short").
                        Replace("{name}", goods_per_m_entity.Translated_name).ToString();
            }
            return "";
        }

        /// <summary>
        /// The progress label is filled straight away by UpdateProgress, which at this point can
        /// already find the header in grid[0].
        /// </summary>
        void GetProgress()
        {
            progress = LabelPresets.GetDefault("Progress", 14f);
            progress.vertical_alignment = VerticalAlignment.center;
            progress.horizontal_alignment = HorizontalAlignment.left;
            progress.Margin_local = new FloatSpace(8f / progress.Zoom_local);
            progress.Color = LabelPresets.Color_gold;
            grid.Transfer(progress, 0, 1);

            UpdateProgress();
        }
        /// <summary>
        /// Finds the current chain step the same way as GetHeaderName, then writes the current
        /// count, a slash and that step's Amount, each formatted by CleanNumber. For example, 12
        /// inhabitants against an Amount of 50 gives 12 and 50 joined by a slash.
        /// </summary>
        void UpdateProgress()
        {
            var current_condition = Condition.Item.Condition;
            // Find lowest unfinished condition
            while (current_condition.After != null)
            {
                if (Condition.Item.unlocked >= current_condition.After.Unlocks)
                    current_condition = current_condition.After;
                else
                    break;
            }

            // With a city hall selected, the population cases count that city hall's inhabitants.
            // Otherwise they read the world threshold's Population. The Build and goods cases read
            // the same sources in both branches.
            if (Main.World.selected.User_parent is CityHallUser)
            {
                var city_hall_user = (CityHallUser)Main.World.selected.User_parent;

                switch (current_condition.Check)
                {
                    case ThresholdConditionEntity.Type.Population:
                        // Progress uses condition_reference, whereas the header uses the step's
                        // Name. If the reference is not the type this step expects, the text is
                        // not changed.
                        var person_entity = Condition.condition_reference as PeopleEntity;
                        if (person_entity != null)
                            progress.Text = StrConversions.CleanNumber(city_hall_user.inhabitants
                            .GetCountByType(person_entity)) + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.PopulationTotal:
                        // PopulationTotal needs no reference, so this case always writes text.
                        progress.Text = StrConversions.CleanNumber(city_hall_user.Inhabitants)
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.Build:
                        var threshold_unlock = Condition.condition_reference as ThresholdUnlock;
                        if (threshold_unlock != null)
                            progress.Text = StrConversions.CleanNumber(threshold_unlock.Built) + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMade:
                        var goods_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetTotal(goods_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMadePerHour:
                        var goods_per_h_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_per_h_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetPerHour(goods_per_h_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMadePerMin:
                        var goods_per_m_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_per_m_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetPerMinute(goods_per_m_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                }
            }
            else
            {
                switch (current_condition.Check)
                {
                    case ThresholdConditionEntity.Type.Population:
                        var person_entity = Condition.condition_reference as PeopleEntity;
                        if (person_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Population[person_entity])
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.PopulationTotal:
                        progress.Text = StrConversions.CleanNumber(Main.World.threshold.Population.Total)
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.Build:
                        var threshold_unlock = Condition.condition_reference as ThresholdUnlock;
                        if(threshold_unlock != null)
                            progress.Text = StrConversions.CleanNumber(threshold_unlock.Built) + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMade:
                        var goods_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetTotal(goods_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMadePerHour:
                        var goods_per_h_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_per_h_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetPerHour(goods_per_h_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                    case ThresholdConditionEntity.Type.GoodsMadePerMin:
                        var goods_per_m_entity = Condition.condition_reference as GoodsEntity;
                        if (goods_per_m_entity != null)
                            progress.Text = StrConversions.CleanNumber(Main.World.threshold.Goods_made.GetPerMinute(goods_per_m_entity))
                            + "/" + StrConversions.CleanNumber(current_condition.Amount);
                        break;
                }
            }

            // The width check uses the header stored in grid[0] and compares it with the fixed
            // starting width of 200. A header that fits within 200 leaves the current panel size
            // as it is.
            var label = grid[0] as Label;
            float width = label.GetSizeText.X + 32f * label.Zoom_local;
            if (200f < width)
                main_panel.Size_local = new Vector2(width, main_panel.Size_local.Y);
        }
    }
}
