/*
 * Removes a factory and the things registered in its Settings. With validation on, Apply only runs
 * the base removal. Otherwise it records each bridge, then all roads, then all expansions, and
 * finally the factory, as history steps sharing one ID. The base removal then handles the factory
 * entry. AddStructure and GetFactoryUser select the factory locked on a tile.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
public class RemoveFactory : RemoveStructure
{
    /// <summary>
    /// Fixes the target type to FactoryUser. The validation flag chooses the plain base path in
    /// Apply.
    /// </summary>
    public RemoveFactory(BuildData build_data, bool validation = true) : base(build_data, typeof(FactoryUser), true, null, validation)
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
        // Item 0 must exist. A missing or destroyed factory ends the removal silently.
        FactoryUser factory = build_data.Remove_items[0].world_user as FactoryUser;
        if (factory == null || factory.destroyed)
        {
            return;
        }
        // Example: 0 bridges, 2 expansions and 5 roads give 7, so the grouped path runs. A factory
        // with nothing attached records one standalone entry (-1) when Record is set.
        int total = factory.Settings.Bridges.Count + factory.Settings.Expansion.Count + factory.Settings.Roads.count;
        if (total > 0)
        {
            // All steps below share this id from Next_ID.
            int id = build_data.history.Next_ID;
            build_data.Remove_items.Clear();
            // Each bridge is recorded as its own step, and the list is cleared before the next
            // one.
            for (int i = 0; i < factory.Settings.Bridges.Count; i++)
            {
                RemoveBridge.AddBridge(build_data, factory.Settings.Bridges[i]);
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (factory.Settings.Roads.count > 0)
            {
                // Every road is queued into one step, without adding bridges.
                factory.Settings.Roads.Invoke((RoadUser _road) => RemoveRoad.AddRoad(build_data, _road, false));
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (factory.Settings.Expansion.Count > 0)
            {
                // All expansions form one step regardless of entity.
                for (int i = 0; i < factory.Settings.Expansion.Count; i++)
                {
                    RemoveStructure.AddStructure(build_data, factory.Settings.Expansion[i], factory);
                }
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            // The factory is queued last so base.Apply removes it after the recorded steps.
            GetFactoryUser(factory.tile, out BuildItemSettings settings);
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
    /// Queues the factory on the tile only when it is found and not already queued.
    /// </summary>
    protected override void AddStructure(Vector3 position)
    {
        TileUser tile = WorldChunkHandler.GetUser(position);
        if (!GetFactoryUser(tile, out BuildItemSettings settings))
        {
            return;
        }
        build_data.Remove_items.Add(settings);
    }

    /// <summary>
    /// settings is assigned even on failure. CompareUser keeps a factory from being queued twice
    /// while dragging over its tiles.
    /// </summary>
    private bool GetFactoryUser(TileUser tile, out BuildItemSettings settings)
    {
        ISelectable selectable = tile.objects.Locked as ISelectable;
        settings = new BuildItemSettings();
        if (selectable == null || !(selectable.Get_select_user is FactoryUser))
        {
            return false;
        }
        FactoryUser factory = selectable.Get_select_user as FactoryUser;
        settings.world_user = factory;
        settings.position = factory.position;
        settings.entity = factory.entity;
        settings.frame = factory.Variation;
        settings.tile = factory.tile;
        settings.direction = factory.Direction;
        if (build_data.Remove_items.ContainsFromBack(settings, CompareUser))
        {
            return false;
        }
        return true;
    }
}
