/*
 * Provides the text button at the end of the unlocks list that opens the HUD panel's Progression
 * category. On every update the button disables itself while that category is already open. Update
 * relabels it to a new-stamps notice when any stamp pool can be spent and resizes it to fit the
 * text.
 */
using STMG.UI.Control;
using Sweet_Transit.World.User;
using Sweet_Transit.UIPresets.HudPanels;
using Sweet_Transit.UIPresets.Tooltips;

namespace Sweet_Transit.UIPresets.HudNotifications
{
    internal class ProgressionButton : IHudNotificationItem
    {
        Button button;

        public IControl Main_control
        {
            get { return button; }
        }

        public ProgressionButton()
        {
            string text = Main.data.Localization.GetInfoPanel("show_progression");
            // Starts 300 wide; Update later sets the width to the text width plus 32 and the
            // height to 50.
            button = ButtonPresets.Text(new ContentRectangle(-200f, 0f, 300f, 50f, 1f), text);
            button.horizontal_alignment = HorizontalAlignment.right;
            button.Opacity = 0f;
            button.Margin_local = new STVisual.Utility.FloatSpace(11f, 4f);
            button.OnMouseStillTime += () => { TooltipPreset.AttachSimpleRight(button, GetTooltipText()); };

            var animation = AnimationPresets.Location(new Microsoft.Xna.Framework.Vector2(200f, 0f), .2f);
            animation.Add(AnimationPresets.Opacity(0f, .2f));
            button.SetCloseAnimation(animation);

            // Enabled when the panel is closed or is open on any other category.
            button.OnUpdate += () => { button.Enabled = HudPanel.Opened ? HudPanel.Open_category != HudPanel.Category.Progression : true; };
            button.OnButtonPress += () => { HudPanel.Open(HudPanel.Category.Progression, true); };
        }

        public void Update()
        {
            var label = (Label)button.Content;
            if (CanSpendStamps())
                label.Text = Main.data.Localization.GetInfoPanel("new_stamps");
            else
                label.Text = Main.data.Localization.GetInfoPanel("show_progression");
            button.Size_local = new Microsoft.Xna.Framework.Vector2(label.GetSizeText.X + 32f, 50f);
        }
        string GetTooltipText()
        {
            if (CanSpendStamps())
                return Main.data.Localization.GetInfoPanel("new_stamps_info");
            else
                return Main.data.Localization.GetInfoPanel("show_progression_info");
        }
        /// <summary>
        /// True when any one of the three stamp pools has reached its cost; for example, an Amount
        /// of 5 against a Cost of 5 counts.
        /// </summary>
        bool CanSpendStamps()
        {
            return
                Main.World.stamps_destination.Amount >= Main.World.stamps_destination.Cost ||
                Main.World.stamps_goods.Amount >= Main.World.stamps_goods.Cost ||
                Main.World.stamps_people.Amount >= Main.World.stamps_people.Cost;
        }
    }
}
