/*
 * Removes man-made decor that belongs to one station. While the left button is held it drags a
 * tile rectangle from the press point to the cursor; otherwise it checks only the cursor tile. The
 * first decor or platform found fixes the parent station, and decor of other stations is then
 * skipped. Apply removes the items, queues the station's connection refresh and spawns particles.
 * Invalidate clears the parent.
 */
namespace Sweet_Transit.World.Build;
using Microsoft.Xna.Framework;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
public class RemoveManMadeDecor : BuildMode
{
    /// <summary>
    /// The station that owns the queued decor. It stays null until the first decor or platform is
    /// picked, and Apply does nothing while it is null.
    /// </summary>
    private StationUser parent;
    public RemoveManMadeDecor(BuildData build_data) : base(build_data)
    {
        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
    }

    /// <summary>
    /// Clearing parent lets the next selection pick a different station.
    /// </summary>
    public override void Invalidate()
    {
        base.Invalidate();
        parent = null;
    }

    public override EntityWithIcon Entity
    {
        get
        {
            return null;
        }
    }

    public override void Update()
    {
        last_position = Main.mouse.mouse_world_clamped;
        if (Main.mouse.left == KeyState.Hold)
        {
            UpdateDrag();
        }
        else
        {
            UpdatePan();
        }
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }

    public override void Apply()
    {
        if (parent == null)
        {
            return;
        }
        base.Apply();
        Main.World.remove_tasks.Add(parent.ConnectionsOnRemove, true);
        var items = build_data.Remove_items;
        for (int i = 0; i < items.Count; i++)
        {
            // Particles go only to items that are destructible and not dummy.
            if (items[i].world_user.CanDestroy() && !items[i].dummy)
            {
                BuildStructure.GenerateRemoveParticles(items[i].tile);
            }
        }
    }

    public override void ValidateItems()
    {
        if (build_data.Remove_items.Count == 0)
        {
            return;
        }
        // Refines parent from the station position buffered in item 0, keeping the old parent if
        // that tile has no locked station. If parent is still null, it falls back to item 0's
        // user, then the selection dummy, then the selected object's parent.
        base.ValidateItems();
        if (build_data.Remove_items[0].buffer is Vector3)
        {
            Vector3 position = (Vector3)build_data.Remove_items[0].buffer;
            parent = WorldChunkHandler.GetUser(position).objects.Locked as StationUser ?? parent;
        }
        if (parent != null)
        {
            return;
        }
        parent = build_data.Remove_items[0].world_user as StationUser ?? build_data.selection_dummy as StationUser ?? Main.World.selected.User_parent as StationUser;
    }

    private void UpdateDrag()
    {
        // A station platform at the press point can fix the parent before the rectangle is
        // scanned.
        var user = WorldChunkHandler.GetUser(Main.mouse.mouse_world_left).objects.Locked as StationPlatformUser;
        if (user != null)
        {
            ParentMatches(user);
        }
        build_data.draw_selection_rectangle = true;
        Vector3 pos = WorldChunkHandler.ClampToTile(Main.mouse.mouse_world_left);
        // Example: a press at X 3 and the cursor at X 7 give distanceX 4 and a start of X 3. The
        // inclusive loops then visit X 3 to 7, five columns, and likewise on Z.
        int distanceX = (int)(last_position.X - pos.X);
        distanceX = distanceX < 0 ? -distanceX : distanceX;
        int distanceY = (int)(last_position.Z - pos.Z);
        distanceY = distanceY < 0 ? -distanceY : distanceY;
        pos.X = last_position.X < pos.X ? last_position.X : pos.X;
        pos.Z = last_position.Z < pos.Z ? last_position.Z : pos.Z;
        for (int i = 0; i <= distanceX; i++)
        {
            for (int j = 0; j <= distanceY; j++)
            {
                AddManMade(new Vector3(pos.X + i, 0, pos.Z + j));
            }
        }
    }

    private void UpdatePan()
    {
        AddManMade(last_position);
    }

    private void AddManMade(Vector3 position)
    {
        // Tiles without decor are skipped, and so is decor whose select user is not the current
        // parent. The first accepted decor sets the parent.
        ManMadeDecorUser user = WorldChunkHandler.GetUser(position).GetUser<ManMadeDecorUser>();
        if (user == null || parent != null && parent != user.Get_select_user)
        {
            return;
        }
        parent = user.Get_select_user as StationUser;
        AddManMade(build_data, user);
    }

    internal static void AddManMade(BuildData build_data, ManMadeDecorUser user)
    {
        BuildItemSettings settings = new BuildItemSettings();
        settings.world_user = user;
        settings.position = user.position;
        settings.frame = user.tile.Variation;
        settings.direction = user.Direction;
        settings.tile = user.tile;
        // The station position is stored in buffer so ValidateItems can find the parent again.
        settings.buffer = user.Station.position;
        build_data.Remove_items.Add(settings);
    }

    /// <summary>
    /// With a parent set, returns whether the platform belongs to it. Otherwise it adopts the
    /// platform's station and returns true.
    /// </summary>
    private bool ParentMatches(StationPlatformUser user)
    {
        if (user == null)
        {
            return false;
        }
        if (parent != null)
        {
            return user.Get_select_user == parent;
        }
        parent = user.Station;
        return true;
    }
}
