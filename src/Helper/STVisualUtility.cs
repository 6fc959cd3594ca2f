/*
 * Adds a GrowArray extension that sorts using QuickSort.SortThread with the given Smaller
 * comparison.
 */
using STV = STVisual.Utility;
using STVisual.Utility;

namespace Sweet_Transit.Helper {
    public static class STVisualUtility {
        public static void SortThread<T>(this STVisual.Utility.GrowArray<T> array, System.Func<T, T, bool> Smaller) 
            => array.Sort((items, start, end) => QuickSort.SortThread(items, start, end, Smaller));
    }
    
}
