/*
 * Base for HudPanel content panels: ReplaceWith animates this control closed and puts the new
 * panel's control into the same parent collection.
 */
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets.HudPanels
{
	abstract class IHudPanel
	{
		public abstract IControl Main_control { get; }

		public void ReplaceWith(IHudPanel panel)
		{
			// If this control is already closing, the new panel is not added.
			if (Main_control.Closing)
			{
				return;
			}

			if (!Main_control.Closing)
			{
				Main_control.CloseWithAnimation(true);
			}

			(Main_control.Parent as ControlCollection).Transfer(panel.Main_control);
		}

		public void Close()
		{
			Main_control.CloseWithAnimation(true);
		}
	}
}
