/*
 * Builds a floating panel that confirms removal of the structures queued in the build data. The
 * constructor takes the removal list, the cost, the build mode and the mouse's world position. It
 * then builds a grid with a title row and a row holding cancel and destroy buttons, and widens it
 * to the wider row. It clamps the anchor point so the panel stays on screen. Update then follows
 * that world point each frame and closes the panel on any mouse-button release or when build mode
 * ends. Destroy rechecks cost and destroyability before charging the cost and removing the items.
 */
using Sweet_Transit.World.Build;
using STMG.UI.Control;
using STMG.Utility;
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using STVisual;
using STVisual.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.BuildMode;

public class RemovealValidationUI
{
    Grid main_grid;
    BuildCost cost;
    Vector3 position;
    IBuildMode build_mode;
    BuildItemSettings[] items;

    /// <summary>
    /// Raised only while Destroy applies the cost and removes the items, so other code can tell
    /// that this removal is running.
    /// </summary>
    public static bool in_progress;

    //Methods
    RemovealValidationUI()
    {
        // This must run first, because GetTop reads items[0] and GetLocation reads the position.
        CopyData();

        GetMainControl();
        int left_width = GetBottom();
        int right_width = GetTop();

        // With a title text 200 wide and button texts 60 and 80 wide, the rows need 232 and 224,
        // so the panel is 232 wide and always 100 high.
        int width = Max(left_width, right_width);
        main_grid.Size_local = new Vector2(width, 100);
        main_grid.TryUpdateSize();

        main_grid.Location_local = GetLocation();
        Defaults.sound_menu_enter.PlayUI();
        // This replaces the raw mouse position from CopyData with one clamped against the final
        // panel size, so it must follow the sizing.
        GetPosition();
    }

    //Create
    public static void Create()
    {
        // The instance is not stored; the Update handler on the grid owned by the tooltip layer
        // keeps it referenced until the grid closes.
        new RemovealValidationUI();
    }

    //Main structure
    void GetMainControl()
    {
        main_grid = new Grid(ContentRectangle.Zero, 2, 2);
        // The bottom row takes 40 percent of the height, and its two columns hold cancel on the
        // left and destroy on the right.
        main_grid.SetRow(1, SizeType.Procentage, 40);
        main_grid.OnUpdate += Update;
        main_grid.Absolute_position = true;
        Main.ui_tooltip.Transfer(main_grid);
    }
    int GetTop()
    {
        var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_dark_grey);
        panel.use_multi_texture = true;
        main_grid.Transfer(panel, 0, 0, 2, 1);

        string action = Main.data.Localization.GetBuildMode("destroy_structure");
        // The {name} placeholder is filled from the first item's type, and the first matching
        // branch wins. Rails show the item count, because a rail removal can hold many pieces.
        if (items[0].world_user is CityHallUser city_item)
            action = action.Replace("{name}", city_item.name);
        else if (items[0].world_user is StationUser station_item)
            action = action.Replace("{name}", station_item.Name);
        else if (items[0].world_user is FactoryUser factory_item)
            action = action.Replace("{name}", factory_item.entity.Translated_name);
        else if (items[0].world_user is WarehouseUser warehouse_item)
            action = action.Replace("{name}", warehouse_item.entity.Translated_name);
        else if (items[0].world_user is TrainDepotUser depot_item)
            action = action.Replace("{name}", depot_item.Entity.Translated_name);
        else if (items[0].world_user is IRailsUser)
            action = action.Replace("{name}", items.Length.ToString() + " " + Main.data.Localization.GetEntity("rails"));
        else
            action = action.Replace("{name}", items[0].world_user.Cost_entity.Translated_name);

        var item = LabelPresets.GetDefaultCenter(action, 16);
        item.Color = LabelPresets.Color_gold;
        panel.TransferContent(item);

