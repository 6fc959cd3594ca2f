/*
 * Picks at most one piece of advanced advice for the player and builds it as an AdvisorBasics
 * tooltip. Get runs the Can checks in a fixed order and passes the setup method of the first match
 * to AdvisorBasics. The AdvisorBasics constructor runs that setup and then shows the tooltip. The
 * checks read the selection, build mode, unlock thresholds and produced goods from Main.World,
 * plus per-tip flags in system.data. Each setup gives TutorialBoxUI a callback that sets its own
 * flag, and that flag later makes the matching Can check return false.
 */
using STVisual.Shapes;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
    public static class AdvisorAdvanced
    {
        /// <summary>
        /// The order of the checks sets priority: upgrading, then craftsmen, brickworks and colony.
        /// The method returns null when none of the four apply.
        /// </summary>
        public static ILinearTutorial Get(AdvisorTutorialSystem system)
        {
            // The building found by the check is captured in the delegate, so the setup acts on
            // the same city hall that the check inspected.
            if (CanGetUpgrading(system, out var _city)) return new AdvisorBasics(system, delegate(AdvisorBasics adv) { GetUpgrading(adv, _city); });
            if (CanGetCraftsmen(system, out var _res)) return new AdvisorBasics(system, delegate(AdvisorBasics adv) { GetCraftsmen(adv, _res); });
            if (CanGetBrickworks(system)) return new AdvisorBasics(system, GetBrickworks);
            if (CanGetColony(system)) return new AdvisorBasics(system, GetColony);
            return null;
        }

        /// <summary>
        /// True only while the upgrade tip is unshown and the selection's parent is a city hall.
        /// That hall must also have a next tier, and that tier must be unlocked in the world
        /// threshold table. _city is null whenever the result is false.
        /// </summary>
        private static bool CanGetUpgrading(AdvisorTutorialSystem system, out CityHallUser _city)
        {
            if (!system.data.upgrading && Main.World.selected.User_parent is CityHallUser city)
            {
                // Upgrade.Entity is the next tier. When it is null the hall has no further tier,
                // and no tip is given.
                CityHallEntity next = ((CityHallEntity)city.entity).Upgrade.Entity;
                if (next != null && Main.World.threshold.City_halls[next.Threshold_id].Unlocked)
                {
                    _city = city;
                    return true;
                }
            }
            _city = null;
            return false;
        }
        private static void GetUpgrading(AdvisorBasics advisor, CityHallUser user)
        {
            // Reselects the hall and clears the desk and build-list animations before the desk's
            // rectangle is measured below.
            Main.World.selected.Select(user);

            Main.ui.GetTagged((short)UITag.building_desk)?.ClearAnimation();
            BuildListUI.FinishAnimation();
            UIFocus.TryShow(UITag.building_city_hall);

            // The tip goes at the desk's right edge, 250 above its top. For example, a desk at x
            // 100, width 300, y 600 gives (400, 350). Without a desk the position stays at
            // Vector2.Zero.
            Microsoft.Xna.Framework.Vector2 position = Microsoft.Xna.Framework.Vector2.Zero;
            STMG.UI.Control.IControl desk = Main.ui.GetTagged((short)UITag.building_desk);
            if (desk != null)
            {
                desk.ClearAnimation();
                STMG.UI.Control.ContentRectangle rect = desk.GetRectangleGlobal();
                position = new Microsoft.Xna.Framework.Vector2(rect.global.Location.X + rect.global.width, rect.global.Location.Y - 250);
            }

            // The callback sets the upgrading flag, which also opens the way for the craftsmen
            // tip, because CanGetCraftsmen requires that flag.
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.upgrading = true; }, with_size: 200, absolute_position: position);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_upgrade"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            advisor.Tooltip.AttachArrow(user);
        }

        private static bool CanGetCraftsmen(AdvisorTutorialSystem system, out ResidentialBuildingUser _res)
        {
            // Offered only after the upgrading flag is set. It inspects the selected User directly
            // rather than User_parent, and the next residential tier must exist and be unlocked.
            if (system.data.upgrading && !system.data.craftsmen && Main.World.selected.User is ResidentialBuildingUser res)
            {
                ResidentialBuildingEntity next = res.Entity.Upgrade.Entity;
                if (next != null && Main.World.threshold.Residential_buildings[next.Threshold_id].Unlocked)
                {
                    _res = res;
                    return true;
                }
            }
            _res = null;
            return false;
        }
        private static void GetCraftsmen(AdvisorBasics advisor, ResidentialBuildingUser user)
        {
            // Uses the same desk-relative placement as GetUpgrading, but leaves the selection
            // unchanged.
            Main.ui.GetTagged((short)UITag.building_desk)?.ClearAnimation();
            UIFocus.TryShow(UITag.building_city_hall);

            Microsoft.Xna.Framework.Vector2 position = Microsoft.Xna.Framework.Vector2.Zero;
            STMG.UI.Control.IControl desk = Main.ui.GetTagged((short)UITag.building_desk);
            if (desk != null)
            {
                desk.ClearAnimation();
                STMG.UI.Control.ContentRectangle rect = desk.GetRectangleGlobal();
                position = new Microsoft.Xna.Framework.Vector2(rect.global.Location.X + rect.global.width, rect.global.Location.Y - 250);
            }

            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.craftsmen = true; }, with_size: 200, absolute_position: position);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_craftsmen"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
            advisor.Tooltip.AttachArrow(user);
        }

        private static bool CanGetBrickworks(AdvisorTutorialSystem system)
        {
            // Needs a selected factory whose entity name is exactly "brickworks", with build mode
            // on and the factory expansion tool active.
            if (!system.data.bricks && Main.World.selected.User_parent is FactoryUser factory && factory.entity.name == "brickworks" && Main.World.Build_mode)
            {
                return Main.World.build_data.Build_id == BuildID.FactoryExpansion;
            }
            return false;
        }
        private static void GetBrickworks(AdvisorBasics advisor)
        {
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.bricks = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_bricks"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
        }

        private static bool CanGetColony(AdvisorTutorialSystem system)
        {
            if (system.data.colony) return false;
            // A second city means a colony already exists. The flag is set here, so the tip is
            // skipped for good without being shown.
            if (Main.World.cities.count > 1)
            {
                system.data.colony = true;
                return false;
            }
            // If the cut stone data is missing, the tip is disabled. Otherwise it fires once any
            // cut stone has been produced in total.
            GoodsEntity goods = Main.data.Goods["cut_stone"];
            if (goods == null) return false;
            return Main.World.threshold.Goods_made.GetTotal(goods) > 0;
        }
        private static void GetColony(AdvisorBasics advisor)
        {
            advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.colony = true; }, with_size: 200);
            advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
            advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_colony"));
            advisor.Tooltip.AddOkButton();
            advisor.Tooltip.MoveToScreenCenter();
        }
    }
}
