/*
 * Runs the village tutorial steps from Residences through Water as a chain of tooltips, one per
 * step. The action handed to every tooltip increments system.step, and GetNextTask builds the
 * tooltip for whichever step is current. The owning VillageTutorialSystem polls Finished to know
 * when to switch to another section. Tasks, build limitations and curation help are attached only
 * when a step has not been finished yet, so going back replays the text without asking the player
 * to build again.
 */
using Microsoft.Xna.Framework;
using STMG;
using STMG.UI.Control;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial;

class VillageResidencesTutorial : LinearTutorialBase
{
    VillageTutorialSystem system;

    public VillageResidencesTutorial(VillageTutorialSystem system)
    {
        this.system = system;
        StartAtACenter();
        GetNextTask();
    }

    public override bool Finished()
    {
        // Inside Residences..Water this never reports finished. Outside that range it waits for
        // the tooltip to be cleared.
        return system.step < VillageTutorialSystem.Steps.Residences || system.step > VillageTutorialSystem.Steps.Water ? tooltip == null : false;
    }

    protected override void GetNextTask()
    {
        // Steps outside this tutorial's range match no branch and leave tooltip as it is.
        if (system.step == VillageTutorialSystem.Steps.Residences) GetResidences();
        else if (system.step == VillageTutorialSystem.Steps.Warning) GetWarning();
        else if (system.step == VillageTutorialSystem.Steps.Roads) GetRoads();
        else if (system.step == VillageTutorialSystem.Steps.Tooltip) GetTooltip();
        else if (system.step == VillageTutorialSystem.Steps.Water) GetWater();

        tooltip?.Show();
    }

    void GetResidences()
    {
        // last_finished_step below step means this step is being seen for the first time, not
        // revisited through Back.
        if (system.last_finished_step < system.step)
        {
            Prepare();
            Main.World.build_data.limitation = system.Curation.Get("residences", out _);
        }

        tooltip = new(() => { system.step++; }, 200);
        tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
        tooltip.AddDescription(Main.data.Localization.GetTutorial("village_residences"));

        if (system.last_finished_step < system.step)
        {
            tooltip.AddCurationHelp(BuildID.ResidentialBuilding, Main.data.ResidentialBuildings["laborer_residential"]);
            tooltip.SetTasks(new TutorialTask(GetResidencesText, LimitationIsBuilt));
        }

        tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
    }

    string GetResidencesText()
    {
        // The task text is chosen in order: map zoom first, then whether the city hall is
        // selected, and only then the build instruction.
        if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) return Main.data.Localization.GetTutorial("zoom_out_of_map");
        if (Main.World.selected.User_parent is not CityHallUser) return Main.data.Localization.GetTutorial("build_context_task");

