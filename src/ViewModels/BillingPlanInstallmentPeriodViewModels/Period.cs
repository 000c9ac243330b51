/*
 * A top-level month entry. Its parent id is fixed at 0, its name comes from the month, and Value
 * raises a notice only when the amount really changes.
 */
using Newtonsoft.Json;
using Sage.PL.FK.Api.Interfaces.Models;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels
{
    public class Period : BillingPlanInstallmentPeriod
    {
        public override int ParentId
        {
            get => 0;
            // Assigning ParentId throws, so initializers and copies must not set it on this type.
            set => throw new Exception();
        }

        /// <summary>
        /// Full month name, a dash and a four-digit year, formatted with the current culture.
        /// </summary>
        public override string Name => Month.ToString("MMMM - yyyy");

        private decimal value;

        public override decimal Value
        {
            get => value;
            set
            {
                if (this.value == value)
                    return;

                this.value = value;
                OnPropertyChanged(nameof(Value));
            }
        }

        /// <summary>
        /// Writes the field directly, so no PropertyChanged is raised.
        /// </summary>
        public override void SetValue(decimal val) => value = val;
    }
}
