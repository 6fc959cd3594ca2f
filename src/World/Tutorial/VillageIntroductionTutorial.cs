/*
 * Opens the village tutorial in four steps: an introduction, placing a warehouse, placing a
 * village hall, and a look at the village UI bar. GetNextTask picks the builder for the shared
 * VillageTutorialSystem.step, and each box advances that step through its completion callback. The
 * two build steps set a curation limitation and a task only on their first visit, and both
 * complete through LimitationIsBuilt.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using static Sweet_Transit.UIPresets.UIFocus;

namespace Sweet_Transit.World.Tutorial
{
    internal class VillageIntroductionTutorial : LinearTutorialBase
    {
        private VillageTutorialSystem system;

        public VillageIntroductionTutorial(VillageTutorialSystem system)
        {
            this.system = system;
            StartAtACenter(); GetNextTask();
        }

        public override bool Finished()
        {
            // Finished once the step is outside Introduction..VillageUI and no box is left.
            if (system.step < VillageTutorialSystem.Steps.Introduction || system.step > VillageTutorialSystem.Steps.VillageUI)
                if (tooltip == null) return true;
            return false;
        }

        protected override void GetNextTask()
        {
            if (system.step == VillageTutorialSystem.Steps.Introduction)
                GetIntro();
            else if (system.step == VillageTutorialSystem.Steps.Warehouse)
                GetWarehouse();
            else if (system.step == VillageTutorialSystem.Steps.VillageHall)
                GetVillageHall();
            else if (system.step == VillageTutorialSystem.Steps.VillageUI)
                GetUI();
            tooltip?.Show();
        }

        private void GetIntro()
        {
            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_intro"));
            // The opening box gets only a next button, with no back target, and is centred on
            // screen.
            tooltip.AddNextButton("next", true);
            tooltip.MoveToScreenCenter();
        }

        private void GetWarehouse()
        {
            Main.World.Limitations.SetHudBM(true);
            BuildHud.List_type = BuildHud.ListType.Infrastructure;
            BuildHud.Reopen();

            if (system.last_finished_step < system.step)
                Main.World.build_data.limitation = system.Curation.Get("warehouse", out _);

            // Places this box to the right of screen centre by 200 scaled by ui_zoom_base. A
            // 1920x1080 back buffer with ui_zoom_base 1 gives (1160, 540).
            var pos = new Vector2(Main.graphics.PreferredBackBufferWidth / 2f + 200f * Main.settings.ui_zoom_base, Main.graphics.PreferredBackBufferHeight / 2f);
            tooltip = new TutorialBoxUI(() => system.step++, 200, pos);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_warehouse"));
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.Warehouse, Main.data.Warehouses["warehouse"]);
                tooltip.SetTasks(new TutorialTask(GetWarehouseText, WarehouseIsBuilt));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private bool WarehouseIsBuilt()
        {
            // Each check makes an existing warehouse infinite before testing the limitation, so
            // the flag is set as soon as the warehouse appears, even before the task completes.
            if (Main.World.warehouse != null)
                if (!Main.World.warehouse.Infinite)
                    Main.World.warehouse.SetInfinite(true);
            return LimitationIsBuilt();
        }

        private string GetWarehouseText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            return Main.data.Localization.GetTutorial("village_warehouse_task");
        }

        private void GetVillageHall()
        {
            BuildHud.List_type = BuildHud.ListType.Infrastructure;
            // Reapplies the infinite flag on every visit. Main.World.warehouse is dereferenced
            // without a null check, so this step expects the warehouse from the previous step to
            // exist.
            BuildHud.Reopen(); Main.World.warehouse.SetInfinite(true);
            if (system.last_finished_step < system.step)
                Main.World.build_data.limitation = system.Curation.Get("village_hall", out _);

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_hall"));
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.CityHall, Main.data.CityHalls["village_hall"]);
                tooltip.SetTasks(new TutorialTask(GetVillageHallText, LimitationIsBuilt));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetVillageHallText()
        {
            // Only the zoom hint applies here. Unlike later steps there is no city hall selection
            // check, because this step is the one that builds the hall.
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            return Main.data.Localization.GetTutorial("village_hall_task");
        }

        private void GetUI()
        {
            Main.World.build_data.BlockBuild();
            if (Main.World.Build_mode) Main.World.ToggleBuildMode();
            // Selects and tracks the first city unless it is already the selected parent. The UI
            // bar's animation is then cleared before TryShow focuses the bar.
            var city = Main.World.cities.GetFirst();
            if (Main.World.selected.User_parent != city)
                Main.World.selected.SelectAndTrack(city);

            Main.ui.GetTagged((short)UITag.UIBar)?.ClearAnimation();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_ui"));
            tooltip.AddNextBackButtons(system.GoBack);
            TryShow(UITag.UIBar);
        }
    }
}
