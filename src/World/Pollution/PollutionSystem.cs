using Microsoft.Xna.Framework;
using Sweet_Transit.Threading;
using Sweet_Transit.World.User;
using STVisual.Threading;
using STVisual.Utility;

namespace Sweet_Transit.World.Pollution
{
	/// <summary>
	/// A full world pollution system.
	/// </summary>
	public class PollutionSystem
	{
		public Point Size;

		private PollutionTile[] tiles;
		private Point tiles_size;
		private Vector2 tile_float_size;
		private byte[] dirty;
		private Point dirty_size;
		private Vector2 dirty_float_size;
		private bool finished;
		private int tiles_per_dirty = 16;

		/// <summary>
		/// What ratio of pollution that spreads to other tiles.
		/// </summary>
		public float spread_ratio = 0.1f;

		/// <summary>
		/// A pollution system.
		/// </summary>
		/// <param name="size"></param>
		/// <param name="tiles_size"></param>
		public PollutionSystem(Point size, Point tiles_size)
		{
			Size = size;
			this.tiles_size = tiles_size;
			tile_float_size = TileSize();
			tiles = new PollutionTile[tiles_size.X * tiles_size.Y];

			// One dirty cell covers a 16 by 16 block of tiles; small grids still get at least one
			// cell per axis.
			dirty_size = new Point(tiles_size.X / tiles_per_dirty, tiles_size.Y / tiles_per_dirty);

			if (dirty_size.X <= 0)
				dirty_size.X = 1;

			if (dirty_size.Y <= 0)
				dirty_size.Y = 1;

			dirty = new byte[dirty_size.X * dirty_size.Y];
			dirty_float_size = DirtySize();
		}

		/// <summary>
		/// Updates the system. This is completely thread safe.
		/// </summary>
		/// <param name="action_references"></param>
		public void Update(GrowArray<ActionReference> action_references)
		{
			if (finished) return;

			for (int i = 0; i < dirty.Length; i++)
			{
				// Dirty values above 1 are halved each tick, so a mark of 2 lasts one more tick at
				// 1 before FinishUpdate clears it.
				if (dirty[i] > 1)
					dirty[i] = (byte)(dirty[i] >> 1);
			}

			action_references.EnsureCapacity(action_references.Count + dirty.Length);
			// Work is split into tasks of two dirty rows each; the last task is cut at the array
			// end.
			int buckets = dirty_size.X * 2;

			for (int i = 0; i < dirty.Length;)
			{
				int _start = i;
				i += buckets;
				int _end = i;
				if (_end > dirty.Length) _end = dirty.Length;

				// Start and end are copied into locals so each closure keeps its own range.
				action_references.AddUnchecked(ThreadWorker.Tasks.Add(() => Update(_start, _end), true));
			}
		}

		/// <summary>
		/// Updates a range. This is completely thread safe.
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		private void Update(int start, int end)
		{
			for (; start < end; start++)
			{
				if (dirty[start] > 0)
				{
					Update(start);
				}
			}
		}

		/// <summary>
		/// Updates the system ending bit. This is completely thread safe.
		/// </summary>
		/// <param name="action_references"></param>
		public void UpdateEnd(GrowArray<ActionReference> action_references)
		{
			if (finished) return;
			// Cleared here; UpdateEnd on any segment sets it back if a tile still changed
			// noticeably, so more passes follow.
			finished = true;

			int buckets = dirty_size.X * 2;

			for (int i = 0; i < dirty.Length;)
			{
				int _start = i;
				i += buckets;
				int _end = i;
				if (_end > dirty.Length) _end = dirty.Length;

				action_references.AddUnchecked(ThreadWorker.Tasks.Add(() => UpdateEnd(_start, _end), true));
			}
		}

		/// <summary>
		/// Updates the system ending bit. This is completely thread safe.
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		private void UpdateEnd(int start, int end)
		{
			for (; start < end; start++)
			{
				if (dirty[start] > 0)
				{
					UpdateEnd(start);
				}
			}
		}

