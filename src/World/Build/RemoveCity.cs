/*
 * Removes a city hall together with everything attached to it. With validation on, Apply only runs
 * RemoveStructure's removal. Otherwise it records several history steps that share one ID: each
 * bridge, then the roads, then the buildings grouped by entity, and finally the city hall itself.
 * The base removal then runs on that last batch. AddStructure and GetCityUser pick the city hall
 * under a position while the player hovers.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;


public class RemoveCity : RemoveStructure
{
    /// <summary>
    /// Fixes the target type to CityHallUser. The validation flag chooses between the plain base
    /// path and the grouped path in Apply.
    /// </summary>
    public RemoveCity(BuildData build_data, bool validation = true) : base(build_data, typeof(CityHallUser), false, null, validation)
    {

    }

    /// <summary>
    /// Returns false because Apply writes its own history entries.
    /// </summary>
    public override bool Record_history
    {
        get
        {
            return false;
        }
    }

    public override void Apply()
    {
        if (Validation)
        {
            base.Apply();
            return;
        }
        // A missing or already destroyed city ends the removal silently.
        CityHallUser city = build_data.Remove_items[0].world_user as CityHallUser;
        if (city == null || city.destroyed)
        {
            return;
        }
        // Example: 1 bridge, 0 buildings and 3 roads give 4, so the grouped path runs. A bare city
        // takes the else branch and records one standalone entry (-1) when Record is set.
        int total = city.Bridges + city.Buildings + city.Roads.count;
        if (total > 0)
        {
            // Every Record call below uses this one id from Next_ID, so all the steps sit under a
            // single history ID.
            int id = build_data.history.Next_ID;
            build_data.Remove_items.Clear();
            // Each bridge becomes its own step: its pieces are queued, recorded, then cleared.
            for (int i = 0; i < city.Bridges; i++)
            {
                RemoveBridge.AddBridge(build_data, city.bridges[i]);
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (city.Roads.count > 0)
            {
                city.Roads.Invoke((RoadUser _road) => RemoveRoad.AddRoad(build_data, _road, false));
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (city.Buildings > 0)
            {
                StructureEntity entity = city.buildings.GetFirst().entity;
                // buildings is sparse. i walks the slots up to Capacity, and j counts occupied
                // slots, ending the loop once count buildings have been seen. A step is recorded
                // whenever the entity changes. For example, entities A, A, B record {A, A} here
                // and {B} at the Record after the loop.
                for (int i = 0, j = 0; j < city.buildings.count && i < city.buildings.Capacity; i++)
                {
                    if (city.buildings[i] != null)
                    {
                        j++;
                        if (entity != city.buildings[i].entity)
                        {
                            build_data.history.Record(build_data, id);
                            build_data.Remove_items.Clear();
                            entity = city.buildings[i].entity;
                        }
                        RemoveStructure.AddStructure(build_data, city.buildings[i], city);
                    }
                }
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            // The city hall is queued last and stays in Remove_items when base.Apply runs.
            GetCityUser(city.tile, out BuildItemSettings settings);
            build_data.Remove_items.Add(settings);
            build_data.history.Record(build_data, id);
        }
        else if (Record)
        {
            build_data.history.Record(build_data, -1);
        }
        base.Apply();
    }

    /// <summary>
    /// Queues the city hall on the tile only when GetCityUser finds one that is not already queued.
    /// </summary>
    protected override void AddStructure(Vector3 position)
    {
        TileUser tile = WorldChunkHandler.GetUser(position);
        if (!GetCityUser(tile, out BuildItemSettings settings))
        {
            return;
        }
        build_data.Remove_items.Add(settings);
    }

    /// <summary>
    /// settings is assigned even on failure. CompareUser rejects a city hall already in
    /// Remove_items, so dragging across several of its tiles queues it once. The city name is kept
    /// in buffer.
    /// </summary>
    private bool GetCityUser(TileUser tile, out BuildItemSettings settings)
    {
        ISelectable selectable = tile.objects.Locked as ISelectable;
        settings = new BuildItemSettings();
        if (selectable == null || !(selectable.Get_select_user is CityHallUser))
        {
            return false;
        }
        CityHallUser city = selectable.Get_select_user as CityHallUser;
        settings = new BuildItemSettings
        {
            world_user = city,
            position = city.position,
            tile = city.tile,
            entity = city.entity,
            direction = city.Direction,
            frame = city.Variation,
            buffer = city.name
        };
        if (build_data.Remove_items.ContainsFromBack(settings, CompareUser))
        {
            return false;
        }
        return true;
    }

}
