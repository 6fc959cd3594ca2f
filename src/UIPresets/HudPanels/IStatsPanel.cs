/*
 * Base for the stat panels inside StatsPanel, covering what they share. That includes expanding to
 * fill the HUD content area, collapsing back to a slot chosen by the parent, fading in and out,
 * and a header with an expand toggle and a time-interval dropdown. Subclasses supply the control,
 * its collapsed Size and the hooks UpdateInternal, GetExpanded, GetCollapsed and OnIntervalChange,
 * which are called after the base changes state. The interval starts at PerHour and drives both
 * the header text and OnIntervalChange.
 */
using Sweet_Transit.UIPresets.SmartTools;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Color = Microsoft.Xna.Framework.Color;

namespace Sweet_Transit.UIPresets.HudPanels
{
	abstract class IStatsPanel
	{
		public StatsPanel Parent { get; private set; }
		public abstract IControl Main_control { get; }
		public bool Expanded { get; private set; }
		public abstract Vector2 Size { get; }
		/// <summary>
		/// For example, with compact_ui off this is 1200 - 60 - 53 = 1087.
		/// </summary>
		protected static int Parent_height => HudPanel.Height - HudPanel.Height_categories - HudPanel.Height_header;
		public GraphItem.ReturnType Interval { get; private set; }



		public IStatsPanel(StatsPanel parent)
		{
			Parent = parent;
			Interval = GraphItem.ReturnType.PerHour;
		}

		public void Update()
		{
			// Skips work while the panel is fully transparent, which is the state Hide animates
			// toward.
			if (Main_control.Opacity > 0f)
			{
				UpdateInternal();
			}
		}

		protected abstract void UpdateInternal();

		public void Expand()
		{
			Expanded = true;
			// The parent is told first. This control then animates to the whole content area inset
			// by 32 on every side: 1600 - 64 = 1536 wide and 1087 - 64 = 1023 high when not
			// compact.
			Parent.Expand(this);
			var height = Parent_height - 64f;
			ContentRectangle rectangle = new ContentRectangle(32, 32, HudPanel.Width - 64, height);
			Main_control.SetAnimation(AnimationPresets.Bounds(rectangle));
			GetExpanded();
		}

		protected abstract void GetExpanded();

		public void Collapse()
		{
			Expanded = false;
			// The parent returns where the collapsed panel belongs, and the size comes from the
			// subclass's Size.
			var location = Parent.Collapse(this);
			ContentRectangle rect_final = new ContentRectangle(location.X, location.Y, Size.X, Size.Y);
			Main_control.SetAnimation(AnimationPresets.Bounds(rect_final));
			GetCollapsed();
		}

		protected abstract void GetCollapsed();

		public void Hide()
		{
			// Mouse_visible is cleared immediately rather than when the fade ends.
			Main_control.Mouse_visible = false;
			Main_control.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
		}

		public void Show(Vector2 location)
		{
			Main_control.Mouse_visible = true;
			var animation = AnimationPresets.Opacity(1, 0.2f);

			// A visible panel slides to the new location while fading in. A transparent one is
			// moved at once, so it does not travel from its old spot.
			if (Main_control.Opacity > 0f)
			{
				animation.Add(AnimationPresets.Location(location, 0.2f));
			}
			else
			{
				Main_control.Location_local = location;
			}

			Main_control.SetAnimation(animation);
		}

