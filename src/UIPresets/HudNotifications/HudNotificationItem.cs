/*
 * Base for a tab in the notifications HUD: a ring button that, when pressed, puts this tab's
 * content into the parent's shared list panel. Selection is read from z-order, not stored. Select
 * raises the list panel, then this tab, then the routes button, so the selected tab is always
 * second from the top in `parent.main_control`. Subclasses supply the content through GetChild and
 * an optional header, and lay out their `list` with RepopulateItems or GetEmptyList.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets.HudNotifications
{
	internal abstract class HudNotificationItem
	{
		public ControlCollection list;
		protected HudNotificationsUI parent;

		protected abstract IControl GetChild();

		private Panel main_panel;

		public IControl Main_control => main_panel;

		/// <summary>
		/// Relies on the order set by Select: routes is last and the selected tab sits just below
		/// it.
		/// </summary>
		public bool Selected => parent.main_control.Items[parent.main_control.Count - 2] == Main_control;

		public HudNotificationItem(HudNotificationsUI parent, ISpriteUI icon)
		{
			this.parent = parent;

			// GetMainControl calls the virtual GetHeaderChild, so an override runs before the
			// subclass constructor body and cannot rely on fields that body sets.
			GetMainControl(icon);
		}

		public void Select()
		{
			parent.list.SetChild(GetChild());
			parent.main_control.MoveToTop(parent.list.Main_control);

			// This order is what Selected reads. Raising routes after the tab leaves the tab at
			// Count - 2.
			parent.main_control.MoveToTop(Main_control);
			parent.main_control.MoveToTop(parent.routes);

			parent.UpdateSize();
		}

		private void GetMainControl(ISpriteUI icon)
		{
			main_panel = new Panel(GraphicsCollection.Panel_ring);
			main_panel.use_multi_texture = true;

			var collection = new ControlCollection(ContentRectangle.Stretched);
			main_panel.TransferContent(collection);

			var _trim = new Image(ContentRectangle.Stretched, GraphicsCollection.Panel_ring_trim);
			collection.Transfer(_trim);

			var _icon = new Image(icon);
			_icon.horizontal_alignment = HorizontalAlignment.Center;
			_icon.vertical_alignment = VerticalAlignment.Center;
			collection.Transfer(_icon);

			main_panel.OnMouseEnter += delegate
			{
				if (Selected)
				{
					return;
				}

				var _animation = AnimationPresets.Zoom(1.2f, 0.2f);
				_icon.SetAnimation(_animation);

				Defaults.sound_menu_enter.PlayUI();
			};

			main_panel.OnMousePress += delegate
			{
				if (Selected)
				{
					return;
				}

				// The hover zoom is reset at once so the selected icon is shown at normal size.
				_icon.Zoom_local = 1f;
				Select();

				Defaults.sound_menu_press.PlayUI();
			};

			main_panel.OnMouseLeave += delegate
			{
				var _animation = AnimationPresets.Zoom(1f, 0.2f);
				_icon.SetAnimation(_animation);
			};

			var child_header = GetHeaderChild();
			if (child_header != null)
			{
				collection.Transfer(child_header);
			}
		}

		protected virtual IControl GetHeaderChild()
		{
			return null;
		}

		protected void RepopulateItems(IHudNotificationItem[] items, int count, float offset = 0f)
		{
			// The empty-list placeholder is moved to index 0, so a Label there means the
			// placeholder is showing and must go.
			if (list[0] is Label)
			{
				list[0].CloseWithAnimation();
			}

			// Items are stacked downward from y = 7 + offset with an 8 gap after each. Width is
			// the widest item plus 22, and 7 is added at the bottom. With a nonzero offset, the
			// current width minus 22 is the starting width, so the list never narrows. For
			// example, with offset 0 and items of 40×100 and 30×120, Y goes 7 → 55 → 93 and ends
			// at 100, and X ends at 142.
			var _size = new Vector2
			(
				offset == 0f ? 0f : list.Size_local.X - 22f,
				7f + offset
			);

			for (int i = 0; i < count; i++)
			{
				// An unselected tab's list is not visible, so items are placed at once. In the
				// selected tab they animate instead.
				if (!Selected)
				{
					items[i].Main_control.Location_local = new(0f, _size.Y);
					items[i].Main_control.Opacity = 1f;
				}
				else
				{
					// An item still at opacity 0 is new. It jumps to its row, keeping its X, then
					// slides horizontally and fades in.
					if (items[i].Main_control.Opacity == 0f)
					{
						items[i].Main_control.Location_local = new(items[i].Main_control.Location_local.X, _size.Y);

						var _animation = AnimationPresets.Location(new(0f, _size.Y), 0.2f);
						_animation.Add(AnimationPresets.Opacity(1f, 0.2f));
						items[i].Main_control.SetAnimation(_animation);
					}
					else
					{
						items[i].Main_control.SetAnimation(AnimationPresets.Location(new(0f, _size.Y), 0.2f));
					}
				}

				items[i].Update();

				_size.Y += items[i].Main_control.Size_local.Y + 8f;
				_size.X = Max(_size.X, items[i].Main_control.Size_local.X);
			}

			_size.X += 22f;
			_size.Y += 7f;

			list.Size_local = _size;

			// Only the selected tab's content is inside the shared list panel, so only then do the
			// panel and HUD sizes depend on this list.
			if (Selected)
			{
				parent.list.UpdateSize();
				parent.UpdateSize();
			}
		}

		protected void GetEmptyList(string text)
		{
			if (list[0] is Label)
			{
				return;
			}

			list.ClearWithAnimation();

			var _label = LabelPresets.GetDefaultBoldCenter(text);
			_label.Color = Color.White * 0.2f;
			list.Transfer(_label);

			list.MoveToBottom(_label);

			// The list is sized to the label's text plus 32 of padding.
			list.Size_local = new Vector2(32) + _label.GetSizeText;

			if (Selected)
			{
				parent.list.UpdateSize();
				parent.UpdateSize();
			}
		}

		private float Max(float a, float b)
		{
			return a > b ? a : b;
		}
	}
}
