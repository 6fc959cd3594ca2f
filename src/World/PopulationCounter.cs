/*
 * Tracks how many inhabitants of each people type live across all cities, plus a total, and keeps
 * a ValueHistory per type. Recalculate rebuilds the counts by calling Reset and then handing Add
 * to the world's city collection. Update pushes the current counts into the histories. GetData and
 * SetData save and restore only the histories, keyed by people entity so the saved order need not
 * match the current type order.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.UIPresets;
using Sweet_Transit.World.User;
using STMG.Utility;
using STVisual.Utility;
using HudPanels = Sweet_Transit.UIPresets.HudPanels;

namespace Sweet_Transit.World;

public class PopulationCounter
{
    /// <summary>
    /// One slot per entry in Main.data.People, indexed by type id; history runs parallel to it.
    /// </summary>
    private int[] counts;
    private ValueHistory<int>[] history;

    public int Total { get; private set; }

    public PopulationCounter()
    {
        counts = new int[Main.data.People.Length];
        history = new ValueHistory<int>[Main.data.People.Length];

        for (int i = 0; i < history.Length; i++)
        {
            history[i] = new ValueHistory<int>(HudPanels.GraphItem.GetMax, 60, 60, 60);
        }
    }

    public void Update()
    {
        for (int i = 0; i < history.Length; i++)
        {
            history[i].Write(counts[i]);
        }
    }

    public void Reset()
    {
        Total = 0;
        for (int i = 0; i < counts.Length; i++)
        {
            counts[i] = 0;
        }
    }

    public void Recalculate()
    {
        Reset();
        // Reset must come first because Add only accumulates; without it each recalculation would
        // add on top of the previous totals.
        Main.World.cities.Invoke(Add);
    }

    public void Add(CityHallUser city)
    {
        Total += city.Inhabitants;
        for (int i = 0; i < counts.Length; ++i)
        {
            counts[i] += city.inhabitants.GetCountByType((byte)i);
        }
    }

    public int this[PeopleEntity entity] => counts[entity.Type_id];

    public int this[byte id] => counts[id];

    /// <summary>
    /// The int indexer returns a history, not a count: this[3] gives history 3, while this[(byte)3]
    /// gives the count for type 3.
    /// </summary>
    public ValueHistory<int> this[int i] => history[i];

    public void GetData(SavingHeader header, SavingStream stream)
    {
        stream += history.Length;

        for (int i = 0; i < history.Length; i++)
        {
            stream += header.AddEntity(Main.data.People[i]);
            history[i].GetData(stream);
        }
    }

    public void SetData(SavingHeader header, ReadingStream stream)
    {
        int count = stream;

        for (int i = 0; i < count; i++)
        {
            PeopleEntity entity = header.GetEntity<PeopleEntity>(stream);
            ValueHistory<int> h = new ValueHistory<int>(GoodsGraph.IntRound, 60, 60, 60);
            // The history is read even when the entity no longer resolves, so the stream stays
            // aligned for the next entry; types missing from the save keep the empty history made
            // in the constructor.
            h.SetData(stream);

            if (entity != null)
            {
                history[entity.Type_id] = h;
            }
        }
    }
}
