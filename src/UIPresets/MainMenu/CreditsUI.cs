/*
 * Builds a full-screen credits roll from an embedded text resource. The first entry of the parsed
 * definition lists text styles, and each later entry becomes one centred label in a vertical
 * stack. The stack scrolls upward and closes the panel once it has passed completely. Get returns
 * the dimmed panel with Close wrapped in a ControlChild, so the caller can show and dismiss it.
 * The constructor builds the panel before the stack, because the stack is placed inside it, and
 * loads styles before any label, because each label takes its font from a style; those fonts are
 * disposed on close.
 */
using Microsoft.Xna.Framework;
using STVisual.DefReader;
using System.Reflection;
using STMG.UI;
using Ui = STMG.UI;

namespace Sweet_Transit.UIPresets.MainMenu;

public class ControlChild
{
    public Ui.Control.IControl control;
    public Action close_action;
    public bool can_close;

    public ControlChild(Ui.Control.IControl control, Action close_action)
    {
        this.control = control; 
        this.close_action = close_action;
    }
}

public class CreditsUI
{
    /// <summary>
    /// Index of the next credits entry to turn into a label; it starts at 1 because entry 0 holds
    /// the style definitions.
    /// </summary>
    int id = 1;

    Ui.Control.Panel main_panel;
    Ui.Control.Stack stack;

    DefValueArray credits;
    Style[] styles;

    /// <summary>
    /// Distance between the grab point and the stack's location, so dragging keeps the text at the
    /// spot where it was grabbed.
    /// </summary>
    Vector2 drag_offset;

    /// <summary>
    /// Guards Close, which is reached through the returned close action and also when the roll
    /// finishes, so the fonts are disposed once only.
    /// </summary>
    bool closed;

    CreditsUI()
    {
        GetMainPanel();
        GetStack();

        PrepareData();
    }

    public static ControlChild Get()
    {
        var credits = new CreditsUI();
        return new(credits.main_panel, credits.Close);
    }

    void Close()
    {
        if (closed)
            return;
        closed = true;

        // Unhooking LoadText stops new lines being added and stops LoadText from calling Close
        // again during the fade-out.
        stack.OnUpdate -= LoadText;
        main_panel.CloseWithAnimation(true);

        // important to clean up them graphic !!
        for (int a = 0; a < styles.Length; a++)
            styles[a].Font.Dispose();
    }

