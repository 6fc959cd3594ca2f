/*
 * Gathers the frames of one or more sprites into flat parallel lists of source rectangles and
 * offsets, trims transparent borders from those frames, and later moves the sprites onto a new
 * atlas. Add appends each sprite's frames and records where its run starts and how long it is, so
 * later steps can copy each slice back. Crop and CropMulti shrink rectangles against the source
 * sheet's pixels and adjust offsets by half of what was trimmed on each side. The static Crop does
 * this for a single sprite and writes the result straight back. ConvertBack lowers or releases the
 * source textures and copies positions from atlas_rectangles, which must be filled index for index
 * with sprite_rectangles before it is called.
 */
using Microsoft.Xna.Framework;
using STMG;
using STMG.Drawing;
using System;
using System.Collections.Generic;

namespace Sweet_Transit.CustomGraphics
{
    /// <summary>
    /// Class is used to take the linked sprites of an atlas object and slot them into a DynamicAtlas
    /// </summary>
    public class AtlasSpriteHolder
    {
        /// <summary>
        /// One entry per added sprite, giving the start and length of its frames within the flat
        /// lists below.
        /// </summary>
        public List<SpriteReference> references;

        public bool assigned = false;

        /// <summary>
        /// All frames of all added sprites in add order; sprite_offsets holds the matching offset
        /// at the same index.
        /// </summary>
        public List<Rectangle> sprite_rectangles;
        /// <summary>
        /// Not assigned by this class; ConvertBack reads it with the same indices as
        /// sprite_rectangles, so it must be set before that call.
        /// </summary>
        public List<Rectangle> atlas_rectangles;
        public List<Vector2> sprite_offsets;

        public AtlasSpriteHolder(SpriteBase reference)
        {
            sprite_rectangles = new List<Rectangle>();
            sprite_offsets = new List<Vector2>();
            references = new List<SpriteReference>();

            Add(reference);
        }

        public void Add(SpriteBase reference)
        {
            SpriteReference container = new SpriteReference();
            container.reference = reference;
            // start is the flat index the sprite's first frame will get, and count below is the
            // number appended. Types are matched exactly, so any other sprite type adds no frames
            // and gets a count of zero.
            container.start = sprite_rectangles.Count;
            if (reference.GetType() == typeof(SpriteDirectional) ||
                reference.GetType() == typeof(SpriteDirectionalSliced) ||
                reference.GetType() == typeof(SpriteDirectionalSlicedSmart))
            {
                SpriteDirectional sprite_di = (SpriteDirectional)reference;
                sprite_rectangles.AddRange(sprite_di.Rectangle);
                sprite_offsets.AddRange(sprite_di.Offset);
            }
            else if (reference.GetType() == typeof(SpritePanel))
            {
                SpritePanel sprite_panel = (SpritePanel)reference;
                // A panel is stored as one rectangle spanning from the top-left of piece 0 to the
                // bottom-right of piece 8, e.g. piece 0 at (10, 20) and piece 8 ending at right
                // 70, bottom 90 gives (10, 20, 60, 70).
                sprite_rectangles.Add(new Rectangle(sprite_panel.Rectangle[0].X, sprite_panel.Rectangle[0].Y, sprite_panel.Rectangle[8].Right - sprite_panel.Rectangle[0].X, sprite_panel.Rectangle[8].Bottom - sprite_panel.Rectangle[0].Y));
                sprite_offsets.Add(Vector2.Zero);
            }
            else if (reference.GetType() == typeof(SpriteSingle))
            {
                SpriteSingle sprite_sing = (SpriteSingle)reference;
                sprite_rectangles.Add(sprite_sing.Rectangle);
                sprite_offsets.Add(sprite_sing.Offset);
            }
            container.count = sprite_rectangles.Count - container.start;
            references.Add(container);
        }

        public void Load()
        {
            for (int i = 0; i < references.Count; i++)
            {
                // Only sources held in a SpriteSheet get their texture generated here; other atlas
                // kinds are left as they are.
                if (references[i].reference.Atlas is SpriteSheet container) container.GenerateTexture();
            }
        }

