/*
 * Reads an optional trunk sprite, leaf sprite and leaf colour list for a plant from a definition.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using Sweet_Transit.GameData.DefReader;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class FoliageEntity
    {
        public SpriteEntity Trunk { get; private set; }
        public DynamicSprite Leafs { get; private set; }
        public Microsoft.Xna.Framework.Color[] Leaf_colors { get; private set; }
        public bool Valid { get { return Trunk != null || Leafs != null; } }

        /// <summary>
        /// The path prefix picks the blocks, so a prefix of X reads XBase and XLeafs. Valid is true
        /// when at least one of the two sprites was found.
        /// </summary>
        public FoliageEntity(DefValueArray definition, Data data, string path)
        {
            Leaf_colors = DefValueUtility.GetColorArray(definition, "leaf_colors", null);
            Trunk = SpriteEntity.Get(definition.GetChild(path + "Base"), data, SpriteLayer.Entity, SpriteLayer.Shape);
            Leafs = DynamicSprite.Get(SpriteLayer.Entity, definition.GetChild(path + "Leafs"), data);
        }
    }
}
