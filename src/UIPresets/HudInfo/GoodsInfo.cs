/*
 * Builds one HUD entry for a goods type: a grid holding the goods icon, a gold amount label and a
 * problem icon, placed horizontally by slot index. The slot and visibility live in the shared
 * GoodsVisualData, while HudInfoUI.UI holds the full lists and rebuilds the row. Mouse input
 * drives it: resting the cursor opens a tooltip, a right press opens an add/hide/replace menu, and
 * a left hold drags the entry across slots until release snaps it back into place. Update
 * refreshes the label and the problem icon from the warehouse container.
 */
using Microsoft.Xna.Framework;
using STMG.UI;
using STMG.UI.Control;
using STMG.UI.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.Warehouse;
using Sweet_Transit.World;
using Sweet_Transit.World.Goods;
using System;

namespace Sweet_Transit.UIPresets.HudInfo
{
  internal class GoodsInfo
  {
    public GoodsEntity Goods { get; private set; }
    private Label label;
    private Image problem;
    public Grid Main_control { get; private set; }
    public GoodsVisualData Visual { get; private set; }

    /// <summary>
    /// The slot index times the width gives the x offset, so slot 3 with width 100 starts at x 300.
    /// Update runs only when a warehouse exists, because it reads from Main.World.warehouse.
    /// </summary>
    public GoodsInfo(GoodsEntity entity, int position, int width, GoodsVisualData visual)
    {
      Goods = entity;
      Visual = visual;
      visual.SetPosition(position);

      // Main Control
      Main_control = new(new ContentRectangle(position * width, 0, width, 0, 1), 2, 1);
      Main_control.vertical_alignment = VerticalAlignment.Top;
      // Starts invisible so the open animation below fades it in to full opacity over 0.5.
      Main_control.Opacity = 0;
      Main_control.Padding_local = new FloatSpace(10, 0, 0, 0);
      // Passing false places the tooltip below the entry rather than to its right.
      Main_control.OnMouseStillTime += () => ShowTooltip(Main_control, entity, false);
      Main_control.mouse_pass = false;
      Main_control.button = MouseButton.LeftRight;
      Main_control.SetColumn(0, SizeType.Pixels, 40);

      Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.5f));
      Main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.25f));

      // Icon
      Image _icon = new(Goods.Icon);
      _icon.vertical_alignment = VerticalAlignment.Center;
      // The icon zoom is 0.3 at rest, 0.4 while hovered or released and 0.35 while pressed.
      _icon.Zoom_local = 0.3f;
      Main_control.Transfer(_icon, 0, 0);

      // Amount
      label = LabelPresets.GetDefaultCenter("", 14);
      label.Color = LabelPresets.Color_gold;
      Main_control.Transfer(label, 1, 0);

      Main_control.OnMouseEnter += () =>
      {
        GameData.Defaults.sound_menu_enter.PlayUI();
        _icon.SetAnimation(AnimationPresets.Zoom(0.4f));
      };
      Main_control.OnMousePress += () =>
      {
        GameData.Defaults.sound_menu_press.PlayUI();
        _icon.SetAnimation(AnimationPresets.Zoom(0.35f));
      };
      Main_control.OnMouseLeave += () => _icon.SetAnimation(AnimationPresets.Zoom(0.3f));
      Main_control.OnMouseRelease += () => _icon.SetAnimation(AnimationPresets.Zoom(0.4f));

      // These run alongside the sound handlers for every press and hold, so ToggleDropdown and
      // Drag each check the mouse button themselves.
      Main_control.OnMousePress += ToggleDropdown;
      Main_control.OnMouseHold += Drag;
      Main_control.OnMouseRelease += ReleaseDrag;

      // Problems
      problem = new(GraphicsCollection.Icon_problems);
      problem.horizontal_alignment = HorizontalAlignment.Left;
      problem.vertical_alignment = VerticalAlignment.Center;
      // The problem icon shares cell 0 with the goods icon and is shifted 20 pixels to the left of
      // it.
      problem.Location_local = new(-20, 0);
      Main_control.Transfer(problem, 0, 0);

      if (Main.World.warehouse != null)
        Update();
    }

    /// <summary>
    /// Returns without a tooltip when the goods have no container. Fuel goods (Fuel_amount &gt; 0)
    /// use exports as their upkeep and show imports and exports, and other goods use world upkeep
    /// against production. The upkeep delegate feeds live tooltip values, but produced and _upkeep
    /// are read once to choose the warning: with 5 produced and 8 upkeep, the low-production notice
    /// is attached.
    /// </summary>
    public static void ShowTooltip(IControl control, GoodsEntity entity, bool right)
    {
      int container_id = Main.World.warehouse.goods.GetContainerID(entity);

      if (container_id == -1)
        return;

      Func<int> upkeep;

      if (entity.Fuel_amount > 0)
        upkeep = () => Main.World.warehouse.Goods_stats.Get(entity).GetExports();
      else
        upkeep = () => Main.World.upkeep.GetUpkeep(entity);

      Container _container = Main.World.warehouse.goods.Containers[container_id];
      int _upkeep = upkeep.Invoke();
      int produced = Main.World.threshold.Goods_made.GetPerMinute(entity);

      TooltipPreset tooltip = GoodsTooltip.Get(entity);

      GoodsTooltip.AttachCapacity(tooltip, () => _container.Amount, () => _container.Capacity);
      StorageUI.AddLimit(_container, tooltip);
      tooltip.as_menu = true;
      GoodsTooltip.AttachGraph(tooltip, new(Main.World.warehouse.Goods_graph[container_id], _container.Capacity));

      if (entity.Fuel_amount > 0)
      {
        GoodsStats _stats = Main.World.warehouse.Goods_stats.Get(entity);

        // Recalculates the stats on every update of the tooltip while it stays open.
        tooltip.Main_control.OnUpdate += _stats.Calculate;
        GoodsTooltip.AttachImportsExports(tooltip, () => _stats.GetImports(), upkeep);
      }
      else
        GoodsTooltip.AttachProduction(tooltip, () => Main.World.threshold.Goods_made.GetPerMinute(entity), upkeep);

      if (produced < _upkeep)
        GoodsTooltip.AttachProcuctionToLow(tooltip);

      if (right)
        tooltip.AddToControlRight(control);
      else
        tooltip.AddToControlBellow(control);
    }

    private void ToggleDropdown()
    {
      // Only a right press opens the menu.
      if (Main_control.Ui.Mouse.Button != MouseButton.Right)
        return;

      GrowArray<MenuItem> items = new(3);

      if (HudInfoUI.UI.Can_add_goods)
        items.Add(new(Add, Main.data.Localization.GetHUD("add")));

      if (HudInfoUI.UI.Can_hide_goods)
        items.Add(new(Hide, Main.data.Localization.GetHUD("hide")));

      if (HudInfoUI.UI.Can_replace_goods)
        items.Add(new(Replace, Main.data.Localization.GetHUD("replace")));

      // When none of the HUD flags allow an action, no menu opens.
      if (items.Count == 0)
        return;

      MenuPresets menu = MenuPresets.ShadowMenu(items);

      Main.ui_tooltip.Transfer(menu.main_control);
      Main.ui.AddNestedControl(menu.main_control, Main_control, false, true);
      ControlPlacement.MoveBellowMiddleControl(Main_control, menu.main_control);
    }

    private void ShowHiddenGoods(IControl parent, Action<IControl, int> action)
    {
      GrowArray<MenuIconItem> menu_goods = new(8);

      // Lists only entries that are not Created, meaning their position is byte.MaxValue, which is
      // what Hide leaves.
      for (int i = 0; i < HudInfoUI.UI.goods_visual.Count; i++)
      {
        if (HudInfoUI.UI.goods_visual[i].Created)
          continue;

        // A per-iteration copy, because every closure would otherwise capture the single loop
        // variable and see its final value.
        int _i = i;
        GoodsVisualData goods = HudInfoUI.UI.goods_visual[i];

        menu_goods.Add(new(
          (control) => action.Invoke(control, _i),
          goods.Goods.Translated_name,
          goods.Goods.Icon
        ));
      }

      MenuPresets menu = MenuPresets.ShadowMenu(menu_goods);

      Main.ui_tooltip.Transfer(menu.main_control);
      Main.ui.AddNestedControl(menu.main_control, parent);
      ControlPlacement.MoveRightControl(parent, menu.main_control);
      // The menu opens to the right of the clicked item and is then kept inside the back-buffer
      // size.
      ControlPlacement.ClampToScreen(menu.main_control, Main.graphics.PreferredBackBufferWidth, Main.graphics.PreferredBackBufferHeight);
    }

    private void Add(IControl parent)
    {
      ShowHiddenGoods(parent, Add);
    }

    private void Add(IControl parent, int id)
    {
      parent.CloseWithAnimation(true);
      HudInfoUI.UI.goods_visual[id].Show();
      HudInfoUI.UI.UpdateWarehouseGoods();
    }

    private void Hide(IControl parent)
    {
      parent.CloseWithAnimation(true);
      Visual.Hide();
      HudInfoUI.UI.UpdateWarehouseGoods();
    }

    private void Replace(IControl parent)
    {
      ShowHiddenGoods(parent, Replace);
    }

    private void Replace(IControl parent, int id)
    {
      // The slot is read before Hide, because Hide resets Position to byte.MaxValue.
      int position = Visual.Position;
      parent.CloseWithAnimation(true);

      Visual.Hide();
      HudInfoUI.UI.goods_visual[id].Show();
      HudInfoUI.UI.UpdateWarehouseGoods();

      // Fix position
      GoodsInfo goods = HudInfoUI.UI.goods[HudInfoUI.UI.goods_count - 1];
      HudInfoUI.UI.MoveGoodsTo(HudInfoUI.UI.goods_count - 1, position);

      goods.Main_control.Opacity = 0;
      goods.Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.5f));
    }

    private void Drag()
    {
      if (Main_control.Ui.Mouse.Button != MouseButton.Left)
        return;

      // The parent rectangle is read in global coordinates and the entry rectangle as it is now.
      ContentRectangle parent_rect = Main_control.Parent.GetRectangleGlobal();
      ContentRectangle entry_rect = Main_control.GetRectangle();

      if (Main_control.Ui.Mouse.Position.X >= parent_rect.global.x && Main_control.Ui.Mouse.Position.X <= parent_rect.global.x + parent_rect.global.width)
      {
        // The target slot is the cursor offset divided by the entry width: 250 px right of the
        // parent edge with width 100 gives slot 2.
        int to = (int)((Main_control.Ui.Mouse.Position.X - parent_rect.global.x) / Main_control.Size.X);

        HudInfoUI.UI.MoveGoodsTo(Visual.Position, to);
        // Reapplies the rectangle captured before the move, so the entry keeps following the
        // cursor instead of jumping to its new slot.
        Main_control.SetRectangle(entry_rect);
      }

      // The global offset is divided by zoom to get a local x, then shifted to centre the entry
      // under the cursor.
      float location_x = (Main_control.Ui.Mouse.Position.X - parent_rect.global.x) / parent_rect.global.zoom;
      location_x -= entry_rect.local.width / 2;

      // Keeps the entry inside the parent: with a parent width of 400 and an entry width of 100, a
      // centred x of 330 is clamped to 300.
      if (location_x < 0)
        location_x = 0;
      else if (location_x + entry_rect.local.width > parent_rect.local.width)
        location_x = parent_rect.local.width - entry_rect.local.width;

      entry_rect.local.x = location_x;

      Main_control.SetAnimation(AnimationPresets.Location(entry_rect.local.Location, 0.2f));
    }

    private void ReleaseDrag()
    {
      // Animates back to the slot stored in Visual.
      SetPosition(Visual.Position);
    }

    public void SetPosition(int position)
    {
      // The x position is the slot times the entry's local width, and y stays unchanged.
      Vector2 location_local = new(position * Main_control.Size_local.X, Main_control.Location_local.Y);

      Visual.SetPosition(position);
      Main_control.SetAnimation(AnimationPresets.Location(location_local, 0.5f));
    }

    public void Update()
    {
      int id = Main.World.warehouse.goods.GetContainerID(Goods);

      // With no container, the label keeps its previous text.
      if (id < 0)
        return;

      int amount = Main.World.warehouse.goods.Containers[id].Amount;

      // Amounts above 268435456 (2^28) show as infinite and never show the problem icon.
      if (amount > 268435456)
      {
        label.Text = "∞";
        problem.Opacity = 0;
        return;
      }

      if (amount <= 0)
      {
        label.Text = "0";
      }
      else
      {
        label.Text = HudInfoUI.GetAmount(amount);
      }

      // The problem icon shows when stock is below half capacity and per-minute production is
      // below upkeep: with capacity 100, amount 40, 3 made and 5 upkeep, it shows.
      if (amount < Main.World.warehouse.goods.Containers[id].Capacity / 2f && Main.World.threshold.Goods_made.GetPerMinute(Goods) < Main.World.upkeep.GetUpkeep(Goods))
      {
        problem.Color = WorldProblemIcons.GetColor();
        problem.Opacity = 1;
      }
      else
        problem.Opacity = 0;
    }

    /// <summary>
    /// Returns false if goods are Missing and needs to create
    /// </summary>

    public bool Valid()
    {
      // An entry is invalid when its visual has no slot or when no warehouse container holds its
      // goods.
      if (!Visual.Created)
        return false;

      foreach (Container container in Main.World.warehouse.goods.Containers)
        if (container.Goods == Goods)
          return true;

      return false;
    }
  }
}
