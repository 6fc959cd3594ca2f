namespace Sweet_Transit.Helper
{
    /// <summary>
    /// An int held by reference, so several owners share one counter.
    /// </summary>
    public class RefInt
    {
        public int value;

        public RefInt(int value)
        {
            this.value = value;
        }
    }
}
