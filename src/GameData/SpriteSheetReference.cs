/*
 * Pairs a sprite sheet with the atlas sprite holder it refers to, both fixed at construction.
 */
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.GameData
{
    internal class SpriteSheetReference
    {
        public SpriteSheet Sprite_sheet { get; private set; }
        public AtlasSpriteHolder Reference { get; private set; }

        public SpriteSheetReference(SpriteSheet sprite_sheet, AtlasSpriteHolder reference)
        {
            Sprite_sheet = sprite_sheet;
            Reference = reference;
        }
    }
}
