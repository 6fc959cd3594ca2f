/*
 * Builds a square storage tile for one kind of goods: an icon and amount label over a background
 * panel, a vertical fill bar beside it, and optionally a grow or shrink arrow and a problem
 * marker. A tile is bound either to a Container or to a WagonUser's goods by id, and the Amount
 * and Capacity properties read from whichever is set, preferring the Container. The main grid must
 * exist before the panel, bar, icon and marker are transferred into it. Callers then push fresh
 * state through Update on each refresh. Static helpers build the hover tooltip with capacity,
 * history graph, protection slider and flow stats, and a context panel lists warehouse expansion
 * storage.
 */
namespace Sweet_Transit.UIPresets.Warehouse;

using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.HudInfo;
using Sweet_Transit.Entity;
using STVisual.Utility;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;

public class StorageUI
{
	const int Size = 120;
	public const int Margin = 8;
	/// <summary>
	/// Tile edge including both margins: 120 + 2 × 8 = 136 pixels.
	/// </summary>
	public const int Total_size = Size + 2 * Margin;

	public Container Container { get; private set; }
	private WagonUser user;
	private int id;

	/// <summary>
	/// The wagon constructor leaves Container null, so the wagon goods path is used only for wagon
	/// tiles.
	/// </summary>
	private int Amount
	{
		get
		{
			if (Container != null)
				return Container.Amount;
			return user.Goods.GetAmount(id);
		}
	}
	private int Capacity
	{
		get
		{
			if (Container != null)
				return Container.Capacity;
			return user.Goods.Capacity;
		}
	}

	private Grid main_control;
	public IControl Control
	{
		get => main_control;
	}
	private Image icon;
	private Label amount;
	private Image grow_icon;
	private Grid bar;
	private Image problem;

