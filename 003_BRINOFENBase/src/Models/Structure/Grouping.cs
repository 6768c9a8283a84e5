using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// A list section: its header (Key) and the rows under it, observable so that rows added or
    /// cleared show in the list at once.
    /// </summary>
    public class Grouping<TKey, TItem> : ObservableCollection<TItem>
    {
        public Grouping(TKey key, IEnumerable<TItem> items)
            : base(items)
        {
            this.Key = key;
        }

        public TKey Key { get; private set; }

        public void AddRange(IEnumerable<TItem> items)
        {
            foreach (var item in items)
            {
                this.Add(item);
            }
        }
    }
}
