/*
 * Holds a row-major grid of terrain cells, each with a richness, a height and a biome id, indexed
 * as x + y × Width. A grid starts empty or is read from an image (red is richness, green is
 * height, blue is biome), and it is written back to an image with the same mapping. The grid can
 * be resized, tiled, rotated and shifted by world settings. PrepareDeposits must run before
 * SaveDeposits, which merges per-chunk deposit results into Deposits in id order, whatever order
 * they arrive in. DrawMap renders one cell as a 2×2 block of a colour buffer and shades water from
 * its neighbours.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.Threading;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using SixLabors.ImageSharp.PixelFormats;
using STVisual.Image;
using STVisual.Threading;
using STVisual.Utility;
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
	public class TerrainData
	{
		/// <summary>
		/// Cells per worker task in the bilinear resize; e.g. 250000 cells split into 0–100000,
		/// 100000–200000 and 200000–250000.
		/// </summary>
		private const int Items_per_thread = 100000;

		/// <summary>
		/// The id that SaveDeposits must append next; buffer holds results that arrived early.
		/// </summary>
		private int next_deposit = 0;
		private GrowArray<DepositBuffer> buffer = null;

		public string Name { get; private set; } = null;
		public Item[] Items { get; private set; } = null;

		public int Width { get; private set; } = 0;
		public int Height { get; private set; } = 0;
		/// <summary>
		/// One position list per deposit type, indexed like Main.data.Deposits; SaveDeposits also
		/// uses it as its lock object.
		/// </summary>
		public GrowArray<Vector2>[] Deposits { get; private set; }

		public TerrainData(string name, int width, int height)
		{
			this.Name = name;
			Items = new Item[width * height];

			Width = width;
			Height = height;
		}

		internal TerrainData(string name, string path, BiomeLink[] links)
		{
			Name = name;

			Texture texture = new Texture(path);
			Width = texture.Width;
			Height = texture.Height;
			Items = new Item[Width * Height];

			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					int id = x + y * Width;

					// Channels map 0–255 to richness 0–1, height −1 to 1 and a raw biome id;
					// SaveAsImage applies the inverse.
					float richness = texture.Colors[id].R / 255f;
					float height = texture.Colors[id].G / 255f * 2f - 1f;
					int biome = texture.Colors[id].B;

					Items[id] = new Item(richness, height, biome);
				}
			}

			// GetClosestBiome reads at least links[0], so remapping needs a non-empty array.
			if (links.Length > 0)
			{
				RemapBiomes(links);
			}
		}

		public TerrainData Resize(string name, int width, int height, bool tile = false)
		{
			TerrainData data = new TerrainData(name, width, height);

			// The order of these branches matters. Tiling wins even at equal size, and point
			// sampling is used only when both source dimensions are strictly larger. Shrinking one
			// axis while growing the other goes to the bilinear path.
			if (tile)
			{
				Tile(data);
			}
			else if (width == this.Width && height == this.Height)
			{
				Array.Copy(Items, data.Items, Items.Length);
			}
			else if (Width > data.Width && Height > data.Height)
			{
				ResizePoint(data);
			}
			else
			{
				ResizeLinear(data);
			}

			return data;
		}

		public void SaveAsImage(string path)
		{
			Texture texture = new(Width, Height);

			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					int id = x + y * Width;
					// GetByte clamps before truncating, so values pushed out of range (e.g.
					// heights below −1 after Apply) saturate at 0 or 255.
					byte r = GetByte(Items[id].richness * 255f);
					byte g = GetByte((Items[id].height + 1f) / 2f * 255f);
					byte b = GetByte(Items[id].biome_id);
					texture.Colors[id] = new Rgba32(r, g, b);
				}
			}

			texture.Save(path);
		}

		internal void RemapBiomes(BiomeLink[] links)
		{
			for (int i = 0; i < Items.Length; i++)
			{
				Items[i].biome_id = GetClosestBiome(links, Items[i].biome_id);
			}
		}

		public void PrepareDeposits()
		{
			// The chunk count sizes each deposit list's starting capacity: chunks × count per
			// chunk, plus 10.
			int chunks = (Width * Height) / Chunk.chunk_size / Chunk.chunk_size;

			Deposits = new GrowArray<Vector2>[Main.data.Deposits.Length];
			for (int i = 0; i < Deposits.Length; i++)
			{
				Deposits[i] = new GrowArray<Vector2>((int)(chunks * Main.data.Deposits[i].Count_per_chunk) + 10);
			}

			next_deposit = 0;
			buffer = new GrowArray<DepositBuffer>(8);
		}

		public void SaveDeposits(int id, GrowArray<Vector2>[] deposits)
		{
			lock (Deposits)
			{
				// Ids should count up from 0 with no gaps; a missing id keeps every later result
				// in the buffer. E.g. arrivals 2, 0, 1: 2 is buffered, then 0 is appended, then 1
				// is appended and 2 drained, leaving next_deposit at 3.
				if (id != next_deposit)
				{
					buffer.Add(new DepositBuffer() { id = id, locations = deposits });
				}
				else
				{
					AddToDeposits(deposits);
					next_deposit++;

					if (buffer.Count > 0)
					{
						// Sorting puts the smallest waiting id first, so the loop drains a run of
						// consecutive ids and stops at the first gap.
						buffer.Sort(DepositBuffer.Smaller);

						while (buffer[0].id == next_deposit)
						{
							AddToDeposits(buffer[0].locations);
							buffer.RemoveAt(0);
							next_deposit++;

							if (buffer.Count == 0)
							{
								break;
							}
						}
					}
				}
			}
		}

		private void AddToDeposits(GrowArray<Vector2>[] deposits)
		{
			// Each incoming list goes to the deposit list with the same type index, so deposits
			// must be no longer than Deposits.
			for (int i = 0; i < deposits.Length; i++)
			{
				Deposits[i].Add(deposits[i]);
			}
		}

		/// <summary>
		/// Writes a 2×2 block starting at offset; length is the buffer's row stride, so offset +
		/// length is the pixel below.
		/// </summary>
		public void DrawMap(int id, DayTimeEntity day_time, Color[] buffer, int offset, int length)
		{
			if (Items[id].height < 0f)
			{
				// Neighbours in order: up-left, left, down-left, up, down, up-right, right,
				// down-right. Ids outside the array give a default Item with height 0, which is
				// not water and so yields the shore colour.
				Span<Item> sub_items = stackalloc Item[8];

				sub_items[0] = TryGetItem(id - Width - 1);
				sub_items[1] = TryGetItem(id - 1);
				sub_items[2] = TryGetItem(id + Width - 1);
				sub_items[3] = TryGetItem(id - Width);
				sub_items[4] = TryGetItem(id + Width);
				sub_items[5] = TryGetItem(id - Width + 1);
				sub_items[6] = TryGetItem(id + 1);
				sub_items[7] = TryGetItem(id + Width + 1);

				Items[id].DrawMapWater(sub_items, day_time, buffer, offset, length);
			}
			else
			{
				Items[id].DrawMap(buffer, offset, length);
			}
		}

		public void Apply(NewWorldSettings settings)
		{
			if (settings.Full_water_offset != 0f || settings.Full_mountains_offset != 0f)
			{
				for (int i = 0; i < Items.Length; i++)
				{
					// Cells below 0.5 are lowered by the full water offset at or below −0.25,
					// scaled linearly toward 0 as height rises to 0.5; e.g. height 0.125 gets 1 −
					// 0.375 / 0.75 = 0.5 of the offset.
					if (Items[i].height < 0.5f)
					{
						float factor = settings.Full_water_offset;

						if (Items[i].height > -0.25f)
						{
							factor *= 1f - (Items[i].height + 0.25f) / (0.25f + 0.5f);
						}

						Items[i].height -= factor;
					}

					// Checked after the water shift, positive heights grow in proportion; e.g. a
					// mountains offset of 0.2 turns 0.6 into 0.72.
					if (Items[i].height > 0f)
					{
						Items[i].height += Items[i].height * settings.Full_mountains_offset;
					}
				}
			}
		}


		public void Rotate90()
		{
			Item[] items = new Item[Items.Length];

			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					// Cell (x, y) moves to (y, Width − x − 1) in a grid Height wide; e.g. with
					// Width 3 and Height 2, (0, 0) lands at index 0 + 2 × 2 = 4. Width and Height
					// are swapped afterwards.
					int _x = y;
					int _y = Width - x - 1;

					items[_x + _y * Height] = Items[x + y * Width];
				}
			}

			int width = Width;
			Width = Height;
			Height = width;
			Items = items;
		}

		public void Rotate180()
		{
			Item[] items = new Item[Items.Length];

			for (int i = 0; i < Items.Length; i++)
			{
				// Reversing the flat array turns the grid half a turn and keeps its Width and
				// Height.
				items[i] = Items[(Items.Length - i - 1)];
			}

			Items = items;
		}

		public void Rotate270()
		{
			Item[] items = new Item[Items.Length];

			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width; x++)
				{
					// Inverse of Rotate90: cell (x, y) moves to (Height − y − 1, x).
					int _x = Height - y - 1;
					int _y = x;

					items[_x + _y * Height] = Items[x + y * Width];
				}
			}

			int width = Width;
			Width = Height;
			Height = width;
			Items = items;
		}

		private Item TryGetItem(int id)
		{
			if (id >= 0 && id < Items.Length)
			{
				return Items[id];
			}

			return new Item();
		}

		private byte GetByte(float value)
		{
			if (value < byte.MinValue) return byte.MinValue;
			if (value > byte.MaxValue) return byte.MaxValue;
			return (byte)value;
		}

		private int GetClosestBiome(BiomeLink[] links, int id)
		{
			int i = 0;

			// With links in ascending id order, this picks the last link whose id is at most id.
			// Ids below the first link map to links[0], and ids past the last link map to the
			// last. E.g. with link ids 0, 50, 120, id 70 maps to links[1].
			for (; i < links.Length - 1; i++)
			{
				if (id < links[i + 1].id)
				{
					break;
				}
			}

			return links[i].link.Entity.Threshold_id;
		}

		private void Tile(TerrainData data)
		{
			for (int x = 0; x < data.Width; x++)
			{
				for (int y = 0; y < data.Height; y++)
				{
					// Modulo wraps the source indices, repeating the grid across a larger target.
					data.Items[x + y * data.Width] = Items[x % Width + y % Height * Width];
				}
			}
		}

		private void ResizePoint(TerrainData data)
		{
			// These factors exceed 1, and each target cell takes the source cell at the truncated
			// scaled position; e.g. going from 200 to 100 wide maps x 37 to 74.
			float fac_x = (float)Width / data.Width;
			float fac_y = (float)Height / data.Height;

			for (int x = 0; x < data.Width; x++)
			{
				for (int y = 0; y < data.Height; y++)
				{
					float _x = x * fac_x;
					float _y = y * fac_y;

					data.Items[x + y * data.Width] = Items[(int)_x + (int)_y * Width];
				}
			}
		}

		private void ResizeLinear(TerrainData data)
		{
			int length = data.Width * data.Height;
			var actions = new GrowArray<ActionReference>(length / Items_per_thread + 1);

			for (int i = 0; i < length; i += Items_per_thread)
			{
				// Copied on each iteration so every task keeps its own range instead of sharing
				// the changing loop variable.
				int _start = i;
				int _end = i + Items_per_thread;
				if (_end > length) _end = length;

				actions.Add(ThreadWorker.Tasks.Add(() =>
				{
					ResizeLinear(data, _start, _end);
				}, false));
			}

			TerrainActionNoise.Flush(actions);
		}

		private void ResizeLinear(TerrainData data, int start, int end)
		{
			float fac_x = (float)Width / data.Width;
			float fac_y = (float)Height / data.Height;

			for (int cell = start; cell < end; cell++)
			{
				int _x = cell % data.Width;
				int _y = cell / data.Width;

				float x = _x * fac_x;
				float y = _y * fac_y;

				int x0 = (int)x;
				int x1 = x0 + 1;
				int y0 = (int)y;
				int y1 = y0 + 1;

				// Clamping at the last column and row makes edge cells blend with themselves.
				if (x1 >= Width) x1 = Width - 1;
				if (y1 >= Height) y1 = Height - 1;

				x -= x0;
				y -= y0;

				// Bilinear: blend along x on two rows, then blend the two results along y.
				var a = Item.Blend(Items[x0 + y0 * Width], Items[x1 + y0 * Width], x);
				var b = Item.Blend(Items[x0 + y1 * Width], Items[x1 + y1 * Width], x);
				data.Items[_x + _y * data.Width] = Item.Blend(a, b, y);
			}
		}

		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct Item
		{
			/// <summary>
			/// Static and shared by every Item: when set, Biome returns it instead of looking up
			/// biome_id.
			/// </summary>
			public static BiomeEntity Biome_override = null;

			public BiomeEntity Biome
			{
				get
				{
					return Biome_override ?? Main.data.Biomes[biome_id];
				}
			}

			public TileEntity Tile
			{
				get
				{
					return Biome.GetTile(this);
				}
			}

			public float Tile_richness
			{
				get
				{
					return Math.Clamp(richness, 0f, 1f);
				}
			}

			public float Tile_height
			{
				get
				{
					// Maps height 0–0.5 to 0–1; water clamps to 0 and heights above 0.5 clamp to
					// 1.
					return Math.Clamp(height * 2f, 0f, 1f);
				}
			}

			public float richness;
			public float height;
			public int biome_id;

			public Item(float richness, float height, int biome_id)
			{
				this.richness = richness;
				this.height = height;
				this.biome_id = biome_id;
			}

			public void GetDeposits(TileUser tile, CHash16Bit random, GrowArray<Vector2>[] deposits)
			{
				Biome.GetDeposits(tile, random, deposits, this);
			}

			public void GetTrees(CollisionCollectionLayers collisions, TileUser tile, CHash16Bit random)
			{
				Biome.GetDecoration(collisions, tile, random, this);
			}

			/// <summary>
			/// Richness and height blend linearly. biome_id cannot be averaged, so it comes from b
			/// when factor exceeds 0.5 and otherwise stays a's, because the operators leave it
			/// untouched.
			/// </summary>
			public static Item Blend(Item a, Item b, float factor)
			{
				a *= 1f - factor;
				b *= factor;
				a += b;

				if (factor > 0.5f)
				{
					a.biome_id = b.biome_id;
				}

				return a;
			}

			public static Item operator *(Item a, float factor)
			{
				a.richness *= factor;
				a.height *= factor;

				return a;
			}

			public static Item operator +(Item a, Item b)
			{
				a.richness += b.richness;
				a.height += b.height;

				return a;
			}

			public override string ToString()
			{
				return $"R:{richness} H:{height} ID:{biome_id}";
			}

			internal void DrawMap(Color[] buffer, int offset, int length)
			{
				var tile = Tile;

				// Mountain cells get a checkerboard of two colours across the 2×2 block; other
				// cells fill it with the tile colour.
				if (height > 0.5f)
				{
					GetMountain(tile, buffer, offset, length);
				}
				else
				{
					GetTile(tile, buffer, offset, length);
				}
			}

			/// <summary>
			/// Each sub-pixel checks the three neighbours touching its corner; e.g. top-left uses
			/// up-left, left and up. Only when all three are water is the sub-pixel shaded;
			/// otherwise it takes the shore colour.
			/// </summary>
			internal void DrawMapWater(ReadOnlySpan<Item> items, DayTimeEntity day_time, Color[] buffer, int offset, int length)
			{
				if (IsWaterCorner(items[0], items[1], items[3]))
				{
					buffer[offset] = GetMapColor(day_time, items[0], items[1], items[3]);
				}
				else
				{
					buffer[offset] = day_time.Map_water_shore_color;
				}

				if (IsWaterCorner(items[5], items[6], items[3]))
				{
					buffer[offset + 1] = GetMapColor(day_time, items[5], items[6], items[3]);
				}
				else
				{
					buffer[offset + 1] = day_time.Map_water_shore_color;
				}

				if (IsWaterCorner(items[2], items[1], items[4]))
				{
					buffer[offset + length] = GetMapColor(day_time, items[2], items[1], items[4]);
				}
				else
				{
					buffer[offset + length] = day_time.Map_water_shore_color;
				}

				if (IsWaterCorner(items[7], items[6], items[4]))
				{
					buffer[offset + length + 1] = GetMapColor(day_time, items[7], items[6], items[4]);
				}
				else
				{
					buffer[offset + length + 1] = day_time.Map_water_shore_color;
				}
			}

			private void GetMountain(TileEntity tile, Color[] buffer, int offset, int length)
			{
				// Falls back to the first mountain entry when the tile has none.
				var mountain = tile.Mountain.Entity ?? Main.data.Mountains[0];

				buffer[offset] = mountain.Map_color_a;
				buffer[offset + 1] = mountain.Map_color_b;
				buffer[offset + length] = mountain.Map_color_b;
				buffer[offset + length + 1] = mountain.Map_color_a;
			}

			private void GetTile(TileEntity tile, Color[] buffer, int offset, int length)
			{
				var color = tile.Map_color;

				buffer[offset] = color;
				buffer[offset + 1] = color;
				buffer[offset + length] = color;
				buffer[offset + length + 1] = color;
			}

			private bool IsWaterCorner(Item a, Item b, Item c)
			{
				return a.height < 0f && b.height < 0f && c.height < 0f;
			}

			private Color GetMapColor(DayTimeEntity day_time, Item a, Item b, Item c)
			{
				float factor = height;
				factor += a.height;
				factor += b.height;
				factor += c.height;
				factor /= 4f;

				// The depth factor is minus the average height of this cell and three neighbours,
				// all negative here. E.g. heights −0.2, −0.4, −0.6 and −0.8 average −0.5, which
				// lerps halfway to the deep water colour.
				return Color.Lerp(day_time.Map_water_color, day_time.Map_water_deep_color, -factor);
			}
		}

		private struct DepositBuffer
		{
			public int id;
			public GrowArray<Vector2>[] locations;

			/// <summary>
			/// Ascending-id ordering passed to buffer.Sort in SaveDeposits.
			/// </summary>
			public static bool Smaller(DepositBuffer a, DepositBuffer b)
			{
				return a.id < b.id;
			}
		}
	}
}
