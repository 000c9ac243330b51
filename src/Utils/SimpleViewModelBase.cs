using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    /// <summary>
    /// <para>Base class designed for simple view models that do not need to be managed or used by callers using the
    /// <see cref="ViewModelBase"/> infrastructure.</para>
    /// </summary>
    /// <para>Implements the <see cref="INotifyPropertyChanged"/> interface and provides a safe
    /// <see cref="OnPropertyChanged"/> method that can be called by derived classes.</para>
    public abstract class SimpleViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// raises a property change events for the <paramref name="propertyName"/> property
        /// </summary>
        /// <param name="propertyName"></param>
        public void OnPropertyChanged(string propertyName)
        {
            // The handler is read once, so a subscriber leaving between check and call cannot
            // cause a null call.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
