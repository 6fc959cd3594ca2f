/*
 * Draws a train route on the map as colored rail paths between consecutive stops, with numbered
 * labels at each stop. Update compares the route's node sequence with the current PathSegment
 * array: if the sequence is unchanged it only revalidates, and otherwise it rebuilds the array,
 * reusing segments whose node is still in the route. Each segment's rail path is searched inside a
 * task queued on Main.World.remove_tasks, and a second queued task creates the drawn pieces, so
 * paths can trail the route by a while. DrawMap draws the segment paths and then the labels, and
 * Destroy releases both.
 */
using Microsoft.Xna.Framework;
using STMG.Drawing;
using STMG.UI;
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.World;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;

namespace Sweet_Transit.UIPresets.TrainAndRoute
{
    public class RouteTracer
    {

        /// <summary>
        /// The last non-null route given to Update. SamePath and GetSegments read its nodes.
        /// </summary>
        TrainRoute route;
        /// <summary>
        /// Holds one segment per route node, in route order; segments[i] traces the approach to
        /// route[i]. It is never null, only empty.
        /// </summary>
        PathSegment[] segments;
        /// <summary>
        /// Stop-number labels, one per distinct world position. A single label can hold several
        /// stop numbers.
        /// </summary>
        GrowArray<RouteTracerText> ids;

        public RouteTracer(TrainRoute route)
        {

            // An empty array rather than null lets SamePath, DrawMap and Destroy loop before any
            // route has been set.
            segments = new PathSegment[0];
            ids = new GrowArray<RouteTracerText>(8);

            Update(route);

        }

        //UPDATE

        public void Update(TrainRoute route)
        {

            // A null route leaves the previous route, segments and labels untouched.
            if (route == null) { return; }

            this.route = route;

            // Nodes are unchanged, so the segments are kept and only their paths and labels are
            // rechecked.
            if (SamePath()) {

                ValidateSegments();
                return;
            }

            GetSegments();

        }
        
        //DATA

        public void DrawMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture>[] layers)
        {

            for (int i = 0; i < segments.Length; i++)
            {

                // Segments draw their path pieces first, and the labels drawn after them use the
                // same layers.
                segments[i].DrawMap(camera, layers);

            }

            for (int i = 0; i < ids.Count; i++)
            {

                ids[i].DrawPathMap(camera, layers);

            }

        }

        /// <summary>
        /// Releases every path piece and label and leaves the tracer empty. A later Update rebuilds
        /// everything unless the new route is also empty.
        /// </summary>
        public void Destroy()
        {

            for (int i = 0; i < segments.Length; i++)
            {

                segments[i].Destroy();

            }

            segments = new PathSegment[0];

            for (int i = 0; i < ids.Count; i++)
            {

                ids[i].Destroy();

            }

            ids.Clear();

        }

        //UPDATE

        bool SamePath()
        {

            // Nodes are compared by reference. Reordering two stops makes segments[0].node !=
            // route[0], so GetSegments runs.
            if (segments.Length != route.Count) { return false; }

            for (int i = 0; i < route.Count; i++)
            {

                if (segments[i].node != route[i]) { return false; }

            }

            return true;
        }
        
        void ValidateSegments()
        {

            // With zero or one segment no path is traced, and only labels are refreshed.
            if (segments.Length > 1)
            {

                for (int i = 0; i < segments.Length; i++)
                {

                    // Each segment traces from its predecessor, wrapping so that segment 0 uses
                    // the last one. For example, with 3 segments, i = 0 gives (0 + 3 - 1) % 3 = 2.
                    segments[i].Validate(segments[(i + segments.Length - 1) % segments.Length]);

                }

            }

            ValidateIds();

        }

