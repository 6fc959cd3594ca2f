/*
 * Contract for a UI list. It appends controls, text lines with an optional height that defaults to
 * 0, stat rows with a count and params items, and descriptions.
 */
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets
{
    public interface IUIList
    {
        void AddControl(IControl control);
        void AddLine(string text, float height = 0f);
        void AddStats(int count, params TooltipListItem[] items);
        void AddDescription(string text);
    }
}
