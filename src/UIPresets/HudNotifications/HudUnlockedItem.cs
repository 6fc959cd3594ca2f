/*
 * Builds a HUD row announcing an unlocked threshold condition. The header text comes from
 * HudUnlockItem.GetHeaderName, with a localized "unlocked" line and a check icon below it. That
 * line and the icon change together, following WorldProblemIcons.GetColor on every update.
 * Hovering attaches the unlock list tooltip for the condition, and a press removes the condition
 * from the shared conditions array the caller passed in. Update is empty; the changes on each
 * update run in the icon's and label's own OnUpdate handlers.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.UIPresets;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using System.Collections.Generic;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	internal class HudUnlockedItem : IHudNotificationItem
	{
		public ThresholdCondition Condition { get; private set; }
		private Panel main_panel;
		private Grid grid;


		public IControl Main_control => main_panel;


        public HudUnlockedItem(ThresholdCondition condition, GrowArray<ThresholdCondition> conditions)
        {
            Condition = condition;

            GetMainControl(conditions);
            GetText();
        }


        public void Update()
        {
        }


        private void GetMainControl(GrowArray<ThresholdCondition> conditions)
        {
            // The panel is 200 by 70 at x -200 and starts fully transparent, like the problem
            // rows.
            main_panel = new Panel(new ContentRectangle(-200, 0, 200, 70), GraphicsCollection.Panel_dark_grey);
            main_panel.Opacity = 0;
            main_panel.Margin_local = new STVisual.Utility.FloatSpace(11, 4);
            main_panel.horizontal_alignment = HorizontalAlignment.Left;
            main_panel.use_multi_texture = true;
            main_panel.button = MouseButton.All;

            // One column and two rows. The icon and the "unlocked" label are both put into row 1,
            // so they share that cell.
            grid = new Grid(ContentRectangle.Stretched, 1, 2, SizeType.Relative);
            grid.Margin_local = new STVisual.Utility.FloatSpace(4);
            main_panel.TransferContent(grid);

			Image _icon = new Image(GraphicsCollection.Icon_true);
			_icon.vertical_alignment = VerticalAlignment.Center;
			_icon.Margin_local = new FloatSpace(6);
            grid.Transfer(_icon, 0, 1);

            // The icon's colour is recomputed on every update from the shared colour.
            _icon.OnUpdate += () => { _icon.Color = WorldProblemIcons.GetColor(); };

            Animation animation = AnimationPresets.Location(new Vector2(200, 0), 0.2f);
            animation.Add(AnimationPresets.Opacity(0, 0.2f));
            main_panel.SetCloseAnimation(animation);

            main_panel.OnMouseStillTime += () => UnlockTooltip.AttachRightUnlockList(main_panel, Condition);
            // Removes only this row's condition from the shared array; the row itself is not
            // closed here.
            main_panel.OnMousePress += () => conditions.Remove(Condition);
        }

        private void GetText()
        {
            Label main_text = LabelPresets.GetDefault("Condition");
            main_text.vertical_alignment = VerticalAlignment.Center;
            main_text.Margin_local = new FloatSpace(8 / main_text.Zoom_local);
            main_text.Color = LabelPresets.Color_gold;
            grid.Transfer(main_text, 0, 0);

            main_text.Text = HudUnlockItem.GetHeaderName(Condition);

			/* Expand width of panel if needed */
			float width = main_text.GetSizeText.X + 32 * main_text.Zoom_local;

			if (main_panel.Size_local.X < width)
			{
				main_panel.Size_local = new Vector2(width, main_panel.Size_local.Y);
			}

			Label _text = LabelPresets.GetDefault(Main.data.Localization.GetUnlocking("unlocked"), 14f);
			_text.vertical_alignment = VerticalAlignment.Center;
			_text.horizontal_alignment = HorizontalAlignment.Left;
			_text.Margin_local = new FloatSpace(8 / _text.Zoom_local);
			_text.Color = LabelPresets.Color_gold;
			grid.Transfer(_text, 0, 1);

			// The label's opacity follows the alpha of the same colour the icon uses, scaled to
			// the range 0 to 1, so the two fade together.
			_text.OnUpdate += () => { _text.Opacity = WorldProblemIcons.GetColor().A / 255f; };
		}
	}
}
