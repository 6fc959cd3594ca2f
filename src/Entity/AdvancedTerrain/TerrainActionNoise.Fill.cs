using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public partial class TerrainActionNoise
    {
        /// <summary>
        /// Fills cells [start, end) of the destination value with noise * result_factor +
        /// result_offset; cells are laid out row by row.
        /// </summary>
        private void PerlinNoise(GenerationSettings settings, TerrainData data, int start, int end)
        {
            TerrainData.Item[] items = data.Items;
            uint seed = settings.Seed + seed_offset;
            for (int i = start; i < end; i++)
            {
                int x = i % data.Width;
                int y = i / data.Width;
                float value = NoiseGenerator.PerlinNoise(seed, position_offset.X + x, position_offset.Y + y, size, power) * result_factor + result_offset;
                if (destination == Destination.Height)
                    items[i].height = value;
                else
                    items[i].richness = value;
            }
        }

        /// <summary>
        /// Keeps the destination value within 0..1.
        /// </summary>
        private void Clamp(TerrainData data)
        {
            TerrainData.Item[] items = data.Items;
            for (int i = 0; i < items.Length; i++)
            {
                if (destination == Destination.Height)
                    items[i].height = Math.Clamp(items[i].height, 0f, 1f);
                else
                    items[i].richness = Math.Clamp(items[i].richness, 0f, 1f);
            }
        }
    }
}
