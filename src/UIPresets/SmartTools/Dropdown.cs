/*
 * Provides a dropdown list. The caller constructs it with a width and a row height, fills it once
 * with SetItems, can add a search row and sort, then attaches it next to a control with one of the
 * Place methods. Each item becomes a button in a scrolled collection whose visible height is
 * capped at max_items rows, and one shared outline image follows the hovered row. Pressing a row
 * other than the current one raises On_select, and the list then closes through the UI's
 * nested-control removal unless close_on_select is false. Searching hides rows that don't match
 * and repacks the rest, and UpdateScroll keeps the scroll bar in step with the remaining count.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using STMG.UI;
using Ui = STMG.UI;

namespace Sweet_Transit.UIPresets.SmartTools;

public class Dropdown
{
    public Ui.Control.IControl Main_control => main_stack;

    Ui.Control.Stack main_stack;

    /// <summary>
    /// Height of one row; it is also the wheel scroll step and the height of the search row.
    /// </summary>
    float item_height;
    /// <summary>
    /// Number of rows shown before the list scrolls.
    /// </summary>
    int max_items;

    /// <summary>
    /// Id of the selected item. Its row gets an outline and no hover highlight, and pressing it
    /// raises no On_select.
    /// </summary>
    int current;
    Ui.Utility.IdItem[] items;

    ScrollPresets items_scroll;
    Ui.Control.Panel items_container;
    Ui.Control.ControlCollection items_collection;

    Ui.Control.Image item_selection;

    Ui.Control.TextBlock search;

    /// <summary>
    /// Number of rows currently shown: every item, or the matches after a search. UpdateScroll
    /// sizes the scroll bar from it.
    /// </summary>
    int item_count;

    public bool close_on_select = true;

    public event Action<Ui.Utility.IdItem> On_select;
    public event Action On_close;

    public Dropdown(Vector2 size, int max_items = 10)
    {
        GetMainControl();

        // Only the width is taken from size; AddItem later widens the stack to fit its widest row.
        main_stack.Size_local = new Vector2(size.X, 0);
        item_height = size.Y;
        this.max_items = max_items;
    }


    public void SetItems(int current, params Ui.Utility.IdItem[] items)
    {
        // Items can be set only once and later calls are ignored, because the rows are built here
        // and never rebuilt.
        if (this.items != null)
            return;

        this.current = current;
        item_count = items.Length;

        this.items = items;
        PopulateItems();
    }

    public void AddSearch()
        => GetSearch();


    public void Sort(Func<Ui.Utility.IdItem, Ui.Utility.IdItem, bool> smaller)
    {
        // Only row positions change: each control moves to its new index times the row height.
        // Call this after SetItems, since items is used directly.
        QuickSort.Sort(items, 0, items.Length - 1, smaller);

        for (int a = 0; a < items.Length; a++)
            items[a].control.Location_local = new Vector2(0, item_height * a);
    }

    public void PlaceBellow(Ui.Control.IControl parent, Ui.Control.IControl position_parent = null)
    {
        // The list is positioned against the control it is nested under unless a separate anchor
        // is given.
        if (position_parent == null)
            position_parent = parent;

        // Clearing the size handlers first stops repeated placement from stacking up old
        // repositioning handlers.
        main_stack.OnSizeChange.Clear();
        // The list moves into the tooltip layer and is registered as nested under parent. It is
        // placed now and again whenever its size changes.
        Main.ui_tooltip.Transfer(main_stack);
        Main.ui.AddNestedControl(main_stack, parent);

        PlaceBellowAction(position_parent);
        main_stack.OnSizeChange += delegate
        {
            PlaceBellowAction(position_parent);
        };
    }

    /// <summary>
    /// Same steps as PlaceBellow; only the placement helper differs.
    /// </summary>
    public void PlaceRight(Ui.Control.IControl parent, Ui.Control.IControl position_parent = null)
    {
        if (position_parent == null)
            position_parent = parent;

        main_stack.OnSizeChange.Clear();
        Main.ui_tooltip.Transfer(main_stack);
        Main.ui.AddNestedControl(main_stack, parent);

        PlaceRightAction(position_parent);
        main_stack.OnSizeChange += delegate
        {
            PlaceRightAction(position_parent);
        };
    }

    /// <summary>
    /// Same steps as PlaceBellow; only the placement helper differs.
    /// </summary>
    public void PlaceLeft(Ui.Control.IControl parent, Ui.Control.IControl position_parent = null)
    {
        if (position_parent == null)
            position_parent = parent;

        main_stack.OnSizeChange.Clear();
        Main.ui_tooltip.Transfer(main_stack);
        Main.ui.AddNestedControl(main_stack, parent);

        PlaceLeftAction(position_parent);
        main_stack.OnSizeChange += delegate
        {
            PlaceLeftAction(position_parent);
        };
    }

    /// <summary>
    /// Same steps as PlaceBellow; only the placement helper differs.
    /// </summary>
    public void PlaceAbove(Ui.Control.IControl parent, Ui.Control.IControl position_parent = null)
    {
        if (position_parent == null)
            position_parent = parent;

        main_stack.OnSizeChange.Clear();
        Main.ui_tooltip.Transfer(main_stack);
        Main.ui.AddNestedControl(main_stack, parent);

        PlaceAboveAction(position_parent);
        main_stack.OnSizeChange += delegate
        {
            PlaceAboveAction(position_parent);
        };
    }



    void GetMainControl()
    {
        main_stack = new(Ui.Control.ContentRectangle.Zero);
        main_stack.Absolute_position = true;
        main_stack.Content_direction = Ui.Control.Stack.Direction.Vertical;

        // Forwards the stack's close to On_close, so listeners hear of it however the list was
        // closed.
        main_stack.OnClose += delegate
        {
            On_close?.Invoke();
        };
    }

    void PlaceBellowAction(Ui.Control.IControl parent)
    {
        Ui.Utility.ControlPlacement.MoveBellowMiddleControl(parent, main_stack);
        // Clamped to the back-buffer size so the list stays on screen after being moved next to
        // the anchor.
        Ui.Utility.ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);

        main_stack.TryUpdateSize();
    }

    void PlaceLeftAction(Ui.Control.IControl parent)
    {
        Ui.Utility.ControlPlacement.MoveLeftControl(parent, main_stack);
        Ui.Utility.ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);

        main_stack.TryUpdateSize();
    }

    void PlaceRightAction(Ui.Control.IControl parent)
    {
        Ui.Utility.ControlPlacement.MoveRightControl(parent, main_stack);
        Ui.Utility.ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);

        main_stack.TryUpdateSize();
    }

    void PlaceAboveAction(Ui.Control.IControl parent)
    {
        Ui.Utility.ControlPlacement.MoveAboveMiddleControl(parent, main_stack);
        Ui.Utility.ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);

        main_stack.TryUpdateSize();
    }



    void PopulateItems()
    {
        items_container = new(GraphicsCollection.Panel_dark_grey)
        {
            horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch,
            use_multi_texture = true,
            Use_scissors = true
        };
        main_stack.Transfer(items_container);

        // Visible height is min(items, max_items) rows: 3 rows of 20 give 60, and 25 rows with a
        // maximum of 10 give 200.
        if (items.Length < max_items)
            items_container.Size_local = new Vector2(0, item_height * items.Length);
        else
            items_container.Size_local = new Vector2(0, item_height * max_items);

        // The collection holds every row at full height, and the container's scissors clip it to
        // the visible height.
        items_collection = new(Ui.Control.ContentRectangle.Zero)
        {
            horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch,
            Size_local = new Vector2(0, item_height * items.Length)
        };

        items_scroll = ScrollPresets.GetBasicVertical();
        // One wheel step scrolls exactly one row.
        items_scroll.wheel_scroll_sensitivity = item_height;
        items_scroll.SetContent(items_collection);

        items_container.TransferContent(items_scroll.Main_control);
        // Scroll limits are recomputed whenever the visible height changes, including the resizes
        // in UpdateSearch.
        items_container.OnSizeChange += UpdateScroll;

        for (int a = 0; a < items.Length; a++)
            AddItem(a);

        var shadow = new Ui.Control.Image(GraphicsCollection.Panel_shadow);
        shadow.horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch;
        shadow.vertical_alignment = Ui.Control.VerticalAlignment.Stretch;
        shadow.Margin_local = new FloatSpace(1, 0, 1, 1);
        items_collection.Transfer(shadow);


        // The hover outline is a single image shared by all rows. It stays hidden until a row is
        // entered and is then moved to that row's Y.
        item_selection = new(new Ui.Control.ContentRectangle(0, 0, 0, item_height, 1), GraphicsCollection.Panel_outline);
        item_selection.horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch;
        item_selection.Opacity = 0;
        items_collection.Transfer(item_selection);

        main_stack.TryUpdateSize();
    }

    void UpdateScroll()
    {
        // The scroll bar shows only when more rows are counted than fit. Thumb size is the visible
        // fraction times the visible height times zoom: 20 rows of 30 with 5 visible give
        // 5/20*5*30 = 37.5, raised to 50 because 20*30 is at least 50. The maximum scroll is
        // (20-5)*30 = 450.
        if (max_items < item_count)
        {
            float scroll_size = (float)max_items / item_count * max_items * item_height * items_scroll.Main_control.Zoom_local;
            if (scroll_size < 50 && item_count * item_height >= 50)
                scroll_size = 50;

            items_scroll.SetVerticalScrollSize((int)scroll_size);
            items_scroll.SetVerticalMaxScroll((int)((item_count - max_items) * item_height));
            items_scroll.ShowScroll();

            // If filtering left the collection scrolled past the new end, it animates back to the
            // last valid offset.
            float max_scroll = -(item_count - max_items) * item_height;
            if (items_collection.Location_local.Y < max_scroll)
                items_collection.SetAnimation(AnimationPresets.Location(new Vector2(0, max_scroll), 0.1f));
        }
        else
        {
            items_scroll.SetVerticalMaxScroll(0);
            items_scroll.HideScroll();
            // When everything fits, the collection animates back to the top.
            items_collection.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
        }
    }

    void AddItem(int id)
    {
        // Each row button sits at its index times the row height within the collection.
        var _option = new Ui.Control.Button(new Ui.Control.ContentRectangle(0, item_height * id, 0, item_height, 1), GraphicsCollection.Panel_dropdown);
        _option.button = MouseButton.Left | MouseButton.Right;
        _option.horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch;
        _option.button_press_on_release = false;
        _option.use_multi_texture = true;
        items_collection.Transfer(_option);

        var _item = items[id];

        // A caller-supplied control is used as it is and may widen the whole list. Otherwise a
        // label is built from the item's name and colour, with gold as the default.
        if (_item.control != null)
        {
            _option.TransferContent(_item.control);
            if (_item.control.Size_local.X > main_stack.Size_local.X)
                main_stack.Size_local = new Vector2(_item.control.Size_local.X, 0);
        }
        else
        {
            var label = LabelPresets.GetDefaultCenter(_item.name, 16);
            label.Color = _item.color ?? LabelPresets.Color_gold;

            // The current item's label is layered over an outline image so it stays marked.
            if (_item.id == current)
            {
                var cc = new Ui.Control.ControlCollection(Ui.Control.ContentRectangle.Stretched);
                _option.TransferContent(cc);

                var selected = new Ui.Control.Image(Ui.Control.ContentRectangle.Stretched, GraphicsCollection.Panel_outline);
                cc.Transfer(selected);

                cc.Transfer(label);
            }
            else
            {
                _option.TransferContent(label);
            }

            // Widens the list to the label's text width plus 40 and never narrows it.
            float length_wanted = label.GetSizeText.X + 40;
            if (length_wanted > main_stack.Size_local.X)
                main_stack.Size_local = new Vector2(length_wanted, 0);
        }

        _item.control = _option;

        _option.OnButtonPress += delegate
        {
            // Right presses reach this handler too but do nothing; only the left button selects.
            if (_option.Ui == null || _option.Ui.Mouse.Button != MouseButton.Left)
                return;

            GameData.Defaults.sound_button_press.PlayUI();

            if (_item.id != current)
                On_select?.Invoke(_item);

            // Removes the nested UI from the list down, but not while the list itself has a nested
            // child open.
            if (!Main.ui.NestedHasChild(main_stack) && close_on_select)
                Main.ui.RemoveNestedControls(main_stack);
        };

        _option.OnMouseEnter += delegate
        {
            if (_item.id == current)
                return;

            GameData.Defaults.sound_button_enter.PlayUI();
            item_selection.Opacity = 1;
            item_selection.Location_local = new Vector2(0, _option.Location_local.Y);
        };

        // Wheel and hold on a row are forwarded to the scroll, so scrolling also works with the
        // cursor over a button.
        _option.OnMouseWheel += items_scroll.ScrollVerticalWithWheel;
        _option.OnMouseHold += items_scroll.ScrollVerticalWithMouseObject;

        _option.OnMouseLeave += delegate
        {
            if (_item.id == current)
                return;

            item_selection.Opacity = 0;
        };

        if (_item.tooltip != null)
            _option.OnMouseStillTime += delegate
            {
                _item.tooltip(_option);
            };
    }

    void GetSearch()
    {
        // The search row is one row tall, with a track image inset by 6 behind the text box and a
        // localized placeholder on top.
        var bck = new Ui.Control.Panel(new(0, 0, 0, item_height, 1), GraphicsCollection.Panel_dark_grey)
        {
            horizontal_alignment = Ui.Control.HorizontalAlignment.Stretch,
            use_multi_texture = true,
            Use_scissors = true
        };
        main_stack.Transfer(bck);

        var cc = new Ui.Control.ControlCollection(Ui.Control.ContentRectangle.Stretched);
        bck.TransferContent(cc);

        var search_bck = new Ui.Control.Image(Ui.Control.ContentRectangle.Stretched, GraphicsCollection.Panel_slider_track);
        search_bck.Margin_local = new FloatSpace(6);
        cc.Transfer(search_bck);

        search = TextBlockPresets.Get("", 18, false);
        search.Margin_local = new FloatSpace(1024);
        search.character_limit = 30;
        // The text box is one default-font line tall.
        search.Size_local = new Vector2(0, GraphicsCollection.Font_default.MeasureString("A").Y);
        search.OnTextChange += UpdateSearch;
        cc.Transfer(search);

        var _placeholder = LabelPresets.GetDefaultCenter(Main.data.Localization.GetGeneral("search"), 18);
        _placeholder.Opacity = 0.5f;
        cc.Transfer(_placeholder);
        // The placeholder is checked every update: half visible while the search is empty, hidden
        // otherwise.
        _placeholder.OnUpdate += delegate
        {
            if (search.Text == "")
                _placeholder.Opacity = 0.5f;
            else
                _placeholder.Opacity = 0;
        };
    }

    void UpdateSearch()
    {
        // Clearing the search puts every row back at its original index and lets all of them take
        // the mouse again.
        if (search.Text == "")
        {
            for (int a = 0; a < items.Length; a++)
            {
                items[a].control.Location_local = new Vector2(0, item_height * a);
                items[a].control.Opacity = 1;
                items[a].control.Mouse_visible = true;
            }

            item_count = items.Length;
            if (items.Length < max_items)
                items_container.Size_local = new Vector2(0, item_height * items.Length);
            else
                items_container.Size_local = new Vector2(0, item_height * max_items);

            items_collection.Size_local = new Vector2(0, item_height * items.Length);
        }
        else
        {
            // Case-insensitive substring match, with matches packed from the top in item order.
            // For Red, Green and Blue with input re, Red goes to 0, Green to one row height, and
            // Blue is hidden and stops taking the mouse.
            string input = search.Text.ToLower();
            item_count = 0;

            for (int a = 0; a < items.Length; a++)
                if (items[a].name.ToLower().Contains(input))
                {
                    items[a].control.Location_local = new Vector2(0, item_height * item_count++);
                    items[a].control.Opacity = 1;
                    items[a].control.Mouse_visible = true;

                }
                else
                {
                    items[a].control.Opacity = 0;
                    items[a].control.Mouse_visible = false;
                }

            // Visible height follows the match count, capped at max_items; no matches collapse the
            // list to zero height.
            if (item_count < max_items)
                items_container.Size_local = new Vector2(0, item_height * item_count);
            else
                items_container.Size_local = new Vector2(0, item_height * max_items);

            items_collection.Size_local = new Vector2(0, item_height * item_count);
        }

        // Called here as well, because item_count can change while the visible height stays at
        // max_items rows.
        UpdateScroll();
    }

}
