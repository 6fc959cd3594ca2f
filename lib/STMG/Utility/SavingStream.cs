namespace STMG.Utility
{
    // The game's saves use this one; the format and the `+=` operators are STVisual's.
    public class SavingStream : STVisual.IO.SavingStream
    {
        public SavingStream() : base(16)
        {
        }

        public SavingStream(int capacity) : base(capacity)
        {
        }
    }
}
