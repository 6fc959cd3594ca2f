/*
 * Builds one row of a production view for a single kind of goods: an icon, a production-rate
 * label, a stored-amount label and a vertical fill bar. One constructor serves factories. The
 * other serves destinations, which also pass the goods graph, dynamic containers and stats used to
 * extend the tooltip. The owner feeds fresh values through the two UpdateInfo overloads and
 * positions rows with Place, which fades a new row in and slides an existing one to its slot.
 * Hovering shows a tooltip built from the stored state, and in edit mode a click offers to fill or
 * clear the container.
 */
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.UIPresets.Tooltips;
using STMG.UI;
using Sweet_Transit.World.Goods;
using Goods = Sweet_Transit.World.Goods;

namespace Sweet_Transit.UIPresets.Factory;

public class ProductionGoodsUI
{
    /// <summary>
    /// Row height in pixels. It is also the full height of the fill bar and the step between rows
    /// in Place.
    /// </summary>
    public const int Height = 77;
    public const int Margin = 8;

    public GoodsEntity Entity { get; private set; }
    public IControl Main_control => main_grid;

    private Grid main_grid;
    private Grid items_grid;
    private Grid bar;
    private Label label_count;
    private Label label_production;
    private Goods.Container container;

    private int production;
    private int max_production;
    private float batch_amount;

    /// <summary>
    /// For factory
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="production"></param>
    /// <param name="container"></param>
    public ProductionGoodsUI(GoodsEntity entity, int production, Goods.Container container)
    {
        // container is set first because GetBar reads its Capacity and Amount.
        this.container = container;
        this.Entity = entity;

        // main_grid and items_grid must exist before the bar, icon and labels are placed into
        // them. With null graph data, the hover tooltip leaves out the storage details that
        // destinations add.
        GetMainControl(null, null, null);        
        GetBar();
        GetIcon();
        GetLabels();
        // The given rate is used as both the current rate and the limit, and the batch amount
        // starts at 0.
        UpdateInfo(production, production, 0);
        UpdateInfo(container);

    }

    /// <summary>
    /// For destination
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="production"></param>
    /// <param name="container"></param>
    /// <param name="graph"></param>
    /// <param name="containers"></param>
    /// <param name="stats"></param>
    public ProductionGoodsUI(GoodsEntity entity, int production, Goods.Container container, DynamicGoodsGraph graph, ContainerDynamic containers, GoodsStatsCollection stats)
    {
        this.container = container;
        this.Entity = entity;

        GetMainControl(graph, containers, stats);
        GetBar();
        GetIcon();
        GetLabels();
        UpdateInfo(production, production, 0);
        UpdateInfo(container);

    }

    public void UpdateInfo(Goods.Container container)
    {
        // Replacing the reference also points the tooltip and the fill and clear options at the
        // new container.
        this.container = container;

        label_count.Text = $"{container.Amount}/{container.Capacity}";
        // The bar height scales to the fill ratio. For example, capacity 100 with 50 stored gives
        // 77 / 100 * 50 = 38.5 pixels.
        bar.SetRow(1, SizeType.Pixel, (float)Height / container.Capacity * container.Amount);
    }
    public void UpdateInfo(int production, int max_production, float batch_amount)
    {
        // The limit and batch amount are stored on every call because the tooltip reads them when
        // it is shown. Only the rate label is skipped when the rate is unchanged.
        this.max_production = max_production;
        this.batch_amount = batch_amount;

        if (this.production == production) return;
        this.production = production;

        label_production.Text = production.CleanNumberWithPlus() + "/" + Main.data.Localization.GetGeneral("unit_minute");

    }

    public void Place(int i, int count) => Place(i, count, main_grid);
    internal static void Place(int i, int count, IControl main_control)
    {
        float half_height = -(Height / 2f);
        // Rows are centred on zero: count 3 gives -77, 0 and 77 for i = 0, 1 and 2, and count 2
        // gives -38.5 and 38.5.
        float location = half_height * (count - 1) + i * Height;

        // A fully transparent control is treated as new, so it jumps to its slot and fades in over
        // 0.2 s.
        if (main_control.Opacity == 0)
        {
            main_control.Location_local = new(0, location);
            main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
        }
        else
        {
            // Otherwise the fade runs only for the opacity still missing, for example 0.1 s when
            // starting from 0.5, while the row slides to its slot over 0.2 s.
            Animation animation = AnimationPresets.Opacity(1, (1 - main_control.Opacity) * 0.2f);
            animation.Add(AnimationPresets.Location(new(0, location), 0.2f));

            main_control.SetAnimation(animation);
        }
    }

