/*
 * One problem source in a ProblemsCycle: a parent user with a number of entries and a cursor,
 * last_id, that GetNextItem advances. Finished is true once the cursor reaches Count, and
 * Invalidate rewinds it.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World;

public class ProblemsItem
{
    public WorldUser Parent { get; private set; }
    public int Count { get; private set; }
    public int last_id;
    public bool Finished => last_id >= Count;

    private Func<ProblemsItem, WorldUser> get_next_item;

    public ProblemsItem(WorldUser parent) : this(parent, 1, null)
    {
    }

    public ProblemsItem(WorldUser parent, int count, Func<ProblemsItem, WorldUser> get_next_item = null)
    {
        this.Parent = parent;
        this.Count = count;
        this.get_next_item = get_next_item;
    }

    public WorldUser GetNextItem()
    {
        last_id++;

        // With no callback the parent itself is the problem, matching the default count of 1.
        if (get_next_item == null) return Parent;
        return get_next_item(this);
    }

    public void Invalidate()
    {
        last_id = 0;
    }

    public static bool IsTheNextConnectionProblem(ISelectable user, ref int id)
    {
        if (user.Connects || !user.Needs_connection) return false;

        // Counts down over qualifying users; with id 2 the first unconnected user leaves 1 and
        // returns false, and the second leaves 0 and returns true.
        id--;
        if (id <= 0)
        {
            return true;
        }

        return false;
    }
}
