/*
 * Shows one people type of a person link container as a tile: an icon, a gold count/capacity
 * label, a red count of tired persons, and a traveler badge that fades in. The owner drives the
 * count in a cycle. InvalidateCount saves the current count into last_count and resets it,
 * Increment accumulates the new tally, CountAsLastTime compares the two, and UpdateCount redraws
 * the labels. Relocate and FadeOut treat last_x equal to -1 as "not placed". The first Relocate
 * adds the tile to its parent and fades it in, and later calls slide it to the new position. A
 * right click offers to send every person of this type back home.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets.Tooltips;
using Sweet_Transit.World.People;
using STMG.UI.Utility;
using Sweet_Transit.UIPresets.SmartTools;

namespace Sweet_Transit.UIPresets.TrainAndRoute;

internal class PassengerLink
{
    // Field
    public IControl Main_control => collection;
    /// <summary>
    /// Reflects the tally from the current counting cycle.
    /// </summary>
    public bool Valid => count > 0;

    private ControlCollection collection;
    private Image icon;
    private Image traveler_icon;
    private Label label;
    private Label label_tired;

    private int count = 0;
    private int last_count = 0;
    /// <summary>
    /// A value of -1 marks a tile that is not placed in any parent.
    /// </summary>
    private float last_x = -1;
    private byte id;
    /// <summary>
    /// Set by UpdateCount and cleared only by Invalidate, so the badge stays up until the next full
    /// reset.
    /// </summary>
    private bool traveler;


    // Constructor
    public PassengerLink(byte id, DPersonLinkContainer container)
    {
        this.id = id;
        collection = new ControlCollection(new ContentRectangle(0, 0, 128, 128));
        collection.mouse_pass = false;
        collection.horizontal_alignment = HorizontalAlignment.Center;
        collection.button = MouseButton.Right;

        icon = new Image(Main.data.People[id].Icon);
        icon.Zoom_local = 0.65f;
        icon.horizontal_alignment = HorizontalAlignment.Center;
        collection.Transfer(icon);

        var stack = new Stack(new ContentRectangle(0, 0, 0, 16));
        stack.horizontal_alignment = HorizontalAlignment.Center;
        stack.vertical_alignment = VerticalAlignment.Down;
        stack.Margin_local = new FloatSpace(5);
        stack.Content_direction = Stack.Direction.Horizontal;
        collection.Transfer(stack);

        label = LabelPresets.GetDefaultCenter("", 16);
        label.Color = LabelPresets.Color_gold;
        stack.Transfer(label);

        label_tired = LabelPresets.GetDefaultCenter("", 16);
        label_tired.Color = LabelPresets.Color_red;
        stack.Transfer(label_tired);

        count = 0;
        last_count = 0;
        last_x = -1;
        var type = Main.data.People[id];
        collection.OnMouseStillTime += () =>
        {
            GetPeopleTooltip(collection, type, container);
        };

        collection.OnMousePress += () =>
        {
            if (collection.Ui is not null && collection.Ui.Mouse.Button == MouseButton.Right)
            {
                OpenSettings(label, container, id);
            }
        };

        traveler_icon = new Image(GraphicsCollection.Icon_traveler);
        traveler_icon.horizontal_alignment = HorizontalAlignment.Right;
        traveler_icon.Margin_local = new FloatSpace(6);
        traveler_icon.Opacity = 0;
        collection.Transfer(traveler_icon);
    }

    // Count
    public void UpdateCount(int capacity_left, DPersonLinkContainer container)
    {
        // Capacity is shown as what is left plus what is counted. For example, count 4 and
        // capacity_left 6 display "4/10".
        label.Text = count.CleanNumber() + "/" + (capacity_left + count).CleanNumber();
        int tired_num = GetTired(container, id);
        if (tired_num == 0)
        {
            label_tired.Text = "";
        }
        else
        {
            // Shown with a leading space, as in " (2)"; the red label is blank when nobody is
            // tired.
            label_tired.Text = " (" + tired_num.CleanNumber() + ")";
        }

        int i = 0;
        int found = 0;
        // Walks the slots until it has seen Count valid entries, since invalid slots can sit
        // between them, and stops at the first traveler. This check covers entries of every type,
        // not just this tile's type.
        while (found < container.Count)
        {
            if (container[i].Valid)
            {
                found++;
                if (container[i].Traveler)
                {
                    traveler = true;
                    break;
                }
            }
            i++;
        }

        if (traveler && traveler_icon.Opacity < 1)
        {
            traveler_icon.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
        }
        else if (!traveler && traveler_icon.Opacity > 0)
        {
            traveler_icon.SetAnimation(AnimationPresets.Opacity(0, 0.2f));
        }
    }

    /// <summary>
    /// Counts entries of the given type whose Rest is below 255.
    /// </summary>
    private static int GetTired(DPersonLinkContainer container, byte type)
    {
        int tired = 0;
        for (int i = 0; i < container.Count; i++)
        {
            if (container[i].Rest < 255)
            {
                if (container[i].Type == type)
                {
                    tired++;
                }
            }
        }
        return tired;
    }

    // Animation
    public void Relocate(float x, float y, ControlCollection parent)
    {
        // Only a change of x triggers any work; a new y with the same x is ignored.
        if (last_x == x)
        {
            return;
        }

        // Prepared so that a later CloseWithAnimation fades the tile out.
        collection.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));
        y += 5;

        // First placement after construction, FadeOut or Invalidate: the tile is added to the
        // parent and faded in from transparent.
        if (last_x == -1)
        {
            last_x = x;
            parent.Transfer(collection);
            collection.Location_local = new Vector2(x, y);
            collection.Opacity = 0;
            collection.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            return;
        }

        last_x = x;
        collection.SetAnimation(AnimationPresets.Location(new Vector2(x, y), 0.2f));
    }

    public void FadeOut()
    {
        // An unplaced tile is left alone, so repeated calls close it only once.
        if (last_x == -1)
        {
            return;
        }
        // Resetting the marker makes the next Relocate add the tile to a parent again.
        last_x = -1;

        collection.CloseWithAnimation(true);
    }

    // Invalid
    public void Invalidate()
    {
        last_x = -1;
        // Setting last_count to 0 as well means a zero tally in the next cycle counts as
        // unchanged.
        last_count = count = 0;
        traveler = false;
    }

    public void Increment(int amount)
    {
        count += amount;
    }

    public bool CountAsLastTime()
    {
        return count == last_count;
    }

    /// <summary>
    /// For example, a count of 5 becomes last_count 5 and count 0; if the next cycle's increments
    /// sum to 5, CountAsLastTime returns true.
    /// </summary>
    public void InvalidateCount()
    {
        last_count = count;
        count = 0;
    }

    // Tooltip
    private static void GetPeopleTooltip(IControl parent, PeopleEntity people, DPersonLinkContainer container)
    {
        int travelers = 0;
        for (int i = 0; i < container.Count; i++)
        {
            if (container.Traveler(i))
            {
                travelers++;
            }
        }

        // Chooses the traveler version of the tooltip when any entry in the container is a
        // traveler.
        if (travelers == 0)
        {
            var tool = PeopleTooltip.Get(people, container);
            tool.AddToControlRight(parent);
        }
        else
        {
            var tool = PeopleTooltip.GetPassengerTravelers(people, container);
            tool.AddToControlRight(parent);
        }
    }

    private void OpenSettings(IControl parent, DPersonLinkContainer container, byte type)
    {
        IdItem[] items = new[]
        {
            new IdItem(0, Main.data.Localization.GetGeneral("clear")),
        };

        var drop = new Dropdown(new Vector2(parent.Size_local.X, 40), 10);
        drop.SetItems(-1, items);
        drop.PlaceBellow(parent);
        drop.On_select += (IdItem item) =>
        {
            ClearItems(item, container, type);
        };
    }

    /// <summary>
    /// The chosen item is not read; every entry of this type is sent back home.
    /// </summary>
    private void ClearItems(IdItem item, DPersonLinkContainer container, byte type)
    {
        for (int i = 0; i < container.Count; i++)
        {
            if (container[i].Type == type)
            {
                container.SendBackHome(i);
            }
        }
    }
}
