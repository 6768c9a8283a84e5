using System;
using System.Collections.Generic;

namespace BRINOFEN.Base
{
    /// <summary>
    /// IndexOf with a condition, for the view models' item lists.
    /// </summary>
    public static class CollectionIndexExtensions
    {
        /// <summary>
        /// The index of the first item meeting the condition, or -1.
        /// </summary>
        public static int IndexOf<T>(this IList<T> items, Func<T, bool> condition)
        {
            for (int i = 0; i < items.Count; i++)
                if (condition(items[i]))
                    return i;
            return -1;
        }
    }
}
