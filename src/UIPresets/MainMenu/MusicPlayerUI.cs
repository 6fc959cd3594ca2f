/*
 * Builds a music player panel that shows the current song's name and author, and in its full form
 * also its elapsed and total time, a progress bar and play, previous, next and shuffle buttons.
 * The private constructors choose between that full panel, which stays until closed, and a slim
 * popup with only name and author that closes itself after a delay. GetMainControl has to run
 * first because it creates main_grid, which the other builders fill. Update runs on each panel
 * update and copies the song that is playing into the labels. The static visible flag is set on
 * construction and cleared on close, and GetTemp uses it to show only one popup at a time.
 */
using STMG.UI.Control;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using STVisual;
using STMG.UI;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.HudTime;
using Sweet_Transit.UIPresets.Tooltips;
using Microsoft.Xna.Framework.Media;
using Control = STMG.UI.Control;

namespace Sweet_Transit.UIPresets.MainMenu
{
	public class MusicPlayerUI
	{
		public const int Width = 500;
		public const int Height_name = 60;
		public const int Height_author = 40;
		/// <summary>
		/// Also used to place the popup vertically in GetMainControl(float).
		/// </summary>
		public const int Height_time = 80;
		public const int Height_controls = 60;
		public const int Margin = 30;
		public const int Height = 300;
		/// <summary>
		/// Shared by every instance. GetTemp checks it, but Get does not.
		/// </summary>
		private static bool visible = false;

		private Panel main_panel;

		private Grid main_grid;

		private Label label_name;
		private Label label_artist;
		private Label label_time;
		private Label label_time_total;
		/// <summary>
		/// The progress bar image; Update sets its width on each update.
		/// </summary>
		private Image fill;

		/// <summary>
		/// Is used to show ui until close
		/// </summary>
		private MusicPlayerUI()
		{
			visible = true;
			GetMainControl();
			GetName();
			GetTime();
			GetControls();
			GetTrim();
		}

		/// <summary>
		/// Is used to show ui for seconds
		/// </summary>
		private MusicPlayerUI(float seconds)
		{
			visible = true;
			// The popup skips GetTime and GetControls, so label_time stays null and Update stops
			// after setting the name and author.
			GetMainControl(seconds);
			GetName();
			GetTrim();
		}

		/// <summary>
		/// Returns a UI that shows until close
		/// </summary>
		public static Control.IControl Get()
		{
			return new MusicPlayerUI().main_panel;
		}

		/// <summary>
		/// Transfers a new UI that shows for 5 seconds
		/// </summary>
		public static void GetTemp()
		{
			// No popup is shown while a panel is already visible, while game_state is at or below
			// Menu in enum order, or when the music is muted: volume 0.8 × music 0 gives 0, so
			// nothing is shown.
			if (visible) return;
			if (Main.game_state <= GameState.Menu) return;
			if (Main.settings.volume * Main.settings.music <= 0f) return;
			
			Control.Panel panel = new MusicPlayerUI(5f).main_panel;
			// The panel is handed to the root GUI, which then owns it; its close handler clears
			// visible.
			Main.ui_gui.Transfer(panel);
		}

		private void Update()
		{
			var song = Main.sound_system.Song_manager.Current;

			// Searches the song table for the entry whose song equals the current one. If none
			// matches, the labels keep their old text.
			SongEntity entity = null;
			for (int i = 0; i < Main.data.Songs.Length; i++)
			{
				if (Main.data.Songs[i].song == song)
				{
					entity = Main.data.Songs[i];
					break;
				}
			}
			if (entity == null) return;

			label_name.Text = entity.name;
			label_artist.Text = entity.Author;
			// A null label_time marks the popup, which has no time row or progress bar.
			if (label_time == null) return;
			label_time.Text = GetTime((int)MediaPlayer.PlayPosition.TotalSeconds);
			label_time_total.Text = GetTime((int)song.Duration.TotalSeconds);

			// Played time divided by total time, for example 90 s of 180 s gives 0.5.
			float fill_progress = (float)(MediaPlayer.PlayPosition.TotalSeconds / song.Duration.TotalSeconds);
			// The one-argument Vector2 puts the same value in both components. The value is the
			// track width times the progress, so a 400-wide track at 0.5 gives 200.
			fill.Size_local = new Vector2(fill.Parent.Size_local.X * fill_progress);
			// When the bar is narrower than its sprite, the zoom shrinks the sprite to fit: a
			// sprite 40 wide in a 20-wide bar gets zoom 0.5. Otherwise the zoom stays at 1.
			if (fill.Size_local.X < fill.Graphics.Width)
			{
				fill.Zoom_local = fill.Size_local.X / fill.Graphics.Width;
			}
			else
			{
				fill.Zoom_local = 1f;
			}
		}

