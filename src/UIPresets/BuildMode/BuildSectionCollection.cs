/*
 * Groups the build-list items that share one section ID and lays them out on a grid of 100-pixel
 * cells. SortItems orders the items, then places them in rows of Items_per_line and advances the
 * caller's y, so successive collections stack down the list. SortItemsCenter spreads a short row
 * evenly across the list width instead. Hidden items jump to their slot and fade in, while visible
 * ones animate there.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STMG.UI.Control;
using STVisual;
using STVisual.Utility;
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.UIPresets.BuildMode;

public class BuildSectionCollection
{
    const int Item_size = 100;
    static int Items_per_line => BuildListUI.Items_per_line;

    public int ID { get; private set; }
	public GrowArray<BuildListItem> Items { get; private set; }

    public BuildSectionCollection(int id)
    {
		ID = id;
		Items = new GrowArray<BuildListItem>(4);
    }
	public BuildSectionCollection(BuildListItem item) : this(item.Section)
	{
		Items.Add(item);
	}

	public void SortItems(ref float y)
	{
		Items.Sort(BuildListItem.Smaller);
		for (int i = 0; i < Items.Count; i++)
		{
            // With 4 per line, i = 5 gives column 1 at x = 108, and y has already been advanced
            // once at i = 4.
            int x = i % Items_per_line;
			if (x == 0 && i > 0)
				y += Item_size;

            var pos = new Vector2(x * Item_size + 8, y);
			TrySetPosition(i, pos);
		}
		// After the last row, y moves past that row and adds a 32-pixel gap before the next
		// section.
		y += Item_size + 32;
	}
	public void SortItemsCenter(ref float y)
	{
		if (Items.Count < Items_per_line)
		{
			Items.Sort(BuildListItem.Smaller);

			// With Width 400 and 2 items, x_dif is 200 and the first item starts at 50, so the
			// item centres sit at 100 and 300.
			float x_dif = BuildListUI.Width / Items.Count;
			float x = x_dif / 2f - Item_size / 2f;

            for (int i = 0; i < Items.Count; i++)
			{
				TrySetPosition(i, new Vector2(x, y));
				x += x_dif;
			}
			y += Item_size + 32;
		}
        else
			SortItems(ref y);
    }

	void TrySetPosition(int id, Vector2 position)
	{
		// A fully transparent item would otherwise visibly slide from its old place, so it is
		// placed directly and faded in.
		if (Items[id].Main_control.Opacity == 0)
		{
			Items[id].Main_control.Location_local = position;
			Items[id].Main_control.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
        }
		else if (Items[id].Main_control.Location_local != position)
		{
            Items[id].Main_control.SetAnimation(AnimationPresets.Location(position, 0.2f));
        }
    }

	public void CleanUp()
	{
        for (int i = 0; i < Items.Count; i++)
        {
            if (Items[i] != null)
                Items[i].Main_control.CloseWithAnimation();
        }
    }

    public void UpdateCount()
    {
		for (int i = 0; i < Items.Count; i++)
			Items[i].UpdateCount();
    }

    //Static
    public static bool Smaller(BuildSectionCollection a, BuildSectionCollection b)
    {
        return a.ID < b.ID;
    }
}