        /// <summary>
        /// Rebuilds label text without recreating labels. All texts are blanked, each stop's number
        /// is appended to the label at its position, and labels left blank are removed.
        /// </summary>
        void ValidateIds()
        {

            for (int i = 0; i < ids.Count; i++)
            {

                ids[i].text = "";

            }

            for (int i = 0; i < segments.Length; i++)
            {

                // Color markup using the segment's color index, followed by the 1-based stop
                // number. Segment 0 shows 1.
                string text = "<!#" + STMG.Utility.ColorUtility.GetHex(RouteTraceUser.ColorByID(i)) + ">" + (i + 1).ToString();

                if (segments[i].node.Rails != null)
                {

                    Vector3 position = segments[i].node.Rails.User.position;

                    // The label is lifted 1 on a bridge and 0.5 on a ramp, so that it sits at the
                    // raised track height.
                    if (segments[i].node.Rails is RailBridgeUser)
                    {

                        position.Y += 1;

                    }
                    else if (segments[i].node.Rails is RailBridgeRampUser)
                    {

                        position.Y += 0.5f;

                    }

                    // Stops at the same exact position share one label, and the second and later
                    // numbers are added after a slash, as in 1/4.
                    var id = GetId(position);

                    id.text += id.text == "" ? text : ("/" + text);

                }
                else if (segments[i].path != null && segments[i].path.Length > 0)
                {

                    // A node without rails falls back to the first piece of its traced path, once
                    // one exists.
                    var id = GetId(segments[i].path[0].position);

                    id.text += id.text == "" ? text : ("/" + text);

                }

                // A station node also gets a label at the station, so a node with both rails and a
                // station is numbered in two places.
                if (segments[i].node.Station != null)
                {

                    var id = GetId(segments[i].node.Station.position);

                    id.text += id.text == "" ? text : ("/" + text);

                }

            }

            int index = 0;

            // Removal happens in place. The index only advances when nothing was removed, so the
            // element that shifts into index is also checked.
            while (index < ids.Count)
            {

                if (ids[index].text == "")
                {

                    ids.RemoveAt(index);

                }
                else
                {

                    index++;

                }

            }

        }
        
        /// <summary>
        /// Matches on exact Vector3 equality. On a miss it creates and registers a silver label
        /// with empty text.
        /// </summary>
        RouteTracerText GetId(Vector3 position)
        {

            for (int i = 0; i < ids.Count; i++)
            {

                if (ids[i].position == position) { return ids[i]; }

            }

            RouteTracerText id = RouteTracerText.Create("", position);
            id.color = LabelPresets.Color_silver;
            ids.Add(id);

            return id;
        }
        
        void GetSegments()
        {

            // Sized to the route. Labels are destroyed up front because ValidateSegments recreates
            // them for the new numbering.
            PathSegment[] new_segments = new PathSegment[route.Count];

            for (int i = 0; i < ids.Count; i++)
            {

                ids[i].Destroy();

            }

            ids.Clear();

            for (int i = 0; i < route.Count; i++)
            {

                new_segments[i] = GetSegment(route[i]);
                // Renumbering sets the segment's color, and on a change it also clears any earlier
                // no-path result.
                new_segments[i].SetId(i);

            }

            // Old segments are destroyed after the new array is filled. Destroy only drops path
            // pieces, so a reused segment stays in new_segments with no drawn path until Validate
            // builds one.
            for (int i = 0; i < segments.Length; i++)
            {

                if (segments[i] != null) { segments[i].Destroy(); }

            }

            segments = new_segments;

            ValidateSegments();

        }

        /// <summary>
        /// Reuse is by node identity. If a node already in the old array appears twice in the new
        /// route, both slots get the same object, and the later SetId wins.
        /// </summary>
        PathSegment GetSegment(TrainRouteNode node)
        {

            for (int i = 0; i < segments.Length; i++)
            {

                if (segments[i].node == node) { return segments[i]; }

            }

            return new PathSegment(node);
        }

        //INNER

        class PathSegment : ITracerParent
        {

            /// <summary>
            /// The drawn rail pieces in the order FindPath produced them. This is null before the
            /// first trace, after Destroy, and while a search is pending.
            /// </summary>
            public RouteTraceUser[] path;
            public TrainRouteNode node;

