/*
 * A debug overlay for the rail nearest the mouse. It draws dots along that rail in faint white,
 * along rails attached at its start in green and at its end in blue, and outlines both end
 * connection collisions in translucent red. The "empty" panel sprite serves as the dot.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.World.Build;
using Sweet_Transit.World.User;

namespace Sweet_Transit.World
{
    class DebugRailInfoDraw
    {
        SpriteDirectional sprite;

        public DebugRailInfoDraw()
        {
            sprite = Main.data.Panels["empty"].sprite;
        }

        public void DrawAll(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer)
        {
            // When no rail is found near the mouse, nothing is drawn.
            IRailsUser rail = RemoveRails.GetClosestRail(Main.mouse.mouse_world, WorldChunkHandler.GetUser(Main.mouse.mouse_world_clamped));
            if (rail == null)
            {
                return;
            }

            DrawRailsPath(camera, layer, rail, 100);
            DrawConnectionCollision(camera, layer, rail);
        }

        private void DrawConnectionCollision(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, IRailsUser rail)
        {
            rail.Connection_start.Collision.Draw(camera, layer, Color.Red * 0.5f);
            rail.Connection_end.Collision.Draw(camera, layer, Color.Red * 0.5f);
        }

        private void DrawRailsPath(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, IRailsUser rail, int steps)
        {
            // The dot count is about 50 per unit of Total_distance, rounded to the nearest whole
            // number. For example, a distance of 2.3 gives (int)(115 + 0.5) = 115 steps, or 116
            // dots, since the loop includes both ends.
            DrawRailsPath(camera, layer, Color.White * 0.25f, rail, (int)(50 * rail.Total_distance + 0.5f), null);

            if (rail.Connection_start.Connections != null)
            {
                for (int i = 0; i < rail.Connection_start.Connections.Length; i++)
                {
                    int connected_steps = (int)(rail.Connection_start.Connections[i].Parent.Total_distance * 50 + 0.5f);
                    // Passing the shared joint position makes the attached rail's dots fade with
                    // their distance from that joint.
                    DrawRailsPath(camera, layer, Color.Green * 0.5f, rail.Connection_start.Connections[i].Parent, connected_steps, rail.Connection_start.Position);
                }
            }
            if (rail.Connection_end.Connections != null)
            {
                for (int i = 0; i < rail.Connection_end.Connections.Length; i++)
                {
                    int connected_steps = (int)(rail.Connection_end.Connections[i].Parent.Total_distance * 50 + 0.5f);
                    DrawRailsPath(camera, layer, Color.Blue * 0.5f, rail.Connection_end.Connections[i].Parent, connected_steps, rail.Connection_end.Position);
                }
            }
        }

        private void DrawRailsPath(Camera camera, DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Color color, IRailsUser rail, int steps, Vector3? distance)
        {
            // Samples the rail at i / steps, from 0 to 1 inclusive.
            for (int i = 0; i <= steps; i++)
            {
                Vector3 position = rail.GetRailPosition((float)i / steps);
                Color _color = color;
                if (distance != null)
                {
                    // The tint is scaled by 1 - 0.5 × distance, so a dot 1 unit from the joint is
                    // at half strength and one 2 units away has faded out.
                    _color *= 1 - Vector3.Distance(position, (Vector3)distance) * 0.5f;
                }
                // Dot size follows the camera zoom, so dots keep their size relative to the world.
                sprite.Draw(layer, 0, 0, camera.WorldToScreen(position), _color, camera.Zoom * 4, 0);
            }
        }
    }
}
