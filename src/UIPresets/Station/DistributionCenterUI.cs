/*
 * Builds the selection window for a distribution center. The window has an info strip with a
 * building count and a connection label, and a scrolling grid of goods and people cards. The
 * private constructor wires the template and fills it, and Get creates one and returns its root
 * control. On each body update the user is revalidated, and the body either shows an empty
 * placeholder or refreshes the card arrays through StationUI helpers. Pressing the connection
 * label registers SelectAction as the world's left-click action and shows an arrow; a pick or
 * closing the window removes both.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using Sweet_Transit.World.User;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;

namespace Sweet_Transit.UIPresets.Station
{
    public class DistributionCenterUI
    {
		const int Width = 668;
		const int Columns = 5;
		private SelectionUITemplate template;
		internal DistributionCenterUser user;
		private SelectionArrow arrow;
		private ScrollPresets scroll;
		private ControlCollection body;
		private DynamicControlCollection dynamic_body;
		private GrowArray<Warehouse.GoodsUI> people;
		private GrowArray<Warehouse.GoodsUI> goods;
        private Panel items => template.items;

        private DistributionCenterUI(DistributionCenterUser user)
        {
            this.user = user;
			
			template = new SelectionUITemplate();
			template.Create(user.Entity.Translated_name, Width, false, 300);

			template.button_locate.OnButtonPress += () =>
			{
				Main.World.selected.Select(Main.World.selected.User);
			};

			// Undoes what the connection label's press sets up, so a pending pick does not outlive
			// the window. World is null-checked here in case it is gone.
			template.main_control.OnClose += () =>
			{
				Main.World?.Mouse_left_action.Remove(this);
				CloseArrow();
			};

			GetInfo();
			GetBody();
		}

		public static IControl Get(UIInstance instance, DistributionCenterUser user)
		{
			var _helper = new DistributionCenterUI(user);
			return _helper.template.main_control;
		}

		private void GetInfo()
		{
			// Three columns: buildings info at half the relative width, a 3-pixel separator, and
			// the connection info in column 2, which keeps the size the grid gave it.
			var _grid = new Grid(ContentRectangle.Stretched, 3, 1, SizeType.Relative);
			_grid.horizontal_alignment = HorizontalAlignment.Stretch;
			_grid.vertical_alignment = VerticalAlignment.Stretch;

			_grid.SetColumn(0, SizeType.Relative, 0.5f);
			_grid.SetColumn(1, SizeType.Pixel, 3f);

			_grid.Transfer(GetBuildingsInfo(), 0, 0, 1, 1);
			_grid.Transfer(SelectionUITemplate.GetInfoSeparator(),1, 0, 1, 1);
			_grid.Transfer(GetConnectionInfo(),2, 0, 1, 1);

			template.info.TransferContent(_grid);
		}

		private IControl GetBuildingsInfo()
		{
			var _control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_building, out var _info);
			// Set once immediately so the first frame is not blank, then kept current by OnUpdate.
			_info.Text = StrConversions.CleanNumber(user.Buildings);

			_info.OnUpdate += () =>
			{
				_info.Text = StrConversions.CleanNumber(user.Buildings);
			};

			_control.OnMouseStillTime += () =>
			{
				BuildingsTooltip.Get(_control, user);
			};

			return _control;
		}

		private void GetBody()
		{
			var _container = new ControlContainer(ContentRectangle.Stretched);
			_container.Use_scissors = true;
			template.items.TransferContent(_container);
			template.items.Use_scissors = true;

			body = new ControlCollection(ContentRectangle.Stretched);
			body.vertical_alignment = VerticalAlignment.Top;
			body.SetTag(13);
			body.draw_only_on_parent = true;
			body.OnUpdate += Update;

			scroll = ScrollPresets.GetBasicVertical();
			scroll.SetContent(body);
			scroll.HideScroll();

			scroll.SetVerticalMaxScroll(128);
			_container.TransferContent(scroll.Main_control);

			// The body swallows the mouse itself. Holding the middle button drags the scroll, and
			// the wheel scrolls it.
			body.mouse_pass = false;
			body.button = MouseButton.Middle;
			body.OnMouseHold += scroll.ScrollVerticalWithMouseObject;
			body.OnMouseWheel += scroll.ScrollVerticalWithWheel;

			// Cards are laid out Columns (5) per row by the dynamic collection over body.
			dynamic_body = new DynamicControlCollection(body, Columns, 2);

			goods = new GrowArray<GoodsUI>(8);
			people = new GrowArray<GoodsUI>(4);
			UpdateItems();
		}

		private void Update()
		{
			// Runs on every body update, validating the user before its goods are read.
			user.TryValidate();
			UpdateItems();
		}

		private void UpdateItems()
		{
			// Shows the empty placeholder when the world is not loaded or there are no containers.
			// The BodyIsEmpty check rebuilds the placeholder only on the change, not every frame.
			if(!Main.World.loaded || user.goods.Containers.Length == 0)
			{
				if(!BodyIsEmpty())
				{
					body.ClearWithAnimation();
					WarehouseUI.GetBodyEmpty(body);
				}
			}
			else 
			{
				if(BodyIsEmpty())
				{
					// Removes the placeholder once containers exist so the cards can replace it.
					body[0].CloseWithAnimation(true);
				}

				// Order matters. Both arrays are invalidated, then repopulated, and only then
				// rearranged, so the layout sees the refreshed cards.
				ContainerUtility.Invalidate(goods);
				ContainerUtility.Invalidate(people);

				StationUI.PopulatePeople(user, people, dynamic_body, scroll);
				StationUI.PopulateGoods(user, goods, dynamic_body, scroll);
				StationUI.Rearrange(goods, people, dynamic_body, body, scroll);
			}
		}

		private bool BodyIsEmpty()
		{
			// Treats the body as empty when its first child is a Label, which is what the
			// placeholder inserts; any other first child counts as populated.
			return body[0] is Label;
		}

		private IControl GetConnectionInfo()
		{
			var _control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_select, out var _info);

			_info.OnUpdate += () =>
			{
				UpdateConnectionText(_info);
			};

			_control.OnMouseStillTime += () =>
			{
				StationConnectionTooltip.Get(_control, user);
			};

			// GetInfoLabel's control holds the icon at index 0 and the text label at index 1.
			var _icon = _control[0] as Image;

			_control.OnMouseEnter += () =>
			{
				_icon.SetAnimation(AnimationPresets.Zoom(1.25f, 0.1f));
				Defaults.sound_menu_enter.PlayUI();
			};

			_control.OnMouseLeave += () =>
			{
				_icon.SetAnimation(AnimationPresets.Zoom(1f, 0.1f));
			};

			// Closes any earlier arrow and removes any earlier registration before adding, so
			// repeated presses leave one action and one arrow.
			_control.OnMousePress += () =>
			{
				Defaults.sound_menu_press.PlayUI();
				CloseArrow();
				_icon.SetAnimation(AnimationPresets.Zoom(0.9f, 0.1f));
				Main.World.Mouse_left_action.Remove(this);
				Main.World.Mouse_left_action.Add(this, SelectAction, CloseArrow);
				arrow = new SelectionArrow(GraphicsCollection.Selection_arrow.draw_sprites[0], _control);
				Main.ui_tooltip.Transfer(arrow);
			};

			var _label = _control[1] as Label;
			_label.OnTextChange += () =>
			{
				// The zoom is capped at 0.8888889 and falls as the text widens. For example, a
				// width of 400 gives 278.3333/400 ≈ 0.696, while a width of 200 keeps the cap.
				_label.Zoom_local = MathHelper.Min(0.8888889f, 278.3333f / _label.Size_local.X);
			};
			return _control;
		}

		/// <summary>
		/// With no factories, the label turns red and says not connected. Otherwise it turns gold
		/// and shows either a general count or the first factory's name.
		/// </summary>
		private void UpdateConnectionText(Label label)
		{
			if(user.Factories.Count > 0) label.Color = LabelPresets.Color_gold;
			else
			{
				label.Color = LabelPresets.Color_red;
				label.Text = Main.data.Localization.GetStationUI("not_connected");
				return;
			}

			string _text;
			// For example, with 3 factories and Limit_to_same_type off, the general text shows
			// count 3. With the limit on, it names Factories[0] with count 3.
			if(user.Factories.Count > 1 && !user.Entity.Limit_to_same_type)
			{
				_text = Main.data.Localization.GetStationUI("connected_to_general");
				_text = _text.Replace("{count}", user.Factories.Count.ToString());
			}
			else
			{
				_text = Main.data.Localization.GetStationUI("connected_count");
				_text = _text.Replace("{structure}", user.Factories[0].entity.Translated_name);
				_text = _text.Replace("{count}", user.Factories.Count.ToString());
			}

			label.Text = _text;
		}

		private void CloseArrow()
		{
			if(arrow != null)
			{
				arrow.Close(false);
				arrow = null;
			}
		}

		private void SelectAction()
		{
			// Connects to the hovered factory. The select sound plays only if, afterwards, the
			// first connected factory is the one picked; any other outcome plays the error sound.
			if(Main.World.selected.Hover != null && Main.World.selected.Hover.Get_select_user is FactoryUser _user)
			{
				user.GetConnections((FactoryEntity)_user.entity);
				if(user.Factories.Count > 0 && _user.entity == user.Factories[0].entity)
				{
					Defaults.sound_select.PlayUI();
				}
				else Defaults.sound_error.PlayUI();
			}
			else Defaults.sound_error.PlayUI();

			// Runs on every outcome, so each press of the connection label allows exactly one
			// pick.
			Main.World.Mouse_left_action.Remove(this);
			CloseArrow();
		}
	}
}
