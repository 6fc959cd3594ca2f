/*
 * Decides whether the player may place rails, rail bridges, train depots and structures on given
 * tiles, returning false as soon as one rule fails. Each test reads tile flags such as Can_build,
 * Is_at_the_edge and the object flags on tile.objects, and several walk neighbouring tiles through
 * the Connection properties. The structure checks run in a fixed order: first the block range held
 * in Block_range, then collision against Main.World.collisions[1], then a per-tile test over the
 * whole footprint through LoopCanBuild.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.Entity;
using Sweet_Transit.Entity.Collision;
using Sweet_Transit.World.User;
using System;
using Color_ = Microsoft.Xna.Framework.Color;
namespace Sweet_Transit.World.Build
{
    public static class BuildTest
    {
        #region General
        /// <summary>
        /// Shared tile test: true only for an existing, buildable tile away from the map edge that
        /// has no road and, when check_for_rails is set, no rails either. With check_for_rails
        /// false, rails on the tile do not block.
        /// </summary>
        public static bool Base(TileUser tile, bool check_for_rails)
        {
            if (tile != null)
            {
                if (tile.Can_build && !tile.Is_at_the_edge)
                {
                    if (!check_for_rails || !tile.objects.Has_rails)
                    {
                        if (!tile.objects.Has_road)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Once rails are present, only variations 5 and 6 can pass. With 5, the tile must not
        /// already hold a rail bridge, and the neighbours must fit local_variation, which
        /// ValidRailsBridgeBound receives as its variation argument. With 6, the tile may hold only
        /// the one rails object, and that object must be a variation 0 track lying across the new
        /// bridge.
        /// </summary>
        public static bool RailBridge(TileUser tile, int variation, int direction, int local_variation)
        {
            if (tile == null || tile.Is_at_the_edge || tile.objects.Locked != null || tile.objects.Has_bridge) return false;
            if (variation == 5 && (tile.objects.Has_rail_bridge || !ValidRailsBridgeBound(tile, local_variation, direction))) return false;

            // An empty tile passes for any variation; the checks below only apply when rails are
            // already there.
            if (!tile.objects.Has_rails) return true;

            IRailsUser rails_user = tile.GetRailsUser();

            // Signalled track is never bridged over.
            if (rails_user.Signals > 0) return false;

            if (tile.objects.Has_rail_bridge) return false;
            if (variation == 5) return true;
            if (variation == 6)
            {
                if (tile.objects.Count > 1) return false;
                // Directions share an axis when their parity matches, so only a perpendicular
                // bridge passes: direction 1 over rails direction 2 is accepted, direction 1 over
                // rails direction 3 is not.
                return rails_user.Variation == 0 && (rails_user.Direction % 2 != direction % 2);
            }

            return false;
        }
        /// <summary>
        /// direction is reduced modulo 4 before matching. When check_for_rails is true, every rails
        /// object on the tile is inspected: a piece already matching the requested variation and
        /// direction counts as a duplicate and is rejected, and so is any signalled piece except a
        /// RailBridgeUser. When false, the only rejection in that step is a signalled rails user
        /// from GetRailsUser that does not match the request.
        /// </summary>
        public static bool Rails(TileUser tile, int direction, int variation, bool check_for_rails = true)
        {
            if (tile == null || !tile.Can_build || tile.Is_at_the_edge || tile.objects.Has_road) return false;

            direction %= 4;

            if (check_for_rails)
            {
                if (tile.objects.Has_rails)
                {
                    for (int i = 0; i < tile.objects.Count; i++)
                    {
                        if (tile.objects[i] is IRailsUser rails_user)
                        {
                            if (RailsUser.Match(rails_user, variation, direction) || (rails_user.Signals > 0 && rails_user is not RailBridgeUser)) return false;
                        }
                    }
                }
            }
            else if (tile.objects.Has_rails && !tile.objects.Has_rail_bridge && tile.GetRailsUser().Signals > 0 && !RailsUser.Match(tile.GetRailsUser(), variation, direction)) return false;

            // Over a rail bridge, trestle bridges take no rails at all, and arch bridges take only
            // variation 0 laid across the bridge, since equal parity with Bridge_direction means
            // parallel.
            if (tile.objects.Has_rail_bridge)
            {
                if (tile.objects.Has_trestle_bridge) return false;
                if (tile.objects.Has_arch_bridge)
                {
                    if (variation != 0) return false;
                    if (direction % 2 == tile.objects.Bridge_direction) return false;
                }
            }

            return ValidRailsBound(tile, variation, direction);
        }
        /// <summary>
        /// Checks the neighbours a piece would connect into. Variation 1 needs all four sides free,
        /// variations 2 and 3 need two sides chosen by direction, and every other variation passes
        /// without any check. Variation 3 in direction d tests the same pair as variation 2 in
        /// direction (d + 2) % 4; for example, 3 at 0 and 2 at 2 both test top and right.
        /// </summary>
        public static bool ValidRailsBound(TileUser tile, int variation, int direction)
        {
            switch (variation)
            {
                //crossing
                case 1:
                    if (CheckRailsBounding(tile.ConnectionTop) || CheckRailsBounding(tile.ConnectionLeft) ||
                        CheckRailsBounding(tile.ConnectionRight) || CheckRailsBounding(tile.ConnectionBottom)) return false;
                    break;
                // '
                case 2:
                    if (direction == 0)
                    {
                        if (CheckRailsBounding(tile.ConnectionBottom) || CheckRailsBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 1)
                    {
                        if (CheckRailsBounding(tile.ConnectionTop) || CheckRailsBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 2)
                    {
                        if (CheckRailsBounding(tile.ConnectionTop) || CheckRailsBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 3)
                    {
                        if (CheckRailsBounding(tile.ConnectionBottom) || CheckRailsBounding(tile.ConnectionRight)) return false;
                    }
                    break;
                //ل
                case 3:
                    if (direction == 0)
                    {
                        if (CheckRailsBounding(tile.ConnectionTop) || CheckRailsBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 1)
                    {
                        if (CheckRailsBounding(tile.ConnectionBottom) || CheckRailsBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 2)
                    {
                        if (CheckRailsBounding(tile.ConnectionBottom) || CheckRailsBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 3)
                    {
                        if (CheckRailsBounding(tile.ConnectionTop) || CheckRailsBounding(tile.ConnectionLeft)) return false;
                    }
                    break;
            }

            return true;
        }
        /// <summary>
        /// A neighbour blocks when it cannot be built on or carries a road.
        /// </summary>
        private static bool CheckRailsBounding(TileUser tile)
        {
            return !tile.Can_build || tile.objects.Has_road;
        }
        /// <summary>
        /// Same side pattern as ValidRailsBound, but each side is judged by
        /// CheckRailsBridgeBounding.
        /// </summary>
        public static bool ValidRailsBridgeBound(TileUser tile, int variation, int direction)
        {
            switch (variation)
            {
                //crossing
                case 1:
                    if (CheckRailsBridgeBounding(tile.ConnectionTop) || CheckRailsBridgeBounding(tile.ConnectionLeft) ||
                        CheckRailsBridgeBounding(tile.ConnectionRight) || CheckRailsBridgeBounding(tile.ConnectionBottom)) return false;
                    break;
                // '
                case 2:
                    if (direction == 0)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionBottom) || CheckRailsBridgeBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 1)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionTop) || CheckRailsBridgeBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 2)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionTop) || CheckRailsBridgeBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 3)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionBottom) || CheckRailsBridgeBounding(tile.ConnectionRight)) return false;
                    }
                    break;
                //ل
                case 3:
                    if (direction == 0)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionTop) || CheckRailsBridgeBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 1)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionBottom) || CheckRailsBridgeBounding(tile.ConnectionRight)) return false;
                    }
                    else if (direction == 2)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionBottom) || CheckRailsBridgeBounding(tile.ConnectionLeft)) return false;
                    }
                    else if (direction == 3)
                    {
                        if (CheckRailsBridgeBounding(tile.ConnectionTop) || CheckRailsBridgeBounding(tile.ConnectionLeft)) return false;
                    }
                    break;
            }

            return true;
        }
        private static bool CheckRailsBridgeBounding(TileUser tile)
        {
            // Open water with nothing on it is allowed beside a bridge even if it is not
            // buildable; a water tile holding any object falls through to the land rule.
            if (tile.Is_water && tile.objects.Count == 0) return false;
            return !tile.Can_build || tile.objects.Has_road;
        }
        #endregion
        #region Station
        /// <summary>
        /// A depot needs three tiles in a row: the centre plus both neighbours on its axis, which
        /// are left and right for even directions and top and bottom for odd ones. Each of the
        /// three must pass Base with rails blocking.
        /// </summary>
        public static bool TrainDepot(TileUser tile, int direction)
        {
            if (!Base(tile, true)) return false;
            switch (direction % 2)
            {
                case 0:
                    if (!Base(tile.ConnectionLeft, true)) return false;
                    if (!Base(tile.ConnectionRight, true)) return false;
                    break;
                case 1:
                    if (!Base(tile.ConnectionTop, true)) return false;
                    if (!Base(tile.ConnectionBottom, true)) return false;
                    break;
            }

            return true;
        }
        #endregion
        #region Structures
        /// <summary>
        /// Block_range packs a centre in X and Y and a radius in Z, and a radius of zero or less
        /// turns the block off. The collision shape is chosen by direction modulo the number of
        /// shapes, so an entity with one shape uses it for every direction.
        /// </summary>
        public static bool Structure(TileUser tile, StructureEntity entity, Vector3 position, int direction, bool land, bool water)
        {
            if (Main.World.build_data.Block_range.Z > 0f)
            {
                if (IsInBlockRange(position, Main.World.build_data.Block_range)) return false;
            }

            if (Collides(new CollisionPosition(position, entity.Collision[direction % entity.Collision.Length], null)))
                return false;

            // Every footprint tile is checked with the land and water flags the caller passed.
            return LoopCanBuild(tile, entity.Width, entity.Length, direction, (other_tile) => Structure(other_tile, land, water));
        }
        public static bool Structure(TileUser tile, FactoryEntity entity, Vector3 position, int direction)
        {
            if (Main.World.build_data.Block_range.Z > 0f)
            {
                if (IsInBlockRange(position, Main.World.build_data.Block_range)) return false;
            }

            if (Collides(new CollisionPosition(position, entity.Collision[direction % entity.Collision.Length], null)))
                return false;

            return LoopCanBuild(tile, entity.Width, entity.Length, direction, (other_tile) => Structure(other_tile, entity));
        }
        public static bool IsInBlockRange(Vector3 position, Vector3 range)
        {
            // The range's Y component becomes the Z coordinate of the centre.
            return Vector3Utility.BlockDistance(position, new Vector3(range.X, 0, range.Y)) <= range.Z;
        }
        public static bool Structure(TileUser tile, bool land = true, bool water = false)
        {
            // Land placement needs Base with rails blocking. Water placement needs only an
            // existing water tile away from the edge, so such a tile counts even when Can_build is
            // false.
            return (Base(tile, true) && land) || (water && tile != null && tile.Is_water && !tile.Is_at_the_edge);
        }
        public static bool Structure(TileUser tile, FactoryEntity entity)
        {
            if (!Structure(tile, entity.Can_build_on_land, entity.Can_build_on_water)) return false;
            // In edit mode the height and fertility limits are skipped; otherwise both values must
            // lie within the entity's inclusive ranges.
            if (Main.World.edit_mode) return true;
            return tile.Height >= entity.Min_build_height && tile.Height <= entity.Max_build_height &&
                tile.fertility >= entity.Min_fertility && tile.fertility <= entity.Max_fertility;
        }
        /// <summary>
        /// Turns the footprint to match direction and moves to the start tile given by
        /// GetOffsetTile. It then walks width rows downward through ConnectionBottom and, in each
        /// row, length tiles rightward through ConnectionRight, stopping at the first tile that
        /// can_build rejects. For a 2 by 3 footprint after the swap, six tiles are tested.
        /// </summary>
        public static bool LoopCanBuild(TileUser user, int width, int length, int direction, Func<TileUser, bool> can_build)
        {
            StructureUser.SwapByDirection(ref width, ref length, direction);

            user = StructureUser.GetOffsetTile(user, width, length, direction);

            for (int x_offset = 0; x_offset < width; x_offset++)
            {
                TileUser temp_tile = user;
                for (int y_offset = 0; y_offset < length; y_offset++)
                {
                    if (!can_build(temp_tile)) return false;

                    temp_tile = temp_tile.ConnectionRight;
                }

                user = user.ConnectionBottom;
            }

            return true;
        }
        #endregion

        #region Collision
        public static bool Collides(CollisionPosition collision_position)
        {
            // collisions[1] is the list that BridgeUser.OnCreate adds its shape to, so placed
            // bridges are among the shapes tested here.
            return collision_position.collision.Collides(Main.World.collisions[1], collision_position.position);
        }
        #endregion
    }
}
