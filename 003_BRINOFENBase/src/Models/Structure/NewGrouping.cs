using System.Collections.Generic;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// A list section (Key and its rows) that can tell whether it has rows, for the profile
    /// page's expandable categories.
    /// </summary>
    public class NewGrouping<TKey, TItem> : Grouping<TKey, TItem>
    {
        public NewGrouping(TKey key, IEnumerable<TItem> items)
            : base(key, items)
        {
        }

        public bool IsEmpty => Count == 0;
    }
}
