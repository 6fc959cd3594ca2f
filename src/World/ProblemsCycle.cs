/*
 * Keeps a list of problem sources, at most one per parent world user, and steps through them
 * round-robin so the camera or selection can jump to the next problem. Register, Unregister and
 * GetTheNextProblem lock the instance, and each ProblemsItem tracks its own progress in last_id.
 */
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.World;

public class ProblemsCycle
{
    private GrowArray<ProblemsItem> items;
    private int last;

    public ProblemsCycle()
    {
        items = new GrowArray<ProblemsItem>(8);
        last = 0;
    }

    public void Register(ProblemsItem item)
    {
        lock (this)
        {
            for (int i = 0; i < items.Count; ++i)
            {
                if (items[i].Parent == item.Parent)
                {
                    // A re-registered parent replaces its old item in place but inherits its
                    // progress, so stepping does not restart for it.
                    item.last_id = items[i].last_id;
                    items[i] = item;
                    return;
                }
            }

            items.Add(item);
        }
    }

    public void Register(WorldUser parent) => Register(new ProblemsItem(parent));

    public void Unregister(WorldUser parent)
    {
        lock (this)
        {
            for (int i = 0; i < items.Count; ++i)
            {
                if (items[i].Parent == parent)
                {
                    items.RemoveAt(i);
                    return;
                }
            }
        }
    }

    public WorldUser GetTheNextProblem()
    {
        lock (this)
        {
            if (items.Count == 0) return null;
            // last can outlive removals, so it is wrapped to the current count before use.
            int next_id = last % items.Count;

            if (items[next_id].Finished)
            {
                items[next_id].Invalidate();
                // Once the current item has served all its entries, it is rewound and the cursor
                // advances, wrapping to the first item; with 3 items and last 2 the next is 0.
                last = (last % items.Count + 1) % items.Count;
                return items[last].GetNextItem();
            }
            else
            {
                return items[next_id].GetNextItem();
            }
        }
    }

    public void LookAtTheNextProblem()
    {
        WorldUser problem = GetTheNextProblem();
        if (problem == null) return;

        ISelectable selectable = problem as ISelectable;
        if (selectable != null)
        {
            // In build mode only the camera moves; otherwise the user is selected and tracked.
            if (Main.World.Build_mode)
            {
                Main.World.camera.look_at_position = selectable.Get_user_position;
            }
            else
            {
                Main.World.selected.SelectAndTrack(selectable);
            }
        }
    }

    public int Count()
    {
        if (items.Count == 0) return 0;
        // Sums each item's Count, which is problems per parent, not the number of parents.
        int count = 0;

        for (int i = 0; i < items.Count; i++)
        {
            count += items[i].Count;
        }

        return count;
    }
}
