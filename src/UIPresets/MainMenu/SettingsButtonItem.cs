/*
 * Builds a settings row whose control is a gold text label that runs a given action when pressed,
 * instead of holding a value.
 */
using STMG.UI.Control;
using System;

namespace Sweet_Transit.UIPresets.MainMenu
{
    public class SettingsButtonItem : SettingsControlItem
    {
        private readonly Action action;
        private readonly string text;

        public SettingsButtonItem(string name, string text, int id, Action action, ScrollPresets scroll)
        {
            this.action = action;
            this.text = text;

            // Both the title and the description are localized from name; the description key is
            // name with "_info" appended.
            Generate(Main.data.Localization.GetSettings(name), id, scroll, Main.data.Localization.GetSettings(name + "_info"));
        }

        /// <summary>
        /// There is no stored value to restore, so Revert does nothing and CanRevert reports false.
        /// </summary>
        protected override void Revert() { }

        protected override bool CanRevert()
        {
            return false;
        }

        protected override IControl GetControlBody(ScrollPresets scroll)
        {
            ControlContainer container = new(ContentRectangle.Stretched);
            // mouse_pass is off so the container handles the press itself and runs action.
            container.mouse_pass = false;

            var _label = LabelPresets.GetDefaultCenter(text, 16);
            _label.Color = LabelPresets.Color_gold;
            container.TransferContent(_label);

            container.OnMousePress += action;

            SetUpGridAnimations(container, scroll);

            return container;
        }
    }
}
