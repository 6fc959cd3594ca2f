/*
 * A gold "and"/"or" label sits between two route conditions, and clicking it flips the value and
 * reports the change to the owning RouteConditionsUI. Construction builds the control first and
 * then applies the starting value through Set. While And is true, two faint gold bars are added
 * above and below the label. Switching back to or clears the collection and re-adds only the
 * label.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

internal class RouteAndOrUI
{
    public ControlCollection Main_control { get; private set; }
    public bool And{get;private set;}

    private Label label;

    /// <summary>
    /// Set gets a null parent here, so the starting value is not reported back through SetAnd; the
    /// owner reads And itself.
    /// </summary>
    public RouteAndOrUI(bool and, RouteConditionsUI parent)
    {
        GetMainControl( parent );
        // This call must follow GetMainControl because Set writes label.Text. And starts false, so
        // for and = false Set returns at once and the label keeps the "or" text set in
        // GetMainControl.
        Set( and, null );
    }

    public RouteAndOrUI(bool and) 
    { 
        GetMainControl( null );
        Set( and, null );
    }

    public void Set(bool and, RouteConditionsUI parent)
    {
        // Returning on an unchanged value keeps a repeated true from adding a second pair of bars.
        if (And == and)
            return;
        And = and;
        parent?.SetAnd( this );
        label.Text = Main.data.Localization.GetTrainUI(And ? "condition_and" : "condition_or");

        if (And)
        {
            var _border = new Image(GraphicsCollection.Panel_empty)
            {
                Color = LabelPresets.Color_gold * 0.25f,
                horizontal_alignment = HorizontalAlignment.Center,
                Location_local = new Vector2(2,3),
                Size_local = new(4,10)
            };
            Main_control.Transfer( _border );
            _border = new Image(GraphicsCollection.Panel_empty)
            {
                Color = LabelPresets.Color_gold * 0.25f,
                horizontal_alignment = HorizontalAlignment.Center,
                vertical_alignment = VerticalAlignment.Bottom,
                Location_local = new(2,-1),
                Size_local = new(4,10)
            };
            Main_control.Transfer(_border);
        }
        else
        {
            // Clear also removes the label, so the label is transferred back on its own.
            Main_control.Clear();
            Main_control.Transfer( label );
        }
    }

    private void GetMainControl(RouteConditionsUI parent)
    {
        Main_control = new ControlCollection(new ContentRectangle(0,0, 80, 50));
        Main_control.Opacity = 0;
        Main_control.SetCloseAnimation( AnimationPresets.Opacity(0,0.2f) );
        // GetMainControl runs only from the constructors, where And is still false, so this text
        // is "or" here; Set replaces it when the value becomes true.
        label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetTrainUI(And ? "condition_and" : "condition_or") );
        label.Margin_local = new(12);
        label.Color = LabelPresets.Color_gold;
        Main_control.Transfer( label );
        // Without a parent the label stays static, with no hover, toggle or scroll handling.
        if (parent == null)
            return;
        label.Mouse_visible = true;
        label.OnMouseEnter += () =>
        {
            Sweet_Transit.GameData.Defaults.sound_menu_enter.PlayUI();
            label.SetAnimation( AnimationPresets.Zoom(0.9444444f,0.1f) );
        };
        label.OnMouseLeave += () =>
        {
            label.SetAnimation( AnimationPresets.Zoom(0.8333333f,0.1f) );
        };
        label.OnMouseRelease += () =>
        {
            label.SetAnimation( AnimationPresets.Zoom(0.9444444f,0.1f) );
        };
        label.OnMousePress += () =>
        {
            // The right button is kept for drag-scrolling through OnMouseHold, so it never toggles
            // the value.
            if (label.Ui.Mouse.Button == MouseButton.right)
                return;
            Sweet_Transit.GameData.Defaults.sound_menu_press.PlayUI();
            Set(!And, parent );
        };
        label.OnMouseHold += () =>
        {
            if (label.Ui.Mouse.Button == MouseButton.right)
                parent.Scroll.ScrollVerticalWithMouseObject();
        };
        label.OnMouseWheel += parent.Scroll.ScrollVerticalWithWheel;
    }
}
