using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    /// <summary>
    /// registers collisions of every world panel
    /// used for hitboxes while the panel is collapsed
    /// </summary>
    public class PanelCollisionCollection
    {
        private GrowArray<MapCollision> collisions;
        /// <summary>
        /// Index of the first collision that can still overlap; it assumes collisions come sorted
        /// by rising y.
        /// </summary>
        private int last_check;

        public MapCollision this[int i] => collisions[i];
        public int Count => collisions.Count;

        public PanelCollisionCollection()
        {
            collisions = new(8);
        }

        /// <summary>
        /// clears all collisions
        /// </summary>
        public void Clear()
        {
            collisions.Clear();
            last_check = 0;
        }

        /// <summary>
        /// Add a collision without checking if collapser should be redrawn
        /// </summary>
        public void AddFast(MapCollision collision)
        {
            // No overlap check and no UI redraw; last_check is not moved either.
            collisions.Add(collision);
        }

        /// <summary>
        /// adds a collision
        /// </summary>
        public void Add(MapCollision collision)
        {
            // An overlap with an earlier panel forces the world UI users to redraw.
            if (Intersects(collision))
                Main.World.DrawUIUsers();
            collisions.Add(collision);
        }

        private bool Intersects(MapCollision collision)
        {
            // Collisions ending above the new top edge are skipped for good, which is valid only
            // for sorted input.
            while (last_check < Count && collisions[last_check].rectangle.y2 < collision.rectangle.y1)
                ++last_check;

            if (last_check == Count)
                return false;

            for (int i = last_check; i < Count; ++i)
            {
                MapCollision other = collisions[i];
                if (other.rectangle.Intersects(collision.rectangle))
                    return true;
            }

            return false;
        }
    }
}
