using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Sweet_Transit.World;

namespace Sweet_Transit.CustomGraphics.Shapes
{
    /// <summary>
    /// Builds a thick outline of a diamond: twelve vertices form a band on both sides of each edge,
    /// with texture coordinate 1 on the edge line and 0 at both borders of the band. The index list
    /// is fixed and uploaded at construction; the vertex buffer is uploaded only by the Vector3
    /// overload of Calculate.
    /// </summary>
    public class ShapeRectangle : Shape
    {
        public ShapeRectangle()
        {
            // Vertices 0 to 3 are pushed outward from the diamond, 4 to 7 are its corners and 8 to
            // 11 are pushed inward, each set ordered bottom, right, top, left.
            vertices = new VertexPositionColorTexture[12];

            // Sixteen triangles: eight join the outer set to the corners and eight join the
            // corners to the inner set.
            indices = new ushort[] { 4, 1, 0, 4, 5, 1, 5, 2, 1, 5, 6, 2, 6, 3, 2, 6, 7, 3, 7, 0, 3, 7, 4, 0, 8, 5, 4, 8, 9, 5, 9, 6, 5, 9, 10, 6, 10, 7, 6, 10, 11, 7, 11, 4, 7, 11, 8, 4 };
            index_buffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.None);
            index_buffer.SetData(indices);

            vertex_buffer = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, vertices.Length, BufferUsage.None);
        }

        /// <summary>
        /// Projects the rectangle's four corners to screen and sorts them into bottom, top, left
        /// and right before building and uploading the vertices.
        /// </summary>
        public void Calculate(Vector3 bottomLeft, Vector3 topRight, Camera camera, Color color, float thickness)
        {
            Vector2 world_min = camera.WorldToScreen(bottomLeft);
            // The two derived corners use Y 0, while bottomLeft and topRight keep their own Y.
            Vector2 world_pos_bl = camera.WorldToScreen(new Vector3(bottomLeft.X, 0, topRight.Z));
            Vector2 world_max = camera.WorldToScreen(topRight);
            Vector2 world_pos_tr = camera.WorldToScreen(new Vector3(topRight.X, 0, bottomLeft.Z));

            float min_max_bt = world_min.Y < world_max.Y ? world_min.Y : world_max.Y;
            float bl_tr_bt = world_pos_bl.Y < world_pos_tr.Y ? world_pos_bl.Y : world_pos_tr.Y;
            // If the other pair holds the point smallest in Y, the pairs are swapped, so world_min
            // and world_max become the vertical extremes.
            if (min_max_bt > bl_tr_bt)
            {
                (world_pos_bl, world_min) = (world_min, world_pos_bl);
                (world_pos_tr, world_max) = (world_max, world_pos_tr);
            }

            // Orders the remaining pair so world_pos_bl is left of world_pos_tr.
            if (world_pos_bl.X > world_pos_tr.X)
            {
                (world_pos_bl, world_pos_tr) = (world_pos_tr, world_pos_bl);
            }

            // Makes world_min the point with larger Y, matching the bottom argument, which the
            // outward offsets push toward larger Y.
            if (world_min.Y < world_max.Y)
            {
                (world_max, world_min) = (world_min, world_max);
            }

            Calculate(world_min, world_max, world_pos_bl, world_pos_tr, color, thickness);
            vertex_buffer.SetData(vertices);
        }

        /// <summary>
        /// Fills the vertex array from four screen points but does not upload it; the Vector3
        /// overload does that afterwards.
        /// </summary>
        public void Calculate(Vector2 bottom, Vector2 top, Vector2 left, Vector2 right, Color color, float thickness)
        {
            // Half the thickness lies on each side of the edge; thickness 4 gives 2 sideways and
            // about 1.41 vertically.
            thickness /= 2;
            float thickness_top_bottom = thickness * 0.707f; // sin 45 deg
            vertices[0] = new VertexPositionColorTexture(new Vector3(bottom.X, bottom.Y + thickness_top_bottom, 0), color, Vector2.Zero);
            vertices[1] = new VertexPositionColorTexture(new Vector3(right.X + thickness, right.Y, 0), color, Vector2.Zero);
            vertices[2] = new VertexPositionColorTexture(new Vector3(top.X, top.Y - thickness_top_bottom, 0), color, Vector2.Zero);
            vertices[3] = new VertexPositionColorTexture(new Vector3(left.X - thickness, left.Y, 0), color, Vector2.Zero);

            vertices[4] = new VertexPositionColorTexture(new Vector3(bottom.X, bottom.Y, 0), color, Vector2.One);
            vertices[5] = new VertexPositionColorTexture(new Vector3(right.X, right.Y, 0), color, Vector2.One);
            vertices[6] = new VertexPositionColorTexture(new Vector3(top.X, top.Y, 0), color, Vector2.One);
            vertices[7] = new VertexPositionColorTexture(new Vector3(left.X, left.Y, 0), color, Vector2.One);

            vertices[8] = new VertexPositionColorTexture(new Vector3(bottom.X, bottom.Y - thickness_top_bottom, 0), color, Vector2.Zero);
            vertices[9] = new VertexPositionColorTexture(new Vector3(right.X - thickness, right.Y, 0), color, Vector2.Zero);
            vertices[10] = new VertexPositionColorTexture(new Vector3(top.X, top.Y + thickness_top_bottom, 0), color, Vector2.Zero);
            vertices[11] = new VertexPositionColorTexture(new Vector3(left.X + thickness, left.Y, 0), color, Vector2.Zero);
        }
    }
}
