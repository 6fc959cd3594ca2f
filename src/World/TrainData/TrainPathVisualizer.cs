/*
 * Traces the rails leading up to each dead end of a train's route search, creating a
 * RouteTraceUser for every distinct rail and drawing them on the map through DrawMap. Visualize
 * rebuilds the traces unless they already exist, BuildRails.No_path_id is unchanged and none of
 * the traced rails is destroyed. Clear schedules the trace users for removal through the world's
 * remove tasks and sets the array to null, which is also how Destroyed is reported.
 */
using STMG.Utility;
using STVisual.Utility;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;
using STMG.Drawing;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;

namespace Sweet_Transit.World.TrainData
{
    public class TrainPathVisualizer : ITracerParent
    {
        private Train train;
        private RouteTraceUser[] users;
        private byte no_path_id;
        private bool front;

        public bool Destroyed { get { return users == null; } }

        public TrainPathVisualizer(Train train, bool front)
        {
            this.train = train;
            this.front = front;
        }

        public void Visualize()
        {
            // && binds tighter than ||, so a missing current node always returns. Otherwise
            // existing traces are kept only while the id is unchanged and AllValid holds.
            if (users != null && no_path_id == BuildRails.No_path_id && AllValid() || train.Navigation.Current_node == null)
                return;
            Clear();
            no_path_id = BuildRails.No_path_id;

            Main.World.selected.additional_draw_map = DrawMap;
            TrainRouteNode node = train.Navigation.Current_node;
            IRailsUser rail = node.Rails;
            StationUser station = node.Station;
            if (rail != null && rail.User.destroyed)
                rail = null;
            if (station != null && station.destroyed)
                station = null;
            if (rail != station)
                FindPath(rail, station);
        }

        public void Clear()
        {
            // Under the lock, a second Clear sees users already null and schedules nothing twice.
            lock (this)
            {
                if (users == null || Main.World == null)
                    return;
                for (int i = 0; i < users.Length; i++)
                {
                    int _i = i;
                    Main.World.remove_tasks.Add(users[_i].Destroy, true);
                }
                users = null;
            }
        }

        private void DrawMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color)
        {
            // The field is read once, so a Clear that sets it to null mid-draw cannot break the
            // loop. With nothing to draw, the visualizer unregisters itself.
            RouteTraceUser[] users = this.users;
            if (users == null)
            {
                Main.World.selected.additional_draw_map = null;
                return;
            }
            for (int i = 0; i < users.Length; i++)
                users[i].DrawPathMap(camera, layer);
        }

        private bool AllValid()
        {
            for (int i = 0; i < users.Length; i++)
                if (users[i].Rail.User.destroyed)
                    return false;
            return true;
        }

        private void FindPath(IRailsUser rail, StationUser station)
        {
            GrowArray<Node> invalid = new GrowArray<Node>(8);
            RailsConnection connection = front ? train.Front.target : train.Back.target;
            // The chosen wheel's target is flipped to its far side for the back of a non-inverted
            // train or the front of an inverted one.
            if (!front && !train.Inverted || front && train.Inverted)
                connection = connection.GetOposite();

            if (rail != null)
                TrainPathFinding.PathFind(train, connection, rail, station, invalid);
            else
                TrainPathFinding.PathFind(train, connection, station, invalid);

            // The found route itself is discarded; only the nodes gathered in invalid are traced.
            // With none, users stays null.
            if (invalid.Count > 0)
                Construct(invalid);
        }

        private void Construct(GrowArray<Node> invalid)
        {
            GrowArray<RouteTraceUser> temp = new GrowArray<RouteTraceUser>(8);
            for (int i = 0; i < invalid.Count; i++)
                Construct(invalid[i], temp);
            users = temp.ToArray();
        }

        private void Construct(Node node, GrowArray<RouteTraceUser> items)
        {
            TryAdd(node.Rail, node.start_cost, items);
            while (node.parent != null)
            {
                node = node.parent;
                TryAdd(node.Rail, node.start_cost, items);
            }
        }

        private void TryAdd(IRailsUser rail, float distance, GrowArray<RouteTraceUser> items)
        {
            // A rail already traced is skipped, so its distance comes from the first chain that
            // reached it.
            for (int i = 0; i < items.Count; i++)
                if (items[i].Rail == rail)
                    return;

            RouteTraceUser user = RouteTraceUser.Create(rail, this);
            user.distance = distance;
            items.Add(user);
        }
    }
}
