/*
 * The two collision layers are Decorations (0) and Entities (1).
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    public enum CollisionLayer
    {
        Decorations,
        Entities
    }
}
