/*
 * Places station platforms around a station, either as a single tile under the cursor or as a
 * dragged rectangle of tiles. Each Update clears connection_checking and rebuilds the candidates.
 * AddStation makes one settings entry per tile, picks a facing from neighbouring rails, and marks
 * the entry invalid when the tile fails the base test, collides, lies outside the station's
 * radius, or is missing from a limitation list when one exists. The collected items are then
 * handed to build_data through Transfer. Apply resolves the owning station through the fallbacks
 * in GetStation, places a StationPlatformUser on each buildable item, consumes matching limitation
 * entries and asks the station to connect its platforms.
 */
using Microsoft.Xna.Framework;

using STMG.Utility;

using STVisual.Utility;

using Sweet_Transit.Entity;
using Sweet_Transit.World.User;

using static Sweet_Transit.Main;

namespace Sweet_Transit.World.Build
{
    public class BuildStationPlatform : BuildMode
    {
        // -

        private StationPlatformEntity entity;
        private BuildConnectionChecking connection_checking;

        private int items_width;
        private int copies;

        public override Entity.EntityWithIcon Entity => entity;

        // - -

        public BuildStationPlatform(BuildData build_data, StationPlatformEntity entity) : base(build_data)
        {
            // -
            this.entity = entity;
            connection_checking = new BuildConnectionChecking();

            // - Reset build direction -

            build_data.direction = 0;

            // -

            build_data.build_cost_ui.AddLMBToDrag();
            build_data.build_cost_ui.AddRMBToCancel();
            build_data.build_cost_ui.AddRotate();
        }

        public override void Update()
        {
            // A selection dummy station takes precedence over the selected parent. Without either,
            // Update returns early and the previous items are left as they were.
            StationUser station = build_data.selection_dummy as StationUser ?? Main.World.selected.User_parent as StationUser;
            if (station == null) return;

            // -

            connection_checking.Clear();
            items_width = 0;

            // last_position is the tile UpdatePan previews when no drag is active.
            last_position = Main.mouse.mouse_world_clamped;
            copies = station.platforms.Count;
            // The allowed distance is the station's chunk radius in world units, the same limit
            // IsInvalid enforces.
            build_data.distance = station.entity.Chunk_radius * Chunk.chunk_size;

            // Holding the left button fills the dragged rectangle. Otherwise only the tile under
            // the cursor is previewed.
            if (mouse.left == KeyState.Down)
            {
                UpdateDrag();
            }
            else
            {
                items_width = 1;
                UpdatePan();
            }


            // -

            connection_checking.Transfer(build_data, AddDummies);

            // - Update cost -

            build_data.build_cost_ui.AddItems(build_data.Items);
            build_data.build_cost_ui.AddRemoveItems(build_data.Remove_items);
        }
        public override void Apply()
        {
            // Station:
            StationUser station = GetStation();
            // The station is resolved before base.Apply, so without a station nothing at all is
            // applied.
            if (station == null) return;

            // -

            base.Apply();

            var items = build_data.Items;

            for (int i = 0; i < items.Count; i++)
            {
                // Invalid items are skipped, and they also do not consume a limitation entry.
                if (!items[i].Can_build)
                {
                    continue;
                }

                // Add station platform:
                items[i].tile.SetUser(new StationPlatformUser(items[i].tile, items[i]));

                // Generate building particles:
                BuildStructure.GenerateBuildParticles(items[i].tile);

                // Apply limitation:
                if (build_data.limitation != null)
                {
                    // Consuming the matched limitation entry stops the same tile from being
                    // allowed again.
                    RemoveLimitation(items[i]);
                }
            }

            // - Connect station platform -

            station.ConnectionsOnBuild();

            // - Rebuild around -

            Main.World.ValidateRouteProblems();
            BuildRails.IncrementNoPath();
        }
        public override void ValidateItems()
        {
            // GetStation reads Items[0], so an empty list is skipped.
            if (build_data.Items.Count == 0) return;

            // - Validate items -

            StationUser station = GetStation();

            // - -

            var items = build_data.Items;

            for (int i = 0; i < items.Count; i++)
            {
                // Each item's world_user is reset to the resolved station. If that station is
                // null, IsInvalid marks every item invalid.
                items.Items[i].world_user = station;
                items.Items[i].invalid = IsInvalid(items[i]);
            }
        }
        /// <summary>
        /// Tries these in order: the user locked at the position stored in the first item's buffer
        /// (AddStation stores the selected parent's position there), then the owner of a platform
        /// user, then the item's own user, the selection dummy or the selected parent.
        /// </summary>
        private StationUser GetStation()
        {
            StationUser station = null;

            // - Validate station -

            if (build_data.Items[0].buffer is Microsoft.Xna.Framework.Vector3 p)
            {
                station = WorldChunkHandler.GetUser(p).objects.Locked as StationUser;
            }

            if (station == null)
            {
                if (build_data.Items[0].world_user is StationPlatformUser platform) station = platform.Station;
            }

            if (station == null)
            {
                station = build_data.Items[0].world_user as StationUser ?? build_data.selection_dummy as StationUser ?? Main.World.selected.User_parent as StationUser;
            }

            if (station != null && station.destroyed)
            {
                // A destroyed station is replaced by the station now locked on its tile, or null
                // if there is none.
                var st = station.tile.objects.Locked as StationUser;
                if (st == null) return null;

                return st;
            }

            return station;
        }

        // - Add settings -