	/// <summary>
	/// Container is set before building, so Amount, Capacity and the press handler in
	/// GetMainControl can see it. The icon is transferred after the panel and sits in the same
	/// cell; production_problem adds the marker whose opacity Update toggles.
	/// </summary>
	public StorageUI(Container container, bool production_problem = false)
	{
		Container = container;

		GetMainControl();

		GetPanel();
		GetBar();

		main_control.Transfer(GetIcon(Container.Goods), 0, 0);

		if (production_problem)
			GetProblem();
	}
	/// <summary>
	/// This tile has no Container, so it gets no edit-mode menu and no problem marker. user and id
	/// are set first because GetAmount and GetBar read Amount and Capacity.
	/// </summary>
	public StorageUI(GoodsEntity entity, WagonUser user, int id)
	{
		this.user = user;
		this.id = id;

		GetMainControl();

		GetPanel();
		GetBar();

		main_control.Transfer(GetIcon(entity), 0, 0);
	}
	/// <summary>
	/// Amounts above 268435456 draw a full bar and show the infinity sign. Otherwise the bar row is
	/// Size / Capacity × Amount pixels, so 50 of 200 gives 30 pixels, and zero or negative amounts
	/// are labeled "0".
	/// </summary>
	public void Update(Container container)
	{
		Container = container;

		icon.Graphics = container.Goods.Icon;
		if (Amount > 268435456)
		{
			bar.SetRow(1, SizeType.Pixel, Size);
			amount.Text = "∞";
		}
		else
		{
			bar.SetRow(1, SizeType.Pixel, (float)Size / container.Capacity * container.Amount);
			amount.Text = container.Amount <= 0 ? "0" : HudInfoUI.GetAmount(container.Amount);
		}

		// Only tiles built with production_problem have a marker to update.
		if (problem == null)
			return;

		// The marker shows when stock is below half capacity (40 of 100 is under 50) and
		// per-minute production of these goods is below their upkeep.
		if (container.Amount < container.Capacity / 2f && Main.World.threshold.Goods_made.GetPerMinute(Container.Goods) < Main.World.upkeep.GetUpkeep(Container.Goods))
		{
			problem.Color = WorldProblemIcons.GetColor();
			problem.Opacity = 1;
		}
		else
			problem.Opacity = 0;
	}
	/// <summary>
	/// grow above 2 shows the grow arrow and below -2 the shrink arrow. Values from -2 to 2, or an
	/// empty container, hide the arrow.
	/// </summary>
	public void Update(Container container, int grow)
	{
		Update(container);

		if (grow > 2 && container.Amount > 0)
		{
			grow_icon.Graphics = GraphicsCollection.Icon_grow;
			grow_icon.Opacity = 1f;
		}
		else if (grow < -2 && container.Amount > 0)
		{
			grow_icon.Graphics = GraphicsCollection.Icon_shrink;
			grow_icon.Opacity = 1f;
		}
		else
			grow_icon.Opacity = 0f;
	}
	/// <summary>
	/// The tooltip is rebuilt on every hover pause, so it reflects the current container and stats.
	/// </summary>
	public void AddTooltip(World.DynamicGoodsGraph graph, World.Goods.ContainerDynamic containers, World.GoodsStatsCollection stats)
	{
		main_control.OnMouseStillTime += () => GetTooltips(graph, containers, stats);
	}
	private void GetMainControl()
	{
		// The grid has two columns and one row. Column 0 takes the remaining width for the panel,
		// icon and marker, and column 1 is sized by the bar. mouse_pass is off so presses stay on
		// the tile.
		main_control = new Grid(new(0, 0, Size, Size), 2, 1, SizeType.Automatic)
		{
			mouse_pass = false
		};
		main_control.SetColumn(0, SizeType.Multiplier, 1);
		main_control.Margin_local = new(4);
		main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

		// Wagon tiles have no container to fill or clear, so they get no press menu.
		if (Container == null)
			return;

		main_control.OnMousePress += () => GetOptions(main_control);
	}
	private void GetTooltips(World.DynamicGoodsGraph graph, World.Goods.ContainerDynamic containers, World.GoodsStatsCollection stats)
	{
		// limit is true, so the slider is included. A null result means no tooltip is shown.
		var _tooltip = GetTooltip(Container, graph, containers, stats, null, true);
		_tooltip?.AddToControlRight(main_control);
	}
	/// <summary>
	/// Finds the container's index in containers by == and reads graph at that same index, so both
	/// must list containers in the same order. A count mismatch or a miss returns the passed
	/// tooltip untouched, which may be null. Otherwise capacity, the optional limit slider, a graph
	/// scaled to capacity and optional stats are attached in that order.
	/// </summary>
	public static TooltipPreset GetTooltip(World.Goods.Container container, World.DynamicGoodsGraph graph, World.Goods.ContainerDynamic containers, World.GoodsStatsCollection stats, TooltipPreset tooltip = null, bool limit = false)
	{
		if (graph.Count != containers.Containers.Length)
			return tooltip;

		ValueHistory<int>.Interval _interval = null;
		for (int i = 0; i < containers.Containers.Length; i++)
		{
			if (containers.Containers[i] == container)
			{
				_interval = graph[i];
				break;
			}
		}

		if (_interval == null)
			return tooltip;

		tooltip ??= GoodsTooltip.Get(container.Goods);
		GoodsTooltip.AttachCapacity(tooltip, () => container.Amount, () => container.Capacity);

		if (limit)
		{
			AddLimit(container, tooltip);
			tooltip.as_menu = true;
		}

		GoodsTooltip.AttachGraph(tooltip, new GraphValueList<int>(_interval, container.Capacity));

		if (stats != null)
		{
			var _stats = stats.Get(container.Goods);
			AddTooltipStats(container, _stats, _interval, tooltip);
		}
		return tooltip;
	}
	/// <summary>
	/// The slider runs from 0 to the container's capacity and reads and writes container.minimum
	/// directly. Hovering the panel shows the explanatory text below it.
	/// </summary>
	public static void AddLimit(Container container, TooltipPreset tooltip)
	{
		Panel _panel = new(new(0, 0, 200, 50), GraphicsCollection.Panel_paper);

		Grid _grid = new(ContentRectangle.Stretched, 2, 1, SizeType.Multiplier);
		_grid.SetColumn(0, SizeType.Automatic, 1);
		_panel.use_multi_texture = true;
		_panel.TransferContent(_grid);

		Grid g = SliderPresets.GetHorizontalWithText(0, container.Capacity, () => container.minimum, (int value) => container.minimum = value);
		g.SetColumn(1, SizeType.Multiplier, 0.4f);
		g.Margin_local = new(0, 0, 16, 0);
		_grid.Transfer(g, 1, 0);

		var _prot = LabelPresets.GetDefault(Main.data.Localization.GetGeneral("protect"), 16);
		_prot.Margin_local = new(16);
		_prot.vertical_alignment = VerticalAlignment.Middle;
		_prot.Color = LabelPresets.Color_gold;
		_grid.Transfer(_prot, 0, 0);

		_panel.OnMouseStillTime += () => GetProtectTooltip(_panel);

		tooltip.AddControl(_panel);
	}
	private static void GetProtectTooltip(IControl parent)
	{
		TooltipPreset.AttachSimpleBellow(parent, Main.data.Localization.GetGeneral("protect_info"));
	}
	/// <summary>
	/// Calculate is hooked to the tooltip's update, so the figures are recomputed while it is open.
	/// Upkeep and exports are negated so that outflow reads negative; for example, upkeep 12 shows
	/// -12.
	/// </summary>
	private static void AddTooltipStats(World.Goods.Container container, World.GoodsStats stats, ValueHistory<int>.Interval history, TooltipPreset tooltip)
	{
		tooltip.Main_control.OnUpdate += stats.Calculate;

		tooltip.AddStats(4, new TooltipListItem[] {
			new(Main.data.Localization.GetBuildMode("production_change"), () => ((int)stats.Production).CleanNumberWithPlus(), true),
			new(Main.data.Localization.GetGeneral("imports"), () => stats.GetImports().CleanNumberWithPlus(), true),
			new(Main.data.Localization.GetBuildMode("consumption_change"), () => ((int)-stats.Upkeep).CleanNumberWithPlus(), true),
			new(Main.data.Localization.GetGeneral("exports"), () => (-stats.GetExports()).CleanNumberWithPlus(), true)
		});
		tooltip.AddStats(1, new TooltipListItem[] { new(Main.data.Localization.GetGeneral("balance"), () => stats.GetBalance().CleanNumberWithPlus(), true) });
	}
	/// <summary>
	/// Existing nested controls of the tile are removed first, so repeated presses do not stack
	/// dropdowns.
	/// </summary>
	private void GetOptions(IControl parent)
	{
		if (!Main.World.edit_mode)
			return;

		Main.ui.RemoveNestedControlsByParent(parent);

		IdItem[] _options = new IdItem[] { new(0, Main.data.Localization.GetGeneral("fill")), new(1, Main.data.Localization.GetGeneral("clear")) };
		SmartTools.Dropdown dropdown = new(new(parent.Size_local.X, 40), 10);
		dropdown.SetItems(-1, _options);
		dropdown.PlaceBellow(parent);
		dropdown.On_select += OnOptionSelect;
	}
	/// <summary>
	/// Id 0 fills by the free space, reaching capacity. Any other id fills by minus the amount,
	/// emptying the container.
	/// </summary>
	private void OnOptionSelect(IdItem item)
	{
		if (item.id == 0)
			Container.Fill(Container.Free);
		else
			Container.Fill(-Container.Amount);
	}
	/// <summary>
	/// The collection lets the label and grow icon align to the panel's corners independently.
	/// </summary>
	private void GetPanel()
	{
		Panel _background = new(ContentRectangle.Zero, GraphicsCollection.Panel_storage) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch, Mouse_visible = false };
		_background.use_multi_texture = true;
		main_control.Transfer(_background, 0, 0);

