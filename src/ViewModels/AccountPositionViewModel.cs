/*
 * Holds one account row for the accounts dialog; only CanCreate raises a change notification, so
 * only its edits reach the changed-account tracking.
 */
using System.Linq;
using Sage.PL.RMK.ApplicationLayer.Utils;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class AccountPositionViewModel : SimpleViewModelBase
    {
        public int Id  { get; set; }
        public string Account { get; set; }
        public string Shortcut { get; set; }
        public string FullAccountName { get; set; }

        /// <summary>
        /// Text before the last '-', e.g. "201-1-3" gives "201-1"; a name without '-' gives null.
        /// </summary>
        public string ParrentAccountName => FullAccountName.Contains('-') ? FullAccountName.Substring(0, FullAccountName.LastIndexOf('-')) : null;

        private bool _canCreate;
        public bool CanCreate
        {
            get
            {
                return _canCreate;
            }
            set
            {
                _canCreate = value;
                OnPropertyChanged(nameof(CanCreate));
            }
        }

        public bool IsCreating { get; set; }
    }
}
