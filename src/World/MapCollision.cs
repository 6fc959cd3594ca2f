/*
 * Pairs a rectangle with the selectable object it belongs to, as one hitbox entry.
 */
using STVisual.Utility;

namespace Sweet_Transit.World
{
    public struct MapCollision
    {
        public VectorRectangle rectangle;
        public ISelectable user;

        public MapCollision(VectorRectangle rectangle, ISelectable user)
        {
            this.rectangle = rectangle;
            this.user = user;
        }
    }
}
