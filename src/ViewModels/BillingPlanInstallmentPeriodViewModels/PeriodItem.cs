/*
 * A child record entry under a period. It has a stored parent id, a fixed name and a Value that
 * notifies on change. Through IDataErrorInfo it validates only the account.
 */
using Newtonsoft.Json;
using Sage.PL.FK.Api.Interfaces.Models;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels
{
    public class PeriodItem : BillingPlanInstallmentPeriod, IDataErrorInfo
    {
        private int parentId;

        public override int ParentId
        {
            get => parentId;
            set => parentId = value;
        }


        public override string Name => "zapis";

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
        /// Always empty, so the entry never reports an object-level error.
        /// </summary>
        public string Error { get; } = string.Empty;

        public string this[string columnName]
        {
            get
            {
                // The message appears only when an account is set and its IsValid is false; a null
                // account passes.
                if (columnName == nameof(Account))
                {
                    if(Account?.IsValid == false)
                    {
                        return "Konto jest niepoprawne";
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Writes the field directly, so loading a value raises no PropertyChanged.
        /// </summary>
        public override void SetValue(decimal val) => value = val;
    }
}
