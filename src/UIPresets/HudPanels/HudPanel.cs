/*
 * Builds and manages one draggable HUD window with a header, a row of category tabs and a clipped
 * content area that shows one IHudPanel at a time. The static Open, Close and Toggle methods work
 * through the static main instance, so at most one window is tracked at a time. The private
 * constructor registers itself there and builds the controls in order. GetMainControl must run
 * first because the other builders transfer into main_grid, and PopulateCategory needs content.
 * Picking a tab runs SetCategory, which restyles the tab labels and swaps the content panel
 * through PopulateCategory. The last dragged position is kept in a static field and reused by the
 * next window.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.MainMenu;
using Sweet_Transit.UIPresets.TrainAndRoute;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using UiKeyframe = STMG.UI.Keyframe;

namespace Sweet_Transit.UIPresets.HudPanels
{
	public class HudPanel
	{
		public const int Height_header = 53;
		public const int Height_categories = 60;

		public static int Width => Main.settings.compact_ui ? 1500 : 1600;
		public static int Height => Main.settings.compact_ui ? 900 : 1200;



		private static HudPanel main;
		private Grid main_grid;
		private ControlCollection content;
		private IHudPanel panel;
		private ControlCollection[] categories;
		private Category category;
		private Vector2 drag_offset;

		/// <summary>
		/// Static so that the next window is created at the position the previous one was last
		/// dragged to.
		/// </summary>
		private static Vector2 last_position;


		/// <summary>
		/// True only while main is set, its grid is not playing its close animation and it is still
		/// attached to a UI. Close clears main immediately, so this turns false as soon as closing
		/// starts.
		/// </summary>
		public static bool Opened => main != null && !main.main_grid.Closing && main.main_grid.Ui != null;
		public static Category? Open_category => Opened ? main.category : null;

		private HudPanel(Category category)
		{
			main = this;
			this.category = category;
			GetMainControl();
			GetCategories();
			GetBorder();
			GetHeader();

			// Keeps the window on screen whenever its size changes. GetHeader also fires this
			// event when a header drag ends.
			main_grid.OnSizeChange += () =>
			{
				ControlPlacement.ClampToScreen(main_grid, Main.window.GWidth, Main.window.GHeight);
			};
		}

		public static void Toggle()
		{
			if (Opened)
			{
				Defaults.sound_button_press.PlayUI();
				Close();
			}
			else
			{
				Open(Category.Progression);
			}
		}

		/// <summary>
		/// When a window is already open, this only switches its category, with no sound and no new
		/// window. Otherwise it builds a window and hands its grid to the main GUI.
		/// </summary>
		public static void Open(Category category, bool play_sound = true)
		{
			if (Opened)
			{
				if (category != main.category)
				{
					main.SetCategory(category);
				}

				return;
			}

			Main.ui_gui.Transfer(new HudPanel(category).main_grid);

			if (play_sound)
			{
				Defaults.sound_open_ui_soft.PlayUI();
			}
		}

		public static void Close()
		{
			if (Opened)
			{
				main.main_grid.CloseWithAnimation(true);
				// Cleared right away rather than after the animation, so an Open that follows
				// builds a fresh window while the old one is still animating out.
				main = null;
			}
		}

		private void GetMainControl()
		{
			// One column and three rows: the header (row 0, 53 high), the category tabs (row 1, 60
			// high) and the content (row 2, not sized here).
			main_grid = new Grid(new ContentRectangle(last_position.X, last_position.Y, Width, Height, 0), 1, 3);
			main_grid.horizontal_alignment = HorizontalAlignment.Center;
			main_grid.vertical_alignment = VerticalAlignment.Center;
			// Starts at zoom 0, so the open animation's zoom to 1 scales the window up from
			// nothing.
			main_grid.Zoom_local = 0;
			main_grid.OnMouseActionPress += () =>
			{
				Main.ui_gui.MoveToTop(main_grid);
			};
			main_grid.SetRow(0, SizeType.Fixed, Height_header);
			main_grid.SetRow(1, SizeType.Fixed, Height_categories);

			Panel background = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_metal_background);
			background.use_multi_texture = true;
			// Spans from row 1 to the last row (Rows_count - 1 = 2 rows), leaving the header row
			// to its own leather panel.
			main_grid.Transfer(background, 0, 1, main_grid.Columns_count, main_grid.Rows_count - 1);

			ControlContainer content_container = new(ContentRectangle.Stretched);
			content_container.Use_scissors = true;
			main_grid.Transfer(content_container, 0, 2, 1, 1);

			content = new ControlCollection(ContentRectangle.Stretched);
			content_container.TransferContent(content);

			var open_animation = AnimationPresets.Zoom(1f, 0.08f, UiKeyframe.EaseOut);
			open_animation.Add(AnimationPresets.Opacity(1f, 0.08f, UiKeyframe.EaseOut));
			main_grid.SetAnimation(open_animation);

			var close_animation = AnimationPresets.Zoom(0f, 0.1f);
			close_animation.Add(AnimationPresets.Opacity(0f, 0.1f));
			main_grid.SetCloseAnimation(close_animation);
		}

		private void GetHeader()
		{
			Panel header = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_leather_header);
			header.use_multi_texture = true;
			main_grid.Transfer(header, 0, 0, 1, 1);

			ControlCollection header_collection = new ControlCollection(ContentRectangle.Stretched);
			header.TransferContent(header_collection);

			Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetInfoPanel("info_panel"), 20);
			label.Color = LabelPresets.Color_gold;
			header_collection.Transfer(label);

			Button button_close = ButtonPresets.EngravingIcon(new ContentRectangle(0, 0, 42, 32, 1), GraphicsCollection.Icon_close);
			button_close.horizontal_alignment = HorizontalAlignment.Right;
			button_close.vertical_alignment = VerticalAlignment.Bottom;
			button_close.Margin_local = new FloatSpace(5, 15, 5, 6);
			header_collection.Transfer(button_close);
			button_close.OnButtonPress += Close;

			button_close.OnMouseStillTime += () =>
			{
				RoutesUI.GetCloseTooltip(button_close);
			};

			// Dragging is wired only when compact_ui is off, so a compact window cannot be moved
			// by its header.
			if (Main.settings.compact_ui) return;

			header.OnMousePress += StartWindowDrag;
			header.OnMouseHold += WindowDrag;
			header.OnMouseRelease += () => { main_grid.OnSizeChange.Invoke(); };
		}

		private void StartWindowDrag()
		{
			var rectangle = main_grid.Parent.GetRectangleGlobal();
			// Converts the mouse into the parent's local space and stores how far it sits from the
			// grid's corner. For example, with the parent at (100,0), zoom 2, the mouse at
			// (300,40) and the grid at (50,10), the offset is (100,20) - (50,10) = (50,10).
			drag_offset = (main_grid.Ui.Mouse.Position.ToVector2() - rectangle.global.Location) / rectangle.global.zoom - main_grid.Location_local;
		}

		private void WindowDrag()
		{
			var rectangle = main_grid.Parent.GetRectangleGlobal();
			// Uses the same conversion as StartWindowDrag, so the grid keeps the grabbed point
			// under the mouse.
			var position = (main_grid.Ui.Mouse.Position.ToVector2() - rectangle.global.Location) / rectangle.global.zoom - drag_offset;
			main_grid.Location_local = position;
			last_position = position;
		}



		private void GetCategories()
		{
			Panel panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
			panel.use_multi_texture = true;

			// One tab per enum name. The loop casts indexes back to Category, so the enum values
			// must stay contiguous from 0.
			var categories_count = typeof(Category).GetEnumNames().Length;
			Grid category_grid = new Grid(ContentRectangle.Stretched, categories_count, 1);
			panel.TransferContent(category_grid);
			categories = new ControlCollection[categories_count];

			for (int i = 0; i < categories_count; i++)
			{
				category_grid.Transfer(GetCategoryButton((Category)i), i, 0, 1, 1);
			}

			// Runs once the categories array is filled, using the category given to the
			// constructor, to show the first content panel.
			PopulateCategory();

			main_grid.Transfer(panel, 0, 1, 1, 1);
		}

		private IControl GetCategoryButton(Category category)
		{
			ControlCollection control = new ControlCollection(ContentRectangle.Stretched);
			categories[(int)category] = control;
			control.mouse_pass = false;

			// The selected tab's label is created at size 18 and the others at 16.
			Label label = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetInfoPanel(category.ToString()), category == this.category ? 18 : 16);
			label.Color = LabelPresets.Color_gold;
			control.Transfer(label);

			control.OnMousePress += () => SetCategory(category);

			control.OnMouseEnter += () =>
			{
				if (category != this.category)
				{
					label.SetAnimation(AnimationPresets.Zoom(1f, 0.2f));
					Defaults.sound_button_enter.PlayUI();
				}
			};

			control.OnMouseLeave += () =>
			{
				if (category != this.category)
				{
					// 0.8888889 is 16/18, the same ratio as the unselected and selected label
					// sizes.
					label.SetAnimation(AnimationPresets.Zoom(0.8888889f, 0.2f));
				}
			};


			if (category == this.category)
			{
				control.Transfer(SettingsUI.GetCategoryLine(label));
			}

			return control;
		}

		private void SetCategory(Category category)
		{
			if (this.category == category)
			{
				return;
			}

			this.category = category;

			Defaults.sound_button_press.PlayUI();

			for (int i = 0; i < categories.Length; i++)
			{
				// Each tab collection holds its label at index 0. Anything after it is a category
				// line from GetCategoryButton or an earlier SetCategory, and every one is closed
				// before the newly selected tab gets its own line.
				Label label = (Label)categories[i][0];
				label.SetAnimation(AnimationPresets.Zoom(i == (int)category ? 1f : 0.8888889f, 0.2f));

				if (categories[i].Count > 1)
				{
					for (int j = 1; j < categories[i].Count; j++)
					{
						if (!categories[i][j].Closing)
						{
							categories[i][j].CloseWithAnimation(true);
						}
					}
				}

				if ((int)category == i)
				{
					categories[i].Transfer(SettingsUI.GetCategoryLine(label));
				}
			}

			PopulateCategory();
		}

		private void GetBorder()
		{
			Image image = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_trim);
			main_grid.Transfer(image, 0, 1, main_grid.Columns_count, main_grid.Rows_count - 1);
		}



		private void PopulateCategory()
		{
			IHudPanel new_panel = null;

			switch (category)
			{
				case Category.Progression:
					new_panel = new ProgressionPanel();
					break;

				case Category.Stats:
					new_panel = new StatsPanel();
					break;

				case Category.Blueprints:
					new_panel = new BlueprintsPanel();
					break;
			}

			if (new_panel != null)
			{
				// On the first call the panel goes straight into content. Later calls let the old
				// panel close itself and place the new one in the same parent.
				if (panel == null)
				{
					panel = new_panel;
					content.Transfer(panel.Main_control);
				}
				else
				{
					panel.ReplaceWith(new_panel);
					panel = new_panel;
				}
			}
			else if (panel != null)
			{
				panel.Close();
				panel = null;
			}
		}



		public enum Category
		{
			Progression,
			Stats,
			Blueprints,
		}
	}
}
