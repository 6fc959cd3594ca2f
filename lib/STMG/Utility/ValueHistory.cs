using STVisual.Utility;

namespace STMG.Utility
{
    /// <summary> Saving helpers for the game's int histories (the format is ValueHistory&lt;T&gt;'s own). </summary>
    public static class ValueHistory
    {
        public static void GetData(ValueHistory<int> history, SavingStream stream) => history.GetData(stream);

        public static void SetData(ValueHistory<int> history, ReadingStream stream) => history.SetData(stream);
    }
}
