using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sweet_Transit.CustomGraphics.Shapes
{
    /// <summary>
    /// Builds two screen-wide strips along the top and bottom edges, each going from the given
    /// colour at the screen edge to transparent at its inner edge. The indices are uploaded once in
    /// the constructor, and Calculate rewrites and uploads the eight vertices.
    /// </summary>
    public class ShapeTopBottom : Shape
    {
        public ShapeTopBottom()
        {
            vertices = new VertexPositionColorTexture[8];
            // Two quads of two triangles each: vertices 0 to 3 for the top strip and 4 to 7 for
            // the bottom strip.
            indices = new ushort[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };

            index_buffer = new IndexBuffer(device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.None);
            index_buffer.SetData(indices);

            vertex_buffer = new VertexBuffer(device, VertexPositionColorTexture.VertexDeclaration, vertices.Length, BufferUsage.None);
        }

        public void Calculate(float falloff_top, float falloff_bottom, Color color, Point screen_size, float texture_height)
        {
            vertices[0] = new VertexPositionColorTexture(new Vector3(0, 0, 0), color, new Vector2(0, 0));
            vertices[1] = new VertexPositionColorTexture(new Vector3(screen_size.X, 0, 0), color, new Vector2(1, 0));
            // The inner edge is transparent, and its V coordinate is falloff_top times
            // texture_height; 100 and 0.001 give 0.1.
            vertices[2] = new VertexPositionColorTexture(new Vector3(screen_size.X, falloff_top, 0), Color.Transparent, new Vector2(1, falloff_top * texture_height));
            vertices[3] = new VertexPositionColorTexture(new Vector3(0, falloff_top, 0), Color.Transparent, new Vector2(0, falloff_top * texture_height));

            // The bottom strip mirrors the top one: V runs from 1 - falloff_bottom *
            // texture_height at the inner edge to 1 at the screen edge.
            vertices[4] = new VertexPositionColorTexture(new Vector3(0, screen_size.Y - falloff_bottom, 0), Color.Transparent, new Vector2(0, 1 - falloff_bottom * texture_height));
            vertices[5] = new VertexPositionColorTexture(new Vector3(screen_size.X, screen_size.Y - falloff_bottom, 0), Color.Transparent, new Vector2(1, 1 - falloff_bottom * texture_height));
            vertices[6] = new VertexPositionColorTexture(new Vector3(screen_size.X, screen_size.Y, 0), color, new Vector2(1, 1));
            vertices[7] = new VertexPositionColorTexture(new Vector3(0, screen_size.Y, 0), color, new Vector2(0, 1));

            vertex_buffer.SetData(vertices);
        }
    }
}
