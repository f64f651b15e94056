using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SafeTree.Infrastructure
{
    /// <summary>
    /// Also raises PropertyChangedEx, with the item as sender, when an item it holds changes.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChangedEx;

        public ObservableCollectionEx(IEnumerable<T> items) : base(items)
        {
            // The base constructor copies the items without InsertItem, so they are subscribed here.
            foreach (var item in this)
            {
                item.PropertyChanged += Item_PropertyChanged;
            }
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            item.PropertyChanged += Item_PropertyChanged;
        }

        protected override void RemoveItem(int index)
        {
            this[index].PropertyChanged -= Item_PropertyChanged;
            base.RemoveItem(index);
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEx?.Invoke(sender, e);
        }
    }
}
