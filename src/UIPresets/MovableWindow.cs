/*
 * Builds a floating window. A root collection placed near the mouse holds a panel, which holds a
 * three-row grid: rows 0 and 1 are fixed at 40 units and row 2 fills the rest. The header goes in
 * row 0 and the content container in row 2, and nothing in this class fills row 1. The constructor
 * loads sprites and the font from Main.data, then GetMain builds the frame and GetHeader adds the
 * draggable title bar and exit button. Resize handles appear only if a caller invokes
 * GetMainResizeLogic after construction.
 */
using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.Drawing;
using STVisual.Utility;
using Color = Microsoft.Xna.Framework.Color;
using Sweet_Transit.World;

namespace Sweet_Transit.UIPresets;

public class MovableWindow
{
    /// <summary>
    /// May be null, in which case GetHeader makes the exit button close main_controls directly
    /// instead of calling CloseAndClear.
    /// </summary>
    private readonly UIInstance instance;
    public readonly ISpriteUI empty_panel;
    public readonly ISpriteUI float_panel;
    public readonly ISpriteUI dock_panel;
    public readonly Font font;
    public ControlCollection main_controls;
    public Grid main_grid;
    /// <summary>
    /// Sits in grid row 2, the only Fill row, below the two fixed 40-unit rows.
    /// </summary>
    public ControlContainer content;
    public Label label_header;
    private Panel main;
    private ControlCollection header;

    public MovableWindow(UIInstance instance, string header_text)
    {
        this.instance = instance;
        empty_panel = Main.data.Panels["empty"].sprite;
        float_panel = Main.data.Panels["temp_float_panel"].sprite;
        dock_panel = Main.data.Panels["temp_dock_panel"].sprite;
        font = Main.data.Fonts["font_default"].font;
        // GetMain must come first, because GetHeader attaches MoveLogic to main_controls and
        // places the header into main_grid, and GetMain creates both.
        GetMain();
        GetHeader(header_text);
    }

    /// <summary>
    /// Adds five 15x15 handles on the right, left and bottom edges and at the two bottom corners,
    /// and hands each to ResizeLogic with main_controls as the control to resize; the top edge gets
    /// no handle.
    /// </summary>
    public void GetMainResizeLogic(Action start_resizing = null, Action stop_resizing = null)
    {
        // Right
        Button _button = GetResizeButton();
        // The 5-unit offsets here match the 5-unit margin set on main_controls in GetMain.
        _button.Location_local = new Vector2(5, 0);
        _button.horizontal_alignment = HorizontalAlignment.Right;
        _button.vertical_alignment = VerticalAlignment.Middle;
        main_controls.Transfer(_button);

        ResizeLogic.AttachRight(_button, main_controls, start_resizing, stop_resizing);

        // Left
        Button _button2 = GetResizeButton();
        _button2.Location_local = new Vector2(-5, 0);
        _button2.horizontal_alignment = HorizontalAlignment.Left;
        _button2.vertical_alignment = VerticalAlignment.Middle;
        main_controls.Transfer(_button2);

        ResizeLogic.AttachLeft(_button2, main_controls, start_resizing, stop_resizing);

        // Bottom
        Button _button3 = GetResizeButton();
        _button3.Location_local = new Vector2(0, 5);
        _button3.horizontal_alignment = HorizontalAlignment.Middle;
        _button3.vertical_alignment = VerticalAlignment.Bottom;
        main_controls.Transfer(_button3);

        ResizeLogic.AttachBottom(_button3, main_controls, start_resizing, stop_resizing);

        // Right Bottom
        Button _button4 = GetResizeButton();
        _button4.Location_local = new Vector2(5, 5);
        _button4.horizontal_alignment = HorizontalAlignment.Right;
        _button4.vertical_alignment = VerticalAlignment.Bottom;
        main_controls.Transfer(_button4);

        // A corner handle gets two attachments, with start_resizing passed only to the first and
        // stop_resizing only to the second, so each callback is registered once for this handle
        // rather than twice.
        ResizeLogic.AttachBottom(_button4, main_controls, start_resizing, null);
        ResizeLogic.AttachRight(_button4, main_controls, null, stop_resizing);

        // Left Bottom
        Button _button5 = GetResizeButton();
        _button5.Location_local = new Vector2(-5, 5);
        _button5.vertical_alignment = VerticalAlignment.Bottom;
        main_controls.Transfer(_button5);

        ResizeLogic.AttachBottom(_button5, main_controls, start_resizing, null);
        ResizeLogic.AttachLeft(_button5, main_controls, null, stop_resizing);
    }

