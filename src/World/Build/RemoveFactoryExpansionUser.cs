/*
 * Removes factory expansions and afterwards queues a connection refresh on their owning factory.
 * The factory comes from the position buffered in the first queued item, or else from
 * RemoveStructure's parent field.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using Sweet_Transit.World.User;
public class RemoveFactoryExpansionUser : RemoveStructure
{
    public RemoveFactoryExpansionUser(BuildData build_data, bool allow_drag) : base(build_data, typeof(FactoryExpansionUser), allow_drag, null, false)
    {

    }

    public override void Apply()
    {
        // An empty list or an unresolved factory means nothing is removed.
        FactoryUser factory = build_data.Remove_items.Count == 0 ? null : GetFactory();
        if (build_data.Remove_items.Count == 0 || factory == null)
        {
            return;
        }
        base.Apply();
        // The connection refresh runs as a remove task, queued after the base removal.
        Main.World.remove_tasks.Add(() => factory.Settings.ConnectionsOnRemove(), true);
    }

    private FactoryUser GetFactory()
    {
        // A Vector3 in buffer, the select user's position, is looked up on the world tile.
        // Otherwise the code falls back to parent.
        if (build_data.Remove_items[0].buffer is Vector3)
        {
            Vector3 position = (Vector3)build_data.Remove_items[0].buffer;
            return WorldChunkHandler.GetUser(position).objects.Locked as FactoryUser;
        }
        return parent as FactoryUser;
    }
}
