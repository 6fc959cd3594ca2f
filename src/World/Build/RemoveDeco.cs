/*
 * Removes decorations under the mouse. Each update, a tiny collision circle at the raw mouse
 * position finds decorations on the decoration layer. The entity filter keeps the matching ones,
 * and they are queued as remove items. Apply writes one history entry when at least one queued
 * decoration can really be destroyed, then hands over to the base removal.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;

public class RemoveDeco : BuildMode
{
    /// <summary>
    /// The decoration type this mode removes; null accepts any decoration.
    /// </summary>
    private readonly DecoEntity entity;

    public RemoveDeco(BuildData build_data, DecoEntity entity) : base(build_data)
    {
        this.entity = entity;
        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
    }

    public override EntityWithIcon Entity
    {
        get
        {
            return null;
        }
    }
    public override bool Record_history
    {
        get
        {
            return false;
        }
    }
    /// <summary>
    /// Shared radius-0.1 circle, so a query only hits decorations whose collision covers the point
    /// under the cursor.
    /// </summary>
    private static readonly ICollision collision = new CollisionCircle(0.1f);

    /// <summary>
    /// The search is redone only when the unclamped mouse position has moved.
    /// </summary>
    public override bool NeedsUpdate()
    {
        return last_position != Main.mouse.mouse_world;
    }

    public override void Update()
    {
        last_position = Main.mouse.mouse_world;
        DynamicArray<CollisionPosition> collisions = collision.GetCollisions(Main.World.collisions[(int)CollisionLayer.Decorations], last_position);
        for (int i = 0; i < collisions.Count; i++)
        {
            if (CanRemove((WorldUser)collisions[i].user))
            {
                AddDeco(collisions[i].user as DecoUser);
            }
        }
        build_data.build_cost_ui.AddItems(build_data.Items, false);
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }

    public override void Apply()
    {
        // With tips blocked, no history entry is written. Otherwise one entry is written however
        // many items qualify; dummy items and items failing CanDestroy do not count.
        if (!build_data.build_cost_ui.block_tips)
        {
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                if (build_data.Remove_items[i].world_user != null && build_data.Remove_items[i].world_user.CanDestroy() && !build_data.Remove_items[i].dummy)
                {
                    build_data.history.Record(build_data, -1);
                    break;
                }
            }
        }
        base.Apply();
    }

    private bool CanRemove(User.WorldUser user)
    {
        DecoUser deco = user as DecoUser;
        if (deco == null)
        {
            return false;
        }
        // With no entity set, or in precise mode (last_precise), any decoration qualifies.
        // Otherwise only decorations of the same entity do.
        if (entity == null || build_data.last_precise)
        {
            return true;
        }
        return deco.entity == entity;
    }

    private void AddDeco(DecoUser user)
    {
        AddDeco(user, build_data);
    }

    /// <summary>
    /// A null user adds nothing. The entry also keeps the variation and direction.
    /// </summary>
    internal static void AddDeco(DecoUser user, BuildData build_data)
    {
        if (user == null)
        {
            return;
        }
        BuildItemSettings settings = new BuildItemSettings();
        settings.world_user = user;
        settings.entity = user.Cost_entity;
        settings.position = user.position;
        settings.frame = user.variation;
        settings.direction = user.direction;
        build_data.Remove_items.Add(settings);
    }
}
