/*
 * Builds a 128 by 128 tile for one goods slot of a combined train container, showing the goods
 * icon with a gold "amount/capacity" label. The label refreshes on every update while the tile is
 * attached and not closing, and each refresh also sets Valid. Hovering shows a goods tooltip. A
 * right click opens a dropdown offering clear, plus fill in edit mode. A choice first runs the
 * owner's matching callback and then changes the container slot.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.SmartTools;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.Goods;
using STMG.UI.Utility;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

internal class GoodsLink
{
    // Field
    public IControl Main_control => main_control;
    public GoodsEntity Entity { get; private set; }
    public bool Valid { get; private set; }

    ControlCollection main_control;

    /// <summary>
    /// Owner callbacks, run before the container itself is cleared or filled.
    /// </summary>
    Action<GoodsEntity> clear;
    Action<GoodsEntity> fill;


    // Constructor
    public GoodsLink(ContainerTrainCombined container, GoodsEntity entity, Action<GoodsEntity> clear, Action<GoodsEntity> fill)
    {
        Entity = entity;
        // The slot index is resolved once and reused by every label refresh.
        int id = container.GetId(entity);
        this.clear = clear;
        this.fill = fill;

        main_control = new(new ContentRectangle(0, 0, 128, 128));
        main_control.mouse_pass = false;
        main_control.horizontal_alignment = HorizontalAlignment.Center;
        main_control.button = MouseButton.Right;
        // Starts fully transparent and fades out over 0.2 seconds when closed; any fade-in is left
        // to the code that shows the tile.
        main_control.Opacity = 0;
        main_control.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

        var icon = new Image(entity.Icon);
        icon.Location_local = new Vector2(0, 28);
        icon.Zoom_local = 0.65f;
        icon.horizontal_alignment = HorizontalAlignment.Center;
        main_control.Transfer(icon);

        var label = LabelPresets.GetDefault(GetStorage(container, id), 16);
        label.horizontal_alignment = HorizontalAlignment.Center;
        label.vertical_alignment = VerticalAlignment.Down;
        label.Margin_local = new FloatSpace(5);
        label.Color = LabelPresets.Color_gold;
        main_control.Transfer(label);

        label.OnUpdate += () =>
        {
            // Skips the refresh while fading out or after the tile has left the UI.
            if (!main_control.Closing && main_control.Ui is not null)
            {
                label.Text = GetStorage(container, id);
            }
        };

        main_control.OnMouseStillTime += () =>
        {
            GetGoodsTooltip(main_control, entity);
        };

        main_control.OnMousePress += () =>
        {
            // Only the right button opens the menu, which matches the button set on the collection
            // above.
            if (main_control.Ui is not null && main_control.Ui.Mouse.Button == MouseButton.Right)
            {
                OpenSettings(label, container, entity);
            }
        };
    }

    // Storage
    private string GetStorage(ContainerTrainCombined container, int id)
    {
        var con = container.GetContainer(id);
        // Valid is updated as a side effect of building the text. For example, Amount 3 and Free 7
        // give "3/10" with Valid set to true.
        Valid = con.Amount > 0;
        return $"{con.Amount}/{con.Free + con.Amount}";
    }

    // Tooltip
    private static void GetGoodsTooltip(IControl parent, GoodsEntity entity)
    {
        var tool = GoodsTooltip.Get(entity);
        tool.AddToControlRight(parent);
    }

    // Settings
    private void OpenSettings(IControl parent, ContainerTrainCombined container, GoodsEntity entity)
    {
        // The menu has one entry, or two in edit mode.
        var items = new IdItem[Main.World.edit_mode ? 2 : 1];
        items[0] = new IdItem(0, Main.data.Localization.GetGeneral("clear"));
        if (Main.World.edit_mode)
        {
            items[1] = new IdItem(1, Main.data.Localization.GetGeneral("fill"));
        }

        var drop = new Dropdown(new Vector2(parent.Size_local.X, 40), 10);
        drop.SetItems(-1, items);
        drop.PlaceBellow(parent);
        drop.On_select += (IdItem item) =>
        {
            PerformSettingsAction(item, container, entity);
        };
    }

    private void PerformSettingsAction(IdItem item, ContainerTrainCombined container, GoodsEntity entity)
    {
        // Item 0 clears the slot; any other id fills it.
        if (item.id == 0)
        {
            clear(entity);
            container.Clear(container.GetId(entity));
            return;
        }

        fill(entity);
        // Fills the slot by exactly its current free space, bringing it up to capacity.
        container.Fill(container.GetId(entity), container.GetContainer(container.GetId(entity)).Free);
    }
}
