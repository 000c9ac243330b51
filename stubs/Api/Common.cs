// Stand-in for the host program's common API (Sage.PL.Common.*): the container, messages,
// settings, the view model base, the range collection and the ForEach helper, written from the
// members that the module calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Sage.PL.Common.Interfaces
{
    using Sage.PL.Common.Interfaces.Entities;
    using Sage.PL.Common.Interfaces.Enums;

    /// <summary>The host's container: how a type is made, and the made object.</summary>
    public interface IServiceFactory
    {
        T Resolve<T>();
        void Register<T>(Func<IServiceFactory, T> create);
    }

    public enum MessageResult
    {
        Yes,
        No
    }

    public interface IShowMessage
    {
        MessageResult ShowQuestion(string message, string caption = null);
        void ShowWarning(string message, object owner = null);
        void ShowError(string message, object owner = null);
        void ShowMessage(string message, object owner = null);
    }

    /// <summary>Grid and window settings, kept per user, key and year (the current year when none is given).</summary>
    public interface ICommonLayoutSettingsService
    {
        void SaveLayoutSetting(CommonUserSetting setting, short? yearId = null);
        CommonUserSetting ReadLayoutSetting(string app, string settingKey, bool lastUsed, short? yearId = null);
    }

    public interface ISettingsService
    {
        bool IsExist(SettingsLevel level, string settingId);
        void ReadSettings(SettingsLevel level, string settingId, out string value);
        void SaveSettings(SettingsLevel level, string settingId, string value);
    }
}

namespace Sage.PL.Common.Interfaces.Entities
{
    public class CommonUserSetting
    {
        public string App { get; set; }
        public bool Irremovable { get; set; }
        public bool LastUsed { get; set; }
        public string SettingKey { get; set; }
        public string SettingName { get; set; }
        public int UserId { get; set; }
        public string Value { get; set; }
    }
}

namespace Sage.PL.Common.Interfaces.Enums
{
    public enum SettingsLevel
    {
        User
    }
}

namespace Sage.PL.Common.Wpf.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public virtual string Error => string.Empty;

        public virtual string this[string columnName] => string.Empty;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}

namespace Sage.PL.Common.Wpf.Controls.DataGrid
{
    /// <summary>An observable collection whose content can be replaced with one notification.</summary>
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        public void ReplaceRange(IEnumerable<T> items)
        {
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace Sage.PL.Common.Controls.Helpers
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
