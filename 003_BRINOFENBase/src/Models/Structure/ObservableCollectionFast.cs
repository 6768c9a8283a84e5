/*
 * Adds a batch of items to an ObservableCollection and raises one set of notifications instead of
 * one per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// ObservableCollection that adds a batch of items with one change notification.
    /// </summary>
    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            // Adding to the inner Items list skips InsertItem, so no event fires for each item.
            foreach (var item in items)
                Items.Add(item);
            // Count, the indexer and then a Reset are reported, as ObservableCollection listeners
            // expect; an empty batch still raises all three.
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public ObservableCollectionFast()
        {
        }

        public ObservableCollectionFast(IEnumerable<T> collection) : base(collection)
        {
        }
    }
}
