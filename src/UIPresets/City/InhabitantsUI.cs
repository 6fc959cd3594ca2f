/*
 * Builds and refreshes one row of a city hall panel for a single inhabitant type, selected by a
 * byte id. The constructor lays out a three-column grid. It fills the right column with a work bar
 * and the taxes and happiness readouts, and the left two columns with the type's icon, name and
 * count. It then calls Update once so the labels start out filled. Update reads counts, taxes,
 * happiness and the rested/resting/working split from the CityHallUser again and can be called
 * whenever those change. Tooltips are built on mouse-still events.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.City {
	public class InhabitantsUI {
		private const int Size = 77;
		public const int Margin = 8;
		/// <summary>
		/// Row height plus margin: 77 + 8 = 85.
		/// </summary>
		public const int Total_size = Size + Margin;

		private Grid main_grid;

		private Label label_count;
		private Label label_taxes;

		private Image icon_happiness;
		private Label label_happiness;
		
		private Grid grid_work;

		private Label label_rested;
		private Label label_resting;
		private Label label_working;

		public IControl Main_control => main_grid;
		
		/// <summary>
		/// The order is required: GetMainControl creates main_grid, which GetStats and GetInfo
		/// transfer into. Update writes to labels that only those two methods assign.
		/// </summary>
		public InhabitantsUI(CityHallUser user, byte id) {
			GetMainControl();
			GetStats(user, id);
			GetInfo(user, id);
			Update(user, id);
		}
		
		public void Update(CityHallUser user, byte id) {
			label_count.Text = user.inhabitants.GetCountByType(id).CleanNumber();
			label_taxes.Text = "+" + user.GetTaxes(id).CleanNumber();
			// The icon is reset to the same graphic before ResidenceContext.UpdateHappiness
			// receives it, so every refresh starts from a known state.
			icon_happiness.Graphics = GraphicsCollection.Icon_happiness_4;
			ResidenceContext.UpdateHappiness(user.GetHappinessByType(id), label_happiness, icon_happiness);
			// Rebuilds the work bar's numbers and column proportions from the current split.
			UpdateWorkBar(user, id);
		}

		private void GetMainControl() {
			// One row of height Size and three columns: icon, name/count, and stats.
			main_grid = new Grid(ContentRectangle.Stretched with { Base_size = new(0, Size) }, 3, 1) {
				horizontal_alignment = HorizontalAlignment.Stretch,
				mouse_pass = false,
				Margin_local = (FloatSpace)4,
			};
			// Column 0 is a fixed 77-pixel square for the icon. Columns 1 and 2 share the
			// remaining width in the ratio 0.84 : 2, so column 2 gets 2 / 2.84, about 70%.
			main_grid.SetColumn(0, SizeType.Absolute, Size);
			main_grid.SetColumn(1, SizeType.Relative, 0.84f);
			main_grid.SetColumn(2, SizeType.Relative, 2);
			main_grid.SetRow(SizeType.Relative);
		}

		private void GetInfo(CityHallUser user, byte id) {
			Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey) {
				Mouse_visible = false,
				use_multi_texture = true,
			};
			// The dark panel spans two columns and one row, so it sits behind both the icon and
			// the name/count column.
			main_grid.Transfer(_panel, 0, 0, 2, 1);

			Label _label = LabelPresets.GetDefaultBoldCenter(Main.data.People[id].Translated_name, 16);
			// The name is offset 19 up and the count 19 down inside column 1, stacking them around
			// its centre.
			_label.Location_local = new(0, -19);
			_label.Color = LabelPresets.Color_gold;
			main_grid.Transfer(_label, 1);

			label_count = LabelPresets.GetDefaultCenter("", 14);
			label_count.Location_local = new(0, 19);
			label_count.Color = LabelPresets.Color_gold;
			main_grid.Transfer(label_count, 1);

			Image _icon = new(Main.data.People[id].Icon) {
				Zoom_local = 0.75f,
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center,
				Mouse_visible = true,
			};
			main_grid.Transfer(_icon, 0);

			// The lambda captures id and indexes Main.data.People again when the tooltip opens.
			_icon.OnMouseStillTime += () => ResidenceContext.GetPeopleTooltip(_icon, Main.data.People[id]);
			_icon.OnMousePress += () => {
				// ForceFillPeople runs only on a click while the world is in edit mode and Ctrl is
				// held.
				if(Main.World.edit_mode && Main.keys.Ctrl) {
					user.ForceFillPeople();
				}
			};
		}

		private void GetStats(CityHallUser user, byte id) {
			Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_paper) {
				use_multi_texture = true,
				Mouse_visible = false,
			};
			// The paper panel covers only column 2, behind the stats.
			main_grid.Transfer(_panel, 2, 0, 1, 1);

			// Assigns grid_work and the three work-bar labels that UpdateWorkBar writes to.
			GetWorkBar(user, id);

			// The icon is discarded here because taxes never change their icon. Happiness keeps
			// its image in icon_happiness so Update can swap the graphic.
			Stack _taxes = GetInfoLabel(GraphicsCollection.Icon_income, out label_taxes, out _);
			_taxes.horizontal_alignment = HorizontalAlignment.Left;
			_taxes.Location_local = new(-5, -17);
			_taxes.OnMouseStillTime += () => GetTaxesTooltip(_taxes);
			main_grid.Transfer(_taxes, 2);

			Stack _happiness = GetInfoLabel(GraphicsCollection.Icon_happiness_5, out label_happiness, out icon_happiness);
			_happiness.horizontal_alignment = HorizontalAlignment.Right;
			_happiness.OnMouseStillTime += () => GetHappinessTooltip(_happiness, user);
			main_grid.Transfer(_happiness, 2);
		}

		/// <summary>
		/// Builds a left-to-right stack of an icon followed by a gold label. Both are returned
		/// through out parameters so the caller can update them later.
		/// </summary>
		private Stack GetInfoLabel(ISpriteUI icon, out Label label, out Image image) {
			Stack stack = new(new ContentRectangle(0, -17, 0, 20, 1)) {
				Content_direction = Stack.Direction.Right,
				Margin_local = new(25, 5),
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center,
				mouse_pass = false,
				button = MouseButton.Middle,
			};
			// The stack relays middle-button hold and wheel events to main_grid's own handlers.
			stack.OnMouseHold += () => main_grid.OnMouseHold.Invoke();
			stack.OnMouseWheel += () => main_grid.OnMouseWheel.Invoke();

			image = new(icon) {
				vertical_alignment = VerticalAlignment.Center,
			};
			stack.Transfer(image);

			label = LabelPresets.GetDefault("", 14);
			label.vertical_alignment = VerticalAlignment.Center;
			label.Color = LabelPresets.Color_gold;
			stack.Transfer(label);
			return stack;
		}

		/// <summary>
		/// Shared with other UI code. It only attaches the localized "taxes" text to the right of
		/// the parent.
		/// </summary>
		internal static void GetTaxesTooltip(IControl parent) {
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetCityUI("taxes"));
		}

		/// <summary>
		/// With user null, only city-wide sources are listed (attractiveness, most attractive,
		/// can't travel) and the effects section is skipped. With a residential building, its own
		/// sources and effects are added.
		/// </summary>
		internal static void GetHappinessTooltip(IControl parent, CityHallUser city, ResidentialBuildingUser user = null) {
			TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("happiness"));
			tooltip.AddLine(Main.data.Localization.GetCityUI("happiness_body"));

			// One list with an initial capacity of 8 collects the happiness sources and is then
			// reused for the effects section.
			GrowArray<TooltipListItem> _stats = new(8);
			if(user != null) {
				// Values are passed as delegates rather than computed at this point.
				_stats.Add(new(Main.data.Localization.GetCityUI("services"), () => user.Service_efficiency.PercentChange()));
				if(city.Flags.Can_travel && user.GetCanTravel()) {
					_stats.Add(new(Main.data.Localization.GetCityUI("can_travel"), () => GameData.Defaults.travel_positive_happiness.PercentChange()));
				}
				// The no-work penalty is listed only when the building cannot grow and the city's
				// population exceeds the default threshold.
				if(!user.Can_grow && city.Inhabitants > GameData.Defaults.no_work_threshold) {
					_stats.Add(new(Main.data.Localization.GetCityUI("no_work"), () => GameData.Defaults.no_work_happiness.PercentChange()));
				}
				if(user.polluted) {
					// The pollution debuff is negated so it appears as a reduction.
					_stats.Add(new(Main.data.Localization.GetCityUI("desirability"), () => ((-GameData.Defaults.pollution_debuff).PercentChange())));
				}
				// The building appends one source entry for each kind of missing goods it reports.
				user.GetGoodsMissingStats(_stats);
			}
			_stats.Add(new(Main.data.Localization.GetCityUI("attractiveness"), () => city.Attractiveness_happiness.PercentChange()));
			if(Main.World.cities.count > 0) {
				if(city.Flags.Most_attractive) {
					_stats.Add(new(Main.data.Localization.GetCityUI("most_attractive"), () => GameData.Defaults.most_attractivness_happiness.PercentChange()));
				}
				if(TravelDebuff(city)) {
					_stats.Add(new(Main.data.Localization.GetCityUI("cant_travel"), () => GameData.Defaults.travel_negative_happiness.PercentChange()));
				}
			}
			if(_stats.Count > 0) {
				tooltip.AddStats(Main.data.Localization.GetGeneral("source"), _stats.Count, _stats.Items);
			}
			// The explanatory text follows the stats list and uses the same condition as the
			// "cant_travel" entry.
			if(TravelDebuff(city)) {
				tooltip.AddDescription(Main.data.Localization.GetCityUI("cant_travel_info"));
			}

			if(user != null) {
				_stats.Clear();
				// A factor of 1 means no effect, so it is omitted. Otherwise the deviation is
				// shown, e.g. 1.2 gives +0.2 and 0.9 gives -0.1, which PercentChange formats.
				if(user.GetTaxPercentageByHappiness() != 1) {
					_stats.Add(new(Main.data.Localization.GetCityUI("taxes"), () => (user.GetTaxPercentageByHappiness() - 1).PercentChange()));
				}
				if(user.GetRestSpeed() != 1) {
					_stats.Add(new(Main.data.Localization.GetCityUI("rest_speed"), () => (user.GetRestSpeed() - 1).PercentChange()));
				}
				if(_stats.Count > 0) {
					tooltip.AddStats(Main.data.Localization.GetGeneral("effects"), _stats.Count, _stats.Items);
				}
			}
			tooltip.AddToControlRight(parent);
		}

		/// <summary>
		/// True only when the city cannot travel, has travel destinations, and at least two cities
		/// exist.
		/// </summary>
		private static bool TravelDebuff(CityHallUser city) {
			return !city.Flags.Can_travel && city.Flags.Has_travel_destinations && Main.World.cities.count > 1;
		}

		private void GetWorkBar(CityHallUser user, byte id) {
			// A three-segment bar (rested, resting, working) anchored to the bottom of the stats
			// column.
			grid_work = new Grid(new ContentRectangle(0, 19, 0, 19 + 6, 1), 3, 1) {
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Bottom,
				Margin_local = new(25),
				mouse_pass = false,
				button = MouseButton.Middle,
			};
			grid_work.OnMouseStillTime += () => GetWorkbarTooltip(grid_work, user, id);
			grid_work.OnMouseHold += () => main_grid.OnMouseHold.Invoke();
			grid_work.OnMouseWheel += () => main_grid.OnMouseWheel.Invoke();
			main_grid.Transfer(grid_work, 2);
			// The segments start with equal relative widths; UpdateWorkBar replaces them with each
			// count's share.
			grid_work.SetColumn(SizeType.Relative);
			grid_work.SetRow(SizeType.Relative);
			{
				// Each segment is a scissored container around a stretched panel holding a centred
				// label, so a narrow segment clips its text instead of overflowing.
				ControlContainer _container_rest = new(ContentRectangle.Stretched);
				Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_work_fill);
				// Rescales the panel whenever its size changes, which happens each time
				// UpdateWorkBar resizes the columns.
				_panel.OnSizeChange += () => UpdateZoomBySize(_panel);
				_container_rest.TransferContent(_panel);
				_container_rest.Mouse_visible = false;
				_container_rest.Use_scissors = true;
				grid_work.Transfer(_container_rest, 0);
				label_rested = LabelPresets.GetDefaultCenter("", 13);
				label_rested.Color = LabelPresets.Color_dark;
				_panel.TransferContent(label_rested);
			}
			{
				ControlContainer _container_work = new(ContentRectangle.Stretched);
				Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_work_middle);
				_panel.OnSizeChange += () => UpdateZoomBySize(_panel);
				_container_work.TransferContent(_panel);
				_container_work.Mouse_visible = false;
				_container_work.Use_scissors = true;
				grid_work.Transfer(_container_work, 1);
				label_resting = LabelPresets.GetDefaultCenter("", 13);
				label_resting.Color = LabelPresets.Color_silver;
				_panel.TransferContent(label_resting);
			}
			{
				ControlContainer _container_rest = new(ContentRectangle.Stretched);
				Panel _panel = new(ContentRectangle.Stretched, GraphicsCollection.Panel_work_unfill);
				_panel.OnSizeChange += () => UpdateZoomBySize(_panel);
				_container_rest.TransferContent(_panel);
				_container_rest.Mouse_visible = false;
				_container_rest.Use_scissors = true;
				grid_work.Transfer(_container_rest, 2);
				label_working = LabelPresets.GetDefaultCenter("", 13);
				label_working.Color = LabelPresets.Color_gold;
				_panel.TransferContent(label_working);
			}
		}

		/// <summary>
		/// Above 15 pixels of parent width the panel draws at full zoom. Below that it shrinks
		/// proportionally, e.g. a 6-pixel segment gives 6 / 15 = 0.4.
		/// </summary>
		private void UpdateZoomBySize(IControl control) {
			if(control.Parent.Size_local.X > 15) {
				control.Zoom_local = 1;
			} else {
				control.Zoom_local = control.Parent.Size_local.X / 15;
			}
		}
		
		private void GetWorkbarTooltip(IControl parent, CityHallUser user, byte id) {
			TooltipPreset tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetCityUI("rest_work_balance"));
			GetWorkbarStats(user, id, tooltip);
			tooltip.AddToControlRight(parent);
		}

		/// <summary>
		/// Lists the three per-type counts, read through delegates from user.inhabitants.
		/// </summary>
		private void GetWorkbarStats(CityHallUser user, byte id, TooltipPreset tooltip) {
			TooltipListItem[] _items = {
				new(Main.data.Localization.GetCityUI("rested"), () => user.inhabitants.GetRestedByType(id).CleanNumber(), true),
				new(Main.data.Localization.GetCityUI("resting"), () => user.inhabitants.GetRestingByType(id).CleanNumber(), true),
				new(Main.data.Localization.GetCityUI("working"), () => user.inhabitants.GetWorkingByType(id).CleanNumber(), true),
			};
			tooltip.AddStats(_items.Length, _items);
		}

		private void UpdateWorkBar(CityHallUser user, byte id) {
			int _rested = user.inhabitants.GetRestedByType(id);
			int _resting = user.inhabitants.GetRestingByType(id);
			int _working = user.inhabitants.GetWorkingByType(id);
			// The sum is a float so each share divides fractionally, e.g. 10, 5 and 25 give 40 and
			// widths 0.25, 0.125 and 0.625.
			float _sum = _rested + _resting + _working;
			
			label_rested.Text = _rested.CleanNumber();
			label_resting.Text = _resting.CleanNumber();
			label_working.Text = _working.CleanNumber();
			grid_work.SetColumn(0, SizeType.Relative, _rested / _sum);
			grid_work.SetColumn(1, SizeType.Relative, _resting / _sum);
			grid_work.SetColumn(2, SizeType.Relative, _working / _sum);
		}
	}
}
