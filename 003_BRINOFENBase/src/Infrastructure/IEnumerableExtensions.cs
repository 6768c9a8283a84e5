using System.Collections;

namespace BRINOFEN.Base.Infrastructure
{
    /// <summary>
    /// Index access to an items source of any collection type (a carousel's ItemsSource).
    /// </summary>
    public static class IEnumerableExtensions
    {
        /// <summary>
        /// The item at the index, or null when the index is outside the collection.
        /// </summary>
        public static object GetItem(this IEnumerable source, int index)
        {
            if (source == null || index < 0)
                return null;

            if (source is IList list)
                return index < list.Count ? list[index] : null;

            foreach (var item in source)
            {
                if (index-- == 0)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// The number of items; 0 for no collection.
        /// </summary>
        public static int GetCount(this IEnumerable source)
        {
            if (source == null)
                return 0;

            if (source is ICollection collection)
                return collection.Count;

            int count = 0;
            foreach (var item in source)
                count++;
            return count;
        }
    }
}