        // {count} becomes the limitation's Count, or an empty string when there is no limitation.
        return Main.data.Localization.GetTutorial("build_residences_task")
            .Replace("{count}", Main.World.build_data.limitation != null ? Main.World.build_data.limitation.Count.ToString() : "");
    }

    void GetWarning()
    {
        // Building is blocked and build mode closed, because this step only asks the player to
        // hover a residence.
        Main.World.build_data.BlockBuild();
        if (Main.World.Build_mode) Main.World.ToggleBuildMode();

        UIPresets.HudNotifications.HudNotificationsUI.SelectProblems();

        tooltip = new(() => { system.step++; }, 200);
        tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
        tooltip.AddDescription(Main.data.Localization.GetTutorial("village_warning"));

        if (system.last_finished_step < system.step)
        {
            tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("village_warning_task"), WarningCompleted));
        }

        tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        tooltip.Time_after_completion = 2f;
    }

    bool WarningCompleted()
    {
        // Completes once a residential building is hovered and the mouse has been still for at
        // least 0.2.
        return Main.World.selected.Hover is ResidentialBuildingUser && Main.ui.Mouse.Still_time >= 0.2f;
    }

    void GetRoads()
    {
        // Unlike the residence and water steps, Prepare runs here even on a revisit. Only the
        // limitation and the task wait for a first visit.
        Prepare();
        tooltip = new(() => { system.step++; }, 200);
        tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
        tooltip.AddDescription(Main.data.Localization.GetTutorial("build_road"));

        if (system.last_finished_step < system.step)
        {
            Main.World.build_data.limitation = system.Curation.Get("roads", out _);
            tooltip.AddCurationHelp(BuildID.Road, Main.data.Roads["dirt_road"]);
            tooltip.SetTasks(new TutorialTask(GetRoadsText, LimitationIsBuilt));
        }

        tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
    }

    string GetRoadsText()
    {
        if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) return Main.data.Localization.GetTutorial("zoom_out_of_map");
        if (Main.World.selected.User_parent is not CityHallUser) return Main.data.Localization.GetTutorial("build_context_task");

        return Main.data.Localization.GetTutorial("build_road_task");
    }

    void GetTooltip()
    {
        Main.World.build_data.BlockBuild();
        if (Main.World.Build_mode) Main.World.ToggleBuildMode();
        // Fills residences when the first city is still small; see ExpandToTheFirstService.
        ExpandToTheFirstService();
        UIPresets.HudNotifications.HudNotificationsUI.SelectProblems();

        tooltip = new(() => { system.step++; }, 200);
        tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
        tooltip.AddDescription(Main.data.Localization.GetTutorial("village_tooltip"));

        if (system.last_finished_step < system.step)
        {
            // Runs on each update until a residential building is selected. It then stops the city
            // popup animation, tries to show the residence services panel, and clears the whole
            // OnUpdate list so that this happens once.
            tooltip.Main_control.OnUpdate += new System.Action(() =>
            {
                if (Main.World.selected.User is not ResidentialBuildingUser) return;

                Main.ui.GetTagged((short)UIPresets.UITag.CityPopup)?.ClearAnimation();
                UIPresets.UIFocus.TryShow(UIPresets.UITag.ResidenceServices);
                tooltip.Main_control.OnUpdate.Clear();
            });

            tooltip.SetTasks(new TutorialTask(GetTooltipText, TooltipCompleted));

        }

        tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        tooltip.Time_after_completion = 2f;
    }

    string GetTooltipText()
    {
        return Main.World.selected.User is not ResidentialBuildingUser
            ? Main.data.Localization.GetTutorial("village_tooltip_task_pre")
            : Main.data.Localization.GetTutorial("village_tooltip_task");
    }

    bool TooltipCompleted()
    {
        // Completion needs four things: the residence selected, the tagged services collection
        // present, the mouse still for at least 0.2, and the control under the mouse being a
        // member of that collection.
        if (Main.World.selected.User is not ResidentialBuildingUser) return false;

        var services = GetResidentialServiceContext();

        if (services != null && Main.ui.Mouse.Still_time >= 0.2f)
            for (int i = 0; i < services.Count; i++)
            {
                if (services[i] == Main.ui.Mouse.Control) return true;
            }

        return false;
    }

    ControlCollection GetResidentialServiceContext()
    {
        return Main.ui.GetTagged((short)UIPresets.UITag.ResidenceServices) as ControlCollection;
    }

    void ExpandToTheFirstService()
    {
        var city = Main.World.cities.GetFirst();

        // Cities above 20 inhabitants are left alone; otherwise every residential building gets
        // ForceFillPeople(1).
        if (city.Inhabitants > 20) return;

        for (int i = 0; i < city.buildings.Capacity; i++)
        {
            // The loop walks every Capacity index, and a null slot also fails this type pattern,
            // so it is skipped.
            if (city.buildings[i] is not ResidentialBuildingUser user) continue;

            user.ForceFillPeople(1);
        }
    }

    void GetWater()
    {
        if (system.last_finished_step < system.step)
        {
            Prepare();
            Main.World.build_data.limitation = system.Curation.Get("water", out _);
        }

        tooltip = new(() => { system.step++; }, 200);
        tooltip.AddHeader(Main.data.Localization.GetTutorial("village"));
        tooltip.AddDescription(Main.data.Localization.GetTutorial("village_water"));

        if (system.last_finished_step < system.step)
        {
            tooltip.AddCurationHelp(BuildID.ServiceBuilding, Main.data.ServiceBuildings["water_tower"]);
            tooltip.SetTasks(new TutorialTask(GetWaterText, LimitationIsBuilt));
        }

        tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
    }

    string GetWaterText()
    {
        if (Main.World.camera.Zoom < GameWorld.map_zoom_threshold) return Main.data.Localization.GetTutorial("zoom_out_of_map");
        if (Main.World.selected.User_parent is not CityHallUser) return Main.data.Localization.GetTutorial("build_context_task");

        return Main.data.Localization.GetTutorial("village_water_task")
            .Replace("{count}", Main.World.build_data.limitation != null ? Main.World.build_data.limitation.Count.ToString() : "");
    }

    /// <summary>
    /// Shared setup for the building steps. It leaves build mode and selects and tracks the first
    /// city unless that city is already the selection. It then reopens the build HUD on the
    /// selection list with its animation finished.
    /// </summary>
    internal static void Prepare()
    {
        if (Main.World.Build_mode) Main.World.ToggleBuildMode();

        var city = Main.World.cities.GetFirst();
        if (Main.World.selected.User_parent != city) Main.World.selected.SelectAndTrack(city);
        UIPresets.BuildMode.BuildHud.List_type = UIPresets.BuildMode.BuildHud.ListType.Selection;
        UIPresets.BuildMode.BuildHud.Reopen();
        UIPresets.BuildMode.BuildListUI.FinishAnimation();
    }
}
