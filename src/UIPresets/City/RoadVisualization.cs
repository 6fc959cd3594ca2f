/*
 * Builds and draws temporary highlights of service or storage buildings and of the road path that
 * leads to them, for whichever UI element the player is hovering. The Prepare overloads first
 * record the requesting user as last_user and gather its roads. They then fill a single static
 * additional_draw list with the target buildings and, for each one, a greedy chain of roads found
 * by climbing the road network toward ever higher strength for that service or storage. Finally
 * they point the selected object's draw delegates at DrawGhost and DrawGhostMap. ClearDraw undoes
 * this, but only for the user that prepared it.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.Entity;
using Sweet_Transit.World.User;
using Sweet_Transit.World;

namespace Sweet_Transit.UIPresets.City
{
    public static class RoadVisualization
    {
        /// <summary>
        /// When true, a Prepare call appends to the existing highlight instead of replacing it, so
        /// several calls can add up to one combined highlight.
        /// </summary>
        public static bool lock_clear = false;
        /// <summary>
        /// The user whose Prepare call produced the current highlight; ClearDraw compares against
        /// it.
        /// </summary>
        private static WorldUser last_user;
        /// <summary>
        /// Shared by every caller, holding the buildings and roads drawn by DrawGhost and
        /// DrawGhostMap.
        /// </summary>
        private static GrowArray<WorldUser> additional_draw = new(8);

        // Cancel PrepareServiceGhost
        public static void ForceClearDraw()
        {
            // Setting last_user to null first guarantees that the ClearDraw(null) call below
            // matches, so the clear always goes ahead.
            last_user = null;
            ClearDraw(null);
        }

        public static void ClearDraw(WorldUser user)
        {
            // A clear request from any user other than the recorded owner is ignored.
            if (last_user != user)
            {
                return;
            }

            last_user = null;

            // Resets the delegates only while they still point at this class's methods, leaving
            // delegates installed by others, such as RoadContext's station hover, in place.
            if (Main.World.selected.additional_draw == DrawGhost)
            {
                Main.World.selected.additional_draw = null;
            }

            if (Main.World.selected.additional_draw_map == DrawGhostMap)
            {
                Main.World.selected.additional_draw_map = null;
            }

            additional_draw.Clear();
        }

        public static void PrepareServiceGhost(ServiceEntity service, StructureUser user, CityHallUser city)
        {
            last_user = user;
            PrepareServiceGhost(user.GetRoads(city), service);
        }

        public static void PrepareStorageGhost(IStorage storage, StructureUser user, CityHallUser city)
        {
            last_user = user;
            PrepareStorageGhost(user.GetRoads(city), storage);
        }

        public static void PrepareStorageGhost(IStorage storage, StructureUser user, GrowArray<IRoadUser> roads)
        {
            last_user = user;
            PrepareStorageGhost(roads, storage);
        }

        public static void PrepareServiceGhost(ServiceEntity service, CityBuildingUser user)
        {
            last_user = user;
            PrepareServiceGhost(user.GetRoads(), service);
        }

        public static void PrepareStorageGhost(IStorage storage, CityBuildingUser user)
        {
            last_user = user;
            PrepareStorageGhost(user.GetRoads(), storage);
        }

        public static void PrepareServiceGhost(ServiceEntity service, IRoadUser user)
        {
            last_user = user.Get_user;
            // A single road is wrapped in a one-item array so it can go through the same search as
            // a building's full set of roads.
            PrepareServiceGhost(new GrowArray<IRoadUser>(new IRoadUser[] { user }), service);
        }

        private static void PrepareServiceGhost(GrowArray<IRoadUser> roads, ServiceEntity service)
        {
            // Without lock_clear the previous highlight is replaced; with it, new entries are
            // appended.
            if (!lock_clear)
            {
                additional_draw.Clear();
            }

            GrowArray<ServiceBuildingUser> _services = new(8);

            for (int a = 0; a < roads.Count; a++)
            {
                for (int b = 0; b < roads[a].Services.Count; b++)
                {
                    if (roads[a].Services[b].Service == service)
                    {
                        _services.AddSingle(roads[a].Services[b].User);
                        additional_draw.AddSingle(roads[a].Services[b].User);
                    }
                }
            }

            // One road chain is traced per matching building. The lambda reads f, but AddRoad
            // calls it only during this iteration, so it always sees the current building.
            for (int f = 0; f < _services.Count; f++)
            {
                AddRoad(roads, (_road) => { return _road.GetServiceStrength(_services[f]); });
            }

            Main.World.selected.additional_draw = DrawGhost;
            Main.World.selected.additional_draw_map = DrawGhostMap;
        }

        /// <summary>
        /// Unlike the other public overloads, this one does not set last_user; it keeps whatever
        /// owner was recorded before.
        /// </summary>
        public static void PrepareStorageGhost(GrowArray<IRoadUser> roads, IStorage storage)
        {
            if (!lock_clear)
            {
                additional_draw.Clear();
            }
            
            additional_draw.Add(storage.Structure);
            AddRoad(roads, (_road) => { return _road.GetStorageStrength(storage); });

            Main.World.selected.additional_draw = DrawGhost;
            Main.World.selected.additional_draw_map = DrawGhostMap;
        }

        /// <summary>
        /// Starts from the road with the highest positive strength and then walks to stronger
        /// neighbours, adding each road visited. If every strength is 0 or less, nothing is added.
        /// </summary>
        private static void AddRoad(GrowArray<IRoadUser> roads, System.Func<IRoadUser, float> get_str)
        {
            IRoadUser closest = null;
            float str = 0;

            for (int a = 0; a < roads.Count; a++)
            {
                float check = get_str(roads[a]);

                if (check > str)
                {
                    closest = roads[a];
                    str = check;
                }
            }

            // Strength strictly increases at each step, so the walk cannot revisit a road and ends
            // at a local peak. For example, strengths 2, 5 and 7 along a chain whose next
            // neighbours reach only 6 add those three roads. The cast requires each road user to
            // be a WorldUser.
            for (; closest != null; closest = GetNextClosest(closest, get_str))
            {
                additional_draw.AddSingle((WorldUser)closest);
            }
        }

        private static IRoadUser GetNextClosest(IRoadUser current, System.Func<IRoadUser, float> get_str)
        {
            // Starting from the current road's own strength means only a strictly stronger
            // neighbour can be chosen.
            float next_str = get_str(current);

            IRoadUser next = null;

            var tile = ((WorldUser)current).tile;
            GetClosest(current, ref next, ref next_str, get_str, tile.ConnectionTop);
            GetClosest(current, ref next, ref next_str, get_str, tile.ConnectionRight);
            GetClosest(current, ref next, ref next_str, get_str, tile.ConnectionLeft);
            GetClosest(current, ref next, ref next_str, get_str, tile.ConnectionBottom);

            // A bridge ramp also counts the tile of the opposite ramp as a neighbour, so the walk
            // can cross the bridge.
            if (current is BridgeRampUser bridge)
            {
                tile = bridge.data.ramp_start == bridge ? bridge.data.ramp_end.tile : bridge.data.ramp_start.tile;
                GetClosest(current, ref next, ref next_str, get_str, tile);
            }

            return next;
        }

        private static void GetClosest(IRoadUser current, ref IRoadUser next, ref float str, System.Func<IRoadUser, float> get_str, TileUser tile)
        {
            var road = tile.GetRoadUser();

            // Skips tiles with no road and roads whose Id_parent differs from the current road's.
            if (road == null || road.Id_parent != current.Id_parent)
            {
                return;
            }

            float check = get_str(road);

            // Ties keep the earlier candidate, so among equal neighbours the checking order top,
            // right, left, bottom decides.
            if (check > str)
            {
                str = check;
                next = road;
            }
        }

        private static void DrawGhostMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, Color color)
        {
            for (int a = 0; a < additional_draw.Count; a++)
            {
                // Entries stay in the list across frames, so buildings or roads destroyed since
                // the highlight was prepared are skipped rather than drawn.
                if (!additional_draw[a].destroyed)
                {
                    additional_draw[a].DrawSelectionMap(camera, layer, color);
                }
            }
        }

        private static void DrawGhost(Camera camera, DrawSpriteCollectionLayers layers, Color color)
        {
            for (int a = 0; a < additional_draw.Count; a++)
            {
                if (!additional_draw[a].destroyed)
                {
                    additional_draw[a].DrawGhost(camera, layers, color);
                }
            }
        }
    }
}
