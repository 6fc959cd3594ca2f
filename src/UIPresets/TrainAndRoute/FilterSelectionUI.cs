/*
 * Builds a dark pop-up panel of icon buttons for adding goods or people types to a route node's
 * transfer filter. Types already in the filter are skipped, and outside edit mode only types whose
 * world threshold flag is set are offered. Goods are laid out first, and the people buttons
 * continue on the same grid by taking over the x, y and count that GetGoods hands back. MovePos
 * grows the panel's width and height as buttons are placed, and pressing a button adds that type
 * to the settings, closes the panel and makes the route rebuild its filters.
 */
using Microsoft.Xna.Framework;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.UIPresets.TrainAndRoute;
using Sweet_Transit.World.Goods;
using Image = STMG.UI.Control.Image;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

public class FilterSelectionUI
{
    // Field
    private TransferSettings settings;
    private RouteDestinationUI route;

    Panel main_control;
    ControlCollection collection;
    private int width = 55;
    private int height = 45;


    // constructor
    private FilterSelectionUI(RouteDestinationUI route)
    {
        settings = route.Node.Transfer_settings;
        this.route = route;

        // The collection created here must exist before GetContent transfers buttons into it.
        GetMainControl();
        GetContent();
    }

    /// <summary>
    /// Only the panel escapes; the builder instance lives on through the button handlers that
    /// capture it.
    /// </summary>
    public static IControl Get(RouteDestinationUI route)
    {
        return new FilterSelectionUI(route).main_control;
    }

    // Get
    private void GetMainControl()
    {
        main_control = new(ContentRectangle.Zero, GraphicsCollection.Panel_dark_grey);
        main_control.use_multi_texture = true;
        collection = new ControlCollection(ContentRectangle.Stretched);
        main_control.TransferContent(collection);
    }

    private void GetContent()
    {
        GetGoods(10, out var x, out var y, out var c);
        GetPeople(10, x, y, c);
        // Applied last because MovePos only widens and heightens the stored size while buttons are
        // placed.
        main_control.Size_local = new Vector2(width, height);
    }

    private void GetGoods(int line_length, out int x, out int y, out int c)
    {
        // Seeded so the first MovePos call lands at x 10 with count 0.
        x = -35;
        y = 10;
        c = -1;
        for (int i = 0; i < Main.data.Goods.Length; i++)
        {
            // Types already in the filter get no button; a null Goods list means nothing is
            // filtered yet.
            if (settings.Goods is not null && settings.ContainsGoods(Main.data.Goods[i]))
            {
                continue;
            }

            // Types the world has not reached yet are hidden unless the world is in edit mode.
            if (!Main.World.threshold.Goods[i] && !Main.World.edit_mode)
            {
                continue;
            }
            
            MovePos(line_length, ref x, ref y, ref c);

            var button = new Button(new ContentRectangle(x, y, 35, 25));
            // Makes the button fire when the mouse goes down rather than when it is released.
            button.button_press_on_release = false;
            collection.Transfer(button);

            var icon = new Image(Main.data.Goods[i].Icon);
            icon.horizontal_alignment = HorizontalAlignment.Center;
            icon.vertical_alignment = VerticalAlignment.Center;
            icon.Zoom_local = 0.3f;
            button.TransferContent(icon);

            button.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                icon.SetAnimation(AnimationPresets.Zoom(0.4f, 0.15f));
            };

            button.OnMouseLeave += () =>
            {
                icon.SetAnimation(AnimationPresets.Zoom(0.3f, 0.15f));
            };

            // Copied into a local so each handler keeps its own index; the shared loop variable
            // would hold the final value by the time a press fires.
            int id = i;
            button.OnMousePress += () =>
            {
                // The settings change is bracketed by RemoveFromStations and AddToStations, and
                // the panel is closed before the route's filters are invalidated.
                RoutesUI.Route.RemoveFromStations();
                Defaults.sound_menu_press.PlayUI();
                settings.AddGoods(Main.data.Goods[id]);
                Main.ui.RemoveNestedControls(main_control);
                route.InvalidateFilters();
                RoutesUI.Route.AddToStations();
            };

            button.OnMouseStillTime += () =>
            {
                GetEntityTooltip(button, Main.data.Goods[id]);
            };
        }
    }

    private void GetPeople(int line_length, int x, int y, int c)
    {
        for (int i = 0; i < Main.data.People.Length; i++)
        {
            if (settings.People is not null && settings.ContainsPeople(i))
            {
                continue;
            }

            if (!Main.World.threshold.People[i] && !Main.World.edit_mode)
            {
                continue;
            }

            // Carries on the grid from where the goods buttons stopped, so people fill the rest of
            // the current row.
            MovePos(line_length, ref x, ref y, ref c);

            var button = new Button(new ContentRectangle(x, y, 35, 25));
            button.button_press_on_release = false;
            collection.Transfer(button);

            var icon = new Image(Main.data.People[i].Icon);
            icon.horizontal_alignment = HorizontalAlignment.Center;
            icon.vertical_alignment = VerticalAlignment.Center;
            icon.Zoom_local = 0.3f;
            button.TransferContent(icon);

            button.OnMouseEnter += () =>
            {
                Defaults.sound_menu_enter.PlayUI();
                icon.SetAnimation(AnimationPresets.Zoom(0.4f, 0.15f));
            };

            button.OnMouseLeave += () =>
            {
                icon.SetAnimation(AnimationPresets.Zoom(0.3f, 0.15f));
            };

            // Stored as a byte because AddPeople and the people indexer are called with this id.
            byte id = (byte)i;
            button.OnMousePress += () =>
            {
                RoutesUI.Route.RemoveFromStations();
                Defaults.sound_menu_press.PlayUI();
                settings.AddPeople(id);
                Main.ui.RemoveNestedControls(main_control);
                route.InvalidateFilters();
                RoutesUI.Route.AddToStations();
            };

            button.OnMouseStillTime += () =>
            {
                GetEntityTooltip(button, Main.data.People[id]);
            };
        }
    }

    /// <summary>
    /// Row wrap trace with a line length of 10: count 0 gives x 10 and width 55; count 1 gives x 55
    /// and width 100; count 10 starts a new row at x 10, y 45 and height 80. The count 0 case is
    /// excluded from wrapping so the first button stays on the first row.
    /// </summary>
    private void MovePos(int line_length, ref int x, ref int y, ref int c)
    {
        c++;

        if (c % line_length == 0 && c != 0)
        {
            x = 10;
            y += 35;
            height = Max(y + 35, height);
        }
        else
        {
            x += 45;
            width = Max(x + 45, width);
        }
    }

    /// <summary>
    /// When the values are equal, the second argument is returned.
    /// </summary>
    private int Max(int a, int b)
    {
        if (a > b)
        {
            return a;
        }
        return b;
    }

    // Tooltip
    private void GetEntityTooltip(IControl parent, EntityWithIcon entity)
    {
        var tool = EntityTooltip.Get(entity);
        tool.AddToControlRight(parent);
    }
}
