/*
 * Arranges equally sized controls in one collection as a row-centered grid, fading newcomers in
 * and sliding moved ones.
 */
namespace Sweet_Transit.UIPresets;

using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;

public class DynamicControlCollection
{
    private ControlCollection main_control;
    private int columns;
    private int rows;

    public IControl Main_control => main_control;

    public DynamicControlCollection(ControlCollection main_control, int columns, int rows)
    {
        this.main_control = main_control;
        this.columns = columns;
        this.rows = rows;
    }

    public void Add(IControl control)
    {
        main_control.Transfer(control);
        control.Opacity = 0f;
    }

    public void Place(int id, int count, IControl control)
    {
        int r = id / columns;
        // Controls in this one's row: columns for full rows, the remainder for the last; columns
        // 3, count 5, id 4 gives r 1, c 2.
        int c = count - r * columns;
        if (c > columns) c = columns;

        // Centers the row: with c 2 and width w, id 3 sits at -w/2 and id 4 at w/2.
        float x = -control.Size_local_total.X / 2f * ((c - 1) - (id % columns) * 2);
        float y = control.Size_local_total.Y * r;
        control.horizontal_alignment = HorizontalAlignment.Center;

        if (count <= columns) y = control.Size_local_total.Y * (rows - 1) * 0.5f;

        // Opacity 0 from Add marks an unplaced control, which snaps into place; others glide
        // there.
        if (control.Opacity == 0f)
        {
            control.Location_local = new Vector2(x, y);
            control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
        }
        else
        {
            Animation animation = AnimationPresets.Opacity(1f, (1f - control.Opacity) * 0.2f);
            animation.Add(AnimationPresets.Location(new Vector2(x, y), 0.2f));
            control.SetAnimation(animation);
        }
    }
}
