/*
 * Walks the player through the route lesson of the basics tutorial, with one tooltip for each step
 * from RouteUI to RouteAssign. GetNextTask reads system.step and builds the matching box, and each
 * box's continue delegate moves system.step forward by one. Task predicates decide when each task
 * counts as done, and they are attached only while last_finished_step is below the current step.
 * Each later check re-runs the earlier ones, so undoing an earlier requirement makes the lesson
 * step back through GoBack. The route field caches the route the lesson works on and is refreshed
 * by FindRoute before almost every use.
 */
using System;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace Sweet_Transit.World.Tutorial;

internal class BasicsRoutesTutorial : LinearTutorialBase
{
	/// <summary>
	/// Shared tutorial state: the current and last finished step, the spawned trains and the
	/// curation that SpawnATrain uses.
	/// </summary>
	private BasicsTutorialSystem system;

	/// <summary>
	/// The lesson's route is the second non-null entry of Main.World.routes, or a new TrainRoute
	/// while only one route exists; FindRoute resolves it.
	/// </summary>
	private TrainRoute route;

	/// <summary>
	/// Tracks which highlight is up: 0 or 1 is the node index in the actions and conditions checks,
	/// and 69 is a marker that GetDestinations sets until DestinationsCompleted closes the
	/// add-destination highlight.
	/// </summary>
	private byte focus_shown;

	public BasicsRoutesTutorial(BasicsTutorialSystem system)
	{
		this.system = system;
		// The box for the current step is built at once, so the lesson can begin at any step in
		// its range.
		StartAtACenter();
		GetNextTask();
	}

	public override bool Finished()
	{
		// Steps RouteUI through RouteAssign belong to this lesson, so it can only finish once the
		// step leaves that range and the tooltip has been cleared.
		if (system.step > BasicsTutorialSystem.Steps.RouteAssign || system.step < BasicsTutorialSystem.Steps.RouteUI)
		{
			return tooltip == null;
		}
		return false;
	}

	protected override void GetNextTask()
	{
		if (system.step == BasicsTutorialSystem.Steps.RouteUI)
		{
			GetUI();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteNew)
		{
			GetNew();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteName)
		{
			GetName();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteDestinations)
		{
			GetDestinations();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteActions)
		{
			GetActions();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteConditions)
		{
			GetConditions();
		}
		else if (system.step == BasicsTutorialSystem.Steps.RouteAssign)
		{
			GetAssign();
		}
		// When GoBack moves the step below RouteUI, it has already nulled tooltip and no branch
		// matches, so nothing is shown and Finished can report true.
		tooltip?.Show();
	}

	private void GetUI()
	{
		Main.World.Limitations.SetRoutes(true);
		string tutorial = Main.data.Localization.GetTutorial("route_ui");
		tutorial = tutorial.Replace("{keys}", Main.keys.GetKey(17));
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(tutorial);
		// Tasks appear only on a first visit; a step the player went back to shows its text and
		// navigation buttons only.
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("route_ui_task"), UICompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		tooltip.MoveToScreenCenter();
		// Highlights the control at index 4 of the HUD notification panel, but only while that
		// panel is open.
		if (HudNotificationsUI.Opened)
		{
			UIFocus.Get(((ControlCollection)(object)HudNotificationsUI.Main_control)[4], false);
		}
	}

	private bool UICompleted()
	{
		return RoutesUI.Opened;
	}

