/*
 * Holds one account row of an installment split: an account, an amount, and an optional percentage
 * and weight, with each change reported back to the parent InstallmentsCreationComponentViewModel.
 * Setting Account or Value makes the parent recompute its automatic accounting values, and setting
 * Weight makes it redistribute amounts by weight. In percent mode, Percentage derives Value from
 * the parent's single installment cost. The Set* methods write fields only, with no notifications
 * or parent callbacks.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using System;
    using System.ComponentModel;

    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
    using Sage.PL.FK.Api.Interfaces.Models;
    using Sage.PL.RMK.ApplicationLayer.Utils;

    public class BillingPlanInstallmentAccount : SimpleViewModelBase, IDataErrorInfo
    {
        private readonly InstallmentsCreationComponentViewModel parentVm;

        private AccountIdentifier account;

        private decimal value;

        private decimal? percentage;

        private decimal? weight;

        public BillingPlanInstallmentAccount(InstallmentsCreationComponentViewModel parentVm)
        {
            this.parentVm = parentVm;
            this.Value = 0;
        }

        #region Account

        public AccountIdentifier Account
        {
            get => this.account;
            set
            {
                // An account the parent rejects is still stored, but in invalidated form, so the
                // row keeps the input while validation flags it; afterwards the parent
                // re-evaluates whether automatic accounting is allowed.
                if (this.parentVm.AccountIsValid(value))
                {
                    this.account = value;
                }
                else
                {
                    this.account = value.Invalidate();
                }
                this.OnPropertyChanged(nameof(this.Account));
                this.parentVm.ToogleAutomaticAccountingAllowed();
                this.parentVm.UpdateAutomaticAccountingsValues();
            }
        }

        #endregion

        #region Value

        public decimal PreciseValue => this.value;

        public decimal Value { get => this.value;
            set
            {
                this.value = value;
                this.parentVm.UpdateAutomaticAccountingsValues();
                this.OnPropertyChanged(nameof(this.Value));
            }
        }

        #endregion
        #region Percentage

        public decimal? Percentage { get => this.percentage;
            set
            {
                this.percentage = value;
                this.OnPropertyChanged(nameof(this.Percentage));
                // Only percent mode derives the amount: e.g. an installment cost of 333.33 at 15%
                // gives Math.Round(49.9995, 2) = 50.00. With no installment cost the amount resets
                // to 0, and a null percentage leaves it unchanged.
                if (this.parentVm.InstallmentAccountType == InstallmentAccountType.Percent)
                {
                    if (!this.parentVm.OneInstallmentCost.HasValue)
                    {
                        this.Value = 0;
                        return;
                    }

                    if (this.percentage != null)
                    {
                        this.Value = Math.Round((this.parentVm.OneInstallmentCost.Value * this.percentage.Value) / 100, 2);
                    }
                }
            }
        }
        #endregion

        public decimal? Weight { get => this.weight;
            set
            {
                this.weight = value;
                this.OnPropertyChanged(nameof(this.Weight));
                // Every weight change makes the parent redistribute amounts across all accounts by
                // weight.
                this.parentVm.RecalculateBillingPlanInstallmentAccountsByWeight();
            }
        }

        public string Error
        {
            get { return string.Empty; }
        }

        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(Account))
                {
                    if (!this.parentVm.AccountIsValid(this.Account))
                    {
                        return "Konto jest niepoprawne";
                    }
                }

                return string.Empty;
            }
        }

        public void SetAccount(string accountIdentifier)
        {
            this.account = new AccountIdentifier(accountIdentifier);
        }

        public void SetValue(decimal val)
        {
            this.value = val;
        }

        public void SetWeight(decimal? w)
        {
            this.weight = w;
        }

        public void SetPercentage(decimal? p)
        {
            this.percentage = p;
        }
    }
}
