/*
 * Shows a banner for one achievement at a time and queues any that arrive while a banner is on
 * screen. Show either builds a banner at once or appends to a static queue under a lock. Each
 * banner's per-frame handler waits for the icon task to finish, then counts down `alive` seconds,
 * builds the next queued banner and closes its own. `main_panel` is static and is replaced by
 * every new instance, so the handler keeps a local copy to close after the next banner is built.
 * The icon file is loaded on a worker task and fades in when it is ready.
 */
using System;
using System.IO;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Threading;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.Threading;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	public class AchievementUI
	{
		private const int Width = 1300;
		private const int Height = 250;
		private const int Icon_width = 500;
		private static GrowArray<Achievement> achievements = null;

		private static Panel main_panel = null;
		private Grid grid = null;
		private SpriteDirectional icon_sprite = null;
		private ActionReference icon_loading = null;

		/// <summary>
		/// True while the current banner exists, is not playing its close animation and is still
		/// attached to a UI.
		/// </summary>
		public static bool Opened
		{
			get
			{
				return main_panel != null && !main_panel.Closing && main_panel.Ui != null;
			}
		}

		/// <summary>
		/// Seconds the banner stays up once its icon has loaded, reduced by the UI frame time on
		/// each update.
		/// </summary>
		private float alive = 5f;

		private AchievementUI(Achievement achievement)
		{
			// The panel and grid must exist before GetIcon and GetBody, which place controls into
			// `grid`.
			GetMainPanel();
			GetIcon(achievement.Icon);
			GetBody(achievement);

			// Adds the banner to the tooltip layer, which is what gives the panel a `Ui` and makes
			// Opened true.
			Main.ui_tooltip.Transfer(main_panel);
			Defaults.sound_ach.PlayUI();
		}

		public static void Show(Achievement achievement)
		{
			if (achievements == null)
			{
				achievements = new GrowArray<Achievement>(2);
			}

			lock (achievements)
			{
				// A banner is built directly only when none is showing and nothing is waiting, so
				// queued achievements keep their order.
				if (!Opened && achievements.Count == 0)
				{
					_ = new AchievementUI(achievement);
					return;
				}

				achievements.Add(achievement);
			}
		}

		private void GetMainPanel()
		{
			main_panel = new Panel(new ContentRectangle(0f, 0f, Width, Height), GraphicsCollection.Panel_ach);
			main_panel.horizontal_alignment = HorizontalAlignment.Center;
			main_panel.vertical_alignment = VerticalAlignment.Center;
			// The panel starts one width left and one height up from centre. The open animation
			// moves it to (0, -Height), so it slides in 1300 units horizontally while fading in.
			// The close animation lifts it to -750 while fading out.
			main_panel.Location_local = new(-Width, -Height);
			main_panel.Opacity = 0f;
			main_panel.Mouse_visible = false;

			var close_animation = AnimationPresets.Opacity(0f, 0.2f, Keyframe.EaseIn);
			close_animation.Add(AnimationPresets.Location(new(0f, -Height * 3), 0.2f, Keyframe.EaseIn));
			main_panel.SetCloseAnimation(close_animation);

			var open_animation = AnimationPresets.Opacity(1f, 0.2f, Keyframe.EaseIn);
			open_animation.Add(AnimationPresets.Location(new(0f, -Height), 0.2f, Keyframe.EaseIn));
			main_panel.SetAnimation(open_animation);

			// Column 0 is fixed at 500 for the icon, and column 1 holds the text. Rows 0 and 5 get
			// a relative size of 0.5, and GetBody fills rows 1 to 4.
			grid = new Grid(ContentRectangle.Stretched, 2, 6);
			grid.SetColumn(0, SizeType.Independent, 500f);
			grid.SetRow(0, SizeType.Relative, 0.5f);
			grid.SetRow(grid.Rows_count - 1, SizeType.Relative, 0.5f);
			main_panel.TransferContent(grid);

			main_panel.OnUpdate += delegate
			{
				// While the icon task runs, the open animation is reapplied every frame and the
				// countdown does not start. Once the task is finished the reference is cleared,
				// and timing begins on the next frame.
				if (icon_loading != null)
				{
					if (icon_loading.Finished)
					{
						icon_loading = null;
					}

					main_panel.SetAnimation(open_animation);
					return;
				}

				alive -= Main.ui.Frame_time;
				if (alive > 0f)
				{
					return;
				}

				// Clearing the handlers first means this banner never dequeues twice.
				main_panel.OnUpdate.Clear();
				// The constructor below overwrites the static `main_panel`, so the local copy is
				// the panel that gets closed.
				var _panel = main_panel;

				lock (achievements)
				{
					if (achievements.Count > 0)
					{
						var ach = achievements[0];
						achievements.RemoveAt(0);
						_ = new AchievementUI(ach);
					}
				}

				_panel.CloseWithAnimation();
			};
		}

		private void GetIcon(string path)
		{
			// With no icon file, `icon_loading` stays null and the countdown starts on the first
			// update.
			if (path == null || !File.Exists(path))
			{
				return;
			}

			var _glow = new Image(GraphicsCollection.Ach_glow);
			_glow.horizontal_alignment = HorizontalAlignment.Center;
			_glow.vertical_alignment = VerticalAlignment.Center;
			_glow.Zoom_local = 3f;
			// The glow spans column 0 across every row. Its opacity follows a sine of world time
			// between 0.5 and 1.0, and it only changes while a world is loaded.
			grid.Transfer(_glow, 0, 0, 1, grid.Rows_count);
			_glow.OnUpdate += delegate
			{
				if (Main.World != null && Main.World.loaded)
				{
					float val = Main.World.time.Second_factor + Main.World.time.Seconds_passed;
					_glow.Opacity = 0.75f + (float)Math.Sin(val) * 0.25f;
				}
			};

			var _image = new Image(GraphicsCollection.Ach_glow);
			_image.horizontal_alignment = HorizontalAlignment.Center;
			_image.vertical_alignment = VerticalAlignment.Center;
			_image.Zoom_local = 3f;
			// This image stays invisible at zoom 3 until LoadIcon gives it the icon sprite.
			_image.Opacity = 0f;
			grid.Transfer(_image, 0, 0, 1, grid.Rows_count);
			_image.OnClose += delegate
			{
				// The icon texture is created here rather than shared, so it is disposed when the
				// image closes.
				icon_sprite?.Texture.Dispose();
			};

			icon_loading = ThreadWorker.Tasks.Add(delegate
			{
				LoadIcon(path, _image);
			}, true);
		}

		private void LoadIcon(string path, Image image)
		{
			// Runs on the worker task. The image is sized to the loaded texture, then fades in
			// while zooming from 3 down to 1 over 0.2 s, starting after 0.1 s.
			icon_sprite = new SpriteDirectional(ImageLoader.Get(path).GetTexture2D(Main.graphics.GraphicsDevice));
			image.Graphics = icon_sprite;
			image.Size_local = new(icon_sprite.Width, icon_sprite.Height);
			var animation = AnimationPresets.Opacity(1f, 0.2f);
			animation.Add(AnimationPresets.Zoom(1f, 0.2f));
			animation.SetOffsetInSeconds(0.1f);
			image.SetAnimation(animation);
		}

		private void GetBody(Achievement achievement)
		{
			var _unlocked = LabelPresets.GetDefaultBold(Main.data.Localization.GetAchievement("unlocked"), 20f);
			_unlocked.vertical_alignment = VerticalAlignment.Center;
			_unlocked.Color = LabelPresets.Color_gold;
			grid.Transfer(_unlocked, 1, 1, 1, 1);

			var _separator = new Image(GraphicsCollection.Separator_main_menu_a);
			_separator.vertical_alignment = VerticalAlignment.Center;
			grid.Transfer(_separator, 1, 2, 1, 1);

			var _achievement = LabelPresets.GetDefaultBold(achievement.Name, 20f);
			_achievement.vertical_alignment = VerticalAlignment.Center;
			_achievement.Color = LabelPresets.Color_gold;
			grid.Transfer(_achievement, 1, 3, 1, 1);

			var _info = LabelPresets.GetDefault(achievement.Info, 18f);
			_info.Margin_local = new(24);
			_info.vertical_alignment = VerticalAlignment.Center;
			_info.Color = LabelPresets.Color_silver;
			grid.Transfer(_info, 1, 4, 1, 1);
		}
	}
}