	private void GetNew()
	{
		// On a first visit with the window closed, this opens route index 1 when the count is not
		// one and index 0 otherwise. For example, a world with one route opens that route.
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(Main.World.routes[(Main.World.routes.Count != 1) ? 1 : 0], true);
			RoutesUI.FinishAnimation();
		}
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("route_new"));
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("route_new_task"), NewCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		UIFocus.TryShow(UITag.RouteNew);
	}

	private bool NewCompleted()
	{
		// A count above one means that a route beyond the first exists. Later checks reuse this to
		// notice that the new route was removed.
		return Main.World.routes.Count > 1;
	}

	private void FindRoute()
	{
		// The route is resolved again only when the cache is empty or destroyed. With a single
		// route, a new TrainRoute stands in so that callers can still read its name and compare it
		// with RoutesUI.Route.
		if (route == null || route.Destroyed)
		{
			if (Main.World.routes.Count == 1)
			{
				route = new TrainRoute(true);
				return;
			}
			int index = 0;
			int routes_found = 0;
			// Counts non-null entries by index and keeps the second one. For routes [A, null, B],
			// index 0 counts A, index 1 is skipped and index 2 yields B.
			while (routes_found < Main.World.routes.Count)
			{
				if (Main.World.routes[index] != null)
				{
					routes_found++;
					if (routes_found > 1)
					{
						route = Main.World.routes[index];
						break;
					}
				}
				index++;
			}
		}
	}

	private void GetName()
	{
		FindRoute();
		// The name as it was when the step was built; renaming the route away from it is what
		// completes the task.
		string _original = route.name;
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(route, true);
			RoutesUI.FinishAnimation();
		}
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("route_name"));
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(GetNameText, () => NameCompleted(_original)));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		UIFocus.TryShow(UITag.RouteName);
	}

	private string GetNameText()
	{
		FindRoute();
		// While the routes window shows a different route, the task text asks the player to select
		// the lesson's route by name instead.
		if (route == RoutesUI.Route)
		{
			return Main.data.Localization.GetTutorial("route_name_task");
		}
		return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", route.name);
	}

	private bool NameCompleted(string original)
	{
		// If the new route is gone, the previous step is no longer met, so the lesson returns to
		// RouteNew.
		if (!NewCompleted())
		{
			GoBack();
			return false;
		}
		if (route == RoutesUI.Route && route.name != original)
		{
			// The rename counts only once no UI element holds focus, so the check waits until
			// editing has ended.
			return Main.ui.Focused == null;
		}
		return false;
	}

	private void GetDestinations()
	{
		FindRoute();
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(route, true);
			RoutesUI.FinishAnimation();
		}
		// Both stops are fixed: the first station connected to city 0 and to factory 2. Each
		// becomes its own task.
		StationUser _station_a = Main.World.cities[0].Connected_stations[0];
		StationUser _station_b = Main.World.factories[2].Connected_stations[0];
		string tutorial = Main.data.Localization.GetTutorial("route_destinations");
		tutorial = tutorial.Replace("{name_a}", _station_a.Name);
		tutorial = tutorial.Replace("{name_b}", _station_b.Name);
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(tutorial);
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(() => GetDestinationsText(_station_a), () => DestinationsCompleted(_station_a)), new TutorialTask(() => GetDestinationsText(_station_b), () => DestinationsCompleted(_station_b)));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		UIFocus.TryShow(UITag.RouteAddDestination);
		focus_shown = 69;
	}

	private string GetDestinationsText(StationUser station)
	{
		FindRoute();
		if (route == RoutesUI.Route)
		{
			return Main.data.Localization.GetTutorial("route_destinations_task").Replace("{name}", station.Name);
		}
		return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", route.name);
	}

	private bool DestinationsCompleted(StationUser station)
	{
		if (!NewCompleted())
		{
			GoBack();
			return false;
		}
		FindRoute();
		// Fails while another route is shown or the route has more than two stops. Each task
		// passes when its station is one of at most two stops.
		if (route != RoutesUI.Route || route.Count > 2)
		{
			return false;
		}
		for (int i = 0; i < route.Count; i++)
		{
			if (route[i].Station == station)
			{
				// The first passing check closes the add-destination highlight and clears the
				// marker, so later checks leave newer highlights alone.
				if (focus_shown == 69)
				{
					UIFocus.Close();
					focus_shown = 0;
				}
				return true;
			}
		}
		return false;
	}

	private void GetActions()
	{
		FindRoute();
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(route, true);
			RoutesUI.FinishAnimation();
		}
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("route_actions"));
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(GetActionsText, ActionsCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		UIFocus.TryShow(UITag.RouteAction);
		// focus_shown is reset here to track which route node's action control is highlighted, 0 or
		// 1.
		focus_shown = 0;
	}

	private string GetActionsText()
	{
		FindRoute();
		if (route == RoutesUI.Route)
		{
			return Main.data.Localization.GetTutorial("route_actions_task");
		}
		return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", route.name);
	}

	private bool ActionsCompleted()
	{
		if (!NewCompleted())
		{
			GoBack();
			return false;
		}
		FindRoute();
		if (route != RoutesUI.Route)
		{
			return false;
		}
		// Re-checks both destination stations; if either one is missing, the lesson returns to the
		// destinations step.
		if (!DestinationsCompleted(Main.World.cities[0].Connected_stations[0]) || !DestinationsCompleted(Main.World.factories[2].Connected_stations[0]))
		{
			GoBack();
			return false;
		}
		FindRoute();
		if (route != RoutesUI.Route)
		{
			return false;
		}
		// Node 0 and then node 1 must use Swap, and the highlight moves to the first node still
		// missing it. focus_shown stops TryShow from repeating on every check while the same node
		// is pending.
		if (route[0].Destination_action != TrainRouteNode.Action.Swap)
		{
			if (focus_shown != 0)
			{
				UIFocus.TryShow(UITag.RouteAction);
				focus_shown = 0;
			}
			return false;
		}
		if (route[1].Destination_action != TrainRouteNode.Action.Swap)
		{
			if (focus_shown != 1)
			{
				UIFocus.TryShow(UITag.RouteAction, 1);
				focus_shown = 1;
			}
			return false;
		}
		return true;
	}

	private void GetConditions()
	{
		FindRoute();
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(route, true);
			RoutesUI.FinishAnimation();
		}
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(Main.data.Localization.GetTutorial("route_conditions"));
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.SetTasks(new TutorialTask(GetConditionsText, ConditionsCompleted));
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
		UIFocus.TryShow(UITag.RouteAddCondition);
		focus_shown = 0;
	}

	private string GetConditionsText()
	{
		FindRoute();
		if (route == RoutesUI.Route)
		{
			return Main.data.Localization.GetTutorial("route_conditions_task");
		}
		return Main.data.Localization.GetTutorial("route_select_task").Replace("{name}", route.name);
	}

	private bool ConditionsCompleted()
	{
		// The step is saved because ActionsCompleted may already have called GoBack. This method
		// steps back itself only if that did not happen and the lesson route is on screen, which
		// avoids a double step back.
		BasicsTutorialSystem.Steps _step = system.step;
		if (!ActionsCompleted())
		{
			if (system.step == _step && route == RoutesUI.Route)
			{
				GoBack();
			}
			return false;
		}
		FindRoute();
		if (route != RoutesUI.Route)
		{
			return false;
		}
		// Nodes 0 and 1 each need a WaitCondition as their first condition, and the highlight
		// follows the first node that lacks one, as in the actions check.
		if (route[0].Conditions.Length == 0 || !(route[0].Conditions[0] is WaitCondition))
		{
			if (focus_shown != 0)
			{
				UIFocus.TryShow(UITag.RouteAddCondition);
				focus_shown = 0;
			}
			return false;
		}
		if (route[1].Conditions.Length == 0 || !(route[1].Conditions[0] is WaitCondition))
		{
			if (focus_shown != 1)
			{
				UIFocus.TryShow(UITag.RouteAddCondition, 1);
				focus_shown = 1;
			}
			return false;
		}
		// Every node must also have exactly one condition, so any extra condition keeps the task
		// open.
		for (int i = 0; i < route.Count; i++)
		{
			if (route[i].Conditions.Length != 1)
			{
				return false;
			}
		}
		return true;
	}

	private void GetAssign()
	{
		FindRoute();
		if (!RoutesUI.Opened && (int)system.last_finished_step < (int)system.step)
		{
			RoutesUI.Open(route, true);
		}
		// The passenger train is spawned, named, selected and tracked only once; later visits
		// reuse it.
		if (system.train_b == null)
		{
			system.train_b = SpawnATrain(system.Curation, "train_passengers");
			system.train_b.name = Main.data.Localization.GetTutorial("train_passengers");
			Main.World.selected.SelectAndTrack(system.train_b);
		}
		string tutorial = Main.data.Localization.GetTutorial("route_assign");
		tutorial = tutorial.Replace("{name_a}", route.name);
		// Uses an empty name in the text when no train is available.
		tutorial = tutorial.Replace("{name_b}", (system.train_b == null) ? "" : system.train_b.name);
		tooltip = new TutorialBoxUI(delegate
		{
			system.step = (BasicsTutorialSystem.Steps)((int)system.step + 1);
		});
		tooltip.AddHeader(Main.data.Localization.GetTutorial("basics"));
		tooltip.AddDescription(tutorial);
		if ((int)system.last_finished_step < (int)system.step)
		{
			tooltip.AttachArrow(system.train_b);
			tooltip.SetTasks(new TutorialTask(Main.data.Localization.GetTutorial("route_assign_task"), () => AssignCompleted()));
			UIFocus.TryShow(UITag.TrainRoute);
		}
		tooltip.AddNextBackButtonsIfInvalid(system.GoBack);
	}

	private bool AssignCompleted()
	{
		BasicsTutorialSystem.Steps _step = system.step;
		if (!ConditionsCompleted())
		{
			if (system.step == _step && route == RoutesUI.Route)
			{
				GoBack();
			}
			return false;
		}
		FindRoute();
		// Done when the passenger train's navigation route is the lesson route; the earlier checks
		// run first, so undoing any of them steps back.
		return system.train_b.Navigation.Route == route;
	}

	private void GoBack()
	{
		tooltip?.Close();
		tooltip = null;
		// At step N with last_finished_step N−1, the step becomes N−1 and the last finished step
		// drops to N−2. The rebuilt step is then below it again, so its tasks are attached.
		system.step--;
		if ((int)system.last_finished_step >= (int)system.step)
		{
			system.last_finished_step--;
		}
		GetNextTask();
	}
}