		ControlCollection _collection = new(ContentRectangle.Zero) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
		_background.TransferContent(_collection);
		_collection.Transfer(GetAmount());
		_collection.Transfer(GetGrowIcon());
	}
	private IControl GetIcon(GoodsEntity entity)
	{
		icon = new(entity.Icon)
		{
			Location_local = new(0, -10),
			horizontal_alignment = HorizontalAlignment.Middle
		};
		return icon;
	}
	private IControl GetAmount()
	{
		amount = LabelPresets.GetDefault(Amount.ToString(), 16);
		amount.vertical_alignment = VerticalAlignment.Bottom;
		amount.Margin_local = new(8);
		amount.Color = LabelPresets.Color_gold;
		return amount;
	}
	private IControl GetGrowIcon()
	{
		grow_icon = new(GraphicsCollection.Icon_grow) { horizontal_alignment = HorizontalAlignment.Right, vertical_alignment = VerticalAlignment.Bottom };
		grow_icon.Margin_local = new(8);
		return grow_icon;
	}
	private void GetBar()
	{
		bar = new(new(0, 0, GraphicsCollection.Panel_storage_fill.Width, 0), 1, 2, SizeType.Automatic) { vertical_alignment = VerticalAlignment.Stretch };
		// Sets the row sizing first, and row 1 is then overridden with the fill height in pixels,
		// leaving row 0 as the unfilled remainder.
		bar.SetRow(SizeType.Multiplier, Capacity);
		bar.SetRow(1, SizeType.Pixel, (float)Size / Capacity * Amount);
		bar.Mouse_visible = false;
		main_control.Transfer(bar, 1, 0);

		Panel _unfill = new(ContentRectangle.Zero, GraphicsCollection.Panel_storage_unfill) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
		bar.Transfer(_unfill, 0, 0);
		Panel _fill = new(ContentRectangle.Zero, GraphicsCollection.Panel_storage_fill) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
		bar.Transfer(_fill, 0, 1);

		// Runs whenever the fill row is resized, which Update triggers through SetRow.
		_fill.OnSizeChange += () => UpdateFillOpacity(_fill, _unfill);
	}
	/// <summary>
	/// Fades a bar part that is only a few pixels tall, with h = Size / Capacity × Amount. Below 5,
	/// fill opacity is 0.2 × (h − 2), so h = 3 gives 0.2. Above 115, the same formula applies to
	/// the unfilled height 120 − h, so h = 118 gives 0.
	/// </summary>
	private void UpdateFillOpacity(Panel fill, Panel unfill)
	{
		if (Amount == 0)
		{
			fill.Opacity = 0;
			return;
		}

		float _inverse = (float)Size / Capacity * Amount;
		if (_inverse < 5)
		{
			fill.Opacity = 0.2f * (_inverse - 2);
			unfill.Opacity = 1;
		}
		else if (_inverse > 115)
		{
			_inverse = Size - _inverse;
			unfill.Opacity = 0.2f * (_inverse - 2);
			fill.Opacity = 1;
		}
		else
		{
			fill.Opacity = 1;
			unfill.Opacity = 1;
		}
	}
	private void GetProblem()
	{
		problem = new(GraphicsCollection.Icon_problems);
		problem.horizontal_alignment = HorizontalAlignment.Middle;
		problem.vertical_alignment = VerticalAlignment.Bottom;
		// Shifted 20 pixels right of centre at the bottom of column 0.
		problem.Location_local = 20f * Vector2.UnitX;
		main_control.Transfer(problem, 0, 0);
	}
}
internal class WarehouseExpansionContext : ContextTemplate
{
	World.User.WarehouseExpansionUser user;
	public WarehouseExpansionContext(World.User.WarehouseExpansionUser user)
	{
		this.user = user;
		Construct(user.entity.Translated_name, user.entity, 1);
	}
	protected override IControl GetBody()
	{
		ContextList _list = new();
		var _entity = (WarehouseExpansionEntity)user.entity;
		// Casts the entity to WarehouseExpansionEntity, so any other entity type throws here.
		WarehouseExpansionTooltip.GetStorage(_list, _entity.Upgrades, LabelPresets.Color_gold, Main.World.Limitations.ST_storage_warehouse);

		return _list.GetControl();
	}
}
