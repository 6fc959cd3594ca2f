/*
 * Shows the HUD list of current world problems and a red counter badge in the header. Each list
 * update swaps two arrays, so rows from the previous pass sit in items_last. GetItem then either
 * moves a still-open row for the same cycle back into items or creates a new row. Rows left
 * unmatched are closed with animation. When no cycle has entries, the "no problems" text is shown
 * instead. The badge sums the sixteen cycle counts on each of its updates and fades in or out
 * around zero.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using System;
using System.Linq;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	internal class HudProblemsUI : HudNotificationItem
	{
		/// <summary>
		/// Rows of the current pass. They swap with items_last at each UpdateList, so both arrays
		/// are reused rather than rebuilt.
		/// </summary>
		GrowArray<HudProblemsItem> items;
		GrowArray<HudProblemsItem> items_last;


		public HudProblemsUI(HudNotificationsUI parent) : base(parent, GraphicsCollection.Icon_problems)
		{
			Main_control.OnMouseStillTime += () => TooltipPreset.AttachSimpleBellow(Main_control, Main.data.Localization.GetHUD("problems"));

			GetList();
		}


		/// <summary>
		/// UpdateList is hooked to the list's OnUpdate, so the rows are rebuilt whenever the list
		/// updates.
		/// </summary>
		private void GetList()
		{
			list = new ControlCollection(ContentRectangle.Zero);
			list.OnUpdate += UpdateList;

			items = new GrowArray<HudProblemsItem>(8);
			items_last = new GrowArray<HudProblemsItem>(8);
		}
		private void GetEmptyList()
		{
			GetEmptyList(Main.data.Localization.GetHUD("no_problems"));
		}
		/// <summary>
		/// The swap must come first so the previous rows are in items_last for GetItem to match
		/// against. The order of the GetItem calls sets the row order, which differs from the enum:
		/// Fuel and the train and depot types come before Work.
		/// </summary>
		private void UpdateList()
		{
			var arr = items;
			items = items_last;
			items_last = arr;

			GetItem(Main.World.Problems.Connection, HudProblemsItem.ProblemType.Connection);
			GetItem(Main.World.Problems.Station_connection, HudProblemsItem.ProblemType.Station_connection);
			GetItem(Main.World.Problems.People, HudProblemsItem.ProblemType.People);
			GetItem(Main.World.Problems.No_goods, HudProblemsItem.ProblemType.No_goods);
			GetItem(Main.World.Problems.Road, HudProblemsItem.ProblemType.Road);
			GetItem(Main.World.Problems.No_station, HudProblemsItem.ProblemType.No_station);
			GetItem(Main.World.Problems.Storage, HudProblemsItem.ProblemType.Storage);
			GetItem(Main.World.Problems.Fuel, HudProblemsItem.ProblemType.Fuel);
			GetItem(Main.World.Problems.Disabled_trains, HudProblemsItem.ProblemType.Disabled_trains);
			GetItem(Main.World.Problems.Trains_no_path, HudProblemsItem.ProblemType.Trains_no_path);
			GetItem(Main.World.Problems.Trains_no_route, HudProblemsItem.ProblemType.Trains_no_route);
			GetItem(Main.World.Problems.Depot_route_blocked, HudProblemsItem.ProblemType.Depot_route_blocked);
			GetItem(Main.World.Problems.Work, HudProblemsItem.ProblemType.Work);
			GetItem(Main.World.Problems.Happiness, HudProblemsItem.ProblemType.Happiness);
			GetItem(Main.World.Problems.Efficiency, HudProblemsItem.ProblemType.Efficiency);
			GetItem(Main.World.Problems.Pollution, HudProblemsItem.ProblemType.Pollution);

			// GetItem nulls each row it reuses, so only rows whose cycle emptied, or that could
			// not be reused, are closed here.
			for (int i = 0; i < items_last.Count; i++)
			{
				if (items_last[i] != null)
				{
					items_last[i].Main_control.CloseWithAnimation(true);
				}
			}
			// Emptied now because this array becomes items at the next swap.
			items_last.Clear();

			if (items.Count == 0)
			{
				GetEmptyList();
			}
			else
			{
				// The backing array is passed together with Count, so only the entries filled in
				// this pass are used.
				IHudNotificationItem[] arr2 = items.Items;
				RepopulateItems(arr2, items.Count);
			}
		}
		/// <summary>
		/// Empty cycles get no row. A row is reused only if it has the same cycle reference, is not
		/// closing and is still attached to a UI. Nulling the reused slot stops it from being
		/// closed or matched twice. Otherwise a new row is created and transferred into the list.
		/// </summary>
		private void GetItem(ProblemsCycle cycle, HudProblemsItem.ProblemType problem)
		{
			if (cycle.Count() == 0) return;

			for (int i = 0; i < items_last.Count; i++)
			{
				if 
				(
					items_last[i] != null &&
					items_last[i].Cycle == cycle &&
					!items_last[i].Main_control.Closing &&
					items_last[i].Main_control.Ui != null
				)
				{
					items.Add(items_last[i]);
					items_last[i] = null;
					return;
				}
			}

			/* Create new item */
			HudProblemsItem item = new HudProblemsItem(cycle, problem);
			list.Transfer(item.Main_control);
			items.Add(item);
		}
		/// <summary>
		/// Runs one UpdateList before returning the list, so the list has rows or the empty text
		/// when first shown.
		/// </summary>
		protected override IControl GetChild()
		{
			UpdateList();
			return list;
		}

		protected override IControl GetHeaderChild()
		{
			Panel _panel = new Panel(new ContentRectangle(0, 0, 50, 30), GraphicsCollection.Panel_menu_shadow);
			_panel.horizontal_alignment = HorizontalAlignment.Left;
			_panel.vertical_alignment = VerticalAlignment.Top;
			_panel.Mouse_visible = false;

			Label _label = LabelPresets.GetDefaultCenter("");
			_label.Color = LabelPresets.Color_red;
			_panel.TransferContent(_label);

			_panel.OnUpdate += () => Update(_panel, _label);

			return _panel;
		}
		/// <summary>
		/// With zero problems, the badge fades out only from full opacity, so a fade already
		/// running is not restarted. Otherwise it sets the text and a width of the text width plus
		/// 12, so a text 10 wide gives 22 by 30. It fades in only from full transparency.
		/// </summary>
		private void Update(Panel panel, Label label)
		{
			int problems = GetProblemsCount();

			if (problems == 0)
			{
				if (panel.Opacity == 1) panel.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
				return;
			}

			label.Text = problems.CleanNumber();
			panel.Size_local = new Vector2(label.GetSizeText.X + 12, 30);

			if (panel.Opacity == 0) panel.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
		}
		private int GetProblemsCount()
		{
			return
				Main.World.Problems.Connection.Count() +
				Main.World.Problems.Station_connection.Count() +
				Main.World.Problems.People.Count() +
				Main.World.Problems.No_goods.Count() +
				Main.World.Problems.Road.Count() +
				Main.World.Problems.No_station.Count() +
				Main.World.Problems.Storage.Count() +
				Main.World.Problems.Work.Count() +
				Main.World.Problems.Happiness.Count() +
				Main.World.Problems.Efficiency.Count() +
				Main.World.Problems.Pollution.Count() +
				Main.World.Problems.Fuel.Count() +
				Main.World.Problems.Disabled_trains.Count() +
				Main.World.Problems.Trains_no_path.Count() +
				Main.World.Problems.Trains_no_route.Count() +
				Main.World.Problems.Depot_route_blocked.Count();
		}
	}
}
