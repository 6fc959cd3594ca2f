/*
 * Holds the seed and map size for one generation run, plus the named terrain layers that actions
 * store and read. Layers are found by a linear name search, and each name maps to at most one
 * layer.
 */
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    /// <summary>
    /// Contains parameters required for terrain generation.
    /// </summary>
    public class GenerationSettings
    {
        public uint Seed { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        private GrowArray<TerrainData> data;

        public GenerationSettings(uint seed, int width, int height)
        {
            Seed = seed;
            Width = width;
            Height = height;
            data = new GrowArray<TerrainData>(8);
        }

        public void SetData(TerrainData data)
        {
            for (int i = 0; i < this.data.Count; i++)
                if (this.data[i].Name == data.Name)
                {
                    // Storing a layer under an existing name replaces it in place instead of
                    // adding a duplicate.
                    this.data[i] = data;
                    return;
                }

            this.data.Add(data);
        }

        public TerrainData GetData(string name)
        {
            for (int i = 0; i < data.Count; i++)
                if (data[i].Name == name)
                    return data[i];
            // Callers get null when no earlier action stored this name.
            return null;
        }
    }
}
