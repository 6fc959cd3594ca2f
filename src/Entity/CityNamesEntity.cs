/*
 * Hands out unique city names from a list and tracks which are taken. GetName picks a random free
 * name. When all are taken, it asks the fallback list, or returns the default name if there is
 * none. MarkName and UnmarkName record names taken or released elsewhere, and pass names this list
 * does not act on to the fallback. Invalidate clears every mark in this list.
 */
using Sweet_Transit.GameData;
using Sweet_Transit.World;
using STVisual.DefReader;
using System.Text;

namespace Sweet_Transit.Entity
{
    public class CityNamesEntity : EntityBase
    {
        public string[] Names { get; private set; }

        /// <summary>
        /// names_used runs parallel to Names, and in_use counts its true entries so GetName can
        /// tell when the list is full.
        /// </summary>
        bool[] names_used;
        int in_use;

        public string Fallback_name { get; private set; }
        public EntityReference<CityNamesEntity> Fallback { get; private set; }

        public override void Load(DefValueArray definition, GameData.Data data)
        {
            base.Load(definition, data);
            Names = definition.GetChild("Names").GetChildNameArray();
            Fallback_name = definition.GetString("default", "City");
            Fallback = new EntityReference<CityNamesEntity>(definition.GetString("fallback"));

            names_used = new bool[Names.Length];
        }

        public override void OnLoadEnd(GameData.Data data)
        {
            base.OnLoadEnd(data);
            Fallback.Get(data);
        }

        public void Invalidate()
        {
            names_used = new bool[Names.Length];
            in_use = 0;
        }

        public void MarkName(string name)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if(Names[i] == name)
                {
                    lock(this)
                    {
                        // A name already marked here ends the search, and the name is then passed
                        // on to the fallback.
                        if(names_used[i])
                            break;
                        names_used[i] = true;
                        in_use++;
                        return;
                    }
                }
            }

            if (Fallback.Entity != null)
                Fallback.Entity.MarkName(name);
        }

        public void UnmarkName(string name)
        {
            for (int i = 0; i < Names.Length; i++)
            {
                if (Names[i] == name)
                {
                    lock (this)
                    {
                        // A name not currently marked ends the search, and the name is then passed
                        // on to the fallback.
                        if (!names_used[i])
                            break;
                        names_used[i] = false;
                        in_use--;
                        return;
                    }
                }
            }

            if (Fallback.Entity != null)
                Fallback.Entity.UnmarkName(name);
        }

        public string GetName(GameWorld world)
        {
            // An empty Names list counts as full, since in_use and the length are both zero.
            if (in_use == Names.Length)
            {
                if (Fallback.Entity != null)
                    return Fallback.Entity.GetName(world);
                return Fallback_name;
            }

            // Starts at a random index and steps forward, wrapping to zero. With five names and 3
            // and 4 taken, a start of 3 ends at 0. The full check above guarantees a free slot
            // exists.
            int rand = world.random.NextInt() % Names.Length;

            while (names_used[rand])
                rand = ++rand % Names.Length;

            in_use++;
            names_used[rand] = true;

            return Names[rand];
        }
    }
}
