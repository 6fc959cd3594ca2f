/*
 * Builds a depot panel that lists a train's stats as name/value rows in a two-column grid, and
 * fills or clears the values from a queue item. The constructor builds every control once through
 * GetMainControl, and Update then only rewrites label text and colour. The compact UI setting
 * decides whether the braking power and mass rows exist, so the grid holds eight or ten rows.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.World;
using Sweet_Transit.World.TrainData;

namespace Sweet_Transit.UIPresets.TrainDepot {
    public class TrainStatsUI {

		private Panel main_panel;
		private Label wagons;
		private Label length_tiles;
		private Label speed;
		private Label corner_speed;
		private Label ramp_speed;
		private Label bridge_speed;
		private Label front_power;
		private Label back_power;
		private Label braking_power;
		private Label mass;

		public IControl Main_control {
			get {
				return main_panel;
			}
		}

		public TrainStatsUI() {
			GetMainControl();
		}

		/// <summary>
		/// A null item blanks every value and leaves the colour of length_tiles unchanged.
		/// </summary>
		public void Update(TrainQueueItem item, float depot_length) {

			if(item == null) {
				wagons.Text = "";
				length_tiles.Text = "";
				speed.Text = "";
				corner_speed.Text = "";
				ramp_speed.Text = "";
				bridge_speed.Text = "";
				front_power.Text = "";
				back_power.Text = "";
				// In the compact layout these two labels are never created and stay null, so every
				// write to them must first check that they exist.
				if(braking_power != null) {
					braking_power.Text = "";
					mass.Text = "";
				}
				return;
			}

			// The cast to int truncates to one decimal place, so 3.47 tiles becomes 3.4, not 3.5.
			float train_length = ((int)(item.GetTileLength() * 10)) / 10f;
			// float.MaxValue means there is no depot limit. It is left untruncated, the length
			// stays silver because any train length is less than or equal to it, and only the
			// train length is displayed.
			if(depot_length < float.MaxValue) {
				depot_length = ((int)(depot_length * 10)) / 10f;
			}

            // The comparison uses the truncated values, so a 5.04 train in a 5.0 depot counts as
            // fitting.
            if(train_length <= depot_length){
                length_tiles.Color = LabelPresets.Color_silver;
            } else {
                length_tiles.Color = LabelPresets.Color_red;
            }

            wagons.Text = $"x{item.wagons.Count}";
			if(depot_length < float.MaxValue) {
				length_tiles.Text = StrConversions.CleanNumber(train_length) + "/" + StrConversions.CleanNumber(depot_length);
			} else {
				length_tiles.Text = StrConversions.CleanNumber(train_length);
			}
			speed.Text = StrConversions.GetSpeed(item.GetSpeed());
			corner_speed.Text = StrConversions.GetSpeed(item.GetCornerSpeed());
			ramp_speed.Text = StrConversions.GetSpeed(item.GetRampSpeed());
			bridge_speed.Text = StrConversions.GetSpeed(item.GetBridgeSpeed());
			front_power.Text = StrConversions.GetPower(item.GetFrontPower());
			back_power.Text = StrConversions.GetPower(item.GetBackPower());
			if(braking_power != null) {
				braking_power.Text = StrConversions.GetPower(item.GetBrakingPower());
				mass.Text = StrConversions.GetMass(item.GetMass());
			}
		}

		private void GetMainControl() {
			main_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper) { use_multi_texture = true };

			// The grid is two cells wide, with four rows for the eight compact labels or five rows
			// for all ten.
			Grid inner_list = new Grid(ContentRectangle.Stretched, 2, Main.settings.compact_ui ? 4 : 5) {
				Margin_local = new FloatSpace(24, 10)
			};
			main_panel.TransferContent(inner_list);

			int id = 0;
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("wagons"), out wagons));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("length_tiles"), out length_tiles));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("speed"), out speed));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("corner_speed"), out corner_speed));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("ramp_speed"), out ramp_speed));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("bridge_speed"), out bridge_speed));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("front_power"), out front_power));
			GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("back_power"), out back_power));
			if(!Main.settings.compact_ui) {
				GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("braking_power"), out braking_power));
				GridTransferNext(ref id, inner_list, GetLabel(Main.data.Localization.GetTrainUI("mass"), out mass));
			}
		}
		/// <summary>
		/// The counter fills the grid left to right and then top to bottom. For example, id 5 lands
		/// in column 1, row 2.
		/// </summary>
		private void GridTransferNext(ref int id, Grid grid, IControl control) {
			grid.Transfer(control, id % 2, id / 2, 1, 1);
			id++;
		}
		/// <summary>
		/// Each row is a container with the localized name aligned left and an empty value label
		/// aligned right. The value label is handed back through label so that Update can write to
		/// it later.
		/// </summary>
		private IControl GetLabel(string name, out Label label) {
			ControlCollection outer = new ControlCollection(ContentRectangle.Stretched) {
				Margin_local = new FloatSpace(20, 0, 20, 0)
			};

			Label left_label = LabelPresets.GetDefaultCenter(name, 16);
			left_label.horizontal_alignment = HorizontalAlignment.Left;
			left_label.Color = LabelPresets.Color_silver;
			outer.Transfer(left_label);


			label = LabelPresets.GetDefaultCenter("", 16);
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Color = LabelPresets.Color_silver;
			outer.Transfer(label);

			return outer;
		}
	}
}
