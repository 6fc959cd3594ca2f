/*
 * Wraps a directional sprite and forwards each draw call to it, adding this object's priority to
 * the public requests counter on every call. AssignSprite can swap the inner sprite and its
 * downscale value later, while the frame and priority stay as given to the constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;

namespace Sweet_Transit.CustomGraphics.Drawing
{
    public class DrawDynamicSprite : IDrawSpriteDirectional
    {
        public int Frame
        {
            get; private set;
        }
        public bool Fliped
        {
            get { return sprite.Fliped; }
        }

        public int Width
        {
            get { return sprite.Width; }
        }

        public int Height
        {
            get { return sprite.Height; }
        }

        /// <summary>
        /// False when no inner sprite is assigned or the inner sprite reports itself invalid, so
        /// callers can test it before drawing.
        /// </summary>
        public bool Valid
        {
            get { return (sprite != null && sprite.Valid); }
        }

        private int priority;
        private IDrawSpriteDirectional sprite;
        /// <summary>
        /// Grows by priority on each forwarded draw in any of the four draw overloads; for example,
        /// priority 3 and two draws give 6. Nothing in this class resets it.
        /// </summary>
        public int requests;
        public int downscale;

        public DrawDynamicSprite(int priority, IDrawSpriteDirectional sprite, int frame)
        {
            this.priority = priority;
            Frame = frame;
            this.sprite = sprite;
            // Downscale starts at 4 until AssignSprite supplies another value.
            downscale = 4;
        }

        /// <summary>
        /// Replaces the inner sprite and downscale together and leaves frame, priority and the
        /// request count unchanged.
        /// </summary>
        public void AssignSprite(IDrawSpriteDirectional sprite, int downscale)
        {
            this.sprite = sprite;
            this.downscale = downscale;
        }

        public void DrawAngle(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float angle, float zoom = 1, float sort_offset = 0)
        {
            sprite.DrawAngle(layer, center, color, angle, zoom, sort_offset);
            requests += priority;
        }

        public void DrawHeight(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, float height, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
        {
            sprite.DrawHeight(layer, center, height, color, zoom, sort_offset, flag);
            requests += priority;
        }

        public void Draw(DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
        {
            sprite.Draw(layer, center, color, zoom, sort_offset, flag);
            requests += priority;
        }

        public void Draw(DrawBatchLayer<VertexPositionColorTexture, DrawTexture> layer, Vector2 center, Color color, float zoom = 1, float sort_offset = 0, DrawFlag flag = DrawFlag.None)
        {
            sprite.Draw(layer, center, color, zoom, sort_offset, flag);
            requests += priority;
        }
    }
}
