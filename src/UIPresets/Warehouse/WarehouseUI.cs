/*
 * Builds the selection window for a warehouse: an info row with building count and range, and a
 * scrolling grid of storage tiles, one per goods container. The window registers itself as the
 * user's ui_instance and clears it on close, so the warehouse can call UpdateInfo and UpdateItems
 * while the window is open. UpdateItems switches between an empty-cargo label and the tiles. The
 * public static PopulateBody reuses matching tiles, creates new ones and closes the rest.
 */
namespace Sweet_Transit.UIPresets.Warehouse;

using System;
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.UIPresets.City;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.User;

public class WarehouseUI
{
	const int Width = 668;
	const int Columns = 5;

	WarehouseUser user;

	Label info_buildings;
	ControlCollection body;
	DynamicControlCollection dynamic_body;
	StorageUI[] containers;

	SelectionUITemplate template;
	Stack main_control => template.main_control;
	Panel items => template.items;

	/// <summary>
	/// Windows are built only through Get. containers starts empty so that the first PopulateBody
	/// treats every container as new.
	/// </summary>
	private WarehouseUI(WarehouseUser user)
	{
		this.user = user;
		user.ui_instance = this;
		containers = new StorageUI[0];

		template = new(Main.data.Localization.GetWarehouseUI("warehouse"), Width);
		main_control.OnClose += Close;
		template.button_locate.OnButtonPress += () => Main.World.camera.look_at_position = user.position;
		GetInfo();
		GetBody();
	}
	public static IControl Get(UIInstance instance, WarehouseUser user)
	{
		WarehouseUI _ui = new(user);
		return _ui.main_control;
	}
	public void UpdateInfo()
	{
		// Expansions plus bridges plus one, so 2 expansions and 1 bridge show 4.
		info_buildings.Text = (user.Expansions.Count + 1 + user.Bridges.Count).CleanNumber();
	}
	public void GetBody()
	{
		body = new(ContentRectangle.Stretched);
		body.SetTag(13);
		items.TransferContent(body);
		items.Use_scissors = true;

		// Tiles are laid out in 5 columns inside body.
		dynamic_body = new(body, Columns, 2);

		UpdateItems();
	}
	public void UpdateItems()
	{
		// The placeholder is added only if body does not already show it, and it is closed once
		// containers exist.
		if (user.goods.Containers.Length == 0)
		{
			if (!BodyIsEmpty())
			{
				body.ClearWithAnimation();
				GetBodyEmpty(body);
			}
		}

		else
		{
			if (BodyIsEmpty())
				body[0].CloseWithAnimation();

			containers = PopulateBody(body, dynamic_body, user.goods.Containers, containers, user.Goods_graph);
		}
	}
	private void Close()
	{
		user.ui_instance = null;
	}
	private void GetInfo()
	{
		// Buildings info, a 3-pixel separator and range info, with the outer columns sharing the
		// remaining width.
		Grid _grid = new(ContentRectangle.Zero, 3, 1, SizeType.Automatic) { horizontal_alignment = HorizontalAlignment.Stretch, vertical_alignment = VerticalAlignment.Stretch };
		_grid.SetRow(SizeType.Multiplier, 1);
		_grid.SetColumn(SizeType.Multiplier, 1);
		_grid.SetColumn(1, SizeType.Pixel, 3);

		_grid.Transfer(GetBuildingsInfo(), 0, 0);
		_grid.Transfer(SelectionUITemplate.GetInfoSeparator(), 1, 0);
		_grid.Transfer(GetRangeInfo(), 2, 0);

		UpdateInfo();
		template.info.TransferContent(_grid);
	}
	private IControl GetBuildingsInfo()
	{
		var _control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_building, out info_buildings);
		_control.OnMouseStillTime += () => BuildingsTooltip.Get(_control, user);
		return _control;
	}
	private IControl GetRangeInfo()
	{
		var _control = SelectionUITemplate.GetInfoLabel(GraphicsCollection.Icon_range, out var _info_radius);
		// Recomputed every update as chunk radius × chunk size × (limitation + 1), truncated to an
		// int. A limitation of 0.5 scales the base by 1.5.
		_info_radius.OnUpdate += () => _info_radius.Text = ((int)(user.Entity.Chunk_radius * Chunk.chunk_size * (Main.World.Limitations.ST_range_warehouse + 1f))).CleanNumber();
		_control.OnMouseStillTime += () => CityUI.GetRangeTooltip(_control);

		return _control;
	}
	/// <summary>
	/// Builds an advanced tooltip with a header and one line, attached to the right of parent.
	/// </summary>
	private void GetElectricityTooltip(IControl parent)
	{
		string _header = Main.data.Localization.GetGeneral("electricity");
		string _body = Main.data.Localization.GetWarehouseUI("electricity_used");
		TooltipPreset _tooltip = TooltipPreset.GetAdvanced(_header, 0);
		_tooltip.AddLine(_body, 0);
		_tooltip.AddToControlRight(parent);
	}
	/// <summary>
	/// The placeholder is the only Label placed directly in body; tiles are grids.
	/// </summary>
	private bool BodyIsEmpty()
	{
		return body[0] is Label;
	}
	public static void GetBodyEmpty(ControlCollection collection)
	{
		Label _l = LabelPresets.GetDefaultBoldCenter(Main.data.Localization.GetTrainUI("no_cargo"), 22);
		_l.Color = Color.White * 0.2f;
		_l.Opacity = 0;
		_l.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
		_l.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
		collection.Transfer(_l);
	}
	/// <summary>
	/// HasChanges refreshes existing tiles as a side effect and returns the array unchanged when
	/// the set matches. Otherwise each reused tile is nulled out of the old array, so the closing
	/// loop only hides tiles whose container is gone.
	/// </summary>
	public static StorageUI[] PopulateBody(ControlCollection collection, DynamicControlCollection dynamic_body, World.Goods.Container[] goods, StorageUI[] containers, World.DynamicGoodsGraph graph = null, Action<StorageUI> tooltip = null)
	{
		//skips if nothing changed
		if (!HasChanges(goods, containers, graph))
			return containers;

		StorageUI[] _new = new StorageUI[goods.Length];
		for (int i = 0; i < goods.Length; i++)
		{
			_new[i] = GetContainer(collection, goods[i], containers, tooltip);
			dynamic_body.Place(i, _new.Length, _new[i].Control);
		}

		//closes all left-over containers
		for (int i = 0; i < containers.Length; i++)
			if (containers[i] != null)
				containers[i].Control.CloseWithAnimation();

		return _new;
	}
	/// <summary>
	/// Equal counts and every container found among the tiles means no change.
	/// </summary>
	private static bool HasChanges(World.Goods.Container[] goods, StorageUI[] containers, World.DynamicGoodsGraph graph)
	{
		if (goods.Length != containers.Length)
			return true;

		for (int i = 0; i < goods.Length; i++)
		{
			if (!ContainsContainer(goods[i], containers, graph))
				return true;
		}

		return false;
	}
	/// <summary>
	/// Grows is indexed by the tile's position in containers, so the graph must follow tile order.
	/// </summary>
	private static bool ContainsContainer(World.Goods.Container container, StorageUI[] containers, World.DynamicGoodsGraph graph)
	{
		for (int i = 0; i < containers.Length; i++)
		{
			if (containers[i] != null && containers[i].Container == container)
			{
				if (graph == null)
					containers[i].Update(container);
				else
					containers[i].Update(container, graph.Grows(i));
				return true;
			}
		}

		return false;
	}
	/// <summary>
	/// Reused tiles are updated without a grow value. New tiles start transparent, include the
	/// problem marker, and get either the caller's tooltip action or the default goods tooltip.
	/// </summary>
	private static StorageUI GetContainer(ControlCollection collection, World.Goods.Container container, StorageUI[] containers, Action<StorageUI> tooltip)
	{
		for (int i = 0; i < containers.Length; i++)
		{
			if (containers[i] != null && containers[i].Container == container)
			{
				containers[i].Update(container);
				StorageUI _old = containers[i];
				containers[i] = null;
				return _old;
			}
		}

		StorageUI _new = new(container, true);
		_new.Control.Opacity = 0;
		collection.Transfer(_new.Control);
		if (tooltip != null)
			tooltip(_new);
		else
			_new.Control.OnMouseStillTime += () => HudInfo.GoodsInfo.ShowTooltip(_new.Control, container.Goods, true);
		return _new;
	}
}
