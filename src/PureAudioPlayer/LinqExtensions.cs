/*
 * Extension helpers that shuffle a list in place, strip the first matching prefix from a string,
 * and move the first element matching a predicate to the front of an array, shifting the elements
 * before it.
 */
using System.Collections.Generic;
using System;

namespace System.Linq {
    public static class LinqExtensions {
        static Random rng = new Random();

        public static IList<T> Shuffle<T>(this IList<T> list) {
            if (list.IsReadOnly) {
                throw new ArgumentException("Is read only!", "list");
            }
            var n = list.Count;
            // Fisher–Yates shuffle: n runs from Count-1 down to 1, and each slot n swaps with a
            // random index from 0 to n, so lists of zero or one item stay unchanged.
            while (n-- > 1) {
                int k = rng.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
            return list;
        }


        public static string TrimStart(this string value, IEnumerable<string> list) {
            // Only the first prefix that matches, in list order, is removed, and only once.
            foreach (var item in list) {
                if (value.StartsWith(item)) {
                    return value.Substring(item.Length);
                }
            }
            return value;
        }


        public static bool MoveToFirst<T>(this T[] array, Predicate<T> match) {
            if (array.Length == 0) {
                return false;
            }

            int index = Array.FindIndex(array, match);
            if (index == -1) {
                return false;
            }
            if (index == 0) {
                return true;
            }

            T tmp = array[index];
            // Array.Copy handles the overlapping range, shifting items 0..index-1 right by one;
            // for example [a,b,c] with c matching becomes [c,a,b].
            Array.Copy(array, 0, array, 1, index);
            array[0] = tmp;
            return true;
        }
    }
}
