/*
 * Defines the requirement kinds a rail signal can carry. Each kind reports its SignalRequirement
 * value, a Weight and Flag that default to 1000 and Limit, and a CanPass test in which a null
 * train passes. GetData writes the kind byte, the weight, the flag byte and then kind-specific
 * fields. The loading constructors read back the same fields, without the kind byte. Destination
 * and route references are saved as ids and resolved through header.end_tasks once loading ends.
 * The copy kind registers in Main.World.signal_copy, and Update copies the parent signal's segment
 * reservation onto its target signals.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STMG.Utility;
using System;
using STVisual.Utility;

namespace Sweet_Transit.World
{
	/// <summary>
	/// Mirrors whichever train holds the parent signal's front segment onto the front segments of
	/// its target signals. CanPass lets every train through, so this kind only moves reservations.
	/// </summary>
	public class SignalCopyRequirement : ISignalRequirement
	{
		public Train Reserved
		{
			get
			{
				return parent.GetFrontConnection().signal_segment.Train;
			}
		}

		public GrowArrayRead<Reservation> Targets
		{
			get
			{
				return targets.GetReadOnly();
			}
		}

		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Copy;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => false; }

		private RailSignalUser parent;
		/// <summary>
		/// Holds one Reservation per target signal, recording whether this requirement currently
		/// holds that target's segment.
		/// </summary>
		private GrowArray<Reservation> targets;

		public SignalCopyRequirement(RailSignalUser parent)
		{
			this.parent = parent;

			Weight = 1000;
			Flag = SignalFlag.Limit;

			targets = new(8);

			// signal_copy is a shared world list, so registration takes a lock on it.
			lock (Main.World.signal_copy)
			{
				Main.World.signal_copy.Add(this);
			}
		}

		/// <summary>
		/// Reads weight and flag, then one entry per target. The signal lookup is queued in
		/// header.end_tasks so that it runs after the rest of the load.
		/// </summary>
		public SignalCopyRequirement(RailSignalUser parent, SavingHeader header, ReadingStream stream)
		{
			this.parent = parent;

			Weight = stream;
			Flag = (SignalFlag)(byte)stream;

			targets = new(8);

			lock (Main.World.signal_copy)
			{
				Main.World.signal_copy.Add(this);
			}

			int count = stream;
			for (int i = 0; i < count; i++)
			{
				// The three values follow GetData's order: the target signal's position, the
				// parent's position when saved, and the target's direction.
				Vector3 _position = stream;
				Vector3 _old_pos = stream;
				int _direction = stream;
				header.end_tasks.Add(() => TryAddSignal(_position, _old_pos, _direction), true);
			}
		}

		/// <summary>
		/// First shifts the saved target by however far the parent moved since saving. For example,
		/// a target saved at (10,0,5) with the parent at (8,0,5), and the parent now at (20,0,5),
		/// is looked up at (22,0,5). While the world is not yet loaded, or when the shifted spot
		/// has no match, the raw saved position is used.
		/// </summary>
		private void TryAddSignal(Vector3 position, Vector3 old_position, int direction)
		{
			if (!Main.World.loaded || !TryAddSignal(position - old_position + parent.position, direction))
			{
				TryAddSignal(position, direction);
			}
		}

		/// <summary>
		/// Needs a rails user with at least one signal at the position, and tries its forward
		/// signal before its backward one.
		/// </summary>
		private bool TryAddSignal(Vector3 position, int direction)
		{
			RailsUser user = WorldChunkHandler.GetUser(position).GetRailsUser() as RailsUser;

			return user != null && user.Signals > 0 &&
				(TryAddSignal(user.GetSignal(SignalDirection.Forward), position, direction) ||
				TryAddSignal(user.GetSignal(SignalDirection.Backward), position, direction));
		}

		/// <summary>
		/// Returns false after releasing every target when the parent is destroyed or no longer
		/// uses this requirement. Otherwise it reserves the targets for the train on the parent's
		/// front segment, or releases them when that segment is free.
		/// </summary>
		public bool Update()
		{
			if (parent.destroyed || parent.requirement != this)
			{
				Unreserve();
				return false;
			}

			TrainReservationWrap segment = parent.GetFrontConnection().signal_segment;
			if (segment.Reserved)
			{
				Reserve(segment.Train);
			}
			else
			{
				Unreserve();
			}

			return true;
		}

		/// <summary>
		/// Releases and removes only the first entry for the given signal.
		/// </summary>
		public void Remove(RailSignalUser signal)
		{
			for (int i = 0; i < targets.Count; i++)
			{
				if (targets[i].Signal == signal)
				{
					targets[i].Unreserve();
					targets.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// When the parent's segment is already held, the new target is reserved at once for the
		/// same train. No check for duplicates is made.
		/// </summary>
		public void Add(RailSignalUser signal)
		{
			Reservation reservation = new(signal);
			TrainReservationWrap segment = parent.GetFrontConnection().signal_segment;
			if (segment.Reserved)
			{
				reservation.Reserve(segment.Train);
			}
			targets.Add(reservation);
		}

		private void Unreserve()
		{
			for (int i = 0; i < targets.Count; i++)
			{
				targets.Items[i].Unreserve();
			}
		}

		/// <summary>
		/// Targets whose front connection has no segment are skipped. An entry already reserved
		/// keeps its train, because Reservation.Reserve does nothing when Reserved is set.
		/// </summary>
		private void Reserve(Train train)
		{
			for (int i = 0; i < targets.Count; i++)
			{
				if (targets.Items[i].Signal.GetFrontConnection().signal_segment.Segment != null)
				{
					targets.Items[i].Reserve(train);
				}
			}
		}

		public bool CanPass(Train train)
		{
			return true;
		}

		/// <summary>
		/// Matches when the signal lies within 0.05 of the saved position and faces the same
		/// direction.
		/// </summary>
		private bool TryAddSignal(RailSignalUser signal, Vector3 position, int direction)
		{
			if (signal == null || Vector3.Distance(signal.position, position) > 0.05f ||
				signal.Direction != direction)
			{
				return false;
			}

			targets.Add(new Reservation(signal));
			return true;
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;

			stream += targets.Count;
			for (int i = 0; i < targets.Count; i++)
			{
				stream += targets[i].Signal.position;
				// The parent position is stored with each target so that loading can shift targets
				// by the parent's movement.
				stream += parent.position;
				stream += targets[i].Signal.Direction;
			}
		}

		public struct Reservation
		{
			public RailSignalUser Signal { get; private set; }
			public bool Reserved { get; private set; }
			private Train train;

			public Reservation(RailSignalUser signal)
			{
				Signal = signal;
				Reserved = false;
				train = null;
			}

			/// <summary>
			/// Does nothing while already reserved. The segment is taken only if it exists and
			/// CanReserve allows this train; otherwise the entry stays free and the next Update
			/// tries again.
			/// </summary>
			public void Reserve(Train train)
			{
				if (Reserved)
				{
					return;
				}

				TrainReservationWrap segment = Signal.GetFrontConnection().signal_segment;
				if (segment.Segment != null && segment.CanReserve(train))
				{
					Reserved = true;
					this.train = train;
					segment.Reserve(train);
				}
			}

			/// <summary>
			/// Clears the flag first, so a destroyed signal is counted as released without its
			/// segment being touched.
			/// </summary>
			public void Unreserve()
			{
				if (!Reserved)
				{
					return;
				}

				Reserved = false;
				if (Signal.destroyed)
				{
					return;
				}

				TrainReservationWrap segment = Signal.GetFrontConnection().signal_segment;
				if (segment.Reserved && segment.Train == train)
				{
					// Releases the segment only while it is still held by the train reserved
					// through this entry.
					segment.Unreserve(segment.Train);
				}
				train = null;
			}
		}
	}

	/// <summary>
	/// Passes trains whose current navigation node is a station with the same Name as the
	/// destination, or every train when no destination is set.
	/// </summary>
	public class SignalDestinationRequirement : ISignalRequirement
	{
		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Destination;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => true; }

		public StationUser destination;

		public SignalDestinationRequirement()
		{
			Weight = 1000;
			Flag = SignalFlag.Limit;
		}

		/// <summary>
		/// A presence flag comes first. The station's Global_id follows only when the flag is true.
		/// </summary>
		public SignalDestinationRequirement(SavingHeader header, ReadingStream stream)
		{
			Weight = stream;
			Flag = (SignalFlag)(byte)stream;

			if ((bool)stream)
			{
				int _id = stream;
				header.end_tasks.Add(() => SetDestination(_id), true);
			}
		}

		public bool CanPass(Train train)
		{
			if (train == null)
			{
				return true;
			}

			return destination == null ||
				train.Navigation.Current_node != null &&
				train.Navigation.Current_node.Station != null &&
				train.Navigation.Current_node.Station.Name == destination.Name;
		}

		/// <summary>
		/// Ids outside the station array's capacity, or empty slots, leave destination null, so
		/// every train passes.
		/// </summary>
		private void SetDestination(int id)
		{
			if (id < 0 || id >= Main.World.stations.Capacity || Main.World.stations[id] == null)
			{
				return;
			}

			destination = Main.World.stations[id];
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;

			stream += destination != null;
			if (destination != null)
			{
				stream += destination.Global_id;
			}
		}
	}

	public class SignalLengthRequirement : ISignalRequirement
	{
		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Length;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => true; }

		public bool smaller;
		public int tiles;

		public SignalLengthRequirement()
		{
			smaller = true;
			tiles = 3;

			Weight = 1000;
			Flag = SignalFlag.Limit;
		}

		public SignalLengthRequirement(ReadingStream stream)
		{
			Weight = stream;
			Flag = (SignalFlag)(byte)stream;

			smaller = stream;
			tiles = stream;
		}

		/// <summary>
		/// With smaller set, a train passes when its Length is at most tiles; otherwise it must be
		/// at least tiles. With the defaults (smaller, 3), lengths 1 to 3 pass and 4 fails.
		/// </summary>
		public bool CanPass(Train train)
		{
			if (train == null)
			{
				return true;
			}

			if (smaller)
			{
				return train.Length <= tiles;
			}
			return train.Length >= tiles;
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;

			stream += smaller;
			stream += tiles;
		}
	}

	public class SignalMultiDriveRequirement : ISignalRequirement
	{
		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Multidrive;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => true; }

		public SignalMultiDriveRequirement()
		{
			Weight = 1000;
			Flag = SignalFlag.Limit;
		}

		public SignalMultiDriveRequirement(ReadingStream stream)
		{
			Weight = stream;
			Flag = (SignalFlag)(byte)stream;
		}

		/// <summary>
		/// A train passes only if it drives in Multi direction and has positive power at both front
		/// and back.
		/// </summary>
		public bool CanPass(Train train)
		{
			return train == null ||
				train.Drive_direction == Train.Direction.Multi && train.Front_power > 0 && train.Back_power > 0;
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;
		}
	}

	public class SignalNameRequirement : ISignalRequirement
	{
		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Name;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => true; }

		public string Match_text
		{
			get
			{
				return GetMatchName(match);
			}
		}

		public Match match = Match.Train;
		public string name;

		public SignalNameRequirement()
		{
			Weight = 1000;
			Flag = SignalFlag.Limit;

			name = Main.data.Localization.GetTrainUI("train");
		}

		public SignalNameRequirement(ReadingStream stream)
		{
			Weight = stream;
			Flag = (SignalFlag)(byte)stream;

			name = stream;
			match = (Match)(byte)stream;
		}

		/// <summary>
		/// An empty name passes every train. A leading '=' requires an exact ordinal match with the
		/// rest of the text, so "=Express" matches only "Express"; any other text is matched as a
		/// substring. With both flags set, both tests must succeed. The route test is skipped for
		/// trains without a route.
		/// </summary>
		public bool CanPass(Train train)
		{
			if (train == null || name.Length == 0)
			{
				return true;
			}

			bool match_name = true;
			if ((match & Match.Route) == Match.Route && train.Navigation.Route != null)
			{
				if (name[0] == '=')
				{
					match_name &= name.AsSpan(1).Equals(train.Navigation.Route.name, StringComparison.Ordinal);
				}
				else
				{
					match_name &= train.Navigation.Route.name.Contains(name);
				}
			}
			if ((match & Match.Train) == Match.Train)
			{
				if (name[0] == '=')
				{
					match_name &= name.AsSpan(1).Equals(train.name, StringComparison.Ordinal);
				}
				else
				{
					match_name &= train.name.Contains(name);
				}
			}

			return match_name;
		}

		/// <summary>
		/// Returns a localized label for each Match value, and an empty string for anything else.
		/// </summary>
		public static string GetMatchName(Match match)
		{
			switch (match)
			{
				case Match.Train:
					return Main.data.Localization.GetTutorial("train_name");

				case Match.Route:
					return Main.data.Localization.GetHUD("route_name");

				case Match.TrainAndRoute:
					return Main.data.Localization.GetHUD("both_name");

				default:
					return "";
			}
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;

			stream += name;
			stream += (byte)match;
		}

		/// <summary>
		/// Bit flags: TrainAndRoute (3) enables both the route and the train name tests.
		/// </summary>
		public enum Match : byte
		{
			Train = 1 << 0,
			Route = 1 << 1,
			TrainAndRoute = Train | Route
		}
	}

	/// <summary>
	/// Always passes and takes no part in path finding. Only the kind byte is saved, so the loading
	/// constructor reads nothing further.
	/// </summary>
	public class SignalRecalculateRequirement : ISignalRequirement
	{
		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Recalculate;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => false; }

		public SignalRecalculateRequirement()
		{
		}

		public SignalRecalculateRequirement(ReadingStream stream)
		{
		}

		public bool CanPass(Train train)
		{
			return true;
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
		}
	}

	public class SignalRouteRequirement : ISignalRequirement
	{
		public TrainRoute route;

		public SignalRequirement Requirement
		{
			get
			{
				return SignalRequirement.Route;
			}
		}

		public int Weight { get; set; }

		public SignalFlag Flag { get; set; }

		public bool Path_finding { get => true; }

		public string Route_name
		{
			get
			{
				if (route != null)
				{
					return route.name;
				}
				return Main.data.Localization.GetTrainUI("no_route");
			}
		}

		public SignalRouteRequirement()
		{
			Weight = 1000;
			Flag = SignalFlag.Limit;
		}

		public SignalRouteRequirement(SavingHeader header, ReadingStream stream)
		{
			Weight = stream;
			Flag = (SignalFlag)(byte)stream;

			if ((bool)stream)
			{
				int _id = stream;
				header.end_tasks.Add(() => SetRoute(_id), true);
			}
		}

		/// <summary>
		/// Compares by reference, so a requirement with no route set passes only trains that have
		/// no route.
		/// </summary>
		public bool CanPass(Train train)
		{
			return train == null || train.Navigation.Route == route;
		}

		/// <summary>
		/// Out-of-range ids or empty slots leave route null.
		/// </summary>
		private void SetRoute(int id)
		{
			if (id < 0 || id >= Main.World.routes.Capacity || Main.World.routes[id] == null)
			{
				return;
			}

			route = Main.World.routes[id];
		}

		public void GetData(SavingStream stream)
		{
			stream += (byte)Requirement;
			stream += Weight;
			stream += (byte)Flag;

			stream += route != null;
			if (route != null)
			{
				stream += route.Id;
			}
		}
	}
}
