/*
 * Builds and animates a scrollable HUD panel that shows one row per GraphItem: a name column, then
 * one horizontal bar per value column, each bar scaled against the largest absolute value in its
 * column. The constructor builds the header, the separator lines and a clipped scroll area, then
 * wraps each GraphItem in a ChartItem that has no controls yet. Each Update call refreshes values,
 * widens the name column to fit, sorts rows and lays out or destroys each row. When the number of
 * laid-out rows changes, OnSizeChange recomputes the scroll range.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.Entity;

namespace Sweet_Transit.UIPresets.HudPanels;

public class HorizontalBarChart
{
	//---------Fields---------

	public const int Height_item = 50;

	/// <summary>
	/// Row order comes from the last sort, which puts the largest values first; entries can be
	/// all-zero rows whose controls have been destroyed.
	/// </summary>
	private ChartItem[] items;
	private Panel main_panel;
	private ControlCollection collection;
	/// <summary>
	/// Recomputed on every Update as the largest of the first header's width and each row's label
	/// width, each plus 32; a row without a label reports 100.
	/// </summary>
	private float name_width;
	private int max_items;
	/// <summary>
	/// Number of rows laid out in the last Update, starting at 0, so OnSizeChange only runs when
	/// that count changes.
	/// </summary>
	private int last_visible;

	private ScrollPresets scroll;

	private ControlCollection items_collection;
	/// <summary>
	/// Holds one separator per header after the first, so headers must not be empty or this array
	/// size would be negative.
	/// </summary>
	private Image[] lines;
	private Label[] label_headers;

	//---------Properties---------

	public IControl Main_control => main_panel;

	//---------Constructors---------

	public HorizontalBarChart(int width, int max_items, string[] headers, GraphItem[] graph_items)
	{
		// Must be set before GetMainControl, which derives the panel height from it: 5 items give
		// 5 * 50 + 16 = 266.
		this.max_items = max_items;

		GetMainControl(width, headers, graph_items.Length);
		GetItems(graph_items);
	}

	//---------Methods---------

	public Vector2 ChangeSize(int max_items)
	{
		this.max_items = max_items;

		// Uses the same height formula as construction and keeps the current width; the returned
		// size is the animation's target, reached after 0.2 seconds.
		Vector2 new_size = new Vector2(main_panel.Size_local.X, (max_items * Height_item) + 16);
		main_panel.SetAnimation(AnimationPresets.Size(new_size, 0.2f, null));

		return new_size;
	}

	public void ChangeItems(GraphItem[] items)
	{
		// The new list follows the order of the incoming items, but an old ChartItem whose
		// GraphItem compares equal is reused with its controls, so matched rows animate instead of
		// being rebuilt.
		ChartItem[] new_items = new ChartItem[items.Length];

		for (int i = 0; i < items.Length; i++)
		{
			for(int a = 0; a < this.items.Length; a++)
			{
				if (this.items[a] != null && this.items[a].Item.Compare(items[i]))
				{
					new_items[i] = this.items[a];

					// Clearing the matched slot stops a duplicate incoming item from claiming the
					// same row (it gets a fresh one) and keeps the row from being destroyed below.
					this.items[a] = null;
					break;
				}
			}

			if (new_items[i] == null) new_items[i] = new ChartItem(items[i]);
		}

		//Destroy old items
		for (int i = 0; i < this.items.Length; i++)
		{
			// Only old rows that no incoming item matched are still non-null here.
			if(this.items[i] != null)
			{
				this.items[i].Destroy();
			}
		}

		this.items = new_items;
	}

	public void Update(bool change, Action<EntityWithIcon> on_hover, Action on_leave)
	{
		// With no headers there is nothing to lay out, so values are not refreshed either.
		if (label_headers.Length == 0)
			return;

		//Updating & finding max values per value-id

		name_width = label_headers[0].Size_local.X + 32;

		// The column count comes from the first row, so every row must have at least that many
		// values; with no rows, one zero entry keeps the array non-empty.
		int[] max_values = new int[items.Length == 0 ? 1 : items[0].Values.Length];

		for (int i = 0; i < items.Length; i++)
		{
			items[i].Update(change);

			name_width = Math.Max(name_width, items[i].GetNameWidth());

			for (int a = 0; a < max_values.Length; a++)
			{
				// Maxima use magnitudes: values -30 and 20 in one column give 30.
				max_values[a] = Math.Max(max_values[a], items[i].ValueWeight(a));
			}
		}

		//Sorting items

		Array.Sort(items);

		//Construct header

		float value_space = (collection.Size_local.X - name_width - 16) / (label_headers.Length - 1) - (label_headers.Length - 2) * 8;
		// Header labels are placed 16 pixels into their column, and each separator one pixel left
		// of the column start; dividing by Zoom_local converts the pixel position into the label's
		// own scale.
		float x = name_width;

		for (int i = 1; i < label_headers.Length; i++)
		{
			float loc_x = (x + 16) / label_headers[i].Zoom_local;
			if (label_headers[i].Location_local.X != loc_x)
				label_headers[i].SetAnimation(AnimationPresets.Location(new Vector2(loc_x, 0), 0.2f, null));

			if (i > 0)
			{
				lines[i - 1].SetAnimation(AnimationPresets.Location(new Vector2(x - 1, 0), 0.2f, null));
			}

			x += value_space + 8;
		}

		//Construct items

		float y = 0;
		// Only rows that are laid out are counted, and y advances 50 pixels per counted row, so
		// skipped rows leave no gap.
		int count = 0;
		for (int i = 0; i < items.Length; i++)
		{
			if (items[i].Invalid())
			{
				// A destroyed row loses its controls; if its values become nonzero later,
				// Construct builds it again from scratch.
				items[i].Destroy();
				continue;
			}

			items[i].Construct(collection.Size_local.X, items_collection, name_width, max_values, y, on_hover, on_leave, scroll);
			y += Height_item;

			count++;
		}

		//Setting change size

		if(last_visible != count)
		{
			last_visible = count;
			OnSizeChange();
		}
	}

	//---------Construction---------

	private void GetMainControl(int width, string[] headers, int count)
	{
		// The height fits max_items rows of 50 pixels plus 16, and the header takes the first row.
		ContentRectangle panel_rec = new ContentRectangle(0, 0, width, max_items * Height_item + 16, 1);
		main_panel = new Panel(panel_rec, GraphicsCollection.Panel_metal_box);
		main_panel.use_multi_texture = true;
		main_panel.Color = Microsoft.Xna.Framework.Color.Gray;
		collection = new(ContentRectangle.Stretched);
		main_panel.TransferContent(collection);

		//Header

		Image header_line = new Image(new ContentRectangle(0, 49, 0, 2, 1), GraphicsCollection.Panel_empty);
		header_line.horizontal_alignment = HorizontalAlignment.stretch;
		header_line.Color = LabelPresets.Color_silver;
		collection.Transfer(header_line);

		ControlCollection header = new(new ContentRectangle(0, 0, 0, Height_item, 1));
		header.horizontal_alignment = HorizontalAlignment.stretch;
		collection.Transfer(header);

		label_headers = new Label[headers.Length];
		lines = new Image[headers.Length - 1];

		for (int i = 0; i < headers.Length; i++)
		{
			label_headers[i] = LabelPresets.GetDefaultBold(headers[i], 16);
			label_headers[i].vertical_alignment = VerticalAlignment.top;
			label_headers[i].Color = LabelPresets.Color_silver;
			header.Transfer(label_headers[i]);

			if(i == 0)
			{
				// Only the name header gets a margin here; Update positions the other headers
				// after it knows the name width.
				label_headers[i].Margin_local = new FloatSpace(16 / label_headers[i].Zoom_local);
			}
			else
			{
				// Separators go into the outer collection rather than the header, so they stretch
				// over the full panel height.
				lines[i - 1] = new Image(new ContentRectangle(0, 0, 2, 0, 1), GraphicsCollection.Panel_empty);
				lines[i - 1].vertical_alignment = VerticalAlignment.stretch;
				lines[i - 1].Color = LabelPresets.Color_silver * 0.5f;
				collection.Transfer(lines[i - 1]);
			}
		}

		//Scroll Collection

		ControlContainer content = new(ContentRectangle.Stretched);
		// The row area starts below the 50-pixel header, and scissors clip rows that are scrolled
		// out of view.
		content.Margin_local = new(0, 50, 0, 0);
		content.Use_scissors = true;
		collection.Transfer(content);

		// The initial height is count * 50, one slot per GraphItem given to the constructor.
		items_collection = new ControlCollection(new(0, 0, 0, count * Height_item, 1));
		items_collection.horizontal_alignment = HorizontalAlignment.stretch;
		items_collection.draw_only_on_parent = true;

		scroll = ScrollPresets.GetBasicVertical();
		scroll.SetContent(items_collection);
		scroll.HideScroll();
		scroll.wheel_scroll_sensitivity = 50;

		content.TransferContent(scroll.Main_control);

		// Dragging with the right button and the mouse wheel both scroll the list from anywhere
		// on the panel.
		main_panel.button = MouseButton.middle;
		// Rows attach the same handlers in Construct, so scrolling works both over rows and over
		// empty panel space.
		main_panel.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
		main_panel.OnMouseWheel += scroll.ScrollVerticalWithWheel;

		//Frame

		Image frame = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
		collection.Transfer(frame);

		//Adding size change listener

		main_panel.OnSizeChange += OnSizeChange;
	}

	private void GetItems(GraphItem[] graph_items)
	{
		items = new ChartItem[graph_items.Length];

		for (int i = 0; i < items.Length; i++) items[i] = new(graph_items[i]);
	}

	private void OnSizeChange()
	{
		// One slot of max_items is the header, so max_items 5 leaves 200 pixels. With 7 visible
		// rows, 350 are used: the maximum scroll is 150 and the thumb is max(50, 200 / 350 * 200)
		// ≈ 114.
		float content_size = (max_items - 1) * Height_item;
		float used_size = last_visible * Height_item;

		if(content_size < used_size)
		{
			scroll.SetVerticalMaxScroll((int)(used_size - content_size));
			scroll.SetVerticalScrollSize((int)MathF.Max(Height_item, (content_size / used_size) * content_size));
			scroll.ShowScroll();

			// The offset is negative when scrolled. If the list shrinks while at -150 and the new
			// limit is -100, it moves to -100; at -50 it stays where it is.
			float max_y = MathF.Max(items_collection.Location_local.Y, content_size - used_size);
			if (items_collection.Location_local.Y >= max_y) return;

			items_collection.SetAnimation(AnimationPresets.Location(new Vector2(0, max_y), 0.1f, null));

			return;
		}

		scroll.SetVerticalMaxScroll(0);
		scroll.HideScroll();
		// Everything fits, so the list returns to the top.
		items_collection.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f, null));
	}

	//---------Classes---------

	private class ChartItem : IComparable<ChartItem>
	{
		public int[] Values { get; private set; }
		private GraphItem item;

		public GraphItem Item => item;

		private ControlCollection collection;
		private Label label;
		private Image hover;
		private Panel[] bar;
		private Label[] count;
		private Label[] count_light;

		//---------Constructors---------

		public ChartItem(GraphItem item)
		{
			this.item = item;
			Values = new int[item.Count];
		}

		//---------Methods---------

		public int ValueWeight(int id)
		{
			// Bars are sized by magnitude, so a negative value draws the same length as its
			// positive counterpart.
			if (Values[id] < 0) return -Values[id];
			return Values[id];
		}

		/// <summary>
		/// True when every value is zero, which also holds when there are no values.
		/// </summary>
		public bool Invalid()
		{
			for (int i = 0; i < Values.Length; i++)
				if (Values[i] != 0) return false;

			return true;
		}

		public void Update(bool change)
		{
			for (int i = 0; i < Values.Length; i++) Values[i] = item.GetAuto(i);

			// Labels only exist after the first Construct; before that, only the values are
			// refreshed.
			if (collection == null) return;

			for (int i = 0; i < Values.Length; i++)
			{
				if (change)
				{
					// The dark count label sits inside the clipped bar and count_light sits on the
					// row, so both carry the same text.
					count_light[i].Text = count[i].Text = Values[i].CleanNumberWithPlus();
				}
				else
				{
					count_light[i].Text = count[i].Text = Values[i].CleanNumber();
				}
			}
		}

		//---------Construction---------

		public void Construct(float width, ControlCollection parent, float name_width, int[] max, float y, Action<EntityWithIcon> on_hover, Action on_leave, ScrollPresets scroll)
		{
			float value_space = (width - name_width - 16) / Values.Length - ((Values.Length - 1) * 8);
			float x = name_width;

			// A row that already has controls is only moved and resized.
			if(collection != null)
			{
				for (int i = 0; i < Values.Length; i++)
				{
					float size = 0;
					if (max[i] == 0)
					{
						size = 0;
					}
					else if(i == Values.Length - 1)
					{
						// With value_space 200 and a column maximum of 40, a weight of 10 gives 50
						// here (20 less while the vertical scroll track is on), but (200 - 8) / 40
						// * 10 = 48 for the other columns.
						size = value_space / max[i] * ValueWeight(i);
						if (scroll.Vertical_track) size -= 20;
					}
					else
					{
						size = (value_space - 8) / max[i] * ValueWeight(i);
					}

					// Zero or negative widths become 1 pixel.
					if (size <= 0) size = 1;

					ContentRectangle bar_rec = new ContentRectangle(x + 8, 0, size, 0, 1);
					// Keeps the 8-pixel vertical margin set when the bar was created.
					bar_rec.local.margin = bar[i].Margin_local;
					bar_rec.vertical_alignment = VerticalAlignment.stretch;

					bar[i].SetAnimation(AnimationPresets.Bounds(bar_rec, 0.2f, null));

					// A row only starts moving to its new y if it has no animation running.
					if(collection.Location_local.Y != y && collection.Current_animation == null)
						collection.SetAnimation(AnimationPresets.Location(new Vector2(0, y), 0.5f, null));

					float loc_x = (x + 24) / count_light[i].Zoom_local;
					if (count_light[i].Location_local.X != loc_x)
						count_light[i].SetAnimation(AnimationPresets.Location(new Vector2(loc_x, 0), 0.2f, null));

					x += value_space + 8;
				}

				return;
			}

			// A new row starts transparent with zero-size bars; they get their widths on the next
			// Update, which takes the re-layout path.
			collection = new(new(0, y, 0, HorizontalBarChart.Height_item, 1));
			collection.horizontal_alignment = HorizontalAlignment.stretch;
			collection.Opacity = 0;
			collection.mouse_pass = false;

			parent.Transfer(collection);

			collection.OnMouseEnter += OnMouseEnter;
			collection.OnMouseLeave += OnMouseLeave;

			collection.button = MouseButton.middle;
			collection.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
			collection.OnMouseWheel += scroll.ScrollVerticalWithWheel;

			if(on_hover != null) collection.OnMouseEnter += () => on_hover(item.Entity);
			if(on_leave != null) collection.OnMouseLeave += on_leave;

			collection.SetAnimation(AnimationPresets.Opacity(1, 0.2f, null));
			collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f, null));

			// An unnamed item shows its entity's translated name.
			label = LabelPresets.GetDefault(item.name ?? item.Entity.Translated_name, 16);
			label.vertical_alignment = VerticalAlignment.top;
			label.Margin_local = new(16 / label.Zoom_local);
			label.Color = LabelPresets.Color_gold;
			collection.Transfer(label);

			bar = new Panel[Values.Length];
			count = new Label[Values.Length];
			count_light = new Label[Values.Length];

			x = name_width;
			for (int i = 0; i < Values.Length; i++)
			{
				count_light[i] = LabelPresets.GetDefault("", 16);
				count_light[i].vertical_alignment = VerticalAlignment.top;
				count_light[i].Location_local = new(x / count_light[i].Zoom_local, 0);
				count_light[i].Color = LabelPresets.Color_gold;
				collection.Transfer(count_light[i]);

				bar[i] = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_bar_horizontal);
				bar[i].Margin_local = new(0, 8);
				bar[i].vertical_alignment = VerticalAlignment.stretch;
				bar[i].Location_local = new(x, 0);
				bar[i].Use_scissors = true;
				bar[i].Mouse_visible = false;
				bar[i].Color = item.GetColor();
				collection.Transfer(bar[i]);

				count[i] = LabelPresets.GetDefault("", 16);
				count[i].vertical_alignment = VerticalAlignment.top;
				count[i].Location_local = new(16 / count[i].Zoom_local, 0);
				count[i].Color = LabelPresets.Color_dark;
				bar[i].TransferContent(count[i]);

				x += value_space + 8;
			}
		}

		//---------Events---------

		private void OnMouseEnter()
		{
			// The guard stops a second outline from stacking up on repeated enter events.
			if(hover == null)
			{
				hover = new(ContentRectangle.Stretched, GraphicsCollection.Panel_outline);
				hover.Opacity = 0;
				hover.SetAnimation(AnimationPresets.Opacity(1, 0.2f, null));
				hover.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f, null));
				collection.Transfer(hover);
			}
		}

		private void OnMouseLeave()
		{
			if(hover != null)
			{
				// Dropping the reference lets the next enter create a new outline while this one
				// fades out.
				hover.CloseWithAnimation(true);
				hover = null;
			}
		}

		public void Destroy()
		{
			// Later calls do nothing once the controls are gone.
			if (collection == null) return;

			collection.CloseWithAnimation(true);
			collection = null;

			label = null;
			bar = null;
			count = null;
			count_light = null;
		}

		public float GetNameWidth()
		{
			if (label == null) return 100;

			return label.Size_local.X + 32;
		}

		public int CompareTo(ChartItem item)
		{
			for (int i = 0; i < Values.Length; i++)
			{
				// Rows compare by the first differing column, largest first: with 5 here and 9 in
				// the other row, the result is 4, so this row sorts after.
				if (item.Values[i] != Values[i]) return item.Values[i] - Values[i];
			}

			return 0;
		}
	}
}
