/*
 * Builds one HUD notification row for a single kind of world problem. The row is a dark panel
 * holding a two-by-two grid: an icon fills the left column, a localized gold header sits at the
 * top right, and a gold "x" count sits below it. The constructor must build the panel and grid
 * first, because the icon and text steps place their controls into that grid. The text step then
 * calls Update to set the first count and width. Hovering shows a localized tooltip for the
 * problem type, and a press first moves the shared ProblemsCycle on to its next problem.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using System;
using System.Linq;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	/// <summary>
	/// Implements IHudNotificationItem, so HudProblemsUI can pass these rows as
	/// IHudNotificationItem entries and read Main_control from them.
	/// </summary>
	internal class HudProblemsItem : IHudNotificationItem
	{
		/// <summary>
		/// Selects the header, the tooltip description and the icon. Each member has its own
		/// localization key pair in GetProblemHeader and GetTooltip, while several members share an
		/// icon.
		/// </summary>
		public enum ProblemType
		{
			Connection,
			Station_connection,
			People,
			No_goods,
			Road,
			No_station,
			Storage,
			Work,
			Happiness,
			Efficiency,
			Pollution,
			Fuel,
			Disabled_trains,
			Trains_no_path,
			Trains_no_route,
			Depot_route_blocked,
		}


		/// <summary>
		/// The cycle this row counts and steps through. HudProblemsUI compares it by reference to
		/// decide whether an existing row can be reused for the next list pass.
		/// </summary>
		public ProblemsCycle Cycle { get; private set; }
		private Panel main_panel;
		private Grid grid;
		private Label count;
		private Label label_problem;
		/// <summary>
		/// Fixed at construction and read by the icon, header and tooltip lookups, including inside
		/// the mouse handlers.
		/// </summary>
		private ProblemType problem;


		public IControl Main_control => main_panel;


		public HudProblemsItem(ProblemsCycle cycle, ProblemType problem)
		{
			Cycle = cycle;
			this.problem = problem;

			GetMainControl();
			GetIcon();
			GetText();
		}


		/// <summary>
		/// Rewrites the count from the cycle on every call and widens the panel only when the
		/// header needs more than 200. For example, a header 150 wide at zoom 1 gives 150 + 32 + 70
		/// = 252, so the panel becomes 252 wide. A header 90 wide gives 192, which leaves the width
		/// unchanged. The panel never shrinks back.
		/// </summary>
		public void Update()
		{
			count.Text = "x" + Cycle.Count().CleanNumber();

			// The 70 matches the fixed icon column set in GetMainControl, and the 32 is padding
			// scaled by the label's zoom.
			float width = label_problem.GetSizeText.X + 32 * label_problem.Zoom_local + 70;

			if (width > 200)
			{
				main_panel.Size_local = new Vector2(width, main_panel.Size_local.Y);
			}
		}

		/// <summary>
		/// Static, so it needs only a type and a parent control. It titles an advanced tooltip with
		/// the generic "problem" HUD string, adds the description for the type and attaches the
		/// tooltip to the right of the parent. A value not listed in the switch keeps the initial
		/// description.
		/// </summary>
		public static void GetTooltip(ProblemType problem, IControl parent)
		{
			TooltipPreset box = Tooltips.TooltipPreset.GetAdvanced(Main.data.Localization.GetHUD("problem"));
			string description = "";

			switch (problem)
			{
				case ProblemType.Connection:
				description = Main.data.Localization.GetHUD("problem_connection_info");
				break;

				case ProblemType.Station_connection:
				description = Main.data.Localization.GetHUD("problem_station_connection_info");
				break;

				case ProblemType.People:
				description = Main.data.Localization.GetHUD("problem_people_info");
				break;

				case ProblemType.No_goods:
				description = Main.data.Localization.GetHUD("problem_no_goods_info");
				break;

				case ProblemType.Road:
				description = Main.data.Localization.GetHUD("problem_road_info");
				break;

				case ProblemType.No_station:
				description = Main.data.Localization.GetHUD("problem_no_station_info");
				break;

				case ProblemType.Storage:
				description = Main.data.Localization.GetHUD("problem_storage_info");
				break;

				case ProblemType.Work:
				description = Main.data.Localization.GetHUD("problem_work_info");
				break;

				case ProblemType.Happiness:
				description = Main.data.Localization.GetHUD("problem_happiness_info");
				break;

				case ProblemType.Efficiency:
				description = Main.data.Localization.GetHUD("problem_efficiency_info");
				break;

				case ProblemType.Pollution:
				description = Main.data.Localization.GetHUD("problem_pollution_info");
				break;

				case ProblemType.Fuel:
				description = Main.data.Localization.GetHUD("problem_fuel_info");
				break;

				case ProblemType.Disabled_trains:
				description = Main.data.Localization.GetHUD("problem_disabled_trains_info");
				break;

				case ProblemType.Trains_no_path:
				description = Main.data.Localization.GetHUD("problem_trains_no_path_info");
				break;

				case ProblemType.Trains_no_route:
				description = Main.data.Localization.GetHUD("problem_trains_no_route_info");
				break;

				case ProblemType.Depot_route_blocked:
				description = Main.data.Localization.GetHUD("problem_depot_route_blocked_info");
				break;
			}

			box.AddDescription(description);

			box.AddToControlRight(parent);
		}


		private void GetMainControl()
		{
			// The panel is 200 by 60 at x -200 and starts fully transparent.
			main_panel = new Panel(new ContentRectangle(-200, 0, 200, 60), GraphicsCollection.Panel_dark_grey);
			main_panel.horizontal_alignment = HorizontalAlignment.Left;
			main_panel.Opacity = 0;
			main_panel.Margin_local = new STVisual.Utility.FloatSpace(11, 4);
			main_panel.use_multi_texture = true;

			// Two relative columns and rows. Column 0 is then fixed at 70 so the icon keeps its
			// width while column 1 takes the rest.
			grid = new Grid(ContentRectangle.Stretched, 2, 2, SizeType.Relative);
			grid.Margin_local = new STVisual.Utility.FloatSpace(4);
			grid.SetColumn(0, SizeType.Absolute, 70);
			main_panel.TransferContent(grid);

			// The close animation changes location by (200, 0) and opacity to 0, each over 0.2,
			// and is used when HudProblemsUI closes the row.
			Animation animation = AnimationPresets.Location(new Vector2(200, 0), 0.2f);
			animation.Add(AnimationPresets.Opacity(0, 0.2f));
			main_panel.SetCloseAnimation(animation);

			main_panel.OnMouseStillTime += () =>
			{
				GetTooltip(problem, Main_control);
			};
			// The tooltip is rebuilt after advancing, so it stays visible right after a click.
			main_panel.OnMousePress += () =>
			{
				CycleProblems();
				GetTooltip(problem, Main_control);
			};
		}
		/// <summary>
		/// Advances the cycle. When the cycle is the world's pollution cycle by reference, it also
		/// switches build mode to pollution with the argument 0.
		/// </summary>
		private void CycleProblems()
		{
			Cycle.LookAtTheNextProblem();

			/* Pollution automatically gives build mode */
			if (Cycle == Main.World.Problems.Pollution)
			{
				Main.World.build_data.SetBuildMode(BuildID.Pollution, 0);
			}
		}
		private void GetIcon()
		{
			Image icon = new Image(GetIconSprite());
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.vertical_alignment = VerticalAlignment.Center;
			// Spans both rows of column 0, so the icon sits beside both the header and the count.
			grid.Transfer(icon, 0,0,1,2);
		}
		/// <summary>
		/// Connection and Station_connection share one icon, as do Happiness and Pollution.
		/// No_goods, No_station and the four train and depot types fall to the generic problems
		/// icon.
		/// </summary>
		private ISpriteUI GetIconSprite()
		{
			switch (problem)
			{
				case ProblemType.Connection:
				case ProblemType.Station_connection:
				return GraphicsCollection.Icon_problem_connection;

				case ProblemType.People:
				return GraphicsCollection.Icon_problem_people;

				case ProblemType.Road:
				return GraphicsCollection.Icon_problem_road;

				case ProblemType.Storage:
				return GraphicsCollection.Icon_problem_storage;

				case ProblemType.Work:
				return GraphicsCollection.Icon_problem_work;

				case ProblemType.Happiness:
				case ProblemType.Pollution:
				return GraphicsCollection.Icon_problem_happiness;

				case ProblemType.Efficiency:
				return GraphicsCollection.Icon_problem_efficiency;

				case ProblemType.Fuel:
				return GraphicsCollection.Icon_problem_fuel;

				default:
				return GraphicsCollection.Icon_problems;
			}
		}
		private void GetText()
		{
			label_problem = LabelPresets.GetDefault(GetProblemHeader());
			label_problem.vertical_alignment = VerticalAlignment.Center;
			label_problem.Color = LabelPresets.Color_gold;
			grid.Transfer(label_problem, 1, 0);

			// "Count" is only a placeholder; the Update call at the end of this method replaces it
			// straight away.
			count = LabelPresets.GetDefaultCenter("Count", 14f);
			count.horizontal_alignment = HorizontalAlignment.Left;
			// Dividing by the zoom keeps the margin at 8 on screen whatever the label's zoom.
			count.Margin_local = new STVisual.Utility.FloatSpace(8 / count.Zoom_local);
			count.Color = LabelPresets.Color_gold;
			grid.Transfer(count, 1, 1);

			// Update reads both labels, so it can only run after both are created here.
			Update();
		}
		/// <summary>
		/// Every type listed returns its localized header. Any other value falls through to the
		/// literal "Problem".
		/// </summary>
		private string GetProblemHeader()
		{
			switch (problem)
			{
				case ProblemType.Connection:
				return Main.data.Localization.GetHUD("problem_connection");

				case ProblemType.Station_connection:
				return Main.data.Localization.GetHUD("problem_station_connection");

				case ProblemType.People:
				return Main.data.Localization.GetHUD("problem_people");

				case ProblemType.No_goods:
				return Main.data.Localization.GetHUD("problem_no_goods");

				case ProblemType.Road:
				return Main.data.Localization.GetHUD("problem_road");

				case ProblemType.No_station:
				return Main.data.Localization.GetHUD("problem_no_station");

				case ProblemType.Storage:
				return Main.data.Localization.GetHUD("problem_storage");

				case ProblemType.Work:
				return Main.data.Localization.GetHUD("problem_work");

				case ProblemType.Happiness:
				return Main.data.Localization.GetHUD("problem_happiness");

				case ProblemType.Efficiency:
				return Main.data.Localization.GetHUD("problem_efficiency");

				case ProblemType.Pollution:
				return Main.data.Localization.GetHUD("problem_pollution");

				case ProblemType.Fuel:
				return Main.data.Localization.GetHUD("problem_fuel");

				case ProblemType.Disabled_trains:
				return Main.data.Localization.GetHUD("problem_disabled_trains");

				case ProblemType.Trains_no_path:
				return Main.data.Localization.GetHUD("problem_trains_no_path");

				case ProblemType.Trains_no_route:
				return Main.data.Localization.GetHUD("problem_trains_no_route");

				case ProblemType.Depot_route_blocked:
				return Main.data.Localization.GetHUD("problem_depot_route_blocked");
			}

			return "Problem";
		}
	}
}
