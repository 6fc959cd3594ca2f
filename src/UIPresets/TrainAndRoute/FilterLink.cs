/*
 * Immutable value that pairs an integer id and a goods flag with a UI control, all set once by the
 * constructor.
 */
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

public readonly struct FilterLink
{
    // Field
    public readonly int id;
    public readonly bool goods;
    public readonly IControl control;


    // Constructor
    public FilterLink(int id, bool goods, IControl control)
    {
        this.id = id;
        this.goods = goods;
        this.control = control;
    }
}
