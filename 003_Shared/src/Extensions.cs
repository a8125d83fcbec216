using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// Extension methods for collections.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// True for a null or empty collection.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }

        /// <summary>
        /// True when index addresses an item of the list; false for a null list.
        /// </summary>
        public static bool IsValidIndex<T>(this IList<T> list, int index)
        {
            return list != null && index >= 0 && index < list.Count;
        }
    }
}