        private void UpdateDrag()
        {
            build_data.draw_selection_rectangle = true;

            BuildData.GetRectangle(out var topleft, out var bottomright);
            var c = (int)(bottomright.X - topleft.X);
            var r = (int)(bottomright.Z - topleft.Z);
            // c and r are the rectangle's extent in tiles minus one. For example, corners (10,_,5)
            // and (13,_,5) give c=3 and r=0, which is four tiles in one row.
            items_width = r + 1;

            // -

            int direction = 0;

            // A rectangle that is longer along X faces 0 or 2, depending on which half of its tile
            // the drag's mouse Z falls in. Otherwise it faces 1 or 3, based on the X fraction.
            if (c > r)
            {
                if (mouse.mouse_world_left.Z % 1.0f < 0.5f) direction = 0;
                else direction = 2;
            }
            else
            {
                if (mouse.mouse_world_left.X % 1.0f < 0.5f) direction = 1;
                else direction = 3;
            }

            for (int i = 0; i <= c; i++)
            {
                for (int j = 0; j <= r; j++)
                {
                    // The returned direction is fed into the next tile, so once one tile picks a
                    // direction from its rails, the later tiles in the loop start from it.
                    direction = AddStation(new Vector3(topleft.X + i, 0, topleft.Z + j), direction);
                }
            }
        }

        private void UpdatePan()
        {
            AddStation(last_position, 0);
        }

        private int AddStation(Vector3 position, int direction)
        {
            TileUser tile = WorldChunkHandler.GetUser(position);

            // - Get entity settings -

            BuildItemSettings settings = new BuildItemSettings()
            {
                // Sprite:
                entity = entity,
                sprite = entity.Sprite.Sprite,

                // Location:
                position = tile.Position,

                // User:
                frame = (tile.Variation + build_data.variation) % 256,
                tile = tile,
                world_user = Main.World.selected.User_parent,

                // Can be built on here?
                invalid = IsInvalid(new BuildItemSettings() { tile = tile, position = tile.Position, world_user = Main.World.selected.User_parent }),

                // Direction:
                direction = build_data.direction,

                // Attachment:
                buffer = Main.World.selected.User_parent.position,
            };

            // - Direction -

            if (HasRails(tile.ConnectionLeft)) direction = 0;
            else if (HasRails(tile.ConnectionTop)) direction = 1;
            else if (HasRails(tile.ConnectionRight)) direction = 2;
            else if (HasRails(tile.ConnectionBottom)) direction = 3;

            // The rail or drag direction is offset by the player's rotation. For example, rails on
            // the top neighbour give 1, and with a rotation of 2 the setting becomes 3.
            settings.direction = direction + build_data.direction;

            // - Can be built on here! -

            if (!settings.invalid && build_data.limitation != null)
            {
                // With a limitation list, a tile is valid only if a non-dummy entry for this
                // entity names it. That entry's direction then overrides the computed one.
                bool has_tile = false;
                for (int i = 0; i < build_data.limitation.Count; i++)
                {
                    if (!build_data.limitation[i].dummy && build_data.limitation[i].entity == entity)
                    {
                        if (build_data.limitation[i].tile == tile)
                        {
                            settings.direction = build_data.limitation[i].direction;
                            has_tile = true;
                            break;
                        }
                    }
                }

                if (!has_tile)
                {
                    settings.invalid = true;
                }
            }

            // - Connection checking -

            connection_checking.AddItem(new BuildConnectionItem(settings, 1, 1));

            // - Add tool tip -

            if (settings.invalid)
            {
                // Only water and mountain tiles get a tip. Other reasons for being invalid show
                // none.
                if (settings.tile.Is_water)
                {
                    build_data.build_cost_ui.TrySetDescription(data.Localization.GetBuildMode("tip_water"));
                }
                else if (settings.tile.Is_mountain)
                {
                    build_data.build_cost_ui.TrySetDescription(data.Localization.GetBuildMode("tip_mountain"));
                }
            }

            // The returned value leaves out build_data.direction, so the rotation is not added
            // again on the next tile.
            return direction;
        }

        private bool HasRails(TileUser tile)
        {
            // Rails alone are not enough: one rails user on the tile must have Variation 0.
            if (tile == null || !tile.objects.Has_rails) return false;

            // -
            for (int i = 0; i < tile.objects.Count; i++)
            {
                if (tile.objects[i] is IRailsUser user && user.Variation == 0) return true;
            }

            return false;
        }

        private bool IsInvalid(BuildItemSettings settings)
        {
            // The position is tested against collision layer index 1, and the chunk must allow
            // building.
            if (!BuildTest.Base(settings.tile, true) || StationPlatformEntity.Collision.Collides(Main.World.collisions[1], settings.position) || !settings.tile.CanChunkBuild())
            {
                return true;
            }

            // - -

            if (!(settings.world_user is StationUser station)) return true;

            // -

            return Vector3Utility.BlockDistance(settings.position, station.position) > (station.entity.Chunk_radius * Chunk.chunk_size);
        }

        // -

        private void RemoveLimitation(BuildItemSettings settings)
        {
            // -
            for (int i = 0; i < build_data.limitation.Count; i++)
            {
                if (build_data.limitation[i].entity == settings.entity)
                {
                    if (build_data.limitation[i].tile == settings.tile)
                    {
                        // Only the first entry that matches both entity and tile is removed, and
                        // the break avoids walking on after RemoveAt shifts the list.
                        build_data.limitation.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // - -

        private void AddDummies(BuildData data, BuildItemSettings settings)
        {
        }
    }
}
