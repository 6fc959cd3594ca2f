/*
 * Assigns a biome to each cell of a target layer. It compares the height and richness of the
 * matching source cell with a list of thresholds from the Biomes child and writes the chosen
 * biome's Threshold_id into the target cell.
 */
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public class TerrainActionBiome : ITerrainAction
    {
        private struct BiomeData
        {
            public EntityReference<BiomeEntity> link;
            public float height;
            public float richness;

            public BiomeData(DefValueArray definition)
            {
                link = new EntityReference<BiomeEntity>(definition.Name);
                height = definition.GetFloat("height", 0);
                richness = definition.GetFloat("richness", 0);
            }
        }

        private string source;
        private string target;

        private BiomeData[] data;

        public TerrainActionBiome(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            target = definition.GetString("target", "").Trim();
            source = definition.GetString("source", "").Trim();

            GetData(definition.GetChild("Biomes"));
        }

        public void OnLoadEnd(Data data)
        {
            for (int i = 0; i < this.data.Length; i++)
                this.data[i].link.Get(data);
        }

        public void Invoke(GenerationSettings settings)
        {
            // An empty threshold list leaves the target untouched.
            if (data.Length == 0) return;
            TerrainData source = settings.GetData(this.source);
            TerrainData target = settings.GetData(this.target);
            // Cells are paired by index, so the source needs at least as many cells as the target,
            // and both layers must already have been stored by earlier actions.
            for (int i = 0; i < target.Items.Length; i++)
            {
                // Entry 0 is the fallback; the scan keeps the last later entry whose values the
                // cell strictly exceeds on both height and richness. With entries (0,0), (0.2,0.1)
                // and (0.6,0.3) as height and richness, a cell at height 0.7 and richness 0.2
                // passes entry 1 but fails entry 2 on richness, so it gets entry 1.
                int best_height = 0;
                for (int j = 1; j < data.Length; j++)
                    if(source.Items[i].richness > data[j].richness && source.Items[i].height > data[j].height)
                        best_height = j;
                target.Items[i].biome_id = data[best_height].link.Entity.Threshold_id;
            }
        }

        private void GetData(DefValueArray definition)
        {
            if (definition == null || definition.Children.Count == 0)
            {
                data = new BiomeData[0];
                return;
            }
            data = new BiomeData[definition.Children.Count];
            for (int i = 0; i < data.Length; i++)
                data[i] = new BiomeData(definition.Children[i]);
        }
    }
}
