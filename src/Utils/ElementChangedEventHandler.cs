/*
 * Defines the callback signature for element change notifications raised by
 * ObservableElementsCollection, whose element type must implement INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    public delegate void ElementChangedEventHandler<T>(ObservableElementsCollection<T> sender, ElementChangedEventArgs<T> args) where T : INotifyPropertyChanged;
}
