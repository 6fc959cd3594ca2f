/*
 * Sorts a range of an array by a caller's smaller predicate. QuickSort partitions around a
 * median-of-three pivot and hands ranges of 16 elements or fewer to InsertionSort, turning its own
 * inclusive end into the exclusive end InsertionSort takes. SortThread splits ranges of more than
 * 4096 elements across pool threads and falls back to Sort below that. MergeSort sorts halves
 * recursively, switches to InsertionSort under 24 elements and merges through one buffer made per
 * top-level call. InsertionSort and MergeSort keep equal items in order only while smaller is
 * false for equal items.
 */
using System;
using System.Threading.Tasks;

namespace STVisual.Utility
{
    /// <summary>smaller(a, b) is true when a goes before b. The range is start..end inclusive.</summary>
    public static class QuickSort
    {
        public static void Sort<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
        {
            while (start < end)
            {
                // end is inclusive, so this takes ranges of at most 16 elements; e.g. start 0, end
                // 15 is 16 items, sorted by InsertionSort with exclusive end 16.
                if (end - start < 16)
                {
                    InsertionSort.Sort(items, start, end + 1, smaller);
                    return;
                }
                // p is the pivot's final place, so both halves leave it out.
                int p = Partition(items, start, end, smaller);
                // Recurse into the smaller half, loop on the larger one.
                if (p - start < end - p)
                {
                    // Recursing only into the smaller part keeps stack depth near log2 of the
                    // range length, even when pivots split badly.
                    Sort(items, start, p - 1, smaller);
                    start = p + 1;
                }
                else
                {
                    Sort(items, p + 1, end, smaller);
                    end = p - 1;
                }
            }
        }

        /// <summary>Like Sort, but large halves are sorted on pool threads side by side.</summary>
        public static void SortThread<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
        {
            // Ranges of up to 4096 elements are sorted on the calling thread.
            if (end - start < 4096)
            {
                Sort(items, start, end, smaller);
                return;
            }
            int p = Partition(items, start, end, smaller);
            // The halves do not overlap, so the two tasks write different slots. Parallel.Invoke
            // returns after both finish. Unlike Sort, both halves recurse here.
            Parallel.Invoke(() => SortThread(items, start, p - 1, smaller), () => SortThread(items, p + 1, end, smaller));
        }

        private static int Partition<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
        {
            // Adding half the length to start keeps the sum from overflowing int.
            int mid = start + (end - start) / 2;
            // Median of three as pivot, placed at end.
            if (smaller(items[mid], items[start])) Swap(items, mid, start);
            if (smaller(items[end], items[start])) Swap(items, end, start);
            if (smaller(items[mid], items[end])) Swap(items, mid, end);
            // The swaps leave the smallest of the three at start and their median at end. E.g. 1,
            // 5, 9 at start, mid, end: only the last test swaps mid and end, so 5 becomes the
            // pivot.
            T pivot = items[end];
            int i = start;
            // Every slot below i holds an item smaller than the pivot. Items equal to it stay to
            // the right.
            for (int j = start; j < end; j++)
            {
                if (smaller(items[j], pivot))
                {
                    Swap(items, i, j);
                    i++;
                }
            }
            // This puts the pivot after every smaller item, in its sorted place.
            Swap(items, i, end);
            return i;
        }

        private static void Swap<T>(T[] items, int a, int b)
        {
            T t = items[a];
            items[a] = items[b];
            items[b] = t;
        }
    }

    /// <summary>Stable; the range is start..end exclusive.</summary>
    public static class InsertionSort
    {
        public static void Sort<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
        {
            for (int i = start + 1; i < end; i++)
            {
                T item = items[i];
                int j = i - 1;
                // Shifting stops at the first item that is not larger, so equal items keep their
                // order. An empty or one-item range does nothing.
                while (j >= start && smaller(item, items[j]))
                {
                    items[j + 1] = items[j];
                    j--;
                }
                items[j + 1] = item;
            }
        }
    }

    /// <summary>Stable merge sort of start..end exclusive, used by GrowArray.Sort.</summary>
    internal static class MergeSort
    {
        public static void Sort<T>(T[] items, int start, int end, Func<T, T, bool> smaller)
        {
            if (end - start < 24)
            {
                InsertionSort.Sort(items, start, end, smaller);
                return;
            }
            // One buffer sized to the whole range serves every level of recursion, each writing
            // from index 0.
            T[] buffer = new T[end - start];
            Sort(items, buffer, start, end, smaller);
        }

        private static void Sort<T>(T[] items, T[] buffer, int start, int end, Func<T, T, bool> smaller)
        {
            if (end - start < 24)
            {
                InsertionSort.Sort(items, start, end, smaller);
                return;
            }
            int mid = start + (end - start) / 2;
            Sort(items, buffer, start, mid, smaller);
            Sort(items, buffer, mid, end, smaller);
            // If the left half's last item is not larger than the right half's first, the halves
            // are already in order and the merge is skipped.
            if (!smaller(items[mid], items[mid - 1])) return;
            int a = start, b = mid, k = 0;
            // On a tie the left item is taken, which keeps the sort stable.
            while (a < mid && b < end)
                buffer[k++] = smaller(items[b], items[a]) ? items[b++] : items[a++];
            while (a < mid) buffer[k++] = items[a++];
            while (b < end) buffer[k++] = items[b++];
            // k equals end - start here, so the merged run replaces the whole range.
            Array.Copy(buffer, 0, items, start, k);
        }
    }
}