            /// <summary>
            /// The node's station and rails at the last trace. A difference from the node's current
            /// values forces a new search.
            /// </summary>
            StationUser last_station;
            IRailsUser last_rail;
            /// <summary>
            /// Holds BuildRails.No_path_id after both search directions fail, and -1 after a
            /// success or a renumbering.
            /// </summary>
            int invalid;

            /// <summary>
            /// The queued task handle. While it is unfinished Validate returns at once, so a
            /// segment has at most one search or piece build pending.
            /// </summary>
            STVisual.Threading.ActionReference reference;

            /// <summary>
            /// Defaults to 0, so SetId(0) on a new segment changes nothing.
            /// </summary>
            public int Id { get; private set; }

            /// <summary>
            /// Exposed through ITracerParent. It is true once the path is dropped, or while the
            /// routes UI is closed.
            /// </summary>
            public bool Destroyed { get => path == null || !RoutesUI.Opened; }

            public PathSegment(TrainRouteNode node)
            {

                this.node = node;

                // Recording the node's current state means the same-place shortcut in Validate
                // compares against real values from the start.
                last_station = node.Station;
                last_rail = node.Rails;

            }

            public void SetId(int id)
            {

                // Unchanged ids return early, so pieces are only recolored and the failure flag is
                // only reset when the index really moves.
                if (Id == id) { return; }

                Id = id;

                invalid = -1;

                if (path != null)
                {

                    for (int i = 0; i < path.Length; i++)
                    {

                        path[i].color_id = id;

                    }

                }

            }

            /// <summary>
            /// The search starts from the previous segment's first piece or, if that segment has no
            /// path, from a rail guessed near its node. It then returns, takes a shortcut, or
            /// queues FindPath.
            /// </summary>
            public void Validate(PathSegment from)
            {

                if (reference != null && !reference.Finished) { return; }
                reference = null;

                //get rail
                IRailsUser rail;

                if (from.path == null) { rail = from.GetPossibleRail(); }
                else { rail = from.path[0].Rail; }

                //check if valid
                if (rail == null || (invalid == BuildRails.No_path_id || (path != null && rail == path[path.Length - 1].Rail)) && (last_station == node.Station && last_rail == node.Rails)) { return; }

                // The search begins at the rail's end connection by default. It switches to the
                // start connection when the previous path's second piece hangs off that side.
                RailsConnection _connection = rail.Connection_end;
                IRailsUser _target = node.Rails;

                if (from.path != null)
                {

                    if (from.path.Length > 1)
                    {

                        if (rail.Connection_end.Connections != null)
                        {

                            for (int i = 0; i < rail.Connection_end.Connections.Length; i++)
                            {

                                if (rail.Connection_end.Connections[i].Parent == from.path[1])
                                {

                                    _connection = rail.Connection_end;

                                }

                            }

                        }

                        if (rail.Connection_start.Connections != null)
                        {

                            for (int i = 0; i < rail.Connection_start.Connections.Length; i++)
                            {

                                if (rail.Connection_start.Connections[i].Parent == from.path[1])
                                {

                                    _connection = rail.Connection_start;

                                }

                            }

                        }

                    }

                    // For the first stop with an existing path and an unchanged node, the target
                    // is this segment's own first piece instead of the node's rails.
                    if (Id == 0 && path != null && path.Length > 0 && last_station == node.Station && last_rail == node.Rails)
                    {

                        _target = path[0].Rail;

                    }
                    else if (from.last_station == node.Station && from.last_rail == node.Rails)
                    {

                        // The previous node had this node's station and rails, meaning consecutive
                        // stops at the same place. The path becomes the single start rail, and no
                        // search is made.
                        Destroy();
                        path = new RouteTraceUser[] { RouteTraceUser.Create(rail, this) };
                        path[0].color_id = Id;
                        last_station = node.Station;
                        last_rail = node.Rails;

                        return;
                    }

                }

                // Recorded before queuing, so the next Validate sees the node as unchanged.
                last_station = node.Station;
                last_rail = node.Rails;

                RailsConnection connection = _connection;

                // The search runs later as a task. Because reference is now set, Validate calls
                // are skipped until it finishes.
                reference = Main.World.remove_tasks.Add(() => FindPath(connection, _target), true);

            }

