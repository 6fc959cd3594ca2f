/*
 * Turns each child node of an action list into a terrain action chosen by the node's name, keeping
 * the children's order. Order can matter, since actions such as merge read layers that other
 * actions store. The same property list is passed to every action, so tunable values from all of
 * them gather in one place.
 */
using STVisual.DefReader;
using Sweet_Transit.GameData;
using STVisual.Utility;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    public static class TerrainActionUtilityk
    {
        public static ITerrainAction[] LoadArray(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            ITerrainAction[] items = new ITerrainAction[definition.Children.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = Load(definition.Children[i], data, properties);
            return items;
        }

        public static ITerrainAction Load(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            switch (definition.Name)
            {
                case "load": return new TerrainActionLoad(definition, data, properties);
                case "create": return new TerrainActionCreate(definition, data, properties);
                case "noise": return new TerrainActionNoise(definition, data, properties);
                case "merge": return new TerrainActionMerge(definition, data, properties);
                case "merge_biome": return new TerrainActionMergeToBiome(definition, data, properties);
                case "biome": return new TerrainActionBiome(definition, data, properties);
                // An unrecognized name yields a null entry in the returned array instead of an
                // error.
                default: return null;
            }
        }
    }
}
