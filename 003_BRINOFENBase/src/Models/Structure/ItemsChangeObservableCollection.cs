/*
 * Keeps a subscription to each item's own change events while the item is in the collection, and
 * turns any such item change into a Reset of the whole collection. Insert, remove and clear each
 * pair the subscribe or unsubscribe step with membership.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BRINOFEN.Base.Models.Structure
{
    /// <summary>
    /// An ObservableCollection that also reports a change when one of its items changes, so a
    /// section recomputes its height when a category opens or fills.
    /// </summary>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            // An item that implements both interfaces, such as a NewGrouping section, is watched
            // for both kinds of change.
            if (item is INotifyPropertyChanged changing)
                changing.PropertyChanged += OnItemChanged;
            if (item is INotifyCollectionChanged collection)
                collection.CollectionChanged += OnItemChanged;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            // Unsubscribing before the base removal matters because this[index] still holds the
            // item at that point.
            if (this[index] is INotifyPropertyChanged changing)
                changing.PropertyChanged -= OnItemChanged;
            if (this[index] is INotifyCollectionChanged collection)
                collection.CollectionChanged -= OnItemChanged;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            // Clearing raises no removal for each item, so every item is detached here; otherwise
            // cleared items would keep notifying this collection.
            foreach (var item in this)
            {
                if (item is INotifyPropertyChanged changing)
                    changing.PropertyChanged -= OnItemChanged;
                if (item is INotifyCollectionChanged collection)
                    collection.CollectionChanged -= OnItemChanged;
            }
            base.ClearItems();
        }

        void OnItemChanged(object sender, System.EventArgs e)
        {
            // Reset makes bound lists reread everything, since no single index describes which
            // item changed.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
