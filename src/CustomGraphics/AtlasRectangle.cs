/*
 * Rectangle stored as left, top, right and bottom edges, with implicit conversions to and from the
 * XNA Rectangle and STVisual.Image.AtlasRectangle that keep position and size.
 */
using System;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.CustomGraphics
{
	/// <summary>An atlas subotimized representation of a rectangle which contains the coordinates of the four corners (x, x2, y, y2)</summary>
	public struct AtlasRectangle
	{
		public Int32 x, y;
		public Int32 x2, y2;
		#region Properties
		public Int32 Left { get => x; set => x = value; }
		public Int32 Right { get => x2; set => x2 = value; }
		public Int32 Top { get => y; set => y = value; }
		public Int32 Bottom { get => y2; set => y2 = value; }
		/// <summary>
		/// Setting Width or Height moves only the right or bottom edge, so Left and Top stay in
		/// place.
		/// </summary>
		public Int32 Width { get => x2 - x; set => x2 = value + x; }
		public Int32 Height { get => y2 - y; set => y2 = value + y; }
		#endregion
		#region Constructors
		public AtlasRectangle(Int32 x, Int32 y, Int32 width, Int32 height)
		{
			this.x = x; this.y = y;
			x2 = width + x; y2 = height + y;
		}

		public AtlasRectangle(Rectangle rectangle)
		{
			x = rectangle.X; y = rectangle.Y;
			x2 = rectangle.Width + x; y2 = rectangle.Height + y;
		}
		#endregion
		#region Methods
		/// <summary>
		/// Insets every side by amount, e.g. (0,0,10,10) shrunk by 2 becomes position (2,2) with
		/// size 6x6.
		/// </summary>
		public AtlasRectangle Shrink(Int32 amount) =>
			new AtlasRectangle(x + amount, y + amount, Width - (amount * 2), Height - (amount * 2));
		#endregion
		#region Implicit
		public static implicit operator Rectangle(AtlasRectangle atlas_rectangle) =>
			new Rectangle(atlas_rectangle.x, atlas_rectangle.y, atlas_rectangle.x2 - atlas_rectangle.x, atlas_rectangle.y2 - atlas_rectangle.y);

		public static implicit operator AtlasRectangle(Rectangle rectangle) => new AtlasRectangle(rectangle);

		public static implicit operator STVisual.Image.AtlasRectangle(AtlasRectangle rectangle) =>
			new STVisual.Image.AtlasRectangle(rectangle.x, rectangle.y, rectangle.Width, rectangle.Height);

		public static implicit operator AtlasRectangle(STVisual.Image.AtlasRectangle rectangle) =>
			new AtlasRectangle(rectangle.x, rectangle.y, rectangle.Width, rectangle.Height);
		#endregion
	}
}
