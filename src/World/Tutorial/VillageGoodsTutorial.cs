/*
 * Teaches goods supply in the village in five steps: inspecting a residence's goods, placing a
 * fishing dock, placing its dirt road, placing a small storage, and a closing work explanation.
 * Each step is a TutorialBoxUI whose callback increments the shared VillageTutorialSystem.step,
 * and GetNextTask builds the box for the new step. The three build steps pull a placement
 * limitation from system.Curation by key and complete through LimitationIsBuilt. Their task text
 * shows zoom and selection hints until the camera and the selection are right. As in the other
 * village stages, one-time setup sits behind last_finished_step < step.
 */
using Microsoft.Xna.Framework;
using STMG;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using static Sweet_Transit.UIPresets.UIFocus;

namespace Sweet_Transit.World.Tutorial
{
    internal class VillageGoodsTutorial : LinearTutorialBase
    {
        private VillageTutorialSystem system;

        public VillageGoodsTutorial(VillageTutorialSystem system)
        {
            this.system = system;
            StartAtACenter(); GetNextTask();
        }

        public override bool Finished()
        {
            // Finished only once the step lies outside Goods..Work and no box remains open.
            if (system.step < VillageTutorialSystem.Steps.Goods || system.step > VillageTutorialSystem.Steps.Work)
                if (tooltip == null) return true;
            return false;
        }

        protected override void GetNextTask()
        {
            if (system.step == VillageTutorialSystem.Steps.Goods)
                GetGoods();
            else if (system.step == VillageTutorialSystem.Steps.Fish)
                GetFish();
            else if (system.step == VillageTutorialSystem.Steps.FishRoad)
                GetRoads();
            else if (system.step == VillageTutorialSystem.Steps.Storage)
                GetStorage();
            else if (system.step == VillageTutorialSystem.Steps.Work)
                GetWork();
            tooltip?.Show();
        }

        private void GetGoods()
        {
            Main.World.build_data.BlockBuild();
            // Building is blocked and build mode left, so this step works by selecting existing
            // residences rather than placing anything.
            if (Main.World.Build_mode) Main.World.ToggleBuildMode();
            HudNotificationsUI.SelectProblems();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_goods"));
            if (system.last_finished_step < system.step)
            {
                // Per-frame hook. Once a residence is selected, it moves the highlight from the
                // problem list to the residence's goods panel. It then clears every OnUpdate
                // handler on the box's main control, so the switch happens once.
                tooltip.Main_control.OnUpdate += () =>
                {
                    if (Main.World.selected.User is ResidentialBuildingUser)
                    {
                        Main.ui.GetTagged((short)UITag.UIProblemSelection)?.ClearAnimation();
                        TryShow(UITag.ResidenceGoods);
                        tooltip.Main_control.OnUpdate.Clear();
                    }
                };
                // GetGoodsText returns a pre-selection hint until a residence is the selected
                // user, then the goods task text.
                tooltip.SetTasks(new TutorialTask(GetGoodsText, GoodsCompleted));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            tooltip.Time_after_completion = 2f;
        }

        private string GetGoodsText()
        {
            if (Main.World.selected.User is not ResidentialBuildingUser)
                return Main.data.Localization.GetTutorial("village_tooltip_task_pre");
            return Main.data.Localization.GetTutorial("village_goods_task");
        }

        private bool GoodsCompleted()
        {
            // Completes only when all of these hold: a residence is selected, its goods panel
            // exists as a ControlCollection, and the mouse has rested at least 0.2 of Still_time
            // on one of that collection's direct controls. Hovering a goods entry with Still_time
            // at 0.1 keeps returning false.
            if (Main.World.selected.User is not ResidentialBuildingUser)
                return false;

            var context_c = GetResidentialGoodsContext();
            if (context_c != null)
            {
                if (Main.ui.Mouse.Still_time >= .2f)
                {
                    for (int i = 0; i < context_c.Count; i++)
                        if (context_c[i] == Main.ui.Mouse.Control)
                            return true;
                }
            }

            return false;
        }

        private ControlCollection GetResidentialGoodsContext()
        {
            // The as-cast yields null when the tagged control is absent or is not a
            // ControlCollection, and GoodsCompleted treats that as not done.
            return Main.ui.GetTagged((short)UITag.ResidenceGoods) as ControlCollection;
        }

        private void GetFish()
        {
            // Prepare and the fish limitation are applied on the first visit only.
            if (system.last_finished_step < system.step)
            {
                Prepare();
                Main.World.build_data.limitation = system.Curation.Get("fish", out _);
            }

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_fish"));
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.CommercialBuilding, Main.data.CommercialBuildings["fishing_dock"]);
                tooltip.SetTasks(new TutorialTask(GetFishText, LimitationIsBuilt));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetFishText()
        {
            // Hint order matters: the zoom hint comes first, then the context hint. The task text
            // appears only when the zoom is at least map_zoom_threshold and a city hall is the
            // selected parent.
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            else if (Main.World.selected.User_parent is not CityHallUser)
                return Main.data.Localization.GetTutorial("build_context_task");
            return Main.data.Localization.GetTutorial("village_fish_task");
        }

        private void GetRoads()
        {
            // Unlike the fish and storage steps, Prepare runs on every visit here, outside the
            // first-visit guard.
            Prepare();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_fish_roads"));
            if (system.last_finished_step < system.step)
            {
                Main.World.build_data.limitation = system.Curation.Get("fish_road", out _);
                tooltip.AddCurationHelp(BuildID.Road, Main.data.Roads["dirt_road"]);
                tooltip.SetTasks(new TutorialTask(GetRoadsText, LimitationIsBuilt));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetRoadsText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            else if (Main.World.selected.User_parent is not CityHallUser)
                return Main.data.Localization.GetTutorial("build_context_task");
            return Main.data.Localization.GetTutorial("village_fish_roads_task");
        }

        private void GetStorage()
        {
            if (system.last_finished_step < system.step)
            {
                Prepare();
                Main.World.build_data.limitation = system.Curation.Get("storage", out _);
            }

            string text = Main.data.Localization.GetTutorial("village_storage");
            // Key bindings 12 and 11 are written into the {hotkey_a} and {hotkey_b} placeholders.
            text = text.Replace("{hotkey_a}", Main.keys.GetKey(12));
            text = text.Replace("{hotkey_b}", Main.keys.GetKey(11));

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(text);
            if (system.last_finished_step < system.step)
            {
                tooltip.AddCurationHelp(BuildID.CityStorage, Main.data.CityStorage["storage_small"]);
                tooltip.SetTasks(new TutorialTask(GetStorageText, LimitationIsBuilt));
            }
            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetStorageText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");
            else if (Main.World.selected.User_parent is not CityHallUser)
                return Main.data.Localization.GetTutorial("build_context_task");
            return Main.data.Localization.GetTutorial("village_storage_task");
        }

        private void GetWork()
        {
            // Closes the building steps: blocks building, leaves build mode and shows a centred
            // box with no task.
            Main.World.build_data.BlockBuild();
            if (Main.World.Build_mode) Main.World.ToggleBuildMode();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("village_work"));
            tooltip.AddNextBackButtons(system.GoBack);
            tooltip.MoveToScreenCenter();
        }

        private void Prepare()
        {
            // Reuses the residences stage's static setup, so the fish, road and storage steps
            // share its preparation.
            VillageResidencesTutorial.Prepare();
        }
    }
}
