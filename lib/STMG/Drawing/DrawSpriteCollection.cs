using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STVisual.Threading;
using STVisual.Utility;

namespace STMG.Drawing
{
	/// <summary>
	/// Quads gathered (on any thread) before they go into a layer: sortable by sort_position,
	/// mergeable with other collections. The settings objects are pooled and reused after Clear.
	/// </summary>
	public class DrawSpriteCollection<T1, T2> where T1 : struct, IVertexType where T2 : DrawTexture
	{
		private readonly DynamicArray<DrawSpriteSettings<T1, T2>> list = new DynamicArray<DrawSpriteSettings<T1, T2>>(64);
		// list.Items, and the used part of it.
		private DrawSpriteSettings<T1, T2>[] items;
		private int count;
		// Pool of settings objects owned by this collection; items holds a permutation of
		// pool[0..count).
		private DrawSpriteSettings<T1, T2>[] pool = new DrawSpriteSettings<T1, T2>[64];
		private DrawSpriteSettings<T1, T2>[] sort_buffer = Array.Empty<DrawSpriteSettings<T1, T2>>();

		public int Count => count;

		public DrawSpriteCollection()
		{
			items = list.Items;
		}

		/// <summary>
		/// The quads in draw order; callers may reorder them in place.
		/// </summary>
		public DynamicArray<DrawSpriteSettings<T1, T2>> GetArray() => list;

		/// <summary>
		/// A cleared settings slot added at the end, for the caller to fill.
		/// </summary>
		public DrawSpriteSettings<T1, T2> GetNext()
		{
			if (count == pool.Length)
				Array.Resize(ref pool, count * 2);
			var settings = pool[count] ??= new DrawSpriteSettings<T1, T2>();
			settings.buffer = 0;
			settings.sort_position = 0;
			list.Add(settings);
			items = list.Items;
			count++;
			return settings;
		}

		/// <summary>
		/// Adds whole quads (four corners each: left-top, right-top, left-bottom, right-bottom),
		/// sorted by the top of their first corner.
		/// </summary>
		public void Add(T2 texture, T1[] vertices) => Add(texture, vertices, vertices.Length / 4);

		/// <summary>
		/// The first quads of vertices only.
		/// </summary>
		internal void Add(T2 texture, T1[] vertices, int quads)
		{
			for (int i = 0; i < quads * 4; i += 4)
			{
				var settings = GetNext();
				settings.texture = texture;
				settings.vert_lt = vertices[i];
				settings.vert_rt = vertices[i + 1];
				settings.vert_lb = vertices[i + 2];
				settings.vert_rb = vertices[i + 3];
				settings.sort_position = PositionY(ref settings.vert_lt);
			}
		}

		// Both vertex types used here start with their Vector3 Position.
		private static float PositionY(ref T1 vertex) => Unsafe.As<T1, Vector3>(ref vertex).Y;

		public void Clear()
		{
			for (int i = 0; i < count; i++)
				pool[i].texture = null;
			list.Clear();
			count = 0;
		}

		/// <summary>
		/// Appends copies of other's quads.
		/// </summary>
		public void Merge(DrawSpriteCollection<T1, T2> other)
		{
			for (int i = 0; i < other.count; i++)
				GetNext().CopyFrom(other.items[i]);
		}

		/// <summary>
		/// Merges copies of other's quads into this one, both sorted by sort_position (equal
		/// positions keep this collection's quads first). Returns the index of the first quad
		/// that came from other: everything from there to the end may hold other's quads.
		/// </summary>
		public int MergeSort(DrawSpriteCollection<T1, T2> other)
		{
			if (other.count == 0)
				return count;

			int previous = count;
			// Quads of this collection before the first of other stay where they are.
			int start = UpperBound(other.items[0].sort_position, previous);
			for (int i = 0; i < other.count; i++)
				GetNext().CopyFrom(other.items[i]);

			int own = previous - start;
			EnsureSortBuffer(own);
			Array.Copy(items, start, sort_buffer, 0, own);

			int a = 0, b = previous, write = start;
			while (a < own && b < count)
			{
				if (items[b].sort_position < sort_buffer[a].sort_position)
					items[write++] = items[b++];
				else
					items[write++] = sort_buffer[a++];
			}
			while (a < own)
				items[write++] = sort_buffer[a++];
			Array.Clear(sort_buffer, 0, own);
			return start;
		}

		// First index below end whose sort_position is greater than value.
		private int UpperBound(float value, int end)
		{
			int low = 0, high = end;
			while (low < high)
			{
				int middle = (low + high) >> 1;
				if (items[middle].sort_position <= value)
					low = middle + 1;
				else
					high = middle;
			}
			return low;
		}

		/// <summary>
		/// Stable sort by sort_position, so quads at the same position keep the order they were
		/// added in.
		/// </summary>
		public void Sort()
		{
			if (count < 2)
				return;
			EnsureSortBuffer(count);
			SortRange(0, count);
			Array.Clear(sort_buffer, 0, count);
		}

		private void SortRange(int start, int end)
		{
			if (end - start <= 16)
			{
				for (int i = start + 1; i < end; i++)
				{
					var item = items[i];
					int j = i - 1;
					while (j >= start && items[j].sort_position > item.sort_position)
					{
						items[j + 1] = items[j];
						j--;
					}
					items[j + 1] = item;
				}
				return;
			}

			int middle = (start + end) >> 1;
			SortRange(start, middle);
			SortRange(middle, end);
			if (items[middle - 1].sort_position <= items[middle].sort_position)
				return;

			Array.Copy(items, start, sort_buffer, start, middle - start);
			int a = start, b = middle, write = start;
			while (a < middle && b < end)
			{
				if (items[b].sort_position < sort_buffer[a].sort_position)
					items[write++] = items[b++];
				else
					items[write++] = sort_buffer[a++];
			}
			while (a < middle)
				items[write++] = sort_buffer[a++];
		}

		private void EnsureSortBuffer(int size)
		{
			if (sort_buffer.Length < size)
				sort_buffer = new DrawSpriteSettings<T1, T2>[Math.Max(size, items.Length)];
		}

		/// <summary>
		/// Adds the quads, in order, to layer.
		/// </summary>
		public void Transfer(DrawBatchLayer<T1, T2> layer)
		{
			for (int i = 0; i < count; i++)
				layer.Add(items[i]);
		}

		/// <summary>
		/// Adds the quads to layer and hands each batch to reference as soon as it is full, so
		/// drawing can start before the whole layer is filled. The filling runs on the calling
		/// thread (a worker of workers already).
		/// </summary>
		public void Transfer(DrawBatchLayer<T1, T2> layer, DrawBatchAddReference reference, ThreadWorkers workers)
		{
			int handed = layer.Batches_count;
			for (int i = 0; i < count; i++)
			{
				layer.Add(items[i]);
				// Every batch before the last one is complete.
				while (handed < layer.Batches_count - 1)
					reference.Add(layer.GetBatchAt(handed++));
			}
			while (handed < layer.Batches_count)
				reference.Add(layer.GetBatchAt(handed++));
		}
	}
}