        return (int)item.GetSizeText.X + 32;
    }
    int GetBottom()
    {
        var panel = new Panel(ContentRectangle.Stretched, GraphicsCollection.Panel_paper);
        panel.use_multi_texture = true;
        main_grid.Transfer(panel, 0, 1, 2, 1);

        var destroy_button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetBuildMode("destroy"));
        main_grid.Transfer(destroy_button, 1, 1);
        destroy_button.OnButtonPress += Destroy;
        var text = (Label)destroy_button.Content;
        int destroy_width = (int)text.GetSizeText.X + 32;

        var cancel_button = ButtonPresets.Engraving(ContentRectangle.Stretched, Main.data.Localization.GetGeneral("cancel"));
        main_grid.Transfer(cancel_button, 0, 1);
        text = (Label)cancel_button.Content;
        int cancel_width = (int)text.GetSizeText.X + 32;

        // Both buttons get equal columns, so the wider button's width is doubled to fit both.
        return Max(destroy_width, cancel_width) * 2;
    }

    //Updates
    void Update()
    {
        // The cancel button has no handler of its own; any left or right mouse release closes the
        // panel here.
        if (Main.mouse.left == KeyState.Release_action || Main.mouse.right == KeyState.Release_action || !Main.World.Build_mode)
        {
            main_grid.CloseWithAnimation();
            return;
        }
        // The panel is re-aimed each frame so it stays pinned to its world point as the camera
        // moves.
        main_grid.SetAnimation(AnimationPresets.Location(GetLocation(), 0.1f));
    }

    //Methods
    void Destroy()
    {
        // The cost is refreshed before Valid is read, so a cost that became unaffordable since the
        // panel opened is caught.
        cost.Update();

        int counter = 0;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].world_user.CanDestroy())
                counter++;
        }

        // If nothing can be destroyed or the cost is invalid, the error sound plays and the panel
        // closes without removing anything.
        if (counter == 0 || !cost.Valid)
        {
            Defaults.sound_error.PlayUI();
            main_grid.CloseWithAnimation();
            return;
        }

        //Store the old items so they can be saved
        if (items[0].entity is RailsEntity)
        {
            Main.World.build_data.Items.Clear();
            Main.World.build_data.Remove_items.Clear();
            Main.World.build_data.Remove_items.Add(items);
            Main.World.build_data.history.Record(Main.World.build_data);
        }

        in_progress = true;
        cost.ApplyCost();
        BuildByHistory.Remove(items, false);

        Defaults.sound_sell.PlayUI();
        in_progress = false;
    }
    Vector2 GetLocation()
    {
        // This centres the panel on the screen projection of the stored world point.
        return Main.World.camera.WorldToScreen(position) - main_grid.Size / 2;
    }

    void CopyData()
    {
        build_mode = Main.World.build_data.Build_mode;
        cost = Main.World.build_data.Cost.Copy();
        items = Main.World.build_data.Remove_items.ToArray();
        position = Main.mouse.mouse_world;
    }
    void GetPosition()
    {
        position = Main.mouse.mouse_world;
        var screen_pos = Main.World.camera.WorldToScreen(position);

        // This keeps a 50-pixel margin; on a 1920-wide buffer with a 232-wide panel, x is capped
        // at 1638.
        if (screen_pos.X < 50)
            screen_pos.X = 50;
        else if (screen_pos.X > Main.graphics.PreferredBackBufferWidth - main_grid.Size_local.X - 50)
            screen_pos.X = Main.graphics.PreferredBackBufferWidth - main_grid.Size_local.X - 50;

        if (screen_pos.Y < 50)
            screen_pos.Y = 50;
        else if (screen_pos.Y > Main.graphics.PreferredBackBufferHeight - main_grid.Size_local.Y - 50)
            screen_pos.Y = Main.graphics.PreferredBackBufferHeight - main_grid.Size_local.Y - 50;

        // The clamped point is converted back to world space, so Update follows the clamped
        // location rather than the original click.
        position = Main.World.camera.ScreenToWorld(screen_pos);
    }
    int Max(int a, int b)
    {
        return a > b ? a : b;
    }
}
