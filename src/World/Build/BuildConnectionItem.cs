/*
 * One candidate placement in a connection grid. It keeps its settings and a footprint collision
 * rectangle, plus the mark flag and grid distance used by BuildConnectionChecking, where
 * int.MaxValue means not reached.
 */
using STVisual.Utility;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;

namespace Sweet_Transit.World.Build
{
    public class BuildConnectionItem
    {
        private BuildItemSettings settings;
        private CollisionRectangle collision;
        internal bool marked;
        internal int distance = int.MaxValue;
        public int id;

        public BuildItemSettings Settings => settings;

        public BuildConnectionItem(BuildItemSettings settings, int width, int length)
        {
            this.settings = settings;
            // Items that cannot build start marked, so validation and the flood fill skip them.
            marked = settings.Can_build == false;
            // The rectangle is the footprint plus 0.01 on each axis.
            collision = new CollisionRectangle(new VectorRectangle(width + 0.01f, length + 0.01f));
        }

        public void MarkInvalid()
        {
            // Resetting distance stops Sort from spreading from or sorting this item as reachable.
            settings.invalid = true;
            marked = true;
            distance = int.MaxValue;
        }

        public bool Connects(WorldUser user, int margin)
        {
            // The footprint is expanded by margin and tested against collision layer 1 at the
            // item's position. Any selectable hit whose select user is the given user counts as a
            // connection.
            DynamicArray<CollisionPosition> collisions = collision.GetExpanded(margin).GetCollisions(Main.World.collisions[1], settings.position);
            for (int i = 0; i < collisions.Count; i++)
            {
                if (collisions[i].user is ISelectable && ((ISelectable)collisions[i].user).Get_select_user == user) return true;
            }
            return false;
        }

        /// <summary>
        /// The settings are always added to Items, but only buildable items register remove-objects
        /// with their rectangle.
        /// </summary>
        public void Transfer(BuildData data)
        {
            data.Items.Add(settings);
            if (settings.Can_build)
                data.AddRemoveObjects(collision, settings.position);
        }

        public ref BuildItemSettings GetSettings()
        {
            return ref settings;
        }

        public static bool Smaller(BuildConnectionItem a, BuildConnectionItem b)
        {
            return a.distance < b.distance;
        }

        public static bool Same(BuildConnectionItem a, BuildConnectionItem b)
        {
            // Two items are the same for the hash when their settings positions are equal.
            return a.settings.position == b.settings.position;
        }
    }
}
