/*
 * Keeps one shared ColorState per name for each Data instance. Get and GetStack each search their
 * own list under that list's lock and return the entry with a matching name, or append a new one
 * whose Id is its index in that list. The two lists are separate, so one name can carry a
 * different Id in each.
 */
using Sweet_Transit.GameData;

namespace Sweet_Transit.Native;

public class ColorState
{
    public string Name { get; private set; }
    public int Id { get; private set; }

    public const int Tile = 10;
    public const int Tree = 4;
    public const int Trains = 150;
    public const int Settlement = 35;

    /// <summary>
    /// The constructor is private, so instances come only from Get or GetStack, which keeps names
    /// unique within each list.
    /// </summary>
    private ColorState(string name, int id)
    {
        Name = name;
        Id = id;
    }


    public static ColorState Get(string name, Data data)
    {
        lock (data.Color_states)
        {
            for (int i = 0; i < data.Color_states.Count; i++)
            {
                if (data.Color_states[i].Name == name)
                    return data.Color_states[i];
            }

            // Count is read before Add, so the first new name gets Id 0, the next gets 1, and so
            // on.
            var state = new ColorState(name, data.Color_states.Count);
            data.Color_states.Add(state);
            return state;
        }
    }
    public static ColorState GetStack(string name, Data data)
    {
        lock (data.Color_states_stack)
        {
            for (int i = 0; i < data.Color_states_stack.Count; i++)
            {
                if (data.Color_states_stack[i].Name == name)
                    return data.Color_states_stack[i];
            }

            var state = new ColorState(name, data.Color_states_stack.Count);
            data.Color_states_stack.Add(state);
            return state;
        }
    }
}