		protected IControl GetHeader(string name)
		{
			Panel back = new Panel(new ContentRectangle(0, 0, 0, 50), GraphicsCollection.Panel_dark_grey) { horizontal_alignment = HorizontalAlignment.Stretch, use_multi_texture = true };
			ControlCollection collection = new ControlCollection(ContentRectangle.Stretched);
			back.TransferContent(collection);

			Label label = LabelPresets.GetDefaultBoldCenter(name, 16);
			label.Color = LabelPresets.Color_gold;
			collection.Transfer(label);

			Button button = ButtonPresets.Icon(new ContentRectangle(0, 0, 50, 0), GraphicsCollection.Icon_down);
			button.horizontal_alignment = HorizontalAlignment.Right;
			button.vertical_alignment = VerticalAlignment.Stretch;
			button.Margin_local = new FloatSpace(5000, 0, 0, 0);
			Image icon = (Image)button.Content;
			collection.Transfer(button);

			// The arrow icon is switched before Expand or Collapse runs, so it always reflects the
			// state being entered.
			button.OnButtonPress += () =>
			{
				if (!Expanded)
				{
					icon.Graphics = GraphicsCollection.Icon_up;
					Expand();
				}
				else
				{
					icon.Graphics = GraphicsCollection.Icon_down;
					Collapse();
				}
			};

			Panel dropdown = new Panel(new ContentRectangle(-50, 0, 150, 0), GraphicsCollection.Panel_engraving);
			dropdown.horizontal_alignment = HorizontalAlignment.Right;
			dropdown.vertical_alignment = VerticalAlignment.Stretch;
			collection.Transfer(dropdown);

			ControlCollection dropdown_control = new ControlCollection(ContentRectangle.Stretched);
			dropdown.TransferContent(dropdown_control);

			Label text = LabelPresets.GetDefaultCenter(GetText(), 16);
			text.Color = LabelPresets.Color_gold;
			dropdown_control.Transfer(text);
			// Re-read on every update so the label follows Interval after SelectInterval changes
			// it.
			text.OnUpdate += () => { text.Text = GetText(); };

			Button button_dropdown = ButtonPresets.Icon(new ContentRectangle(0, 0, 50, 0), GraphicsCollection.Icon_down);
			button_dropdown.horizontal_alignment = HorizontalAlignment.Right;
			button_dropdown.vertical_alignment = VerticalAlignment.Stretch;
			button_dropdown.Margin_local = new FloatSpace(1000, 0, 0, 0);
			dropdown_control.Transfer(button_dropdown);
			Image image_dropdown = (Image)button_dropdown.Content;

			button_dropdown.OnMouseEnter += () =>
			{
				dropdown.Graphics = GraphicsCollection.Panel_outline;
			};

			button_dropdown.OnMouseLeave += () =>
			{
				dropdown.Graphics = GraphicsCollection.Panel_engraving;
			};

			button_dropdown.OnButtonPress += () => ExpandInterval(dropdown, image_dropdown);

			return back;
		}

		private void ExpandInterval(IControl parent, Image button)
		{
			// The item ids are the ReturnType values, so SelectInterval can cast them straight
			// back, and the labels match those from GetText.
			IdItem[] interval_items = new IdItem[3] { new((int)GraphItem.ReturnType.PerMin, $"{60} {Main.data.Localization.GetGeneral("unit_second")}"), new((int)GraphItem.ReturnType.PerHour, $"{60} {Main.data.Localization.GetGeneral("unit_minute")}"), new((int)GraphItem.ReturnType.Per60Hours, $"{60} {Main.data.Localization.GetGeneral("unit_hour")}") };

			Dropdown dropdown = new(parent.Size_local, 10);
			dropdown.SetItems((int)Interval, interval_items);
			dropdown.PlaceBellow(parent);
			dropdown.On_select += SelectInterval;
			// Restores the down arrow when the list closes, undoing the up arrow set below when it
			// opens.
			dropdown.On_close += () =>
			{
				button.Graphics = GraphicsCollection.Icon_down;
			};

			button.Graphics = GraphicsCollection.Icon_up;
		}

		private void SelectInterval(IdItem item)
		{
			Interval = (GraphItem.ReturnType)item.id;
			OnIntervalChange();
		}

		private string GetText()
		{
			return Interval switch
			{
				GraphItem.ReturnType.PerMin => $"{60} {Main.data.Localization.GetGeneral("unit_second")}",
				GraphItem.ReturnType.PerHour => $"{60} {Main.data.Localization.GetGeneral("unit_minute")}",
				_ => $"{60} {Main.data.Localization.GetGeneral("unit_hour")}",
			};
		}

		protected abstract void OnIntervalChange();
	}
}
