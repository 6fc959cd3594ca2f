/*
 * Draws a nine-slice UI panel. An inner rectangle splits the source image into corners, edges and
 * a middle, indexed row by row from top left to bottom right. Corners keep their size while edges
 * and middle stretch to fill any destination. The constructor reads the split, the outer margins
 * and the per-piece skip flags from the definition, and replaces the inherited frames with the
 * nine pieces. Each Draw first runs PrepareDestination, which can shrink the zoom so the corners
 * fit and then adds the margins, and then draws every piece not ignored; the multi-texture
 * overload also lays a second texture across the panel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.Entity;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;

namespace Sweet_Transit.CustomGraphics
{
    public class SpritePanel : SpriteDirectional
    {
        #region Variables
        /// <summary>
        /// The panel size in source pixels, taken from draw_area as right minus left and bottom
        /// minus top, and returned by Width and Height.
        /// </summary>
        private int width, height;
        /// <summary>
        /// One flag per piece, with the same index as Rectangle; a true flag skips that piece in
        /// every Draw overload.
        /// </summary>
        private bool[] ignores;

        // Other texture to overlay the extra space with.
        private EntityReference<TextureEntity> second_texture;
        /// <summary>
        /// Scales the second texture's repeat size in the multi-texture Draw, and defaults to 1
        /// when texture_zoom is absent.
        /// </summary>
        private float second_texture_zoom;
        #endregion

        #region Properties
        /// <summary>
        /// After construction this holds four margins, not a rectangle: X and Y are the left and
        /// top insets, and Width and Height are the right and bottom insets, all in source pixels.
        /// PrepareDestination adds them outside the requested destination.
        /// </summary>
        public Rectangle Draw_area
        {
            get;
            protected set;
        }
        public override int Width => width;
        public override int Height => height;
        #endregion

        #region Constructor
        /// <summary>
        /// Always uses the UI layer. The base constructor must already have set Rectangle and
        /// Atlas, because the defaults and piece sizes below read them.
        /// </summary>
        public SpritePanel(DefValueArray definition, Data data) : base(SpriteLayer.UI, definition, data, false, 0)
        {
            // Inner rectangle.
            Rectangle inside_rectangle = definition.GetRectangle("inner_rectangle", Rectangle[0]);
            // The definition gives the right and bottom edges in the Width and Height slots.
            // Subtracting X and Y turns them into a real size, so (4, 4, 12, 12) becomes an 8 by 8
            // rectangle at (4, 4) whose Right is 12.
            inside_rectangle.Width -= inside_rectangle.X;
            inside_rectangle.Height -= inside_rectangle.Y;

            // Falls back to the first inherited frame rectangle when draw_area is missing, and is
            // read in the same edge form as inner_rectangle.
            Draw_area = definition.GetRectangle("draw_area", Rectangle[0]);
            width = Draw_area.Width - Draw_area.X;
            height = Draw_area.Height - Draw_area.Y;
            // Turns the right and bottom edges into insets from the atlas edges. For example, a 16
            // by 16 atlas with draw_area (2, 2, 14, 14) gives a 12 by 12 panel and margins (2, 2,
            // 2, 2).
            Draw_area = new Rectangle(Draw_area.X, Draw_area.Y, Atlas.Width - Draw_area.Width, Atlas.Height - Draw_area.Height);

            // Apply new rectangles.
            Rectangle = new Rectangle[9] {
                new Rectangle(0, 0, inside_rectangle.X, inside_rectangle.Y),
                new Rectangle(inside_rectangle.X, 0, inside_rectangle.Width, inside_rectangle.Y),
                new Rectangle(inside_rectangle.Right, 0, Atlas.Width - inside_rectangle.Right, inside_rectangle.Y),
                new Rectangle(0, inside_rectangle.Y, inside_rectangle.X, inside_rectangle.Height),
                new Rectangle(inside_rectangle.X, inside_rectangle.Y, inside_rectangle.Width, inside_rectangle.Height),
                new Rectangle(inside_rectangle.Right, inside_rectangle.Y, Atlas.Width - inside_rectangle.Right, inside_rectangle.Height),
                new Rectangle(0, inside_rectangle.Bottom, inside_rectangle.X, Atlas.Height - inside_rectangle.Bottom),
                new Rectangle(inside_rectangle.X, inside_rectangle.Bottom, inside_rectangle.Width, Atlas.Height - inside_rectangle.Bottom),
                new Rectangle(inside_rectangle.Right, inside_rectangle.Bottom, Atlas.Width - inside_rectangle.Right, Atlas.Height - inside_rectangle.Bottom)
            };
            // Each piece becomes its own frame with a zero offset and a single direction, so
            // Frames and Directions describe the nine pieces.
            Offset = new Vector2[Rectangle.Length];
            Frames = Rectangle.Length;
            Directions = 1;

            // An empty piece is skipped whatever its definition flag says. For example, an inner
            // rectangle starting at X = 0 gives the left column zero width and leaves it out.
            ignores = new bool[9] {
                (Rectangle[0].Width == 0 || Rectangle[0].Height == 0 || definition.GetBool("ignore_top_left", false)),
                (Rectangle[1].Width == 0 || Rectangle[1].Height == 0 || definition.GetBool("ignore_top", false)),
                (Rectangle[2].Width == 0 || Rectangle[2].Height == 0 || definition.GetBool("ignore_top_right", false)),
                (Rectangle[3].Width == 0 || Rectangle[3].Height == 0 || definition.GetBool("ignore_left", false)),
                (Rectangle[4].Width == 0 || Rectangle[4].Height == 0 || definition.GetBool("ignore_middle", false)),
                (Rectangle[5].Width == 0 || Rectangle[5].Height == 0 || definition.GetBool("ignore_right", false)),
                (Rectangle[6].Width == 0 || Rectangle[6].Height == 0 || definition.GetBool("ignore_bottom_left", false)),
                (Rectangle[7].Width == 0 || Rectangle[7].Height == 0 || definition.GetBool("ignore_bottom", false)),
                (Rectangle[8].Width == 0 || Rectangle[8].Height == 0 || definition.GetBool("ignore_bottom_right", false))
            };

            // The second texture is optional: without the texture key second_texture stays null,
            // and DoRunAfterLoad builds no multi-texture.
            string texture_name = definition.GetString("texture", null);
            if (texture_name != null)
                second_texture = new EntityReference<TextureEntity>(texture_name);
            second_texture_zoom = definition.GetFloat("texture_zoom", 1f);
        }

        /// <summary>
        /// Shifts all nine source rectangles by point in place, since each Rectangle element is a
        /// struct changed through the array. Draw_area and ignores stay as they are.
        /// </summary>
        public void OffsetRectangles(Point point)
        {
            for(int a = 0; a < Rectangle.Length; a++)
            {
                Rectangle[a].X += point.X;
                Rectangle[a].Y += point.Y;
            }
        }
        #endregion

        /// <summary>
        /// After the base load, this resolves the second texture entity and pairs its atlas texture
        /// with this panel's atlas texture in Multi_texture. The multi-texture Draw depends on this
        /// step, because it reads second_texture.Entity.
        /// </summary>
        protected override void DoRunAfterLoad()
        {
            base.DoRunAfterLoad();
            if (second_texture != null)
            {
                second_texture.Get(Main.data);
                Multi_texture = new DrawMultiTexture(Atlas.texture.Texture_safe, second_texture.Entity.Sprite.Atlas.texture.Texture_safe);
            }
        }

        /// <summary>
        /// Lowers zoom when the destination plus margins is narrower or shorter than the two
        /// corners together, then widens the destination by the zoomed margins. Example: corners 8
        /// and 8 wide, zoom 1, margins 0 and a destination 10 wide give min_width 15 and zoom 1 /
        /// 15 * 10, about 0.67. zoom is passed by ref, so the caller sizes the pieces with the
        /// lowered value.
        /// </summary>
        private VectorRectangle PrepareDestination(VectorRectangle destination, ref float zoom)
        {
            // The minus one lets a destination up to one unit short of the corners keep its zoom.
            float min_width = (Rectangle[0].Width + Rectangle[2].Width) * zoom - 1;
            float dest = destination.Width + Draw_area.X * zoom + Draw_area.Width * zoom;
            if (dest < min_width)
                zoom = zoom / min_width * dest;

            // Uses the zoom already lowered for width, so both checks can reduce it in turn.
            float min_height = (Rectangle[0].Height + Rectangle[6].Height) * zoom - 1;
            dest = destination.Height + Draw_area.Y * zoom + Draw_area.Height * zoom;
            if (dest < min_height)
                zoom = zoom / min_height * dest;

            // A destination with zero or negative size on an axis gets no margins on that axis.
            if(destination.Width > 0)
            {
                destination.x1 -= Draw_area.X * zoom;
                destination.x2 += Draw_area.Width * zoom;
            }
            if (destination.Height > 0)
            {
                destination.y1 -= Draw_area.Y * zoom;
                destination.y2 += Draw_area.Height * zoom;
            }

            return destination;
        }

        /// <summary>
        /// Places the nine pieces between the destination's edges. Corners take boundary's fixed
        /// sizes, the top and bottom edges stretch across the width between them, the left and
        /// right edges stretch down the height, and the middle fills the rest. Each piece gets only
        /// its target rectangle, because zoom is already folded into boundary and the margins.
        /// </summary>
        public override void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            destination = PrepareDestination(destination, ref zoom);

            // This is four sizes, not a rectangle: x1 and y1 are the zoomed width and height of
            // the top-left corner, and x2 and y2 those of the bottom-right corner. The other
            // pieces reuse them by row and column, so the top-right corner is x2 wide and y1 high.
            VectorRectangle boundary = new VectorRectangle(Rectangle[0].Width * zoom, Rectangle[0].Height * zoom, Rectangle[8].Width * zoom, Rectangle[8].Height * zoom);

            // Outside.
            if (!ignores[0])
                draw_sprites[0].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y1,
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1
                    ), color);
            // The top edge runs from the end of the top-left corner to the start of the top-right
            // corner.
            if (!ignores[1])
                draw_sprites[1].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1,
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1
                    ), color);
            if (!ignores[2])
                draw_sprites[2].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1,
                    destination.x2,
                    destination.y1 + boundary.y1
                    ), color);
            if (!ignores[3])
                draw_sprites[3].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y1 + boundary.y1,
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2
                    ), color);
            // The middle is the only piece stretched on both axes.
            if (!ignores[4])
                draw_sprites[4].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1,
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2
                    ), color);
            if (!ignores[5])
                draw_sprites[5].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1,
                    destination.x2,
                    destination.y2 - boundary.y2
                    ), color);
            if (!ignores[6])
                draw_sprites[6].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y2 - boundary.y2,
                    destination.x1 + boundary.x1,
                    destination.y2
                    ), color);
            if (!ignores[7])
                draw_sprites[7].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2,
                    destination.x2 - boundary.x2,
                    destination.y2
                    ), color);
            if (!ignores[8])
                draw_sprites[8].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2,
                    destination.x2,
                    destination.y2
                    ), color);
        }
        /// <summary>
        /// Uses the same nine-piece layout as the DrawSpriteCollection overload, but sends the
        /// pieces to a batch layer.
        /// </summary>
        public override void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color, float zoom = 1)
        {
            destination = PrepareDestination(destination, ref zoom);

            VectorRectangle boundary = new VectorRectangle(Rectangle[0].Width * zoom, Rectangle[0].Height * zoom, Rectangle[8].Width * zoom, Rectangle[8].Height * zoom);

            // Outside.
            if (!ignores[0])
                draw_sprites[0].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y1,
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1
                    ), color);
            if (!ignores[1])
                draw_sprites[1].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1,
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1
                    ), color);
            if (!ignores[2])
                draw_sprites[2].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1,
                    destination.x2,
                    destination.y1 + boundary.y1
                    ), color);
            if (!ignores[3])
                draw_sprites[3].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y1 + boundary.y1,
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2
                    ), color);
            if (!ignores[4])
                draw_sprites[4].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1,
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2
                    ), color);
            if (!ignores[5])
                draw_sprites[5].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1,
                    destination.x2,
                    destination.y2 - boundary.y2
                    ), color);
            if (!ignores[6])
                draw_sprites[6].Draw(layer, new VectorRectangle(
                    destination.x1,
                    destination.y2 - boundary.y2,
                    destination.x1 + boundary.x1,
                    destination.y2
                    ), color);
            if (!ignores[7])
                draw_sprites[7].Draw(layer, new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2,
                    destination.x2 - boundary.x2,
                    destination.y2
                    ), color);
            if (!ignores[8])
                draw_sprites[8].Draw(layer, new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2,
                    destination.x2,
                    destination.y2
                    ), color);
        }

        /// <summary>
        /// Uses the same layout, but each piece also gets a second rectangle in second-texture
        /// units, so the second texture runs on unbroken from the panel's top-left corner, shifted
        /// by offset. It reads second_texture.Entity, so DoRunAfterLoad must have resolved it.
        /// </summary>
        public override void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, Color color, Vector2 offset, float zoom = 1)
        {
            destination = PrepareDestination(destination, ref zoom);

            VectorRectangle boundary = new VectorRectangle(Rectangle[0].Width * zoom, Rectangle[0].Height * zoom, Rectangle[8].Width * zoom, Rectangle[8].Height * zoom);
            // Applied after boundary is built, so texture_zoom scales only the second texture's
            // repeat size and not the panel pieces.
            zoom *= second_texture_zoom;
            // The on-screen size of one copy of the second texture: a 32-wide frame 0 with
            // texture_zoom 2 and zoom 1 gives 64.
            Vector2 second_size = second_texture.Entity.Sprite.GetSize(0) * zoom;
            // Converts the pixel offset into second-texture units: with second_size 64, an offset
            // of 32 becomes 0.5.
            offset /= second_size;

            // Outside.
            if (!ignores[0])
                draw_sprites[0].Draw(layer, 
                    new VectorRectangle(
                    destination.x1,
                    destination.y1,
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1),
                    new VectorRectangle(
                    0,
                    0,
                    boundary.x1 / second_size.X,
                    boundary.y1 / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            // Second-texture coordinates are measured from the destination's top-left corner, so
            // neighbouring pieces meet exactly. For example, the top edge spans from the left
            // corner's width to the destination width minus the right corner's width.
            if (!ignores[1])
                draw_sprites[1].Draw(layer,
                    new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1,
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1),
                    new VectorRectangle(
                    boundary.x1 / second_size.X,
                    0,
                    (destination.Width - boundary.x2) / second_size.X,
                    boundary.y1 / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[2])
                draw_sprites[2].Draw(layer,
                    new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1,
                    destination.x2,
                    destination.y1 + boundary.y1),
                    new VectorRectangle(
                    (destination.Width - boundary.x2) / second_size.X,
                    0,
                    destination.Width / second_size.X,
                    boundary.y1 / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[3])
                draw_sprites[3].Draw(layer,
                    new VectorRectangle(
                    destination.x1,
                    destination.y1 + boundary.y1,
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2),
                    new VectorRectangle(
                    0,
                    boundary.y1 / second_size.Y,
                    boundary.x1 / second_size.X,
                    (destination.Height - boundary.y2) / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[4])
                draw_sprites[4].Draw(layer,
                    new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y1 + boundary.y1,
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2),
                    new VectorRectangle(
                    boundary.x1 / second_size.X,
                    boundary.y1 / second_size.Y,
                    (destination.Width - boundary.x2) / second_size.X,
                    (destination.Height - boundary.y2) / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[5])
                draw_sprites[5].Draw(layer,
                    new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y1 + boundary.y1,
                    destination.x2,
                    destination.y2 - boundary.y2),
                    new VectorRectangle(
                    (destination.Width - boundary.x2) / second_size.X,
                    boundary.y1 / second_size.Y,
                    destination.Width / second_size.X,
                    (destination.Height - boundary.y2) / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[6])
                draw_sprites[6].Draw(layer,
                    new VectorRectangle(
                    destination.x1,
                    destination.y2 - boundary.y2,
                    destination.x1 + boundary.x1,
                    destination.y2),
                    new VectorRectangle(
                    0,
                    (destination.Height - boundary.y2) / second_size.Y,
                    boundary.x1 / second_size.X,
                    destination.Height / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[7])
                draw_sprites[7].Draw(layer,
                    new VectorRectangle(
                    destination.x1 + boundary.x1,
                    destination.y2 - boundary.y2,
                    destination.x2 - boundary.x2,
                    destination.y2),
                    new VectorRectangle(
                    boundary.x1 / second_size.X,
                    (destination.Height - boundary.y2) / second_size.Y,
                    (destination.Width - boundary.x2) / second_size.X,
                    destination.Height / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
            if (!ignores[8])
                draw_sprites[8].Draw(layer,
                    new VectorRectangle(
                    destination.x2 - boundary.x2,
                    destination.y2 - boundary.y2,
                    destination.x2,
                    destination.y2),
                    new VectorRectangle(
                    (destination.Width - boundary.x2) / second_size.X,
                    (destination.Height - boundary.y2) / second_size.Y,
                    destination.Width / second_size.X,
                    destination.Height / second_size.Y).Offset(offset.X, offset.Y),
                    color, this
                    );
        }

        /// <summary>
        /// Returns the smaller value, and returns b on a tie.
        /// </summary>
        private static float Min(float a, float b)
        {
            if (a < b)
                return a;
            return b;
        }
    }
}
