/*
 * Cuts every frame of a directional sprite into side-by-side vertical strips, so each strip can be
 * drawn with its own vertical shift. The first strip stays on this sprite and the rest go on
 * copies. slice_offsets holds each strip's horizontal centre and vertical shift per frame.
 * GenerateSlices derives these from the frame width and view direction; when copy_slice is set,
 * MatchReference instead lines the cuts up with the parent's sliced sprite.
 * GenerateSlicedDrawSprites then bundles each frame's strips into one composite, which
 * GetDrawSprite and Draw return. The reference must be cut, and all strips cut, before the
 * composites are built.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using System;
using System.Threading;

namespace Sweet_Transit.CustomGraphics
{
    public class SpriteDirectionalSliced : SpriteDirectional
    {
        /// <summary>
        /// Strips 1 to slice_amount - 1; strip 0 is this sprite itself, so the array holds one
        /// entry fewer than slice_amount.
        /// </summary>
        protected SpriteDirectional[] slices;
        /// <summary>
        /// One entry per frame and strip, at (Frames * direction + frame) * slice_amount + strip. X
        /// is the strip's centre relative to the frame centre, and Y is the shift subtracted from
        /// the strip's Offset.Y, both scaled by Downscale.
        /// </summary>
        internal Vector2[] slice_offsets;
        private bool slice_invert;
        private int slice_amount = 2;
        private DrawSpriteDirectionalSliced[] draw_sprites_sliced;
        private float slice_offset_bias = 1;
        /// <summary>
        /// The parent's sliced sprite when copy_slice is set, whose cuts and Y shifts
        /// MatchReference follows; null otherwise.
        /// </summary>
        private SpriteDirectionalSliced reference;

        public override int Width
        {
            get
            {
                // Strips sit side by side, so the width is the sum of all strip widths while the
                // height below is the tallest strip.
                int width = base.Width;
                for (int i = 0; i < slices.Length; i++)
                {
                    width += slices[i].Width;
                }
                return width;
            }
        }

        public override int Height
        {
            get
            {
                int height = base.Height;
                for (int i = 0; i < slices.Length; i++)
                {
                    height = Math.Max(height, slices[i].Height);
                }
                return height;
            }
        }
        
        public SpriteDirectionalSliced(SpriteLayer layer, STVisual.DefReader.DefValueArray definition, string stsi, Data data, SpriteEntity parent, int downscale = 0) : base(layer, definition, stsi, data, parent, downscale)
        {
            GetData(definition, parent);
        }

        public SpriteDirectionalSliced(SpriteLayer layer, STVisual.DefReader.DefValueArray definition, Data data, SpriteEntity parent, int downscale = 0) : base(layer, definition, data, true, downscale)
        {
            GetData(definition, parent);
        }

        /// <summary>
        /// Takes the settings from the definition or, with copy_slice, from the parent's sliced
        /// sprite, and sizes slice_offsets for every strip of every frame: 2 strips, 8 directions
        /// and 4 frames give 64 entries.
        /// </summary>
        private void GetData(STVisual.DefReader.DefValueArray definition, SpriteEntity parent)
        {
            Name += " sliced";
            if (definition.GetBool("copy_slice", false))
            {
                // Yields with Thread.Sleep(0) until the parent's Sprite is assigned, since the
                // settings below are read from it.
                while (parent.Sprite == null)
                {
                    Thread.Sleep(0);
                }
                reference = parent.Sprite.TryGetSliced();
                slice_amount = reference.slice_amount;
                slice_invert = reference.slice_invert;
                slice_offset_bias = reference.slice_offset_bias;
                slice_offsets = new Vector2[slice_amount * Directions * Frames];
            }
            else
            {
                slice_amount = definition.GetInt("slice", slice_amount);
                slice_invert = definition.GetBool("slice_invert_direction", slice_invert);
                slice_offset_bias = definition.GetFloat("slice_offset_bias", slice_offset_bias);
                slice_offsets = new Vector2[slice_amount * Directions * Frames];
            }
        }

        /// <summary>
        /// After the base sprite and the old strips reload, the parts are cut again and the draw
        /// sprites rebuilt, those of the strips before the composites that wrap them.
        /// </summary>
        internal override void ReloadStsi(string stsi, Data data)
        {
            // A reference-driven sprite gets a fresh array on every reload. Otherwise the array is
            // reallocated only when a reload changed Directions or Frames.
            if (reference != null || slice_offsets.Length != slice_amount * Directions * Frames)
            {
                slice_offsets = new Vector2[slice_amount * Directions * Frames];
            }
            base.ReloadStsi(stsi, data);
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].ReloadStsi(stsi, data);
            }

            GenerateParts();
            GenerateDrawSprites();
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].GenerateDrawSprites();
            }
            GenerateSlicedDrawSprites();
        }

        /// <summary>
        /// Parts are cut before the base and strip after-load steps run, and the composites come
        /// last because they take draw sprites from this sprite and every strip.
        /// </summary>
        protected override void DoRunAfterLoad()
        {
            GenerateParts();
            base.DoRunAfterLoad();
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].RunAfterLoad();
            }
            GenerateSlicedDrawSprites();
        }

        private void GenerateSlicedDrawSprites()
        {
            // One composite per frame in Rectangle order: entry i is frame i % Frames of direction
            // i / Frames. Slot 0 uses base.GetDrawSprite because this class's override returns the
            // composites themselves. The offset passed is the index of the frame's first
            // slice_offsets entry.
            draw_sprites_sliced = new DrawSpriteDirectionalSliced[Rectangle.Length];
            for (int i = 0; i < draw_sprites_sliced.Length; i++)
            {
                IDrawSpriteDirectional[] slice = new IDrawSpriteDirectional[slice_amount];
                slice[0] = base.GetDrawSprite(i % Frames, i / Frames);
                for (int j = 1; j < slice.Length; j++)
                {
                    slice[j] = slices[j - 1].GetDrawSprite(i % Frames, i / Frames);
                }
                int offset = GetOffset(i % Frames, i / Frames);
                draw_sprites_sliced[i] = new DrawSpriteDirectionalSliced(this, slice, offset);
            }
        }

        public override IDrawSpriteDirectional GetDrawSprite(int variation = 0, int direction = 0)
        {
            return draw_sprites_sliced[GetFrame(variation, direction)];
        }

        public override IDrawSpriteDirectional GetDrawSprite(int variation, int direction, int world_sprite_direction)
        {
            // Each step of world_sprite_direction adds a quarter of Total_directions: with 16
            // directions, world direction 1 adds 4.
            direction += (int)(world_sprite_direction / 4.0f * Total_directions);
            return draw_sprites_sliced[GetFrame(variation, direction)];
        }

        private void GenerateParts()
        {
            // MatchReference reads the reference's strips and offsets, so the reference is cut
            // first if it has not finished loading.
            if (reference != null && !reference.load_finish)
            {
                reference.RunAfterLoad();
            }
            // All copies are made before any part is cut below; each is then cut down to its own
            // part.
            slices = new SpriteDirectional[slice_amount - 1];
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i] = Copy();
            }

            if (reference != null)
            {
                MatchReference(0, slice_amount, slice_invert, slice_offsets, slice_offset_bias, reference);
            }
            else
            {
                GenerateSlices(this, 0, slice_amount, slice_invert, slice_offsets, slice_offset_bias);
            }
            for (int i = 0; i < slices.Length; i++)
            {
                if (reference != null)
                {
                    MatchReference(i + 1, slice_amount, slice_invert, slice_offsets, slice_offset_bias, reference);
                }
                else
                {
                    GenerateSlices(slices[i], i + 1, slice_amount, slice_invert, slice_offsets, slice_offset_bias);
                }
            }
        }

        /// <summary>
        /// Cuts one part out of each frame: the width is split by count, with the last part taking
        /// the remainder. For width 101 and count 2, part 0 covers columns 0 to 49 with X = (0 + 25
        /// - 50.5) * Downscale = -25.5 * Downscale, and part 1 covers columns 50 to 100 with X = 25
        /// * Downscale. Y is proportional to the distance between the part's centre and the frame
        /// centre, and its sign depends on direction, flipping and invert.
        /// </summary>
        private static void GenerateSlices(SpriteDirectional sprite, int part, int count, bool invert, Vector2[] slice_offsets, float offset_bias)
        {
            // For the 8+ direction case, directions from keep_first to keep_last keep the Y sign
            // and the others flip it. With 16 directions, keep_first = 2 and keep_last = 10.
            int keep_first = sprite.Directions / 8;
            int keep_last = (int)(sprite.Directions / 8.0f * 5);
            float rotation_speed = 360.0f / sprite.Directions;
            for (int direction = 0; direction < sprite.Directions; direction++)
            {
                for (int frame = 0; frame < sprite.Frames; frame++)
                {
                    int id = sprite.Frames * direction + frame;
                    int offset_id = id * count + part;
                    bool invert_offset = invert;
                    int width = (sprite.Rectangle[id].Width / count);
                    int shift = width * part;
                    if (part == count - 1)
                    {
                        width = sprite.Rectangle[id].Width - shift;
                    }
                    slice_offsets[offset_id].X = (shift + width / 2.0f - sprite.Rectangle[id].Width / 2.0f) * sprite.Downscale;
                    // A flipped frame mirrors X and also reverses the Y sign choice below.
                    if (sprite.Flip_x != null && sprite.Flip_x[id])
                    {
                        invert_offset = !invert_offset;
                        slice_offsets[offset_id].X = -slice_offsets[offset_id].X;
                    }
                    // With four or fewer directions the slope is a fixed 0.707, and its sign
                    // alternates between even and odd directions.
                    if (sprite.Directions <= 4)
                    {
                        slice_offsets[offset_id].Y = (invert_offset ? 0.707f : -0.707f) * (sprite.Rectangle[id].Width / 2.0f - shift - width / 2.0f) * sprite.Downscale;
                        if (direction % 2 == 0)
                        {
                            slice_offsets[offset_id].Y = -slice_offsets[offset_id].Y;
                        }
                    }
                    else
                    {
                        // With more directions the slope is the sine of the view angle plus 45
                        // degrees: with 8 directions, direction 1 gives sin 90° = 1.
                        double sin = Math.Sin(MathHelper.ToRadians(rotation_speed * direction + 45));
                        slice_offsets[offset_id].Y = (invert_offset ? (float)sin : -(float)sin) * (sprite.Rectangle[id].Width / 2.0f - shift - width / 2.0f) * sprite.Downscale;
                        if (direction < keep_first || direction > keep_last)
                        {
                            slice_offsets[offset_id].Y = -slice_offsets[offset_id].Y;
                        }
                    }
                    slice_offsets[offset_id].Y *= offset_bias;
                    sprite.Offset[id].Y -= slice_offsets[offset_id].Y;
                    // The part's rectangle shrinks to its own columns after its Offset.Y has taken
                    // the shift.
                    sprite.Rectangle[id].X += shift;
                    sprite.Rectangle[id].Width = width;
                }
            }
        }

        /// <summary>
        /// Cuts a part so its edges line up with the same part of the reference sprite, which may
        /// use a different Downscale or half as many frames. The left edge snaps to the previous
        /// part's right edge, so no gap opens between parts. The right edge goes to the reference's
        /// cut, mapped into this sprite's columns. The Y shift is copied from the reference and
        /// rescaled.
        /// </summary>
        private void MatchReference(int part, int count, bool invert, Vector2[] slice_offsets, float offset_bias, SpriteDirectionalSliced reference)
        {
            SpriteDirectional current = part == 0 ? this : slices[part - 1];
            SpriteDirectional previous = part switch
            {
                0 => null,
                1 => this,
                _ => slices[part - 2],
            };
            SpriteDirectional reference_current = part == 0 ? reference : reference.slices[part - 1];
            for (int direction = 0; direction < current.Directions; direction++)
            {
                for (int frame = 0; frame < current.Frames; frame++)
                {
                    int id = current.Frames * direction + frame;
                    int offset_id = id * count + part;

                    // If this sprite has twice the reference's frames, frames 2k and 2k+1 both
                    // read reference frame k.
                    int id_reference = reference_current.Frames * direction + (current.Frames == reference_current.Frames * 2 ? frame / 2 : frame);
                    int offset_id_reference = id_reference * count + part;

                    // Left edges of the part here and in the reference, in world units; map is
                    // their difference in source pixels and translates reference columns into this
                    // sprite's columns.
                    float offset = current.Offset[id].X + slice_offsets[offset_id].X - (float)Downscale * current.Rectangle[id].Width / 2.0f;
                    float offset_reference = reference_current.Offset[id_reference].X + reference.slice_offsets[offset_id_reference].X - (float)reference.Downscale * reference_current.Rectangle[id_reference].Width / 2.0f;

                    float map = offset / Downscale - offset_reference / reference.Downscale;

                    int part_position = current.Rectangle[id].X;
                    int part_width = current.Rectangle[id].Width;
                    float ratio = (float)reference.Downscale / Downscale;


                    // Moving an edge by d columns moves the strip's centre by d / 2, hence the
                    // halved corrections here and below.
                    if (part > 0)
                    {
                        int part_right = current.Rectangle[id].Right;
                        slice_offsets[offset_id].X -= (part_position - previous.Rectangle[id].Right) / 2.0f * Downscale;
                        part_position = previous.Rectangle[id].Right;
                        slice_offsets[offset_id].X += (part_right - current.Rectangle[id].Right) / 2.0f * Downscale;
                        part_width = part_right - part_position;

                        if (current.Flip_x != null && current.Flip_x[id])
                        {
                            slice_offsets[offset_id].X = -slice_offsets[offset_id].X;
                        }
                    }

                    if (part < count - 1)
                    {
                        // The cut moves two columns one way or the other, depending on which of
                        // the two neighbouring reference parts has the larger Y shift.
                        int bias = reference.slice_offsets[offset_id_reference].Y >= reference.slice_offsets[offset_id_reference + 1].Y ? 2 : -2;
                        if (current.Flip_x != null && current.Flip_x[id])
                        {
                            bias += (int)((reference_current.Rectangle[id_reference].Right - reference.slices[count - 2].Rectangle[id_reference].X) * ratio - map + current.Rectangle[id].X);
                            slice_offsets[offset_id].X -= (bias - current.Rectangle[id].Right) / 2.0f * Downscale;
                            part_width = bias - current.Rectangle[id].X;
                        }
                        else
                        {
                            bias += (int)((reference_current.Rectangle[id_reference].Right - reference.Rectangle[id_reference].X) * ratio - map + Rectangle[id].X);
                            slice_offsets[offset_id].X += (bias - current.Rectangle[id].Right) / 2.0f * Downscale;
                            part_width = bias - current.Rectangle[id].X;
                        }
                    }

                    // Shifts are in Downscale units, so the reference's value is divided by its
                    // Downscale and multiplied by this one.
                    slice_offsets[offset_id].Y = reference.slice_offsets[offset_id_reference].Y / reference.Downscale * Downscale;
                    current.Offset[id].Y -= slice_offsets[offset_id].Y;
                    current.Rectangle[id].X = part_position;
                    current.Rectangle[id].Width = part_width;
                }
            }
        }

        /// <summary>
        /// Index of the frame's first slice_offsets entry; both inputs wrap. With Frames 4,
        /// Directions 8 and 2 strips, frame 1 of direction 3 gives (1 + 12) * 2 = 26, so its strips
        /// use entries 26 and 27.
        /// </summary>
        internal int GetOffset(int frame, int direction)
        { 
            return (frame % Frames + direction % Directions * Frames) * slice_amount;
        }

        public override void Draw(STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom, int world_sprite_direction)
        {
            // The direction is adjusted as in GetDrawSprite, and the frame's composite then draws
            // every strip.
            direction += (int)(world_sprite_direction / 4.0f * Total_directions);
            draw_sprites_sliced[GetFrame(frame, direction)].Draw(layer, center, color, zoom);
        }
    }
}