        /// <summary>
        /// Trims the sprite sheet rectangle and changes origins to suit
        /// </summary>
        public void Crop(int start, int end, TextureData atlas, byte alpha_threshold)
        {
            Color[] data = atlas.GetData();
            int width = atlas.Width;

            // Cropped results go into this copy while sprite_rectangles keeps the uncropped
            // values, so duplicates can still be matched against the untouched list; the range is
            // written back only at the end.
            List<Rectangle> original = new List<Rectangle>(sprite_rectangles);

            for (int i = start; i < end; i++)
            {
                // A difference here means an earlier frame with the same rectangle already cropped
                // this one, so it is not cropped again.
                if (original[i] != sprite_rectangles[i]) continue;
                AtlasRectangle rectangle = (AtlasRectangle)original[i];
                // Rectangles may lie below the texture's height; whole multiples of the height are
                // removed to address the texture's pixels and added back after. With height 1024
                // and y 2100, index_y is 2 and the scan uses y 52.
                int index_y = rectangle.y / atlas.Height;
                rectangle.y -= atlas.Height * index_y;
                rectangle.y2 -= atlas.Height * index_y;
                Vector2 offset = Crop(data, width, ref rectangle, alpha_threshold);
                // The centre shift is scaled by the first sprite's Downscale and subtracted from
                // the offset; a frame trimmed 4 pixels on the left only gives a shift of (-2, 0),
                // raising offset X by 2 times Downscale.
                sprite_offsets[i] -= offset * references[0].reference.Downscale;
                rectangle.y += atlas.Height * index_y;
                rectangle.y2 += atlas.Height * index_y;
                original[i] = (Rectangle)rectangle;

                // Later frames sharing the uncropped rectangle take the same offset and cropped
                // rectangle; this scan covers the whole list, but rectangles are written back only
                // from start to end.
                for (int j = i + 1; j < sprite_rectangles.Count; j++)
                {
                    if (sprite_rectangles[i] == sprite_rectangles[j])
                    {
                        sprite_offsets[j] = sprite_offsets[i];
                        original[j] = (Rectangle)rectangle;
                    }
                }
            }

            for (int i = start; i < end; i++)
            {
                sprite_rectangles[i] = original[i];
            }
        }

        public void CropMulti(byte alpha_threshold)
        {
            MultSpriteSheet container = (MultSpriteSheet)references[0].reference.Atlas;
            for (int i = 0; i < container.textures.Length; i++)
            {
                // Sheet i owns frames i*sprites_per_sheet up to (i+1)*sprites_per_sheet or the last
                // frame, and each range is cropped against that sheet's own pixels.
                Crop(i * container.sprites_per_sheet, Math.Min((i + 1) * container.sprites_per_sheet, sprite_rectangles.Count), container.textures[i], alpha_threshold);
            }
        }

        /// <summary>
        /// Shrinks the rectangle from left, right, top and bottom in turn, dropping each edge
        /// column or row whose every pixel has alpha at or below the threshold, and returns how far
        /// the centre moved: per axis, half the far-side trim minus half the near-side trim. Pixels
        /// are read as data[x + y * width], and rows are scanned only across the already narrowed
        /// columns. A fully transparent frame ends with zero width and height.
        /// </summary>
        private Vector2 Crop(Color[] data, int width, ref AtlasRectangle rectangle, byte alpha_threshold)
        {
            Vector2 center = Vector2.Zero;

            int prev = rectangle.x;
            while (rectangle.x < rectangle.x2)
            {
                bool contained = false;
                for (int j = rectangle.y; j < rectangle.y2; j++)
                {
                    if (data[rectangle.x + j * width].A > alpha_threshold)
                    {
                        contained = true;
                        break;
                    }
                }
                if (contained) break;
                rectangle.x += 1;
            }
            center.X -= (rectangle.x - prev) / 2f;

            prev = rectangle.x2;
            while (rectangle.x2 > rectangle.x)
            {
                bool contained = false;
                for (int j = rectangle.y; j < rectangle.y2; j++)
                {
                    if (data[rectangle.x2 - 1 + j * width].A > alpha_threshold)
                    {
                        contained = true;
                        break;
                    }
                }
                if (contained) break;
                rectangle.x2 -= 1;
            }
            center.X += (prev - rectangle.x2) / 2f;

            prev = rectangle.y;
            while (rectangle.y < rectangle.y2)
            {
                bool contained = false;
                for (int j = rectangle.x; j < rectangle.x2; j++)
                {
                    if (data[j + rectangle.y * width].A > alpha_threshold)
                    {
                        contained = true;
                        break;
                    }
                }
                if (contained) break;
                rectangle.y += 1;
            }
            center.Y -= (rectangle.y - prev) / 2f;

            prev = rectangle.y2;
            while (rectangle.y2 > rectangle.y)
            {
                bool contained = false;
                for (int j = rectangle.x; j < rectangle.x2; j++)
                {
                    if (data[j + (rectangle.y2 - 1) * width].A > alpha_threshold)
                    {
                        contained = true;
                        break;
                    }
                }
                if (contained) break;
                rectangle.y2 -= 1;
            }
            center.Y += (prev - rectangle.y2) / 2f;

            return center;
        }

