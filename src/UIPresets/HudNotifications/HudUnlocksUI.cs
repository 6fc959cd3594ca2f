/*
 * Fills the unlock notification's list with rows for open threshold conditions, then rows for
 * completed ones, followed by the progression button. On each list update the conditions are read
 * from the selected city hall if there is one, otherwise from the world. Both row arrays are
 * rebuilt, reusing any row whose Condition object is still present and closing the rest with their
 * animation. RepopulateItems is then called for each non-empty group with a third argument: 0 for
 * the first group, otherwise the list height minus 7.
 */
using STMG.UI.Control;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.UIPresets.HudNotifications
{
    internal class HudUnlocksUI : HudNotificationItem
    {
        /// <summary>
        /// Rows from the last rebuild, in the order of their condition lists; slots are set to null
        /// while a rebuild takes their rows over.
        /// </summary>
        HudUnlockItem[] items;
        HudUnlockedItem[] unlocked;
        ProgressionButton button;

        public HudUnlocksUI(HudNotificationsUI parent) : base(parent, GraphicsCollection.Icon_unlocks)
        {
            items = new HudUnlockItem[0];
            unlocked = new HudUnlockedItem[0];

            Main_control.OnMouseStillTime += () => { TooltipPreset.AttachSimpleBellow(Main_control, Main.data.Localization.GetHUD("unlock_list")); };

            GetList();
        }

        /// <summary>
        /// Gets the amount of unlocks achieved.
        /// </summary>
        public int GetUnlocked()
        {
            // Counts the completed rows built by the last UpdateList, so it stays 0 until the list
            // first updates or GetChild runs.
            return unlocked.Length;
        }

        void GetList()
        {
            // The list starts at a zero rectangle holding only the button; GetItem adds the rows,
            // and UpdateList rebuilds them on every list update.
            list = new ControlCollection(ContentRectangle.Zero);
            list.OnUpdate += UpdateList;
            button = new ProgressionButton();
            list.Transfer(button.Main_control);
        }

        void UpdateList()
        {
            if (Main.World.selected.User_parent is CityHallUser)
            {
                var city_hall_user = (CityHallUser)Main.World.selected.User_parent;
                // Open rows must be rebuilt before completed rows, because the completed group's
                // offset depends on items.Length.
                GetThreshold(city_hall_user.Threshold.Open_conditions);
                GetThresholdUnlocked(city_hall_user.Threshold.Completed_conditions);
            }
            else
            {
                GetThreshold(Main.World.threshold.Open_conditions);
                GetThresholdUnlocked(Main.World.threshold.Completed_conditions);
            }

            RepopulateItems(new IHudNotificationItem[] { button }, 1,
                items.Length + unlocked.Length == 0 ? 0 : list.Size_local.Y - 7);
        }

        void GetThreshold(STVisual.Utility.GrowArray<ThresholdCondition> open_conditions)
        {
            // The new array follows the open list's order. GetItem moves reusable rows out of
            // items, so any entry still non-null afterwards belongs to a condition that is no
            // longer open and is closed.
            var new_items = new HudUnlockItem[open_conditions.Count];
            for (int i = 0; i < new_items.Length; i++)
                new_items[i] = GetItem(open_conditions[i]);

            for (int i = 0; i < items.Length; i++)
                if (items[i] != null)
                    items[i].Main_control.CloseWithAnimation(true);

            items = new_items;

            if (items.Length != 0)
                RepopulateItems(items, items.Length, 0);
        }
        /// <summary>
        /// Matches rows by reference and nulls the found slot, so each row is reused at most once.
        /// A condition listed twice gets a new row for its second entry, and new rows go into the
        /// list immediately.
        /// </summary>
        HudUnlockItem GetItem(ThresholdCondition condition)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null && items[i].Condition == condition)
                {
                    var outcome = items[i];
                    items[i] = null;
                    return outcome;
                }
            }
            var ret_val = new HudUnlockItem(condition);
            list.Transfer(ret_val.Main_control);
            return ret_val;
        }

        /// <summary>
        /// The same rebuild as GetThreshold but for completed conditions; each new HudUnlockedItem
        /// also receives the whole list.
        /// </summary>
        void GetThresholdUnlocked(STVisual.Utility.GrowArray<ThresholdCondition> open_conditions)
        {
            var new_items = new HudUnlockedItem[open_conditions.Count];
            for (int i = 0; i < new_items.Length; i++)
                new_items[i] = GetItem(open_conditions[i], open_conditions);

            for (int i = 0; i < unlocked.Length; i++)
                if (unlocked[i] != null)
                    unlocked[i].Main_control.CloseWithAnimation(true);

            unlocked = new_items;
            if (unlocked.Length != 0)
                RepopulateItems(unlocked, unlocked.Length, items.Length == 0 ? 0 : list.Size_local.Y - 7);
        }
        HudUnlockedItem GetItem(ThresholdCondition condition, STVisual.Utility.GrowArray<ThresholdCondition> conditions)
        {
            for (int i = 0; i < unlocked.Length; i++)
            {
                if (unlocked[i] != null && unlocked[i].Condition == condition)
                {
                    var outcome = unlocked[i];
                    unlocked[i] = null;
                    return outcome;
                }
            }
            var ret_val = new HudUnlockedItem(condition, conditions);
            list.Transfer(ret_val.Main_control);
            return ret_val;
        }

        /// <summary>
        /// Refreshes the rows before handing back the list, so the list is current when it is
        /// shown.
        /// </summary>
        protected override IControl GetChild()
        {
            UpdateList();
            return list;
        }
    }
}