		/// <summary>
		/// Finishes the update tick.
		/// <br>Must be run to fix a potential deadlock/loop.</br>
		/// </summary>
		public void FinishUpdate()
		{
			// Dirty marks are cleared only once a tick ended without any tile still changing.
			if (finished)
			{
				for (int i = 0; i < dirty.Length; i++)
				{
					dirty[i] = 0;
				}
			}
		}

		/// <summary>
		/// Updates a single dirty segment. This is completely thread safe.
		/// </summary>
		/// <param name="id"></param>
		private void Update(int id)
		{
			// Id is row-major over dirty cells; e.g. with 4 cells per row, id 5 is column 1, row
			// 1, starting at tile 16 + 16 * tiles_size.X.
			int start = ((id % dirty_size.X) * tiles_per_dirty) + ((id / dirty_size.X) * tiles_size.X * tiles_per_dirty);

			for (int x = 0; x < tiles_per_dirty && x < tiles_size.X; x++)
			{
				for (int y = 0; y < tiles_per_dirty && y < tiles_size.Y; y++)
				{
					UpdateTile(start + x + y * tiles_size.X);
				}
			}
		}

		/// <summary>
		/// Updates a single dirty segment for the ending stage. This is completely thread safe.
		/// </summary>
		/// <param name="id"></param>
		private void UpdateEnd(int id)
		{
			int start = ((id % dirty_size.X) * tiles_per_dirty) + ((id / dirty_size.X) * tiles_size.X * tiles_per_dirty);

			for (int x = 0; x < tiles_per_dirty && x < tiles_size.X; x++)
			{
				for (int y = 0; y < tiles_per_dirty && y < tiles_size.Y; y++)
				{
					if (tiles[start + x + y * tiles_size.X].UpdateEnd())
					{
						dirty[id] |= 2;
						finished = false;
					}
				}
			}
		}

		/// <summary>
		/// Updates as single tile. This is completely thread safe.
		/// </summary>
		/// <param name="id"></param>
		private void UpdateTile(int id)
		{
			tiles[id].Update();

			// Nearly empty tiles do not spread, which lets the grid settle.
			if (tiles[id].Amount < 0.001f)
				return;

			// Skips the left neighbour on the first column so spread never wraps to the previous
			// row.
			if (id % tiles_size.X != 0)
			{
				MarkDirtyByTile(id - 1);

				if (tiles[id - 1].Amount < tiles[id].Amount)
				{
					// Flow goes only downhill; the source loses 10% more than the neighbour gains,
					// so spreading also removes pollution.
					float diff = (tiles[id].Amount - tiles[id - 1].Amount) * spread_ratio;
					tiles[id - 1].buffer += diff;
					tiles[id].buffer -= diff * 1.1f;
				}
			}

			if (id % tiles_size.X < tiles_size.X - 1)
			{
				MarkDirtyByTile(id + 1);

				if (tiles[id + 1].Amount < tiles[id].Amount)
				{
					float diff = (tiles[id].Amount - tiles[id + 1].Amount) * spread_ratio;
					tiles[id + 1].buffer += diff;
					tiles[id].buffer -= diff * 1.1f;
				}
			}

			if (id >= tiles_size.X)
			{
				MarkDirtyByTile(id - tiles_size.X);

				if (tiles[id - tiles_size.X].Amount < tiles[id].Amount)
				{
					float diff = (tiles[id].Amount - tiles[id - tiles_size.X].Amount) * spread_ratio;
					tiles[id - tiles_size.X].buffer += diff;
					tiles[id].buffer -= diff * 1.1f;
				}
			}

			if (id < tiles.Length - tiles_size.X)
			{
				MarkDirtyByTile(id + tiles_size.X);

				if (tiles[id + tiles_size.X].Amount < tiles[id].Amount)
				{
					float diff = (tiles[id].Amount - tiles[id + tiles_size.X].Amount) * spread_ratio;
					tiles[id + tiles_size.X].buffer += diff;
					tiles[id].buffer -= diff * 1.1f;
				}
			}

			// Each tile also decays by 1% of its amount per update.
			tiles[id].buffer -= tiles[id].Amount * 0.01f;
		}

