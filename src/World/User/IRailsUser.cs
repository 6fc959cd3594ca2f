/*
 * Declares a rail segment. It gives distance, direction, variation, signal count, start and end
 * connections and a map color, and it converts between a float point along the rail and a 3D
 * position. It also draws its path in the world and on the map, answers station connection
 * queries, and adds, gets and destroys signals.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.CustomGraphics.Drawing;
using STMG.Drawing;
using Sweet_Transit.World.Build;

namespace Sweet_Transit.World.User
{
    public interface IRailsUser
    {
        WorldUser User { get; }
        float Total_distance { get; }
        int Direction { get; }
        int Variation { get; }
        int Signals { get; }
        RailsConnection Connection_start { get; }
        RailsConnection Connection_end { get; }
        Color Map_color { get; }

        void GetConnections(bool first = true);
        /// <summary>
        /// GetRailPosition and GetClosestRailPoint convert in opposite directions between a float
        /// point on the rail and a world position.
        /// </summary>
        Vector3 GetRailPosition(float point);
        float GetClosestRailPoint(Vector3 position);
        void DrawPath(Camera camera, DrawSpriteCollectionLayers layers);
        void DrawPathMap(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color);
        void DrawPath(Camera camera, DrawSpriteCollectionLayers layers, Color color, float sort_offset);
        /// <summary>
        /// The station is passed by ref, so the implementation can change the caller's StationUser
        /// as well as returning an int.
        /// </summary>
        int StationConnections(ref StationUser station);
        bool ConnectsToStation(StationUser station);
        bool ConnectsToStation();

        /// <summary>
        /// A signal can be looked up by an int direction or by a SignalDirection, while
        /// CanAddSignal takes only the int form.
        /// </summary>
        RailSignalUser GetSignal(int direction);
        RailSignalUser GetSignal(SignalDirection direction);
        bool CanAddSignal(int direction);
        void AddSignal(BuildItemSettings settings);
        void DestroySignal(RailSignalUser user);
    }
}
