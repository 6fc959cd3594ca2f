/*
 * Collects the entities, textures, sprites, fonts, definitions and stsi links gathered during a
 * load, each in a growable array. The arrays start with a capacity of 8.
 */
using Microsoft.Xna.Framework.Content;

using STVisual.DefReader;
using STVisual.Utility;

using Sweet_Transit.Entity;
using Sweet_Transit.CustomGraphics;

namespace Sweet_Transit.GameData
{
    public class TempLoadCollection
    {
        public GrowArray<EntityBase> all_entities;
        public GrowArray<TextureHolder> all_textures;
        public GrowArray<SpriteBase> all_sprites;
        public GrowArray<FontEntity> all_fonts;
        public GrowArray<DefValueArray> all_definitions;
        public GrowArray<StsiLink> all_stsi;
        /// <summary>
        /// The constructor does not set this, so it stays null until assigned.
        /// </summary>
        public ContentManager content_manager;

        public TempLoadCollection()
        {
            all_entities = new GrowArray<EntityBase>(8);
            all_textures = new GrowArray<TextureHolder>(8);
            all_sprites = new GrowArray<SpriteBase>(8);
            all_fonts = new GrowArray<FontEntity>(8);
            all_definitions = new GrowArray<DefValueArray>(8);
            all_stsi = new GrowArray<StsiLink>(8);
        }
    }
}
