/*
 * Builds a time-HUD button with a centered icon and a tooltip, and animates the icon as the
 * button's state changes. Get creates the wrapper, attaches the click action and returns only the
 * Button; the wrapper stays reachable through the event handlers it registers. A disabled button
 * shows the pressed graphic with a shrunk, half-transparent icon, which HudTimeUI uses to mark the
 * selected speed.
 */
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tooltips;
using static Sweet_Transit.UIPresets.GraphicsCollection;
using static Sweet_Transit.UIPresets.LabelPresets;

namespace Sweet_Transit.UIPresets.HudTime
{
	public class TimeButton
	{
		private Button button;
		private Image icon;
		private readonly string tooltip;

		public TimeButton(int width, ISpriteUI icon_graphics, string tooltip)
		{
			this.tooltip = tooltip;
			GetButton(width);
			GetIcon(icon_graphics);
			SetUpAnimations();
		}

		private void GetButton(int width)
		{
			button = new Button(new ContentRectangle(0, 0, width, 50), Panel_time_button)
			{
				use_multi_texture = true,
				button_press_on_release = false,
				snaps_to_pixel = true
			};

			// Resting the mouse over the button attaches the tooltip text given to the
			// constructor.
			button.OnMouseStillTime += OnStillTime;
		}

		private void OnStillTime()
		{
			TooltipPreset.AttachSimpleRightBellow(button, tooltip);
		}

		private void GetIcon(ISpriteUI icon_graphics)
		{
			icon = new Image(icon_graphics);
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.vertical_alignment = VerticalAlignment.Center;
			button.TransferContent(icon);
		}

		private void SetUpAnimations()
		{
			button.OnStateChange += OnStateChange;
			button.OnDisabled += OnDisabled;
			button.OnEnabled += OnEnabled;
		}

		private void OnStateChange()
		{
			// Any animation still running on the icon is combined with the new zoom through Add
			// rather than replaced.
			Animation animation = icon.Current_animation;
			Animation anim = null;
			switch (button.Current_state)
			{
				case Button.State.Hover:
					anim = AnimationPresets.Zoom(1.25f, 0.15f);
					button.Graphics = Panel_time_button;
					Defaults.sound_button_enter.PlayUI();
					break;
				case Button.State.Idle:
					anim = AnimationPresets.Zoom(1, 0.15f);
					button.Graphics = Panel_time_button;
					break;
				// Pressed swaps to the pressed graphic and shrinks the icon to 0.75.
				case Button.State.Pressed:
					anim = AnimationPresets.Zoom(0.75f, 0.15f);
					button.Graphics = Panel_time_button_pressed;
					Defaults.sound_button_press.PlayUI();
					break;
				// Off uses the same 1.25 zoom and normal graphic as Hover, but plays no sound.
				case Button.State.Off:
					anim = AnimationPresets.Zoom(1.25f, 0.15f);
					button.Graphics = Panel_time_button;
					break;
			}
			if (animation is null) { animation = anim; } else { animation.Add(anim); }
			icon.SetAnimation(animation);
		}

		/// <summary>
		/// Restores full opacity, then reapplies the current state's visuals, which replaces the
		/// pressed graphic that OnDisabled set.
		/// </summary>
		private void OnEnabled()
		{
			icon.SetAnimation(AnimationPresets.Opacity(1, 0.15f));
			OnStateChange();
		}

		private void OnDisabled()
		{
			Animation anim = AnimationPresets.Zoom(0.9f, 0.15f);
			anim.Add(AnimationPresets.Opacity(0.5f, 0.15f));
			icon.SetAnimation(anim);
			button.Graphics = Panel_time_button_pressed;
		}

		/// <summary>
		/// The action is attached to OnButtonPress after the wrapper is built, and callers receive
		/// the Button itself.
		/// </summary>
		public static Button Get(int width, ISpriteUI icon_graphics, System.Action action, string tooltip)
		{
			TimeButton time_button = new(width, icon_graphics, tooltip);
			time_button.button.OnButtonPress += action;
			return time_button.button;
		}
	}
}
