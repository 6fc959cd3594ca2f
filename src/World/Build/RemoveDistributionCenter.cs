/*
 * Removes a distribution center and everything that depends on it, recording the work as history
 * steps that share one ID. Each bridge is one step, all roads form one step, all expansions form
 * one step, and the center itself comes last. base.Apply then runs on the remaining center entry.
 * A center with nothing attached records a single standalone entry when Record is set.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

public class RemoveDistributionCenter : RemoveStructure
{
    /// <summary>
    /// Unlike the city and factory modes, validation is fixed to false here, and Apply has no
    /// validation path.
    /// </summary>
    public RemoveDistributionCenter(BuildData build_data) : base(build_data, typeof(DistributionCenterUser), true, null, false)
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
        // Reads item 0 with no count check, so Apply expects at least one queued item. A missing
        // or destroyed center ends silently.
        DistributionCenterUser center = build_data.Remove_items[0].world_user as DistributionCenterUser;
        if (center == null || center.destroyed)
        {
            return;
        }
        // Example: 2 bridges, 0 roads and 1 expansion give 3, which takes the grouped path.
        int total = center.Bridges.Count + center.Roads.count + center.Expansions.Count;
        if (total > 0)
        {
            int id = build_data.history.Next_ID;
            build_data.Remove_items.Clear();
            for (int i = 0; i < center.Bridges.Count; i++)
            {
                RemoveBridge.AddBridge(build_data, center.Bridges[i]);
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (center.Roads.count > 0)
            {
                center.Roads.Invoke((RoadUser _road) => RemoveRoad.AddRoad(build_data, _road, false));
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            if (center.Expansions.Count > 0)
            {
                // All expansions go into one step regardless of their entity, unlike city
                // buildings.
                for (int i = 0; i < center.Expansions.Count; i++)
                {
                    RemoveStructure.AddStructure(build_data, center.Expansions[i], center);
                }
                build_data.history.Record(build_data, id);
                build_data.Remove_items.Clear();
            }
            // The center is queued last and stays in Remove_items for base.Apply.
            GetDistributionUser(center.tile, out BuildItemSettings settings);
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
    /// settings is assigned even on failure. A center already in Remove_items is rejected through
    /// CompareUser, so it is queued once.
    /// </summary>
    private bool GetDistributionUser(TileUser tile, out BuildItemSettings settings)
    {
        ISelectable selectable = tile.objects.Locked as ISelectable;
        settings = new BuildItemSettings();
        if (selectable == null || !(selectable.Get_select_user is DistributionCenterUser))
        {
            return false;
        }
        DistributionCenterUser center = selectable.Get_select_user as DistributionCenterUser;
        settings = new BuildItemSettings
        {
            world_user = center,
            position = center.position,
            entity = center.entity,
            tile = center.tile,
            direction = center.Direction,
            frame = center.Variation
        };
        if (build_data.Remove_items.ContainsFromBack(settings, CompareUser))
        {
            return false;
        }
        return true;
    }
}
