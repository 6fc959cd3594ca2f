/*
 * Turns one frame of a directional sprite into a textured quad and writes that quad into the
 * drawing layers. The constructor and UpdateVertices choose the frame, apply trimming, flipping,
 * downscale and scale, and store the results in two four-entry arrays. The screen array holds
 * corner offsets from the draw centre, and the uv array holds the matching texture coordinates,
 * both in the order top-left, top-right, bottom-left, bottom-right. Each Draw variant copies these
 * arrays into vertices, adding translation, zoom, rotation, camera projection or an explicit
 * destination rectangle.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using STVisual.Utility;
using Sweet_Transit.World;
using System;
using static Sweet_Transit.World.User.UserBase;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public class DrawSpriteDirectional : IDrawSpriteDirectional
    {
        /// <summary>
        /// Corner positions relative to the draw centre, before zoom, in the same corner order as
        /// uv; every Draw method that places the sprite around a centre reads from here.
        /// </summary>
        private readonly Vector2[] screen;
        /// <summary>
        /// Normalised texture coordinates for the four corners; an axis whose coordinates were
        /// swapped by flipping renders mirrored.
        /// </summary>
        private readonly Vector2[] uv;
        private readonly DrawTexture texture;
        private DrawTexture Texture => texture;
        public Vector2 UV_top_left => uv[0];
        public Vector2 UV_top_right => uv[1];
        public Vector2 UV_bottom_left => uv[2];
        public Vector2 UV_bottom_right => uv[3];
        public bool Valid => texture != null;
        /// <summary>
        /// True when UpdateVertices swapped the horizontal coordinates because the frame is flipped
        /// on x, so the left edge has the larger U.
        /// </summary>
        public bool Fliped => uv[0].X > uv[1].X;
        /// <summary>
        /// Scaled on-screen size taken from the stored corners and truncated to int, so a width of
        /// 31.8 reports 31.
        /// </summary>
        public int Width => (int)(screen[1].X - screen[0].X);
        public int Height => (int)(screen[2].Y - screen[0].Y);
        /// <summary>
        /// The texture is read once and kept for the object's lifetime, while UpdateVertices can
        /// later rebuild both arrays for another variation or direction of the same sprite.
        /// </summary>
        public DrawSpriteDirectional(SpriteDirectional sprite, int variation, int direction)
        {
            texture = sprite.Texture;
            screen = new Vector2[4];
            uv = new Vector2[4];
            UpdateVertices(sprite, variation, direction);
        }
        internal void UpdateVertices(SpriteDirectional sprite, int variation, int direction)
        {
            // The frame index selects the entries of Offset and Rectangle, and of Trim modulo its
            // length.
            int frame = sprite.GetFrame(variation, direction);
            Vector2 offset = sprite.Offset[frame];
            Rectangle rectangle = sprite.Rectangle[frame];
            // Converted to edge coordinates (x1, y1, x2, y2) in texture pixels so the trim can
            // shrink each edge on its own.
            VectorRectangle vectorRectangle = new VectorRectangle(rectangle.X, rectangle.Y, rectangle.X + rectangle.Width, rectangle.Y + rectangle.Height);
            if (sprite.Trim != null)
            {
                // Trim values are stored at full resolution and divided by Downscale here so they
                // match the downscaled rectangle.
                VectorRectangle trim = sprite.Trim[frame % sprite.Trim.Length];
                trim.x1 /= sprite.Downscale;
                trim.x2 /= sprite.Downscale;
                trim.y1 /= sprite.Downscale;
                trim.y2 /= sprite.Downscale;
                // For mirrored trim data, each edge takes the rectangle width or height minus the
                // opposite edge's trim, while a zero trim stays zero.
                if (sprite.Trim_flip)
                {
                    trim = new VectorRectangle
                    {
                        x1 = trim.x2 == 0 ? 0 : vectorRectangle.x2 - trim.x2 - vectorRectangle.x1,
                        x2 = trim.x1 == 0 ? 0 : vectorRectangle.x2 - vectorRectangle.x1 - trim.x1,
                        y1 = trim.y2 == 0 ? 0 : vectorRectangle.y2 - trim.y2 - vectorRectangle.y1,
                        y2 = trim.y1 == 0 ? 0 : vectorRectangle.y2 - vectorRectangle.y1 - trim.y1
                    };
                }
                // Trimming shrinks the source rectangle inward: with x from 100 to 140 and trim x1
                // = 4, x2 = 6, the rectangle becomes 104 to 134.
                vectorRectangle.x1 += trim.x1;
                vectorRectangle.x2 -= trim.x2;
                vectorRectangle.y1 += trim.y1;
                vectorRectangle.y2 -= trim.y2;
                // The offset moves by half the difference of the trims, converted back to full
                // resolution, so the remaining pixels stay where they were in the untrimmed frame;
                // in the example above with Downscale 1, offset.X changes by (4 - 6) / 2 = -1.
                offset.X += (trim.x1 - trim.x2) / 2 * sprite.Downscale;
                offset.Y += (trim.y1 - trim.y2) / 2 * sprite.Downscale;
            }
            // Pixel edges are divided by the texture size to get 0..1 coordinates: x1 = 104 on a
            // 256-pixel-wide texture gives U = 0.40625.
            Vector4 uvs = new Vector4(vectorRectangle.x1 / Texture.Width, vectorRectangle.y1 / Texture.Height, vectorRectangle.x2 / Texture.Width, vectorRectangle.y2 / Texture.Height);
            // Flipping swaps the texture coordinates instead of the corner positions and mirrors
            // the offset, so the mirrored image is placed on the opposite side of the centre.
            if (sprite.Fliped_x(frame))
            {
                float left_u = uvs.X;
                uvs.X = uvs.Z;
                uvs.Z = left_u;
                offset.X = 0f - offset.X;
            }
            if (sprite.Fliped_y(frame))
            {
                float top_v = uvs.Y;
                uvs.Y = uvs.W;
                uvs.W = top_v;
                offset.Y = 0f - offset.Y;
            }
            // The corner order here must match screen and the vert_lt, vert_rt, vert_lb, vert_rb
            // order used by every Draw method.
            uv[0] = new Vector2(uvs.X, uvs.Y);
            uv[1] = new Vector2(uvs.Z, uvs.Y);
            uv[2] = new Vector2(uvs.X, uvs.W);
            uv[3] = new Vector2(uvs.Z, uvs.W);
            // Bounds hold the left, top, width and height in screen units: the rectangle,
            // multiplied back up by Downscale, is centred on the frame offset.
            Vector4 bounds = new Vector4(offset.X - vectorRectangle.Width / 2f * sprite.Downscale, offset.Y - vectorRectangle.Height / 2f * sprite.Downscale, vectorRectangle.Width * sprite.Downscale, vectorRectangle.Height * sprite.Downscale);
            // Multiplying the whole vector scales the offset and the size together, so the sprite
            // grows around the draw centre and not around its own corner.
            bounds *= sprite.Scale;
            // A quad with zero width or height does not overwrite screen, which then keeps the
            // corners from the previous update, or all zeros after the constructor.
            if (!(bounds.W == 0f || bounds.Z == 0f))
            {
                screen[0] = new Vector2(bounds.X, bounds.Y);
                screen[1] = new Vector2(bounds.X + bounds.Z, bounds.Y);
                screen[2] = new Vector2(bounds.X, bounds.Y + bounds.W);
                screen[3] = new Vector2(bounds.X + bounds.Z, bounds.Y + bounds.W);
            }
        }
        /// <summary>
        /// The collection hands out a settings object through GetNext that is filled in place, so
        /// nothing needs to be added afterwards.
        /// </summary>
        public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            var settings = layer.GetNext();
            settings.buffer = (byte)flag;
            SetDrawSettings(settings, center, color, zoom);
            // The extra sort offset has to come after SetDrawSettings, because that call resets
            // sort_position to center.Y.
            settings.sort_position += sort_offset;
        }
        /// <summary>
        /// Unlike the collection overload, a new settings object is built here and only added to
        /// the batch once it is complete.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            var settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();
            settings.buffer = (byte)flag;
            SetDrawSettings(settings, center, color, zoom);
            settings.sort_position += sort_offset;
            layer.Add(settings);
        }
        public virtual void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1f, float sort_offset = 0f, DrawFlag flag = DrawFlag.None)
        {
            // The height is turned into a screen shift of 91 units per unit of height, times zoom,
            // and the sprite is raised by that amount. Adding the same amount to the sort offset
            // keeps the sort position at the original centre: height 0.5 at zoom 2 lifts the
            // sprite 91 units and the sort position rises back by 91.
            height = height * 91f * zoom;
            center.Y -= height;
            Draw(layer, center, color, zoom, sort_offset + height, flag);
        }
        public virtual void DrawRotated(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1f, float sort_offset = 0f)
        {
            var settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();
            settings.buffer = 0;
            DrawRotated(settings, center, color, angle, zoom);
            settings.sort_position += sort_offset;
            layer.Add(settings);
        }
        public virtual void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1f, float sort_offset = 0f)
        {
            var settings = layer.GetNext();
            settings.buffer = 0;
            DrawRotated(settings, center, color, angle, zoom);
            settings.sort_position += sort_offset;
        }
        /// <summary>
        /// Zoom is applied to each corner before rotation, and the result is then translated to the
        /// centre, so the sprite turns around the draw centre.
        /// </summary>
        protected virtual void DrawRotated(DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings, Vector2 center, Color color, float angle, float zoom = 1f)
        {
            settings.texture = Texture;
            settings.sort_position = center.Y;
            settings.vert_lt.Color = color;
            settings.vert_rt.Color = color;
            settings.vert_lb.Color = color;
            settings.vert_rb.Color = color;
            settings.vert_lt.TextureCoordinate = uv[0];
            settings.vert_rt.TextureCoordinate = uv[1];
            settings.vert_lb.TextureCoordinate = uv[2];
            settings.vert_rb.TextureCoordinate = uv[3];
            settings.vert_lt.Position = GetPosition(screen[0].X * zoom, screen[0].Y * zoom, angle, center);
            settings.vert_rt.Position = GetPosition(screen[1].X * zoom, screen[1].Y * zoom, angle, center);
            settings.vert_lb.Position = GetPosition(screen[2].X * zoom, screen[2].Y * zoom, angle, center);
            settings.vert_rb.Position = GetPosition(screen[3].X * zoom, screen[3].Y * zoom, angle, center);
        }
        /// <summary>
        /// Projects the sprite through the camera as a flat quad lying in the world's X/Z plane at
        /// the given world centre.
        /// </summary>
        public virtual void DrawRotatedWorld(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Camera camera, Vector3 center, Color color, float scale, float angle)
        {
            var settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();
            settings.buffer = 0;
            DrawRotatedWorld(settings, camera, center, color, scale, angle);
            layer.Add(settings);
        }
        protected virtual void DrawRotatedWorld(DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings, Camera camera, Vector3 center, Color color, float scale, float angle)
        {
            settings.texture = Texture;
            settings.vert_lt.Color = color;
            settings.vert_rt.Color = color;
            settings.vert_lb.Color = color;
            settings.vert_rb.Color = color;
            settings.vert_lt.TextureCoordinate = uv[0];
            settings.vert_rt.TextureCoordinate = uv[1];
            settings.vert_lb.TextureCoordinate = uv[2];
            settings.vert_rb.TextureCoordinate = uv[3];
            // Each corner is rotated in 2D, its rotated y becomes world Z with world Y set to 0,
            // the point is multiplied by scale and moved to the centre, and then projected to
            // screen space.
            Vector2 screen_lt = camera.WorldToScreen(new Vector3(GetRotatedX(screen[0].X, screen[0].Y, angle), 0, GetRotatedY(screen[0].X, screen[0].Y, angle)) * scale + center);
            Vector2 screen_rt = camera.WorldToScreen(new Vector3(GetRotatedX(screen[1].X, screen[1].Y, angle), 0, GetRotatedY(screen[1].X, screen[1].Y, angle)) * scale + center);
            Vector2 screen_lb = camera.WorldToScreen(new Vector3(GetRotatedX(screen[2].X, screen[2].Y, angle), 0, GetRotatedY(screen[2].X, screen[2].Y, angle)) * scale + center);
            Vector2 screen_rb = camera.WorldToScreen(new Vector3(GetRotatedX(screen[3].X, screen[3].Y, angle), 0, GetRotatedY(screen[3].X, screen[3].Y, angle)) * scale + center);
            // Only X and Y of each position are written; Z keeps whatever the new settings object
            // started with, and sort_position is not set on this path.
            settings.vert_lt.Position.X = screen_lt.X;
            settings.vert_lt.Position.Y = screen_lt.Y;
            settings.vert_rt.Position.X = screen_rt.X;
            settings.vert_rt.Position.Y = screen_rt.Y;
            settings.vert_lb.Position.X = screen_lb.X;
            settings.vert_lb.Position.Y = screen_lb.Y;
            settings.vert_rb.Position.X = screen_rb.X;
            settings.vert_rb.Position.Y = screen_rb.Y;
        }
        /// <summary>
        /// Stretches the sprite along the segment from start to end: the midpoint is the centre,
        /// the sprite's height is scaled to the segment length, and its width is scaled by zoom
        /// alone.
        /// </summary>
        public virtual void DrawArrow(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 start, Vector2 end, Color color, float zoom = 1f)
        {
            var settings = new DrawSpriteSettings<VertexPositionColorTexture, DrawTexture>();
            settings.buffer = 0;
            settings.texture = texture;
            settings.vert_lt.Color = color;
            settings.vert_rt.Color = color;
            settings.vert_lb.Color = color;
            settings.vert_rb.Color = color;
            settings.vert_lt.TextureCoordinate = uv[0];
            settings.vert_rt.TextureCoordinate = uv[1];
            settings.vert_lb.TextureCoordinate = uv[2];
            settings.vert_rb.TextureCoordinate = uv[3];
            Vector2 center = (end - start) / 2f + start;
            // The result of GetAngle is multiplied by 360 and offset by 90 degrees before being
            // converted to radians for GetPosition.
            float angle = MathHelper.ToRadians((GetAngle(start, end) * 360f) + 90f);
            // The ratio uses the unscaled quad height: a segment 100 long and a sprite 20 high
            // give a factor of 5, so the quad spans the whole segment.
            float height_scale = Vector2.Distance(start, end) / (screen[2].Y - screen[0].Y);
            settings.vert_lt.Position = GetPosition(screen[0].X * zoom, screen[0].Y * height_scale, angle, center);
            settings.vert_rt.Position = GetPosition(screen[1].X * zoom, screen[1].Y * height_scale, angle, center);
            settings.vert_lb.Position = GetPosition(screen[2].X * zoom, screen[2].Y * height_scale, angle, center);
            settings.vert_rb.Position = GetPosition(screen[3].X * zoom, screen[3].Y * height_scale, angle, center);
            layer.Add(settings);
        }
        /// <summary>
        /// Ignores the stored offsets and scale and stretches the current frame's texture
        /// coordinates over the given rectangle, with corners in the same order as uv.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];

            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            vertices[0].TextureCoordinate = uv[0];
            vertices[1].TextureCoordinate = uv[1];
            vertices[2].TextureCoordinate = uv[2];
            vertices[3].TextureCoordinate = uv[3];
            vertices[0].Position.X = destination.x1;
            vertices[0].Position.Y = destination.y1;
            vertices[1].Position.X = destination.x2;
            vertices[1].Position.Y = destination.y1;
            vertices[2].Position.X = destination.x1;
            vertices[2].Position.Y = destination.y2;
            vertices[3].Position.X = destination.x2;
            vertices[3].Position.Y = destination.y2;

            layer.Add(Texture, vertices);
        }
        public virtual void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, Color color)
        {
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];

            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            vertices[0].TextureCoordinate = uv[0];
            vertices[1].TextureCoordinate = uv[1];
            vertices[2].TextureCoordinate = uv[2];
            vertices[3].TextureCoordinate = uv[3];
            vertices[0].Position.X = destination.x1;
            vertices[0].Position.Y = destination.y1;
            vertices[1].Position.X = destination.x2;
            vertices[1].Position.Y = destination.y1;
            vertices[2].Position.X = destination.x1;
            vertices[2].Position.Y = destination.y2;
            vertices[3].Position.X = destination.x2;
            vertices[3].Position.Y = destination.y2;

            layer.Add(Texture, vertices);
        }
        /// <summary>
        /// Each corner gets its own colour in the order top-left, top-right, bottom-left,
        /// bottom-right, so colors must hold at least four entries.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, VectorRectangle destination, params Color[] colors)
        {
            VertexPositionColorTexture[] vertices = new VertexPositionColorTexture[4];

            vertices[0].Color = colors[0];
            vertices[1].Color = colors[1];
            vertices[2].Color = colors[2];
            vertices[3].Color = colors[3];
            vertices[0].TextureCoordinate = uv[0];
            vertices[1].TextureCoordinate = uv[1];
            vertices[2].TextureCoordinate = uv[2];
            vertices[3].TextureCoordinate = uv[3];
            vertices[0].Position.X = destination.x1;
            vertices[0].Position.Y = destination.y1;
            vertices[1].Position.X = destination.x2;
            vertices[1].Position.Y = destination.y1;
            vertices[2].Position.X = destination.x1;
            vertices[2].Position.Y = destination.y2;
            vertices[3].Position.X = destination.x2;
            vertices[3].Position.Y = destination.y2;

            layer.Add(Texture, vertices);
        }
        /// <summary>
        /// Writes a second set of texture coordinates taken from uv_second and draws with the
        /// sprite's multi-texture instead of this object's own texture.
        /// </summary>
        public virtual void Draw(DrawBatchLayer<VertexPositionColor2Texture, DrawMultiTexture> layer, VectorRectangle destination, VectorRectangle uv_second, Color color, SpriteDirectional sprite)
        {
            VertexPositionColor2Texture[] vertices = new VertexPositionColor2Texture[4];

            vertices[0].Color = color;
            vertices[1].Color = color;
            vertices[2].Color = color;
            vertices[3].Color = color;
            vertices[0].TextureCoordinateA = uv[0];
            vertices[1].TextureCoordinateA = uv[1];
            vertices[2].TextureCoordinateA = uv[2];
            vertices[3].TextureCoordinateA = uv[3];
            vertices[0].TextureCoordinateB = new Vector2(uv_second.x1, uv_second.y1);
            vertices[1].TextureCoordinateB = new Vector2(uv_second.x2, uv_second.y1);
            vertices[2].TextureCoordinateB = new Vector2(uv_second.x1, uv_second.y2);
            vertices[3].TextureCoordinateB = new Vector2(uv_second.x2, uv_second.y2);
            vertices[0].Position.X = destination.x1;
            vertices[0].Position.Y = destination.y1;
            vertices[1].Position.X = destination.x2;
            vertices[1].Position.Y = destination.y1;
            vertices[2].Position.X = destination.x1;
            vertices[2].Position.Y = destination.y2;
            vertices[3].Position.X = destination.x2;
            vertices[3].Position.Y = destination.y2;

            layer.Add(sprite.Multi_texture, vertices);
        }
        private void SetDrawSettings(DrawSpriteSettings<VertexPositionColorTexture, DrawTexture> settings, Vector2 center, Color color, float zoom = 1f)
        {
            settings.texture = Texture;
            settings.sort_position = center.Y;
            settings.vert_lt.Color = color;
            settings.vert_rt.Color = color;
            settings.vert_lb.Color = color;
            settings.vert_rb.Color = color;
            settings.vert_lt.TextureCoordinate = uv[0];
            settings.vert_rt.TextureCoordinate = uv[1];
            settings.vert_lb.TextureCoordinate = uv[2];
            settings.vert_rb.TextureCoordinate = uv[3];
            settings.vert_lt.Position.X = screen[0].X * zoom + center.X;
            settings.vert_lt.Position.Y = screen[0].Y * zoom + center.Y;
            settings.vert_rt.Position.X = screen[1].X * zoom + center.X;
            settings.vert_rt.Position.Y = screen[1].Y * zoom + center.Y;
            settings.vert_lb.Position.X = screen[2].X * zoom + center.X;
            settings.vert_lb.Position.Y = screen[2].Y * zoom + center.Y;
            settings.vert_rb.Position.X = screen[3].X * zoom + center.X;
            settings.vert_rb.Position.Y = screen[3].Y * zoom + center.Y;
        }
        /// <summary>
        /// Rotates the point (x, y) by angle and adds the offset: x' = cos·x + sin·y, y' = cos·y −
        /// sin·x. For example, at a quarter turn (π/2) the point (x, y) becomes (y, −x) before it
        /// is translated.
        /// </summary>
        private static Vector3 GetPosition(float x, float y, float angle, Vector2 offset)
        {
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            return new Vector3(cos * x + sin * y + offset.X, cos * y - sin * x + offset.Y, 0f);
        }
        /// <summary>
        /// Uses the same rotation as GetPosition without the translation, so world-space corners
        /// turn the same way as screen-space ones.
        /// </summary>
        private static float GetRotatedX(float x, float y, float angle)
        {
            return (float)(Math.Cos(angle) * x + Math.Sin(angle) * y);
        }
        private static float GetRotatedY(float x, float y, float angle)
        {
            return (float)(Math.Cos(angle) * y - Math.Sin(angle) * x);
        }
    }
}
