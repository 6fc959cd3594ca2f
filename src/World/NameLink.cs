using Sweet_Transit.World.User;
using System;

namespace Sweet_Transit.World
{
    /// <summary>
    /// stores a name of a structure
    /// trains and wagons can recieve these names to change their route
    /// used when arriving at a checkpoint
    /// </summary>
    public class NameLink<T> where T : WorldUser
    {
        /// <summary>
        /// structure's name
        /// </summary>
        public readonly string Name;

        /// <summary>
        /// all users that have this name
        /// </summary>
        public T[] Users { get; private set; }

        public NameLink(string name, T user)
        {
            Name = name;
            Users = [user];
        }

        /// <summary>
        /// Users is replaced by a new array, so a reader holding the old array sees no change.
        /// </summary>
        public void AddUser(T user)
        {
            T[] new_users = new T[Users.Length + 1];
            Users.CopyTo(new_users, 0);
            new_users[Users.Length] = user;
            Users = new_users;
        }

        public void RemoveUser(T user)
        {
            // With a single user it is assumed to be the given one.
            if (Users.Length == 1)
                Users = [];
            else
            {
                T[] new_users = new T[Users.Length - 1];
                // Removes every matching entry; if the user is missing, the new array is one too
                // short.
                for (int i = 0, b = 0; i < Users.Length; ++i)
                    if (Users[i] != user)
                        new_users[b++] = Users[i];
                Users = new_users;
            }
        }

        public static implicit operator string(NameLink<T> name) => name.Name;

        public override string ToString() => Name;
    }
}
