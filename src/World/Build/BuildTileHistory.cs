/*
 * Captures a tile's entity and height before and after a build so the change can be replayed
 * either way; Flip swaps old and new, so one record serves both undo and redo.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build;

/// <summary>
/// Store previous state of a tile and provide flipping to swap to new state
/// </summary>
public struct BuildTileHistory
{
    public TileEntity Old_entity { get; private set; }
    public TileEntity New_entity { get; private set; }
    public float Old_height { get; private set; }
    public float New_height { get; private set; }

    public BuildTileHistory(TileUser tile, TileEntity new_entity)
    {
        Old_entity = tile.Entity;
        Old_height = tile.Height;
        
        New_entity = new_entity;
        // Removing an entity sets the new height to -0.1, and placing one on an empty tile sets
        // 0.1; replacing an entity, or going from empty to empty, keeps the old height.
        if (new_entity == null)
        {
            if (Old_entity == null)
                New_height = Old_height;
            else
                New_height = -0.1f;
        }
        else
        {
            if (Old_entity == null)
                New_height = 0.1f;
            else
                New_height = Old_height;
        }
    }

    public BuildTileHistory Flip() => 
        new() { Old_entity = New_entity, Old_height = New_height, New_entity = Old_entity, New_height = Old_height };
}
