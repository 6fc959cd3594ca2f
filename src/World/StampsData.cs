/*
 * Describes one stamp upgrade: the action run when it is bought, a bonus function shown as a
 * percentage change, an icon, and a localization key for its tooltip.
 */
using System;
using STMG.UI;
using Sweet_Transit.UIPresets;

namespace Sweet_Transit.World;

public class StampsData
{
    public ISpriteUI Icon { get; private set; }
    public string Percentage => StrConversions.PercentChange(bonus.Invoke());

    private Action action;
    private Func<float> bonus;
    private string tooltip;

    public string Tooltip => Main.data.Localization.GetInfoPanel(tooltip);

    public StampsData(Action action, Func<float> bonus, ISpriteUI icon, string tooltip)
    {
        this.action = action;
        this.bonus = bonus;
        Icon = icon;
        this.tooltip = tooltip;
    }

    public void Invoke() => action.Invoke();
}
