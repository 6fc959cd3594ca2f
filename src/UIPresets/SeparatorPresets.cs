/*
 * Static factories for filler and engraved separator images. Each returns a new Image with a zero
 * rectangle stretched both ways, so its size comes from the parent layout.
 */
using STMG.UI.Control;
using STVisual.Utility;

namespace Sweet_Transit.UIPresets
{
    public static class SeparatorPresets
    {
        /// <summary>
        /// Built from the empty panel graphic, for use as a stretched spacer.
        /// </summary>
        public static Image GetDefaultFill()
        {
            return new Image(ContentRectangle.Zero, GraphicsCollection.Panel_empty)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Stretch
            };
        }

        /// <summary>
        /// snaps_to_pixel is set on both engravings, but not on the plain fill.
        /// </summary>
        public static Image GetEngravingVertical()
        {
            Image image = new Image(ContentRectangle.Zero, GraphicsCollection.Separator_engraving_vertical)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Stretch
            };
            image.snaps_to_pixel = true;
            return image;
        }

        public static Image GetEngravingHorizontal()
        {
            Image image = new Image(ContentRectangle.Zero, GraphicsCollection.Separator_engraving_horizontal)
            {
                horizontal_alignment = HorizontalAlignment.Stretch,
                vertical_alignment = VerticalAlignment.Stretch
            };
            image.snaps_to_pixel = true;
            return image;
        }
    }
}
