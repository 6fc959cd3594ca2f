/*
 * Places trees at the exact mouse position, including repeated placement while the left button is
 * held. Update previews a trunk layer and a leaf layer; Apply adds a TreeUser for each buildable
 * item, spaces drag placements by step, records history itself and throttles the build sound.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

public class BuildTree : BuildMode
{
    /// <summary>
    /// Point of the last placement; it is reset to -100 on each axis whenever the button is not
    /// held, so a fresh click is not held back by the spacing check.
    /// </summary>
    Vector3 last_place;
    readonly TreeEntity entity;
    public float step = 1.0f;

    float last_sound;

    public override EntityWithIcon Entity => entity;
    public override bool Record_history => false;

    public BuildTree(BuildData build_data, TreeEntity entity) : base(build_data)
    {
        this.entity = entity;
        build_data.build_cost_ui.AddLMBToDrag();
        build_data.build_cost_ui.AddRMBToCancel();
    }

    public override bool NeedsUpdate() => last_position != Main.mouse.mouse_world;
    public override void Update()
    {
        if (Main.mouse.left != STMG.Utility.KeyState.Hold)
            last_place = new Vector3(-100);

        last_position = Main.mouse.mouse_world;
        AddTree(last_position);

        build_data.build_cost_ui.AddItems(build_data.Items);
        build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
    }
    public override void Apply()
    {
        // During a drag, a new tree is placed only once the mouse is at least step (1.0) away from
        // the last placement.
        if (Main.mouse.left == STMG.Utility.KeyState.Hold && Vector3.Distance(last_place, Main.mouse.mouse_world) < step)
            return;

        last_place = Main.mouse.mouse_world;
        base.Apply();

        var items = build_data.Items;

        bool build = false;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                build = true;
                items[i].tile.AddUser(new TreeUser(items[i].tile, items[i]));
            }
        }

        if (build && !build_data.build_cost_ui.block_tips)
            build_data.history.Record(build_data);
        // With Second_factor unchanged, the sound plays at most once per 0.1 of Seconds_passed:
        // after it plays at time t, the next play needs a time above t + 0.1.
        if (build && last_sound < Main.World.time.Seconds_passed + Main.World.time.Second_factor)
        {
            last_sound = Main.World.time.Seconds_passed + Main.World.time.Second_factor + 0.1f;
            GameData.Defaults.sound_build.PlayUI();
        }
    }
    public override void ValidateItems()
    {
        base.ValidateItems();

        for (int i = 0; i < build_data.Items.Count; i++)
        {
            // Each item is checked against its own entity, so a non-tree entity fails through the
            // null check in Valid.
            if (build_data.Items[i].Can_build)
                build_data.Items.Items[i].invalid = !Valid(build_data.Items[i].tile, build_data.Items[i].position, build_data.Items[i].entity as TreeEntity);
        }
    }

    #region Building
    private void AddTree(Vector3 position)
    {
        bool dummy = false;

        TileUser tile = WorldChunkHandler.GetUser(position);

        bool invalid = !Valid(tile, position, entity);
        // Derives a frame and a facing from the tile variation and position; for example,
        // variation 3 at X 2, Z 1 gives frame 70 and direction 13.
        int variation = System.Math.Abs((int)(tile.Variation + position.X * 50 - position.Z * 33));
        int direction = System.Math.Abs((int)(tile.Variation + position.X * 10 - position.Z * 10));

        // Only the first layer added is a real item; AddTree then sets dummy, so any later layer
        // is a dummy.
        if (entity.Foliage.Trunk != null)
            AddTree(position, tile, entity.Foliage.Trunk.Sprite, variation, direction, ref dummy, invalid);
        if (entity.Foliage.Leafs != null)
            AddTree(position, tile, entity.Foliage.Leafs, variation, direction, ref dummy, invalid, color: true);
    }
    private bool Valid(TileUser tile, Vector3 position, TreeEntity entity)
    {
        // Collision is tested only after the tile checks pass: a missing entity, an unbuildable
        // tile, rails, or a chunk that cannot build each fail first.
        if (entity == null || !tile.Can_build || tile.objects.Has_rails || !tile.CanChunkBuild())
            return false;

        return !new Sweet_Transit.Entity.Collision.CollisionPosition(position, entity.Collision, null).collision.Collides(Main.World.collisions, position);
    }
    private void AddTree(Vector3 position, TileUser tile, DynamicSprite sprite, int frame, int direction, ref bool dummy, bool invalid, bool color = false)
    {
        BuildItemSettings item = new()
        {
            entity = entity,
            tile = tile,
            sprite = sprite,
            position = position,
            frame = frame % 256,
            direction = direction % 256,
            dummy = dummy,
            invalid = invalid
        };

        if (color)
        {
            // The leaf colour index wraps over the palette; for example, frame 70 with variation 3
            // and 4 colours gives index 1.
            int index = frame + tile.Variation;
            item.buffer = entity.Foliage.Leaf_colors[index % entity.Foliage.Leaf_colors.Length];
        }

        dummy = true;
        build_data.Items.Add(item);
    }
    #endregion
}
