/*
 * Panel that shows one tab's content at a time in a clipping container. SetChild swaps the
 * content, and UpdateSize sizes the panel to match it. Content larger than the panel is cut off by
 * the scissors.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	internal class HudNotificationsList
	{
		private Panel main_panel;
		private ControlContainer child;

		public IControl Main_control => main_panel;

		public HudNotificationsList()
		{
			GetMainControl();
		}

		public void SetChild(IControl child)
		{
			this.child.TransferContent(child);
			UpdateSize();
		}

		public void UpdateSize()
		{
			// Content must already be set, since its size is read directly.
			main_panel.Size_local = child.Content.Size_local;
		}

		private void GetMainControl()
		{
			main_panel = new Panel(new ContentRectangle(0f, 0f, 200f, 100f), GraphicsCollection.Panel_metal_background);
			main_panel.use_multi_texture = true;

			var collection = new ControlCollection(ContentRectangle.Stretched);
			main_panel.TransferContent(collection);

			child = new ControlContainer(ContentRectangle.Stretched);
			child.Use_scissors = true;
			collection.Transfer(child);

			var outline = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full_sharp);
			collection.Transfer(outline);
		}
	}
}
