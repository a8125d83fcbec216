using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared
{
    /// <summary>
    /// Helpers for single lists and key / value tables.
    /// </summary>
    public static class XList
    {
        /// <summary>
        /// Each item formatted with format (for example "{0,8:0.00}") and separated by separator.
        /// A null list gives an empty string.
        /// </summary>
        public static string GetText<T>(List<T> list, string format, char separator)
        {
            if (list == null)
                return string.Empty;

            return string.Join(separator.ToString(), list.Select(item => string.Format(format, item)));
        }

        /// <summary>
        /// Parses numbers split by separator; empty items are skipped and an item that does not
        /// parse throws.
        /// </summary>
        public static List<double> PopulateArray(string text, char separator)
        {
            List<double> list = new List<double>();
            if (string.IsNullOrEmpty(text))
                return list;

            foreach (string item in text.Split(separator))
            {
                if (!string.IsNullOrWhiteSpace(item))
                    list.Add(double.Parse(item.Trim()));
            }
            return list;
        }

        /// <summary>
        /// The Threshold of each pixel.
        /// </summary>
        public static List<double> GetThresholdList(List<TestPixel> list)
        {
            if (list == null)
                return null;

            return list.Select(p => p.Threshold).ToList();
        }

        /// <summary>
        /// Key of the smallest value; on equal values the first entry wins.
        /// </summary>
        public static TKey FindMinumKey<TKey, TValue>(Dictionary<TKey, TValue> table) where TValue : IComparable<TValue>
        {
            return FindKey(table, (value, best) => value.CompareTo(best) < 0);
        }

        /// <summary>
        /// Key of the largest value; on equal values the first entry wins.
        /// </summary>
        public static TKey FindMaximKey<TKey, TValue>(Dictionary<TKey, TValue> table) where TValue : IComparable<TValue>
        {
            return FindKey(table, (value, best) => value.CompareTo(best) > 0);
        }

        private static TKey FindKey<TKey, TValue>(Dictionary<TKey, TValue> table, Func<TValue, TValue, bool> isBetter)
        {
            TKey bestKey = default(TKey);
            TValue bestValue = default(TValue);
            bool first = true;
            foreach (KeyValuePair<TKey, TValue> entry in table)
            {
                if (first || isBetter(entry.Value, bestValue))
                {
                    bestKey = entry.Key;
                    bestValue = entry.Value;
                    first = false;
                }
            }
            return bestKey;
        }
    }
}
