namespace STVisual
{
    // Only imported with `using static` by the game; it holds nothing the game uses.
    public static class LocationHelp
    {
    }
}
