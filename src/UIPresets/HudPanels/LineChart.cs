/*
 * Draws several GraphItem series as overlaid line images inside a framed panel with a background
 * grid, and shows only the top-ranked series. Each Update reads every item's values at the given
 * offset and sorts the items. It then builds line images for the leading items and destroys the
 * rest. A series picked by Highlight is always kept and drawn at full opacity while the others are
 * dimmed to 0.2. ChartItem wraps one GraphItem and owns its image lazily: the image is created on
 * the first Construct and dropped on Destroy.
 */
using STMG.UI.Utility;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using System;
using Color = Microsoft.Xna.Framework.Color;

namespace Sweet_Transit.UIPresets.HudPanels
{
	public class LineChart
	{
		private ChartItem[] items;
		private Panel main_panel;
		private ControlCollection collection;
		private ChartGridUI grid;
		private Image image;
		private int max_items;
		/// <summary>
		/// Index of the highlighted entry in items, or -1 when nothing is highlighted.
		/// </summary>
		private int priority = -1;

		public IControl Main_control => main_panel;



		public LineChart(Vector2 size, int max_items, GraphItem[] graph_items, bool negative, string? name = null)
		{
			this.max_items = max_items;
			GetMainControl(size, name);
			GetItems(graph_items, negative);
		}


		public void ChangeSize(Vector2 size, int max_items)
		{
			this.max_items = max_items;
			// The new max_items takes effect on the next Update.
			main_panel.SetAnimation(AnimationPresets.Size(size, 0.2f));
		}

		public void Highlight(Sweet_Transit.Entity.EntityWithIcon entity)
		{
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i].Item.Entity == entity)
				{
					items[i].Highlight(1f);
					// Stores an index into items; Update sorts items and then finds this
					// entry's new index.
					priority = i;
				}
				else
				{
					items[i].Highlight(0.2f);
				}
			}
		}

		public void ClearHighlight()
		{
			priority = -1;

			for (int i = 0; i < items.Length; i++)
			{
				items[i].ClearHighlight();
			}
		}

		public void Update(int offset)
		{
			// Ends up holding one of the items' GetMax results, which is passed to every Construct
			// as chart.max, so all lines get the same max.
			int min = 0;

			for (int i = 0; i < items.Length; i++)
			{
				items[i].Update(offset);
				var value = items[i].ValueWeight(offset);

				if (value < 0 && value < min)
				{
					min = value;
				}
				else if (value > 0 && value > min)
				{
					min = value;
				}
			}

			// ChartItem does not override Equals, so the IndexOf below finds this exact instance
			// by reference.
			ChartItem? highlighted = priority >= 0 ? items[priority] : null;
			Array.Sort(items);

			if (highlighted != null)
			{
				priority = Array.IndexOf(items, highlighted);
			}
			int count = 0;

			for (int i = 0; i < items.Length; i++)
			{
				// Invalid items are dropped. Once max_items - 1 items have been built, the
				// remaining ones are dropped too. The highlighted item survives either rule, so
				// with max_items 5 at most 4 ordinary lines plus the highlighted one are shown.
				if (items[i].Invalid() || count >= (max_items - 1))
				{
					if (i != priority)
					{
						items[i].Destroy();
						continue;
					}
				}

				items[i].Construct(collection, min, offset, image.Margin_local);

				// Newly built images start at full color, so while a highlight is active the
				// non-highlighted lines are dimmed again on every pass.
				if (priority >= 0 && priority != i)
				{
					items[i].Highlight(0.2f);
				}

				count++;
			}
		}

		private void GetMainControl(Vector2 size, string? name)
		{
			ContentRectangle rectangle = new ContentRectangle(0, 0, size.X, size.Y);
			main_panel = new Panel(rectangle, GraphicsCollection.Panel_metal_box);
			main_panel.use_multi_texture = true;
			main_panel.Color = Color.Gray;

			collection = new ControlCollection(ContentRectangle.Stretched);
			main_panel.TransferContent(collection);

			grid = new ChartGridUI(GraphicsCollection.Panel_empty, 10, 12);
			image = new Image(ContentRectangle.Stretched, grid);
			image.Color = LabelPresets.Color_silver * 0.2f;
			collection.Transfer(image);

			if (name != null)
			{
				Label label = LabelPresets.GetDefaultBold(name, 16);
				label.Color = LabelPresets.Color_silver;
				// Divided by the label's zoom so that the margin of 16 by 8 is not scaled by that
				// zoom.
				label.Margin_local = new FloatSpace(16 / label.Zoom_local, 8 / label.Zoom_local);
				collection.Transfer(label);
				// With a title the grid starts 48 from the top, below the label. Construct reuses
				// this margin for every line image, so lines and grid line up.
				image.Margin_local = new FloatSpace(8, 48, 8, 8);
			}
			else
			{
				image.Margin_local = new FloatSpace(8);
			}

			Image metal = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
			collection.Transfer(metal);
		}

		private void GetItems(GraphItem[] graph_items, bool negative)
		{
			items = new ChartItem[graph_items.Length];

			for (int i = 0; i < items.Length; i++)
			{
				items[i] = new ChartItem(graph_items[i], negative);
			}
		}

		private class ChartItem : IComparable<ChartItem>
		{
			public GraphItem Item { get; private set; }
			public int Value { get; private set; }
			private bool negative;
			private Image? image;
			private ChartSpriteUI? chart;

			public ChartItem(GraphItem item, bool negative)
			{
				Item = item;
				this.negative = negative;
			}

			public void Highlight(float opacity)
			{
				if (image != null)
				{
					image.Color = Item.GetColor() * opacity;
				}
			}

			public void ClearHighlight()
			{
				if (image != null)
				{
					image.Color = Item.GetColor();
				}
			}

			public void Update(int offset)
			{
				Value = Item.GetAuto(offset);
			}

			public int ValueWeight(int offset)
			{
				return Item.GetMax(offset);
			}

			public bool Invalid()
			{
				// A current value of 0 marks the item as empty, so Update drops it unless it is
				// highlighted.
				return Value == 0;
			}

			public void Construct(ControlCollection parent, int max, int offset, FloatSpace margin)
			{
				// The image and sprite are built only once. Later calls just refresh the interval
				// and max, until Destroy clears them.
				if (chart == null)
				{
					chart = new ChartSpriteUI(GraphicsCollection.Panel_empty, Item.GetInterval(offset));
					image = new Image(ContentRectangle.Stretched, chart);
					image.Margin_local = margin;
					image.Color = Item.GetColor();
					parent.Transfer(image);
					image.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
					image.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
				}

				chart.interval = Item.GetInterval(offset);
				chart.max = max;
			}

			public void Destroy()
			{
				if (image == null)
				{
					return;
				}

				image.CloseWithAnimation(true);
				image = null;
				chart = null;
			}

			public int CompareTo(ChartItem item)
			{
				// With negative set the sort is ascending, so the lowest value comes first.
				// Otherwise it is descending, so values 3 and 7 sort as 7 then 3.
				if (negative)
				{
					return Value - item.Value;
				}

				return item.Value - Value;
			}
		}
	}
}
