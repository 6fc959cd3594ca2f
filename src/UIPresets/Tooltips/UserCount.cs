/*
 * Pairs an entity with the world users counted for it, shown as the translated name and an
 * "x"-prefixed user count; Smaller orders two counts by string.CompareTo on their names.
 */
using STMG.UI.Control;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.UIPresets.Tooltips
{
    public struct UserCount
    {
        public EntityBase entity;
        public STVisual.Utility.GrowArray<WorldUser> users;

        public UserCount(EntityBase entity, WorldUser user)
        {
            this.entity = entity;
            this.users = new(8);
            this.users.Add(user);
        }

        public string Name => entity.Translated_name;
        public string Value => "x" + StrConversions.CleanNumber(users.Count);

        public static bool Smaller(UserCount a, UserCount b)
        {
            return a.Name.CompareTo(b.Name) < 0;
        }
    }
}
