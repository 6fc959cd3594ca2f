namespace STMG.UI.Control
{
    // The callers write the same few kinds under many names; the rare names point at the common ones:
    // Absolute a size in UI units, Relative a weight, Content as big as what sits in the part.
    public enum SizeType
    {
        Absolute, Relative, Content,
        Absolut = Absolute, ABSOLUTE = Absolute, ABSOLUTE_EQUAL = Absolute, Pixel = Absolute, PIXEL = Absolute, Pixels = Absolute, Fixed = Absolute, Static = Absolute,
        Exact = Absolute, Point = Absolute, size_absolute = Absolute, Independent = Absolute, Procentage = Absolute,
        RELATIVE = Relative, Local = Relative, Weight = Relative, Weighted = Relative, Proportion = Relative, Ratio = Relative, Percent = Relative,
        Multiplier = Relative, Part = Relative, Remainder = Relative, RemainingSpace = Relative, Fill = Relative, Stretch = Relative, Expand = Relative,
        Elastic = Relative, Dynamic = Relative, Uniform = Relative, size_relative = Relative, RelativeMax = Relative, ContainFixed = Relative,
        Overflow = Relative, Grid = Relative,
        Auto = Content, Automatic = Content, FIT = Content, Min = Content, Present = Content, Global = Content,
    }

    public enum HorizontalAlignment
    {
        Left, Center, Right, Stretch,
        left = Left, LEFT = Left,
        center = Center, CENTER = Center, Centered = Center, Centre = Center, Mid = Center, Middle = Center, StretchedMiddle = Center,
        right = Right,
        stretch = Stretch, STRETCH = Stretch, justified = Stretch, Stretched = Stretch, Expand = Stretch, Extend = Stretch, Fill = Stretch,
    }

    public enum VerticalAlignment
    {
        Top, Center, Bottom, Stretch,
        top = Top, TOP = Top, Up = Top, None = Top,
        center = Center, CENTER = Center, Centered = Center, Centre = Center, Mid = Center, Middle = Center,
        bottom = Bottom, BOTTOM = Bottom, Bot = Bottom, Down = Bottom,
        stretch = Stretch, Stretched = Stretch,
    }

    // InstantCloseTooltip tags the train's colour button, which the tutorials find as the game's UITag 2 (TrainColor).
    public enum ControlTag : short { InstantCloseTooltip = 2 }

    // Its one caller passes it where an int is taken (TooltipPreset.GetAdvanced, min_width): 0 leaves the width free.
    public static class Icons { public const int problem = 0; }

    // The user type code StructureUser writes first in a save: the game reads it as UserID.Structure (3).
    public static class StructureType { public const byte Structure = 3; }

    public interface IWeightSort
    {
        float Weight { get; }
    }
}
