namespace STVisual.Shapes
{
    public static class GameOptions
    {
        /// <summary>Key ids of the build options the tutorials name (the game's action ids).</summary>
        public static class TagID
        {
            // Build_Mode_Toggle (B).
            public const int BuildOption_B = 27;
            // Select_Warehouse.
            public const int BuildOption_P = 24;
            // Toggle_Stats.
            public const int BuildOption_O = 21;
        }
    }
}