		private string GetTime(int number)
		{
			// 125 seconds gives 2 and 5, shown as "2:05". Seconds get a leading zero and minutes
			// do not.
			int minutes = number / 60;
			int seconds = number % 60;
			return minutes + ":" + seconds.ToString().PadLeft(2, '0');
		}

		private void GetMainControl(float seconds)
		{
			// Places the popup below the HUD time panel plus one time row, divided by the 0.75
			// zoom set on the panel below.
			float height = (HudTimeUI.Height + MusicPlayerUI.Height_time) / 0.75f;

			// Starts at x 500, one panel width out, and the open animation slides it to 0 while it
			// fades in.
			main_panel = new Panel(new ContentRectangle(500, height, Width, 120, 1.0f), GraphicsCollection.Panel_menu_shadow);
			main_panel.horizontal_alignment = HorizontalAlignment.Right;
			main_panel.vertical_alignment = VerticalAlignment.Top;
			main_panel.OnUpdate += Update;
			main_panel.Mouse_visible = false;
			main_panel.Zoom_local = 0.75f;

			main_panel.OnClose += () =>
			{
				MusicPlayerUI.visible = false;
			};

			main_panel.Opacity = 0f;
			STMG.UI.Animation animation = AnimationPresets.Opacity(1f, 0.4f, Keyframe.EaseOut);
			animation.Add(AnimationPresets.Location(
				new Vector2(0, main_panel.Location_local.Y), 0.4f, Keyframe.EaseOut
			));
			main_panel.SetAnimation(animation);

			animation = AnimationPresets.Opacity(0, 0.4f, Keyframe.EaseIn);
			animation.Add(AnimationPresets.Location(
				new Vector2(500, main_panel.Location_local.Y), 0.4f, Keyframe.EaseIn
			));
			// The seconds offset holds the fade-out and slide back to x 500 until the popup has
			// shown for that long. Once the open animation ends, the handler below starts the
			// close.
			animation.SetOffsetInSeconds(seconds);
			main_panel.SetCloseAnimation(animation);
			main_panel.OnAnimationEnd += () => main_panel.CloseWithAnimation(true);

			// Four rows: rows 1 and 2 have fixed pixel heights for name and author, and rows 0 and
			// 3 share the rest as padding.
			main_grid = new Grid(ContentRectangle.Stretched, 1, 4, SizeType.Percent);
			main_panel.TransferContent(main_grid);

			main_grid.SetRow(1, SizeType.Pixels, Height_name);
			main_grid.SetRow(2, SizeType.Pixels, Height_author);
		}

		private void GetMainControl()
		{
			// The full panel sits 100 left and 250 up from its right-middle anchor. The compact UI
			// setting moves it to 0,0.
			ContentRectangle content = new ContentRectangle(-100, -250, 500, 300, 1.0f);
			if (Main.settings.compact_ui)
			{
				content.local.x = 0f;
				content.local.y = 0f;
			}

			main_panel = new Panel(content, GraphicsCollection.Panel_menu_shadow);
			main_panel.horizontal_alignment = HorizontalAlignment.Right;
			main_panel.vertical_alignment = VerticalAlignment.Middle;
			main_panel.OnUpdate += Update;

			main_panel.OnClose += () =>
			{
				visible = false;
			};

			main_panel.Opacity = 0f;
			main_panel.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
			main_panel.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));

