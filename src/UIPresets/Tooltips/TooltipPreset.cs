/*
 * Builds tooltip and popup-menu panels as a vertical stack of rows (header, text lines, stat
 * grids, cost, descriptions) and places that stack beside a target control. Static factories
 * create an instance and add its first row, and the Add methods append further rows to the bottom
 * of the stack. One of the AddToControl placement methods is called last: it sizes the stack,
 * registers it with the UI as a tooltip or as a nested menu, moves it next to the control and
 * clamps it to the back buffer. Rows with live text refresh through their label's OnUpdate
 * callback.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.World.Build;
using System;
using System.Collections.Generic;
using System.Linq;
using STMG.UI.Utility;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.Tooltips;

public class TooltipPreset : IUIList
{
    public const int Margin_horizontal = 16;
    public const int Margin_vertical = 8;
    public const int Text_size = 16;
    public const int Text_long_size = 15;
    //Main element
    private Stack main_stack;

    //Properties
    public IControl Main_control => main_stack;
    /// <summary>
    /// Measured through LabelPresets on every read, using a single "A" at Text_size.
    /// </summary>
    public static float Text_height => LabelPresets.GetDefaultSize("A", Text_size).Y;

    //Main properities
    private int min_width;
    /// <summary>
    /// Only read by Attach when as_menu is set, where it is passed on to AddNestedControl.
    /// </summary>
    public bool menu_check_for_mouse = true;
    /// <summary>
    /// When set, Attach registers the stack as a nested control of the target instead of as its
    /// tooltip.
    /// </summary>
    public bool as_menu;

    protected TooltipPreset(int min_width = 0)
    {
        // Starts with a zero rectangle; AutoSize later sets the width from the rows.
        main_stack = new Stack(ContentRectangle.Zero)
        {
            Content_direction = Stack.Direction.Vertical,
            Absolute_position = true
        };
        this.min_width = min_width;
    }

    public static TooltipPreset GetAdvanced(string header, int min_width = 0)
    {
        var tooltip = new TooltipPreset(min_width);
        tooltip.AddHeader(header);
        return tooltip;
    }

    public static TooltipPreset GetSimple(string text)
    {
        var tooltip = new TooltipPreset();
        tooltip.AddLine(text);

        return tooltip;
    }

    public static void AttachSimpleRight(IControl parent, string text) => GetSimple(text).AddToControlRight(parent);

    public static void AttachSimpleRightAbove(IControl parent, string text) =>
        GetSimple(text).AddToControlRightAbove(parent);

    public static void AttachSimpleRightBellow(IControl parent, string text) =>
        GetSimple(text).AddToControlRightBellow(parent);

    public static void AttachSimpleBellow(IControl parent, string text) => GetSimple(text).AddToControlBellow(parent);

    public static void AttachSimpleAbove(IControl parent, string text) => GetSimple(text).AddToControlAbove(parent);

    /// <summary>
    /// Appends a silver, centered, wrapped label to another collection and grows a running size.
    /// size.Y is the next label's top, divided by Zoom_local to turn it into local units. Example:
    /// size (100, 0) and text measuring 300x40 give X = max(332, 100) = 332 and Y = 48.
    /// </summary>
    internal static void AddText(ControlCollection collection, ref Vector2 size, string text, int width = 500)
    {
        var control = LabelPresets.GetDefaultText(text, Text_long_size);
        control.Color = LabelPresets.Color_silver;
        control.Location_local = new Vector2(0, size.Y / control.Zoom_local);
        control.Desired_width = width;
        control.horizontal_alignment = HorizontalAlignment.Center;
        collection.Transfer(control);

        var txt_size = control.GetSizeText;
        txt_size.X += 2 * Margin_horizontal;
        size.X = Max(txt_size.X, size.X);
        size.Y += txt_size.Y + Margin_vertical;
    }

    public void AddControl(IControl control)
    {
        main_stack.Transfer(control);
        //Move to bottom as transfer only puts it on top
        main_stack.MoveToBottom(control);
    }

    public void AddHeader(string text)
    {
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
        panel.use_multi_texture = true;
        var label = LabelPresets.GetDefaultBoldCenter(text, Text_size);
        label.Color = LabelPresets.Color_gold;
        panel.TransferContent(label);
        // Panel is the text size plus 16 on each side and 8 above and below, e.g. 120x20 text
        // gives a 152x36 panel.
        panel.Size_local = label.GetSizeText + new Vector2(2 * Margin_horizontal, 2 * Margin_vertical);
        AddControl(panel);
    }

    public static IControl GetLine(string text, Color text_color, float height = 0)
    {
        return GetLine(text, text_color, GraphicsCollection.Panel_paper, height);
    }

    public static IControl GetLine(string text, Color text_color, STMG.UI.ISpriteUI back, float height = 0)
    {
        var panel = new Panel(ContentRectangle.Zero, back) { use_multi_texture = true };
        var label = LabelPresets.GetDefaultCenter(text, Text_size);
        label.Color = text_color;
        panel.TransferContent(label);
        panel.Size_local = label.GetSizeText + new Vector2(2 * Margin_horizontal, 2 * Margin_vertical);
        // A nonzero height replaces only the height; the width stays text-based.
        if (height != 0) panel.Size_local = new Vector2(panel.Size_local.X, height);
        return panel;
    }

    public void AddLine(string text, float height = 0)
    {
        AddControl(GetLine(text, LabelPresets.Color_silver, height));
    }

    public void AddRedLine(string text, float height = 0)
    {
        AddControl(GetLine(text, LabelPresets.Color_red, GraphicsCollection.Panel_dark_grey, height));
    }

    public void AddLine(Func<string> text, float height = 0)
    {
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper) { use_multi_texture = true };
        var label = LabelPresets.GetDefaultCenter(text(), Text_size);
        label.Color = LabelPresets.Color_silver;
        panel.TransferContent(label);
        // The text is re-read on every update, but the panel size below is computed once from the
        // first value.
        label.OnUpdate += () => { label.Text = text(); };
        panel.Size_local = label.GetSizeText + new Vector2(2 * Margin_horizontal, 2 * Margin_vertical);
        if (height != 0) panel.Size_local = new Vector2(panel.Size_local.X, height);
        AddControl(panel);
    }

    public static IControl GetStats(int count, Color text_color, params TooltipListItem[] items)
    {
        return GetStats(null, count, text_color, items);
    }

    public static IControl GetStats(string header, int count, Color text_color, params TooltipListItem[] items)
    {
        // A count of 0 means all items; otherwise only the first count items get rows.
        if (count == 0) count = items.Length;
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper) { use_multi_texture = true };
        // One column, with one row per shown item plus a row for the header when there is one.
        var grid = new Grid(ContentRectangle.Stretched, 1, header == null ? count : count + 1, SizeType.Content) { Margin_local = new FloatSpace(Margin_horizontal, Margin_vertical) };
        panel.TransferContent(grid);
        var max_x = 0f;
        var next_y = 0;
        if (header != null)
        {
            var _label = LabelPresets.GetDefaultCenter(header, Text_size);
            _label.Color = text_color;
            grid.Transfer(_label, 0, next_y++);
            // The header's width starts the running maximum row width.
            max_x = _label.GetSizeText.X + Margin_horizontal;
        }

        for (int i = 0; i < count; i++)
        {
            //Label
            var label = LabelPresets.GetDefaultCenter(items[i].name, Text_size - 1);
            label.horizontal_alignment = HorizontalAlignment.Left;
            label.Color = text_color;
            // Name and value share the same cell; their left and right alignments put them at
            // opposite edges of the row.
            grid.Transfer(label, 0, next_y);
            //Value
            var value = LabelPresets.GetDefaultBoldCenter(items[i].value(), Text_size - 1);
            value.horizontal_alignment = HorizontalAlignment.Right;
            value.Color = text_color;
            grid.Transfer(value, 0, next_y);
            // Only items flagged with update get a live value; the others keep their first value.
            if (items[i].update)
            {
                // Copies the index so each closure keeps its own item instead of the shared loop
                // variable.
                var _i = i;
                value.OnUpdate += () => { value.Text = items[_i].value(); };
            }

            // A row needs the name width plus the value width plus one margin as a gap.
            max_x = MathHelper.Max(max_x, label.GetSizeText.X + value.GetSizeText.X + Margin_horizontal);

            next_y++;
        }

        // Height assumes 30 per row. Example: a header and 3 items make 4 rows, so 16 + 120 = 136;
        // the width is the widest row plus 32.
        panel.Size_local = new Vector2(max_x + 2 * Margin_horizontal, 2 * Margin_vertical +
            30 * grid.Rows_count);
        return panel;
    }


    public void AddCost(BuildCost cost)
    {
        // Fixed 200x50 panel, not sized from its content.
        var panel = new Panel(new ContentRectangle(0, 0, 200, 50, 1), GraphicsCollection.Panel_paper) { use_multi_texture = true };
        panel.TransferContent(SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_income, out var label));
        // The text is set once from the negated coin cost; only the color is refreshed later.
        label.Text = (-cost.Coins_cost).CleanNumberWithPlus();
        label.OnUpdate += () =>
        {
            // Re-evaluates the cost each update, so the color follows the current Valid state:
            // gold when valid, red otherwise.
            cost.Update();
            if (cost.Valid)
                label.Color = LabelPresets.Color_gold;
            else
                label.Color = LabelPresets.Color_red;
        };
        AddControl(panel);
    }

    public void AddStats(int count, params TooltipListItem[] items)
    {
        AddControl(GetStats(null, count, LabelPresets.Color_silver, items));
    }

    public void AddStats(string header, int count, params TooltipListItem[] items)
    {
        AddControl(GetStats(header, count, LabelPresets.Color_silver, items));
    }

    public static IControl GetDescription(string text, int desired_width, Color text_color)
    {
        var panel = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_paper)
        {
            Padding_local = new FloatSpace(Margin_horizontal, Margin_vertical),
            use_multi_texture = true
        };
        var label = LabelPresets.GetDefaultText(text, Text_long_size);
        // Wraps the text within desired_width less the side margins, so the padded panel is about
        // desired_width wide.
        label.Desired_width = desired_width - 2 * Margin_horizontal;
        label.Color = text_color;
        panel.TransferContent(label);
        // Width gets 2 extra units beyond the two margins.
        panel.Size_local = label.GetSizeText + new Vector2(2 * Margin_horizontal + 2, 2 * Margin_vertical);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.vertical_alignment = VerticalAlignment.Bottom;
        return panel;
    }

    public void AddDescription(string text)
    {
        AddControl(GetDescription(text, 500, LabelPresets.Color_silver));
    }


    #region Positioning
    //Placements
    public void AddToControlLeft(IControl control)
    {
        // Attach runs first so the stack is sized and registered before it is moved beside the
        // control and then clamped to the back buffer.
        Attach(control);
        ControlPlacement.MoveLeftMiddleControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlLeftBellow(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveLeftBellowControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlLeftAbove(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveLeftControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlRightAbove(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveRightControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlRight(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveRightMiddleControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlRightBellow(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveRightBellowControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlBellow(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveBellowMiddleControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    public void AddToControlAbove(IControl control)
    {
        Attach(control);
        ControlPlacement.MoveAboveMiddleControl(control, main_stack);
        ControlPlacement.ClampToScreen(main_stack, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    /// <summary>
    /// Returns the larger value truncated to int, e.g. Max(12.7, 3) is 12.
    /// </summary>
    internal static int Max(float a, float b)
    {
        return (int)(a > b ? a : b);
    }

    /// <summary>
    /// Sizes the stack, then links it to the target control either as a nested menu or as its
    /// tooltip.
    /// </summary>
    private void Attach(IControl control)
    {
        AutoSize();
        if (as_menu)
        {
            // When the control already has a nested control, it returns early, so the stack is
            // neither nested nor moved into ui_tooltip.
            if (Main.ui.HasNestedControl(control)) return;
            Main.ui.AddNestedControl(main_stack, control, false, true, menu_check_for_mouse, null, false);
        }
        else
        {
            Main.ui.SetTooltip(main_stack, control);
        }

        // Both non-returning branches hand the stack to the tooltip layer.
        Main.ui_tooltip.Transfer(main_stack);
    }

    private void AutoSize()
    {
        // Only rows not yet centered are counted; each counted row is then centered. Because of
        // this, a second call skips rows already counted, and min_width keeps the value from the
        // earlier pass. Example: min_width 0 and uncentered rows 152 and 210 wide at zoom 1 give
        // 210.
        for (int i = 0; i < main_stack.Count; i++)
        {
            if (main_stack[i].horizontal_alignment != HorizontalAlignment.Center)
            {
                min_width = Max(min_width, main_stack[i].Size_local.X * main_stack[i].Zoom_local);
                main_stack[i].horizontal_alignment = HorizontalAlignment.Center;
            }
        }

        // Only the width is set from the rows; the height is passed as 0.
        main_stack.Size_local = new Vector2(min_width, 0);
    }

    #endregion
}
