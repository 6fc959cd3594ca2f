/*
 * Chooses one of five train tips, in a fixed priority order. The first two target passenger trains
 * whose routes stop at factories or city halls without swapping, and freight trains whose routes
 * lack a load or an unload stop. After those come two traveler tips tied to a selected city
 * station, and finally a fuel tip. Each Can* test returns nothing once its flag in system.data is
 * set, and the callback passed to each box sets that flag. A train found by a test is captured in
 * a lambda, and the builder uses it to open the route and point the arrow.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STMG.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World;
using Sweet_Transit.World.People;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
	internal static class AdvisorTrains
	{
		/// <summary>
		/// The order of these checks is the priority; the first tip that applies is returned.
		/// </summary>
		public static ILinearTutorial Get(AdvisorTutorialSystem system)
		{
			Train _swap = CanGetSwapPeople(system);
			if (_swap != null)
				return new AdvisorBasics(system, adv => GetSwapPeople(adv, _swap));
			Train _load = CanGetLoad(system);
			if (_load != null)
				return new AdvisorBasics(system, adv => GetLoad(adv, _load));
			if (CanGetTravelers(system))
				return new AdvisorBasics(system, GetTravelers);
			if (CanGetTravelersFunc(system))
				return new AdvisorBasics(system, GetTravelersFunc);
			if (CanGetFuel(system))
				return new AdvisorBasics(system, GetFuel);
			return null;
		}

		private static Train CanGetSwapPeople(AdvisorTutorialSystem system)
		{
			// Only offered while the routes window is open and the world has both factories and
			// trains.
			if (system.data.swap_people || Main.World.factories.count == 0 || Main.World.trains.count == 0 || !RoutesUI.Opened)
				return null;
			// With more than ten trains the tip is marked done permanently, without ever being
			// shown.
			if (Main.World.trains.count > 10) //No need for advisor
			{
				system.data.swap_people = true;
				return null;
			}
			// t walks storage slots while c counts non-null trains, stopping after count trains.
			// For example, with count 2 and slots [null, A, null, B], t reaches 3 and the loop
			// stops at B.
			for (int c = 0, t = 0; c < Main.World.trains.count; t++)
			{
				if (Main.World.trains[t] != null)
				{
					c++;
					// Returns the first train that AdvisorFactories.PassengersTrain accepts and
					// whose route has a non-swap stop at a factory or city hall.
					if (AdvisorFactories.PassengersTrain(Main.World.trains[t]) && Swaps(Main.World.trains[t].Navigation.Route))
						return Main.World.trains[t];
				}
			}
			return null;
		}

		private static void GetSwapPeople(AdvisorBasics advisor, Train train)
		{
			if (train.Navigation.Route != null)
			{
				// The route is opened and its animation finished before the route panel is focused
				// and the box is built.
				RoutesUI.Open(train.Navigation.Route, false);
				RoutesUI.FinishAnimation();
				UIFocus.TryShow(UITag.TrainRoute);
			}
			advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.swap_people = true; });
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_swap"));
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
			advisor.Tooltip.AttachArrow(train);
		}

		private static Train CanGetLoad(AdvisorTutorialSystem system)
		{
			if (system.data.load || Main.World.factories.count == 0 || Main.World.trains.count == 0)
				return null;
			if (Main.World.trains.count > 10) //No need for advisor
			{
				system.data.load = true;
				return null;
			}
			for (int c = 0, t = 0; c < Main.World.trains.count; t++)
			{
				if (Main.World.trains[t] != null)
				{
					c++;
					// The null route check is needed here because BadLoadUnload does not guard
					// against a null route.
					if (Main.World.trains[t].Navigation.Route != null && !AdvisorFactories.PassengersTrain(Main.World.trains[t]) && BadLoadUnload(Main.World.trains[t].Navigation.Route))
						return Main.World.trains[t];
				}
			}
			return null;
		}

		private static void GetLoad(AdvisorBasics advisor, Train train)
		{
			if (train.Navigation.Route != null)
			{
				RoutesUI.Open(train.Navigation.Route, false);
				RoutesUI.FinishAnimation();
				UIFocus.TryShow(UITag.TrainRoute);
			}
			advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.load = true; });
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_load"));
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
			advisor.Tooltip.AttachArrow(train);
		}

		private static bool CanGetTravelers(AdvisorTutorialSystem system)
		{
			// Requires at least two cities.
			if (system.data.travelers || Main.World.cities.count < 2)
				return false;
			// The city from GetByCount(2) must have a station, and the selected object must be a
			// station with a city people transfer.
			CityHallUser _city = Main.World.cities.GetByCount(2);
			if (_city != null && _city.Stations > 0 && Main.World.selected.User is StationUser && (Main.World.selected.User as StationUser).People_transfer is PeopleTransferCity)
				return true;
			return false;
		}

		private static void GetTravelers(AdvisorBasics advisor)
		{
			// The default anchor is the left edge at half the window height. If the station
			// context panel exists, the anchor moves to its right edge, 250 above its top, read
			// after clearing its animation.
			Vector2 _p = new Vector2(0, Main.window.GHeight / 2f);
			if (Main.World.selected.User is StationUser)
			{
				IControl _ui = Main.ui.GetTagged((short)UITag.StationContext);
				if (_ui != null)
				{
					_ui.ClearAnimation();
					ContentRectangle _r = _ui.GetRectangleGlobal();
					_p = new Vector2(_r.global.Location.X + _r.global.width, _r.global.Location.Y - 250);
				}
				UIFocus.TryShow(UITag.StationPeopleTransfer);
			}
			advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.travelers = true; }, 200, _p);
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_travelers"));
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
		}

		private static bool CanGetTravelersFunc(AdvisorTutorialSystem system)
		{
			// Follows the travelers tip: it applies only after that tip is done, and only while a
			// selected city station has visitors enabled.
			if (system.data.travelers && !system.data.travelers_func && Main.World.cities.count > 1 && Main.World.selected.User is StationUser && (Main.World.selected.User as StationUser).People_transfer is PeopleTransferCity && (Main.World.selected.User as StationUser).People_transfer is PeopleTransferCity c && c.Visitors_enabled)
				return true;
			return false;
		}

		private static void GetTravelersFunc(AdvisorBasics advisor)
		{
			Vector2 _p = new Vector2(0, Main.window.GHeight / 2f);
			if (Main.World.selected.User is StationUser)
			{
				IControl _ui = Main.ui.GetTagged((short)UITag.StationContext);
				if (_ui != null)
				{
					_ui.ClearAnimation();
					ContentRectangle _r = _ui.GetRectangleGlobal();
					_p = new Vector2(_r.global.Location.X + _r.global.width, _r.global.Location.Y - 250);
				}
			}
			advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.travelers_func = true; }, 200, _p);
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_travelers_func"));
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
		}

		private static bool CanGetFuel(AdvisorTutorialSystem system)
		{
			// Offered while any fuel problem is recorded.
			return !system.data.fuel && Main.World.Problems.Fuel.Count() > 0;
		}

		private static void GetFuel(AdvisorBasics advisor)
		{
			advisor.Tooltip = new TutorialBoxUI(() => { advisor.system.data.fuel = true; });
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(Main.data.Localization.GetTutorial("tip_fuel"));
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
			// The arrow points at the next recorded fuel problem.
			advisor.Tooltip.AttachArrow(Main.World.Problems.Fuel.GetTheNextProblem());
		}

		/// <summary>
		/// Returns true when any stop at a factory or city hall uses an action other than Swap or
		/// SwapTravelers. Stops without a station are skipped, and a null route gives false.
		/// </summary>
		public static bool Swaps(TrainData.TrainRoute route)
		{
			if (route == null)
				return false;
			for (int i = 0; i < route.Count; i++)
			{
				if (route[i].Station == null)
					continue;
				if (route[i].Station.GetAttached() is FactoryUser || route[i].Station.GetAttached() is CityHallUser)
					if (route[i].Destination_action != TrainData.TrainRouteNode.Action.Swap && route[i].Destination_action != TrainData.TrainRouteNode.Action.SwapTravelers)
						return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true when the route lacks either a Load or an Unload stop at a station with
		/// something attached. For example, stops Load, Load leave _unload false, so the result is
		/// true. The route must not be null.
		/// </summary>
		public static bool BadLoadUnload(TrainData.TrainRoute route)
		{
			bool _load = false;
			bool _unload = false;
			for (int i = 0; i < route.Count; i++)
			{
				if (route[i].Station == null || route[i].Station.GetAttached() == null)
					continue;
				if (route[i].Destination_action == TrainData.TrainRouteNode.Action.Load)
					_load = true;
				else if (route[i].Destination_action == TrainData.TrainRouteNode.Action.Unload)
					_unload = true;
			}
			return !_load || !_unload;
		}
	}
}
