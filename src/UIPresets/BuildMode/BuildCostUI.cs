/*
 * Builds and positions a tooltip panel that follows the mouse in build mode, listing what will be
 * built or removed, the coin and goods cost, and the key hints that apply. Callers fill its
 * sections (description, items, remove items, cost, hints) through the public methods, which only
 * add or clear rows and clear the valid flag. The panel's per-update handler then calls Validate
 * to stack the sections vertically, give them a common width and size the panel before moving it
 * next to the cursor. The methods that touch shared state take lock (this), and adds to a
 * collection also lock the graphics device object.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.UI;
using STMG.UI.Control;
using static STMG.UI.Keyframe;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.Goods;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.BuildMode;

public class BuildCostUI
{
    private const float Text_size = 15f;

    private const float Margin_horizontal = 20f;

    private const float Margin_long_vertical = 8f;

    private const float Text_item_size = 40f;

    private const float Cost_text_size = 14f;

    private const float Cost_text_item_size = 35f;

    private const float Separator_size = 2f;

    /// <summary>
    /// False whenever a section has changed; FollowMouse rebuilds the layout through Validate only
    /// while this is false, so each batch of changes is laid out once.
    /// </summary>
    private bool valid;

    private Panel main_control;

    private ControlCollection description_collection;

    private LongText description;

    private ControlCollection cost;

    private ControlCollection items;

    private ControlCollection remove_items;

    private ControlCollection tooltip;

    /// <summary>
    /// Most recent warning panel made by FloatAway, kept so that a new one is not spawned while the
    /// last is still fresh.
    /// </summary>
    private IControl floater;

    /// <summary>
    /// When true, AddTooltip returns at once, so none of the key hint methods add a row.
    /// </summary>
    public bool block_tips;

    /// <summary>
    /// Hidden state that is kept while the panel stays attached: Show and FollowMouse leave its
    /// opacity at zero instead of fading it in.
    /// </summary>
    private bool hide;

    public BuildCostUI()
    {
        GetMainControl();
    }

    public void HideWithOpacity()
    {
        hide = true;
        main_control.SetAnimation(AnimationPresets.Opacity(0f, 0.2f));
    }

    public void ShowWithOpacity()
    {
        hide = false;
        main_control.SetAnimation(AnimationPresets.Opacity(0f, 0.1f));
    }

    public void FloatAway()
    {
        // Spawns only when a description exists and there is no earlier floater, or that floater
        // is closing with opacity at or below 0.75, or it is detached; a quick second call
        // therefore does not stack panels. The copy starts at the panel's screen position, fades
        // in while rising 54 zoom-scaled pixels, then closes itself.
        if (!(description.Text == "") && (floater == null || (!(!floater.Closing || !(floater.Opacity <= 0.75f)) || floater.Ui == null)))
        {
            Vector2 absolute = main_control.GetRectangleGlobal().@global.Location;
            Panel panel_main = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_menu_shadow);
            panel_main.Absolute_position = true;
            panel_main.Location_local = absolute;
            panel_main.Opacity = 0f;
            Main.ui_tooltip.Transfer(panel_main);
            floater = panel_main;
            Label text_warning = LabelPresets.GetDefaultCenter(description.Text, 18f);
            text_warning.Color = LabelPresets.Color_red;
            panel_main.TransferContent(text_warning);
            panel_main.Size_local = text_warning.GetSizeText + new Vector2(40f, 20f);
            Animation opacity = AnimationPresets.Opacity(1f, 0.2f);
            opacity.Add(AnimationPresets.Location(absolute - new Vector2(0f, 54f) * Main.ui_gui.Zoom, 0.2f));
            panel_main.SetAnimation(opacity);
            // Closing starts as soon as the rise ends, so the close animation set below follows
            // straight after it.
            panel_main.OnAnimationEnd += delegate
            {
                panel_main.CloseWithAnimation(destroy: true);
            };
            // Close animation: a 1.5 second ease-in fade to zero while moving up to 200
            // zoom-scaled pixels above the start point, destroying the panel at the end.
            opacity = AnimationPresets.Opacity(0f, 1.5f, Keyframe.EaseIn);
            opacity.Add(AnimationPresets.Location(absolute - new Vector2(0f, 200f) * Main.ui_gui.Zoom, 1.5f, Keyframe.EaseIn));
            panel_main.SetCloseAnimation(opacity);
        }
    }

    /// <summary>
    /// Null is treated as the empty text. An unchanged text returns early, so repeated calls with
    /// the same string cause no layout work.
    /// </summary>
    public void SetDescription(string text)
    {
        lock (this)
        {
            if (text == null)
            {
                text = "";
            }
            // Clearing the text also zeroes the description section's size, because Validate only
            // recomputes that size when text is present.
            if (!(text == description.Text))
            {
                description.Text = text;
                if (text == "")
                {
                    description_collection.Size_local = Vector2.Zero;
                }
                Validate();
            }
        }
    }

    /// <summary>
    /// Sets the text only when no description is showing, so an earlier message is kept; the nested
    /// lock in SetDescription is allowed because the lock is reentrant.
    /// </summary>
    public void TrySetDescription(string text)
    {
        lock (this)
        {
            if (description.Text == "")
            {
                SetDescription(text);
            }
        }
    }

    /// <summary>
    /// A detached panel is attached with opacity zero and faded in unless hidden. A panel caught
    /// mid-close is rescued instead: its opacity is captured, the close animation and end handlers
    /// are cleared, and the panel is reattached and animated from that opacity to its target.
    /// </summary>
    public void Show()
    {
        lock (this)
        {
            if (main_control.Ui == null)
            {
                Main.ui_tooltip.Transfer(main_control);
                main_control.Opacity = 0f;
                if (!hide)
                {
                    main_control.SetAnimation(AnimationPresets.Opacity(1f, 0.2f));
                }
            }
            else if (main_control.Closing)
            {
                float opacity = main_control.Opacity;
                main_control.ClearAnimation();
                main_control.Close(destroy: false);
                main_control.OnAnimationEnd.Clear();
                main_control.Opacity = opacity;
                Main.ui_tooltip.Transfer(main_control);
                main_control.SetAnimation(AnimationPresets.Opacity(hide ? 0f : 1f, 0.2f));
            }
        }
    }

    public void Hide()
    {
        lock (this)
        {
            // Runs only on an attached panel that is not already closing, so repeated calls do not
            // restart the fade; the panel is destroyed at the end of the fade and Show reattaches
            // it later.
            if (main_control.Ui != null && !main_control.Closing)
            {
                main_control.SetCloseAnimation(AnimationPresets.Opacity(0f, 0.2f));
                main_control.CloseWithAnimation(destroy: true);
            }
        }
    }

    /// <summary>
    /// Rebuilds the cost rows: a coin row when the coin cost is non-zero, then one row per goods
    /// entry, each 35 high and placed at the row index times 35.
    /// </summary>
    public void SetCost(BuildCost build_cost)
    {
        lock (this)
        {
            cost.Clear();
            if (build_cost.Coins_cost != 0)
            {
                GetCoins(build_cost);
            }
            for (int i = 0; i < build_cost.Goods_cost.Count; i++)
            {
                GetGoods(build_cost.Goods_cost[i].Goods, (int)build_cost.Goods_cost[i].Amount);
            }
            // The width starts at 100 and grows to the widest row. With a coin row and two goods
            // rows the height comes to 3 × 35 = 105.
            float width = 100f;
            for (int j = 0; j < cost.Count; j++)
            {
                cost[j].TryUpdateSize();
                width = MathHelper.Max(width, cost[j].Size_local_total.X);
            }
            cost.Size_local = new Vector2(width, cost.Count * 35f);
            valid = false;
        }
    }

    /// <summary>
    /// Empties the description, item and removal sections but leaves the cost and key hint rows, so
    /// those must be reset separately through SetCost and RemoveControlTips.
    /// </summary>
    public void ClearItems()
    {
        lock (this)
        {
            items.Clear();
            items.Size_local = Vector2.Zero;
            description.Text = "";
            description_collection.Size_local = Vector2.Zero;
            remove_items.Clear();
            remove_items.Size_local = Vector2.Zero;
            valid = false;
        }
    }

    /// <summary>
    /// Blueprint rows read "name xN" with no prefix; other rows put the localized build word first,
    /// for example "&lt;build&gt; Rail x4".
    /// </summary>
    public void AddItem(string name, int amount, bool blueprint = false)
    {
        if (blueprint)
        {
            lock (this)
            {
                AddItem(items, name + " x" + amount);
                return;
            }
        }
        // The localized word is looked up before the lock is taken, so only the row insertion is
        // serialised.
        string build = Main.data.Localization.GetDepotUI("build");
        lock (this)
        {
            AddItem(items, build + " " + name + " x" + amount);
        }
    }

    /// <summary>
    /// Shows progress as amount out of max, for example "&lt;build&gt; Depot 3/5", instead of an
    /// "x" count.
    /// </summary>
    public void AddItem(string name, int amount, int max)
    {
        string build = Main.data.Localization.GetDepotUI("build");
        lock (this)
        {
            AddItem(items, $"{build} {name} {amount}/{max}");
        }
    }

    /// <summary>
    /// Resets the removal section and invalidates the layout, then adds one build row per entity
    /// group returned by GetItemsCount, each labelled with that group's count.
    /// </summary>
    public void AddItems(DynamicArray<BuildItemSettings> items, bool blueprint = false)
    {
        lock (this)
        {
            remove_items.Clear();
            remove_items.Size_local = Vector2.Zero;
            valid = false;
        }
        GrowArray<UserCount> items_count = GetItemsCount(items);
        for (int i = 0; i < items_count.Count; i++)
        {
            AddItem(items_count[i].Name, items_count[i].users.Count, blueprint);
        }
    }

    /// <summary>
    /// An amount of zero or less leaves out the "xN" suffix and shows only the localized remove
    /// word and the name.
    /// </summary>
    public void AddRemoveItem(string name, int amount = 0)
    {
        string general = Main.data.Localization.GetGeneral("remove");
        lock (this)
        {
            if (amount > 0)
            {
                AddItem(remove_items, general + " " + name + " x" + amount);
            }
            else
            {
                AddItem(remove_items, general + " " + name);
            }
        }
    }

    /// <summary>
    /// Groups the first count entries by Cost_entity and adds one removal row per group. For
    /// example, three users where two share an entity give rows "x2" and "x1". Unlike the other
    /// overload, this one does not clear earlier removal rows.
    /// </summary>
    public void AddRemoveItems<T>(T[] items, int count) where T : WorldUser
    {
        GrowArray<UserCount> users = new GrowArray<UserCount>(8);
        for (int k = 0; k < count; k++)
        {
            // Find runs at once on each pass, so the lambda sees the current k.
            int index = users.Find((UserCount item) => item.entity == items[k].Cost_entity);
            if (index == -1)
            {
                users.Add(new UserCount(items[k].Cost_entity, items[k]));
            }
            else
            {
                users[index].users.Add(items[k]);
            }
        }
        for (int j = 0; j < users.Count; j++)
        {
            AddRemoveItem(users[j].Name, users[j].users.Count);
        }
    }

    public void AddRemoveItems(DynamicArray<BuildItemSettings> items)
    {
        lock (this)
        {
            remove_items.Clear();
            remove_items.Size_local = Vector2.Zero;
            valid = false;
        }
        GrowArray<UserCount> items_count = GetItemsCount(items);
        for (int i = 0; i < items_count.Count; i++)
        {
            AddRemoveItem(items_count[i].Name, items_count[i].users.Count);
        }
    }

    /// <summary>
    /// Only the key hint section is emptied; the other sections stay in place.
    /// </summary>
    public void RemoveControlTips()
    {
        lock (this)
        {
            tooltip.Clear();
            tooltip.Size_local = Vector2.Zero;
            valid = false;
        }
    }

    /// <summary>
    /// Each hint method adds one row; its label turns gold while the given mouse or key test holds
    /// and is silver otherwise.
    /// </summary>
    public void AddLMBToPlace()
    {
        AddTooltip(GraphicsCollection.Icon_lmb, Main.data.Localization.GetBuildMode("lmb_to_place"), () => Main.mouse.left == KeyState.press);
    }

    public void AddLMBToRemove()
    {
        AddTooltip(GraphicsCollection.Icon_lmb, Main.data.Localization.GetBuildMode("lmb_to_remove"), () => Main.mouse.left == KeyState.press);
    }

    public void AddLMBToDrag()
    {
        AddTooltip(GraphicsCollection.Icon_lmb, Main.data.Localization.GetBuildMode("lmb_to_drag"), () => Main.mouse.left == KeyState.hold);
    }

    public void AddRMBToCancel()
    {
        AddTooltip(GraphicsCollection.Icon_rmb, Main.data.Localization.GetBuildMode("rmb_to_cancel"), () => Main.mouse.left_cancel);
    }

    public void AddCtrlForPrecise()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("ctrl_for_precise"), () => Main.keys.Ctrl);
    }

    public void AddAltForStraight()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("alt_for_straight"), () => Main.keys.Alt);
    }

    public void AddCtrlForAnywhere()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("ctrl_for_anywhere"), () => Main.keys.Ctrl);
    }

    public void AddCtrlUntilSignal()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("ctrl_until_signal"), () => Main.keys.Ctrl);
    }

    public void AddCtrlSelectChunk()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("ctrl_select_chunk"), () => Main.keys.Ctrl);
    }

    public void AddCtrlForMultiple()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("ctrl_build_multiple"), () => Main.keys.Ctrl);
    }

    public void AddBuildRemoveToggle()
    {
        // The "{key}" placeholder in the localized text is replaced by the key name that
        // Main.keys.GetKey returns for the given index.
        AddTooltip(null, Main.data.Localization.GetBuildMode("toggle_build_remove").Replace("{key}", Main.keys.GetKey(30)), () => Main.keys.BuildRemoveToggle());
    }

    public void AddUIToggle()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("toggle_build_ui").Replace("{key}", Main.keys.GetKey(29)), () => Main.keys.BuildUIToggle());
    }

    public void AddScrapBlueprint()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("scrap_blueprint").Replace("{key}", Main.keys.GetKey(30)), () => Main.keys.BuildRemoveToggle());
    }

    public void AddSaveBlueprint()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("save_blueprint").Replace("{key}", Main.keys.GetKey(23)), () => Main.keys.BuildRemoveToggle());
    }

    public void AddBuildRemoveToggleGeneral()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("toggle_build_remove_general").Replace("{key}", Main.keys.GetKey(31)), () => Main.keys.BuildRemoveToggleGeneral());
    }

    public void AddBlueprintFlip()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("flip_blueprint").Replace("{key}", Main.keys.GetKey(32)), () => Main.keys.BuildFlipBlueprint());
    }

    public void AddRotate()
    {
        // Both "{left}" and "{right}" are filled in, and the row lights up when either rotate
        // direction is active.
        AddTooltip(null, Main.data.Localization.GetBuildMode("rotate").Replace("{left}", Main.keys.GetKey(12)).Replace("{right}", Main.keys.GetKey(11)), () => Main.keys.RotateLeft() || Main.keys.RotateRight());
    }

    public void AddVariation()
    {
        AddTooltip(null, Main.data.Localization.GetBuildMode("variation").Replace("{key}", Main.keys.GetKey(14)), () => Main.keys.ChangeVariation());
    }

    /// <summary>
    /// Builds the fixed control tree: the panel holds a stretched collection, which holds the
    /// description, item, removal, cost and hint sections in that order. Every section starts at
    /// zero size, and Validate gives each its position later.
    /// </summary>
    private void GetMainControl()
    {
        main_control = new Panel(ContentRectangle.Zero, GraphicsCollection.Panel_menu_shadow);
        main_control.Absolute_position = true;
        // The panel ignores the mouse and repositions itself on each update through FollowMouse.
        main_control.Mouse_visible = false;
        main_control.OnUpdate += FollowMouse;
        ControlCollection transfer = new ControlCollection(ContentRectangle.Stretched);
        main_control.TransferContent(transfer);
        description_collection = new ControlCollection(ContentRectangle.Zero);
        transfer.Transfer(description_collection);
        description = LabelPresets.GetDefaultText("", 16f);
        description.Color = LabelPresets.Color_gold;
        description.Margin_local = new FloatSpace(20f, 8f);
        description_collection.Transfer(description);
        AddSeparator(description_collection);
        // Child 1 is the separator added just above, which is held at the bottom of the
        // description section under the text.
        description_collection[1].vertical_alignment = VerticalAlignment.Bottom;
        items = new ControlCollection(ContentRectangle.Zero);
        transfer.Transfer(items);
        remove_items = new ControlCollection(ContentRectangle.Zero);
        transfer.Transfer(remove_items);
        cost = new ControlCollection(ContentRectangle.Zero);
        transfer.Transfer(cost);
        tooltip = new ControlCollection(ContentRectangle.Zero);
        transfer.Transfer(tooltip);
    }

    /// <summary>
    /// Runs on each update of the panel. It lays out again if the layout is invalid, hides a
    /// near-empty panel, and places the panel 32 pixels right of and 32 pixels above the cursor,
    /// kept inside the back buffer.
    /// </summary>
    private void FollowMouse()
    {
        // While a control has focus or the cursor is over the UI, the panel is made fully
        // transparent and left where it is.
        if (Main.ui.Focused != null || Main.mouse.on_ui)
        {
            main_control.Opacity = 0f;
            return;
        }
        if (!hide)
        {
            main_control.Opacity = 1f;
        }
        lock (this)
        {
            if (!valid)
            {
                Validate();
            }
            // Less than 20 in height means nothing useful is listed, for example only a separator,
            // so the panel is made transparent instead of drawn.
            if (main_control.Size_local.Y < 20f)
            {
                main_control.Opacity = 0f;
                return;
            }
            Vector2 position = Main.mouse.mouse_screen;
            position.X += 32f;
            position.Y -= 32f;
            // The clamp keeps the panel on screen. With a 1920-wide buffer, a 300-wide panel and
            // the mouse at x 1800, 1832 becomes 1620.
            position.X = MathHelper.Clamp(position.X, 0f, Main.graphics.PreferredBackBufferWidth - main_control.Size.X);
            position.Y = MathHelper.Clamp(position.Y, 0f, Main.graphics.PreferredBackBufferHeight - main_control.Size.Y);
            if (!hide)
            {
                main_control.Opacity = 1f;
            }
            main_control.Location_local = position;
        }
    }

    /// <summary>
    /// Stacks the sections top to bottom as description (when present), items, removals, cost and
    /// hints. Each non-empty section gets a trailing separator, all sections take the widest width,
    /// and the panel is sized to the total.
    /// </summary>
    private void Validate()
    {
        // A separator is added only when the last child is not already an Image, so repeated
        // validation does not pile up separators. The size read next already includes the 2 pixels
        // it adds.
        if (items.Size_local.Y > 0f && items.Count > 0 && !(items[items.Count - 1] is Image))
        {
            AddSeparator(items);
        }
        Vector2 new_size = items.Size_local;
        new_size.X = MathHelper.Max(new_size.X, remove_items.Size_local.X);
        new_size.X = MathHelper.Max(new_size.X, cost.Size_local.X);
        new_size.X = MathHelper.Max(new_size.X, tooltip.Size_local.X);
        // The description wraps at the sections' width, with at least 400 less its margins. For
        // example, sections 250 wide give a wrap width of 400 minus the margin width, and the
        // panel widens if the wrapped text is wider still.
        if (description.Text != "")
        {
            if (new_size.X > 400f)
            {
                description.Desired_width = (int)(new_size.X - description.Margin_local.Width);
            }
            else
            {
                description.Desired_width = (int)(400f - description.Margin_local.Width);
            }
            Vector2 text_size = description.GetSizeText;
            new_size.X = MathHelper.Max(new_size.X, text_size.X + description.Margin_local.Width);
            // The description section's height is the wrapped text plus margins. Because the
            // description section sits at the top, the items are pushed down by exactly that
            // height.
            description_collection.Size_local = new Vector2(new_size.X, text_size.Y + description.Margin_local.Height);
            items.Location_local = new Vector2(0f, description_collection.Size_local.Y);
            new_size.Y += description_collection.Size_local.Y;
        }
        else
        {
            items.Location_local = Vector2.Zero;
        }
        // Same separator rule as for items, then each later section is placed at the running
        // height before that height grows by its own size.
        if (remove_items.Size_local.Y > 0f && remove_items.Count > 0 && !(remove_items[remove_items.Count - 1] is Image))
        {
            AddSeparator(remove_items);
        }
        remove_items.Location_local = new Vector2(0f, new_size.Y);
        new_size.Y += remove_items.Size_local.Y;
        if (cost.Size_local.Y > 0f && cost.Count > 0 && !(cost[cost.Count - 1] is Image))
        {
            AddSeparator(cost);
        }
        cost.Location_local = new Vector2(0f, new_size.Y);
        new_size.Y += cost.Size_local.Y;
        tooltip.Location_local = new Vector2(0f, new_size.Y);
        new_size.Y += tooltip.Size_local.Y;
        // Widths are set only after every section is measured, so all rows and separators stretch
        // to the final panel width.
        items.Size_local = new Vector2(new_size.X, items.Size_local.Y);
        remove_items.Size_local = new Vector2(new_size.X, remove_items.Size_local.Y);
        cost.Size_local = new Vector2(new_size.X, cost.Size_local.Y);
        tooltip.Size_local = new Vector2(new_size.X, tooltip.Size_local.Y);
        main_control.Size_local = new_size;
        main_control.TryUpdateSize();
        valid = true;
    }

    /// <summary>
    /// Adds a coin row at y = 35 × the current row count. A cost shows as "-cost (balance)" and
    /// turns red when it exceeds current coins; a negative cost shows as "+refund (balance)". For
    /// example, cost 500 with 300 coins gives "-500 (300)" in red.
    /// </summary>
    private void GetCoins(BuildCost price)
    {
        Stack coins = new Stack(new ContentRectangle(0f, 35f * cost.Count, 0f, 35f, 1f));
        coins.Margin_local = new FloatSpace(20f, 0f);
        coins.Content_direction = Stack.Direction.horizontal;
        coins.mouse_pass = false;
        Image coin = new Image(GraphicsCollection.Icon_income);
        coin.vertical_alignment = VerticalAlignment.Middle;
        coins.Transfer(coin);
        Label text = LabelPresets.GetDefaultCenter("", 14f);
        text.Color = LabelPresets.Color_gold;
        coins.Transfer(text);
        if (price.Coins_cost > 0)
        {
            text.Text = $"-{price.Coins_cost.CleanNumber()} ({Main.World.wealth.Coins.CleanNumber()})";
            if (price.Coins_cost > Main.World.wealth.Coins)
            {
                text.Color = LabelPresets.Color_red;
            }
        }
        else
        {
            text.Text = $"+{(-price.Coins_cost).CleanNumber()} ({Main.World.wealth.Coins.CleanNumber()})";
        }
        cost.Transfer(coins);
    }

    /// <summary>
    /// Adds a goods row with the icon scaled to 0.3, in the same row layout as the coin row.
    /// </summary>
    private void GetGoods(GoodsEntity goods, int amount)
    {
        Stack goods_amount = new Stack(new ContentRectangle(0f, 35f * cost.Count, 0f, 35f, 1f));
        goods_amount.Margin_local = new FloatSpace(20f, 0f);
        goods_amount.Content_direction = Stack.Direction.horizontal;
        goods_amount.mouse_pass = false;
        Image good_icon = new Image(goods.Icon);
        good_icon.Zoom_local = 0.3f;
        good_icon.vertical_alignment = VerticalAlignment.Middle;
        goods_amount.Transfer(good_icon);
        Label text = LabelPresets.GetDefaultCenter("", 14f);
        text.Color = LabelPresets.Color_gold;
        goods_amount.Transfer(text);
        // Without a warehouse there is no stock to show, so any positive amount is shown in red
        // with no brackets.
        if (Main.World.warehouse == null)
        {
            if (amount > 0)
            {
                text.Text = "-" + amount.CleanNumber();
                text.Color = LabelPresets.Color_red;
            }
            else
            {
                text.Text = "+" + (-amount).CleanNumber();
            }
        }
        else
        {
            Container good_container = Main.World.warehouse.GetGoodsContainer(goods);
            // A good with no container counts as zero available, so any positive amount of it
            // turns red.
            int goods_available = good_container?.Available ?? 0;
            // Stock above 268435456 is shown as "∞" instead of a number.
            string goods_amount_left = ((goods_available > 268435456) ? "∞" : goods_available.CleanNumber());
            if (amount > 0)
            {
                text.Text = $"-{amount.CleanNumber()} ({goods_amount_left})";
                if (amount > goods_available)
                {
                    text.Color = LabelPresets.Color_red;
                }
            }
            else
            {
                text.Text = $"+{(-amount).CleanNumber()} ({goods_amount_left})";
            }
        }
        // Inserting the row is serialised with other code that locks the same graphics device
        // object.
        lock (Main.graphics.GraphicsDevice)
        {
            cost.Transfer(goods_amount);
        }
    }

    /// <summary>
    /// Appends a 40-high gold text row to the given section, placed at 40 × the section's child
    /// count, with the label 20 pixels in from the left.
    /// </summary>
    private void AddItem(ControlCollection collection, string text)
    {
        ControlCollection item = new ControlCollection(new ContentRectangle(0f, 40f * collection.Count, 0f, 40f, 1f));
        item.horizontal_alignment = HorizontalAlignment.Left;
        Label text_item = LabelPresets.GetDefault(text, 15f);
        text_item.Location_local = new Vector2(20f, 0f);
        text_item.vertical_alignment = VerticalAlignment.Middle;
        text_item.Color = LabelPresets.Color_gold;
        item.Transfer(text_item);
        text_item.UpdateSize();
        Vector2 text_size = text_item.Size;
        // The section's width becomes the widest label plus 40 (20 on each side), and its height
        // grows by 40 per row.
        collection.Size_local = new Vector2(MathHelper.Max(collection.Size_local.X, text_size.X + 40f), collection.Size_local.Y + 40f);
        lock (Main.graphics.GraphicsDevice)
        {
            collection.Transfer(item);
        }
        valid = false;
    }

    /// <summary>
    /// Builds a 35-high hint row with an optional icon centred at x 20 and a label at x 40. The
    /// row's colour follows the condition on each update.
    /// </summary>
    private void AddTooltip(ISpriteUI icon, string text, Func<bool> condition)
    {
        if (block_tips)
        {
            return;
        }
        ControlCollection item = new ControlCollection(new ContentRectangle(0f, 35f * tooltip.Count, 0f, 35f, 1f));
        item.horizontal_alignment = HorizontalAlignment.Left;
        if (icon != null)
        {
            Image tooltip_icon = new Image(icon);
            tooltip_icon.vertical_alignment = VerticalAlignment.Middle;
            tooltip_icon.Location_local = new Vector2(20f - icon.Width / 2f, 0f);
            item.Transfer(tooltip_icon);
        }
        Label text_item = LabelPresets.GetDefault(text, 14f);
        text_item.Location_local = new Vector2(40f, 0f);
        text_item.vertical_alignment = VerticalAlignment.Middle;
        text_item.Color = LabelPresets.Color_silver;
        item.Transfer(text_item);
        text_item.UpdateSize();
        // The condition is checked on each update of the label, so the highlight follows the live
        // mouse and key state.
        text_item.OnUpdate += delegate
        {
            text_item.Color = (condition() ? LabelPresets.Color_gold : LabelPresets.Color_silver);
        };
        lock (this)
        {
            Vector2 label_size = text_item.Size;
            // The hint section's width becomes the widest label plus 60 and its height grows by
            // 35; invalidating it makes the next update lay the panel out again.
            tooltip.Size_local = new Vector2(MathHelper.Max(tooltip.Size_local.X, label_size.X + 60f), tooltip.Size_local.Y + 35f);
            lock (Main.graphics.GraphicsDevice)
            {
                tooltip.Transfer(item);
            }
            valid = false;
        }
    }

    /// <summary>
    /// Places a 2-pixel line at 30% black at the section's current bottom and adds 2 to the
    /// section's height, so later stacking accounts for it.
    /// </summary>
    private void AddSeparator(ControlCollection collection)
    {
        Image image = new Image(new ContentRectangle(0f, collection.Size_local.Y, 0f, 2f, 1f), GraphicsCollection.Panel_empty);
        image.horizontal_alignment = HorizontalAlignment.Left;
        image.Color = Color.Black * 0.3f;
        image.snaps_to_pixel = true;
        collection.Transfer(image);
        collection.Size_local = new Vector2(collection.Size_local.X, collection.Size_local.Y + 2f);
    }

    /// <summary>
    /// Groups buildable settings by cost entity and returns one entry per entity, whose user list
    /// length is the count shown. Settings that cannot be built, or that have neither an entity nor
    /// a world user, are skipped.
    /// </summary>
    private GrowArray<UserCount> GetItemsCount(DynamicArray<BuildItemSettings> items)
    {
        GrowArray<UserCount> items_count = new GrowArray<UserCount>(8);
        for (int i = 0; i < items.Count; i++)
        {
            // An explicit entity is used as the group key. The world user may be null here and is
            // still added, so it counts toward the total.
            if (items[i].entity != null && items[i].Can_build)
            {
                int index = items_count.Find((UserCount item) => item.entity == items[i].entity);
                if (index == -1)
                {
                    index = items_count.Count;
                    items_count.Add(new UserCount(items[i].entity, items[i].world_user));
                }
                else
                {
                    items_count[index].users.Add(items[i].world_user);
                }
                // A ramp counts three times, through two extra entries. For example, two plain
                // pieces and one ramp of the same entity give a count of 5.
                if (items[i].buffer as string == "ramp")
                {
                    items_count[index].users.Add(items[i].world_user);
                    items_count[index].users.Add(items[i].world_user);
                }
            }
            else if (items[i].world_user != null && items[i].Can_build)
            {
                // With no explicit entity, the world user's cost entity is the key.
                int index = items_count.Find((UserCount item) => item.entity == items[i].world_user.Cost_entity);
                if (index == -1)
                {
                    index = items_count.Count;
                    items_count.Add(new UserCount(items[i].world_user.Cost_entity, items[i].world_user));
                }
                else
                {
                    items_count[index].users.Add(items[i].world_user);
                }
                // A rail bridge ramp user counts three times as well, the same as the "ramp"
                // buffer case above.
                if (items[i].world_user is RailBridgeRampUser)
                {
                    items_count[index].users.Add(items[i].world_user);
                    items_count[index].users.Add(items[i].world_user);
                }
            }
        }
        return items_count;
    }
}