    private void GetMainControl(DynamicGoodsGraph graph, ContainerDynamic containers, GoodsStatsCollection stats)
    {
        //main grid
        main_grid = new Grid(new ContentRectangle(0, 0, Height, Height, 1), 2, 1, SizeType.Remainder);
        main_grid.Margin_local = new FloatSpace(Margin);
        main_grid.horizontal_alignment = HorizontalAlignment.Stretch;
        main_grid.vertical_alignment = VerticalAlignment.Center;
        main_grid.mouse_pass = false;
        // Starts transparent so that Place treats the row as new and fades it in.
        main_grid.Opacity = 0;
        // Column 1 holds the fill bar beside the item panel in column 0.
        main_grid.SetColumn(1, SizeType.Absolute, 1);
        main_grid.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        
        //item main panel
        Panel item_panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper); ;
        item_panel.use_multi_texture = true;
        item_panel.Mouse_visible = false;
        main_grid.Transfer(item_panel, 0, 0, 1, 1);

        //items grid
        items_grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Remainder);
        items_grid.Margin_local = new FloatSpace(0, Margin, Margin, Margin);
        item_panel.TransferContent(items_grid);

        //events
        main_grid.OnMousePress += () => { GetOptions(main_grid); };
        // The graph arguments are captured here, so destination rows pass them to every tooltip
        // and factory rows pass nulls.
        main_grid.OnMouseStillTime += () => { GetTooltip(graph, containers, stats); };
    }

    private void GetTooltip(DynamicGoodsGraph graph, ContainerDynamic containers, GoodsStatsCollection stats)
    {
        // Nothing is built while Main.ui reports a control nested in this row.
        if (Main.ui.HasNestedControl(Main_control)) return;

        var tooltip = GoodsTooltip.Get(container.Goods);

        // GetLimit and GetBatchAmount are passed as methods, so the tooltip receives functions
        // that read the current fields rather than fixed text.
        TooltipListItem[] items = new TooltipListItem[]
        {
            new TooltipListItem(Main.data.Localization.GetFactoryUI("limit"), GetLimit),
            new TooltipListItem(Main.data.Localization.GetFactoryUI("batch_amount"), GetBatchAmount),
        };

        tooltip.AddStats(items.Length, items);
        StorageUI.AddLimit(container, tooltip);
        tooltip.as_menu = true;

        // For destinations, the tooltip is replaced by the one StorageUI.GetTooltip returns for
        // the graph data.
        if (graph is not null) tooltip = StorageUI.GetTooltip(container, graph, containers, stats, tooltip, false);

        tooltip.AddToControlRight(Main_control);
    }

    private string GetLimit()
    {
        // For example, a limit of 30 reads as 30/ followed by the localized per-minute unit.
        return $"{max_production}/{Main.data.Localization.GetGeneral("unit_minute")}";
    }
    /// <summary>
    /// 0.01 is added before formatting, which truncates to two decimals. For example, a batch
    /// amount of 1.994 is shown as 2 instead of 1.99.
    /// </summary>
    private string GetBatchAmount() => "x" + (batch_amount + 0.01f).CleanNumber();
    

    private void GetOptions(IControl parent)
    {
        // Fill and clear are offered only in edit mode.
        if (!Main.World.edit_mode) return;

        IdItem[] items = new IdItem[]
        {
            new(0, Main.data.Localization.GetGeneral("fill")),
            new(1, Main.data.Localization.GetGeneral("clear")),
        };

        // The dropdown matches the row's width and opens below it.
        Dropdown dropdown = new(new(parent.Size_local.X, 40), 10);
        dropdown.SetItems(-1, items);
        dropdown.PlaceBellow(parent);

        dropdown.On_select += OnOptionSelect;
    }
    private void OnOptionSelect(IdItem item)
    {
        // Id 0 passes the free space and any other id passes the negated amount. With 40 of 100
        // stored, fill calls Fill(60) and clear calls Fill(-40).
        if (item.id == 0)
            container.Fill(container.Free);
        else
            container.Fill(-container.Amount);
    }

    private void GetBar()
    {
        //parent grid
        bar = new Grid(new ContentRectangle(0, 0, GraphicsCollection.Panel_storage_fill.Width, 0, 1), 1, 2, SizeType.Relative);

        // The bar is as wide as the fill graphic. Row 0 takes the remaining height as the empty
        // part, and row 1 at the bottom is the filled height.
        bar.vertical_alignment = VerticalAlignment.Stretch;
        bar.SetRow(SizeType.Remainder, 1);
        bar.SetRow(1, SizeType.Pixel, (float)Height / container.Capacity * container.Amount);
        bar.Mouse_visible = false;

        main_grid.Transfer(bar, 1, 0, 1, 1);

        //unfill
        Panel _unfill = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_storage_unfill);
        _unfill.horizontal_alignment = HorizontalAlignment.Stretch;
        _unfill.vertical_alignment = VerticalAlignment.Stretch;
        bar.Transfer(_unfill, 0, 0, 1, 1);

        //fill
        Panel _fill = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_storage_fill);
        _fill.horizontal_alignment = HorizontalAlignment.Stretch;
        _fill.vertical_alignment = VerticalAlignment.Stretch;
        // The fill panel's size-change handler below refreshes both opacities on each resize,
        // including when UpdateInfo changes row 1.
        bar.Transfer(_fill, 0, 1, 1, 1);

        //event
        _fill.OnSizeChange += () => { UpdateFillOpacity(_fill, _unfill); };

    }
    private void UpdateFillOpacity(Panel fill, Panel unfill)
    {
        // An empty container hides the fill, and the unfill keeps whatever opacity it had.
        if(container.Amount == 0)
        { 
            fill.Opacity = 0;
            return;
        }

        // This uses the same height as the bar. Within 5 px of either end, the thin sliver fades
        // in linearly: 0 at 2 px and 0.6 at 5 px, so a one- or two-pixel strip is not drawn
        // solidly.
        float height = (float)Height / container.Capacity * container.Amount;
        if(height < 5)
        {
            fill.Opacity = 0.2f * (height - 2);
            unfill.Opacity = 1f;
        }
        else if(height > 72)
        {
            // Near the top, the gap above the fill is faded instead. With capacity 100 and 97
            // stored, the height is 74.69 px, so the gap is 2.31 and the unfill opacity is about
            // 0.06.
            height = Height - height;
            unfill.Opacity = 0.2f * (height - 2);
            fill.Opacity = 1f;
        }
        else
        {
            fill.Opacity = 1f;
            unfill.Opacity = 1f;
        }
    }

    private void GetIcon()
    {
        Image icon = new Image(Entity.Icon);
        icon.vertical_alignment = VerticalAlignment.Center;
        icon.Margin_local = new FloatSpace(Margin);
        icon.Zoom_local = 0.75f;
        // The icon spans both label rows and is drawn at three-quarters size.
        items_grid.Transfer(icon, 0, 0, 1, 2);
    }

    private void GetLabels()
    {
        //count
        label_count = LabelPresets.GetDefaultCenter("", 16f);
        label_count.vertical_alignment = VerticalAlignment.Center;
        label_count.horizontal_alignment = HorizontalAlignment.Right;
        label_count.Color = LabelPresets.Color_gold;
        label_count.Margin_local = new FloatSpace(Margin);
        items_grid.Transfer(label_count, 0, 1, 1, 1);

        //production
        label_production = LabelPresets.GetDefaultCenter("", 16f);
        label_production.vertical_alignment = VerticalAlignment.Center;
        label_production.horizontal_alignment = HorizontalAlignment.Right;
        label_production.Color = LabelPresets.Color_gold;
        label_production.Margin_local = new FloatSpace(Margin);
        // The production rate sits in row 0 above the stored amount in row 1, and both are
        // right-aligned in the cell they share with the icon.
        items_grid.Transfer(label_production, 0, 0, 1, 1);
    }
}
