/*
 * Cuts every frame of a directional sprite into side-by-side strips at pixel positions read from
 * the definition, and gives each strip its own sort offset. Loading reads the cut positions and
 * per-direction sort offsets, and SliceTrain can reshape the offsets by direction. After load,
 * GenerateSlices copies the sprite once per strip and cuts each copy's rectangles. It then
 * recentres each copy's offsets and bundles each frame's strips into a composite draw sprite.
 * GetDynamicDrawSprite repeats the cutting for a single frame whose rectangle is known only at
 * that call.
 */
using Microsoft.Xna.Framework;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.CustomGraphics
{
    public class SpriteDirectionalSlicedSmart : SpriteDirectional
    {
        private SpriteDirectional[] slices;
        /// <summary>
        /// Cut positions relative to the sprite's origin, with slice_frames cuts in each of
        /// slice_directions groups: 6 values in 2 groups give 3 cuts and 4 strips.
        /// </summary>
        private int[] slice_positions;
        private int slice_directions;
        private int slice_frames;
        /// <summary>
        /// Number of columns each cut moves toward the strip with the lower sort offset.
        /// </summary>
        private int slice_position_shift;
        /// <summary>
        /// Sort offset per strip, in blocks of slices.Length entries per direction; it is read
        /// cyclically, so a single entry applies to every strip.
        /// </summary>
        private float[] sort_offsets;
        private DrawSpriteDirectionalSlicedSmart[] draw_sprites;

        public SpriteDirectionalSlicedSmart(SpriteLayer layer, STVisual.DefReader.DefValueArray definition, string stsi, Data data, int downscale = 0) : base(layer, definition, stsi, data, null, downscale)
        {
            Load(definition);
        }

        public SpriteDirectionalSlicedSmart(SpriteLayer layer, STVisual.DefReader.DefValueArray definition, Data data, int downscale = 0) : base(layer, definition, data, true, downscale)
        {
            Load(definition);
        }

        private void Load(STVisual.DefReader.DefValueArray definition)
        {
            Name += " smart sliced";
            slice_positions = definition.GetIntArray("slice_positions", null);
            slice_directions = definition.GetInt("slice_positions_directions", 1);
            slice_position_shift = definition.GetInt("slice_position_shift", 0);
            // slice_positions is required here; its length divided by the group count gives the
            // cuts per group, and the strips number one more.
            slice_frames = slice_positions.Length / slice_directions;
            LoadOffsets(definition);

            if (definition.GetBool("slice_train", false))
            {
                SliceTrain();
            }
            // Dummy-layer sprites get their strip copies now, because SetAtlas and
            // GetDynamicDrawSprite index slices; for other layers GenerateSlices creates them
            // after load.
            if (Layer == SpriteLayer.DynamicSpriteDummy)
            {
                slices = new SpriteDirectional[slice_frames + 1];
                for (int i = 0; i < slices.Length; i++)
                {
                    slices[i] = Copy();
                }
            }
        }

        /// <summary>
        /// Without slice_sort_offsets every strip gets sort offset 0. Given values are multiplied
        /// by 64. The direction count must be 1 or a multiple of 4; any other value throws.
        /// </summary>
        private void LoadOffsets(STVisual.DefReader.DefValueArray definition)
        {
            float[] offsets = definition.GetFloatArray("slice_sort_offsets", null);
            if (offsets == null)
            {
                sort_offsets = new float[1];
                return;
            }
            for (int i = 0; i < offsets.Length; i++)
            {
                offsets[i] *= 64;
            }
            int offset_directions = definition.GetInt("slice_sort_offset_directions", 1);
            if (offset_directions == 1)
            {
                LoadOffsets(offsets, 1);
                return;
            }
            if (offset_directions == 4)
            {
                LoadOffsets(offsets, 4);
                return;
            }
            if (offset_directions % 4 != 0)
            {
                throw new Exception("slice_sort_offset_directions must be divisible by 4.");
            }
            LoadOffsets(offsets, offset_directions);
        }

        /// <summary>
        /// An array of exactly strips * directions entries is kept as is; otherwise its values
        /// repeat until they fill that size. With 3 strips and 4 directions, 3 values become 12.
        /// </summary>
        private void LoadOffsets(float[] offsets, int directions)
        {
            if (offsets.Length == (slice_frames + 1) * directions)
            {
                sort_offsets = offsets;
            }
            else
            {
                sort_offsets = new float[(slice_frames + 1) * directions];
                for (int i = 0; i < sort_offsets.Length; i++)
                {
                    sort_offsets[i] = offsets[i % offsets.Length];
                }
            }
        }

        /// <summary>
        /// Rebuilds the offsets for every direction by scaling the loaded strip offsets by sin((i /
        /// Total_directions * 4 + 0.5) * π). With 16 directions the factor is 1 at direction 0, 0
        /// at 2, -1 at 4 and 1 again at 8, so the signs flip every quarter of the range.
        /// </summary>
        private void SliceTrain()
        {
            int directions = slice_frames + 1;
            float[] offsets = new float[directions * Total_directions];
            for (int i = 0; i < Total_directions; i++)
            {
                double bias = Math.Sin(((float)i / Total_directions * 4.0f + 0.5) * Math.PI);
                for (int j = 0; j < directions; j++)
                {
                    offsets[i * directions + j] = sort_offsets[j % sort_offsets.Length] * (float)bias;
                }
            }
            sort_offsets = offsets;
        }

        public override IDrawSpriteDirectional GetDrawSprite(int variation = 0, int direction = 0)
        {
            return draw_sprites[GetFrame(variation, direction)];
        }

        public override IDrawSpriteDirectional GetDrawSprite(int variation, int direction, int world_sprite_direction)
        {
            direction += (int)(world_sprite_direction / 4.0f * Total_directions);
            return draw_sprites[GetFrame(variation, direction)];
        }

        /// <summary>
        /// frame indexes the composites directly, with no direction adjustment or wrapping.
        /// </summary>
        public override IDrawSpriteDirectional GetDrawSprite(int frame)
        {
            return draw_sprites[frame];
        }

        protected override void DoRunAfterLoad()
        {
            // Strips are cut only after the base after-load step, since they are copies of this
            // sprite and read its Rectangle and Offset.
            base.DoRunAfterLoad();
            GenerateSlices();
        }

        private void GenerateSlices()
        {
            slices = new SpriteDirectional[slice_frames + 1];
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i] = Copy();
            }
            for (int i = 0; i < Rectangle.Length; i++)
            {
                GetSlice(i); 
            }

            GenerateDrawSprites();
        }

        /// <summary>
        /// Cuts every strip for one frame. shift turns a cut position relative to the origin into a
        /// frame column: Width / 2 - Offset.X / Downscale. With width 100, Offset.X 0, Downscale 1
        /// and a cut at -10, the cut falls at column 40.
        /// </summary>
        private void GetSlice(int id)
        {
            int shift = -(int)(Offset[id].X / Downscale - Rectangle[id].Width / 2.0f);
            for (int i = 0; i < slices.Length; i++)
            {
                float offset = GetSortOffset(id, i);

                if (i == 0)
                {
                    // At each cut, the strip with the larger sort offset gains
                    // slice_position_shift columns and its neighbour loses them. Both neighbours
                    // make the same comparison from opposite sides, so they agree on the shared
                    // cut.
                    int position = GetSlice(0, id / slice_frames);
                    if (offset > GetSortOffset(id, i + 1))
                    {
                        position += slice_position_shift;
                    }
                    else
                    {
                        position -= slice_position_shift;
                    }
                    GetFirstSlice(i, id, shift + position / Downscale);
                }
                else if (i == slices.Length - 1)
                {
                    int position = GetSlice(i - 1, id / slice_frames);
                    if (offset < GetSortOffset(id, i - 1))
                    {
                        position += slice_position_shift;
                    }
                    else
                    {
                        position -= slice_position_shift;
                    }
                    GetLastSlice(i, id, shift + position / Downscale);
                }
                else
                {
                    int position_a = GetSlice(i - 1, id / slice_frames);
                    int position_b = GetSlice(i, id / slice_frames);
                    if (offset > GetSortOffset(id, i + 1))
                    {
                        position_b += slice_position_shift;
                    }
                    else
                    {
                        position_b -= slice_position_shift;
                    }
                    if (offset < GetSortOffset(id, i - 1))
                    {
                        position_a += slice_position_shift;
                    }
                    else
                    {
                        position_a -= slice_position_shift;
                    }
                    GetMiddleSlice(i, id, shift + position_a / Downscale, shift + position_b / Downscale);
                }
                // Each strip's offset is recentred once its rectangle is set.
                GetOffset(i, id);
            }
        }

        /// <summary>
        /// On flipped frames the strip order is mirrored, so strip i reads the offset of strip
        /// Length - 1 - i. The block comes from the frame's direction, id / Frames, and the index
        /// wraps over sort_offsets.
        /// </summary>
        private float GetSortOffset(int frame, int slice)
        {
            if (Fliped_x(frame)) 
            {
                slice = slices.Length - slice - 1;
            }
            return sort_offsets[(frame / Frames * slices.Length + slice) % sort_offsets.Length];
        }

        private int GetSlice(int frame, int direction)
        {
            return slice_positions[frame + slice_frames * (direction % slice_directions)];
        }

        /// <summary>
        /// Keeps the columns left of position: none if position is 0 or less, and the whole frame
        /// if it passes the width.
        /// </summary>
        private void GetFirstSlice(int slice, int id, int position)
        {
            if (position <= 0)
            {
                slices[slice].Rectangle[id] = new Rectangle();
                return;
            }
            if (position > Rectangle[id].Width)
            {
                slices[slice].Rectangle[id] = new Rectangle(Rectangle[id].X, Rectangle[id].Y, Rectangle[id].Width, Rectangle[id].Height);
                return;
            }
            slices[slice].Rectangle[id] = new Rectangle(Rectangle[id].X, Rectangle[id].Y, position, Rectangle[id].Height);
        }

        /// <summary>
        /// Clamps both cuts into the frame and keeps the columns between them; crossed or equal
        /// cuts give an empty rectangle.
        /// </summary>
        private void GetMiddleSlice(int slice, int id, int position_a, int position_b)
        {
            if (position_a < 0)
            {
                position_a = 0;
            }
            if (position_b > Rectangle[id].Width)
            {
                position_b = Rectangle[id].Width;
            }
            if (position_a >= position_b)
            {
                slices[slice].Rectangle[id] = new Rectangle();
                return;
            }
            slices[slice].Rectangle[id] = new Rectangle(Rectangle[id].X + position_a, Rectangle[id].Y, position_b - position_a, Rectangle[id].Height);
        }

        /// <summary>
        /// Keeps the columns from position to the right edge: none if position reaches the width,
        /// and the whole frame if it is negative.
        /// </summary>
        private void GetLastSlice(int slice, int id, int position)
        {
            if (Rectangle[id].Width <= position)
            {
                slices[slice].Rectangle[id] = new Rectangle();
                return;
            }
            if (position < 0)
            {
                slices[slice].Rectangle[id] = new Rectangle(Rectangle[id].X, Rectangle[id].Y, Rectangle[id].Width, Rectangle[id].Height);
                return;
            }
            slices[slice].Rectangle[id] = new Rectangle(Rectangle[id].X + position, Rectangle[id].Y, Rectangle[id].Width - position, Rectangle[id].Height);
        }
        
        /// <summary>
        /// Moves the strip's X offset to its own centre: half the columns trimmed on the left are
        /// added and half those trimmed on the right are subtracted, times Downscale. A strip
        /// covering columns 40 to 99 of a 100-wide frame moves by +20 * Downscale.
        /// </summary>
        private void GetOffset(int slice, int id)
        {
            float position = Offset[id].X + (slices[slice].Rectangle[id].X - Rectangle[id].X) / 2.0f * Downscale;
            position -= (Rectangle[id].Right - slices[slice].Rectangle[id].Right) / 2.0f * Downscale;
            slices[slice].Offset[id] = new Vector2(position, Offset[id].Y);
        }

        /// <summary>
        /// Builds one composite per frame from each strip's draw sprite. Each strip gets a vector
        /// whose X lies midway between its bounds, taken from the frame edges or the configured cut
        /// positions. Its Y is the strip's sort offset. On flipped frames the vector list is
        /// reversed so it follows the mirrored strips.
        /// </summary>
        private void GenerateDrawSprites()
        {
            base.GenerateDrawSprites();
            draw_sprites = new DrawSpriteDirectionalSlicedSmart[Rectangle.Length];
            // The strips' own draw sprites must exist before the composites pick them up below.
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].GenerateDrawSprites();
            }

            for (int j = 0; j < draw_sprites.Length; j++)
            {
                IDrawSpriteDirectional[] slices_draw = new IDrawSpriteDirectional[slices.Length];
                for (int i = 0; i < slices_draw.Length; i++)
                {
                    slices_draw[i] = slices[i].GetDrawSprite(j % Frames, j / Frames);
                }

                Vector2[] offsets = new Vector2[slices.Length];
                for (int i = 0; i < slices.Length; i++)
                {
                    float offset_a = Offset[j].X + (i == 0 ? -Rectangle[j].Width / 2.0f * Downscale : GetSlice(i - 1, j / slice_frames));
                    float offset_b = Offset[j].X + (i == slices.Length - 1 ? Rectangle[j].Width / 2.0f * Downscale : GetSlice(i, j / slice_frames));
                    offsets[i] = new Vector2((offset_b - offset_a) / 2.0f + offset_a, sort_offsets[(j / Frames * slices.Length + i) % sort_offsets.Length]);
                }

                if (Fliped_x(j))
                {
                    Vector2[] offset_mirror = new Vector2[offsets.Length];
                    for (int i = 0; i < offset_mirror.Length; i++)
                    {
                        offset_mirror[i] = offsets[offsets.Length - 1 - i];
                    }
                    offsets = offset_mirror;
                }

                draw_sprites[j] = new DrawSpriteDirectionalSlicedSmart(slices_draw, offsets);
            }
        }

        public override void SetAtlas(TextureHolder atlas, STMG.Drawing.DrawTexture texture)
        {
            // The strips draw from the same atlas texture as this sprite.
            base.SetAtlas(atlas, texture);
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].SetAtlas(atlas, texture);
            }
        }

        public override IDrawSpriteDirectional GetDynamicDrawSprite(StsiLink link, int frame)
        {
            // For a dynamic frame, each strip's rectangle is reset to the new full frame before
            // GetSlice cuts it. The composite is then built the same way as in
            // GenerateDrawSprites.
            base.GetDynamicDrawSprite(link, frame);
            for (int i = 0; i < slices.Length; i++)
            {
                slices[i].Rectangle[frame] = Rectangle[frame];
            }
            GetSlice(frame);

            IDrawSpriteDirectional[] slices_draw = new IDrawSpriteDirectional[slices.Length];
            for (int i = 0; i < slices_draw.Length; i++)
            {
                slices_draw[i] = slices[i].GenerateDrawSprite(frame);
            }

            Vector2[] offsets = new Vector2[slices.Length];
            for (int i = 0; i < slices.Length; i++)
            {
                float offset_a = Offset[frame].X + (i == 0 ? -Rectangle[frame].Width / 2.0f * Downscale : GetSlice(i - 1, frame / slice_frames));
                float offset_b = Offset[frame].X + (i == slices.Length - 1 ? Rectangle[frame].Width / 2.0f * Downscale : GetSlice(i, frame / slice_frames));
                offsets[i] = new Vector2((offset_b - offset_a) / 2.0f + offset_a, sort_offsets[(frame / Frames * slices.Length + i) % sort_offsets.Length]);
            }

            if (Fliped_x(frame))
            {
                Vector2[] offset_mirror = new Vector2[offsets.Length];
                for (int i = 0; i < offset_mirror.Length; i++)
                {
                    offset_mirror[i] = offsets[offsets.Length - 1 - i];
                }
                offsets = offset_mirror;
            }
            return new DrawSpriteDirectionalSlicedSmart(slices_draw, offsets);
        }

        public override void Draw(STMG.Drawing.DrawBatchLayer<Microsoft.Xna.Framework.Graphics.VertexPositionColorTexture, STMG.Drawing.DrawTexture> layer, int frame, int direction, Vector2 center, Color color, float zoom = 1, int world_sprite_direction = 0)
        {
            // Each step of world_sprite_direction adds a quarter of Total_directions before the
            // composite is drawn.
            direction += (int)(world_sprite_direction / 4.0f * Total_directions);
            draw_sprites[GetFrame(frame, direction)].Draw(layer, center, color, zoom);
        }
    }
}
