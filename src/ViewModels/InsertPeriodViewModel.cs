/*
 * Holds the periods offered for insertion and the one the user selects.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using System;
    using System.Collections.Generic;

    using Sage.PL.RMK.ApplicationLayer.Utils;

    public class InsertPeriodViewModel : SimpleViewModelBase
    {
        public void SetPeriods(List<DateTime> periods)
        {
            // Copies the list, so later changes to the caller's list do not alter Periods.
            this.Periods = new List<DateTime>(periods);
        }

        public IEnumerable<DateTime> Periods { get; private set; }

        public DateTime? SelectedPeriod { get; set; }

        public InsertPeriodViewModel()
        {
        }
    }
}
