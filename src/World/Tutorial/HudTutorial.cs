/*
 * Walks the player through the HUD one box at a time, picking the first unfinished part from the
 * GlobalTutorial hud flags. Each box's completion callback flips its own flag. Back actions set
 * the current flag and clear the previous one, so the chain reopens one box earlier. When
 * finish_with_task is set, the problems box becomes a task and two extra parts, selection and
 * context, follow it. Finished hands control back through on_end, or re-enables the build menu
 * HUD, once every flag is set or the tutorial was abandoned through on_back.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.User;
using System;
using static Sweet_Transit.Main;

namespace Sweet_Transit.World.Tutorial
{
    public class HudTutorial : LinearTutorialBase
    {
        /// <summary>
        /// on_end runs when the tutorial finishes. on_back, if given, adds a Back button to the
        /// intro box that leaves this tutorial.
        /// </summary>
        private Action on_end, on_back;
        /// <summary>
        /// selection and context start true, meaning skipped. Only GetProblems with
        /// finish_with_task sets them false. invalid marks the tutorial as abandoned through
        /// on_back.
        /// </summary>
        private bool invalid, selection = true, context = true;
        public bool finish_with_task;

        public HudTutorial(Action on_end = null, Action on_back = null)
        {
            // A zero last position is treated as unset, and the box is defaulted to the horizontal
            // center, one third down the back buffer.
            if (TutorialBoxUI.last_position == Vector2.Zero)
                TutorialBoxUI.last_position = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f, Main.graphics.PreferredBackBufferHeight / 3f);

            this.on_end = on_end;
            this.on_back = on_back;
            GetNextTask();
            Main.World.selected.Deselect();
        }

        public override bool Finished()
        {
            // The tutorial ends only after its last box has closed. It ends when it was abandoned
            // or when all HUD parts are done.
            if (invalid || GlobalTutorial.hud)
                if (tooltip == null)
                {
                    if (on_end == null)
                        Main.World.Limitations.SetHudBM(true);
                    else
                        on_end();

                    return true;
                }

            return false;
        }

        protected override void GetNextTask()
        {
            // An abandoned tutorial builds no further boxes, so tooltip stays null and Finished
            // can end it.
            if (invalid)
                return;

            // The first flag still false picks the box. When nothing is left, hud is set and no
            // new box is created.
            if (!GlobalTutorial.hud_intro)
                GetIntro();
            else if (!GlobalTutorial.hud_time)
                GetTime();
            else if (!GlobalTutorial.hud_time_toggle)
                GetTimeToggle();
            else if (!GlobalTutorial.hud_info)
                GetInfo();
            else if (!GlobalTutorial.hud_unlockables)
                GetUnlockables();
            else if (!GlobalTutorial.hud_problems)
                GetProblems();
            else if (!selection)
                GetSelection();
            else if (!context && SelectionCompleted())
                GetContext();
            else
                GlobalTutorial.hud = true;

            tooltip?.Show();
        }

        private void GetIntro()
        {
            Main.World.Limitations.SetHudTime(true);
            Main.World.Limitations.SetHudInfo(true);
            Main.World.Limitations.SetHudNotifications(true);
            // The completion callback toggles rather than sets the flag. If a back action that has
            // already set it true runs first, the toggle leaves it false and the same box is shown
            // again.
            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_intro = !GlobalTutorial.hud_intro);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_intro"));

            if (on_back != null)
                tooltip.AddNextBackButtons(() => { on_back(); invalid = true; GlobalTutorial.hud_intro = true; }, "next");
            else
                tooltip.AddNextButton("next");
        }

        private void GetTime()
        {
            ContentSize size = FocusTime();
            // Places the box at the left edge of the time panel's area, 32 below its bottom.
            Vector2 pos = new Vector2(size.x, size.height + 32);

            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_time = !GlobalTutorial.hud_time, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_time"));
            // Back marks time done and clears intro, so the next pass reopens the intro box.
            tooltip.AddNextBackButtons(() => { GlobalTutorial.hud_time = true; GlobalTutorial.hud_intro = false; }, "next");
        }

        private void GetTimeToggle()
        {
            ContentSize size = FocusTime();
            Vector2 pos = new Vector2(size.x, size.height + 32);

            string text = Main.data.Localization.GetTutorial("hud_time_toggle");
            // {keys} is filled with the key bound to index 13 of Main.keys.
            text = text.Replace("{keys}", Main.keys.GetKey(13));

            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_time_toggle = !GlobalTutorial.hud_time_toggle, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(text);
            tooltip.AddNextBackButtons(() => { GlobalTutorial.hud_time_toggle = true; GlobalTutorial.hud_time = false; }, "next");
        }

        #region Focus shortcuts

        /// <summary>
        /// Returns the screen rectangle around the time HUD in the top-right corner: the panel size
        /// plus padding, scaled by the GUI zoom. Example: at zoom 1 and a width of 300, the width
        /// is 316, so x is 1604 on a 1920-wide buffer.
        /// </summary>
        public static ContentSize FocusTime()
        {
            ContentSize size = new ContentSize();
            size.width = HudTimeUI.Width + 16;
            size.height = HudTimeUI.Height + 80 + 16;
            size.width *= ui_gui.Zoom;
            size.height *= ui_gui.Zoom;

            size.x = graphics.PreferredBackBufferWidth - size.width;
            return size;
        }

        #endregion

        private void GetInfo()
        {
            // Enables selecting the warehouse while the info bar is explained.
            Main.World.Limitations.S_warehouse = true;

            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_info = !GlobalTutorial.hud_info, absolute_position: GetInfoPos());
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_info"));
            // The six info bar images are cycled by AddFakeGif with the arguments 1 and 0.2.
            tooltip.AddFakeGif(1f, 0.2f,
                Loading.GetTutorialImage("info_bar_01.png"),
                Loading.GetTutorialImage("info_bar_02.png"),
                Loading.GetTutorialImage("info_bar_03.png"),
                Loading.GetTutorialImage("info_bar_04.png"),
                Loading.GetTutorialImage("info_bar_05.png"),
                Loading.GetTutorialImage("info_bar_06.png")
                );

            tooltip.AddNextBackButtons(() => { GlobalTutorial.hud_info = true; GlobalTutorial.hud_time_toggle = false; }, "next");
        }

        public static Vector2 GetInfoPos()
        {
            // 141 scaled units down plus 32, and 200 scaled units left of center. At zoom 1 on a
            // 1920-wide buffer this is (760, 173).
            float y = 141 * ui_gui.Zoom + 32;
            return new Vector2(Main.graphics.PreferredBackBufferWidth / 2f, y) + new Vector2(-200, 0) * ui_gui.Zoom;
        }

        private void GetUnlockables()
        {
            // Selects the unlocks tab of the notifications HUD before explaining it.
            HudNotificationsUI.SelectUnlocks();

            var pos = GetUnlocksPos();

            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_unlockables = !GlobalTutorial.hud_unlockables, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_unlockables"));
            tooltip.AddNextBackButtons(() => { GlobalTutorial.hud_unlockables = true; GlobalTutorial.hud_info = false; }, "next");
        }

        private void GetProblems()
        {
            Main.World.Limitations.S_factories = true;
            HudNotificationsUI.SelectProblems();

            var pos = GetUnlocksPos();

            tooltip = new TutorialBoxUI(() => GlobalTutorial.hud_problems = !GlobalTutorial.hud_problems, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_problems"));

            // With finish_with_task, the selection and context parts are queued, and this box
            // completes only once a qualifying factory is selected.
            if (finish_with_task)
            {
                selection = false;
                context = false;
                tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("hud_problems_task"), ProblemsCompleted));
                tooltip.AddNextBackButtonsIfInvalid(ProblemsOnBack);
            }
            else 
                tooltip.AddNextBackButtons(ProblemsOnBack, "next");
        }

        public static Vector2 GetUnlocksPos()
        {
            // Fixed offset scaled by the base UI zoom, shared by the unlockables and problems
            // boxes.
            return new Vector2(450, 50) * settings.ui_zoom_base;
        }

        private void ProblemsOnBack()
        {
            GlobalTutorial.hud_problems = true;
            GlobalTutorial.hud_unlockables = false;
        }

        private bool ProblemsCompleted()
        {
            FactoryUser user = Main.World.selected.User_parent as FactoryUser;
            // Any selected factory counts except one whose entity is named "potato_farm". Having
            // nothing selected, or a non-factory, returns false.
            return user != null && user.entity.name != "potato_farm";
        }

        private void GetSelection()
        {
            var pos = new Vector2((Main.graphics.PreferredBackBufferWidth / 2f) + (400 * settings.ui_zoom_base), Main.graphics.PreferredBackBufferHeight - (500 * settings.ui_zoom_base));
            // Placed 400 scaled units right of center and 500 scaled units above the bottom edge.
            tooltip = new TutorialBoxUI(() => selection = !selection, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_selection"));
            tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("hud_selection_task"), SelectionCompleted));
            // Back marks selection skipped and clears hud_unlockables, so the chain reopens the
            // unlockables box.
            tooltip.AddNextBackButtonsIfInvalid(() => { selection = true; GlobalTutorial.hud_unlockables = false; });
            UIFocus.TryShow(UITag.SelectionUI);

            // When a qualifying factory is selected, an arrow points at its first expansion named
            // "sawmill_storage_expansion". If there is no such expansion, no arrow is attached.
            if (ProblemsCompleted())
            {
                FactoryUser parent = Main.World.selected.User_parent as FactoryUser;
                for (int i = 0; i < parent.Settings.Expansion.Count; i++)
                    if (parent.Settings.Expansion[i].entity.name == "sawmill_storage_expansion")
                    {
                        tooltip.AttachArrow(parent.Settings.Expansion[i]);
                        break;
                    }
            }
        }

        private bool SelectionCompleted()
        {
            // Checks the selected User itself, not User_parent, so the expansion must be selected
            // directly.
            FactoryExpansionUser user = Main.World.selected.User as FactoryExpansionUser;
            return user != null && user.entity.name == "sawmill_storage_expansion";
        }

        private void GetContext()
        {
            // Anchored to the left edge, 500 scaled units above the bottom.
            var pos = new Vector2(0, Main.graphics.PreferredBackBufferHeight - (500 * settings.ui_zoom_base));
            tooltip = new TutorialBoxUI(() => context = !context, absolute_position: pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("hud"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("hud_context"));
            // Back clears selection, so the selection box is shown again before context.
            tooltip.AddNextBackButtons(() => { context = true; selection = false; }, "next");
            UIFocus.TryShow(UITag.ContextUI);
        }
    }
}
