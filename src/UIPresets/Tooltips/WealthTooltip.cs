/*
 * Builds the wealth tooltip: a paper panel of rows with separators between groups. The rows cover
 * tax per populated people type, nonzero income and expense categories, the balance, coins,
 * capacity and total made. Each row has a name on the left and an amount on the right, recomputed
 * on update from a delegate. A Vector3 passed by reference tracks layout: X holds the widest name,
 * Z the widest amount and Y the running height, and the panel's final size is derived from it.
 */
using STMG.UI.Control;
using System;
using Microsoft.Xna.Framework;
using STMG;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.HudInfo;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public class WealthTooltip
    {
        private readonly TooltipPreset preset;
        private WealthTooltip()
        {
            preset = TooltipPreset.GetAdvanced(Main.data.Localization.GetHUD("tooltip_wealth"));
            GetItems();
        }

        public static void Get(IControl parent)
        {
            // Each call builds a fresh tooltip and attaches it below parent.
            new WealthTooltip().preset.AddToControlBellow(parent);
        }

        private void GetItems()
		{
			var _paper_main = new Panel(GraphicsCollection.Panel_paper);
			_paper_main.use_multi_texture = true;
			var _collection = new ControlCollection(ContentRectangle.Stretched);
			_paper_main.TransferContent(_collection);
			_paper_main.Size_local = PopulateItems(_collection);
			preset.AddControl(_paper_main);
		}

		private Vector2 PopulateItems(ControlCollection collection)
		{
			// Y starts at 8, so the first row sits 8 below the top edge.
			var _size = new Vector3(0f, 8f, 0f);

			for(int i = 0; i < Main.data.People.Length; i++)
			{
				// A people type gets a row whenever its population is above zero, even if its tax
				// is currently zero, since this uses Add rather than TryAdd.
				if(Main.World.threshold.Population[(byte)i] > 0)
				{
					// Copying i gives each lambda its own index instead of the loop's final value.
					int _i = i;
					Add(collection, Main.data.People[i].Translated_name, () => HudInfoUI.taxes_people[_i], ref _size, true);
				}
			}

			// The nonzero test runs once at build time. A category that is zero then gets no row,
			// even if it changes while the tooltip is open.
			TryAdd(collection, Main.data.Localization.GetHUD("expense_services"), () => HudInfoUI.services, ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_commercial"), () => HudInfoUI.commercial, ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_travel"), () => Main.World.wealth.GetTravelBalance(), ref _size);

			TryAdd(collection, Main.data.Localization.GetHUD("expense_cities"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_cities), ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_trains"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_trains), ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_warehouse"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_warehouse), ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_stations"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_stations), ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_factories"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_factories), ref _size);
			TryAdd(collection, Main.data.Localization.GetHUD("expense_train_depots"), () => HudInfoUI.GetUpkeep(HudInfoUI.upkeep_train_depots), ref _size);

			AddSeparator(collection, ref _size);

			Add(collection, Main.data.Localization.GetHUD("balance"), () => HudInfoUI.GetIncome() - HudInfoUI.GetExpenses(), ref _size, true);

			AddSeparator(collection, ref _size);

			Add(collection, Main.data.Localization.GetHUD("wealth"), () => Main.World.wealth.Coins, ref _size, false);
			Add(collection, Main.data.Localization.GetHUD("capacity"), () => Main.World.wealth.Capacity, ref _size, false);

			AddSeparator(collection, ref _size);

			Add(collection, Main.data.Localization.GetHUD("made_total"), () => (int)Main.World.wealth.Made_total, ref _size, false);

			// Width is the widest name plus the widest amount plus 64. For example, 120 + 50 + 64
			// = 234.
			_size.X += _size.Z + (64f);
			return new Vector2(_size.X, _size.Y);
		}

		internal static void TryAdd(ControlCollection collection, string name, Func<int> amount, ref Vector3 size)
		{
			if(amount() != 0) Add(collection, name, amount, ref size);
		}

		internal static void Add(ControlCollection collection, string name, Func<int> amount, ref Vector3 size, bool plus = true)
		{
			// Each row is placed at the current running height and is one text line tall.
			var _stack = new ControlCollection(new ContentRectangle(0, size.Y, 0, TooltipPreset.Text_height));
			_stack.horizontal_alignment = HorizontalAlignment.Stretch;
			_stack.Margin_local = new STVisual.Utility.FloatSpace(16f, 0f);
			_stack.mouse_pass = false;
			collection.Transfer(_stack);

			var _nam = LabelPresets.GetDefaultCenter(name);
			_nam.horizontal_alignment = HorizontalAlignment.Left;
			_nam.Color = LabelPresets.Color_silver;
			_stack.Transfer(_nam);

			var _count = LabelPresets.GetDefaultCenter(StrConversions.CleanNumberWithPlus(amount()));
			_count.horizontal_alignment = HorizontalAlignment.Right;
			_count.Color = LabelPresets.Color_silver;
			_stack.Transfer(_count);

			if(plus)
			{
				// The delegate is re-run on each update, so the amount follows live values while
				// the tooltip stays open.
				_count.OnUpdate += () =>
				{
					_count.Text = StrConversions.CleanNumberWithPlus(amount());
				};
			}
			else
			{
				_count.OnUpdate += () =>
				{
					_count.Text = StrConversions.CleanNumber(amount());
				};
			}

			// Widths are measured per row, so the panel fits the longest name and the longest
			// amount independently.
			size.X = TooltipPreset.Max(size.X, _nam.GetSizeText.X);
			size.Z = TooltipPreset.Max(size.Z, _count.GetSizeText.X);

			// Each row advances Y by its height plus an 8-pixel gap. For example, three rows from
			// the start give 8 + 3 × (Text_height + 8).
			size.Y += TooltipPreset.Text_height + 8f;
		}

		internal static void AddSeparator(ControlCollection collection, ref Vector3 size)
		{
			// A 2-pixel faint dark strip at the current height, stretched across the panel.
			var _sep = new Image(new ContentRectangle(0, size.Y, 0, 2f), GraphicsCollection.Panel_empty);
			_sep.Color = Color.Black * 0.2f;
			_sep.horizontal_alignment = HorizontalAlignment.Stretch;
			collection.Transfer(_sep);
			// Advances Y by 2 + 8 = 10, leaving the same gap below the separator as below a row.
			size.Y += _sep.Size_local.Y + 8f;
		}
	}
}
