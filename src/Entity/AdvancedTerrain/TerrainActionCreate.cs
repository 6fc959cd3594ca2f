/*
 * Stores a blank layer sized to the settings under the configured name, replacing any layer
 * already stored under that name; it has nothing to resolve at load end.
 */
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    internal class TerrainActionCreate : ITerrainAction
    {
        private string name;

        public TerrainActionCreate(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            name = definition.GetString("name", "").Trim();
        }

        public void OnLoadEnd(Data data)
        {

        }

        public void Invoke(GenerationSettings settings)
        {
            settings.SetData(new TerrainData(name, settings.Width, settings.Height));
        }
    }
}
