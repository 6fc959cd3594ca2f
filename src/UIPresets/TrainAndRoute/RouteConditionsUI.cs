/*
 * Builds the list of wait conditions for one route node: a row per condition, an and/or toggle
 * between each pair of neighbouring rows, and an "add condition" button below them. The
 * constructor builds the outer control, then the rows and toggles, then the add button, and lays
 * them out without notifying the parent. Adding, removing, reordering or toggling writes the
 * change into the TrainRouteNode and then calls TrainUI.ChangeWaitConditions with RoutesUI.Route
 * and the parent's Id. Relocate stacks the rows and reports the resulting height to the parent.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.World.TrainData;
using Animation = STMG.UI.Animation;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

public class RouteConditionsUI
{
    private RouteDestinationUI parent;
    private ControlCollection main_control, items_collection;
    /// <summary>
    /// When rows exist there are Items.Count - 1 toggles, and and_or[i] sits between Items[i] and
    /// Items[i + 1]. Its value belongs to Items[i].Condition.Is_and.
    /// </summary>
    private GrowArray<RouteAndOrUI> and_or;
    public TrainRouteNode Node { get; private set; }
    /// <summary>
    /// Index into Items of the row being dragged, or -1 when no drag is in progress.
    /// </summary>
    private int dragging = -1;
    private ControlContainer container_add;
    public GrowArray<RouteConditionUI> Items { get; private set; }

    private float height = 0;
    /// <summary>
    /// Reports zero for Pass nodes, matching the collapsed control that GetMainControl creates for
    /// them.
    /// </summary>
    public float Height => Node.Destination_action==TrainRouteNode.Action.Pass ? 0 : height;
    public IControl Main_control => main_control;
    /// <summary>
    /// Both properties test zoom, so during an Enable or Disable animation, with zoom between 0 and
    /// 1, both are true.
    /// </summary>
    public bool Enabled => main_control.Zoom_local>0;
    public bool Disabled => main_control.Zoom_local<1;
    public int Dragging_id => dragging;
    public ScrollPresets Scroll => parent.Scroll;

    public RouteConditionsUI(TrainRouteNode node, RouteDestinationUI parent)
    {
        this.parent = parent;
        Node = node;
        GetMainControl();
        GetConditions();
        GetAddCondition();
        Relocate( false );
    }

    public void Enable()
    {
        Animation animation = AnimationPresets.Opacity(1, 0.2f);
        animation.Add( AnimationPresets.Zoom(1,0.2f) );
        main_control.SetAnimation( animation );
    }

    public void Disable()
    {
        Animation animation = AnimationPresets.Opacity(0, 0.2f);
        animation.Add( AnimationPresets.Zoom(0,0.2f) );
        main_control.SetAnimation( animation );
    }

    /// <summary>
    /// Rows are placed 50 apart and each toggle halfway below its row. With three rows they sit at
    /// y 0, 50 and 100, the toggles at 25 and 75, and the add button at 155, giving a total height
    /// of 200.
    /// </summary>
    public void Relocate(bool invalidate_parent=true)
    {
        float height = 0;
        ContentRectangle rect;
        for (int i = 0; i < Items.Count; i++)
        {
            rect = Items[i].Main_control.GetRectangle();
            rect.local.y = height;
            SetAnimation( Items[i].Main_control, rect );
            if (i<and_or.Count)
            {
                rect = and_or[i].Main_control.GetRectangle();
                rect.local.y = height+25;
                SetAnimation( and_or[i].Main_control, rect );
                // Layout also copies each toggle's value into the condition at the same index, so
                // after any reorder the toggles keep their positions and decide Is_and.
                Items[i].Condition.Is_and = and_or[i].And;
            }
            height += 50;
        }
        rect = container_add.GetRectangle();
        rect.local.y = height+5;
        SetAnimation( container_add, rect );
        this.height = height+50;
        rect = main_control.GetRectangle();
        rect.local.height = this.height;
        main_control.SetAnimation( AnimationPresets.Bounds(rect) );
        if (invalidate_parent)
            parent.InvalidateHeight();
    }

    /// <summary>
    /// The index of the toggle is also the index of the condition it controls. A toggle not found
    /// in the list changes nothing.
    /// </summary>
    internal void SetAnd(RouteAndOrUI value)
    {
        for (var i = 0; i < and_or.Count; i++)
            if (and_or[i] == value)
            {
                Items[i].Condition.Is_and = value.And;
                TrainUI.ChangeWaitConditions( RoutesUI.Route, parent.Id );
                return;
            }
    }

    public void RemoveCondition(RouteConditionUI condition)
    {
        for( var i=0; i<Items.Count; i++ )
            if (Items[i]==condition)
            {
                // The toggle below the removed row goes with it. The last row has none, so for
                // that row the toggle above is removed instead. With rows A, B, C and toggles t0,
                // t1, removing A drops t0 and leaves t1 between B and C, while removing C drops
                // t1.
                if (i<and_or.Count)
                {
                    and_or[i].Main_control.CloseWithAnimation( true );
                    and_or.RemoveAt( i );
                }
                else if (i==and_or.Count && i!=0)
                {
                    and_or[i-1].Main_control.CloseWithAnimation(true);
                    and_or.RemoveAt(i - 1);
                }
                Items[i].Main_control.CloseWithAnimation(true);
                Items.RemoveAt( i );
                Relocate(true);
                Node.RemoveCondition( condition.Condition );
                TrainUI.ChangeWaitConditions( RoutesUI.Route, parent.Id );
                return;
            }
    }

    public void BeginDrag(RouteConditionUI id)
    {
        // Find gives the row's index. MoveToTop draws the dragged row above the other rows in
        // items_collection.
        dragging = Items.Find( other => id==other );
        items_collection.MoveToTop( Items[dragging].Main_control );
    }

    public void EndDrag()
    {
        if (dragging == -1) return;
        dragging = -1;
        Relocate();
    }

    public void DragSwap(int id)
    {
        if (dragging == -1) return;
        // The dragged row swaps places with the row at id, and dragging follows it to the new
        // index. The toggles are not swapped, so Relocate writes their values onto whichever
        // conditions now sit at each index.
        var drag = Items[id];
        Items[id] = Items[dragging];
        Items[dragging] = drag;
        dragging = id;
        Relocate();

        // The node receives the full condition list in the new display order.
        ITrainRouteCondition[] conditions = new ITrainRouteCondition[Items.Count];
        for (int i = 0; i < conditions.Length; i++)
            conditions[i] = Items[i].Condition;
        Node.SetConditions( conditions );
        TrainUI.ChangeWaitConditions( RoutesUI.Route, parent.Id );
    }

    private void SetAnimation(IControl control, ContentRectangle rect)
    {
        // A control still at zero opacity, such as a new row or the add button on first layout,
        // jumps into place and fades in instead of sliding from its initial rectangle.
        if (control.Opacity == 0)
        {
            control.SetRectangle(rect, true);
            control.SetAnimation( AnimationPresets.Opacity(1,0.2f) );
        }
        else
        {
            control.SetAnimation( AnimationPresets.Bounds(rect) );
        }
    }

    private void GetMainControl()
    {
        main_control = new ControlCollection(new ContentRectangle(0,0,0,50));
        main_control.horizontal_alignment = HorizontalAlignment.Stretch;
        // Pass nodes start collapsed, and Enable expands them later.
        if (Node.Destination_action==TrainRouteNode.Action.Pass)
        {
            main_control.Zoom_local = 0;
            main_control.Opacity = 0;
        }
        Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
        panel.use_multi_texture = true;
        panel.Mouse_visible = false;
        main_control.Transfer(panel);
        // Rows live in their own collection so that MoveToTop only reorders rows, while the
        // toggles and the add button go straight into main_control.
        items_collection = new(ContentRectangle.Stretched);
        main_control.Transfer(items_collection);
    }

    private void GetConditions()
    {
        // When the node has no conditions, room for four is reserved. The toggle array's capacity
        // matches the rows' backing array.
        Items = new(Node.Conditions.Length==0 ? 4 : Node.Conditions.Length);
        and_or = new(Items.Items.Length);
        for (int i = 0; i < Node.Conditions.Length; i++)
        {
            Items.Add( new RouteConditionUI(Node.Conditions[i], this));
            items_collection.Transfer( Items[i].Main_control );
        }
        // Toggles are made only between rows, so the last condition's Is_and has no toggle.
        for (int i = 0; i<Items.Count-1; i++)
        {
            and_or.Add( new RouteAndOrUI(Items[i].Condition.Is_and, this) );
            main_control.Transfer( and_or[i].Main_control );
        }
    }

    private void GetAddCondition()
    {
        container_add = new(new(0,0,0,40));
        container_add.mouse_pass = false;
        container_add.horizontal_alignment = HorizontalAlignment.Stretch;
        // Starting at zero opacity makes the first Relocate place the button directly and fade it
        // in.
        container_add.Opacity = 0;
        container_add.button = MouseButton.none;
        container_add.SetTag(8);
        main_control.Transfer( container_add );
        Label _label_add = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("add_condition"));
        _label_add.Color = LabelPresets.Color_gold;
        container_add.TransferContent( _label_add );
        container_add.OnMouseEnter += () =>
        {
            Sweet_Transit.GameData.Defaults.sound_menu_enter.PlayUI();
            _label_add.SetAnimation( AnimationPresets.Zoom(0.9444444f,0.1f) );
        };
        container_add.OnMouseLeave += () =>
        {
            _label_add.SetAnimation( AnimationPresets.Zoom(0.8333333f,0.1f));
        };
        container_add.OnMouseRelease += () =>
        {
            _label_add.SetAnimation( AnimationPresets.Zoom(0.9444444f,0.1f));
        };
        container_add.OnMousePress += () =>
        {
            if (container_add.Ui.Mouse.Button == MouseButton.right)
                return;
            Sweet_Transit.GameData.Defaults.sound_menu_press.PlayUI();
            OpenAddCondition(_label_add);
            _label_add.SetAnimation( AnimationPresets.Zoom(0.8333333f,0.1f));
        };
        container_add.OnMouseHold += () =>
        {
            if (container_add.Ui.Mouse.Button == MouseButton.right)
                Scroll.ScrollVerticalWithMouseObject();
        };
        container_add.OnMouseWheel += Scroll.ScrollVerticalWithWheel;
    }

    private void OpenAddCondition(IControl parent)
    {
        // The ids here are the cases handled in OnAddConditionSelect, and the list order on screen
        // differs from the id order.
        IdItem[] items = {
            new (5, Main.data.Localization.GetTrainUI("condition_complete")),
            new (0, Main.data.Localization.GetTrainUI("condition_wait_select")),
            new (9, Main.data.Localization.GetTrainUI("condition_wait_until_select")),
            new (1, Main.data.Localization.GetTrainUI("condition_cargo_full")),
            new (2, Main.data.Localization.GetTrainUI("condition_cargo_empty")),
            new (3, Main.data.Localization.GetTrainUI("condition_passengers_full")),
            new (4, Main.data.Localization.GetTrainUI("condition_passengers_empty")),
            new (6, Main.data.Localization.GetTrainUI("condition_fuel_full")),
            new (7, Main.data.Localization.GetTrainUI("condition_rested_full")),
            new (8, Main.data.Localization.GetTrainUI("condition_tired_full")),
        };
        SmartTools.Dropdown dropdown = new(new(parent.Size_local.X, 45), 10);
        dropdown.SetItems( -1,items );
        dropdown.PlaceBellow( parent );
        dropdown.On_select += OnAddConditionSelect;
    }

    private void OnAddConditionSelect(IdItem item)
    {
        ITrainRouteCondition condition = null;
        switch (item.id)
        {
            case 0: condition = new WaitCondition(20); break;
            case 1: condition = new CargoCondition(1, false); break;
            case 2: condition = new CargoCondition(0, less:true); break;
            case 3: condition = new PassengersCondition(1, false); break;
            case 4: condition = new PassengersCondition(0, less:true); break;
            case 5: condition = new CompleteCondition(); break;
            case 6: condition = new FuelCondition(1, false); break;
            case 7: condition = new RestedCondition(1, false); break;
            case 8: condition = new RestedCondition(0, less:true); break;
            case 9: condition = new WaitUntilCondition(0.5f); break;
        }
        // An id without a case leaves the node and the rows unchanged.
        if (condition==null)
            return;
        Node.AddCondition(condition);
        Items.Add( new(condition, this) );
        items_collection.Transfer( Items.Last.Main_control );
        // A second or later row needs a toggle between it and the previous last row. This toggle
        // takes the new condition's Is_and, and Relocate then copies that value into the previous
        // last condition.
        if (Items.Count>1)
        {
            and_or.Add( new(condition.Is_and, this) );
            main_control.Transfer(and_or.Last.Main_control);
        }
        TrainUI.ChangeWaitConditions( RoutesUI.Route, parent.Id);
        Relocate();
    }
}