		/// <summary>
		/// Adds an amount in a position on the <see cref="PollutionSystem"/>.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="amount"></param>
		public void Add(Vector2 position, float amount)
		{
			// Positions are shifted half a unit before the bounds test and tile lookup.
			position -= new Vector2(0.5f);

			if (Invalid(position))
				return;

			Vector2 size = TileSize();
			int id = GetTileID(size, position);
			tiles[id].buffer += amount;
			MarkDirty(position);
		}

		/// <summary>
		/// Adds an amount in a position on the <see cref="PollutionSystem"/>. In the sense of +=.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="change"></param>
		public void AddChange(Vector2 position, float change)
		{
			position -= new Vector2(0.5f);

			if (Invalid(position))
				return;

			int id = GetTileID(tile_float_size, position);
			tiles[id].change += change;

			// A cell is marked only when there is something to update, so removing a source from
			// an empty tile does not wake its cell.
			if (tiles[id].change > 0 || tiles[id].Amount > 0)
				MarkDirty(position);
		}

		/// <summary>
		/// Gets the amount in a position on the <see cref="PollutionSystem"/>.
		/// </summary>
		public float GetAmount(TileUser tile) => GetAmount(new Vector2(tile.X, tile.Y));

		/// <summary>
		/// Gets the amount in a position on the <see cref="PollutionSystem"/>.
		/// </summary>
		/// <param name="position"></param>
		public float GetAmount(Vector2 position)
		{
			position -= new Vector2(0.5f);

			if (Invalid(position))
				return 0;

			int id = GetTileID(tile_float_size, position);
			return tiles[id].Amount;
		}

		/// <summary>
		/// If position is out of bounds.
		/// </summary>
		/// <param name="position"></param>
		private bool Invalid(Vector2 position) => (position.X < 0 || position.Y < 0 || position.X >= Size.X || position.Y >= Size.Y);

		/// <summary>
		/// Gets a tile id from a position.
		/// </summary>
		/// <param name="position"></param>
		private int GetTileID(Vector2 size, Vector2 position) => ((int)(position.X / size.X)) + (int)(position.Y / size.Y) * tiles_size.X;

		/// <summary>
		/// Gets the float size of a tile.
		/// </summary>
		private Vector2 TileSize() => new Vector2((float)Size.X / tiles_size.X, (float)Size.Y / tiles_size.Y);

		/// <summary>
		/// Marks a tile as dirty, using tile id.
		/// </summary>
		/// <param name="id"></param>
		private void MarkDirtyByTile(int id)
		{
			int x = id % tiles_size.X;
			int y = id / tiles_size.X;
			// The tile's world corner is turned back into a dirty cell through the float sizes.
			int dirty_id = GetDirtyID(dirty_float_size, new Vector2(x * tile_float_size.X, y * tile_float_size.Y));
			dirty[dirty_id] |= 1;
		}

		/// <summary>
		/// Marks a single tile as dirty.
		/// </summary>
		/// <param name="position"></param>
		private void MarkDirty(Vector2 position)
		{
			int dirty_id = GetDirtyID(dirty_float_size, position);
			dirty[dirty_id] |= 2;
			finished = false;
		}

		/// <summary>
		/// Gets if tile is deemed dirty.
		/// </summary>
		/// <param name="position"></param>
		public bool GetDirty(Vector2 position)
		{
			int dirty_id = GetDirtyID(dirty_float_size, position);
			return dirty[dirty_id] > 0;
		}

		/// <summary>
		/// Gets the float size of a dirty segment.
		/// </summary>
		private Vector2 DirtySize() => new Vector2((float)Size.X / dirty_size.X, (float)Size.Y / dirty_size.Y);

		/// <summary>
		/// Gets a dirty id from a position.
		/// </summary>
		/// <param name="position"></param>
		private int GetDirtyID(Vector2 size, Vector2 position) => ((int)(position.X / size.X)) + (int)(position.Y / size.Y) * dirty_size.X;
	}
}
