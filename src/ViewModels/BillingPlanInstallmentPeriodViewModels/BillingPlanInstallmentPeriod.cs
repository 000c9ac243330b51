/*
 * Base view model for one installment entry of a billing plan: month, value, account, content and
 * links to a billed document. Of its own properties only Account raises a change notice. The
 * virtual ParentId, Name, Value and SetValue leave storage and notification to each subclass.
 */
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels
{
    public abstract class BillingPlanInstallmentPeriod : SimpleViewModelBase
    {
        public int Id { get; set; }
        public virtual int ParentId { get; set; }
        public DateTime Month { get; set; }
        public virtual string Name { get; }
        public virtual decimal Value { get; set; }

        /// <summary>
        /// Goes through the Value setter, so a subclass setter that notifies will raise here; the
        /// overrides write the field directly to avoid that.
        /// </summary>
        public virtual void SetValue(decimal val) => Value = val;

        private AccountIdentifier account;
        
        public AccountIdentifier Account
        {
            get => account;
            set
            {
                // An account equal by IsSameAs raises no notice, so listeners are not told about a
                // change that did not happen.
                if (value.IsSameAs(account))
                    return;

                account = value;
                OnPropertyChanged(nameof(Account));
            }
        }

        public string Content { get; set; }
        public bool IsBilled { get; set; }
        public int? BilledDocumentId { get; set; }
        public int? BilledDocumentRecordId { get; set; }
        public short? BilledDocumentYearId { get; set; }
        
    }

    
}
