/*
 * Holds the connection items gathered for one world user and settles their Connects flags.
 * Validate visits each item that is not yet connected and gathers the selectables overlapping it.
 * If one of them belongs to the same user and is already connected, it spreads the connection from
 * that item through ConnectionItem.MarkConnected. Items that were marked earlier in the loop are
 * skipped when their turn comes.
 */
using STVisual.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class ConnectionChecking
    {
        private GrowArray<ConnectionItem> items;
        public int Count => items.Count;

        public ConnectionChecking()
        {
            items = new(8);
        }

        public void Add(ConnectionItem item)
        {
            items.Add(item);
        }

        public void Validate(WorldUser user)
        {
            // Scratch arrays shared by all items and cleared after each one. GetCollisions appends
            // to them, so stale entries would leak into the next item.
            DynamicArray<CollisionPosition> collisions = new(8);
            DynamicArray<CollisionPosition> buffer = new(8);

            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Connects)
                {
                    continue;
                }
                items[i].GetCollisions(collisions, buffer);
                for (int j = 0; j < collisions.Count; j++)
                {
                    if (collisions[j].user is ISelectable select && collisions[j].user != items[i].User && select.Get_select_user == user && select.Connects)
                    {
                        // The buffer is emptied first, while collisions is kept, because Expand
                        // walks the hits already gathered from index 0.
                        buffer.Clear();
                        items[i].MarkConnected(user, collisions, buffer);
                        break;
                    }
                }

                collisions.Clear();
                buffer.Clear();
            }
        }
    }
}
