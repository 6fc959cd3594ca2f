/*
 * Uniform grid of step-sized cells for quick overlap tests. Insert appends a rectangle and records
 * its index in every cell it covers. Overlaps checks only the rectangles listed in the cells the
 * query covers. Seal records a checkpoint, and Reset rolls both the rectangle list and every cell
 * back to it without shrinking any array.
 */
using System;
using System.Collections.Generic;

namespace Sweet_Transit.CustomGraphics
{
	public class RectangleGrid
	{
		private RectBounds[] rectangles;
		private int last_seal;
		private Node[] nodes;
		private readonly int width;
		private readonly int step;
		public int Count { get; private set; }

		public RectangleGrid(int width, int height, int step)
		{
			this.step = step;
			// Cells per row, rounded up: width 100 with step 32 gives 4.
			this.width = Ceiling((float)width / step);
			nodes = new Node[this.width * Ceiling((float)height / step)];
			for (int i = 0; i < nodes.Length; i++)
				nodes[i] = new Node();
			rectangles = new RectBounds[16];
		}

		/// <summary>
		/// Objects at that time wont be removed by Reset
		/// Only useable for areas that wont be crossed
		/// </summary>
		public void Seal()
		{
			last_seal = Count;
			for (int i = 0; i < nodes.Length; i++)
				nodes[i].last_seal = nodes[i].count;
		}

		public void Reset()
		{
			Count = last_seal;
			for (int i = 0; i < nodes.Length; i++)
				nodes[i].count = nodes[i].last_seal;
		}

		public void Insert(RectBounds rect)
		{
			if (rectangles.Length == Count)
			{
				var copy = new RectBounds[rectangles.Length * 2];
				rectangles.CopyTo(copy, 0);
				rectangles = copy;
			}

			rectangles[Count] = rect;
			RectBounds span = GetSpan(rect);

			// Spans must lie inside the grid; negative or oversized coordinates index outside
			// nodes.
			for (int x = span.x; x < span.x2; x++)
			{
				for (int y = span.y; y < span.y2; y++)
					nodes[x + y * width].Insert(Count);
			}

			Count++;
		}
		public bool Overlaps(RectBounds rect)
		{
			RectBounds span = GetSpan(rect);
			for (int x = span.x; x < span.x2; x++)
			{
				for (int y = span.y; y < span.y2; y++)
				{
					int index = x + y * width;
					// A rectangle covering several cells may be tested more than once; the first
					// hit returns true.
					for (int i = 0; i < nodes[index].count; i++)
					{
						if (rectangles[nodes[index].ids[i]].Overlaps(rect))
							return true;
					}
				}
			}
			return false;
		}

		public RectBounds this[int i]
		{
			get
			{
				return rectangles[i];
			}
		}

		private RectBounds GetSpan(RectBounds rect)
		{
			// Start is floored and end rounded up, so x 10 to 70 with step 32 covers cells 0 to 2.
			rect.x /= step;
			rect.y /= step;
			rect.x2 = Ceiling((float)rect.x2 / step);
			rect.y2 = Ceiling((float)rect.y2 / step);
			return rect;
		}

		private int Ceiling(float val)
		{
			// The cast truncates toward zero, so this rounds up only for non-negative input: 3.125
			// gives 4, 3.0 stays 3.
			int i = (int)val;
			if (i != val)
				i++;
			return i;
		}

		private class Node
		{
			public int[] ids;
			public int count;
			/// <summary>
			/// Entry count at the last Seal; Reset truncates count back to it.
			/// </summary>
			public int last_seal;
			public Node()
			{
				ids = new int[16];
			}

			public void Insert(int i)
			{
				if (ids.Length == count)
				{
					var copy = new int[ids.Length * 2];
					ids.CopyTo(copy, 0);
					ids = copy;
				}
				ids[count++] = i;
			}
		}
	}

	public struct RectBounds
	{
		public int x;
		public int y;
		public int x2;
		public int y2;
		public int Width
		{ 
			get => x2 - x;
			set => x2 = x + value;
		}
		public int Height 
		{ 
			get => y2 - y;
			set => y2 = y + value;
		}

		public RectBounds(int x, int y, int width, int height)
		{
			this.x = x;
			this.y = y;
			x2 = x + width;
			y2 = y + height;
		}

		public bool Overlaps(RectBounds other)
		{
			// Edges are half-open: x2 = 10 and other.x = 10 touch without overlapping.
			return x < other.x2 && y < other.y2 && x2 > other.x && y2 > other.y;
		}
	}
}
