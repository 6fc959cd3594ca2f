/*
 * Runs the expansion tutorial as a numbered sequence of steps. Each pass of Update lets the
 * current sub-tutorial run; when it finishes, Prepare reapplies the world limitations and
 * SelectStep builds the sub-tutorial that covers the new step. The sub-tutorials move the shared
 * step counter forward and back. last_finished_step records how far the player has ever got, so a
 * step that was revisited is shown without its forced task. GetData and SetData save and restore
 * the step counters, the two tracked routes and an opaque byte block in a fixed order.
 */
using Microsoft.Xna.Framework;
using STMG.Utility;
using STMG.UI.Control;
using STVisual.IO;
using STVisual.Utility;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.BuildMode;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World.Tutorial
{
    public class ExpansionTutorialSystem : TutorialSystem
    {
        /// <summary>
        /// Opaque block carried through saving and loading. Its length is written before it, and it
        /// is only read back from saves of version 0.2.4 or later.
        /// </summary>
        internal byte[] save;
        /// <summary>
        /// The step being shown. Sub-tutorials change it through their box callbacks and through
        /// GoBack.
        /// </summary>
        internal Steps step;
        /// <summary>
        /// Highest step known to be completed. It is kept at least one below step, and
        /// sub-tutorials compare it with step so that tasks are forced only on a first visit.
        /// </summary>
        internal Steps last_finished_step;

        public TrainRoute route_people;
        public TrainRoute route_wood;

        /// <summary>
        /// Order matters: SelectStep and SetLimitations compare steps with &lt; and &gt;, and
        /// GoBack does arithmetic on them.
        /// </summary>
        internal enum Steps
        {
            Introduction = 0,
            Fuel,
            Coal,
            Chain,
            Route,
            Warehouse,
            Wood,
            Sawmill,
            Plantations,
            Storage,
            Problem,
            Station,
            Platforms,
            Rails,
            RailsStart,
            RailsEnd,
            Separate,
            RoutePeople,
            TrainDepot,
            TrainPeople,
            RouteWood,
            TrainWood,
            End
        }

        public ExpansionTutorialSystem()
        {
            Curation = CuratedBuild.GetExpansion();
        }

        public override void Update()
        {
            if (!Enabled)
                return;

            // If the step has moved past the recorded progress, raise the record so it always
            // trails step by at most one.
            if (last_finished_step < step - 1)
                last_finished_step = step - 1;

            current.Update();

            if (current == null || !current.Finished())
                return;

            // The finished sub-tutorial is closed before Prepare replaces current, so its UI is
            // gone before the next one is built.
            current.Close();
            Prepare();
        }

        public override void Prepare()
        {
            Main.World.tutorial = true;
            Enabled = true;

            SetLimitations();
            SelectStep();
        }

        public override void GetData(SavingHeader header, STMG.Utility.SavingStream stream)
        {
            // Written before the step. SetData starts reading at the step, so reading and writing
            // must stay in this order.
            stream += 5;
            stream += (int)step;
            stream += (int)last_finished_step;

            // A route is saved as a presence flag followed by its Id. A missing or destroyed route
            // writes only false, and SetData then leaves the field unchanged.
            if (route_people != null && !route_people.Destroyed)
            {
                stream += true;
                stream += route_people.Id;
            }
            else
                stream += false;

            if (route_wood != null && !route_wood.Destroyed)
            {
                stream += true;
                stream += route_wood.Id;
            }
            else
                stream += false;

            // The length is written even when it is 0, so a reader always finds an int here.
            stream += save == null ? 0 : save.Length;

            if (save != null && save.Length > 0)
                stream.AddBytes(save);
        }

        public override void SetData(SavingHeader header, STMG.Utility.ReadingStream stream)
        {
            // Stored ids are looked up in Main.World.routes, so routes must already be loaded when
            // this runs.
            step = (Steps)(int)stream;
            last_finished_step = (Steps)(int)stream;

            if ((bool)stream)
                route_people = Main.World.routes[(int)stream];
            if ((bool)stream)
                route_wood = Main.World.routes[(int)stream];

            // Saves older than 0.2.4 end after the route entries, so save stays as it was.
            if (header.version < new STVisual.Utility.Version(0, 2, 4))
                return;

            int length = (int)stream;
            if (length > 0)
                save = stream.ReadBytes(length);
        }

        public void SetLimitations()
        {
            // Building from train presets stays disabled for the whole expansion tutorial.
            TrainPresetUI.can_build = () => false;

            Main.World.Limitations.SetSelection(true);
            Main.World.Limitations.SetDestruction(false);

            Main.World.Limitations.SetHudTime(true);
            Main.World.Limitations.SetHudInfo(true);
            Main.World.Limitations.SetHudNotifications(true);
            Main.World.Limitations.SetHudBM(true);

            // Route editing opens only after RoutePeople, and train presets only after TrainDepot.
            // For example, at TrainDepot routes are allowed but presets are not.
            Main.World.Limitations.SetRoutes(step > Steps.RoutePeople);
            Main.World.Limitations.SetTrainPresets(step > Steps.TrainDepot);

            Main.World.Limitations.Problem_city = true;
            Main.World.Limitations.Problem_factory = true;

            Main.World.Limitations.D_warehouse = false;
            Main.World.Limitations.D_city = false;
            Main.World.Limitations.D_factories = false;
            Main.World.Limitations.D_stations = false;
            Main.World.Limitations.D_rails = false;

            // Routes 0 to 2 are locked against editing every time Prepare runs. Null slots are
            // skipped.
            for (int i = 0; i < 3; i++)
                if (Main.World.routes[i] != null)
                    Main.World.routes[i].can_edit = false;
        }

        internal void GoBack()
        {
            // Moves back two steps. If the box's completion callback (system.step++) also runs
            // after the back button, the net result is the previous step.
            step -= 2;
        }

        private void SelectStep()
        {
            // Same catch-up as in Update, so the sub-tutorial built below already sees up-to-date
            // progress.
            if (last_finished_step < step - 1)
                last_finished_step = step - 1;

            // Steps are grouped into sub-tutorials by range: up to Route goes to the introduction,
            // Warehouse to Storage to wood, Problem to Separate to rails, RoutePeople to TrainWood
            // to trains, and End to the end tutorial. For example, Sawmill falls in the second
            // range.
            if (step <= Steps.Route)
                current = new ExpansionIntroductionTutorial(this);
            else if (step <= Steps.Storage)
                current = new ExpansionWoodTutorial(this);
            else if (step <= Steps.Separate)
                current = new ExpansionRailsTutorial(this);
            else if (step <= Steps.TrainWood)
                current = new ExpansionTrainsTutorial(this);
            else if (step == Steps.End)
                current = new ExpansionEndTutorial(this);
            else
            {
                // A step past End means the sequence is over, so this system turns itself off and
                // hands the world an AdvisorTutorialSystem.
                Disable();
                Main.World.SetTutorial(new AdvisorTutorialSystem());
            }
        }
    }

    /// <summary>
    /// Handles steps Warehouse through Storage, building one box per step. Finished reports true
    /// only once the step has left that range and no box is open.
    /// </summary>
    class ExpansionWoodTutorial : LinearTutorialBase
    {
        private ExpansionTutorialSystem system;

        public ExpansionWoodTutorial(ExpansionTutorialSystem system)
        {
            this.system = system;

            StartAtACenter();
            GetNextTask();
        }

        /// <summary>
        /// Both conditions are needed: the step must be outside Warehouse..Storage and the current
        /// box must be gone. Otherwise the system keeps this sub-tutorial.
        /// </summary>
        public override bool Finished()
        {
            if (system.step < ExpansionTutorialSystem.Steps.Warehouse ||
                system.step > ExpansionTutorialSystem.Steps.Storage)
                if (tooltip == null)
                    return true;

            return false;
        }

        /// <summary>
        /// Steps outside this range create no box, which leaves tooltip null so that Finished can
        /// return true.
        /// </summary>
        protected override void GetNextTask()
        {
            if (system.step == ExpansionTutorialSystem.Steps.Warehouse)
                GetWarehouse();
            else if (system.step == ExpansionTutorialSystem.Steps.Wood)
                GetWood();
            else if (system.step == ExpansionTutorialSystem.Steps.Sawmill)
                GetSawmill();
            else if (system.step == ExpansionTutorialSystem.Steps.Plantations)
                GetPlantation();
            else if (system.step == ExpansionTutorialSystem.Steps.Storage)
                GetStorage();

            tooltip?.Show();
        }

        private void GetWarehouse()
        {
            // The warehouse step runs at time speed 1 and tracks the warehouse with the camera.
            Main.World.selected.SelectAndTrack(Main.World.warehouse);
            Main.World.time.update_speed = 1;
            HudTimeUI.UI.GetButton();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_warehouse"));
            // The Warehouse step always gets Next/Back buttons. The later steps use
            // AddNextBackButtonsIfInvalid instead.
            tooltip.AddNextBackButtons(system.GoBack);
            tooltip.MoveToScreenCenter();
        }

        private void GetWood()
        {
            // Building is blocked for the Wood step, because it only asks the player to inspect
            // the warehouse's goods.
            Main.World.build_data.BlockBuild();

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_wood"));

            // Only force it the first time.
            if (system.last_finished_step < system.step)
            {
                // The handler does nothing until the warehouse is selected. It then stops the
                // selection animation, focuses the goods panel and clears OnUpdate so the handler
                // runs once.
                tooltip.Main_control.OnUpdate += () =>
                {
                    if (Main.World.selected.User_parent != Main.World.warehouse)
                        return;

                    Main.ui.GetTagged((short)UITag.SelectionUI)?.ClearAnimation();
                    UIFocus.TryShow(UITag.Goods);
                    tooltip.Main_control.OnUpdate.Clear();
                };

                // Example: at Wood with last_finished_step at Warehouse, the task is set. After
                // returning from Sawmill, last_finished_step is already Wood, so the task is
                // skipped and buttons are shown instead.
                tooltip.SetTasks(new TutorialTask(GetWoodText, WoodCompleted));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
            // After the task completes, the box waits 2 units of Time_after_completion before
            // advancing.
            tooltip.Time_after_completion = 2;
        }

        private string GetWoodText()
        {
            if (Main.World.selected.User_parent != Main.World.warehouse)
                return Main.data.Localization.GetTutorial("expansion_select_warehouse");

            return Main.data.Localization.GetTutorial("expansion_wood_task");
        }

        private bool WoodCompleted()
        {
            if (Main.World.selected.User_parent != Main.World.warehouse)
                return false;

            // The task completes when the warehouse is selected and the mouse has rested at least
            // 0.2 over the first entry of the goods collection. A missing collection counts as not
            // done.
            var goods = Main.ui.GetTagged((short)UITag.Goods) as ControlCollection;
            if (goods != null && Main.ui.Mouse.Still_time >= 0.2f && goods[0] == Main.ui.Mouse.Control)
                return true;

            return false;
        }

        private void GetSawmill()
        {
            BuildHud.List_type = BuildHud.ListType.Infrastructure;
            BuildHud.Reopen();
            BuildListUI.FinishAnimation();

            string text = Main.data.Localization.GetTutorial("expansion_sawmill");
            // The {amount} placeholder is filled with the current upkeep for wood.
            text = text.Replace("{amount}", Main.World.upkeep.GetUpkeep(Main.data.Goods["wood"]).ToString());

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(text);

            // Only force it the first time.
            if (system.last_finished_step < system.step)
            {
                // On a first visit, building is restricted to the curated sawmill entry, and the
                // task completes through LimitationIsBuilt.
                Main.World.build_data.limitation = system.Curation.Get("sawmill", out _);
                tooltip.AddCurationHelp(BuildID.Factory, Main.data.Factories["sawmill"]);
                tooltip.SetTasks(new TutorialTask(GetSawmillText, LimitationIsBuilt));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetSawmillText()
        {
            // Below the map zoom threshold, the task text asks the player to zoom out first.
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");

            return Main.data.Localization.GetTutorial("expansion_sawmill_task");
        }

        private void GetPlantation()
        {
            // The build list is switched to Selection only when a factory is already selected.
            if (Main.World.selected.User_parent is FactoryUser)
            {
                BuildHud.List_type = BuildHud.ListType.Selection;
                BuildHud.Reopen();
                BuildListUI.FinishAnimation();
            }

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_plantation"));

            // Only force it the first time.
            if (system.last_finished_step < system.step)
            {
                Main.World.build_data.limitation = system.Curation.Get("sawmill_plantation", out _);
                tooltip.AddCurationHelp(BuildID.Plantation, Main.data.Plantations["sawmill_plantation"]);
                tooltip.SetTasks(new TutorialTask(GetPlantationText, LimitationIsBuilt));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetPlantationText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");

            // The text asks the player to select the factory at index 3 of Main.World.factories
            // until that factory is selected.
            if (Main.World.selected.User_parent != Main.World.factories[3])
                return Main.data.Localization.GetTutorial("expansion_select_sawmill");

            return Main.data.Localization.GetTutorial("expansion_plantation_task");
        }

        private void GetStorage()
        {
            if (Main.World.selected.User_parent is FactoryUser)
            {
                BuildHud.List_type = BuildHud.ListType.Selection;
                BuildHud.Reopen();
                BuildListUI.FinishAnimation();
            }

            tooltip = new TutorialBoxUI(() => system.step++);
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_storage"));

            // Only force it the first time.
            if (system.last_finished_step < system.step)
            {
                Main.World.build_data.limitation = system.Curation.Get("sawmill_storage", out _);
                tooltip.AddCurationHelp(BuildID.FactoryExpansion, Main.data.FactoryExpansion["sawmill_storage_expansion"]);
                tooltip.SetTasks(new TutorialTask(GetStorageText, LimitationIsBuilt));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetStorageText()
        {
            if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold)
                return Main.data.Localization.GetTutorial("zoom_out_of_map");

            if (Main.World.selected.User_parent != Main.World.factories[3])
                return Main.data.Localization.GetTutorial("expansion_select_sawmill");

            return Main.data.Localization.GetTutorial("expansion_storage_task");
        }
    }
}
