/*
 * Turns one float field of a source layer into integer biome ids in a target layer by scaling each
 * value. It then renumbers those ids through biome links parsed from the same definition. The
 * links are resolved in OnLoadEnd and applied only when at least one was given.
 */
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    internal class TerrainActionMergeToBiome : ITerrainAction
    {
        private enum Destination
        {
            Height = 0,
            Richness = 1
        }

        private string source;
        private string target;
        private Destination source_destination;
        private float min;
        private float max;
        private float factor;

        private BiomeLink[] links;

        public TerrainActionMergeToBiome(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            target = definition.GetString("target", "").Trim();
            source = definition.GetString("source", "").Trim();

            source_destination = (Destination)definition.GetEnum("source_destination", Destination.Height, typeof(Destination));

            // The bounds are read as integers even though they are stored as floats.
            min = definition.GetInt("min", 0);
            max = definition.GetInt("max", 1);
            factor = definition.GetFloat("factor", 255);

            links = TerrainActionLoad.GetLinks(definition);
        }

        public void OnLoadEnd(Data data)
        {
            for (int i = 0; i < links.Length; i++)
                links[i].OnLoadEnd(data);
        }

        public unsafe void Invoke(GenerationSettings settings)
        {
            TerrainData source = settings.GetData(this.source);
            TerrainData target = settings.GetData(this.target);

            // The target pointer walks biome_id with the same three-field stride as the float
            // pointer, so source cell i writes target cell i.
            fixed (float* s = &source.Items[0].richness)
            fixed (int* t = &target.Items[0].biome_id)
            {
                float* srcpos = s;
                int* tarpos = t;

                if (source_destination == Destination.Height) srcpos++;

                // Each value becomes (value - min) / max * factor, truncated toward zero: with the
                // defaults min 0, max 1 and factor 255, a value of 0.5 gives 127.
                for (int i = 0; i < source.Width; i++)
                {
                    for (int j = 0; j < source.Height; j++)
                    {
                        *tarpos = (int)((*srcpos - min) / max * factor);

                        srcpos += 3;
                        tarpos += 3;
                    }
                }
            }
            if (links.Length != 0)
                target.RemapBiomes(links);
        }
    }
}