        public static void Crop(SpriteBase sprite_base)
        {
            AtlasSpriteHolder container = new AtlasSpriteHolder(sprite_base);
            // Shadow-layer sprites use alpha threshold 8 and all others 2, so faint shadow pixels
            // are trimmed more readily.
            byte alpha_threshold = (byte)(sprite_base.Layer == SpriteLayer.Shadows ? 8 : 2);

            // Only an atlas of exactly type SpriteSheet is cropped as one texture; any other atlas
            // goes to CropMulti, whose cast needs a MultSpriteSheet.
            if (sprite_base.Atlas.GetType() == typeof(SpriteSheet))
            {
                container.Crop(0, container.sprite_rectangles.Count, container.references[0].reference.Atlas.texture, alpha_threshold);
            }
            else
            {
                container.CropMulti(alpha_threshold);
            }

            // A panel is not written back, so it keeps its nine-part layout instead of the single
            // cropped rectangle that Add made of it.
            if (sprite_base.GetType() == typeof(SpriteDirectional) ||
                sprite_base.GetType() == typeof(SpriteDirectionalSliced) ||
                sprite_base.GetType() == typeof(SpriteDirectionalSlicedSmart))
            {
                SpriteDirectional sprite = (SpriteDirectional)sprite_base;
                sprite.Rectangle = container.sprite_rectangles.ToArray();
                sprite.Offset = container.sprite_offsets.ToArray();
            }
            else if (sprite_base.GetType() == typeof(SpriteSingle))
            {
                SpriteSingle sprite = (SpriteSingle)sprite_base;
                sprite.Rectangle = container.sprite_rectangles[0];
                sprite.Offset = container.sprite_offsets[0];
            }
        }

        /// <summary>
        /// Releases the source textures, then moves every added sprite onto the given atlas and
        /// copies its slice of atlas_rectangles and sprite_offsets back into it. Disposal looks
        /// only at the first reference's atlas. A SpriteSheet is disposed only once its copies
        /// count drops to zero, so a sheet shared by several holders stays alive until the last one
        /// converts.
        /// </summary>
        public void ConvertBack(TextureHolder atlas)
        {
            if (references[0].reference.Atlas.GetType() == typeof(MultSpriteSheet))
            {
                MultSpriteSheet container = (MultSpriteSheet)references[0].reference.Atlas;
                for (int i = 0; i < container.textures.Length; i++)
                {
                    container.textures[i].Dispose();
                }
            }
            else if (references[0].reference.Atlas.GetType() == typeof(SpriteSheet))
            {
                SpriteSheet container = (SpriteSheet)(references[0].reference.Atlas);
                container.copies -= 1;
                if (container.copies <= 0) references[0].reference.Atlas.texture.Dispose();
            }
            else references[0].reference.Atlas.texture.Dispose();

            for (int i = 0; i < references.Count; i++)
            {
                SpriteBase sprite = references[i].reference;
                sprite.Atlas = atlas;
                if (sprite.GetType() == typeof(SpriteDirectional) ||
                    sprite.GetType() == typeof(SpriteDirectionalSliced) ||
                    sprite.GetType() == typeof(SpriteDirectionalSlicedSmart))
                {
                    SpriteDirectional sprite_di = (SpriteDirectional)sprite;
                    // Copies count entries from this sprite's start into its existing arrays,
                    // which Add read the same number of entries from.
                    atlas_rectangles.CopyTo(references[i].start, sprite_di.Rectangle, 0, references[i].count);
                    sprite_offsets.CopyTo(references[i].start, sprite_di.Offset, 0, references[i].count);
                }
                else if (sprite.GetType() == typeof(SpritePanel))
                {
                    SpritePanel sprite_panel = (SpritePanel)sprite;
                    // A panel keeps its nine-part layout and is only moved, its first piece to the
                    // location of its own atlas rectangle.
                    sprite_panel.OffsetRectangles(atlas_rectangles[references[i].start].Location - sprite_rectangles[references[i].start].Location);
                }
                else if (sprite.GetType() == typeof(SpriteSingle))
                {
                    SpriteSingle sprite_sing = (SpriteSingle)sprite;
                    sprite_sing.Rectangle = atlas_rectangles[references[i].start];
                    sprite_sing.Offset = sprite_offsets[references[i].start];
                }
            }
        }
    }
}
