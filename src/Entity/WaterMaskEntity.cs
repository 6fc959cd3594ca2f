/*
 * Holds the water-layer sprite read from a definition's Sprite child. The constructor is private,
 * so Get is the only way to build one. Get returns null when the definition is missing or
 * GameShaders.Water_shader_full is off.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using STVisual.DefReader;

namespace Sweet_Transit.Entity
{
    public class WaterMaskEntity
    {
        public SpriteDirectional Sprite { get; private set; }

        /* Constructors */

        WaterMaskEntity(DefValueArray definition, Data data)
        {
            Sprite = SpriteDirectional.Get(SpriteLayer.Water, definition.GetChild("Sprite"), data);
        }

        /* Static */

        public static WaterMaskEntity Get(DefValueArray definition, Data data)
        {
            return definition == null || !GameShaders.Water_shader_full ? null : new WaterMaskEntity(definition, data);
        }
    }
}
