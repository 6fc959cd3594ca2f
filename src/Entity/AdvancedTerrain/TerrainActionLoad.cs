/*
 * Builds a terrain layer from one of several listed files chosen by the seed. It applies an
 * optional quarter-turn rotation, resizes the layer to the map when its size differs and stores it
 * under the configured name. Biome links parsed from the same definition are resolved in OnLoadEnd
 * and handed to the loaded layer.
 */
using System;
using STVisual.DefReader;
using STVisual.Utility;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity.AdvancedTerrain
{
    internal class TerrainActionLoad : ITerrainAction
    {
        private string name;
        private string[] filenames;
        private BiomeLink[] links;
        private bool tile;
        private int filename_offset;
        private int rotate;

        public TerrainActionLoad(DefValueArray definition, Data data, GrowArray<CustomPropertyGroup> properties)
        {
            name = definition.GetString("name", "").Trim();
            filenames = definition.GetArray("filenames", new string[0]);
            tile = definition.GetBool("tile", false);
            links = GetLinks(definition);
            filename_offset = definition.GetInt("filename_offset", 0);
            rotate = definition.GetInt("rotate", 0);
            // Only the upper bound is capped. A value of -1 means the rotation is chosen from the
            // seed, and other values outside 1 to 3 leave the layer unrotated.
            if (rotate > 3) rotate = 3;
            for (int i = 0; i < filenames.Length; i++)
                filenames[i] = Loading.GetValidFile(filenames[i].Trim());
        }

        /// <summary>
        /// Just reads the definition and parses values as BiomeLink structs.
        /// </summary>
        public static BiomeLink[] GetLinks(DefValueArray definition)
        {
            string str = definition.GetString("biomes", null);
            if (str == null) return new BiomeLink[0];

            // The string holds comma-separated id and name pairs: "0,grass, 3,sand" gives links
            // (0, grass) and (3, sand), sorted by id.
            string[] strs = str.Split(',');
            BiomeLink[] links = new BiomeLink[strs.Length / 2];
            for (int i = 0; i < strs.Length; i += 2)
                links[i / 2] = new BiomeLink(strs[i], strs[i + 1].Trim());

            Array.Sort(links);
            return links;
        }

        public void OnLoadEnd(Data data)
        {
            for (int i = 0; i < links.Length; i++)
                links[i].OnLoadEnd(data);
        }

        public void Invoke(GenerationSettings settings)
        {
            // The file index comes from the seed: with seed 2, offset 1 and three files, 2*5443+1
            // = 10887 and 10887 % 3 = 0, so the first file is used. The list must not be empty,
            // because its length is the divisor.
            TerrainData result = new TerrainData(name, filenames[(settings.Seed * 5443 + filename_offset) % filenames.Length], links);
            if (rotate != 0)
            {
                int rotate = this.rotate;
                // The product is uint and is reduced before the cast, giving a rotation of 0 to 3 from the seed.
                if (rotate == -1) rotate = (int)(settings.Seed * 173 % 4);
                // For example, seed 5 gives 865 % 4 = 1, a 90 degree turn.
                if (rotate == 1) result.Rotate90();
                else if (rotate == 2) result.Rotate180();
                else if (rotate == 3) result.Rotate270();
            }

            if (result.Width != settings.Width || result.Height != settings.Height)
                result = result.Resize(result.Name, settings.Width, settings.Height, tile);

            settings.SetData(result);
        }
    }
}