    void GetMainPanel()
    {
        main_panel = new(Ui.Control.ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
        main_panel.Color = Color.Black * 0.85f;
        main_panel.Opacity = 0;
        main_panel.button = MouseButton.Left | MouseButton.Right | MouseButton.Middle;

        main_panel.SetAnimation(AnimationPresets.Opacity(1, 0.5f, STMG.UI.Keyframe.EaseOut));
        main_panel.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        main_panel.OnMousePress += StartDrag;
        main_panel.OnMouseHold += Drag;

        // Only the wheel's direction counts: the value is clamped to -1..1, so one notch moves the
        // text by 5000 times the frame time, whatever the raw value.
        main_panel.OnMouseWheel += delegate
        {
            var a = stack.Location_local;
            a.Y += Math.Clamp(Main.ui.Mouse.Scroll_value, -1, 1) * Main.ui.Frame_time * 5000;

            stack.Location_local = a;
        };
    }

    void GetStack()
    {
        stack = new(Ui.Control.ContentRectangle.Zero);
        stack.horizontal_alignment = Ui.Control.HorizontalAlignment.Centre;
        stack.draw_only_on_parent = true;
        // Starts just below the visible area, so the first lines scroll in from the bottom.
        stack.Location_local = new(0, Main.window.GHeight / Main.ui_gui.Zoom);
        stack.Mouse_visible = false;    // so that the credits don't intervene with mouse hovering
        main_panel.TransferContent(stack);
    }

    void PrepareData()
    {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Sweet_Transit.Savegames.credits.txt"))
        {
            var reader = new StreamReader(stream);
            string data = reader.ReadToEnd();

            credits = DefValueParser.Get(data);
        }

        // Every child of the first entry defines one style; the entries after it are the credit
        // lines.
        var style_def = credits.Children[0];
        styles = new Style[style_def.Children.Count];

        for (int a = 0; a < styles.Length; a++)
            styles[a] = new(style_def.Children[a]);

        LoadText();
        stack.OnUpdate += LoadText;
    }


    void LoadText()
    {
        // Adds at most 11 entries per update, since a runs from 10 down to 0, so the labels are
        // built over several frames rather than all at once.
        for (int a = 10; id < credits.Children.Count && a >= 0; a--)
        {
            LoadLine(credits.Children[id]);
            id++;
        }

        // Auto-scroll moves at 120 units per second and pauses while the mouse is held, so it
        // doesn't fight a drag.
        if (!Main.mouse.pressed)
            stack.Location_local -= new Vector2(0, 120 * Main.ui.Frame_time);

        // The text can't be pushed lower than its start; once its bottom edge has gone above the
        // top (Y below minus its own height), the credits close.
        if (stack.Location_local.Y > Main.window.GHeight / Main.ui.Zoom)
            stack.Location_local = new(0, Main.window.GHeight / Main.ui.Zoom);
        else if (stack.Location_local.Y < -stack.Size_local.Y)
            Close();
    }

    void LoadLine(DefValueArray child)
    {
        var style = GetStyle(child);

        var label = new Ui.Control.Label(style.Font);
        label.Text = child.Name;
        label.horizontal_alignment = Ui.Control.HorizontalAlignment.Centre;
        label.Color = style.Color;
        label.snaps_to_pixel = true;

        label.Margin_local = new(0, style.Margin.X, 0, style.Margin.Y);
        // Rounds the text scale down so that Size divided by the GUI zoom is a whole number: Size
        // 20 at zoom 1.5 gives 13.33, rounded to 13, so the scale is 13/20*1.5 = 0.975.
        label.Zoom_local = (int)(style.Size / Main.ui_gui.Zoom) / (float)style.Size * Main.ui_gui.Zoom;

        stack.Transfer(label);
    }
    
    Style GetStyle(DefValueArray child)
    {
        // Entries without a style key look for a style named default, and an unmatched name falls
        // back to the last style, so at least one style must be defined.
        string style_id = child.GetString("style", "default");

        for (int a = 0; a < styles.Length; a++)
            if (styles[a].Name == style_id)
                return styles[a];

        return styles[^1];
    }
    

    void StartDrag()
    {
        if (stack.Ui == null)
            return;

        var rect = stack.Parent.GetRectangleGlobal();
        // Converts the mouse to the parent's local units by subtracting the parent's origin and
        // dividing by its zoom, then stores how far that point lies from the stack.
        drag_offset = (stack.Ui.Mouse.Position.ToVector2() - rect.global.Location) / rect.global.zoom - stack.Location_local;
    }

    void Drag()
    {
        if (stack.Ui == null)
            return;

        var rect = stack.Parent.GetRectangleGlobal();
        var location = (stack.Ui.Mouse.Position.ToVector2() - rect.global.Location) / rect.global.zoom - drag_offset;
        // Dragging is vertical only, so the stack stays horizontally centred.
        location.X = 0;
        stack.Location_local = location;
    }

    struct Style 
    { 
        public string Name { get; private set; }
        public STMG.Drawing.FreeType.FreeFontSystem Font { get; private set; }
        public Color Color { get; private set; }
        public int Size { get; private set; }
        /// <summary>
        /// X holds the top margin and Y the bottom margin; each defaults to 10.
        /// </summary>
        public Vector2 Margin { get; private set; }

        public Style(DefValueArray definition)
        {
            Name = definition.Name.Trim();
            char c = Sweet_Transit.GameData.Data.Sp;
            // The font file is looked up under Base/Other, joined with the game's separator
            // character; size defaults to 12.
            string font = Sweet_Transit.GameData.Loading.GetValidFile($"Base{c}Other{c}{definition.GetString("font", "").Trim()}");

            Size = definition.GetInt("size", 12);
            Font = new(font, Size);
            Font.Load(Main.graphics.GraphicsDevice, 512);
            
            Color = Sweet_Transit.GameData.DefReader.DefValueUtility.GetColor(definition, "color", Color.White);

            Margin = new(
                definition.GetFloat("margin_top", 10),
                definition.GetFloat("margin_bottom", 10)
                );
        }
    }
}
