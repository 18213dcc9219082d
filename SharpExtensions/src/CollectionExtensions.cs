/*
 * Finds the k-th smallest item with a Hoare-partition quickselect on a copy, narrowing the range
 * to the side holding k.
 */
using System.Collections.Generic;
using System.Linq;

namespace SharpExtensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// The k-th smallest item (k counted from 0); the list itself is left as it was.
        /// </summary>
        public static T QuickSelect<T>(this IReadOnlyList<T> list, int k)
        {
            var items = list.ToArray();
            var comparer = Comparer<T>.Default;
            int left = 0, right = items.Length - 1;
            while (left < right)
            {
                // The inner scans stop at items equal to the middle pivot, so they stay inside the
                // range.
                var pivot = items[(left + right) / 2];
                int i = left, j = right;
                while (i <= j)
                {
                    while (comparer.Compare(items[i], pivot) < 0) i++;
                    while (comparer.Compare(items[j], pivot) > 0) j--;
                    if (i <= j)
                    {
                        (items[i], items[j]) = (items[j], items[i]);
                        i++;
                        j--;
                    }
                }

                // After a pass, left..j hold items no larger than the pivot and i..right hold
                // items no smaller; when j < k < i, items[k] equals the pivot and is final.
                if (k <= j)
                    right = j;
                else if (k >= i)
                    left = i;
                else
                    break;
            }

            // An empty list, or k outside 0..Count-1, throws here.
            return items[k];
        }
    }
}