    private void GetMain()
    {
        // The 500 by 500 starting size is also set as Size_local_min below.
        main_controls = new ControlCollection(new ContentRectangle(0, 0, 500, 500));
        // The mouse position is divided by zoom to get UI units, then shifted 250 left and 20 up.
        // For example, mouse (1000, 600) at zoom 2 gives (500, 300) and a location of (250, 280),
        // so the cursor lands 250 right of and 20 below that location: half the 500-unit width and
        // within the first 40-unit row.
        main_controls.Location_local = Main.ui.Mouse.Position.ToVector2() / Main.ui.Zoom - new Vector2(250, 20);
        main_controls.Margin_local = new FloatSpace(5);
        main_controls.Size_local_min = new Vector2(500, 500);

        main = new Panel(ContentRectangle.Zero, null);
        main.horizontal_alignment = HorizontalAlignment.Middle;
        main.vertical_alignment = VerticalAlignment.Middle;
        main_controls.Transfer(main);

        main_grid = new Grid(ContentRectangle.Zero, 1, 3);
        main_grid.SetRow(0, SizeType.Fixed, 40);
        main_grid.SetRow(1, SizeType.Fixed, 40);
        main_grid.SetRow(2, SizeType.Fill, 1);
        main_grid.SetColumn(SizeType.Fill, 1);
        main_grid.horizontal_alignment = HorizontalAlignment.Middle;
        main_grid.vertical_alignment = VerticalAlignment.Middle;

        ISpriteUI panel_main = float_panel;

        // When a blurred game view exists, main draws the blur and an inner border_panel draws
        // float_panel over it around the grid; otherwise main draws float_panel itself, so the
        // grid sits under the float panel either way.
        if (Main.game_view_blurred is not null)
        {
            PanelPresets.AttachGameViewBlurGraphics(main);

            Panel border_panel = new Panel(ContentRectangle.Zero, panel_main);
            border_panel.horizontal_alignment = HorizontalAlignment.Middle;
            border_panel.vertical_alignment = VerticalAlignment.Middle;

            main.TransferContent(border_panel);
            border_panel.TransferContent(main_grid);
        }
        else
        {
            main.Graphics = panel_main;
            main.TransferContent(main_grid);
        }


        content = new ControlContainer(ContentRectangle.Zero);
        content.horizontal_alignment = HorizontalAlignment.Middle;
        content.vertical_alignment = VerticalAlignment.Middle;
        main_grid.Transfer(content, 0, 2);
    }

    private void GetHeader(string header_text)
    {
        header = new ControlCollection(ContentRectangle.Zero);
        header.horizontal_alignment = HorizontalAlignment.Middle;
        header.vertical_alignment = VerticalAlignment.Middle;

        // The header is the drag handle: MoveLogic listens to its press and hold, moves
        // main_controls and keeps it inside Main.ui.controls.
        header.mouse_pass = false;
        MoveLogic.Attach(header, main_controls, Main.ui.controls);

        label_header = new Label(font);

        label_header.vertical_alignment = VerticalAlignment.Center;
        label_header.Margin_local = new FloatSpace(10, 0, 0, 0);
        label_header.Text = header_text;
        label_header.Color = Color.Black;
        header.Transfer(label_header);

        // Exit Button
        Button _exit_button = new Button(new ContentRectangle(0, 0, 20, 20), dock_panel);
        _exit_button.horizontal_alignment = HorizontalAlignment.Right;
        _exit_button.vertical_alignment = VerticalAlignment.Center;
        _exit_button.Margin_local = new FloatSpace(10);
        _exit_button.Color = Color.Red;
        header.Transfer(_exit_button);

        // With an instance, closing goes through CloseAndClear; without one, only main_controls is
        // closed, with false passed to Close.
        if (instance is not null)
        {
            _exit_button.OnButtonPress += instance.CloseAndClear;
        }
        else
        {
            _exit_button.OnButtonPress += () => { main_controls.Close(false); };
        }

        _exit_button.OnMouseEnter += () => { _exit_button.Color = Color.DarkRed; };
        _exit_button.OnMouseLeave += () => { _exit_button.Color = Color.Red; };

        main_grid.Transfer(header, 0, 0);
    }

    /// <summary>
    /// Makes a 15x15 handle on the empty sprite that stays invisible until hovered and then shows
    /// half-strength white; callers set its position and alignment.
    /// </summary>
    private Button GetResizeButton()
    {
        Button _button = new(new ContentRectangle(0, 0, 15, 15), empty_panel);
        _button.require_collision_for_mouse_release = false;
        _button.Color = Color.Transparent;
        _button.OnMouseEnter += () =>
        {
            _button.Color = Color.White * 0.5f;
        };
        _button.OnMouseLeave += () =>
        {
            _button.Color = Color.Transparent;
        };
        return _button;
    }
}
