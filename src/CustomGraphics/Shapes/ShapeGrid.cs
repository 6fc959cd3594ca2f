/*
 * Builds a mesh for a diamond-shaped grid of size by size cells centred on a screen point, plus
 * one extra filled cell over the middle cell. The constructor rounds size up to odd, allocates the
 * arrays and GPU buffers, and uploads the fixed index list once. Calculate rewrites every vertex
 * and uploads them. Each grid cell is drawn as eight triangles forming a ring between its corners
 * and corners inset by the line thickness. Corner vertices carry a texture coordinate that fades
 * with distance from screen_position.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.CustomGraphics.Shapes
{
    public class ShapeGrid : Shape
    {
        /// <summary>
        /// One step along x moves (91, 64) and one along y moves (-91, 64), so their sum (0, 128)
        /// is a cell's vertical diagonal before camera zoom.
        /// </summary>
        public static readonly Vector2 grid_offset_x = new Vector2(91, 64);
        public static readonly Vector2 grid_offset_y = new Vector2(-grid_offset_x.X, grid_offset_x.Y);
        public static readonly float fallof_size = 32;
        private readonly int size;

        public ShapeGrid(int size)
        {
            // An odd count gives a single middle cell; size 4 becomes 5.
            if ((size % 2) == 0)
            {
                size++;
            }
            this.size = size;

            // Grid corners, four inset corners per cell, then eight for the middle cell: size 5
            // gives 36 + 100 + 8 = 144. With 16-bit indices the count must stay below 65536, which
            // holds up to size 113.
            vertices = new VertexPositionColorTexture[(size + 1) * (size + 1) + (size + size) * (size + size) + 8];
            // Eight triangles per cell plus ten for the middle cell: size 5 gives 600 + 30 = 630.
            indices = new ushort[24 * size * size + 30];

            index_buffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.None);
            vertex_buffer = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, vertices.Length, BufferUsage.None);

            CalculateIndices();
        }

        /// <summary>
        /// j walks the grid corners, stored as x * (size + 1) + y, so j + 1, j + size + 1 and j +
        /// size + 2 are the cell's other corners. k walks the four inset corners that Calculate
        /// writes per cell in the same x-then-y order.
        /// </summary>
        private void CalculateIndices()
        {
            int i = 0;
            int j = 0;
            int k = (size + 1) * (size + 1);
            for (int a = 0; a < size; a++)
            {
                for (int b = 0; b < size; b++)
                {
                    indices[i++] = (ushort)(j + 0);
                    indices[i++] = (ushort)((j + size + 1));
                    indices[i++] = (ushort)(k + 0);

                    indices[i++] = (ushort)(k + 0);
                    indices[i++] = (ushort)((j + size + 1));
                    indices[i++] = (ushort)(k + 2);

                    indices[i++] = (ushort)((j + size + 1));
                    indices[i++] = (ushort)((j + size + 2));
                    indices[i++] = (ushort)(k + 2);

                    indices[i++] = (ushort)((j + size + 2));
                    indices[i++] = (ushort)(k + 3);
                    indices[i++] = (ushort)(k + 2);

                    indices[i++] = (ushort)((j + size + 2));
                    indices[i++] = (ushort)(j + 1);
                    indices[i++] = (ushort)(k + 3);

                    indices[i++] = (ushort)(j + 1);
                    indices[i++] = (ushort)(k + 1);
                    indices[i++] = (ushort)(k + 3);

                    indices[i++] = (ushort)(j + 1);
                    indices[i++] = (ushort)(j + 0);
                    indices[i++] = (ushort)(k + 1);

                    indices[i++] = (ushort)(j + 0);
                    indices[i++] = (ushort)(k + 0);
                    indices[i++] = (ushort)(k + 1);

                    j++;
                    k += 4;
                }
                // Skips the last corner of each column, which starts no cell.
                j++;
            }

            // After the loop k indexes the final eight vertices: k to k+3 are the middle cell's
            // corners and k+4 to k+7 its inset corners; these two triangles fill the inset
            // diamond.
            indices[i++] = (ushort)(k + 0 + 4);
            indices[i++] = (ushort)(k + 1 + 4);
            indices[i++] = (ushort)(k + 2 + 4);

            indices[i++] = (ushort)(k + 1 + 4);
            indices[i++] = (ushort)(k + 3 + 4);
            indices[i++] = (ushort)(k + 2 + 4);


            // The remaining eight triangles fill the ring between the middle cell's corners and
            // its inset corners, so that cell is covered completely.
            indices[i++] = (ushort)(k + 0 + 4);
            indices[i++] = (ushort)(k + 0);
            indices[i++] = (ushort)(k + 1 + 4);

            indices[i++] = (ushort)(k + 1);
            indices[i++] = (ushort)(k + 1 + 4);
            indices[i++] = (ushort)(k + 0);


            indices[i++] = (ushort)(k + 1 + 4);
            indices[i++] = (ushort)(k + 1);
            indices[i++] = (ushort)(k + 3 + 4);

            indices[i++] = (ushort)(k + 3);
            indices[i++] = (ushort)(k + 3 + 4);
            indices[i++] = (ushort)(k + 1);


            indices[i++] = (ushort)(k + 2 + 4);
            indices[i++] = (ushort)(k + 3 + 4);
            indices[i++] = (ushort)(k + 3);

            indices[i++] = (ushort)(k + 2 + 4);
            indices[i++] = (ushort)(k + 3);
            indices[i++] = (ushort)(k + 2);


            indices[i++] = (ushort)(k + 0 + 4);
            indices[i++] = (ushort)(k + 2 + 4);
            indices[i++] = (ushort)(k + 0);

            indices[i++] = (ushort)(k + 0);
            indices[i++] = (ushort)(k + 2 + 4);
            indices[i++] = (ushort)(k + 2);

            index_buffer.SetData(indices);
        }

        /// <summary>
        /// falloff scales the fade radius, camera.Zoom scales all offsets, and thickness sets how
        /// far the inset corners sit from each cell's corners.
        /// </summary>
        public void Calculate(Vector2 screen_position, Vector2 screen_clamped_position, float falloff, World.Camera camera, Color color, float thickness)
        {
            // Intensity is 1 at screen_position and drops linearly to 0 at distance zoom, turning
            // negative beyond it; at radius 160, a point 80 away gets 0.5.
            static VertexPositionColorTexture GetVertex(Vector3 position, Vector2 screen_position, float zoom, Color color)
            {
                float intensity = 1 - Vector2.Distance(screen_position, new Vector2(position.X, position.Y)) / zoom;
                return new VertexPositionColorTexture(position, color, Vector2.One * intensity);
            }


            int i = 0;
            // Places the grid so the middle cell's centre is at screen_clamped_position; size 5
            // uses 5 / 2 + 0.5 = 2.5 cell diagonals, a shift of (0, 320) at zoom 1.
            Vector2 start = screen_clamped_position - (grid_offset_x + grid_offset_y) * (size / 2 + 0.5f) * camera.Zoom;
            // Fade radius; size 5, falloff 1 and zoom 1 give 32 * 5 = 160.
            float zoom = fallof_size * size * falloff * camera.Zoom;

            for (int x = 0; x <= size; x++)
            {
                for (int y = 0; y <= size; y++)
                {
                    Vector3 position = new(start.X + (x * grid_offset_x.X + y * grid_offset_y.X) * camera.Zoom, start.Y + (x * grid_offset_x.Y + y * grid_offset_y.Y) * camera.Zoom, 0);
                    vertices[i++] = GetVertex(position, screen_position, zoom, color);
                }
            }

            // 0.707 approximates sin 45 degrees, so the top and bottom corners move less than the
            // side corners.
            float thickness_y = thickness * 0.707f;
            for (int x = 0; x < size; x++)
            {
                for (int y = 0; y < size; y++)
                {
                    // The four inset corners are the top moved down, the left moved right, the
                    // right moved left and the bottom moved up, in the order CalculateIndices
                    // expects as k+0 to k+3.
                    Vector3 position = new(start.X + (x * grid_offset_x.X + y * grid_offset_y.X) * camera.Zoom, start.Y + (x * grid_offset_x.Y + y * grid_offset_y.Y) * camera.Zoom + thickness_y, 0);
                    vertices[i++] = new VertexPositionColorTexture(position, color, Vector2.Zero);
                    position = new Vector3(start.X + (x * grid_offset_x.X + (y + 1) * grid_offset_y.X) * camera.Zoom + thickness, start.Y + (x * grid_offset_x.Y + (y + 1) * grid_offset_y.Y) * camera.Zoom, 0);
                    vertices[i++] = new VertexPositionColorTexture(position, color, Vector2.Zero);
                    position = new Vector3(start.X + ((x + 1) * grid_offset_x.X + y * grid_offset_y.X) * camera.Zoom - thickness, start.Y + ((x + 1) * grid_offset_x.Y + y * grid_offset_y.Y) * camera.Zoom, 0);
                    vertices[i++] = new VertexPositionColorTexture(position, color, Vector2.Zero);
                    position = new Vector3(start.X + ((x + 1) * grid_offset_x.X + (y + 1) * grid_offset_y.X) * camera.Zoom, start.Y + ((x + 1) * grid_offset_x.Y + (y + 1) * grid_offset_y.Y) * camera.Zoom - thickness_y, 0);
                    vertices[i++] = new VertexPositionColorTexture(position, color, Vector2.Zero);
                }
            }

            // The middle cell's inset is twice as wide as the grid lines.
            thickness *= 2;
            thickness_y = thickness * 0.707f;
            // This becomes the top corner of the middle cell, the same corner the grid loop wrote
            // for it.
            screen_clamped_position -= (grid_offset_x + grid_offset_y) / 2 * camera.Zoom;

            Vector3 pos = new(screen_clamped_position.X, screen_clamped_position.Y, 0);
            // The middle cell's corners carry zero texture, while its inset corners below carry
            // the fade intensity.
            vertices[i++] = new VertexPositionColorTexture(pos, color, Vector2.Zero);
            pos = new Vector3(screen_clamped_position.X + grid_offset_x.X * camera.Zoom, screen_clamped_position.Y + grid_offset_x.Y * camera.Zoom, 0);
            vertices[i++] = new VertexPositionColorTexture(pos, color, Vector2.Zero);
            pos = new Vector3(screen_clamped_position.X + grid_offset_y.X * camera.Zoom, screen_clamped_position.Y + grid_offset_y.Y * camera.Zoom, 0);
            vertices[i++] = new VertexPositionColorTexture(pos, color, Vector2.Zero);
            pos = new Vector3(screen_clamped_position.X + (grid_offset_x.X + grid_offset_y.X) * camera.Zoom, screen_clamped_position.Y + (grid_offset_x.Y + grid_offset_y.Y) * camera.Zoom, 0);
            vertices[i++] = new VertexPositionColorTexture(pos, color, Vector2.Zero);

            pos = new Vector3(screen_clamped_position.X, screen_clamped_position.Y + thickness_y, 0);
            vertices[i++] = GetVertex(pos, screen_position, zoom, color);
            pos = new Vector3(screen_clamped_position.X + grid_offset_x.X * camera.Zoom - thickness, screen_clamped_position.Y + grid_offset_x.Y * camera.Zoom, 0);
            vertices[i++] = GetVertex(pos, screen_position, zoom, color);
            pos = new Vector3(screen_clamped_position.X + grid_offset_y.X * camera.Zoom + thickness, screen_clamped_position.Y + grid_offset_y.Y * camera.Zoom, 0);
            vertices[i++] = GetVertex(pos, screen_position, zoom, color);
            pos = new Vector3(screen_clamped_position.X + (grid_offset_x.X + grid_offset_y.X) * camera.Zoom, screen_clamped_position.Y + (grid_offset_x.Y + grid_offset_y.Y) * camera.Zoom - thickness_y, 0);
            vertices[i++] = GetVertex(pos, screen_position, zoom, color);

            vertex_buffer.SetData(vertices);
        }
    }
}