            /// <summary>
            /// Searches from the given connection to target, and if nothing is found, from the
            /// opposite connection. On failure invalid is set and the current path is left as is.
            /// </summary>
            void FindPath(RailsConnection connection, IRailsUser target)
            {

                TrainPath _path = new TrainPath(null);
                TrainPathFinding.FindPath(_path, connection, target, node.Station, -1);

                if (_path.Count == 0)
                {

                    TrainPathFinding.FindPath(_path, connection.GetOposite(), target, node.Station, -1);

                    if (_path.Count == 0)
                    {

                        invalid = BuildRails.No_path_id;
                        return;

                    }

                }

                invalid = -1;

                // Pieces are created in a separate queued task. Reassigning reference keeps
                // Validate waiting until the new pieces exist.
                reference = Main.World.remove_tasks.Add(() =>
                {

                    Destroy();
                    path = new RouteTraceUser[_path.Count];

                    for (int i = 0; i < path.Length; i++)
                    {

                        // Each path step's connection parent becomes one drawn piece, colored by
                        // this segment's Id.
                        path[i] = RouteTraceUser.Create(_path[i].Connection.Parent, this);
                        path[i].color_id = Id;

                    }


                }, true);

            }

            public void DrawMap(Camera camera, DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, DrawTexture>[] layers)
            {

                if (path != null)
                {

                    for (int i = 0; i < path.Length; i++)
                    {

                        // Only the first layer is used for path pieces.
                        path[i].DrawPathMap(camera, layers[0]);

                    }

                }

            }

            /// <summary>
            /// Releases only the path pieces. The node, Id and recorded state stay, so the segment
            /// can be traced again.
            /// </summary>
            public void Destroy()
            {

                if (path == null) { return; }

                for (int i = 0; i < path.Length; i++)
                {

                    path[i].Destroy();

                }

                path = null;

            }

            /// <summary>
            /// Guesses a start rail for a node with no traced path. It tries the node's own rails,
            /// then a plain rail beside each platform tile, then one beside each bridge ramp tile.
            /// </summary>
            IRailsUser GetPossibleRail()
            {

                if (node.Rails != null) { return node.Rails; }

                if (node.Station != null)
                {

                    IRailsUser rail = null;

                    for (int i = 0; i < node.Station.platforms.Count; i++)
                    {

                        TileUser tile = node.Station.platforms[i].tile;

                        if (TryGetRailAround(tile, ref rail)) { return rail; }

                    }

                    for (int i = 0; i < node.Station.bridges.Count; i++)
                    {

                        if (TryGetRailAround(node.Station.bridges[i].ramp_start.tile, ref rail)) { return rail; }
                        if (TryGetRailAround(node.Station.bridges[i].ramp_end.tile, ref rail)) { return rail; }

                    }

                    node.Station.InvokeOnTiles((tile) => TryGetRailAround(tile, ref rail));

                }

                return null;
            }

            bool TryGetRailAround(TileUser tile, ref IRailsUser rail)
            {

                // Checks the neighbors in the order top, left, right, bottom, and stops at the
                // first that qualifies.
                return TryGetRail(tile.ConnectionTop, ref rail) ||
                    TryGetRail(tile.ConnectionLeft, ref rail) ||
                    TryGetRail(tile.ConnectionRight, ref rail) ||
                    TryGetRail(tile.ConnectionBottom, ref rail);

            }

            bool TryGetRail(TileUser tile, ref IRailsUser rail)
            {

                // Accepts only a tile holding rails and nothing else, whose rail has Variation 0.
                // rail may be left pointing at a rejected rail, so callers rely on the return
                // value.
                if (!tile.objects.Has_rails || tile.objects.Count > 1) { return false; }
                rail = tile.GetRailsUser();

                if (rail.Variation != 0) { return false; }

                return true;

            }

        }

    }
}
