/*
 * Runs the train part of an expansion tutorial as a chain of tooltip boxes, one for each step of
 * the shared ExpansionTutorialSystem from RoutePeople through TrainWood. GetNextTask picks a
 * builder by system.step. Each builder resets the build limitations and focus_shown, leaves build
 * mode, and creates a TutorialBoxUI whose callback advances system.step. It attaches a
 * TutorialTask, which pairs a text function with a completion check, only when the step is not yet
 * finished. The text functions report the first unmet requirement, while the check helpers open
 * one UIFocus highlight per requirement and record it in focus_shown so it is not reopened on
 * every check. Route steps find, name and then lock a fresh route held on the system, and train
 * steps restrict TrainPresetUI.can_build to the required wagon mix on that route.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.TrainDepot;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using static Sweet_Transit.World.TrainData.TrainRouteNode;
using Action = Sweet_Transit.World.TrainData.TrainRouteNode.Action;

namespace Sweet_Transit.World.Tutorial
{
    /// <summary>
    /// The tooltip field, StartAtACenter and the GetNextTask hook come from LinearTutorialBase;
    /// this class supplies one builder, text function and completion check for each of its five
    /// steps.
    /// </summary>
    internal class ExpansionTrainsTutorial : LinearTutorialBase
    {
        /// <summary>
        /// Shared tutorial state read and written throughout: the current step, the last finished
        /// step, the two routes being built, and GoBack. The box callbacks advance its step.
        /// </summary>
        private ExpansionTutorialSystem system;
        /// <summary>
        /// Records which UIFocus highlight the current step last opened, so each highlight is shown
        /// once rather than on every check. Every step builder resets it to 0. The values only mean
        /// something within one step: route checks use 1 to 7, the train texts use 1 to 6, and
        /// TrainDepotCompleted uses 200.
        /// </summary>
        private byte focus_shown;
        /// <summary>
        /// The route currently open in the routes window, not necessarily system.route_people or
        /// route_wood. All station, action and condition helpers read this route, so they rely on
        /// RouteSelected or GetRouteSelectedText having matched it first.
        /// </summary>
        private TrainRoute route => RoutesUI.Route;

        /// <summary>
        /// Builds the tooltip for whichever step the system is on when this is constructed.
        /// </summary>
        public ExpansionTrainsTutorial(ExpansionTutorialSystem system)
        {
            this.system = system;
            StartAtACenter();
            GetNextTask();
        }

        /// <summary>
        /// Finished once the system step leaves the RoutePeople to TrainWood range, and only
        /// after the current tooltip has been cleared.
        /// </summary>
        public override bool Finished()
        {
            return (system.step < ExpansionTutorialSystem.Steps.RoutePeople || system.step > ExpansionTutorialSystem.Steps.TrainWood) && tooltip == null;
        }

        /// <summary>
        /// A step outside RoutePeople to TrainWood matches no branch and builds no new tooltip.
        /// </summary>
        protected override void GetNextTask()
        {
            if (system.step == ExpansionTutorialSystem.Steps.RoutePeople)
                GetRoutePeople();
            else if (system.step == ExpansionTutorialSystem.Steps.TrainDepot)
                GetTrainDepot();
            else if (system.step == ExpansionTutorialSystem.Steps.TrainPeople)
                GetTrainPeople();
            else if (system.step == ExpansionTutorialSystem.Steps.RouteWood)
                GetRouteWood();
            else if (system.step == ExpansionTutorialSystem.Steps.TrainWood)
                GetTrainWood();

            tooltip?.Show();
        }

        private void GetRoutePeople()
        {
            // Enables route editing and replaces the build limitation list with a new, empty
            // GrowArray.
            Main.World.Limitations.SetRoutes(true);
            Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(8);
            focus_shown = 0;

            // Build mode and any selection are cleared so the step starts from a neutral world
            // state.
            if (Main.World.Build_mode)
                Main.World.ToggleBuildMode();

            if (Main.World.selected.User != null)
                Main.World.selected.Deselect();

            // Requires a station attached to a CityHallUser, because GetVillageStation returns
            // null when there is none and .Name is read directly.
            string description = Main.data.Localization.GetTutorial("expansion_route_people");
            description = description.Replace("{name_a}", GetVillageStation().Name);
            description = description.Replace("{name_b}", GetSawmillStation().Name);

            // The box callback increments system.step, which moves the tutorial to the next step.
            tooltip = new TutorialBoxUI(() => { system.step++; });
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(description);
            
            // A step whose index is not above last_finished_step gets no task, only its text and
            // the navigation buttons.
            if (system.last_finished_step < system.step)
                tooltip.SetTasks(new TutorialTask(GetRoutePeopleText, RoutePeopleCompleted));

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetRoutePeopleText()
        {
            // Each helper returns null once its requirement is met, so the ?? chain yields the
            // instruction for the first unmet one. The order is: window open, route selected, both
            // stations and no extra stops, swap actions, then wait conditions. The result is null
            // when all are met.
            return GetRouteUIOpenedText() ?? GetRouteSelectedText(system.route_people) ?? GetStationText(GetVillageStation(), GetSawmillStation()) ?? GetSwapActionText() ?? GetConditionsText();
        }

        private bool RoutePeopleCompleted()
        {
            // The && order matters. The later checks index route[0] and route[1] and read
            // RoutesUI.Route, so they run only after the window is open, the route is selected and
            // it has exactly two stops. FindPeopleRoute is passed so that a route can be searched
            // for when none is assigned.
            if (RoutesUIOpened() && RouteSelected(system.route_people, FindPeopleRoute) && StationsMatch(GetVillageStation(), GetSawmillStation()) && SwapActionsMatch() && ConditionsMatch())
            {
                // The finished route is made read-only before success is reported.
                system.route_people.can_edit = false;
                return true;
            }

            return false;
        }

        private void GetTrainDepot()
        {
            Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(8);
            focus_shown = 0;

            // Unlocks train presets, starting with this step.
            Main.World.Limitations.SetTrainPresets(true);

            if (Main.World.Build_mode)
                Main.World.ToggleBuildMode();

            tooltip = new TutorialBoxUI(() => { system.step++; });
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_depot"));

            // For an unfinished step, the routes window is closed and an arrow points at the first
            // depot. The task text and checks also look only at that depot.
            if (system.last_finished_step < system.step)
            {
                if (RoutesUI.Opened)
                    RoutesUI.Close();

                tooltip.AttachArrow(Main.World.depots.GetFirst());
                tooltip.SetTasks(new TutorialTask(GetTrainDepotText, TrainDepotCompleted));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Picks the hint from progress at the first depot: not selected yet, selected with an
        /// empty queue, or selected with presets already queued.
        /// </summary>
        private string GetTrainDepotText()
        {
            if (Main.World.selected.User_parent != Main.World.depots.GetFirst())
                return Main.data.Localization.GetTutorial("expansion_select_depot");
            else if (Main.World.depots.GetFirst().queue.Count == 0)
                return Main.data.Localization.GetTutorial("expansion_open_presets");
            else
                return Main.data.Localization.GetTutorial("expansion_edit_presets");
        }

        private bool TrainDepotCompleted()
        {
            // The focus hint is triggered once, while the depot is selected but the presets window
            // is still closed. 200 is well above the values used by the other steps' checks,
            // so it cannot collide with them.
            if (!TrainPresetUI.Opened && Main.World.selected.User_parent == Main.World.depots.GetFirst() && focus_shown != 200)
            {
                Main.ui.GetTagged((short)UITag.AboutTrainsPresets)?.ClearAnimation();

                // An empty queue points the focus at TPresetsUis1, otherwise at TPresetsUis2,
                // matching the open and edit texts of GetTrainDepotText.
                if (Main.World.depots.GetFirst().queue.Count == 0)
                    UIFocus.TryShow(UITag.TPresetsUis1);
                else
                    UIFocus.TryShow(UITag.TPresetsUis2);

                focus_shown = 200;
            }

            // This check only requires the presets window to be open; the focus handling above is
            // a side effect of calling it.
            return TrainPresetUI.Opened;
        }

        private void GetTrainPeople()
        {
            Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(8);
            focus_shown = 0;

            if (Main.World.Build_mode)
                Main.World.ToggleBuildMode();

            tooltip = new TutorialBoxUI(() => { system.step++; });
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_train_people"));
            
            if (system.last_finished_step < system.step)
            {
                // Routes TrainPresetUI.can_build to TrainPeopleCanBuild for this step.
                // TrainPeopleCompleted later replaces it with a delegate that always returns
                // false.
                TrainPresetUI.can_build = TrainPeopleCanBuild;
                tooltip.SetTasks(new TutorialTask(GetTrainPeopleText, TrainPeopleCompleted));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        /// <summary>
        /// Returns the first unmet requirement and opens at most one highlight for each, using
        /// focus_shown values 1 to 4. The calls to TrainPeopleCompleted and TrainDepotCompleted
        /// have side effects: the first can replace can_build, and the second can show the depot
        /// focus and set focus_shown to 200.
        /// </summary>
        private string GetTrainPeopleText()
        {
            // Once the train is built or the step was finished earlier, any highlight is closed
            // and the build text is kept.
            if (system.last_finished_step >= ExpansionTutorialSystem.Steps.TrainPeople || TrainPeopleCompleted())
            {
                UIFocus.Close();
                return Main.data.Localization.GetTutorial("expansion_press_build");
            }
            else if (!TrainDepotCompleted())
                return GetTrainDepotText();
            else if (!PresetContains(Main.data.Wagons["locomotive_st10"]))
            {
                if (focus_shown != 1)
                {
                    // When GetWagon returns null the focus is skipped, but focus_shown is still
                    // set, so the lookup is not retried for this requirement.
                    IControl control = TrainPresetUI.GetWagon(Main.data.Wagons["locomotive_st10"]);

                    if (control != null)
                        UIFocus.Get(control);

                    focus_shown = 1;
                }

                return Main.data.Localization.GetTutorial("expansion_add_locomotive");
            }
            else if (!PresetContains(Main.data.Wagons["wagon_st10"]))
            {
                if (focus_shown != 2)
                {
                    IControl control = TrainPresetUI.GetWagon(Main.data.Wagons["wagon_st10"]);

                    if (control != null)
                        UIFocus.Get(control);

                    focus_shown = 2;
                }

                return Main.data.Localization.GetTutorial("expansion_add_passengers");
            }
            else if (TrainPresetUI.main.Item.wagons.Count > 2)
                return Main.data.Localization.GetTutorial("expansion_remove_wagon");
            else if (TrainPresetUI.main.Item.route != system.route_people)
            {
                if (focus_shown != 3)
                {
                    UIFocus.TryShow(UITag.TPresetsUis3);
                    focus_shown = 3;
                }

                return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", system.route_people.name);
            }
            else
            {
                if (focus_shown != 4)
                {
                    UIFocus.TryShow(UITag.TPresetsUis4);
                    focus_shown = 4;
                }

                return Main.data.Localization.GetTutorial("expansion_press_build");
            }
        }

        /// <summary>
        /// Scans every slot up to Capacity, skipping nulls, for a built train on route_people with
        /// exactly two wagons, including a locomotive_st10 and a wagon_st10. [locomotive_st10,
        /// wagon_st10] passes; two passenger wagons fail the locomotive check.
        /// </summary>
        private bool TrainPeopleCompleted()
        {
            // With no trains at all, the scan is skipped.
            if (Main.World.trains.count == 0)
                return false;

            for (int i = 0; i < Main.World.trains.Capacity; i++)
            {
                if (Main.World.trains[i] != null && Main.World.trains[i].wagons.Length == 2 && Main.World.trains[i].Navigation.Route == system.route_people && TrainContains(Main.World.trains[i], Main.data.Wagons["locomotive_st10"]) && TrainContains(Main.World.trains[i], Main.data.Wagons["wagon_st10"]))
                {
                    // Once a matching train exists, further building is blocked for the rest of
                    // this step.
                    TrainPresetUI.can_build = () => { return false; };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the completion rules to the unbuilt preset: the window is open, a preset is
        /// selected, it has exactly two wagons, route_people is assigned, and one of each wagon
        /// type is present.
        /// </summary>
        private bool TrainPeopleCanBuild()
        {
            return TrainPresetUI.Opened && TrainPresetUI.main.Item != null && TrainPresetUI.main.Item.wagons.Count == 2 && TrainPresetUI.main.Item.route == system.route_people && PresetContains(Main.data.Wagons["locomotive_st10"]) && PresetContains(Main.data.Wagons["wagon_st10"]);
        }

        private void GetRouteWood()
        {
            Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(8);
            focus_shown = 0;

            if (Main.World.Build_mode)
                Main.World.ToggleBuildMode();

            if (Main.World.selected.User != null)
                Main.World.selected.Deselect();

            tooltip = new TutorialBoxUI(() => { system.step++; });
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_route_wood"));

            if (system.last_finished_step < system.step)
                tooltip.SetTasks(new TutorialTask(GetRouteWoodText, RouteWoodCompleted));

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetRouteWoodText()
        {
            // Same chain as GetRoutePeopleText, but for the sawmill to warehouse route and with
            // load and unload actions instead of swap.
            return GetRouteUIOpenedText() ?? GetRouteSelectedText(system.route_wood) ?? GetStationText(GetSawmillStation(), GetWarehouseStation()) ?? GetLoadActionText() ?? GetConditionsText();
        }

        private bool RouteWoodCompleted()
        {
            // LoadActionsMatch finds stops with GetNode, so the two stations may be in either
            // order. The swap check, by contrast, reads route[0] and route[1] directly.
            if (RoutesUIOpened() && RouteSelected(system.route_wood, FindWoodRoute) && StationsMatch(GetSawmillStation(), GetWarehouseStation()) && LoadActionsMatch() && ConditionsMatch())
            {
                system.route_wood.can_edit = false;
                return true;
            }

            return false;
        }

        private void GetTrainWood()
        {
            Main.World.build_data.limitation = new STVisual.Utility.GrowArray<BuildItemSettings>(8);
            focus_shown = 0;

            if (Main.World.Build_mode)
                Main.World.ToggleBuildMode();

            tooltip = new TutorialBoxUI(() => { system.step++; });
            tooltip.AddHeader(Main.data.Localization.GetTutorial("expansion"));
            tooltip.AddDescription(Main.data.Localization.GetTutorial("expansion_train_wood"));

            if (system.last_finished_step < system.step)
            {
                if (RoutesUI.Opened)
                    RoutesUI.Close();

                // The build gate now requires the four-wagon wood preset; TrainWoodCompleted
                // closes it again after a match.
                TrainPresetUI.can_build = TrainWoodCanBuild;
                tooltip.SetTasks(new TutorialTask(GetTrainWoodText, TrainWoodCompleted));
            }

            tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
        }

        private string GetTrainWoodText()
        {
            // The step counts as done either once TrainWood was reached earlier, or when the
            // last finished step equals this one. The second case covers the moment right after
            // building, when the task check has already advanced last_finished_step.
            if (system.last_finished_step >= ExpansionTutorialSystem.Steps.TrainWood || system.last_finished_step == system.step)
            {
                UIFocus.Close();
                return Main.data.Localization.GetTutorial("expansion_press_build");
            }
            else if (!TrainDepotCompleted() || TrainPresetUI.main.Item == null)
                return GetTrainDepotText();
            else if (focus_shown < 2 || focus_shown == 200)
            {
                if (focus_shown < 1 || focus_shown > 2)
                {
                    UIFocus.TryShow(UITag.TPresetsUis9);
                    focus_shown = 1;
                }

                if (TrainPresetUI.main.Item.wagons.Count > 0)
                    return Main.data.Localization.GetTutorial("expansion_create_new");

                focus_shown = 2;
            }

            if (!PresetContains(Main.data.Wagons["locomotive_st10"]))
            {
                if (focus_shown != 3)
                {
                    IControl control = TrainPresetUI.GetWagon(Main.data.Wagons["locomotive_st10"]);

                    if (control != null)
                        UIFocus.Get(control);

                    focus_shown = 3;
                }

                return Main.data.Localization.GetTutorial("expansion_add_locomotive");
            }
            else if (!PresetContains(Main.data.Wagons["wagon_flat_f10"], 3))
            {
                if (focus_shown != 4)
                {
                    IControl control = TrainPresetUI.GetWagon(Main.data.Wagons["wagon_flat_f10"]);

                    if (control != null)
                        UIFocus.Get(control);

                    focus_shown = 4;
                }

                return Main.data.Localization.GetTutorial("expansion_add_flat");
            }
            else if (TrainPresetUI.main.Item.wagons.Count > 4)
                return Main.data.Localization.GetTutorial("expansion_remove_wagon");
            else if (TrainPresetUI.main.Item.route != system.route_wood)
            {
                if (focus_shown != 5)
                {
                    UIFocus.TryShow(UITag.TPresetsUis3);
                    focus_shown = 5;
                }

                return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", system.route_wood.name);
            }
            else
            {
                if (focus_shown != 6)
                {
                    UIFocus.TryShow(UITag.TPresetsUis4);
                    focus_shown = 6;
                }

                return Main.data.Localization.GetTutorial("expansion_press_build");
            }
        }

        /// <summary>
        /// Same scan as TrainPeopleCompleted, but for a four-wagon train on route_wood with a
        /// locomotive_st10 and three wagon_flat_f10, for example [locomotive_st10, flat, flat,
        /// flat].
        /// </summary>
        private bool TrainWoodCompleted()
        {
            if (Main.World.trains.count == 0)
                return false;

            for (int i = 0; i < Main.World.trains.Capacity; i++)
            {
                if (Main.World.trains[i] != null && Main.World.trains[i].wagons.Length == 4 && Main.World.trains[i].Navigation.Route == system.route_wood && TrainContains(Main.World.trains[i], Main.data.Wagons["locomotive_st10"]) && TrainContains(Main.World.trains[i], Main.data.Wagons["wagon_flat_f10"], 3))
                {
                    TrainPresetUI.can_build = () => { return false; };
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies TrainWoodCompleted's rules to the unbuilt preset.
        /// </summary>
        private bool TrainWoodCanBuild()
        {
            return TrainPresetUI.Opened && TrainPresetUI.main.Item != null && TrainPresetUI.main.Item.wagons.Count == 4 && TrainPresetUI.main.Item.route == system.route_wood && PresetContains(Main.data.Wagons["locomotive_st10"]) && PresetContains(Main.data.Wagons["wagon_flat_f10"], 3);
        }

        /// <summary>
        /// Returns null when the routes window is open; otherwise the text names the key bound to
        /// the ROUTES hotkey.
        /// </summary>
        private string GetRouteUIOpenedText()
        {
            if (!RoutesUI.Opened)
                return Main.data.Localization.GetTutorial("expansion_open_routes").Replace("{hotkey}", Main.keys.GetKey(Hotkeys.BType.ROUTES));

            return null;
        }

        /// <summary>
        /// A null route has not been found yet, so the user is asked to create one. A known route
        /// that is not the one open is named in the select text.
        /// </summary>
        private string GetRouteSelectedText(TrainRoute route)
        {
            if (route == null)
                return Main.data.Localization.GetTutorial("route_new_task");
            else if (route != RoutesUI.Route)
                return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", route.name);

            return null;
        }

        /// <summary>
        /// Reports a missing station first, a before b. Then, if the route does not have exactly 2
        /// stops, it names the first stop, counted from 1, that is neither station. With stops
        /// [village, farm, sawmill] it asks to remove destination 2. A longer route whose stops are
        /// all a or b gets no text here.
        /// </summary>
        private string GetStationText(StationUser a, StationUser b)
        {
            if (!HasStation(a))
                return Main.data.Localization.GetTutorial("route_destinations_task").Replace("{name}", a.Name);

            if (!HasStation(b))
                return Main.data.Localization.GetTutorial("route_destinations_task").Replace("{name}", b.Name);

            if (route.Count != 2)
            {
                for (int i = 0; i < route.Count; i++)
                    if (route[i].Station != a && route[i].Station != b)
                        return Main.data.Localization.GetTutorial("expansion_remove_destination").Replace("{key}", (i + 1).ToString());
            }

            return null;
        }

        /// <summary>
        /// In the chain this is reached only after both stations are on the route, so route[1]
        /// exists. Keys 1 and 2 are the stop positions.
        /// </summary>
        private string GetSwapActionText()
        {
            if (route[0].Destination_action != Action.Swap)
                return Main.data.Localization.GetTutorial("expansion_action_swap").Replace("{key}", "1");
            else if (route[1].Destination_action != Action.Swap)
                return Main.data.Localization.GetTutorial("expansion_action_swap").Replace("{key}", "2");

            return null;
        }

        /// <summary>
        /// Stops are found by station, so keys 1 and 2 are fixed labels for the sawmill and the
        /// warehouse whatever their order on the route.
        /// </summary>
        private string GetLoadActionText()
        {
            if (GetNode(GetSawmillStation()).Destination_action != Action.Load)
                return Main.data.Localization.GetTutorial("expansion_action_load").Replace("{key}", "1");
            else if (GetNode(GetWarehouseStation()).Destination_action != Action.Unload)
                return Main.data.Localization.GetTutorial("expansion_action_unload").Replace("{key}", "2");

            return null;
        }

        /// <summary>
        /// Each of the first two stops must have exactly one condition, and it must be a
        /// WaitCondition; an empty array or an extra condition fails.
        /// </summary>
        private string GetConditionsText()
        {
            if (route[0].Conditions.Length != 1 || !(route[0].Conditions[0] is TrainData.WaitCondition))
                return Main.data.Localization.GetTutorial("expansion_condition").Replace("{key}", "1");
            else if (route[1].Conditions.Length != 1 || !(route[1].Conditions[0] is TrainData.WaitCondition))
                return Main.data.Localization.GetTutorial("expansion_condition").Replace("{key}", "2");

            return null;
        }

        /// <summary>
        /// While the window is closed, the fifth HUD notification control is highlighted once,
        /// recorded as focus_shown 1.
        /// </summary>
        private bool RoutesUIOpened()
        {
            if (!RoutesUI.Opened)
            {
                if (focus_shown != 1)
                {
                    UIFocus.Get(HudNotificationsUI.Main_control[4]);
                    focus_shown = 1;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// With no route assigned, TRoute2 is highlighted and try_select is called to look for one.
        /// With a route assigned but a different one open, TRoute3 is highlighted. Both cases share
        /// focus_shown 2.
        /// </summary>
        private bool RouteSelected(TrainRoute route, System.Action try_select)
        {
            if (route == null)
            {
                if (focus_shown != 2)
                {
                    UIFocus.TryShow(UITag.TRoute2);
                    focus_shown = 2;
                }

                try_select();

                if (route == null)
                    return false;
            }
            else if (route != RoutesUI.Route)
            {
                if (focus_shown != 2)
                {
                    UIFocus.TryShow(UITag.TRoute3);
                    focus_shown = 2;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// A wrong stop count highlights TRoute4 once. On a later check, if only one stop is left,
        /// the highlight is closed. Only when there are exactly two stops are the stations
        /// compared.
        /// </summary>
        private bool StationsMatch(StationUser a, StationUser b)
        {
            if (route.Count != 2)
            {
                if (focus_shown != 3)
                {
                    UIFocus.TryShow(UITag.TRoute4);
                    focus_shown = 3;
                }
                else if (focus_shown == 3 && route.Count == 1)
                    UIFocus.Close();

                return false;
            }
            
            return HasStation(a) && HasStation(b);
        }

        /// <summary>
        /// Linear search of the open route, comparing each stop's station by reference.
        /// </summary>
        private bool HasStation(StationUser station)
        {
            for (int j = 0; j < route.Count; j++)
                if (route[j].Station == station)
                    return true;

            return false;
        }

        /// <summary>
        /// Highlights TRoute7 for the offending stop index, 0 or 1. The distinct focus_shown values
        /// 4 and 5 make a move between stops show the matching highlight.
        /// </summary>
        private bool SwapActionsMatch()
        {
            if (route[0].Destination_action != Action.Swap)
            {
                if (focus_shown != 4)
                {
                    UIFocus.TryShow(UITag.TRoute7, 0);
                    focus_shown = 4;
                }

                return false;
            }
            else if (route[1].Destination_action != Action.Swap)
            {
                if (focus_shown != 5)
                {
                    UIFocus.TryShow(UITag.TRoute7, 1);
                    focus_shown = 5;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same highlight scheme as SwapActionsMatch, but the stops are looked up by station
        /// through GetNode.
        /// </summary>
        private bool LoadActionsMatch()
        {
            if (GetNode(GetSawmillStation()).Destination_action != Action.Load)
            {
                if (focus_shown != 4)
                {
                    UIFocus.TryShow(UITag.TRoute7, 0);
                    focus_shown = 4;
                }

                return false;
            }
            else if (GetNode(GetWarehouseStation()).Destination_action != Action.Unload)
            {
                if (focus_shown != 5)
                {
                    UIFocus.TryShow(UITag.TRoute7, 1);
                    focus_shown = 5;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// The first stop's failure highlights TRoute8 index 0. The second stop's highlight opens
        /// only when the first TRoute8 control exists and has no current animation.
        /// </summary>
        private bool ConditionsMatch()
        {
            if (route[0].Conditions.Length != 1 || !(route[0].Conditions[0] is TrainData.WaitCondition))
            {
                if (focus_shown != 6)
                {
                    UIFocus.TryShow(UITag.TRoute8, 0);
                    focus_shown = 6;
                }

                return false;
            }
            else if (route[1].Conditions.Length != 1 || !(route[1].Conditions[0] is TrainData.WaitCondition))
            {
                IControl button = Main.ui.GetTagged((short)UITag.TRoute8, 0);

                if (focus_shown != 7 && button != null && button.Current_animation == null)
                {
                    UIFocus.TryShow(UITag.TRoute8, 1);
                    focus_shown = 7;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the last station in the world's station collection as the sawmill station.
        /// </summary>
        private StationUser GetSawmillStation()
        {
            return Main.World.stations.GetLast();
        }

        private StationUser GetVillageStation()
        {
            // The loops run to Capacity and skip empty slots. Returns null when no station
            // matches.
            for (int i = 0; i < Main.World.stations.Capacity; i++)
                if (Main.World.stations[i] != null && Main.World.stations[i].GetAttached() is CityHallUser)
                    return Main.World.stations[i];

            return null;
        }

        /// <summary>
        /// Matches the station whose attached object is the world's warehouse, or returns null.
        /// </summary>
        private StationUser GetWarehouseStation()
        {
            for (int i = 0; i < Main.World.stations.Capacity; i++)
                if (Main.World.stations[i] != null && Main.World.stations[i].GetAttached() == Main.World.warehouse)
                    return Main.World.stations[i];

            return null;
        }

        /// <summary>
        /// Keeps an existing route unless it was destroyed, in which case the search runs again. i
        /// walks slots while j counts non-null routes up to routes.Count. The first route with no
        /// stops and no trains whose j is above 2 is taken. With routes in slots 0, 1 and 3, slot 3
        /// has j = 3 and qualifies if empty. The chosen route is renamed after its two stations.
        /// </summary>
        private void FindPeopleRoute()
        {
            if (system.route_people != null)
            {
                if (system.route_people.Destroyed)
                    system.route_people = null;
                else
                    return;
            }

            for (int i = 0, j = 0; j < Main.World.routes.Count; i++)
            {
                if (Main.World.routes[i] != null)
                {
                    j++;

                    if (Main.World.routes[i].Count == 0 && Main.World.routes[i].Train_count == 0 && j > 2)
                    {
                        system.route_people = Main.World.routes[i];
                        system.route_people.name = $"{GetVillageStation().Name} -> {GetSawmillStation().Name}";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same search as FindPeopleRoute, but stores into route_wood and names it from sawmill to
        /// warehouse.
        /// </summary>
        private void FindWoodRoute()
        {
            if (system.route_wood != null)
            {
                if (system.route_wood.Destroyed)
                    system.route_wood = null;
                else
                    return;
            }

            for (int i = 0, j = 0; j < Main.World.routes.Count; i++)
            {
                if (Main.World.routes[i] != null)
                {
                    j++;

                    if (Main.World.routes[i].Count == 0 && Main.World.routes[i].Train_count == 0 && j > 2)
                    {
                        system.route_wood = Main.World.routes[i];
                        system.route_wood.name = $"{GetSawmillStation().Name} -> {GetWarehouseStation().Name}";
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Expects two stops. It returns route[0] when that stop is at the station, and otherwise
        /// route[1], even if that stop is somewhere else.
        /// </summary>
        private TrainRouteNode GetNode(StationUser station)
        {
            return route[0].Station == station ? route[0] : route[1];
        }

        /// <summary>
        /// Counts wagons matching the entity by reference and succeeds once count reaches zero, so
        /// count = 3 needs at least three. A count of 0 or less never reaches zero on the way down
        /// and gives false. It defaults to the preset open in the presets window, and a null preset
        /// gives false.
        /// </summary>
        private bool PresetContains(WagonEntity entity, int count = 1, TrainQueueItem item = null)
        {
            item = item ?? TrainPresetUI.main.Item;

            if (item == null)
                return false;

            for (int i = 0; i < item.wagons.Count; i++)
            {
                if (item.wagons[i].entity == entity)
                {
                    count--;

                    if (count == 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same countdown as PresetContains, applied to a built train's wagon array.
        /// </summary>
        private bool TrainContains(Train train, WagonEntity entity, int count = 1)
        {
            for (int i = 0; i < train.wagons.Length; i++)
            {
                if (train.wagons[i].entity == entity)
                {
                    count--;

                    if (count == 0)
                        return true;
                }
            }

            return false;
        }
    }
}
