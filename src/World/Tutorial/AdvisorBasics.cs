/*
 * Shows one-off advice tooltips about core mechanics, and provides the tooltip holder that the
 * other advisor classes also construct. An AdvisorBasics wraps a single TutorialBoxUI. Its
 * constructor stores the system, runs a setup delegate that must assign the tooltip, then shows
 * it. Finished reports true once that tooltip is null or finished. The static Get tries the checks
 * in priority order and returns the first match, or null. Most checks read Main.World state and a
 * per-tip flag in system.data, which the tooltip's callback sets.
 */
using STVisual.Shapes;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets;
using static Sweet_Transit.UIPresets.ControlPresets;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Tutorial
{
    internal class AdvisorBasics : LinearTutorialBase
    {
        /// <summary>
        /// Setup delegates and tooltip callbacks use this field to reach system.data and set their
        /// tip's flag.
        /// </summary>
        public AdvisorTutorialSystem system;

        /// <summary>
        /// Public wrapper over the inherited tooltip field, so that the static setups in
        /// AdvisorAdvanced and AdvisorCity can assign it.
        /// </summary>
        public TutorialBoxUI Tooltip { get => tooltip; set { tooltip = value; } }

        internal AdvisorBasics(AdvisorTutorialSystem system, Action<AdvisorBasics> task)
        {
            this.system = system;
            // The task must assign the tooltip before the next line shows it.
            task.Invoke(this);
            tooltip.Show();
        }

        /// <summary>
        /// A null tooltip also counts as finished.
        /// </summary>
        public override bool Finished() => tooltip == null || tooltip.Finished();

        /// <summary>
        /// Order decides priority. The build menu tip, gated only by a static flag, comes first,
        /// and any later tip waits while an earlier one still applies.
        /// </summary>
        public static ILinearTutorial Get(AdvisorTutorialSystem system)
        {
            if (CanGetBuildMenu()) return new AdvisorBasics(system, GetBuildMenu);
            if (CanGetBM(system)) return new AdvisorBasics(system, GetBM);
            if (CanGetDayNight(system)) return new AdvisorBasics(system, GetDayNight);
            if (CanGetUnlocks(system)) return new AdvisorBasics(system, GetUnlocks);
            if (CanGetUnlocksRemove(system)) return new AdvisorBasics(system, GetUnlocksRemove);
            if (CanGetWarehouse(system)) return new AdvisorBasics(system, GetWarehouse);
            if (CanGetUpkeep(system)) return new AdvisorBasics(system, GetUpkeep);
            if (CanGetWealth(system)) return new AdvisorBasics(system, GetWealth);
            return null;
        }
        /// <summary>
        /// Empty because each advisor holds only the tooltip built in the constructor, so there is
        /// no further step to fetch.
        /// </summary>
        protected override void GetNextTask() { }

        /// <summary>
        /// Reads the static GlobalTutorial.build_menu flag instead of system.data, so it takes no
        /// system argument.
        /// </summary>
        private static bool CanGetBuildMenu() => !GlobalTutorial.build_menu;
        private static void GetBuildMenu(AdvisorBasics advisor)
        {
            advisor.tooltip = new TutorialBoxUI(() => { GlobalTutorial.build_menu = true; }, with_size: 200, absolute_position: BasicsBMTutorial.GetBMTipPos());
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(BasicsBMTutorial.GetBMTipText());
            advisor.tooltip.AddOkButton();
            advisor.tooltip.MoveToScreenCenter();
        }

        private static bool CanGetBM(AdvisorTutorialSystem system) => !system.data.bm && Main.World.Build_mode;
        private static void GetBM(AdvisorBasics advisor)
        {
            string text = Main.data.Localization.GetTutorial("tip_bm");
            // Replaces the "{keys}" placeholder with the key currently bound to build option B.
            text = text.Replace("{keys}", Main.keys.GetKey(GameOptions.TagID.BuildOption_B));

            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.bm = true; }, with_size: 200);
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(text);
            advisor.tooltip.AddFakeGif(1, 0.2f,
                new string[] { Loading.GetTutorialImage("bm_01.png"), Loading.GetTutorialImage("bm_02.png") });
            advisor.tooltip.AddOkButton();
            advisor.tooltip.MoveToScreenCenter();
        }

        /// <summary>
        /// Fires once darkness reaches 0.9 or more, unless a fake time of day is in use.
        /// </summary>
        private static bool CanGetDayNight(AdvisorTutorialSystem system) => !system.data.day_night && Main.World.day_time.Darkness >= 0.9f && !Main.World.time.use_fake_time_of_day;
        private static void GetDayNight(AdvisorBasics advisor)
        {
            STMG.UI.ContentSize size = HudTutorial.FocusTime();
            UIFocus.Get(size);
            // The tip is placed at the focused time control's x, and its y is that control's
            // height plus 32. For example, x 20 and height 64 give (20, 96). Unlike several other
            // tips, this one is not moved to the screen centre afterwards.
            Microsoft.Xna.Framework.Vector2 position = new Microsoft.Xna.Framework.Vector2(size.x, size.height + 32);

            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.day_night = true; }, with_size: 200, absolute_position: position);
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_day_night"));
            advisor.tooltip.AddFakeGif(1, 0.2f,
                new string[] { Loading.GetTutorialImage("day_night_01.png"), Loading.GetTutorialImage("day_night_02.png") });
            advisor.tooltip.AddOkButton();
        }

        /// <summary>
        /// last_expansion must exceed 120, and the routes window, train preset window and build
        /// mode must all be closed.
        /// </summary>
        private static bool CanGetUnlocks(AdvisorTutorialSystem system) =>
            !system.data.unlocks &&
            system.data.last_expansion > 120 &&
            !RoutesUI.Opened &&
            !TrainPresetUI.Opened &&
            !Main.World.Build_mode;
        private static void GetUnlocks(AdvisorBasics advisor)
        {
            HudNotificationsUI.GetUnlocked();
            Microsoft.Xna.Framework.Vector2 position = HudTutorial.GetUnlocksPos();

            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.unlocks = true; }, with_size: 200, absolute_position: position);
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_unlocks"));
            advisor.tooltip.AddOkButton();
        }

        /// <summary>
        /// GetUnlocked returns a count here, and four or more unlocked notifications trigger the
        /// tip. The same window and build-mode conditions apply as for the unlocks tip.
        /// </summary>
        private static bool CanGetUnlocksRemove(AdvisorTutorialSystem system) =>
            !system.data.unlocks_remove &&
            HudNotificationsUI.GetUnlocked() > 3 &&
            !RoutesUI.Opened &&
            !TrainPresetUI.Opened &&
            !Main.World.Build_mode;
        private static void GetUnlocksRemove(AdvisorBasics advisor)
        {
            HudNotificationsUI.GetUnlocked();
            Microsoft.Xna.Framework.Vector2 position = HudTutorial.GetUnlocksPos();

            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.unlocks_remove = true; }, with_size: 200, absolute_position: position);
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_unlocks_remove"));
            advisor.tooltip.AddOkButton();
        }

        /// <summary>
        /// Fires only when the warehouse build tool is active for placing, not for removing.
        /// </summary>
        private static bool CanGetWarehouse(AdvisorTutorialSystem system) =>
            !system.data.warehouse &&
            Main.World.Build_mode &&
            Main.World.build_data.Build_id == BuildID.Warehouse &&
            !Main.World.build_data.Remove_mode;
        private static void GetWarehouse(AdvisorBasics advisor)
        {
            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.warehouse = true; }, with_size: 200);
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_warehouse"));
            advisor.tooltip.AddOkButton();
            advisor.tooltip.MoveToScreenCenter();
        }

        private static bool CanGetUpkeep(AdvisorTutorialSystem system)
        {
            // Without a warehouse there are no containers to inspect.
            if (system.data.upkeep || Main.World.warehouse == null) return false;

            ContainerDynamic container = Main.World.warehouse.goods;
            for (int i = 0; i < container.Containers.Length; i++)
            {
                Entity.GoodsEntity goods = container.Containers[i].Goods;
                // daily_production holds the per-minute figure from Goods_made.
                int daily_production = Main.World.threshold.Goods_made.GetPerMinute(goods);

                // A container qualifies when upkeep exceeds production, production exceeds 30, and
                // the container is under half full. For example, upkeep 50, production 40,
                // capacity 1000 and amount 300 pass, because 500 > 300. Production of exactly 30
                // fails, and the first container that qualifies returns true.
                if (Main.World.upkeep.GetUpkeep(goods) > daily_production && daily_production > 30
                    && (container.Containers[i].Capacity / 2) > container.Containers[i].Amount) return true;
            }

            return false;
        }
        private static void GetUpkeep(AdvisorBasics advisor)
        {
            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.upkeep = true; }, with_size: 200, absolute_position: HudTutorial.GetInfoPos());
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_upkeep"));
            advisor.tooltip.AddImage(Loading.GetTutorialImage("upkeep_01.png"));
            advisor.tooltip.AddOkButton();
        }

        private static bool CanGetWealth(AdvisorTutorialSystem system)
        {
            // Skipped once the tip has been shown, or while coins exceed half the wealth capacity.
            if (system.data.wealth || (Main.World.wealth.Capacity / 2) < Main.World.wealth.Coins) return false;
            int income = HudInfoUI.GetIncome();
            int expenses = HudInfoUI.GetExpenses();
            // A net income of -100 or lower triggers the tip. For example, income 200 and expenses
            // 320 give -120.
            return (income - expenses) <= -100;
        }
        private static void GetWealth(AdvisorBasics advisor)
        {
            // Highlights the HUD info element before the tooltip is placed at
            // HudTutorial.GetInfoPos.
            UIFocus.TryShow(UITag.hud_info);

            advisor.tooltip = new TutorialBoxUI(() => { advisor.system.data.wealth = true; }, with_size: 200, absolute_position: HudTutorial.GetInfoPos());
            advisor.tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_wealth"));
            advisor.tooltip.AddOkButton();
        }
    }
}
