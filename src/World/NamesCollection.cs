/*
 * Groups world users by name, with one NameLink per distinct name kept in a list. Register adds
 * the user to the link with that name, or creates the link. Unregister removes the user and drops
 * the link once it has no users left. Both lock the list, so calls from several threads do not
 * interleave.
 */
using STVisual.Utility;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    /// <summary>
    /// manages all name links for structures
    /// </summary>
    public class NamesCollection<T> where T : WorldUser
    {
        public int Count => names.Count;
        public GrowArrayRead<NameLink<T>> Names => names.GetReadOnly();

        private GrowArray<NameLink<T>> names;

        public NamesCollection()
        {
            names = new(8);
        }

        /// <summary>
        /// registers a structure and returns its name link
        /// </summary>
        public NameLink<T> Register(string name, T user)
        {
            lock (names)
            {
                for (int i = 0; i < names.Count; ++i)
                    if (names[i].Name == name)
                    {
                        names[i].AddUser(user);
                        return names[i];
                    }

                NameLink<T> link = new(name, user);
                names.Add(link);
                return link;
            }
        }

        /// <summary>
        /// unregisters a structure
        /// </summary>
        public void Unregister(NameLink<T> name, T user)
        {
            lock (names)
            {
                for (int i = 0; i < names.Count; ++i)
                    if (names[i] == name)
                    {
                        names[i].RemoveUser(user);
                        if (names[i].Users.Length == 0)
                            names.RemoveAt(i);
                        return;
                    }
            }
        }
    }
}
