using Microsoft.Xna.Framework;

namespace STMG.Drawing
{
    /// <summary> A colour packed in 16 bits (5 red, 6 green, 5 blue), as DXT blocks keep their endpoints. </summary>
    public readonly struct RGB565
    {
        public readonly ushort value;

        public RGB565(ushort value) => this.value = value;

        public static explicit operator RGB565(Color color) => new(STMG.Image.DXT.DXTImage.To565(color.ToVector3() * 255));
    }
}
