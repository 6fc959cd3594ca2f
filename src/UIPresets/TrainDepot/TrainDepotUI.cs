/*
 * Shows one train depot's window. The window has a header strip with a state label and action
 * buttons, and a body listing the depot's queued trains as rows of wagons that scroll vertically
 * and horizontally. The constructor stores the instance in the static main field, builds the
 * header with GetInfo and the body with GetBody, and then hooks Update to the window's per-frame
 * update. Each frame Update compares user.queue with depot_stack and rebuilds the rows when they
 * differ, reusing the row controls of queue items that remain. The selected row is tied to
 * TrainPresetUI: selecting a row opens that window, and once it is closed the selection is
 * cleared.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using System;
using STMG.UI.Control;
using Sweet_Transit.GameData;
using STVisual.Utility;
using Sweet_Transit.UIPresets.HudNotifications;
using Sweet_Transit.UIPresets.SmartTools;
using STMG.UI.Utility;
using System.Collections.Generic;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Tutorial;

namespace Sweet_Transit.UIPresets.TrainDepot
{
	public class TrainDepotUI
	{
		public const int Item_height = 77;
		/// <summary>
		/// Unscaled tile width. Times 0.4 it gives the 51.2-unit tile spacing that
		/// RearrangeBackground uses for its lines and end shading.
		/// </summary>
		public const float Tile_length = 128f;
		public const int Body_height = 395;

		/// <summary>
		/// Most recently built window. The static entry points AddWagon and IncreaseDepotModifier
		/// act on it, and closing clears it only if it still points at the closing instance.
		/// </summary>
		public static TrainDepotUI main;

		internal SelectionUITemplate template;

		internal TrainDepotUser user;

		internal ScrollPresets items_scroll;

		/// <summary>
		/// Horizontal offset, kept between GetMaxScroll() and 0. It is applied as a left margin to
		/// the background, the numbers and every row's wagons, so all of them move together.
		/// </summary>
		internal float scroll_x;

		ControlCollection items;
		ControlCollection background;
		ControlCollection background_numbers;

		/// <summary>
		/// One row per user.queue entry, in the same order. StackChanged compares the two index by
		/// index.
		/// </summary>
		internal DepotStackItemUI[] depot_stack;

		/// <summary>
		/// Active wagon drag, updated every frame until its Update returns false.
		/// </summary>
		WagonDragItem drag;

		SelectionArrow arrow;
		DepotStackItemUI selected;

		public static int Width => Main.settings.compact_ui ? 1070 : 1100;
		IControl main_control => template.main_control;
		public bool Closed => main_control.Ui == null || main_control.Closing;

		/// <summary>
		/// Reading this may clear a stale selection, because SelectedValid drops rows that are
		/// closing or detached.
		/// </summary>
		public TrainQueueItem Selected_item => SelectedValid() ? selected.Item : null; 


		TrainDepotUI(TrainDepotUser user)
		{
			this.user = user;
			
			main = this;

			template = new SelectionUITemplate(user.Data.name, Width, true, Body_height);
			template.OnNameChange += (string name) => user.Data.name = name;
			template.button_locate.OnButtonPress += () => Main.World.camera.look_at_position = user.position;

			// The main check stops an older window's close from unregistering a newer window.
			// CloseArrow also cancels a pending train pick.
			template.main_control.OnClose += () =>
			{
				if (main == this) main = null;
				CloseArrow();
			};
			main_control.OnMouseActionPress += () =>
			{
				// Clicking the depot window keeps the preset window above it.
				if (TrainPresetUI.Opened) Main.ui_gui.MoveToTop(TrainPresetUI.Main_control);
			};

			// Update reads depot_stack and items_scroll, so it is attached only after GetBody has
			// created them.
			GetInfo();
			GetBody();

			template.main_control.OnUpdate += Update;
		}

		/// <summary>
		/// The constructor is private, so this is how a window is built. The instance stays
		/// reachable through main and through the handlers on the returned control.
		/// </summary>
		public static IControl Get(UIInstance instance, TrainDepotUser user)
		{
			var main = new TrainDepotUI(user);
			return main.main_control;
		}

		/// <summary>
		/// Passing null clears the selection. If the preset window is already open, only its price
		/// is refreshed. Otherwise a non-null selection opens it for this depot.
		/// </summary>
		internal void SelectStack(DepotStackItemUI item)
		{
			if (selected == item) return;
			selected?.MarkSelected(false);
			selected = item;
			selected?.MarkSelected(true);

			if (TrainPresetUI.Opened) TrainPresetUI.main.UpdatePrice();
			else if(selected != null) TrainPresetUI.Open(this);
		}

		/// <summary>
		/// Returns true if the wagon was placed. With no valid selection the wagon starts a new
		/// queued train: the rows are rebuilt, the new last row is selected, and the list is
		/// scrolled to the bottom.
		/// </summary>
		public static bool AddWagon(WagonItem item)
		{
			if (main.Closed) return false;
			if(!main.SelectedValid())
			{
				main.user.queue.Add(new TrainQueueItem(new WagonList(item)));
				main.Repopulate();
				main.SelectStack(main.depot_stack[main.depot_stack.Length - 1]);
				main.ValidateScroll(true);
				return true;
			}
			// The summed length is truncated to one decimal before the comparison. For example,
			// 5.37 + 1.2 = 6.57 becomes 65 tenths, which is 6.5, so a max of 6.5 still accepts the
			// wagon.
			if ((int)((main.selected.Item.GetTileLength() + item.entity.Length) * 10) / 10f > main.user.Data.Max_train_length) return false;
			// The insert index equals the wagon count, so the wagon goes at the end of the train.
			main.selected.Item.wagons.Add(item, main.Selected_item.wagons.Count);
			main.selected.PopulateWagons();
			return true;
		}

		public void Repopulate() => Repopulate(false);
		internal void StartDrag(WagonDragItem drag) => this.drag = drag;

		/// <summary>
		/// The wheel and the mouse move the vertical scroll. Horizontal dragging needs the middle
		/// button or Ctrl+left. The pixel delta is divided by zoom: moving 30 px right at zoom 1.5
		/// raises scroll_x by 20, toward 0.
		/// </summary>
		public void Scroll()
		{
			items_scroll.ScrollVerticalWithMouseObject();
			if (Main.ui.Mouse.Button != MouseButton.Middle && (Main.ui.Mouse.Button != MouseButton.Left || !Main.keys.Ctrl)) return;
			var drag = -(Main.ui.Mouse.Position.X - Main.ui.Mouse.Past_position.X) / main_control.Zoom;
			ScrollHorizontal(scroll_x - drag);
		}
		public void ScrollHorizontal(float x)
		{
			scroll_x = Math.Clamp(x, GetMaxScroll(), 0);
			background_numbers.Margin_local = background.Margin_local = new FloatSpace(scroll_x, 0, 0, 0);
			for (int i = 0; i < depot_stack.Length; i++) depot_stack[i].wagons.Margin_local = new FloatSpace(scroll_x, 0, 0, 0);
		}
		/// <summary>
		/// For each row with wagons, this measures from the row's wagon container to its last wagon
		/// in local units, negated, and adds a third of the width so the last wagon stays in view.
		/// The most negative row wins. For example, a last wagon 900 units in with Width 1100 gives
		/// -533.3. Short rows would give a positive value, which is clamped to 0.
		/// </summary>
		public float GetMaxScroll()
		{
			float x = 0;
			for (int i = 0; i < depot_stack.Length; i++)
				if(depot_stack[i].wagon_sprites.Count > 0)
					x = Math.Min(x, -(depot_stack[i].wagon_sprites.Last.main_control.Location.X - depot_stack[i].wagons.Location.X) / main_control.Zoom + Width / 3f);
			if (x > 0) x = 0;
			return x;
		}
		/// <summary>
		/// Redraws the tile lines when the depot's max train length may have changed.
		/// </summary>
		public static void IncreaseDepotModifier()
		{
			if (main == null || main.Closed) return;
			main.RearrangeBackground();
		}

		/// <summary>
		/// Rows are rebuilt first so the selection, drag and scroll checks work on the current
		/// rows. Closing the preset window clears the selection on the next frame.
		/// </summary>
		void Update()
		{
			if (StackChanged()) Repopulate(true);
			if (!TrainPresetUI.Opened && SelectedValid()) SelectStack(null);
			if (drag != null && !drag.Update(this)) drag = null;
			items_scroll.UpdatePos();
		}

		/// <summary>
		/// Rows are stacked from y = 4 using each row's full height. Rows still at zero opacity are
		/// placed at once and faded in, while the others slide to their new y. The final size, with
		/// 9 units of padding, fires OnSizeChange and so runs ValidateScroll.
		/// </summary>
		void Repopulate(bool force)
		{
			if (force || StackChanged()) UpdateStack();
			float y = 4f;
			for (int i = 0; i < depot_stack.Length; i++)
			{
				if (depot_stack[i].Main_control.Opacity == 0)
				{
					depot_stack[i].Main_control.Location_local = new Vector2(0, y);
					depot_stack[i].Main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
				}
				else depot_stack[i].Main_control.SetAnimation(AnimationPresets.Location(new Vector2(0, y), 0.2f));
				depot_stack[i].wagons.Margin_local = new FloatSpace(scroll_x, 0, 0, 0);
				y += depot_stack[i].Main_control.Size_local_total.Y;
			}
			items.Size_local = new Vector2(0, y + 9);
		}
		/// <summary>
		/// c is the content height and p is the visible height in local units. For example, c = 800
		/// and p = 400 give a max scroll of 400 and a thumb of 200 (never under 50). The offset is
		/// kept from going past the bottom, and override_offset forces it to exactly p - c. If p is
		/// 0 or the content fits, the list returns to the top and the bar is hidden.
		/// </summary>
		void ValidateScroll(bool override_offset = false)
		{
			float c = items.Size_local.Y, p = items_scroll.Main_control.Size.Y / items_scroll.Main_control.Zoom;
			if (p < c && p != 0)
			{
				items_scroll.SetVerticalMaxScroll((int)(c - p));
				items_scroll.SetVerticalScrollSize((int)Math.Max(50, p / c * p));
				items_scroll.ShowScroll();
				c = Math.Max(override_offset ? -100000 : items.Location_local.Y, p - c);
				if (c != items.Location_local.Y) items.SetAnimation(AnimationPresets.Location(new Vector2(0, c), 0.1f));
			}
			else
			{
				items_scroll.SetVerticalMaxScroll(0);
				items_scroll.HideScroll();
				items.SetAnimation(AnimationPresets.Location(Vector2.Zero, 0.1f));
			}
		}

		/// <summary>
		/// Lookups run before any closing. GetItemControl nulls out each row it reuses, so the old
		/// entries still non-null afterwards belong to removed queue items and are closed.
		/// </summary>
		void UpdateStack()
		{
			var stack = new DepotStackItemUI[user.queue.Count];
			for (int i = 0; i < user.queue.Count; i++) stack[i] = GetItemControl(user.queue[i]);
			for (int i = 0; i < depot_stack.Length; i++) depot_stack[i]?.Main_control.CloseWithAnimation(true);
			depot_stack = stack;
		}
		DepotStackItemUI GetItemControl(TrainQueueItem item)
		{
			// Matching is by reference. Nulling the taken slot means a duplicate queue entry
			// cannot receive the same control twice.
			for (int i = 0; i < depot_stack.Length; i++)
			{
				if (depot_stack[i] != null && depot_stack[i].Item == item)
				{
					var control = depot_stack[i];
					depot_stack[i] = null;
					return control;
				}
			}
			var result = new DepotStackItemUI(item, this);
			items.Transfer(result.Main_control);
			return result;
		}
		/// <summary>
		/// Any difference in count or in the reference at an index counts as a change, so
		/// reordering the queue also triggers a rebuild.
		/// </summary>
		bool StackChanged()
		{
			if (user.queue.Count != depot_stack.Length) return true;
			for (int i = 0; i < user.queue.Count; i++)
				if (user.queue[i] != depot_stack[i].Item) return true;
			return false;
		}

		void GetInfo()
		{
			var grid = new Grid(ContentRectangle.Zero, 13, 1, SizeType.Content);
			grid.horizontal_alignment = HorizontalAlignment.Left;
			grid.vertical_alignment = VerticalAlignment.Middle;
			// The left margin keeps the state label clear of the panel's trim, which covers the
			// strip's first units.
			grid.Margin_local = new FloatSpace(16, 0);
			// The odd columns 1..11 are narrow separators 3 wide, and the even columns
			// 2..12 hold buttons 40 wide. Column 0 is as wide as the state label's text.
			for (int i = 1; i < grid.Columns_count - 1; i+=2)
			{
				grid.SetColumn(i, SizeType.Pixel, 3);
				grid.SetColumn(i + 1, SizeType.Pixel, 40);
			}


			// Column 12, the last one, holds the info icon. Its tooltip shows the depot length
			// stats.
			grid.Transfer(GetStateInfo(), 0, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
			grid.Transfer(GetNewButton(), 2, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 3, 0);
			grid.Transfer(GetPresetButton(), 4, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 5, 0);
			grid.Transfer(GetCopyButton(), 6, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 7, 0);
			grid.Transfer(GetControlButton(), 8, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 9, 0);
			grid.Transfer(GetSettingsButton(), 10, 0);
			grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 11, 0);

			var _icon_info = new Image(GraphicsCollection.Icon_info);
			_icon_info.horizontal_alignment = HorizontalAlignment.Middle;
			_icon_info.vertical_alignment = VerticalAlignment.Center;
			_icon_info.Mouse_visible = true;
			_icon_info.OnMouseStillTime += () => GetInfoTooltip(_icon_info);
			grid.Transfer(_icon_info, 12, 0);

			template.info.TransferContent(grid);
		}
		IControl GetStateInfo()
		{
			var _label = LabelPresets.GetDefaultCenter("", 16);
			_label.Color = LabelPresets.Color_gold;
			_label.Margin_local = new FloatSpace(1000);
			_label.Mouse_visible = true;
			// The text and colour are refreshed every frame instead of being set once.
			_label.OnUpdate += () => UpdateStateInfoText(_label);
			_label.OnMouseStillTime += () =>
			{
				// The blocked-route explanation appears only when it applies: the depot is
				// enabled, has queued trains, and its start signal segment is reserved.
				if (user.Data.enabled && user.Data.queue.Count > 0 && user.Connection_start.signal_segment.Reserved)
					HudProblemsItem.GetTooltip(HudProblemsItem.ProblemType.Depot_route_blocked, _label);
			};
			return _label;
		}
		void UpdateStateInfoText(Label label)
		{
			// Gold is reset first so a past red state does not persist. The disabled state takes
			// precedence over blocked, and blocked over idle.
			label.Color = LabelPresets.Color_gold;
			if (!user.Data.enabled)
			{
				label.Text = Main.data.Localization.GetDepotUI("state_disabled");
				label.Color = LabelPresets.Color_red;
			}
			else if(user.Connection_start.signal_segment.Reserved)
			{
				label.Text = Main.data.Localization.GetDepotUI("state_blocked");
				label.Color = LabelPresets.Color_red;
			}
			else label.Text = Main.data.Localization.GetDepotUI("state_idle");
		}

		IControl GetNewButton()
		{
			var _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_add);
			_button.SetTag((short)UITag.DepotAddTrain);
			_button.OnMouseStillTime += () => GetNewTooltip(_button);
			_button.OnUpdate += () =>
			{
				// In the expansion tutorial a new train can be started only when the queue is
				// empty and the preset window is closed. Otherwise the button needs a selected row
				// or a closed preset window.
				if (Main.World.Tutorial is ExpansionTutorialSystem) _button.Enabled = !TrainPresetUI.Opened && user.queue.Count == 0;
				else _button.Enabled = SelectedValid() || !TrainPresetUI.Opened;
			};
			_button.OnButtonPress += () =>
			{
				// Clearing the selection means AddWagon will start a new queued train. If the
				// preset window is already open, SelectStack(null) only refreshes its price.
				SelectStack(null);
				if (!TrainPresetUI.Opened)
				{
					TrainPresetUI.Open(this);
				}
			};
			return _button;
		}
		void GetNewTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("add_train"));
		}
		IControl GetPresetButton()
		{
			var _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_folder);
			_button.OnMouseStillTime += () => GetPresetTooltip(_button);
			_button.OnButtonPress += ExpandWagonDropdown;
			_button.OnUpdate += () => _button.Enabled = Main.World.train_presets.Count > 0 && !(Main.World.Tutorial is ExpansionTutorialSystem);
			return _button;
		}
		/// <summary>
		/// One entry per saved preset. The method passes itself as the repopulate callback, so
		/// removing a preset rebuilds the dropdown. The visible count is 70% of the back buffer
		/// height over 70: 1080 px gives 10 rows.
		/// </summary>
		void ExpandWagonDropdown()
		{
			GrowArray<IControl> dropdown = new GrowArray<IControl>(Main.World.train_presets.Count);
			for (int i = 0; i < Main.World.train_presets.Count; i++)
				dropdown.Add(GetWagons(Main.World.train_presets[i], Color.White, user.Data.Max_train_length, ExpandWagonDropdown));
			ButtonPresets.PopulateEngravingDropdown(dropdown.ToArray(), template.info, SelectPreset, null, (int)(Main.graphics.PreferredBackBufferHeight * 0.7f / 70), above: true);
		}
		/// <summary>
		/// Builds a preview: the wagons at 0.4 zoom fill the left cell, and an 80-wide paper panel
		/// on the right holds a remove button above the length label.
		/// </summary>
		public static IControl GetWagons(WagonList wagons, Color color, float length, Action repopulate = null)
		{
			var box = new ControlContainer(ContentRectangle.Stretched);
			box.mouse_pass = true;
			box.Use_scissors = true;
			var grid = new Grid(ContentRectangle.Stretched, 2, 2);
			grid.SetColumn(1, SizeType.Pixel, 80);
			grid.SetRow(0, SizeType.Pixel, 40);
			box.TransferContent(grid);

			var wagon_control = new ControlCollection(ContentRectangle.Stretched);
			wagon_control.Zoom_local = 0.4f;
			wagon_control.update_children = false;
			grid.Transfer(wagon_control, 0, 0, 1, 2);

			float x = 8 * 2;
			// Placement stops once x reaches 2000 local units, which limits the sprites built for
			// very long lists. x starts at 16.
			for (int i = 0; i < wagons.Count && x < 2000; i++)
			{
				var wagon = new WagonSprite(wagons[i]);
				wagon.SetColor(color);
				wagon.main_control.vertical_alignment = VerticalAlignment.Center;
				wagon.main_control.Location_local = new Vector2(x, 0);
				x += wagon.main_control.Size_local.X;
				wagon_control.Transfer(wagon.main_control);
			}

			var panel_paper = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
			panel_paper.use_multi_texture = true;
			panel_paper.mouse_pass = true;
			grid.Transfer(panel_paper, 1, 0, 1, 2);
			var grid2 = new Grid(ContentRectangle.Stretched, 1, 2);
			panel_paper.TransferContent(grid2);
			// Truncated to one decimal like the check in AddWagon. The label turns red when the
			// preview exceeds the given length.
			var l = (int)(wagons.GetLength() * 10) / 10f;
			var result_l = LabelPresets.GetDefaultCenter(wagons.GetLength().GetRounded(), 15);
			result_l.Color = l <= length ? LabelPresets.Color_silver : LabelPresets.Color_red;
			result_l.Mouse_visible = true;
			result_l.Margin_local = new FloatSpace(1000);
			grid2.Transfer(result_l, 0, 1);
			result_l.OnMouseStillTime += () => GetLengthTooltip(panel_paper);

			var _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_close);
			grid2.Transfer(_button, 0, 0);
			_button.OnMouseStillTime += () => GetDestroyTooltip(panel_paper);
			// After the preset is removed, nested controls such as the open dropdown are cleared
			// before the optional callback rebuilds the list.
			_button.OnButtonPress += () =>
			{
				Main.World.train_presets.Remove(wagons);
				Main.ui.ClearNestedControls();
				repopulate?.Invoke();
			};
			return box;
		}

		static void GetDestroyTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("remove_preset"));
		}
		static void GetLengthTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetTrainUI("length_tiles"));
		}
		/// <summary>
		/// id indexes train_presets. The train is queued undeployed, and the cost is applied only
		/// when valid; otherwise only the error sound plays.
		/// </summary>
		void SelectPreset(int id)
		{
			var item = new TrainQueueItem(Main.World.train_presets[id].Copy());
			var cost = item.GetBuildCost();
			if (cost.Valid)
			{
				Defaults.sound_select.PlayUI();
				item.deploy = false;
				user.queue.Add(item);
				cost.ApplyCost();
			}
			else Defaults.sound_error.PlayUI();
		}
		public static void GetPresetTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("add_preset"));
		}
		IControl GetCopyButton()
		{
			var _button =  ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_select);
			_button.OnMouseStillTime += () => GetSelectTooltip(_button);
			_button.OnButtonPress += () => Select(_button);
			// Copying needs at least one train in the world and is blocked in the expansion
			// tutorial.
			_button.OnUpdate += () => _button.Enabled = Main.World.trains.count > 0 && !(Main.World.Tutorial is ExpansionTutorialSystem);
			return _button;
		}

		/// <summary>
		/// Enters pick mode. Any earlier registration is removed first, so only one pick is
		/// pending. The next left click then runs SelectAction, and CloseArrow is passed as the
		/// cancel action. The arrow is placed in the tooltip layer, pointing at the button.
		/// </summary>
		void Select(IControl parent)
		{
			CloseArrow();
			Main.World.Mouse_left_action.Remove(this);
			Main.World.Mouse_left_action.Add(this, SelectAction, CloseArrow);
			arrow = new SelectionArrow(GraphicsCollection.Selection_arrow.draw_sprites[0], parent);
			Main.ui_tooltip.Transfer(arrow);
		}
		/// <summary>
		/// The hovered object must resolve to a Train. Its cost is updated before the validity
		/// check. Every failed path plays the error sound.
		/// </summary>
		void SelectAction()
		{
			if(Main.World.selected.Hover != null)
			{
				var train = Main.World.selected.Hover.Get_select_user as Train;
				if (train != null)
				{
					var item = new TrainQueueItem(train);
					var cost = item.GetBuildCost();
					cost.Update();
					if (cost.Valid)
					{
						Defaults.sound_select.PlayUI();
						item.deploy = false;
						user.queue.Add(item);
						cost.ApplyCost();
					}
					else Defaults.sound_error.PlayUI();
				}
				else Defaults.sound_error.PlayUI();
			}
			else Defaults.sound_error.PlayUI();

			// Turning the press into a hold stops later checks in this frame from seeing it as a
			// fresh click.
			if (Main.mouse.left == STMG.Utility.KeyState.Press)
				Main.mouse.left = STMG.Utility.KeyState.Hold;
			Main.World.Mouse_left_action.Remove(this);
			CloseArrow();
		}
		/// <summary>
		/// Can be called repeatedly. The World check lets it run even when no world exists.
		/// </summary>
		void CloseArrow()
		{
			if (Main.World != null) Main.World.Mouse_left_action.Remove(this);
			if (arrow != null)
			{
				arrow.Close(false);
				arrow = null;
			}
		}

		void GetSelectTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetDepotUI("copy_train"));
		}

		IControl GetSettingsButton()
		{
			var button = new Button(ContentRectangle.Zero, GraphicsCollection.Icon_gear);
			button.horizontal_alignment = HorizontalAlignment.Middle;
			button.vertical_alignment = VerticalAlignment.Center;
			button.Size_local = new Vector2(button.Graphics.Width, button.Graphics.Height);
			// Enabled only when the depot has queued trains and the world's D_trains limitation is
			// set.
			button.OnUpdate += () => button.Enabled = user.Data.queue.Count > 0 && Main.World.Limitations.D_trains;
			button.OnButtonPress += () => GetSettings(button);

			// Built by hand rather than from ButtonPresets. It greys out when disabled and zooms
			// on hover and press, each with its own sound.
			button.OnEnabled += () => button.Color = Color.White;
			button.OnDisabled += () => button.Color = Color.Gray;
			button.OnMouseEnter += () =>
			{
				Defaults.sound_button_enter.PlayUI();
				button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
			};
			button.OnMouseLeave += () =>
			{
				button.SetAnimation(AnimationPresets.Zoom(1, 0.15f));
			};
			button.OnMousePress += () =>
			{
				Defaults.sound_button_press.PlayUI();
				button.SetAnimation(AnimationPresets.Zoom(0.9f, 0.15f));
			};
			button.OnMouseRelease += () =>
			{
				button.SetAnimation(AnimationPresets.Zoom(1.15f, 0.15f));
			};
			return button;
		}

		void GetSettings(IControl parent)
		{
			var dropdown = new Dropdown(new Vector2(parent.Size_local.X, 40), 10);
			// The ids are read by OnSettingsSelect: 1 deploys all and 0 sells all.
			var items = new IdItem[]
			{
				new IdItem(1, Main.data.Localization.GetDepotUI("deploy_all")),
				new IdItem(0, Main.data.Localization.GetTrainUI("sell_all")),
			};
			dropdown.SetItems(-1, items);
			dropdown.PlaceBellow(parent);
			dropdown.On_select += OnSettingsSelect;
		}

		void OnSettingsSelect(IdItem item)
		{
			switch (item.id)
			{
				case 0:
					// The loop runs backwards so RemoveAt does not shift unvisited entries.
					// Entries whose can_remove is false are kept and not refunded.
					for (int i = user.queue.Count - 1; i >= 0; i--)
						if (user.queue[i].can_remove)
						{
							user.queue[i].Refund(-1);
							user.queue.RemoveAt(i);
						}
					// An empty queue can no longer be blocked, so the depot's blocked-route
					// problem is unregistered.
					if (user.queue.Count == 0) Main.World.Problems.Depot_route_blocked.Unregister(user);
					Defaults.sound_sell.PlayUI();
					break;
				case 1:
					// Only trains that already have a route are flagged for deployment.
					for (int i = 0; i < user.queue.Count; i++) if (user.queue[i].route != null) user.queue[i].deploy = true;
					break;
			}
		}

		IControl GetControlButton()
		{
			var _button = ButtonPresets.Icon(ContentRectangle.Stretched, GraphicsCollection.Icon_pause);
			var _image = (Image)_button.Content;
			// The icon is refreshed every frame: pause while the depot is enabled, play while it
			// is disabled.
			_button.OnUpdate += () => SetControlButtonGraphics(_image);
			_button.OnButtonPress += () =>
			{
				user.Data.enabled = !user.Data.enabled;
			};
			_button.OnMouseStillTime += () => GetControlTooltip(_button);
			return _button;
		}
		void GetControlTooltip(IControl parent)
		{
			TooltipPreset.AttachSimpleRight(parent, Main.data.Localization.GetGeneral(user.Data.enabled ? "disable" : "enable"));
		}
		void SetControlButtonGraphics(Image image)
		{
			image.Graphics = user.Data.enabled ? GraphicsCollection.Icon_pause : GraphicsCollection.Icon_play;
		}
		void GetInfoTooltip(IControl parent)
		{
			// The values are passed as delegates, so they are read from the depot data when the
			// tooltip asks for them.
			TooltipListItem[] stats = new TooltipListItem[]
			{
				new TooltipListItem(Main.data.Localization.GetDepotUI("length_tiles"), () => ((float)user.Data.Items).GetRounded()),
				new TooltipListItem(Main.data.Localization.GetDepotUI("max_train_length"), () => user.Data.Max_train_length.GetRounded()),
			};
			var tooltip = TooltipPreset.GetAdvanced(Main.data.Localization.GetGeneral("info"));
			tooltip.AddStats(0, stats);
			tooltip.AddToControlRight(parent);
		}

		/// <summary>
		/// The list sits inside a vertical scroll area. Both the body and the list take left and
		/// middle holds, so dragging works over empty background as well as over rows. depot_stack
		/// starts empty, so the first Repopulate treats every queue item as new.
		/// </summary>
		void GetBody()
		{
			items = new ControlCollection(ContentRectangle.Zero);
			items.draw_only_on_parent = true;
			items.horizontal_alignment = HorizontalAlignment.Left;
			template.items.Use_scissors = true;
			depot_stack = new DepotStackItemUI[0];

			var body_base = new ControlCollection(ContentRectangle.Stretched);
			template.items.TransferContent(body_base);
			GetBackground(body_base);
			body_base.mouse_pass = false;
			body_base.button = MouseButton.Left | MouseButton.Middle;
			body_base.OnMouseHold += Scroll;

			items_scroll = ScrollPresets.GetBasicVertical(new FloatSpace(0, 8, 4, 8));
			items_scroll.SetContent(items);
			items_scroll.HideScroll();
			items_scroll.wheel_scroll_sensitivity = 85;
			body_base.Transfer(items_scroll.Main_control);

			items.mouse_pass = false;
			items.button = MouseButton.Left | MouseButton.Middle;
			items.OnMouseHold += Scroll;
			items.OnMouseWheel += items_scroll.ScrollVerticalWithWheel;
			items.OnSizeChange += () => ValidateScroll();

			Repopulate();
		}

		/// <summary>
		/// The background is added to the body before the scroll area, so its lines lie behind the
		/// rows. The numbers sit in a 50-unit strip at the bottom.
		/// </summary>
		void GetBackground(ControlCollection parent)
		{
			background = new ControlCollection(ContentRectangle.Stretched);
			parent.Transfer(background);
			background_numbers = new ControlCollection(new ContentRectangle(0, 0, 0, 50, 1));
			background_numbers.horizontal_alignment = HorizontalAlignment.Left;
			background_numbers.vertical_alignment = VerticalAlignment.Bottom;
			parent.Transfer(background_numbers);
			RearrangeBackground();
		}

		/// <summary>
		/// Draws a line at each tile boundary 1 to length-1, at x = 8 + i·51.2, with the number i
		/// just left of it. For length 3, lines go at 59.2 and 110.4, and the shading past the
		/// maximum starts at 159.6.
		/// </summary>
		void RearrangeBackground()
		{
			background.ClearWithAnimation();
			background_numbers.ClearWithAnimation();
			var length = user.Data.Max_train_length;
			float x = 8;
			for (int i = 1; i < length; i++)
			{
				x += 51.2f;
				var _line = new Image(new ContentRectangle(x - 1, 0, 2, 0, 1), GraphicsCollection.Panel_empty);
				_line.vertical_alignment = VerticalAlignment.Middle;
				_line.Color = Color.Black * 0.2f;
				background.Transfer(_line);
				var _header = LabelPresets.GetDefaultBold(i.ToString(), 18);
				_header.Location_local = new Vector2((x - _header.GetSizeText.X - 4) / _header.Zoom_local, 0);
				_header.vertical_alignment = VerticalAlignment.Center;
				_header.Color = Color.Black * 0.6f;
				background_numbers.Transfer(_header);
			}
			var _end = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_empty);
			_end.Margin_local = new FloatSpace(length * Tile_length * 0.4f + 6, 0, 0, 0);
			_end.Color = Color.Black * 0.2f;
			background.Transfer(_end);
		}

		/// <summary>
		/// Drops a selection whose row is closing or detached, then reports whether one remains.
		/// </summary>
		bool SelectedValid()
		{
			if(selected != null)
			{
				if (selected.Main_control.Closing || selected.Main_control.Ui == null)
					SelectStack(null);
			}
			return selected != null;
		}
	}
}
