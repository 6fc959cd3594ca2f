/*
 * Describes one sprite as a pixel rectangle and an offset inside an atlas texture, and draws it as
 * a single textured quad. The rectangle covers either a whole loaded image or one frame copied
 * from a directional sprite. After load, GetTexels turns it into 0 to 1 texture coordinates, which
 * GetVertices puts on the quad's four corners. The Draw overloads take either an explicit
 * destination rectangle or a center point and a zoom.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using STMG.Drawing;
using STMG.UI;
using STMG.Utility;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using System;
using System.Linq;

namespace Sweet_Transit.CustomGraphics
{
    /// <summary>
    /// Textures and corresponding information for one single sprite.
    /// </summary>
    public class SpriteSingle : SpriteBase, ISpriteUI
    {
        #region Variables

        // The raw texel positions.
        private VectorRectangle rectangle_texel;
        #endregion

        #region Properties
        public string Name {
            get;
            protected set;
        }

        // Data
        public VectorRectangle Rectangle_texel => rectangle_texel;
        public Rectangle Rectangle { get; internal set; }
        public Vector2 Offset { get; internal set; }
        #endregion

        #region Interfaces

        public int Width => Rectangle.Width;
        public int Height => Rectangle.Height;

        /// <summary>
        /// An explicit ISpriteUI member that returns the atlas's texture data rather than the atlas
        /// itself.
        /// </summary>
        TextureData ISpriteUI.Atlas => Atlas.texture;
        #endregion
        #region Constructor

        /// <summary>
        /// Predefined SpriteSingle.
        /// </summary>
        public SpriteSingle(Data data) : base(data, 1)
        {

        }

        /// <summary>
        /// Create a new single sprite from a path.
        /// </summary>
        /// <param name="path">The relative path to the sprite.</param>
        public SpriteSingle(SpriteLayer layer, string path, Data data) : base(layer, data, 0)
        {
            // Without a graphics instance, the sprite gets no name, atlas or rectangle.
            if (Main.graphics == null)
                return;

            // Removes the data folder prefix and its backslash, so Name is the relative path; any
            // other path is kept whole.
            Name = path.Replace(Data.data_path + "\\", "");

            Atlas = Loading.LoadTexture(path, 1, data, layer, null);
            // The sprite covers the whole loaded texture.
            Rectangle = new Rectangle(0, 0, Atlas.texture.Width, Atlas.texture.Height);
        }

        /// <summary>
        /// Create a new single sprite from a another sprite.
        /// </summary>
        /// <param name="sprite">The sprite to copy.</param>
        public SpriteSingle(SpriteLayer layer, SpriteDirectional sprite, int variation, int direction, Data data) : base(layer, data, 0)
        {
            // Shares the source atlas and copies only the chosen frame's rectangle and offset,
            // plus the source's downscale.
            Atlas = sprite.Atlas;
            int frame = sprite.GetFrame(variation, direction);

            Downscale = sprite.Downscale;
            Rectangle = sprite.Rectangle[frame];
            Offset = sprite.Offset[frame];
        }
        #endregion

        /// <summary>
        /// Texels depend on the atlas size, so they are computed after load, once Atlas and
        /// Rectangle are final.
        /// </summary>
        protected override void DoRunAfterLoad()
        {
            GetTexels();
        }

        /// <summary>
        /// Generates the texels of the rectangle.
        /// </summary>
        public void GetTexels()
        {
            // Divides the pixel edges by the atlas size: a rectangle (16, 0, 16, 32) on a 64 by 64
            // atlas gives (0.25, 0, 0.5, 0.5).
            rectangle_texel = new VectorRectangle(
                (float)Rectangle.Left / Atlas.Width, 
                (float)Rectangle.Top / Atlas.Height,
                (float)Rectangle.Right / Atlas.Width, 
                (float)Rectangle.Bottom / Atlas.Height);
        }

        #region Draw
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            layer.Add(Texture, GetVertices(destination, color));
        }

        public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            layer.Add(Texture, GetVertices(destination, color));
        }

        private VertexPositionColorTexture[] GetVertices(VectorRectangle destination, Color color)
        {
            // Positions and texture coordinates use the same corner order: top-left, top-right,
            // bottom-left, bottom-right.
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];

            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;

            vertices[0].Position = new Vector3(destination.x1, destination.y1, 0);
            vertices[1].Position = new Vector3(destination.x2, destination.y1, 0);
            vertices[2].Position = new Vector3(destination.x1, destination.y2, 0);
            vertices[3].Position = new Vector3(destination.x2, destination.y2, 0);

            vertices[0].TextureCoordinate = new Vector2(rectangle_texel.x1, rectangle_texel.y1);
            vertices[1].TextureCoordinate = new Vector2(rectangle_texel.x2, rectangle_texel.y1);
            vertices[2].TextureCoordinate = new Vector2(rectangle_texel.x1, rectangle_texel.y2);
            vertices[3].TextureCoordinate = new Vector2(rectangle_texel.x2, rectangle_texel.y2);

            return vertices;
        }

        /// <summary>
        /// Centers a quad of Width * zoom by Height * zoom on center: a 32 by 16 sprite at zoom 2
        /// around (100, 100) spans (68, 84) to (132, 116).
        /// </summary>
        public override void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom, int world_sprite_direction, float sort_offset = 0)
        {
            Draw(layer, new VectorRectangle(center.X - (Width * zoom) / 2, center.Y - (Height * zoom) / 2, center.X + (Width * zoom) / 2, center.Y + (Height * zoom) / 2), color, zoom);
        }

        public void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {

        }
        #endregion

        #region Util
        /// <summary>
        /// Centers the sprite on position the same way as the collection overload, but draws to a
        /// batch layer.
        /// </summary>
        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 position, Color color, float zoom = 1)
        {
            Draw(layer, new VectorRectangle(position.X - (Width * zoom) / 2, position.Y - (Height * zoom) / 2, position.X + (Width * zoom) / 2, position.Y + (Height * zoom) / 2), color, zoom);
        }
        #endregion
    }
}
