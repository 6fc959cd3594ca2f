/*
 * Groups rail connections into signal segments, each stored in Main.World.signal_segments under
 * the index it received. CalculateSections labels the connections with section ids by flood fill
 * and sizes the Reservation array to one TrainReservation per section. Invalidate rebuilds
 * segments after the track changes. GetColor picks a palette entry that differs from the
 * neighbouring segments. Saving writes one connection link per segment. Loading recreates each
 * segment, floods it from that connection on worker tasks and then assigns colours.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Entity;
using Sweet_Transit.Helper;
using Sweet_Transit.Threading;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using STMG.Utility;
using System;
using STVisual.Utility;

namespace Sweet_Transit.World
{
	public class SignalSegment
	{
		public readonly int Id;
		/// <summary>
		/// Ten colours in the palette. A segment's default entry is Id modulo 10.
		/// </summary>
		public static Color[] Colors = new Color[]
		{
			new(193, 67, 67),
			new(193, 119, 67),
			new(193, 147, 67),
			new(151, 183, 89),
			new(77, 157, 76),
			new(98, 176, 176),
			new(86, 115, 162),
			new(97, 77, 162),
			new(170, 90, 178),
			new(198, 122, 166)
		};

		/// <summary>
		/// Holds one reservation per section. Multi_part is true when CalculateSections found more
		/// than one section.
		/// </summary>
		public TrainReservation[] Reservation { get; private set; }
		public Color Color
		{
			get
			{
				if (!color_id.Highlight)
				{
					return Colors[color_id.ID];
				}
				// While highlighted, the red channel swings between -0.25 and 1.25, while green
				// and blue stay zero.
				return new(((float)Math.Sin(Main.World.Real_time_total * 5) * 0.75f) + 0.5f, 0, 0);
			}
		}
		public int Connection_points
		{
			get
			{
				return connections.Count;
			}
		}
		public bool Multi_part
		{
			get
			{
				return Reservation.Length > 1;
			}
		}
		public RailsConnection this[int i]
		{
			get
			{
				return connections[i];
			}
		}

		private GrowArray<RailsConnection> connections;
		private GrowArray<RailSignalUser> signals;
		private ColorID color_id;

		public SignalSegment()
		{
			connections = new(8);
			Reservation = new TrainReservation[]
			{
				new()
			};
			signals = new(8);

			Id = Main.World.signal_segments.Add(this);
			color_id = new((ushort)(Id % Colors.Length));
		}

		/// <summary>
		/// Adds the connection under a lock. The rails user's signal chosen by this connection's
		/// End side is recorded once and has its lights updated. Both the signals chosen by End and
		/// by Start refresh their chain parents.
		/// </summary>
		public void AddRailConnection(RailsConnection connection)
		{
			lock (connections)
			{
				connections.AddSingle(connection);
			}

			if (connection.Parent.Signals > 0)
			{
				RailSignalUser signal = connection.Parent.GetSignal(connection.End ? SignalDirection.Forward : SignalDirection.Backward);
				if (signal != null)
				{
					signals.AddSingle(signal, (a, b) => a == b);
					signal.UpdateLights();
					signal.GetChainParents();
				}
				signal = connection.Parent.GetSignal(connection.Start ? SignalDirection.Forward : SignalDirection.Backward);
				if (signal != null)
				{
					signal.GetChainParents();
				}
			}
		}

		/// <summary>
		/// Removes an empty segment from the world list. Otherwise the connections are swapped for
		/// a fresh array and the signal list is cleared. Every old connection still pointing here
		/// is detached and the track is flooded again. Segments touched along the way are collected
		/// into the optional list. The segment is removed again if nothing rejoined it.
		/// </summary>
		public void Invalidate(GrowArray<SignalSegment> segments = null)
		{
			if (connections.Count == 0)
			{
				Main.World.signal_segments.RemoveAt(Id);
				return;
			}

			GrowArray<RailsConnection> backup = connections;
			connections = new(backup.Count);

			lock (signals)
			{
				signals.Clear();
			}

			for (int i = 0; i < backup.Count; i++)
			{
				if (backup[i].signal_segment.Segment == this)
				{
					backup[i].ForceClearSignalSegment();
				}
			}

			// The first surviving connection without a valid segment re-adopts this segment. Every
			// later connection finds or populates its own segment.
			bool trying = false;
			for (int i = 0; i < backup.Count; i++)
			{
				if (backup[i].Parent.User.destroyed)
				{
					continue;
				}

				if (trying)
				{
					backup[i].TryGetSignalSegment();
					backup[i].TryPopulateSignalSegment();
				}
				else if (!backup[i].signal_segment.Valid)
				{
					backup[i].SetSignalSegment(this);
					trying = true;
					backup[i].TryPopulateSignalSegment();
				}
				else if (segments != null)
				{
					segments.AddSingle(backup[i].signal_segment.Segment);
				}
			}

			for (int i = 0; i < backup.Count; i++)
			{
				if (backup[i].Parent.User.destroyed)
				{
					continue;
				}

				backup[i].GetSignalSegment();
				if (segments != null)
				{
					segments.AddSingle(backup[i].signal_segment.Segment);
				}
			}

			if (connections.Count == 0)
			{
				Main.World.signal_segments.RemoveAt(Id);
			}
		}

		/// <summary>
		/// Gathers trains holding any section plus trains with wagons on the segment's tiles,
		/// adding each train once. A new list is created when none is given.
		/// </summary>
		public GrowArray<Train> GetTrains(GrowArray<Train> trains = null)
		{
			if (trains == null)
			{
				trains = new(1);
			}

			for (int i = 0; i < Reservation.Length; i++)
			{
				if (Reservation[i].Reserved)
				{
					trains.AddSingle(Reservation[i].Train, (a, b) => a == b);
				}
			}

			for (int i = 0; i < connections.Count; i++)
			{
				connections[i].Parent.User.tile.dynamic_objects.Invoke(user => AddTrain(user, trains));
			}

			return trains;
		}
		private static void AddTrain(WorldUser user, GrowArray<Train> trains)
		{
			if (!(user is WagonUser wagon))
			{
				return;
			}

			trains.AddSingle(wagon.parent, (a, b) => a == b);
		}

		/// <summary>
		/// Section id 0 means unlabelled. Too many connections collapse everything to a single
		/// reservation. Otherwise each unlabelled connection starts a new id. Crossing connections
		/// are then relabelled in their own sections. When too many sections result, everything
		/// becomes one section; otherwise the ids are shifted down to start at zero. For example,
		/// two sections plus one crossing give max 3, ids 0 to 2 and three reservations. With no
		/// connections the array is empty.
		/// </summary>
		public void CalculateSections()
		{
			for (int i = 0; i < connections.Count; i++)
			{
				connections[i].signal_segment.SetID(0);
			}

			if (connections.Count > GameData.Defaults.max_path_rail_connections)
			{
				if (Reservation.Length > 1)
				{
					Reservation = new TrainReservation[]
					{
						new()
					};
				}

				return;
			}

			ushort max = 0;
			GrowArray<RailsConnection> cross = new(2);

			for (int i = 0; i < connections.Count && max < GameData.Defaults.max_path_rail_sections + 1; i++)
			{
				if (connections[i].signal_segment.ID == 0)
				{
					++max;
					Mark(connections[i], max, cross);
				}
			}

			for (int i = 0; i < cross.Count; i++)
			{
				cross[i].signal_segment.SetID(0);
			}
			for (int i = 0; i < cross.Count; i++)
			{
				if (cross[i].signal_segment.ID == 0)
				{
					++max;
					TryMark(cross[i], max, null);
				}
			}

			if (max > GameData.Defaults.max_path_rail_sections)
			{
				max = 1;
				for (int i = 0; i < connections.Count; i++)
				{
					connections[i].signal_segment.SetID(0);
				}
			}
			else
			{
				for (int i = 0; i < connections.Count; i++)
				{
					if (connections[i].signal_segment.ID > 0)
					{
						connections[i].signal_segment.SetID((ushort)(connections[i].signal_segment.ID - 1));
					}
				}
			}

			Reservation = new TrainReservation[max];
			for (int i = 0; i < Reservation.Length; i++)
			{
				Reservation[i] = new();
			}
		}

		/// <summary>
		/// Labels the connection and, when its rail has no signals, the opposite end as well. It
		/// also labels both ends of every other rails user on the same tile.
		/// </summary>
		private void Mark(RailsConnection connection, ushort id, GrowArray<RailsConnection> cross)
		{
			TryMark(connection, id, cross);

			if (connection.Parent.Signals == 0)
			{
				TryMark(connection.GetOposite(), id, cross);
			}

			TileUser tile = connection.Parent.User.tile;
			for (int i = 0; i < tile.objects.Count; i++)
			{
				if (!(tile.objects[i] is RailsUser user) || user == connection.Parent)
				{
					continue;
				}

				TryMark(user.Connection_start, id, cross);
				TryMark(user.Connection_end, id, cross);
			}
		}

		/// <summary>
		/// Only unlabelled connections of this segment are taken. Marking then follows the first
		/// connected neighbour while CanContinue allows.
		/// </summary>
		private void TryMark(RailsConnection connection, ushort id, GrowArray<RailsConnection> cross)
		{
			if (connection.signal_segment.Segment != this || connection.signal_segment.ID == id)
			{
				return;
			}

			connection.signal_segment.SetID(id);
			if (CanContinue(connection, id, cross))
			{
				Mark(connection.Connections[0], id, cross);
			}
		}

		/// <summary>
		/// A nearby connection on another tile at the same height that does not vector-match counts
		/// as a crossing. In the first pass (cross given) it is recorded and the flood stops. In
		/// the second pass the flood spreads into unlabelled crossings. The flood then continues
		/// only past tiles holding a single rail, or when either parent user is not a RailsUser.
		/// </summary>
		private bool CanContinue(RailsConnection connection, ushort id, GrowArray<RailsConnection> cross)
		{
			if (connection.Connections == null)
			{
				return false;
			}

			Vector2 position = new(connection.Position.X, connection.Position.Z);
			ReadOnlySpan<CollisionPosition> rails = Main.World.rail_connections.GetCollisionsChunk(position);

			for (int i = 0; i < rails.Length; i++)
			{
				if (!CollisionTest.CollidesCircleToCircle(
					RailsEntity.collision_connection,
					RailsEntity.collision_connection,
					position,
					rails[i].position
				))
				{
					continue;
				}

				RailsConnection other = (RailsConnection)rails[i].user;
				if (other.Parent.User.tile == connection.Parent.User.tile ||
					other.Parent.User.destroyed || connection.VectorMatch(other) ||
					connection.Position.Y != other.Position.Y)
				{
					continue;
				}

				if (cross != null)
				{
					cross.AddSingle(connection);
					return false;
				}

				if (other.signal_segment.ID == 0)
				{
					TryMark(other, id, cross);
				}
			}

			if (OnlyOneRail(connection.Parent.User.tile) ||
				OnlyOneRail(connection.Connections[0].Parent.User.tile) ||
				!(connection.Parent.User is RailsUser) ||
				!(connection.Connections[0].Parent.User is RailsUser))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// A tile has one rail if it holds exactly one object, or two objects when one of them is a
		/// bridge or rail bridge.
		/// </summary>
		private bool OnlyOneRail(TileUser tile)
		{
			return tile.objects.Count == 1 || (tile.objects.Has_rail_bridge || tile.objects.Has_bridge) && tile.objects.Count == 2;
		}

		public static bool Compare(SignalSegment a, SignalSegment b)
		{
			return a == b;
		}

		public override string ToString()
		{
			return $"Segment id:{Id} connections:{connections.Count}";
		}

		public void UpdateSignalLights()
		{
			lock (signals)
			{
				for (int m = 0; m < signals.Count; m++)
				{
					signals[m].UpdateLights();
				}
			}
		}

		/// <summary>
		/// Starts from Id modulo 10; SetID also clears any highlight. The colour is kept when there
		/// are no neighbours, when neighbours use the whole palette, or when nothing clashes.
		/// Otherwise it steps through the palette to the first colour no neighbour uses.
		/// </summary>
		public void GetColor()
		{
			if (connections.Count == 0)
			{
				return;
			}

			color_id.SetID((ushort)(Id % Colors.Length));

			GrowArray<ushort> colors = GetSurroundingColors();
			if (colors.Count == 0 || colors.Count >= Colors.Length || ColorValid(colors))
			{
				return;
			}

			for (int i = 0; i < Colors.Length; i++)
			{
				color_id.SetID((ushort)((color_id.ID + 1) % Colors.Length));
				if (ColorValid(colors))
				{
					return;
				}
			}
		}

		public void HighlightColor()
		{
			color_id.SetHighlight(true);
		}

		/// <summary>
		/// For each connection, takes the segment at its rail's start end, or failing that at its
		/// end end, whichever lies outside this segment. A missing segment is computed first.
		/// </summary>
		private GrowArray<ushort> GetSurroundingColors()
		{
			GrowArray<ushort> colors = new(8);

			for (int i = 0; i < connections.Count; i++)
			{
				if (connections[i].Parent.Connection_start.signal_segment.Segment != this)
				{
					if (connections[i].Parent.Connection_start.signal_segment.Segment == null)
					{
						connections[i].Parent.Connection_start.GetSignalSegment();
					}
					colors.AddSingle(connections[i].Parent.Connection_start.signal_segment.Segment.color_id.ID);
				}
				else if (connections[i].Parent.Connection_end.signal_segment.Segment != this)
				{
					if (connections[i].Parent.Connection_end.signal_segment.Segment == null)
					{
						connections[i].Parent.Connection_end.GetSignalSegment();
					}
					colors.AddSingle(connections[i].Parent.Connection_end.signal_segment.Segment.color_id.ID);
				}
			}

			return colors;
		}

		private bool ColorValid(GrowArray<ushort> colors)
		{
			for (int i = 0; i < colors.Count; i++)
			{
				if (colors[i] == color_id.ID)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Releases every section reserved for the given train.
		/// </summary>
		public void Unreserve(Train train)
		{
			for (int i = 0; i < Reservation.Length; i++)
			{
				if (Reservation[i].Train == train)
				{
					Reservation[i].Unreserve(train, this);
				}
			}
		}

		/// <summary>
		/// Saves only a link to the first connection of each segment. Loading rebuilds the rest by
		/// flooding from it.
		/// </summary>
		public static void GetData(ThreadSafeArray<SignalSegment> segments, SavingHeader header, SavingStream stream)
		{
			stream += segments.Count;

			segments.Invoke(segment => GetSegmentData(segment, header, stream));
		}

		private static void GetSegmentData(SignalSegment segment, SavingHeader header, SavingStream stream)
		{
			RailsUser.GetConnectionDataLink(segment.connections[0], stream);
		}

		/// <summary>
		/// Segments get new Ids in load order. CompleteActions waits for every population task, and
		/// colours are assigned after that.
		/// </summary>
		public static void SetData(SavingHeader header, ReadingStream stream)
		{
			int count = (int)stream;
			for (int i = 0; i < count; i++)
			{
				SignalSegment _segment = new();
				Func<RailsConnection> wrap = RailsUser.SetConnectionDataLink(stream);

				RailsConnection _connection = wrap.Invoke();
				if (_connection != null)
				{
					GameWorld.action_references.Add(ThreadWorker.Tasks.Add(() => SetData(_connection, _segment), true));
				}
			}
			GameWorld.CompleteActions();

			ThreadWorker.Tasks.Add(() => Main.World.signal_segments.Invoke(AfterLoad), true);
		}

		private static void AfterLoad(SignalSegment segment)
		{
			segment.GetColor();
		}

		/// <summary>
		/// On a rail without signals, the opposite end is also resolved and populated.
		/// </summary>
		private static void SetData(RailsConnection connection, SignalSegment segment)
		{
			connection.SetSignalSegment(segment);
			connection.TryPopulateSignalSegment();

			if (connection.Parent.Signals == 0)
			{
				connection = connection.GetOposite();
				connection.TryGetSignalSegment();
				connection.TryPopulateSignalSegment();
			}
		}

		/// <summary>
		/// The low 15 bits hold the palette index and the top bit is the highlight flag. SetID
		/// overwrites both.
		/// </summary>
		private struct ColorID
		{
			public ushort ID
			{
				get
				{
					return (ushort)(id & 0x7FFF);
				}
			}
			public bool Highlight
			{
				get
				{
					return (id & 0x8000) > 0;
				}
			}

			private ushort id;

			public ColorID(ushort id)
			{
				this.id = id;
			}

			public void SetID(ushort id)
			{
				this.id = id;
			}

			public void SetHighlight(bool value)
			{
				id &= 0x7FFF;

				if (value)
				{
					id |= 0x8000;
				}
			}
		}
	}
}
