/*
 * Previews and applies edits to single tiles: with a tile entity set, the hovered tile is queued
 * in Items to take that entity, and with none it is queued in Remove_items and its trees and
 * decorations are queued for removal. Each queued item carries a BuildTileHistory, and Apply
 * writes that history's new height and entity onto the tile. FlipHistory flips every buildable
 * item's history in place.
 */
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World.Build
{
    /// <summary>
    /// Change the tile type and height.
    /// </summary>
    internal class BuildTile : BuildMode
    {
        #region VARIABLES

        /// <summary>
        /// Tile entity to paint; null selects the branch of AddTile that checks and clears the
        /// tile's objects instead.
        /// </summary>
        private readonly TileEntity entity;

        #endregion

        public override EntityWithIcon Entity
        {
            get { return entity; }
        }

        public BuildTile(BuildData build_data, TileEntity entity) : base(build_data)
        {
            this.entity = entity;

            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
        }

        ///<inheritdoc/>
        public override void Update()
        {
            last_position = Main.mouse.mouse_world_clamped;

            AddTile(WorldChunkHandler.GetUser(last_position));
        }

        ///<inheritdoc/>
        public override void Apply()
        {
            build_data.history.SeparateRemoveItems(typeof(DecoEntity));

            // Remove_items are applied before Items; ApplyTile skips any item that cannot be built
            // or lacks a BuildTileHistory buffer.
            for (int i = 0; i < build_data.Remove_items.Count; i++)
                ApplyTile(build_data.Remove_items[i]);

            for (int i = 0; i < build_data.Items.Count; i++)
                ApplyTile(build_data.Items[i]);
        }

        /// <summary>
        /// Update build items on revert.
        /// </summary>
        public void FlipHistory()
        {
            for (int i = 0; i < build_data.Remove_items.Count; i++)
            {
                if (build_data.Remove_items[i].Can_build)
                {
                    object buffer = build_data.Remove_items[i].buffer;
                    if (buffer is BuildTileHistory history)
                    {
                        // The flipped history is stored back into the array element so later Apply
                        // calls use it.
                        build_data.Remove_items.Items[i].buffer = history.Flip();
                    }
                }
            }

            for (int i = 0; i < build_data.Items.Count; i++)
            {
                if (build_data.Items[i].Can_build)
                {
                    object buffer = build_data.Items[i].buffer;
                    if (buffer is BuildTileHistory history)
                    {
                        build_data.Items.Items[i].buffer = history.Flip();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the tile to build data.
        /// </summary>
        /// <param name="tile">Tile.</param>
        private void AddTile(TileUser tile)
        {
            BuildItemSettings settings = new BuildItemSettings();

            settings.position = last_position;

            settings.invalid = false;
            settings.tile = tile;

            // The history is made for every item, valid or not, and is what ApplyTile later reads.
            settings.buffer = new BuildTileHistory(tile, entity);

            //Height and type
            if (entity != null)
            {
                settings.sprite = entity.Sprite;
                // On land, painting a tile that already has this entity is invalid, so repainting
                // the same type adds nothing to apply.
                settings.invalid = !tile.Is_water && tile.Entity == entity;

                build_data.Items.Add(settings);
                return;
            }

            // Water tiles are invalid here, and so is any tile with a locked object or with an
            // object that can't be destroyed or is neither a tree nor a decoration.
            settings.invalid = tile.Is_water;
            if (tile.objects.Locked != null)
            {
                settings.invalid = true;
            }
            else if (tile.objects.Count > 0)
            {
                for (int i = 0; i < tile.objects.Count; i++)
                {
                    settings.invalid |= !tile.objects[i].CanDestroy() || !(tile.objects[i] is TreeUser) && !(tile.objects[i] is DecoUser);
                }
            }

            // Trees and decorations are queued for removal only when the whole tile passed the
            // checks, so a rejected tile removes none of them.
            if (!settings.invalid && tile.objects.Count > 0)
            {
                for (int i = 0; i < tile.objects.Count; i++)
                {
                    if (tile.objects[i] is TreeUser tree)
                    {
                        RemoveTree.AddTree(tree, build_data);
                    }
                    else if (tile.objects[i] is DecoUser deco)
                    {
                        RemoveDeco.AddDeco(deco, build_data);
                    }
                }
            }

            // Invalid tiles are still added, so they show in the preview while Can_build keeps
            // them from being applied.
            build_data.Remove_items.Add(settings);
        }

        /// <summary>
        /// Applyes the build data.
        /// </summary>
        /// <param name="settings">Build item to apply.</param>
        private void ApplyTile(BuildItemSettings settings)
        {
            if (settings.Can_build && settings.buffer is BuildTileHistory history)
            {
                settings.tile.SetHeight(history.New_height, true);
                settings.tile.SetGraphics(history.New_entity, true, false, true);
            }
        }
    }
}
