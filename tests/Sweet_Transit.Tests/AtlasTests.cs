using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using STMG.Drawing;
using Sweet_Transit.CustomGraphics;
using Xunit;

namespace Sweet_Transit.Tests {
    // Sprites of a mod's graphics as the load crops them (Loading.CropSprites) and packs them into atlases
    // (Data.PackTextures, AtlasMaker). The headless start loads no sprites, so they are made here with what
    // their definitions give them.
    public class AtlasTests {
        static T Sprite<T>(TextureHolder atlas, params Rectangle[] rectangles) where T : SpriteDirectional {
            var sprite = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            typeof(SpriteBase).GetProperty("Atlas").SetValue(sprite, atlas);
            typeof(SpriteBase).GetProperty("Layer").SetValue(sprite, SpriteLayer.UI);
            typeof(SpriteDirectional).GetProperty("Rectangle").SetValue(sprite, rectangles);
            typeof(SpriteDirectional).GetProperty("Offset").SetValue(sprite, new Vector2[rectangles.Length]);
            return sprite;
        }

        // A 16x16 panel image cut at 4 and 12, as SpritePanel's constructor cuts it.
        static Rectangle[] Nine() {
            int[] at = { 0, 4, 12 }, size = { 4, 8, 4 };
            return Enumerable.Range(0, 9).Select(i => new Rectangle(at[i % 3], at[i / 3], size[i % 3], size[i / 3])).ToArray();
        }

        // One image used by a plain UI sprite (two frames side by side) and, after it, by a panel: they share a
        // holder, and the packer gives each its own place.
        [Fact]
        public void A_panel_sharing_its_image_with_an_earlier_sprite_is_moved_to_its_own_place() {
            var sheet = new SpriteSheet("shared.png") { texture = new TextureData(new Color[16 * 16], 16, 16) };
            var plain = Sprite<SpriteDirectional>(sheet, new Rectangle(0, 0, 8, 16), new Rectangle(8, 0, 8, 16));
            var panel = Sprite<SpritePanel>(sheet, Nine());
            var holder = new AtlasSpriteHolder(plain);
            holder.Add(panel);
            var maker = new AtlasMaker(SpriteLayer.UI);
            Assert.True(maker.TryAddTexture(holder));

            holder.ConvertBack(new TextureHolder());

            Assert.Equal(holder.atlas_rectangles[2].Location, panel.Rectangle[0].Location);
            Assert.Equal(holder.atlas_rectangles[2].Location + new Point(12, 12), panel.Rectangle[8].Location);
        }

        // A panel whose definition asks for "crop = true", on an image with a clear margin: it is cropped, then
        // packed.
        [Fact]
        public void A_cropped_panel_keeps_its_nine_parts_and_packs() {
            var pixels = new Color[16 * 16];
            for(int y = 2; y < 14; y++)
                for(int x = 2; x < 14; x++)
                    pixels[x + y * 16] = Color.White;
            var panel = Sprite<SpritePanel>(new SpriteSheet("panel.png") { texture = new TextureData(pixels, 16, 16) }, Nine());

            AtlasSpriteHolder.Crop(panel);

            Assert.Equal(Nine(), panel.Rectangle);
            Assert.Equal(new Rectangle(0, 0, 16, 16), new AtlasSpriteHolder(panel).sprite_rectangles[0]);
        }

        // A "multi_sheet" sprite of 3 frames on two 16x8 sheets of 2 frames each (count_x = 2): the second
        // sheet holds one frame, a 4x4 square at 2, 2 in clear pixels, and the sprite is cropped.
        [Fact]
        public void A_multi_sheet_sprite_with_a_part_filled_last_sheet_is_cropped() {
            var second = new Color[16 * 8];
            for(int y = 2; y < 6; y++)
                for(int x = 2; x < 6; x++)
                    second[x + y * 16] = Color.White;
            var first = new TextureData(Enumerable.Repeat(Color.White, 16 * 8).ToArray(), 16, 8);
            var sheets = new MultSpriteSheet("multi.png") { textures = new[] { first, new TextureData(second, 16, 8) }, texture = first, sprites_per_sheet = 2 };
            var sprite = Sprite<SpriteDirectional>(sheets, new Rectangle(0, 0, 8, 8), new Rectangle(8, 0, 8, 8), new Rectangle(0, 8, 8, 8));

            AtlasSpriteHolder.Crop(sprite);

            Assert.Equal(new Rectangle(2, 10, 4, 4), sprite.Rectangle[2]);
        }
    }
}
