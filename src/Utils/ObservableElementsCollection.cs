/*
 * An observable collection that also passes on property changes of its elements through a single
 * ElementChanged event. Handlers are attached to elements given to the constructors and to items
 * added or put in as replacements. They are detached on remove, replace and clear, so only
 * elements in the collection report through it. Subscribers receive the element that changed
 * together with its original property-change arguments.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    public class ObservableElementsCollection<T> : ObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        public ObservableElementsCollection() { }

        /// <summary>
        /// The base constructor copies the items without raising CollectionChanged, so this loop is
        /// the only place where the initial elements get hooked.
        /// </summary>
        public ObservableElementsCollection(List<T> list)
            : base(list)
        {
            foreach(var l in list)
            {
                l.PropertyChanged += OnElementChanged;
            }
        }

        public ObservableElementsCollection(IEnumerable<T> collection)
        : base(collection)
        {
            foreach (var l in collection)
            {
                l.PropertyChanged += OnElementChanged;
            }
        }

        /// <summary>
        /// Listeners are notified first, and the element handlers are adjusted afterwards.
        /// </summary>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);

            // Move keeps the same elements, so it needs no change to the subscriptions.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (T element in e.NewItems)
                    {
                        element.PropertyChanged += OnElementChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (T element in e.OldItems)
                    {
                        element.PropertyChanged -= OnElementChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    foreach (T element in e.OldItems)
                    {
                        element.PropertyChanged -= OnElementChanged;
                    }
                    foreach (T element in e.NewItems)
                    {
                        element.PropertyChanged += OnElementChanged;
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // On Reset the collection is already emptied by Clear, so this loop visits
                    // nothing; ClearItems unhooks the former elements before they go.
                    foreach (T element in this)
                    {
                        element.PropertyChanged -= OnElementChanged;
                    }
                    break;
            }
        }

        protected override void ClearItems()
        {
            // Handlers are detached before the base clears, because the Reset notification that
            // follows carries no old items to detach from.
            foreach (T element in this)
            {
                element.PropertyChanged -= OnElementChanged;
            }
            base.ClearItems();
        }

        public event ElementChangedEventHandler<T> ElementChanged;

        /// <summary>
        /// The sender is the element that raised the change, cast back to T, and the collection
        /// itself is passed as the event sender.
        /// </summary>
        private void OnElementChanged(object sender, PropertyChangedEventArgs e)
        {
            ElementChanged?.Invoke(this, new ElementChangedEventArgs<T>((T)sender, e));
        }
    }

    /// <summary>
    /// Carries the changed element and the property-change arguments it raised; its constructor is
    /// internal, so only this assembly creates it.
    /// </summary>
    public class ElementChangedEventArgs<T>
        where T : INotifyPropertyChanged
    {
        internal ElementChangedEventArgs(T element, PropertyChangedEventArgs argsFromPropertyChangedEvent)
        {
            ElementChangedArgs = argsFromPropertyChangedEvent;
            Element = element;
        }

        public PropertyChangedEventArgs ElementChangedArgs { get; }

        public T Element { get; }
    }
}
