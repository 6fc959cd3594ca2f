/*
 * Wraps a selectable and spreads its Connects flag as a depth-first flood over collision layer 1.
 * Every touching selectable with the same owner is marked, and a bridge ramp also pulls in the
 * ramp at the other end. The shared collisions array works as a stack: each level appends its own
 * hits, walks them, and cuts the array back to its previous length.
 */
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public class ConnectionItem
    {
        private ISelectable user;

        public ISelectable User => user;
        public bool Connects => user.Connects;

        public ConnectionItem(ISelectable user)
        {
            this.user = user;
        }

        public void GetCollisions(DynamicArray<CollisionPosition> collisions, DynamicArray<CollisionPosition> buffer)
        {
            // Gathers the collisions that touch this element's enlarged rectangle into collisions,
            // with buffer as scratch space.
            CollisionTest.GetCollisionsRect(GetCollision(user), Main.World.collisions[1], user.Get_user_position, buffer, collisions);
        }

        public void MarkConnected(WorldUser parent, DynamicArray<CollisionPosition> collisions, DynamicArray<CollisionPosition> buffer)
        {
            user.Connects = true;
            Expand(0, parent, collisions, buffer, user);
        }

        private static void MarkAndExpand(WorldUser parent, DynamicArray<CollisionPosition> collisions, DynamicArray<CollisionPosition> buffer, ISelectable user)
        {
            user.Connects = true;
            // Records where this element's hits begin, so Expand walks only the newly appended
            // entries.
            int start = collisions.Count;
            CollisionTest.GetCollisionsRect(GetCollision(user), Main.World.collisions[1], user.Get_user_position, buffer, collisions);
            buffer.Clear();
            Expand(start, parent, collisions, buffer, user);
        }

        private static void Expand(int start, WorldUser parent, DynamicArray<CollisionPosition> collisions, DynamicArray<CollisionPosition> buffer, ISelectable user)
        {
            int count = collisions.Count;

            for (; start < count; start++)
            {
                if (collisions[start].user is ISelectable select)
                {
                    // MarkAndExpand sets Connects before it recurses, so this check stops the
                    // flood from revisiting elements and looping.
                    if (select.Get_select_user == parent && !select.Connects)
                    {
                        MarkAndExpand(parent, collisions, buffer, select);
                    }
                    // For a ramp of the same owner, the opposite end of the bridge is marked and
                    // expanded too, so the connection carries across the span.
                    if (select is BridgeRampUser && select.Get_select_user == parent)
                    {
                        BridgeRampUser ramp = (BridgeRampUser)select.Get_user;
                        if (ramp.data.ramp_start == select)
                        {
                            MarkAndExpand(parent, collisions, buffer, ramp.data.ramp_end);
                        }
                        else
                        {
                            MarkAndExpand(parent, collisions, buffer, ramp.data.ramp_start);
                        }
                    }
                }
            }

            collisions.Count = count;
        }

        /// <summary>
        /// Grows the element's collision rectangle with GetExpanded(0.25f), so neighbours that are
        /// close but do not overlap can still be found. The casts throw if the selectable is not an
        /// ICollisionCheckUser with a CollisionRectangle collision.
        /// </summary>
        private static CollisionRectangle GetCollision(ISelectable user) => ((CollisionRectangle)((ICollisionCheckUser)user).Collision).GetExpanded(0.25f);
    }
}
