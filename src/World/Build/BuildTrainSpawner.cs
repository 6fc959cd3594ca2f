/*
 * Previews and places a train spawner on the hovered tile, usable only in edit mode; Apply turns
 * each buildable item into a TrainSpawnerUser on its tile and passes them all together to
 * BuildRails.Apply.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using STVisual.Utility;

namespace Sweet_Transit.World.Build;

public class BuildTrainSpawner : BuildMode
{
    public RailsEntity entity;
    public BuildTrainSpawner(BuildData build_data, RailsEntity entity) : base(build_data) 
    {
        this.entity = entity;
    }

    public override EntityWithIcon Entity => entity;

    //Player is in building mode
    public override void Update()
    {
        last_position = Main.mouse.mouse_world_clamped;
        AddSpawner(last_position);
    }
    //Player places into the world
    public override void Apply()
    {
        // Outside edit mode, Apply returns before base.Apply runs.
        if (!Main.World.edit_mode)
            return;

        base.Apply();

        var items = build_data.Items;

        GrowArray<IRailsUser> users = new(8);
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Can_build)
            {
                TrainSpawnerUser user = new TrainSpawnerUser(items[i]);
                BuildStructure.GenerateBuildParticles(user.tile);

                items[i].tile.SetUser(user);
                users.Add(user);
            }
        }

        BuildRails.Apply(users);
    }
    public override void ValidateItems()
    {
        base.ValidateItems();

        for (int i = 0; i < build_data.Items.Count; i++)
            build_data.Items.Items[i].invalid = Invalid(build_data.Items[i].tile);
    }

    #region Building
    void AddSpawner(Vector3 position)
    {
        TileUser tile = WorldChunkHandler.GetUserOrNull(position);
        if (tile == null)
            return;

        BuildItemSettings item = new();
        item.entity = entity;
        item.sprite = GameData.Defaults.rails_ui.cross;
        item.position = tile.Position;
        item.tile = tile;
        // The spawner item takes whatever is currently selected as its world user.
        item.world_user = Main.World.selected.User_parent;

        item.invalid = Invalid(tile);

        // Direction 1 when the left or right connection is missing; otherwise the default
        // direction is kept.
        if (tile.ConnectionLeft == null || tile.ConnectionRight == null)
            item.direction = 1;

        build_data.Items.Add(item);
    }

    bool Invalid(TileUser tile)
    {
        // Counts null connections rather than neighbours: a tile is valid only when exactly one of
        // its four connections is null, so tiles with none or two missing fail, as do water tiles
        // and tiles with locked objects.
        int neighbors = 0;
        if (tile.ConnectionLeft == null)
            neighbors++;
        if (tile.ConnectionRight == null)
            neighbors++;
        if (tile.ConnectionBottom == null)
            neighbors++;
        if (tile.ConnectionTop == null)
            neighbors++;

        return neighbors != 1 || tile.Is_water || tile.objects.Locked != null;
    }
    #endregion
}
