/*
 * Builds the time HUD panel: a day-time gradient strip with clock and day labels and a moving
 * pointer, four speed buttons, a menu button, and a pop-up whose slider sets a fake time of day.
 * The constructor assembles every control into main_control and stores the instance in the static
 * UI, which Show, Hide and the time-control toggles act on. The pause and speed buttons write
 * Main.World.state and update_speed, and they keep the selected button disabled as the marker of
 * the current mode. Labels and the pointer refresh from world time through OnUpdate handlers.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using static Sweet_Transit.UIPresets.GraphicsCollection;

namespace Sweet_Transit.UIPresets.HudTime
{
	public class HudTimeUI
	{
		/// <summary>
		/// Set by the constructor; while it is null, the static Show, Hide, EnableTimeControl and
		/// DisableTimeControl do nothing.
		/// </summary>
		public static HudTimeUI UI;
		public const int Time_of_day_control_height = 80;
		private const int Button_width = 50;
		private const int Button_menu_width = 60;
		private const int Time_visual_width = 250;
		/// <summary>
		/// Compact mode puts the 50-high gradient strip under the 50-high button row, which gives
		/// 100; otherwise both share one 50-high row.
		/// </summary>
		public static int Height => Main.settings.compact_ui ? 100 : Button_width;
		/// <summary>
		/// 260 covers four 50-wide speed buttons plus the 60-wide menu button; the non-compact
		/// layout adds the 250-wide gradient beside them, for 510 in all.
		/// </summary>
		public static int Width => 260 + (!Main.settings.compact_ui ? Time_visual_width : 0);

		// Controls
		private ControlCollection main_control;
		private Stack main_stack;
		private Button[] time_buttons;
		private ControlCollection time_control;

		/// <summary>
		/// Order matters: main_control must exist before anything is transferred into it. The
		/// gradient grid enters main_stack before the buttons, so in the non-compact layout it is
		/// the stack's first item. The pointer is added last.
		/// </summary>
		private HudTimeUI()
		{
			UI = this;

			GetMainControl();
			GetMainStack();
			GetTimeVisualization();
			GetButtons();
			GetTrim();
			GetTimePointer();
		}

		/// <summary> Get Time of day control </summary>
		public static IControl Get()
		{
			// Syncs the buttons with the world's current state and speed right after construction.
			HudTimeUI element = new();
			element.GetButton();
			return element.main_control;
		}

		/// <summary> Show Time of day control </summary>
		public static void Show()
		{
			if (UI is not null) { UI.SetMainControlAnimation(); }
		}

		/// <summary> Hide Time of day control </summary>
		public static void Hide()
		{
			if (UI is not null) { UI.HideUI(); }
		}

		/// <summary> Set pause button when game state is set </summary>
		public void SetPause()
		{
			Pause();
		}

		/// <summary> Update button visual style </summary>
		public void GetButton()
		{
			if (Main.World.state == GameWorld.State.Pause) { Pause(); return; }
			// A paused world selects the pause button. Otherwise a speed below speed_fast picks
			// button 1, a speed from speed_fast up to below speed_faster picks 2, and any other
			// speed picks 3. SetGameSpeed then only re-marks that button when the world is already
			// playing at that speed.
			int button_index = 3;
			if (Main.World.time.update_speed < speed_faster) { button_index = Main.World.time.update_speed < speed_fast ? 1 : 2; }
			SetGameSpeed(Main.World.time.update_speed, button_index);
		}

		public static float speed_fast => Defaults.time_speed_fast;
		public static float speed_faster => Defaults.time_speed_faster;

		/// <summary> Disables world fake time </summary>
		public static void DisableTimeControl()
		{
			if (UI is not null && Main.World.time.use_fake_time_of_day)
			{
				// With no pop-up open, for example after Hide, only the flag is cleared; otherwise
				// toggling closes the pop-up, which also clears the flag.
				if (UI.time_control is null) { Main.World.time.use_fake_time_of_day = false; }
				else { UI.ToggleTimeControl(); }
			}
		}

		/// <summary> Enables world fake time </summary>
		public static void EnableTimeControl()
		{
			// Toggling opens the pop-up and sets the flag.
			if (UI is not null && !Main.World.time.use_fake_time_of_day) { UI.ToggleTimeControl(); }
		}

		private void GetMainControl()
		{
			// Starts Height + 5 above its resting y of 0, the same offset HideUI returns it to,
			// with mouse input off until SetMainControlAnimation slides it in.
			main_control = new(new ContentRectangle(0, -Height - 5, Width, Height))
			{
				horizontal_alignment = HorizontalAlignment.Right,
				Mouse_visible = false,
			};
			// When the world's limitations allow the time HUD, it slides in immediately; otherwise
			// it waits at the offset until Show is called.
			if (Main.World.Limitations.Hud_time) { SetMainControlAnimation(); }
			main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.15f, Keyframe.EaseIn));
			// Pressing anywhere on the panel moves it to the top of ui_gui.
			main_control.OnMouseActionPress += () => Main.ui_gui.MoveToTop(main_control);
		}

		private void SetMainControlAnimation()
		{
			ContentRectangle transform = main_control.GetRectangle();
			transform.local.y = 0;
			main_control.SetAnimation(AnimationPresets.Bounds(transform, 0.3f, Keyframe.EaseOut));
			main_control.Mouse_visible = true;
			// In case of saved settings
			if (Main.World.time.use_fake_time_of_day && time_control is null) { ToggleTimeControl(); }
		}

		private void HideUI()
		{
			ContentRectangle transform = main_control.GetRectangle();
			// Returns to the creation offset, turns off mouse input and closes any open pop-up.
			transform.local.y = -Height - 5;
			main_control.SetAnimation(AnimationPresets.Bounds(transform, 0.3f, Keyframe.EaseOut));
			main_control.Mouse_visible = false;
			time_control?.CloseWithAnimation(true);
			time_control = null;
		}

		private void GetMainStack()
		{
			// Holds the speed and menu buttons laid out to the right and, outside compact mode,
			// the gradient grid in front of them.
			main_stack = new(new ContentRectangle(0, 0, 0, 50))
			{
				Content_direction = Stack.Direction.Right,
				mouse_pass = false
			};
			main_control.Transfer(main_stack);
		}

		private void GetTimeVisualization()
		{
			// Compact mode places the strip at y 50, under the button row, across the full Width;
			// otherwise it is a 250-wide item in the stack.
			ContentRectangle transform = Main.settings.compact_ui
				? new ContentRectangle(0, 50, Width, Button_width)
				: new ContentRectangle(0, 0, Time_visual_width, Button_width);

			Grid grid = new(transform, 2, 2, SizeType.Content)
			{
				mouse_pass = false
			};
			// Clicking the strip opens or closes the fake-time pop-up; resting the mouse on it
			// shows the tooltip.
			grid.OnMousePress += ToggleTimeControl;
			grid.OnMouseStillTime += () => { GetTimeVisualizationTooltip(grid); };
			grid.SetRow(1, SizeType.RelativeMax, 1);
			grid.SetColumn(SizeType.RelativeMax, 1);

			Panel panel = new(new ContentRectangle(0, 0, Time_visual_width, 0), new DayTimeGradient())
			{
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Stretch,
				Mouse_visible = false
			};
			grid.Transfer(panel, 0, 1, 2);

			Panel panel_grid = new(new ContentRectangle(0, 0, Time_visual_width, 35), Panel_dark_grey)
			{
				horizontal_alignment = HorizontalAlignment.Stretch,
				use_multi_texture = true,
				Mouse_visible = false
			};
			grid.Transfer(panel_grid, 0, 0, 2);

			Label _label_time = LabelPresets.GetDefaultCenter(GetWorldTime(Main.World.time.real_time_of_day))
				.WithColor(LabelPresets.Color_gold)
				.WithVerticalAlignment(VerticalAlignment.Top)
				.WithMargin(6);
			// This label follows the real time of day, while the pop-up's own label shows
			// fake_time_of_day.
			_label_time.OnUpdate += () => { _label_time.Text = GetWorldTime(Main.World.time.real_time_of_day); };
			grid.Transfer(_label_time);

			Label _label_day = LabelPresets.GetDefaultCenter(GetDay())
				.WithColor(LabelPresets.Color_gold)
				.WithVerticalAlignment(VerticalAlignment.Top)
				.WithMargin(6);
			_label_day.OnUpdate += () => { _label_day.Text = GetDay(); };
			grid.Transfer(_label_day, 1);

			if (Main.settings.compact_ui)
			{
				main_control.Transfer(grid);
			}
			else
			{
				main_stack.Transfer(grid);
			}
		}

		private void GetTimeVisualizationTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRightBellow(parent, Main.data.Localization.GetHUD("tooltip_time_visualization"));
		}

		private void ToggleTimeControl()
		{
			// The press sound is skipped while the world is not loaded.
			if (Main.World.loaded) { Defaults.sound_menu_press.PlayUI(); }
			// Closing: the pop-up animates away and the fake-time flag is cleared.
			if (time_control is not null)
			{
				time_control.CloseWithAnimation(true);
				time_control = null;
				Main.World.time.use_fake_time_of_day = false;
				return;
			}
			GetTimeControl();
			Main.World.time.use_fake_time_of_day = true;
			Main.ui_gui.Transfer(time_control);
			// Transfer adds the pop-up to ui_gui. The loop below moves it into main_control's slot
			// and shifts main_control and every later item back by one place, so items [A, main,
			// B, popup] become [A, popup, main, B]. If main_control is not in ui_gui, swap stays
			// null and nothing moves.
			IControl swap = null;

			for (int i = 0; i < Main.ui_gui.Count; i++)
			{
				if (swap is null)
				{
					if (Main.ui_gui.Items[i] == main_control)
					{
						swap = Main.ui_gui.Items[i];
						Main.ui_gui.Items[i] = time_control;
					}
					continue;
				}
				IControl loop = Main.ui_gui.Items[i];
				Main.ui_gui.Items[i] = swap;
				swap = loop;
			}
		}

		private void GetTimeControl()
		{
			// The pop-up is 250 by 80, right-aligned, and starts 80 above y 0 with x shifted by
			// 250 minus the panel's current width. Its close animation is built from this start
			// before y is changed.
			ContentRectangle transform = new(250 - main_control.Size_local.X, -80, 250, 80)
			{
				horizontal_alignment = HorizontalAlignment.Right
			};
			time_control = new ControlCollection(transform);
			time_control.SetCloseAnimation(AnimationPresets.Bounds(transform, 0.25f));
			// Opening animates it to y = Height, where main_control's own area ends.
			transform.local.y = Height;
			time_control.SetAnimation(AnimationPresets.Bounds(transform, 0.25f));

			// Bacground graphic element
			Panel panel = new(ContentRectangle.Zero, Panel_metal_bevel)
			{
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Stretch,
				use_multi_texture = true
			};
			time_control.Transfer(panel);

			// Title
			Label _label_time = LabelPresets.GetDefault(Main.data.Localization.GetHUD("visual_time"))
				.WithColor(LabelPresets.Color_gold)
				.WithHorizontalAlignment(HorizontalAlignment.Center)
				.WithMargin(16);
			time_control.Transfer(_label_time);

			// Time number
			Label _time = LabelPresets.GetDefault(GetWorldTime(Main.World.time.fake_time_of_day))
				.WithColor(LabelPresets.Color_gold)
				.WithHorizontalAlignment(HorizontalAlignment.Right)
				.WithVerticalAlignment(VerticalAlignment.Bottom)
				.WithMargin(16);
			_time.OnUpdate += () => { _time.Text = GetWorldTime(Main.World.time.fake_time_of_day); };
			time_control.Transfer(_time);

			// Slider
			Slider _slider = new(ContentRectangle.Zero, new Vector2(8, 14), Panel_empty)
			{
				Color = Color.Black * 0.5f,
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Stretch,
				// The top margin puts the slider under the title (16 from the top, one line high).
				Margin_local = new FloatSpace(top: 40, left: 55, right: 70, bottom: 19),
				Value = Main.World.time.fake_time_of_day
			};
			_slider.OnValueChange += () => { Main.World.time.fake_time_of_day = _slider.Value; };
			// GetWorldTime treats this value as a fraction of a day, so if the slider spans 0 to
			// 1, 48 steps give half-hour stops.
			_slider.Steps = 48;
			time_control.Transfer(_slider);

			// Knob
			ContentRectangle _knob_rect = new(0, 0, 8, 14)
			{
				horizontal_alignment = HorizontalAlignment.Center,
				vertical_alignment = VerticalAlignment.Center
			};
			Panel _knob = new Panel(_knob_rect, Panel_knob)
			{
				Mouse_visible = false
			};
			_slider.knob.TransferContent(_knob);

			// The knob rests at 8 by 14, grows to 18 by 18 while hovered and after release, and
			// shrinks to 14 by 14 while pressed.
			_slider.OnMouseLeave += () => { _knob.SetAnimation(AnimationPresets.Bounds(_knob_rect, 0.25f)); };
			ContentRectangle _rect_enter = _knob_rect;
			_rect_enter.local.width = 18; _rect_enter.local.height = 18;
			_slider.OnMouseEnter += () => { _knob.SetAnimation(AnimationPresets.Bounds(_rect_enter, 0.25f)); };
			_slider.OnMouseRelease += () => { _knob.SetAnimation(AnimationPresets.Bounds(_rect_enter, 0.25f)); };
			ContentRectangle _rect_press = _knob_rect;
			_rect_press.local.width = 14; _rect_press.local.height = 14;
			_slider.OnMousePress += () => { _knob.SetAnimation(AnimationPresets.Bounds(_rect_press, 0.25f)); };

			// Additional graphic trim
			Panel panel_trim = new(ContentRectangle.Zero, Panel_trim_hang)
			{
				Mouse_visible = false,
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Stretch
			};
			time_control.Transfer(panel_trim);
		}

		public static string GetWorldTime(float time)
		{
			// time is a fraction of a day and is truncated, not rounded: 0.26 gives 6.24 hours, so
			// hours is 6 and minutes is 14, from 0.24 × 60 = 14.4.
			int hours = (int)(time * 24);
			int minutes = (int)((time * 24 - hours) * 60);
			// Minutes are zero-padded to two digits and hours are not, so 0.25 prints "6:00" and
			// 1.0 prints "24:00".
			return minutes < 10 ? $"{hours}:0{minutes}" : $"{hours}:{minutes}";
		}

		private string GetDay()
		{
			return Main.data.Localization.GetGeneral("day") + " " + Main.World.time.Day.ToString();
		}

		private void GetButtons()
		{
			// Index order matters: GetButton, Pause and SetGameSpeed use 0 for pause, 1 for speed
			// 1, 2 for speed_fast and 3 for speed_faster.
			time_buttons = new Button[4];

			time_buttons[0] = TimeButton.Get(Button_width, Icon_pause, Pause, Main.data.Localization.GetHUD("tooltip_pause"));
			time_buttons[1] = TimeButton.Get(Button_width, Icon_play, () => { SetGameSpeed(1, 1); }, Main.data.Localization.GetHUD("tooltip_play_x1"));
			time_buttons[2] = TimeButton.Get(Button_width, Icon_play_fast, () => { SetGameSpeed(speed_fast, 2); }, Main.data.Localization.GetHUD("tooltip_play_x4"));
			time_buttons[3] = TimeButton.Get(Button_width, Icon_play_faster, () => { SetGameSpeed(speed_faster, 3); }, Main.data.Localization.GetHUD("tooltip_play_x16"));

			main_stack.Transfer(time_buttons[0]);
			main_stack.Transfer(time_buttons[1]);
			main_stack.Transfer(time_buttons[2]);
			main_stack.Transfer(time_buttons[3]);

			Button _button_menu = TimeButton.Get(Button_menu_width, Icon_menu, OpenInGameMenu, Main.data.Localization.GetHUD("tooltip_menu"));
			main_stack.Transfer(_button_menu);
			// The menu button is enabled only while no save is running.
			_button_menu.OnUpdate += () => { _button_menu.Enabled = WorldMaker.Saving == WorldMaker.State.None; };
		}

		private void Pause()
		{
			// A disabled pause button means the world is already paused, so repeated calls return
			// early; a frozen world ignores pause.
			if (Main.World.state == GameWorld.State.Freeze || !time_buttons[0].Enabled) { return; }
			time_buttons[0].Enabled = false;
			for (int i = 1; i < time_buttons.Length; i++) { time_buttons[i].Enabled = true; }

			// The slow-down sound plays only on an actual change into pause, and only in a loaded
			// world.
			if (Main.World.state != GameWorld.State.Pause && Main.World.loaded) { Defaults.sound_speed_down.Play(); }
			Main.World.state = GameWorld.State.Pause;
		}

		private void SetGameSpeed(float speed, int id)
		{
			// The selected speed's button is already disabled, so pressing it again does nothing.
			if (Main.World.state == GameWorld.State.Freeze || !time_buttons[id].Enabled) { return; }
			for (int i = 0; i < time_buttons.Length; i++) { time_buttons[i].Enabled = id != i; }
			// Button states are updated before this check, so a call that matches the current
			// playing speed only re-marks the button; GetButton relies on this.
			if (Main.World.state == GameWorld.State.Play && Main.World.time.update_speed == speed) { return; }
			if (Main.World.loaded)
			{
				// An equal speed, as when leaving pause at the same speed, counts as not faster
				// and plays the slow-down sound.
				if (Main.World.time.update_speed < speed) { Defaults.sound_speed_up.Play(); }
				else { Defaults.sound_speed_down.Play(); }
			}
			Main.World.state = GameWorld.State.Play;
			Main.World.time.update_speed = speed;
		}

		private void OpenInGameMenu()
		{
			InGameMainMenu.Open();
		}

		private void GetTrim()
		{
			Panel panel = new(ContentRectangle.Zero, Panel_time_trim)
			{
				horizontal_alignment = HorizontalAlignment.Stretch,
				vertical_alignment = VerticalAlignment.Stretch,
				Mouse_visible = false
			};
			main_control.Transfer(panel);
		}

		private void GetTimePointer()
		{
			Image _time_pointer = new(Icon_time_pointer);
			_time_pointer.horizontal_alignment = HorizontalAlignment.Left;
			_time_pointer.vertical_alignment = VerticalAlignment.Bottom;
			main_control.Transfer(_time_pointer);
			_time_pointer.Location_local = GetTimePointerPosition();
			_time_pointer.OnUpdate += () => { _time_pointer.Location_local = GetTimePointerPosition(); };
		}

		private Vector2 GetTimePointerPosition()
		{
			// Centers the icon on the current time along the 250-wide gradient: at
			// real_time_of_day 0.5 with a 20-wide icon, x = -10 + 125 = 115, and y is fixed at 10.
			return new(-Icon_time_pointer.Width / 2f + (Time_visual_width) * Main.World.time.real_time_of_day, 10);
		}
	}
}
