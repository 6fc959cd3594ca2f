/*
 * Loads a directional sprite on the NotPack layer and, when the definition's compression is
 * "dxt1", re-encodes its atlas as DXT1 after loading. Any other or missing value leaves the
 * texture as is. The re-encoding is skipped when Main.graphics is null.
 */
using Microsoft.Xna.Framework;
using STMG.Image.DXT;
using STVisual.DefReader;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;

namespace Sweet_Transit.Entity
{
    public class TextureEntity : EntityBase
    {
        public SpriteDirectional Sprite { get; private set; }
        public TextureCompression Compression { get; private set; }

        public override void Load(DefValueArray definition, Data data)
        {
            base.Load(definition, data);
            Sprite = SpriteDirectional.Get(SpriteLayer.NotPack, definition.GetChild("Graphics"), data);
            Compression = definition.GetString("compression") switch
            {
                "dxt1" => TextureCompression.DXT1,
                _ => TextureCompression.None,
            };
        }

        public override void OnLoadEnd(Data data)
        {
            base.OnLoadEnd(data);
            if (Main.graphics == null) return;
            if (Compression == TextureCompression.DXT1)
            {
                // Encodes the full atlas into a DXT1 buffer of the same size, then replaces the
                // atlas texture with one built from that buffer on the graphics device.
                DXT1 atlas = new(Sprite.Atlas.Width, Sprite.Atlas.Height);
                Rectangle r = new(0, 0, atlas.Width, atlas.Height);
                atlas.Write(Sprite.Atlas.texture, r, Point.Zero);
                Sprite.Atlas.texture = new(atlas.GetTexture(Main.graphics.GraphicsDevice));
            }
        }

        public enum TextureCompression
        {
            None,
            DXT1,
        }
    }
}
