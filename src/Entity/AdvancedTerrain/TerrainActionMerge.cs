/*
 * Combines one field of a source layer into one field of a target layer, cell by cell, using a
 * blend mode and a strength factor read from the definition. Invoke picks one of six blend
 * routines. Each routine pins both item arrays and walks them with raw pointers in the same way.
 */
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    internal class TerrainActionMerge : ITerrainAction
    {
        /// <summary>
        /// Selects which float of each item is read or written: Richness is the item's first field
        /// and Height is the one right after it.
        /// </summary>
        private enum Destination
        {
            Height = 0,
            Richness = 1
        }

        private enum Blend
        {
            Normal = 0,
            Add = 1,
            Multiply = 2,
            Subtract = 3,
            Lighter = 4,
            Darker = 5
        }

        private string source;
        private string target;
        private Destination source_destination;
        private Destination target_destination;
        private Blend blend;
        private float factor;

        public TerrainActionMerge(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            target = definition.GetString("target", "").Trim();
            source = definition.GetString("source", "").Trim();

            source_destination = (Destination)definition.GetEnum("source_destination", Destination.Height, typeof(Destination));
            target_destination = (Destination)definition.GetEnum("target_destination", Destination.Height, typeof(Destination));
            this.blend = (Blend)definition.GetEnum("blend", Blend.Normal, typeof(Blend));
            // The lambda assigns this instance's field, so later changes from the property group
            // take effect on the next Invoke.
            factor = CustomProperty.Get(definition, "factor", 1, properties, (float value) => factor = value);
        }

        public void OnLoadEnd(Data data)
        {

        }

        public void Invoke(GenerationSettings settings)
        {
            TerrainData source = settings.GetData(this.source);
            TerrainData target = settings.GetData(this.target);

            // Blend values outside the six listed cases fall through the switch and leave the
            // target unchanged.
            switch (blend)
            {
                case Blend.Normal:
                    BlendNormal(settings, source, target);
                    break;
                case Blend.Add:
                    BlendAdd(settings, source, target);
                    break;
                case Blend.Multiply:
                    BlendMultiply(settings, source, target);
                    break;
                case Blend.Subtract:
                    BlendSubtract(settings, source, target);
                    break;
                case Blend.Lighter:
                    BlendLighter(settings, source, target);
                    break;
                case Blend.Darker:
                    BlendDarker(settings, source, target);
                    break;
            }
        }

        private unsafe void BlendNormal(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            // Both pointers start at the first item's richness and step three floats per cell.
            // This relies on each item being three 4-byte fields, with height directly after
            // richness, so one extra step selects height.
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                // Normal is a linear mix: with factor 0.5, target 0.4 and source 0.8, the result
                // is 0.4*0.5 + 0.8*0.5 = 0.6. A factor of 1 copies the source and a factor of 0
                // keeps the target.
                float inverse = 1 - factor;
                // The loop count comes from the source's width and height, so the target must hold
                // at least that many cells; cells are paired only by index.
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        *tarpos = *tarpos * inverse + *srcpos * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
        private unsafe void BlendAdd(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                // Add scales the source by the factor: target 0.4, source 0.8 and factor 0.5 give
                // 0.4 + 0.4 = 0.8, and nothing clamps the sum.
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        *tarpos = *tarpos + *srcpos * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
        private unsafe void BlendMultiply(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                // The target loses the share (1 - source) of itself, scaled by the factor: target
                // 0.4, source 0.8 and factor 0.5 give 0.4 - 0.4*0.2*0.5 = 0.36, and factor 1 gives
                // the plain product 0.32.
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        *tarpos = *tarpos - *tarpos * (1 - *srcpos) * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
        private unsafe void BlendSubtract(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                // Subtract removes the scaled source: target 0.4, source 0.8 and factor 0.5 give
                // 0.0, and larger source values push the result below zero.
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        *tarpos = *tarpos - *srcpos * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
        private unsafe void BlendLighter(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                float inverse = 1 - factor;
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        // The larger of the two values is mixed in by the factor: target 0.4,
                        // source 0.8 and factor 0.5 give 0.4*0.5 + 0.8*0.5 = 0.6, while a target
                        // already above the source keeps its value.
                        float new_value = *tarpos > *srcpos ? *tarpos : *srcpos;
                        *tarpos = *tarpos * inverse + new_value * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
        private unsafe void BlendDarker(GenerationSettings settings, TerrainData source, TerrainData target)
        {
            fixed (float* s = &source.Items[0].richness, t = &target.Items[0].richness)
            {
                float* srcpos = s;
                float* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;
                if (target_destination == Destination.Height) tarpos++;

                float inverse = 1 - factor;
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        // The smaller value is mixed in instead: target 0.4 with source 0.8 stays
                        // 0.4 at any factor, while source 0.2 with factor 0.5 gives 0.4*0.5 +
                        // 0.2*0.5 = 0.3.
                        float new_value = *tarpos < *srcpos ? *tarpos : *srcpos;
                        *tarpos = *tarpos * inverse + new_value * factor;

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
        }
    }
}