			// Six rows: rows 1 to 4 are fixed for name, author, time and controls, and rows 0 and
			// 5 are padding.
			main_grid = new Grid(ContentRectangle.Stretched, 1, 6, SizeType.Percent);
			main_panel.TransferContent(main_grid);

			main_grid.SetRow(1, SizeType.Pixels, Height_name);
			main_grid.SetRow(2, SizeType.Pixels, Height_author);
			main_grid.SetRow(3, SizeType.Pixels, Height_time);
			main_grid.SetRow(4, SizeType.Pixels, Height_controls);
		}

		private void GetName()
		{
			// Labels start empty; Update fills them with the matched song's data.
			label_name = LabelPresets.GetDefaultBoldCenter("", 20f);
			label_name.Color = LabelPresets.Color_silver;
			main_grid.Transfer(label_name, 0, 1, 1, 1);

			label_artist = LabelPresets.GetDefaultCenter("", 16f);
			label_artist.Color = LabelPresets.Color_silver;
			main_grid.Transfer(label_artist, 0, 2, 1, 1);
		}

		private void GetTime()
		{
			// Three columns: elapsed time, the track, and total time. The middle column is given a
			// percent size of 3.
			Grid slider_grid = new Grid(ContentRectangle.Stretched, 3, 1);
			slider_grid.SetColumn(1, SizeType.Percent, 3f);
			main_grid.Transfer(slider_grid, 0, 3, 1, 1);

			label_time = LabelPresets.GetDefaultCenter("", 14f);
			label_time.Location_local = new Vector2(8, 0);
			label_time.Color = LabelPresets.Color_silver;
			slider_grid.Transfer(label_time, 0, 0, 1, 1);

			label_time_total = LabelPresets.GetDefaultCenter("", 14f);
			label_time_total.Color = LabelPresets.Color_silver;
			label_time_total.Location_local = new Vector2(-8, 0);
			slider_grid.Transfer(label_time_total, 2, 0, 1, 1);

			// A 9-pixel-high track. The fill inside it starts at zero size until Update sets its
			// width.
			Panel slider_panel = new Panel(new ContentRectangle(0, 0, 0, 9, 1), GraphicsCollection.Panel_slider_track_h_slim);
			slider_panel.horizontal_alignment = HorizontalAlignment.Stretch;
			slider_panel.vertical_alignment = VerticalAlignment.Middle;
			slider_panel.Margin_local = new FloatSpace(16f, 12f);
			fill = new Image(ContentRectangle.Zero, GraphicsCollection.Panel_slider_fill_h_slim);
			fill.vertical_alignment = VerticalAlignment.Stretch;
			slider_panel.TransferContent(fill);
			slider_grid.Transfer(slider_panel, 1, 0, 1, 1);
		}

		private void GetControls()
		{
			Grid controls_grid = new Grid(ContentRectangle.Stretched, 5, 1);
			controls_grid.Margin_local = new FloatSpace(20, 0);
			main_grid.Transfer(controls_grid, 0, 4, 1, 1);

			// The starting icon follows the current state in the same way the update handler below
			// does: the play icon while playing.
			ISpriteUI graphics = MediaPlayer.State == MediaState.Playing ?
				GraphicsCollection.Icon_music_play :
				GraphicsCollection.Icon_music_pause;
			var _play = ButtonPresets.Icon(new ContentRectangle(0f, 0f, 100f, 60f, 1f), graphics);
			_play.Margin_local = new FloatSpace(50);
			_play.horizontal_alignment = HorizontalAlignment.Middle;
			_play.vertical_alignment = VerticalAlignment.Middle;
			_play.OnMouseStillTime += () =>
			{
				if (MediaPlayer.State == MediaState.Playing)
				{
					TooltipPreset.AttachSimpleBellow(_play, Main.data.Localization.GetHUD("tooltip_pause"));
				}
				else
				{
					TooltipPreset.AttachSimpleBellow(_play, Main.data.Localization.GetHUD("tooltip_play"));
				}
				
			};
			controls_grid.Transfer(_play, 2, 0, 1, 1);
			_play.OnButtonPress += () =>
			{
				_ = ((Image)_play.Content);
				// Pausing goes through the song manager, while resuming calls MediaPlayer
				// directly.
				if (MediaPlayer.State == MediaState.Playing)
				{
					Main.sound_system.Song_manager.Pause();
				}
				else
				{
					MediaPlayer.Resume();
				}
			};
			// Refreshing the icon on each update keeps it right even when playback changes from
			// somewhere else.
			_play.OnUpdate += () =>
			{
				var music_state = (Image)_play.Content;
				if (MediaPlayer.State == MediaState.Playing)
				{
					music_state.Graphics = GraphicsCollection.Icon_music_play;
				}
				else
				{
					music_state.Graphics = GraphicsCollection.Icon_music_pause;
				}
			};

			var _back = ButtonPresets.Icon(new ContentRectangle(0f, 0f, 100f, 60f, 1f), GraphicsCollection.Icon_music_back);
			_back.horizontal_alignment = HorizontalAlignment.Middle;
			_back.vertical_alignment = VerticalAlignment.Middle;
			_back.OnMouseStillTime += () =>
			{
				TooltipPreset.AttachSimpleBellow(_back, Main.data.Localization.GetTutorial("previous"));
			};
			controls_grid.Transfer(_back, 1, 0, 1, 1);
			_back.OnButtonPress += () =>
			{
				// Going back from index 0 wraps to the last song, and the next button wraps from
				// the last song to 0.
				if (SongPlayer.Current == 0)
				{
					SongPlayer.SetSong(Main.data.Songs.Length - 1);
				}
				else
				{
					SongPlayer.SetSong(SongPlayer.Current - 1);
				}
			};

			var _next = ButtonPresets.Icon(new ContentRectangle(0f, 0f, 100f, 60f, 1f), GraphicsCollection.Icon_music_next);
			_next.horizontal_alignment = HorizontalAlignment.Middle;
			_next.vertical_alignment = VerticalAlignment.Middle;
			_next.OnMouseStillTime += () =>
			{
				TooltipPreset.AttachSimpleBellow(_next, Main.data.Localization.GetTutorial("next"));
			};
			controls_grid.Transfer(_next, 3, 0, 1, 1);
			_next.OnButtonPress += () =>
			{
				if (SongPlayer.Current == Main.data.Songs.Length - 1)
				{
					SongPlayer.SetSong(0);
				}
				else
				{
					SongPlayer.SetSong(SongPlayer.Current + 1);
				}
			};

			ISpriteUI shuffle_graphics = SongPlayer.Shuffle ? 
				GraphicsCollection.Icon_shuffle_on : 
				GraphicsCollection.Icon_shuffle_off;
			var _shuffle = ButtonPresets.Icon(new ContentRectangle(0f, 0f, 100f, 60f, 1f), shuffle_graphics);
			_shuffle.horizontal_alignment = HorizontalAlignment.Middle;
			_shuffle.vertical_alignment = VerticalAlignment.Middle;
			_shuffle.OnMouseStillTime += () =>
			{
				TooltipPreset.AttachSimpleBellow(_shuffle, Main.data.Localization.GetHUD("tooltip_shuffle"));
			};
			controls_grid.Transfer(_shuffle, 4, 0, 1, 1);
			// The shuffle flag and its icon are flipped together so they stay in step.
			_shuffle.OnButtonPress += () =>
			{
				var shuffle_state = (Image)_shuffle.Content;
				if (SongPlayer.Shuffle)
				{
					shuffle_state.Graphics = GraphicsCollection.Icon_shuffle_off;
					SongPlayer.Shuffle = false;
				}
				else
				{
					shuffle_state.Graphics = GraphicsCollection.Icon_shuffle_on;
					SongPlayer.Shuffle = true;
				}
			};
		}

		private void GetTrim()
		{
			Image trim = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim_full);
			// The trim spans every column and row, so it covers the whole grid whichever layout
			// built it.
			main_grid.Transfer(trim, 0, 0, main_grid.Columns_count, main_grid.Rows_count);
		}
	}
}
