/*
 * Wraps a rectangle in an absolutely positioned collection holding three stretched layers: a metal
 * box background, an empty container exposed as Content for callers to fill, and a full trim
 * panel.
 */
namespace Sweet_Transit.UIPresets;

using STMG.UI.Control;

public class ExpandedData
{
    public ControlCollection Main_control { get; private set; }
    public ControlContainer Content { get; private set; }

    public ExpandedData(ContentRectangle rectangle)
    {
        Main_control = new ControlCollection(rectangle);
        Main_control.Absolute_position = true;

        // The back is added first and the trim last, so Content sits between the two panels.
        GetBack();
        GetContent();
        GetTrim();
    }

    private void GetBack()
    {
        // Zero-sized at creation; Stretch on both axes sizes it to the collection.
        Panel back = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_metal_box);
        back.Mouse_visible = false;
        back.use_multi_texture = true;
        back.horizontal_alignment = HorizontalAlignment.Stretch;
        back.vertical_alignment = VerticalAlignment.Stretch;
        Main_control.Transfer(back);
    }

    private void GetContent()
    {
        // Same sizing as the panels, so content spans the whole rectangle.
        Content = new ControlContainer(ContentRectangle.Zero);
        Content.horizontal_alignment = HorizontalAlignment.Stretch;
        Content.vertical_alignment = VerticalAlignment.Stretch;
        Main_control.Transfer(Content);
    }

    private void GetTrim()
    {
        Panel metal_trim = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_trim_full);
        metal_trim.Mouse_visible = false;
        metal_trim.horizontal_alignment = HorizontalAlignment.Stretch;
        metal_trim.vertical_alignment = VerticalAlignment.Stretch;
        Main_control.Transfer(metal_trim);
    }
}
