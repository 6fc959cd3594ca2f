/*
 * Builds one two-column dialog that serves both for loading and for saving a game. The left column
 * browses the save folder, listing subfolders and valid .save files. The right column shows header
 * details and a screenshot preview for the chosen file. The constructor picks a start folder,
 * builds the controls in a fixed order (the main grid first, because the other parts are
 * transferred into it), then fills the list. RepopulateBrowseStack rebuilds the rows whenever the
 * folder, the sort order or the files change. The selected path and its row index selected_id
 * drive the outline, the preview and the buttons, and Load or Save finally hands the path to
 * WorldMaker.
 */
using System;
using System.IO;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STMG.Utility;
using STVisual.Utility;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.UIPresets.MainMenu
{
	/// <summary>
	/// The constructor is private, so instances come only from GetLoad or GetSave, which return the
	/// grid together with a close callback.
	/// </summary>
	public class LoadSaveUI
	{
		private const int Width = 1400;
		private const int Height = 900;

		/// <summary>
		/// True for the load dialog and false for the save dialog. It decides whether autosaves are
		/// listed, whether the name box exists and which action button is built.
		/// </summary>
		private bool load;
		/// <summary>
		/// Folders visited through folder rows, walked by the mouse back and forward buttons in the
		/// main grid's update handler.
		/// </summary>
		private PathHistory history;
		/// <summary>
		/// path is the folder shown; once set from a folder row it ends with Data.Sp, so a name can
		/// be appended directly. selected is the full path of the chosen file, which in save mode
		/// may not exist yet.
		/// </summary>
		private string path, selected, save_name;
		/// <summary>
		/// Row index of selected in browse_stack, or -1 when that file has no row in the current
		/// listing.
		/// </summary>
		private int selected_id;

		//Controls
		private Grid main_grid;

			private Stack browse_stack;
			private ScrollPresets scroll;
			private Label label_path;
			/// <summary>
			/// The outline is a sibling of the scroll rather than a row, so UpdateSelectionPosition
			/// moves it by hand.
			/// </summary>
			private Image selection;

			private Image preview;
			/// <summary>
			/// Wraps a 500x300 texture that is refilled from each save's screenshot and disposed
			/// when the grid closes.
			/// </summary>
			private SpriteDirectional preview_sprite;
			private Grid info_grid;
			private Label
			label_name,
			label_version,
			label_world_size,
			label_world_time,
			label_world_day,
			label_population,
			label_cities,
			label_factories,
			label_trains,
			label_stations,
			label_wealth;
			private TextBlock save_name_block;
	
		/// <summary>
		/// Kept parallel to the rows: index i holds the path of row i, including the "..." parent
		/// row. SetSaveName searches it to map a typed name to a row.
		/// </summary>
		private GrowArray<string> browser_paths;
		/// <summary>
		/// Copied from settings at start and written back by OnSortOptionSelect.
		/// </summary>
		private SortOptions sort;

		private LoadSaveUI(bool load)
		{
			sort = Main.settings.sort;

			// last_save_name is kept relative to the save folder (WorldMaker.Save).
			if(Main.World != null && Main.World.last_save_name != null && File.Exists(Data.GetSaveGamePath() + Main.World.last_save_name))
			{
				save_name = Path.GetFileNameWithoutExtension(Main.World.last_save_name);
				selected = Data.GetSaveGamePath() + Main.World.last_save_name;
				// Strips the file part to get its folder, e.g. root + "maps" + Sp + "city.save"
				// gives root + "maps" + Sp.
				path = selected.Replace(save_name + ".save", "");
			}
			else
			{
				// With no usable last save, the dialog starts at the save root with the localized
				// default name.
				path = Data.GetSaveGamePath();
				save_name = Main.data.Localization.GetMainMenu("save_name");
			}
			this.load = load;
			browser_paths = new(8);
			history = new();
			// The start folder is seeded into history so going back after the first navigation
			// returns here.
			history.Append(path);

			// The order matters: GetMainControls creates main_grid, and GetBrowser creates
			// browse_stack, selection and save_name_block, which RepopulateBrowseStack and
			// SetSaveName use.
			GetMainControls();
			GetBrowser();
			GetInfo();
			GetBorder();

			Defaults.sound_open_ui_main_half.PlayUI();
			RepopulateBrowseStack();
			// force is passed because main_grid has not been placed in a UI yet, and the
			// non-forced check on main_grid.Ui would return early.
			if(selected != null) UpdatePreview(selected, true);
			// GetFile sets selected_id when it meets the selected path during the rebuild, so this
			// places the outline on that row.
			if(selected_id > -1) Reselect();
		}

		public static ControlChild GetLoad()
		{
			var _ui = new LoadSaveUI(true);
			return new(_ui.main_grid, () => _ui.main_grid.CloseWithAnimation(true));
		}

		public static ControlChild GetSave()
		{
			var _ui = new LoadSaveUI(false);
			return new(_ui.main_grid, () => _ui.main_grid.CloseWithAnimation(true));
		}

		/// <summary>
		/// Reads the save header into the info labels, then loads the screenshot that sits beside
		/// the save. A missing save hides only the image and leaves info_grid as it was.
		/// </summary>
		private void UpdatePreview(string file, bool force = false)
		{
			if(!File.Exists(file))
			{
				preview.Opacity = 0;
				return;
			}

			// Skips the work while the grid is closing or detached, because OnClose disposes the
			// preview texture.
			if(!force && (main_grid.Closing || main_grid.Ui == null))
			{
				return;
			}

			var info = SavingHeader.GetInfo(file);
			info_grid.Opacity = 1;
			label_world_size.Text = $"{info.World_x}x{info.World_y}";
			label_version.Text = info.Version.ToString();
			label_name.Text = Path.GetFileNameWithoutExtension(file);
			label_world_time.Text = StrConversions.GetTime(info.Seconds_passed);
			label_world_day.Text = info.Day.ToString();
			label_population.Text = StrConversions.CleanNumber(info.Population);
			label_cities.Text = StrConversions.CleanNumber(info.Cities);
			label_factories.Text = StrConversions.CleanNumber(info.Factories);
			label_trains.Text = StrConversions.CleanNumber(info.Trains);
			label_stations.Text = StrConversions.CleanNumber(info.Stations);
			label_wealth.Text = StrConversions.CleanNumber(info.Wealth);
			

			// The screenshot shares the save's base name, so "city.save" becomes "city.jpg".
			file = file.Replace(".save", ".jpg");
			if(!File.Exists(file))
			{
				preview.Opacity = 0;
				return;
			}
			// A failed reload hides the image instead of letting the exception escape the caller.
			try
			{
				preview_sprite.Atlas.texture.Reload(file);
				preview.Opacity = 1;
			}
			catch 
			{ 
				preview.Opacity = 0;
			}
		}

		/// <summary>
		/// Resets the rows, the outline, selected_id and browser_paths, then adds rows in order:
		/// "..." when below the root, then folders, then autosaves (load mode at the root only),
		/// then this folder's files. GetFile restores selected_id if the selected file gets a row
		/// again.
		/// </summary>
		private void RepopulateBrowseStack()
		{
			browse_stack.Clear();
			selection.Opacity = 0;
			selected_id = -1;
			browser_paths.Clear();
			string full_path = Data.GetSaveGamePath();
			if(path != full_path)
			{
				GetDirectory(GetDirectoryBack(path), "...");
				// Shows the path relative to the root, e.g. root + "maps" + Sp is shown as ".." +
				// Sp + "maps" + Sp.
				label_path.Text = path.Replace(full_path, $"..{Data.Sp}");
			}
			else label_path.Text = $"..{Data.Sp}";
			string[] folders = Directory.GetDirectories(path);
			PopulateDirectories(folders);

			// Autosaves live in a separate folder and are merged into the root listing of the load
			// dialog, ahead of regular saves.
			if(path == full_path && load)
			{
				string auto_save_path = Data.GetAutoSaveGamePath();
				string[] files = Directory.GetFiles(auto_save_path);
				PopulateFiles(files);
			}
			string[] _files = Directory.GetFiles(path);
			PopulateFiles(_files);

			if(!load)
			{
				// In save mode the typed name is rejoined with the new folder, so selected and the
				// override state follow navigation.
				SetSaveName(save_name);
			}
		}

		/// <summary>
		/// Sorts the folders in place, either by name or newest write time first, then adds one
		/// folder row per entry.
		/// </summary>
		private void PopulateDirectories(string[] folders)
		{
			if(sort == SortOptions.Name)
			{
				Array.Sort(folders);
			}
			else
			{
				var sort_arr = new TimeSortData[folders.Length];
				for (int i = 0; i < sort_arr.Length; i++)
				{
					TimeSortData data = new();
					data.date = Directory.GetLastWriteTime(folders[i]);
					data.path = folders[i];
					sort_arr[i] = data;
				}

				Array.Sort(sort_arr, (TimeSortData a, TimeSortData b) => {
					// Comparing b to a gives a descending order, so the most recently written
					// entries come first.
					return b.date.CompareTo(a.date);
				});

				for (int i = 0; i < sort_arr.Length; i++)
				{
					folders[i] = sort_arr[i].path;
				}
			}

			for (int i = 0; i < folders.Length; i++)
			{
				GetDirectory(folders[i], GetDirectoryName(folders[i]));
			}
		}

		/// <summary>
		/// Returns the text after the last slash or backslash, e.g. "saves/maps" gives "maps". With
		/// no separator the input is returned unchanged.
		/// </summary>
		private string GetDirectoryName(string path)
		{
			for (int i = path.Length - 1; i >= 0; i--)
			{
				if(path[i] == '\\' || path[i] == '/')
				{
					return path.Substring(i + 1, path.Length - i - 1);
				}
			}
			return path;
		}

		/// <summary>
		/// Starts at Length - 2 so a trailing separator is skipped: "saves/maps/" gives "saves".
		/// The result has no trailing separator, and the folder row's press handler adds one.
		/// </summary>
		private string GetDirectoryBack(string path)
		{
			for (int i = path.Length - 2; i >= 0; i--)
			{
				if(path[i] == '\\' || path[i] == '/')
				{
					return path.Substring(0, i);
				}
			}
			return path;
		}

		/// <summary>
		/// Adds a folder row that navigates into the given path when pressed. Its id is the stack
		/// count before the transfer, which matches its index in browser_paths.
		/// </summary>
		private void GetDirectory(string path, string name)
		{
			var _main = new Panel(new(0, 0, 0, 40, 1), GraphicsCollection.Panel_dark_grey);
			_main.horizontal_alignment = HorizontalAlignment.Stretched;
			_main.use_multi_texture = true;
			_main.button = MouseButton.All;
			_main.multi_texture_offset = new(browse_stack.Count * 567, path.Length * 4);

			//Grid
			var _grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Stretch);
			_grid.SetColumn(0, SizeType.Absolute, 60);
			_main.TransferContent(_grid);

			//Label
			var _name = LabelPresets.GetDefaultCenter(name);
			_name.horizontal_alignment = HorizontalAlignment.Left;
			_name.Color = LabelPresets.Color_gold;
			_grid.Transfer(_name, 1, 0);
			float _zoom = _name.Zoom_local;
			// Shrinks the label to fit: zoom is min(original, (width - 350) / textWidth). For
			// example, width 850 and text width 1000 give 0.5. The handler does nothing below
			// width 116.
			_grid.OnSizeChange += () => {
				if(_grid.Size_local.X < 116) return;
				var size = _name.GetSizeTextAbs;
				float _zm = (_grid.Size_local.X - 350) / size.X;
				_name.Zoom_local = _zoom > _zm ? _zm : _zoom;
			};

			//Icon
			var icon = new Image(GraphicsCollection.Icon_folder);
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.vertical_alignment = VerticalAlignment.Center;
			_grid.Transfer(icon, 0, 0);
			
			int _id = browse_stack.Count;
			browse_stack.Transfer(_main);

			_main.OnMousePress += () => {
				// Right clicks do not navigate.
				if(Main.ui.Mouse.Button == MouseButton.Right)
				{
					return;
				}
				Defaults.sound_menu_press.PlayUI();

				// Uses the captured parameter path, not this.path, and adds the separator that
				// GetDirectoryBack and GetDirectories leave off.
				this.path = path + Data.Sp;
				history.Append(this.path);
				RepopulateBrowseStack();
			};
			_main.OnMouseEnter += () => {
				selection.Opacity = 1;
				UpdateSelectionPosition(_id);
			};
			_main.OnMouseHold += () => {
				scroll.ScrollVerticalWithMouseObject();
				UpdateSelectionPosition(_id);
			};
			_main.OnMouseWheel += () => {
				scroll.ScrollVerticalWithWheel();
				UpdateSelectionPosition(_id);
			};
			// Leaving a row puts the outline back on the selected row, or hides it.
			_main.OnMouseLeave += Reselect;
			browser_paths.Add(path);
		}
		
		/// <summary>
		/// Made for loading UI, reapplies selection when the state has changed.
		/// </summary>
		private void Reselect()
		{
			// Hides the preview, info and outline when nothing existing is selected. In save mode
			// this covers a typed name with no file yet.
			if(selected == null || !File.Exists(selected))
			{
				preview.Opacity = 0;
				selection.Opacity = 0;
				info_grid.Opacity = 0;
				return;
			}
			if(selected_id == -1)
			{
				selection.Opacity = 0;
				return;
			}

			selection.Opacity = 1;
			UpdateSelectionPosition(selected_id);
		}

		/// <summary>
		/// Places the outline at id times the first row's height, plus the stack's top margin and
		/// its scroll offset. For example, 40 * 3 + 8 - 20 = 108. This assumes all rows share one
		/// height.
		/// </summary>
		private void UpdateSelectionPosition(int id)
		{
			if(id >= 0)
			{
				selection.Location_local = new(0, browse_stack[0].Size_local.Y * id + browse_stack.Margin_local.top + browse_stack.Location_local.Y);
			}
		}

		/// <summary>
		/// Uses the same sort as folders. Only files ending in ".save" that pass
		/// SavingHeader.FileIsValid get a row.
		/// </summary>
		private void PopulateFiles(string[] files)
		{
			if(sort == SortOptions.Name)
			{
				Array.Sort(files);
			}
			else
			{
				var sort_arr = new TimeSortData[files.Length];
				for (int i = 0; i < sort_arr.Length; i++)
				{
					TimeSortData data = new();
					data.date = Directory.GetLastWriteTime(files[i]);
					data.path = files[i];
					sort_arr[i] = data;
				}

				Array.Sort(sort_arr, (TimeSortData a, TimeSortData b) => {
					return b.date.CompareTo(a.date);
				});

				for (int i = 0; i < sort_arr.Length; i++)
				{
					files[i] = sort_arr[i].path;
				}
			}

			for (int i = 0; i < files.Length; i++)
			{
				if(files[i].EndsWith(".save"))
				{
					if(SavingHeader.FileIsValid(files[i], out _)) GetFile(files[i]);
				}
			}
		}

		/// <summary>
		/// Skips files that vanished after listing and names containing characters invalid in file
		/// names.
		/// </summary>
		private void GetFile(string path)
		{
			if(!File.Exists(path))
			{
				return;
			}
			string name = Path.GetFileNameWithoutExtension(path);
			if(!NameValid(name))
			{
				return;
			}

			var _main = new Panel(new(0, 0, 0, 40, 1), GraphicsCollection.Panel_dark_grey);
			_main.horizontal_alignment = HorizontalAlignment.Stretched;
			_main.use_multi_texture = true;
			_main.button = MouseButton.All;
			_main.multi_texture_offset = new(browse_stack.Count * 567, path.Length * 4);

			//Grid
			var _grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Stretch);
			_grid.SetColumn(0, SizeType.Absolute, 60);
			_grid.SetColumn(2, SizeType.Absolute, 40);
			_main.TransferContent(_grid);

			//Label
			var _name = LabelPresets.GetDefaultCenter(Path.GetFileNameWithoutExtension(path));
			_name.horizontal_alignment = HorizontalAlignment.Left;
			_name.Color = LabelPresets.Color_gold;
			_grid.Transfer(_name, 1, 0);
			float _zoom = _name.Zoom_local;
			_grid.OnSizeChange += () => {
				if(_grid.Size_local.X < 116) return;
				var size = _name.GetSizeTextAbs;
				float _zm = (_grid.Size_local.X - 350) / size.X;
				_name.Zoom_local = _zoom > _zm ? _zm : _zoom;
			};

			//Date
			var date = LabelPresets.GetDefaultCenter(GetTime(File.GetLastWriteTime(path)));
			date.horizontal_alignment = HorizontalAlignment.Right;
			date.Color = LabelPresets.Color_gold;
			date.Margin_local = new(8, 0);
			// The date shares the name's column, aligned right with an 8 px margin.
			_grid.Transfer(date, 1, 0);

			//Icon
			var icon = new Image(GraphicsCollection.Icon_file);
			icon.horizontal_alignment = HorizontalAlignment.Center;
			icon.vertical_alignment = VerticalAlignment.Center;
			_grid.Transfer(icon, 0, 0);

			//Delete button
			var _delete = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_destroy);
			_grid.Transfer(_delete, 2, 0);


			int _id = browse_stack.Count;
			browse_stack.Transfer(_main);

			// Relinks the selection to its rebuilt row. In save mode the preview is refreshed
			// because the typed name matches an existing file.
			if(path == selected)
			{
				selected_id = _id;
				if(!load) UpdatePreview(selected);
			}

			// In load mode the first file row added becomes the default selection. At the root
			// that is an autosave, because autosaves are listed first.
			if(selected == null && load)
			{
				selected = path;
				selected_id = _id;
				Reselect();
			}

			_main.OnMousePress += () => {
				if(Main.ui.Mouse.Button == MouseButton.Right)
				{
					return;
				}
				if(selected == path)
				{
					// A second press on the selected row within 0.2 of Last_pressed_time acts as a
					// double-click and loads, in load mode only.
					if(Main.ui.Mouse.Last_pressed_time < 0.2f && load)
					{
						LoadPrompt();
					}
					return;
				}
				Defaults.sound_menu_press.PlayUI();

				Select(_id, path);
			};

			_delete.OnMouseEnter += () => {
				selection.Opacity = 1;
				UpdateSelectionPosition(_id);
			};

			_main.OnMouseEnter += () => {
				selection.Opacity = 1;
				UpdateSelectionPosition(_id);
			};
			_main.OnMouseHold += () => {
				scroll.ScrollVerticalWithMouseObject();
				UpdateSelectionPosition(_id);
			};
			_main.OnMouseWheel += () => {
				scroll.ScrollVerticalWithWheel();
				UpdateSelectionPosition(_id);
			};

			_delete.OnButtonPress += () => {
				// Selects the row first so the confirmation refers to the highlighted save.
				Select(_id, path);
				OnDeleteSavePress(path);
			};

			_delete.OnMouseStillTime += () => {
				TooltipPreset.AttachSimpleRight(_delete, Main.data.Localization.GetGeneral("delete"));
			};

			_delete.OnMouseLeave += Reselect;
			_main.OnMouseLeave += Reselect;
			browser_paths.Add(path);
		}

		/// <summary>
		/// Formats as year-month-day, two spaces, then hour:minute:second, with every part except
		/// the year zero-padded to two digits.
		/// </summary>
		public static string GetTime(DateTime time)
		{
			return $"{time.Year}-{GetDoubleDigit(time.Month)}-{GetDoubleDigit(time.Day)}  {GetDoubleDigit(time.Hour)}:{GetDoubleDigit(time.Minute)}:{GetDoubleDigit(time.Second)}";
		}

		/// <summary>
		/// Pads single digits: 7 gives "07", while 12 stays "12".
		/// </summary>
		private static string GetDoubleDigit(int amount)
		{
			if(amount < 10)
			{
				return "0" + amount;
			}
			return amount.ToString();
		}

		/// <summary>
		/// Updates the preview before storing the new selection. In save mode it copies the file's
		/// base name into the name box.
		/// </summary>
		private void Select(int id, string path)
		{
			UpdatePreview(path, false);
			selected_id = id;
			selected = path;

			if(!load)
			{
				save_name = Path.GetFileNameWithoutExtension(selected);
				save_name_block.Text = save_name;
			}
		}

		/// <summary>
		/// Opens a confirmation whose cancel action does nothing and whose confirm action deletes
		/// the save.
		/// </summary>
		private void OnDeleteSavePress(string path)
		{
			string name = Path.GetFileNameWithoutExtension(path);
			var k = AknowledgeUI.Get(Main.data.Localization.GetGeneral("delete"), Main.data.Localization.GetGeneral("delete_save").Replace("{name}", name), () => {}, () => DeleteSave(path));
			Main.ui_tooltip.Transfer(k);
		}

		/// <summary>
		/// Deletes the save and then its screenshot, each attempt on its own, with errors ignored.
		/// It then rebuilds the list, and Reselect hides the preview because selected no longer
		/// exists.
		/// </summary>
		private void DeleteSave(string path)
		{
			try
			{
				if(File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch{}
			path = path.Replace(".save", ".jpg");
			try
			{
				if(File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch{}
			RepopulateBrowseStack();
			Reselect();
		}

		/// <summary>
		/// The grid starts 40 wide and transparent. Opening fades it in and widens it to Width
		/// after a 0.1 s offset, and closing animates its bounds and fades it out over 0.15 s.
		/// </summary>
		private void GetMainControls()
		{
			main_grid = new(new(0, 0, 40, 900, 1), 2, 1, SizeType.Stretch);
			main_grid.Opacity = 0;
			main_grid.horizontal_alignment = HorizontalAlignment.Center;
			main_grid.vertical_alignment = VerticalAlignment.Center;
			main_grid.SetColumn(1, SizeType.Absolute, 500);

			var rect = main_grid.GetRectangle();
			var anim = AnimationPresets.Bounds(rect, 0.15f, Keyframe.EaseIn); 
			anim.Add(AnimationPresets.Opacity(0, 0.15f));
			main_grid.SetCloseAnimation(anim);
			
			rect.local.width = Width;
			var anim1 = AnimationPresets.Opacity(1, 0.15f);
			anim1.Add(AnimationPresets.Bounds(rect, 0.15f));
			anim1.SetOffsetInSeconds(0.1f);
			main_grid.SetAnimation(anim1);

			main_grid.OnClose += () => {
				// Frees the preview texture. The Closing check in UpdatePreview keeps later hover
				// events from reloading it.
				preview_sprite.Atlas.texture.Dispose();
			};
			main_grid.OnUpdate += () => {
				// The mouse back and forward buttons walk the history on release. A null result
				// means there is no further entry in that direction.
				if(Main.mouse.back == KeyState.Released)
				{
					string back = history.GoBack();
					if(back == null) return;

					Defaults.sound_menu_press.PlayUI();
					path = back;
					if(!load)
					{
						selected = path + save_name + ".save";
					}

					RepopulateBrowseStack();
				}
				else if(Main.mouse.forward == KeyState.Released)
				{
					string forward = history.GoForward();
					if(forward == null) return;

					Defaults.sound_menu_press.PlayUI();
					path = forward;

					if(!load)
					{
						selected = path + save_name + ".save";
					}

					RepopulateBrowseStack();
				}
			};
		}

		/// <summary>
		/// Builds the left column: a 40 px header with the path label and sort button, the
		/// scrolling list, and a 56 px name row that is collapsed to 0 in load mode.
		/// </summary>
		private void GetBrowser()
		{
			var main = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
			main.use_multi_texture = true;
			main.Use_scissors = true;
			main_grid.Transfer(main, 0, 0);

			//Grid
			var grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Stretch);
			grid.SetRow(0, SizeType.Absolute, 40);
			grid.SetRow(2, SizeType.Absolute, (load ? 0 : 56));
			main.TransferContent(grid);

			//Scroll
			scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0, 8, 4, 8));
			scroll.HideScroll();
			grid.Transfer(scroll.Main_control, 0, 1);

			browse_stack = new(ContentRectangle.Zero);
			browse_stack.horizontal_alignment = HorizontalAlignment.Stretched;
			browse_stack.Margin_local = new(8);
			browse_stack.Optimized = true;
			browse_stack.draw_only_on_parent = true;
			// Scroll limits are recomputed whenever the list's size changes, e.g. after every
			// rebuild.
			browse_stack.OnSizeChange += ValidateScroll;
			scroll.SetContent(browse_stack);

			//Selection
			selection = new Image(new(0, 0, 0, 40, 1), GraphicsCollection.Panel_outline);
			selection.Opacity = 0;
			selection.Margin_local = new(8, 0);
			grid.Transfer(selection, 0, 1);

			// Because the outline is not inside the scrolled stack, each scroll repositions it
			// over the selected row.
			scroll.OnScroll += () => {
				UpdateSelectionPosition(selected_id);
			};

			//2nd row
			var grid2_main = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			grid2_main.use_multi_texture = true;
			grid.Transfer(grid2_main, 0, 0);
			var grid2 = new ControlCollection(ContentRectangle.Stretched);
			grid2_main.TransferContent(grid2);

			label_path = LabelPresets.GetDefault("");
			label_path.vertical_alignment = VerticalAlignment.Center;
			label_path.Margin_local = new(16);
			label_path.Color = LabelPresets.Color_gold;
			grid2.Transfer(label_path);

			var _button_sort = ButtonPresets.Icon(new(0, 0, 40, 40, 1), GraphicsCollection.Icon_sort);
			_button_sort.horizontal_alignment = HorizontalAlignment.Right;
			grid2.Transfer(_button_sort);

			_button_sort.OnMouseStillTime += () => {
				GetSortTooltip(_button_sort);
			};

			_button_sort.OnButtonPress += () => {
				OpenSortOptions(_button_sort);
			};

			if(!load) grid.Transfer(GetSaveNameControl(), 0, 2);
		}

		private void GetSortTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral("sort"));
		}

		private void OpenSortOptions(IControl parent)
		{
			var items = new IdItem[]
			{
				new(0, Main.data.Localization.GetGeneral("by_date")),
				new(1, Main.data.Localization.GetGeneral("by_name"))
			};
			var dd = new Dropdown(new(parent.Size_local.X, 40), 10);
			// Item ids 0 and 1 match the enum values Date and Name, so (int)sort picks the current
			// option.
			dd.SetItems((int)sort, items);	
			dd.PlaceBellow(parent);
			dd.On_select += OnSortOptionSelect;
		}

		private void OnSortOptionSelect(IdItem option)
		{
			// Id 0 maps to Date and any other id to Name. The list is rebuilt first, then the
			// choice is saved to settings.
			if(option.id == 0)
			{
				sort = SortOptions.Date;
			}
			else
			{
				sort = SortOptions.Name;
			}

			RepopulateBrowseStack();

			Main.settings.sort = sort;
			Main.settings.Save();
		}

		private void ValidateScroll()
		{
			// The outline spans the stack's unzoomed width minus 16, i.e. the 8 px margin on each
			// side.
			selection.Size_local = new(browse_stack.Size.X / browse_stack.Zoom - 16, 40);
			// Content height counts one extra 40 px row. For example, 30 rows give 1240; with an
			// 800 px viewport the max scroll is 440 and the bar is max(50, 800 / 1240 * 800) =
			// 516.
			float size = (browse_stack.Count + 1) * 40;
			float height = scroll.Main_control.Size.Y / scroll.Main_control.Zoom;
			if(height < size)
			{
				scroll.SetVerticalMaxScroll((int)(size - height));
				scroll.SetVerticalScrollSize(Math.Max(50, (int)(height / size * height)));
				scroll.ShowScroll();

				// Clamps the offset to no lower than height - size (here -440), so a shorter list
				// does not stay scrolled past its end.
				size = Math.Max(browse_stack.Location_local.Y, height - size);
				browse_stack.SetAnimation(AnimationPresets.Location(new(0, size), 0.1f));
			}
			else
			{
				// When everything fits, the scroll is reset and the list slides back to the top.
				scroll.SetVerticalMaxScroll(0);
				scroll.HideScroll();
				browse_stack.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
			}
		}

		/// <summary>
		/// The name box accepts at most 50 characters. Any text change strips invalid characters
		/// and refits the box, while typed changes also update selected through SetSaveName.
		/// </summary>
		private IControl GetSaveNameControl()
		{
			var _main = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			_main.use_multi_texture = true;

			save_name_block = TextBlockPresets.Get(save_name, 18, true);
			save_name_block.Margin_local = new(10000);
			save_name_block.character_limit = 50;
			_main.TransferContent(save_name_block);
			save_name_block.OnTextChange += () => {
				save_name_block.Text = ValidateSaveName();
				FitSaveName();
			};
			save_name_block.OnTypedTextChange += () => {
				SetSaveName(save_name_block.Text);
			};
			return _main;
		}

		/// <summary>
		/// Builds selected from the folder, the name and ".save", then looks it up in
		/// browser_paths. A match gives the row id, so the outline and the override label follow.
		/// Otherwise selected_id becomes -1.
		/// </summary>
		private void SetSaveName(string name)
		{
			save_name_block.Text = ValidateSaveName();
			FitSaveName();

			save_name = name;
			selected = path + save_name + ".save";
			
			for (int i = 0; i < browser_paths.Count; i++)
			{
				if(selected == browser_paths[i]) 
				{
					selected_id = i;
					Reselect();
					UpdatePreview(selected, false);
					return;
				}
			}
			selected_id = -1;
			Reselect();
			UpdatePreview(selected, false);
		}

		/// <summary>
		/// Scales the text down to the parent width minus 16: a parent of 416 and text of 500 give
		/// zoom 0.8. Otherwise zoom is 1, and nothing happens below width 16.
		/// </summary>
		private void FitSaveName()
		{
			if(save_name_block.Parent.Size_local.X < 16)
			{
				return;
			}
			var size = save_name_block.GetSizeTextAbs;
			if(size.X > save_name_block.Parent.Size_local.X - 16)
			{
				save_name_block.Zoom_local = (save_name_block.Parent.Size_local.X - 16) / size.X;
			}
			else save_name_block.Zoom_local = 1;
		}
		private string ValidateSaveName()
		{
			var array = new GrowArray<char>(save_name_block.Text.ToCharArray());
			// Walks backwards so RemoveAt never shifts an index that is still to be checked.
			for (int i = array.Count - 1; i >= 0; i--)
			{
				if(!ValidChar(array[i]))
				{
					array.RemoveAt(i);
				}
			}
			return new string(array.GetSpan());
		}

		private bool NameValid(string name)
		{
			for (int i = name.Length - 1; i >= 0; i--)
			{
				if(!ValidChar(name[i]))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks against Path.GetInvalidFileNameChars, whose set depends on the platform.
		/// </summary>
		public static bool ValidChar(char c)
		{
			foreach (char item in Path.GetInvalidFileNameChars())
			{
				if (item == c)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Builds the right column, 500 px wide: a 300 px preview row, the stretched info body, and
		/// a 40 px button row.
		/// </summary>
		private void GetInfo()
		{
			//main
			var main = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
			main.use_multi_texture = true;
			main_grid.Transfer(main, 1, 0);

			var grid = new Grid(ContentRectangle.Stretched, 1, 3, SizeType.Stretch);
			grid.SetRow(0, SizeType.Absolute, 300);
			grid.SetRow(2, SizeType.Absolute, 40);
			main.TransferContent(grid);

			grid.Transfer(GetInfoBody(), 0, 1);
			grid.Transfer(GetPreview(), 0, 0);
			grid.Transfer(GetButtons(), 0, 2);
		}

		private IControl GetPreview()
		{
			// The 500x300 size matches the column width and the preview row height.
			var tex = GraphicsWrap.Get(Main.graphics.GraphicsDevice, 500, 300, SurfaceFormat.Color);
			preview_sprite = new(tex);
			preview = new Image(preview_sprite);
			preview.Opacity = 0;
			return preview;
		}

		private IControl GetInfoBody()
		{
			//Grid
			info_grid = new(new(0, 0, 0, 480, 1), 1, 12, SizeType.Stretch);
			info_grid.horizontal_alignment = HorizontalAlignment.Stretched;
			info_grid.vertical_alignment = VerticalAlignment.Center;
			info_grid.Margin_local = new(64, 16);
			info_grid.Opacity = 0;

			var header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			header.use_multi_texture = true;
			// The header panel spans rows 0 to 2, behind the name, world size and version labels.
			info_grid.Transfer(header, 0, 0, 1, 3);

			int row = 0;
			info_grid.Transfer(GetLabel(out label_name, HorizontalAlignment.Center, true), 0, row++);
			info_grid.Transfer(GetLabel(out label_world_size), 0, row++);
			info_grid.Transfer(GetLabel(out label_version), 0, row++);
			float _zoom = label_name.Zoom_local;
			// Caps the name label's zoom so it fits the grid width minus 16.
			info_grid.OnSizeChange += () => {
				if(info_grid.Size_local.X < 16) return;
				var size = label_name.GetSizeTextAbs;
				float _zm = (info_grid.Size_local.X - 16) / size.X;
				label_name.Zoom_local = _zoom > _zm ? _zm : _zoom;
			};

			// Row 3 is left empty as a gap, and the body panel spans rows 4 to 11, behind eight
			// name and value pairs that share a row each.
			row++;
			var body = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			body.use_multi_texture = true;
			info_grid.Transfer(body, 0, row, 1, info_grid.Rows_count - row);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetGeneral("time_played")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_world_time), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetGeneral("day")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_world_day), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_population")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_population), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_cities")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_cities), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_factories")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_factories), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_trains")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_trains), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_stations")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_stations), 0, row++);
			info_grid.Transfer(GetLabelName(Main.data.Localization.GetHUD("tooltip_wealth")), 0, row);
			info_grid.Transfer(GetLabelResult(out label_wealth), 0, row++);

			return info_grid;
		}

		private Label GetLabelName(string name)
		{
			var label = LabelPresets.GetDefaultCenter(name, 14);
			label.Color = LabelPresets.Color_silver;
			label.horizontal_alignment = HorizontalAlignment.Left;
			label.Margin_local = new(16);
			return label;
		}

		/// <summary>
		/// Returns the same label it outputs, so the caller can transfer it and keep the reference
		/// in one step.
		/// </summary>
		private Label GetLabelResult(out Label label)
		{
			label = LabelPresets.GetDefaultCenter("", 14);
			label.Color = LabelPresets.Color_silver;
			label.horizontal_alignment = HorizontalAlignment.Right;
			label.Margin_local = new(16);
			return label;
		}

		private Label GetLabel(out Label label, HorizontalAlignment alignment = HorizontalAlignment.Center, bool bold = false)
		{
			label = bold ? LabelPresets.GetDefaultBoldCenter("") : LabelPresets.GetDefaultCenter("");
			label.Color = LabelPresets.Color_silver;
			label.horizontal_alignment = alignment;
			return label;
		}

		/// <summary>
		/// The back button closes the dialog. The second button is Load or Save depending on mode,
		/// and its enabled state is re-evaluated on every update.
		/// </summary>
		private IControl GetButtons()
		{
			var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			panel.use_multi_texture = true;

			var grid = new Grid(ContentRectangle.Stretched, 2, 1, SizeType.Stretch);
			panel.TransferContent(grid);

			//Back button
			var _button_back = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("go_back"));
			_button_back.OnButtonPress += () => main_grid.CloseWithAnimation(true);
			grid.Transfer(_button_back, 0, 0);

			if(load)
			{
				//Load button
				var _button_load = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("load"));
				_button_load.OnButtonPress += LoadPrompt;
				grid.Transfer(_button_load, 1, 0);

				_button_load.OnUpdate += () => {
					_button_load.Enabled = selected != null;
				};
			}
			else
			{
				//Save button
				var _button_save = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("save"));
				_button_save.OnButtonPress += SavePrompt;
				grid.Transfer(_button_save, 1, 0);

				_button_save.OnUpdate += () => {
					// ValidToSave also rewrites this button's caption, so its content is expected
					// to be a Label.
					_button_save.Enabled = ValidToSave((Label)_button_save.Content);
				};
			}

			return panel;
		}

		/// <summary>
		/// Loads directly unless a game is running with at least 120 s of real time and more than 3
		/// s since the last manual save. For example, a total of 500 with the last save at 498
		/// loads directly. Otherwise the player chooses between loading and saving first.
		/// </summary>
		private void LoadPrompt()
		{
			if(Main.game_state != GameState.InGame || Main.World.Real_time_total < 120 || Main.World.Real_time_total <= Main.World.last_manaul_save + 3)
			{
				Load();
				return;
			}

			var k = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("save_question"), Main.data.Localization.GetMainMenu("unsaved"), Load, SaveAndLoad, Main.data.Localization.GetMainMenu("load_game"), Main.data.Localization.GetMainMenu("save_load"));
			Main.ui_tooltip.Transfer(k);
		}

		private void SaveAndLoad()
		{
			InGameMainMenu.SaveCurrentGame();
			Load();
		}

		private void Load()
		{
			var world = Main.World;
			WorldMaker.Load(selected, true);

			// The same world instance afterwards means nothing new was loaded, so the menu stays
			// open.
			if(Main.World == world)
			{
				return;
			}

			Main.game_state = GameState.InGame;
			MainMenu.Close();
		}

		private void SavePrompt()
		{
			// Clears focus from the name box before saving. An existing file needs an override
			// confirmation.
			Main.ui.Focus(null);
			if(!File.Exists(selected))
			{
				Save();
				return;
			}

			var k = AknowledgeUI.Get(Main.data.Localization.GetMainMenu("override_question"), Main.data.Localization.GetMainMenu("overrides").Replace("{name}", GetSaveName()), () => {}, Save, Main.data.Localization.GetGeneral("cancel"), Main.data.Localization.GetGeneral("override"));
			Main.ui_tooltip.Transfer(k);
		}

		private void Save()
		{
			WorldMaker.Save(Main.World, GetSaveName(), true, true);
			// Records the manual save time that LoadPrompt compares against.
			Main.World.last_manaul_save = Main.World.Real_time_total;
			main_grid.CloseWithAnimation(true);
		}

		/// <summary>
		/// Removes ".save" and the save root, e.g. root + "maps" + Sp + "city.save" gives "maps" +
		/// Sp + "city".
		/// </summary>
		private string GetSaveName()
		{
			string name = selected.EndsWith(".save") ? selected.Substring(0, selected.Length - ".save".Length) : selected;
			return name.Replace(Data.GetSaveGamePath(), "");
		}

		/// <summary>
		/// Relabels the button to override when the name matches a listed row. An existing file is
		/// always savable; otherwise the name must be non-empty and free of invalid file-name
		/// characters.
		/// </summary>
		private bool ValidToSave(Label label)
		{
			if(selected_id != -1)
			{
				label.Text = Main.data.Localization.GetGeneral("override");
			}
			else label.Text = Main.data.Localization.GetGeneral("save");

			if(File.Exists(selected))
			{
				return true;
			}

			char[] chars = Path.GetInvalidFileNameChars();
			for (int i = 0; i < save_name.Length; i++)
			{
				for (int j = 0; j < chars.Length; j++)
				{
					if(save_name[i] == chars[j])
					{
						return false;
					}
				}
			}
			return save_name.Length > 0;
		}

		private void GetBorder()
		{
			var img = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_main_trim);
			// The trim image spans both columns of the main grid.
			main_grid.Transfer(img, 0, 0, 2);
		}


		/// <summary>
		/// The values 0 and 1 double as the sort dropdown's item ids.
		/// </summary>
		public enum SortOptions : int
		{
			Date,
			Name
		}

		/// <summary>
		/// Pairs a path with its last write time so paths can be sorted newest first.
		/// </summary>
		private struct TimeSortData
		{
			public DateTime date;
			public string path;
		}
	}
}
