/*
 * Packs STSI frames into one large atlas texture split into square chunks, each holding a
 * rectangle tree of free space and a list of reserved frames. GenerateAndMarkStatic must run first
 * to build the chunks and block off the static area; Insert then tries every chunk normally, falls
 * back to evicting priority-zero frames, writes the frame's pixels in the atlas's texture format
 * and returns the placed rectangle after Shrink(2). Unload and Clear free reservations and cancel
 * their pending loads, and ClearBadChunk empties the chunk with the greatest weight. Chunk order,
 * changed only by ClearBadChunk's sort, decides which chunk Insert tries first.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using STVisual.Utility;
using STVisual.Image;
using System;
using System.Threading;
using STMG.Utility;
using STMG.Image.DXT;
using Color = Microsoft.Xna.Framework.Color;

namespace Sweet_Transit.CustomGraphics
{

    /// <summary>
    /// A dynamic atlas that can have STSI files thrown at it and they cleverly find the most space efficient way to fit them all in
    /// </summary>
    public class DynamicAtlas
    {
        public TextureType Texture_type { get; private set; }
        public Atlas Atlas { get; private set; }
        private DynamicAtlasChunk[] chunks;

        public DynamicAtlas(TextureType type, Atlas atlas)
        {
            Texture_type = type;
            Atlas = atlas;
        }

        /// <summary>
        /// Creates an empty atlas and marks the chunks that will hold basic permanent textures.
        /// </summary>
        public void GenerateAndMarkStatic(int width, int height)
        {
            // Chunks are built once; later calls return without change, whatever width and height
            // are passed.
            if (this.chunks != null) return;

            int chunks_x = Atlas.Width / DynamicAtlasChunk.Size;
            int chunks_y = Atlas.Height / DynamicAtlasChunk.Size;
            GrowArray<DynamicAtlasChunk> chunks = new GrowArray<DynamicAtlasChunk>(chunks_x * chunks_y);

            for (int x = 0; x < chunks_x; x++)
            {
                for (int y = 0; y < chunks_y; y++)
                {
                    AtlasRectangle rectangle = new AtlasRectangle(x * DynamicAtlasChunk.Size, y * DynamicAtlasChunk.Size, DynamicAtlasChunk.Size, DynamicAtlasChunk.Size);
                    // width and height give a static area at the atlas origin. A chunk whose
                    // corner lies inside it is kept only if it reaches at least Min_size past that
                    // area on one axis, and then keeps the area blocked; chunks outside it are
                    // added whole. With width 3000 and height 1000, chunk (0, 0) ends at y 2048,
                    // 1048 past the area, so it is kept with a 2048 by 1000 block.
                    if (rectangle.x < width && rectangle.y < height)
                    {
                        int x_border = rectangle.x2 - width;
                        int y_border = rectangle.y2 - height;
                        if (x_border >= DynamicAtlasChunk.Min_size || y_border >= DynamicAtlasChunk.Min_size) chunks.Add(new DynamicAtlasChunk(rectangle, width, height));
                    }
                    else chunks.Add(new DynamicAtlasChunk(rectangle));
                }
            }

            this.chunks = chunks.ToArray();
        }

        /// <summary>
        /// Inserts a high or medium resolution STSI frame into the atlas and back loads the texture
        /// Can be null if atlas is full.
        /// </summary>
        public AtlasRectangle? Insert(StsiLink stsi, int resolution, int frame)
        {
            // Resolution 1 uses the high size, every other value the medium size.
            Point size = resolution == 1 ? stsi.GetSizeHigh(frame) : stsi.GetSizeMedium(frame);

            // A zero-sized frame gets an empty rectangle from the first chunk and nothing is
            // drawn.
            for (int i = 0; i < chunks.Length; i++)
            {
                AtlasRectangle? rectangle = chunks[i].Insert(size, stsi, resolution, frame);
                if (rectangle.HasValue)
                {
                    if (rectangle.Value.Height > 0 && rectangle.Value.Width > 0) DrawTexture(SpriteListTexture.Load(stsi, resolution, frame), rectangle.Value);
                    // The texture is drawn over the whole placed rectangle, but the caller
                    // receives it after Shrink(2).
                    return rectangle.Value.Shrink(2);
                }
            }

            // Only when no chunk has free room does this pass evict priority-zero frames, chunk by
            // chunk in current order.
            for (int i = 0; i < chunks.Length; i++)
            {
                AtlasRectangle? rectangle = chunks[i].HardInsert(size, stsi, resolution, frame);
                if (rectangle.HasValue)
                {
                    if (rectangle.Value.Height > 0 && rectangle.Value.Width > 0) DrawTexture(SpriteListTexture.Load(stsi, resolution, frame), rectangle.Value);
                    return rectangle.Value.Shrink(2);
                }
            }

            // Null when neither pass placed the frame.
            return null;
        }

        public void Unload(StsiLink stsi)
        {
            for (int i = 0; i < chunks.Length; i++)
            {
                chunks[i].Unload(stsi);
            }
        }

        public void Clear()
        {
            for (int i = 0; i < chunks.Length; i++)
            {
                chunks[i].Clear();
            }
        }

        /// <summary>
        /// Refreshes each chunk's use, sorts chunks by ascending weight and clears the last,
        /// heaviest one. The second sort places the cleared chunk again now that its fail and
        /// removal counters are zero, and the resulting order is the order Insert tries chunks in.
        /// </summary>
        public void ClearBadChunk()
        {
            for (int i = 0; i < chunks.Length; i++)
            {
                chunks[i].UpdatePercentUsed();
            }

            Array.Sort(chunks);
            chunks[chunks.Length - 1].Clear();
            Array.Sort(chunks);
        }

        private void DrawTexture(SpriteListTexture.SpriteTexture texture, AtlasRectangle rectangle)
        {
            switch (Texture_type)
            {
                case TextureType.RGBA:
                    // Each case waits right before SetData, after any encoding, so only the upload
                    // is held back.
                    WaitForChance();
                    GraphicsWrap.SetData(Atlas.texture.Texture_safe, (Rectangle)rectangle, texture.texture.GetData(), 0, texture.texture.GetData().Length);
                    break;
                case TextureType.DXT5:
                    // DXT encodes 4 by 4 blocks, so the encoder is sized up to multiples of 4,
                    // e.g. 37 by 10 becomes 40 by 12.
                    DXT5 dxt5 = new DXT5((rectangle.Width + 3) / 4 * 4, (rectangle.Height + 3) / 4 * 4);
                    dxt5.Write(texture.texture, texture.Source, Point.Zero);
                    WaitForChance();
                    GraphicsWrap.SetData(Atlas.texture.Texture_safe, (Rectangle)rectangle, dxt5.Data, 0, dxt5.Data.Length);
                    break;
                case TextureType.DXT5RGAlpha:
                    DXT5 dxt5_shape = new DXT5((rectangle.Width + 3) / 4 * 4, (rectangle.Height + 3) / 4 * 4);
                    dxt5_shape.WriteShape(texture.texture, texture.Source, Point.Zero);
                    WaitForChance();
                    GraphicsWrap.SetData(Atlas.texture.Texture_safe, (Rectangle)rectangle, dxt5_shape.Data, 0, dxt5_shape.Data.Length);
                    break;
                case TextureType.DXT1:
                    DXT1 dxt1 = new DXT1((rectangle.Width + 3) / 4 * 4, (rectangle.Height + 3) / 4 * 4);
                    dxt1.Write(texture.texture, texture.Source, Point.Zero);
                    WaitForChance();
                    GraphicsWrap.SetData(Atlas.texture.Texture_safe, (Rectangle)rectangle, dxt1.Data, 0, dxt1.Data.Length);
                    break;
                case TextureType.Shadows:
                    DXT1 dxt1_shadow = new DXT1((rectangle.Width + 3) / 4 * 4, (rectangle.Height + 3) / 4 * 4);
                    dxt1_shadow.WriteShadow(texture.texture, texture.Source, Point.Zero);
                    WaitForChance();
                    GraphicsWrap.SetData(Atlas.texture.Texture_safe, (Rectangle)rectangle, dxt1_shadow.Data, 0, dxt1_shadow.Data.Length);
                    break;
            }
        }

        /// <summary>
        /// Sleeps in 1 ms steps while power saving is on and avoid_graphics_lock is set, and
        /// returns early once a crash is recorded so a waiting loader does not spin for ever.
        /// </summary>
        private void WaitForChance()
        {
            while (Main.settings.power_saving && Main.avoid_graphics_lock)
            {
                Thread.Sleep(1);
                if (Helper.ErrorHandler.crash != null) return;
            }
        }

        public enum TextureType { RGBA, DXT5, DXT5RGAlpha, DXT1, Shadows }
    }

    class DynamicAtlasChunk : IComparable<DynamicAtlasChunk>
    {
        /// <summary>
        /// Edge length of each square chunk; Min_size is the least margin beyond the static area
        /// that keeps a partly covered chunk.
        /// </summary>
        public const int Size = 2048;
        public const int Min_size = 64;

        public AtlasRectangle Rectangle { get; private set; }

        /// <summary>
        /// Extent of the static area; a chunk starting inside it on both axes blocks off that part
        /// of its tree.
        /// </summary>
        private int min_x;
        private int min_y;
        private int removals;
        private int fails;
        private float percent_used;
        /// <summary>
        /// Dominated by the unused share: with 25% used by frames of priority above zero, (1 -
        /// 0.25) × 2048 × 10 gives 15360, plus one per fail and per removal. A higher weight marks
        /// a chunk for clearing in ClearBadChunk.
        /// </summary>
        private float weight { get { return removals + fails + (1f - percent_used) * Size * 10f; } }

        private DynamicRectTree tree;
        /// <summary>
        /// One entry per frame placed in this chunk, holding its tree branch so the space can be
        /// freed or reused.
        /// </summary>
        private GrowArray<Reserved> reserved;

        public DynamicAtlasChunk(AtlasRectangle rectangle)
        {
            Rectangle = rectangle;
            reserved = new GrowArray<Reserved>(8);
            GenerateTree();
        }

        public DynamicAtlasChunk(AtlasRectangle rectangle, int min_x, int min_y)
        {
            Rectangle = rectangle;
            reserved = new GrowArray<Reserved>(8);
            this.min_x = min_x;
            this.min_y = min_y;
            GenerateTree();
        }

        public AtlasRectangle? Insert(Point size, StsiLink stsi, int resolution, int frame)
        {
            // Zero-sized frames get an empty rectangle without taking tree space or a reservation.
            if (size.X == 0 || size.Y == 0) return new AtlasRectangle(0, 0, 0, 0);
            DynamicRectTree branch = tree.Insert(size.X, size.Y);
            if (branch == null)
            {
                fails++;
                return null;
            }
            // The rectangle has the requested size at the branch's position.
            AtlasRectangle rectangle = new AtlasRectangle(branch.X, branch.Y, size.X, size.Y);

            reserved.Add(new Reserved(branch, stsi, resolution, frame));

            return rectangle;
        }

        /// <summary>
        /// Reuses the newest priority-zero reservation whose branch is at least the requested size,
        /// cancelling its pending load but keeping the branch, so the new frame may sit in a larger
        /// branch. If none fits, all priority-zero frames in this chunk are freed and an ordinary
        /// Insert is tried.
        /// </summary>
        public AtlasRectangle? HardInsert(Point size, StsiLink stsi, int resolution, int frame)
        {
            DynamicRectTree branch = null;
            for (int i = reserved.Count - 1; i >= 0; i--)
            {
                if (reserved[i].Stsi.priority == 0 &&
                    reserved[i].Width >= size.X &&
                    reserved[i].Height >= size.Y)
                {
                    // Resolution 2 cancels the medium load and any other value the high load;
                    // Unload, Clear and UnloadUnused follow the same rule.
                    if (reserved[i].Resolution == 2) reserved[i].Stsi.CancelMediumLoad(reserved[i].Frame);
                    else reserved[i].Stsi.CancelHighLoad(reserved[i].Frame);
                    branch = reserved[i].Branch;
                    reserved.RemoveAt(i);
                    removals++;
                    break;
                }
            }

            if (branch == null)
            {
                fails++;
                UnloadUnused();
                return Insert(size, stsi, resolution, frame);
            }

            AtlasRectangle rectangle = new AtlasRectangle(branch.X, branch.Y, size.X, size.Y);

            reserved.Add(new Reserved(branch, stsi, resolution, frame));

            return rectangle;
        }

        /// <summary>
        /// Frees every reservation of the given link, cancelling its load and removing its branch;
        /// the loop runs backwards so RemoveAt leaves the indices still to visit unchanged.
        /// </summary>
        public void Unload(StsiLink stsi)
        {
            for (int i = reserved.Count - 1; i >= 0; i--)
            {
                if (reserved[i].Stsi == stsi)
                {
                    if (reserved[i].Resolution == 2) reserved[i].Stsi.CancelMediumLoad(reserved[i].Frame);
                    else reserved[i].Stsi.CancelHighLoad(reserved[i].Frame);
                    reserved[i].Branch.Remove();
                    reserved.RemoveAt(i);
                }
            }
        }

        public void Clear()
        {
            for (int i = 0; i < reserved.Count; i++)
            {
                if (reserved[i].Resolution == 2) reserved[i].Stsi.CancelMediumLoad(reserved[i].Frame);
                else reserved[i].Stsi.CancelHighLoad(reserved[i].Frame);
            }
            // Resetting the counters lowers the chunk's weight; percent_used stays until the next
            // UpdatePercentUsed.
            fails = 0;
            removals = 0;
            reserved.Clear();
            // Rebuilding the tree frees all space and blocks off the static area again.
            GenerateTree();
        }

        public void UpdatePercentUsed()
        {
            int container = 0;
            for (int i = 0; i < reserved.Count; i++)
            {
                // Only frames with priority above zero count as used, measured by their branch
                // size, out of Size × Size = 4194304 pixels.
                if (reserved[i].Stsi.priority > 0) container += reserved[i].Width * reserved[i].Height;
            }

            percent_used = (float)container / (Size * Size);
        }

        public int CompareTo(DynamicAtlasChunk chunk)
        {
            // The float difference is truncated, so weights less than 1 apart compare equal.
            return (int)(weight - chunk.weight);
        }

        private void GenerateTree()
        {
            tree = new DynamicRectTree(Rectangle);

            // Chunks built without a static area have min_x and min_y of 0, so this never applies
            // to them; the blocked size is capped at one chunk per axis.
            if (Rectangle.x < min_x && Rectangle.y < min_y)
            {
                tree.Insert(Min(Size, min_x - Rectangle.x), Min(Size, min_y - Rectangle.y));
            }
        }

        /// <summary>
        /// Evicts every priority-zero frame in this chunk, freeing its branch and counting one
        /// removal each.
        /// </summary>
        private void UnloadUnused()
        {
            for (int i = reserved.Count - 1; i >= 0; i--)
            {
                if (reserved[i].Stsi.priority == 0)
                {
                    if (reserved[i].Resolution == 2) reserved[i].Stsi.CancelMediumLoad(reserved[i].Frame);
                    else reserved[i].Stsi.CancelHighLoad(reserved[i].Frame);
                    reserved[i].Branch.Remove();
                    reserved.RemoveAt(i);
                    removals++;
                }
            }
        }

        private int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        private struct Reserved
        {
            public DynamicRectTree Branch { get; private set; }
            public StsiLink Stsi { get; private set; }
            public int Resolution { get; private set; }
            public int Frame { get; private set; }

            /// <summary>
            /// Read from the branch, so they give the branch's size, which after HardInsert can
            /// exceed the frame's.
            /// </summary>
            public int Width { get { return Branch.Width; } }
            public int Height { get { return Branch.Height; } }

            public Reserved(DynamicRectTree branch, StsiLink stsi, int resolution, int frame)
            {
                Branch = branch;
                Stsi = stsi;
                Resolution = resolution;
                Frame = frame;
            }
        }
    }
}
