/*
 * Watches the world's trains for a route stop that the train's wagons cannot serve, and returns an
 * advisor tip naming that train and station. Get adds the tick speed to a static timer. Once the
 * timer reaches the threshold and there are at most five trains, Get resets it and runs one scan.
 * The scan takes the first train, other than the one advised last, with a Load or Unload stop
 * whose goods no cargo wagon carries, or a Swap stop with no passenger wagon. The static
 * last_advice and last_train persist between calls, so one train is not flagged on two scans in a
 * row.
 */
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tutorial;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Tutorial
{
	public static class AdvisorTrainComposition
	{
		/// <summary>
		/// Threshold in tick_speed units. At a tick_speed of 1, that means 600 calls between scans.
		/// </summary>
		private const float min_time_needed = 600;
		private static float last_advice = 0;
		private static Train last_train = null;

		public static ILinearTutorial Get(AdvisorTutorialSystem system)
		{
			if (!Main.World.loaded || WorldMaker.Saving != WorldMaker.State.None)
				return null;
			// Faster game speed fills the timer sooner, so scans are spaced by game time rather
			// than by calls.
			last_advice += Main.World.time.tick_speed;
			// The timer is not reset here. With more than five trains it keeps growing, so a scan
			// runs on the first call after the count drops to five or fewer.
			if (last_advice < min_time_needed || Main.World.trains.count > 5) //No need for advisor
				return null;
			// Reset before scanning, so a scan that finds nothing still waits a full interval
			// before the next one.
			last_advice = 0;
			string _text = TryGetProblem(out Train _train);
			// If no train has a problem, _text is null and no tip is produced.
			if (last_train == _train || _text == null)
				return null;
			// Remembered so the next scan skips this train and moves on to the next problem.
			last_train = _train;
			// The text is computed now and captured in the lambda, so the box shows it even if the
			// route changes before the box is built.
			return new AdvisorBasics(system, adv => GetProblem(adv, _train, _text));
		}

		private static string TryGetProblem(out Train train)
		{
			train = null;
			// Walks the full capacity rather than the count because slots can be null. The out
			// train ends as the last train checked, even when none has a problem.
			for (int i = 0; i < Main.World.trains.Capacity; i++)
			{
				if (Main.World.trains[i] == null || Main.World.trains[i] == last_train)
					continue;
				train = Main.World.trains[i];
				string _t = TryGetProblem(train);
				if (_t != null)
					return _t;
			}
			return null;
		}

		/// <summary>
		/// Checks stops in route order and returns localized text for the first one that fails.
		/// Returns null if there is no route, navigation is disabled, or every stop passes.
		/// </summary>
		public static string TryGetProblem(Train train)
		{
			if (train.Navigation.Route == null || !train.Navigation.Enabled)
				return null;
			TrainData.TrainRoute _route = train.Navigation.Route;
			for (int i = 0; i < _route.Count; i++)
			{
				if (_route[i].Station == null)
					continue;
				if (_route[i].Destination_action == TrainData.TrainRouteNode.Action.Load || _route[i].Destination_action == TrainData.TrainRouteNode.Action.Unload)
				{
					// Passing true for Load tests the station's outputs, and false for Unload
					// tests its inputs.
					if (!TrainCanLoad(train, _route[i].Station, _route[i].Destination_action == TrainData.TrainRouteNode.Action.Load))
						return Main.data.Localization.GetTutorial("tip_cant_load").Replace("{name}", train.name).Replace("{station}", _route[i].Station.Name.Name);
				}
				else if (_route[i].Destination_action == TrainData.TrainRouteNode.Action.Swap || _route[i].Destination_action == TrainData.TrainRouteNode.Action.SwapTravelers)
				{
					// Swap stops only require the train to have some passenger wagon; the station
					// itself is not consulted.
					if (!TrainCanSwap(train))
						return Main.data.Localization.GetTutorial("tip_cant_swap").Replace("{name}", train.name).Replace("{station}", _route[i].Station.Name.Name);
				}
			}
			return null;
		}

		private static bool TrainCanLoad(Train train, StationUser station, bool load)
		{
			// A station with nothing attached never counts as a problem.
			ITransferPoint _attached = station.GetAttached();
			if (_attached == null)
				return true;
			if (_attached is FactoryUser)
			{
				FactoryUser _f = _attached as FactoryUser;
				// A factory stop passes if any relevant good matches a cargo slot, or if the train
				// carries passengers.
				if (TrainCanLoadFactory(_f, train, station, load) || TrainCanSwap(train))
					return true;
			}
			else if (_attached is DistributionCenterUser)
			{
				DistributionCenterUser _f = _attached as DistributionCenterUser;
				GrowArrayRead<FactoryUser> _factories = _f.Factories;
				// A centre with no factories, or a train with passenger wagons, passes without
				// checking goods.
				if (_factories.Count == 0 || TrainCanSwap(train))
					return true;
				if (_f.Entity.Limit_to_same_type)
				{
					// With Limit_to_same_type set, only the first factory's goods are tested.
					if (TrainCanLoadFactory(_factories[0], train, station, load))
						return true;
				}
				else
				{
					for (int f = 0; f < _factories.Count; f++)
					{
						if (TrainCanLoadFactory(_factories[f], train, station, load))
							return true;
					}
				}
			}
			else if (_attached is WarehouseUser)
			{
				WarehouseUser _w = _attached as WarehouseUser;
				// Warehouses pass only on a goods match; passenger wagons do not help here.
				for (int c = 0; c < _w.goods.Containers.Length; c++)
				{
					if (TrainCanLoad(train, _w.goods.Containers[c].Goods))
						return true;
				}
			}
			else if (_attached is CityHallUser)
			{
				CityHallUser _c = _attached as CityHallUser;
				for (int c = 0; c < _c.goods.Containers.Length; c++)
				{
					// With zero containers this loop never runs, so the passenger allowance is not
					// reached either.
					if (TrainCanLoad(train, _c.goods.Containers[c].Goods) || TrainCanSwap(train))
						return true;
				}
			}
			// For unloading, the station's fuel containers also count as goods the train may
			// deliver.
			if (!load && station.fuel != null)
			{
				for (int f = 0; f < station.fuel.Containers.Length; f++)
				{
					if (TrainCanLoad(train, station.fuel.Containers[f].Goods))
						return true;
				}
			}
			return false;
		}

		private static bool TrainCanLoadFactory(FactoryUser factory, Train train, StationUser station, bool load)
		{
			if (load)
			{
				for (int o = 0; o < factory.Settings.Output.Count; o++)
				{
					if (TrainCanLoad(train, factory.Settings.Output[o].Goods))
						return true;
				}
			}
			else
			{
				for (int i = 0; i < factory.Settings.Input.Count; i++)
				{
					if (TrainCanLoad(train, factory.Settings.Input[i].Goods))
						return true;
				}
			}
			return false;
		}

		private static bool TrainCanLoad(Train train, GoodsEntity goods)
		{
			// A wagon counts only if it has goods capacity and one of its cargo slots is for
			// exactly this goods entity.
			for (int w = 0; w < train.wagons.Length; w++)
			{
				if (train.wagons[w].Goods.Capacity > 0)
				{
					for (int c = 0; c < train.wagons[w].entity.Cargo.Length; c++)
					{
						if (train.wagons[w].entity.Cargo[c].Goods.Entity == goods)
							return true;
					}
				}
			}
			return false;
		}

		private static bool TrainCanSwap(Train train)
		{
			for (int w = 0; w < train.wagons.Length; w++)
			{
				// One wagon with any passenger capacity is enough.
				if (train.wagons[w].Passengers.Capacity > 0)
					return true;
			}
			return false;
		}

		private static void GetProblem(AdvisorBasics advisor, Train train, string problem)
		{
			// The close callback sets no flag, so unlike other advisor tips this one can repeat;
			// only the timer and last_train space it out.
			advisor.Tooltip = new TutorialBoxUI(() => { });
			advisor.Tooltip.AddHeader(Main.data.Localization.GetTutorial("advice"));
			advisor.Tooltip.AddDescription(problem);
			advisor.Tooltip.AddOkButton();
			advisor.Tooltip.MoveToScreenCenter();
			advisor.Tooltip.AttachArrow(train);
		}
	}
}
