/*
 * Holds one additional accounting entry as a cost and an account for the due (Wn) side and for the
 * have (Ma) side, with per-property validation for data binding. The UI setters refuse changes to
 * whichever side DivisionSide marks. While DivisionSide is null, entering one cost also fills the
 * other side's cost if that cost is still zero. SetDueCost, SetDueAccount, SetHaveCost,
 * SetHaveAccount and UpdateValues skip these rules: they write fields directly and notify only the
 * property they set.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
    using Sage.PL.FK.Api.Interfaces.Models;
    using Sage.PL.RMK.ApplicationLayer.Utils;

    public class AdditionalAccounting : SimpleViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        private decimal dueCost;

        private AccountIdentifier dueAccount;

        private decimal haveCost;

        private AccountIdentifier haveAccount;

        /// <summary>
        /// When set, locks that side against the DueCost/DueAccount or HaveCost/HaveAccount
        /// setters; null leaves both sides editable and turns on cost mirroring.
        /// </summary>
        private DocumentSideEnum? divisionSide;

        public AdditionalAccounting(decimal dueCost, AccountIdentifier dueAccount, decimal haveCost, AccountIdentifier haveAccount, DocumentSideEnum? divisionSide)
        {
            this.dueCost = dueCost;
            this.dueAccount = dueAccount;
            this.haveCost = haveCost;
            this.haveAccount = haveAccount;
            this.divisionSide = divisionSide;
        }

        public AdditionalAccounting()
        {
        }
        #region DueCost

        public decimal DueCost { get => this.dueCost;
            set
            {
                // With a due-side division the due cost stays fixed, and the setter returns
                // without raising any notification.
                if (this.DivisionSide == DocumentSideEnum.Due)
                {
                    return;
                }

                this.dueCost = value;

                // gdy wprowadzona jest wn, a ma jest puste to wstaw
                if (this.haveCost == 0 && this.DivisionSide == null)
                {
                    this.haveCost = this.dueCost;
                }

                // Both properties are raised because HaveCost may have been mirrored above; e.g.
                // with DivisionSide null and haveCost 0, setting DueCost to 120 also makes
                // HaveCost 120.
                this.OnPropertyChanged(nameof(this.DueCost));
                this.OnPropertyChanged(nameof(this.HaveCost));
            }
        }

        /// <summary>
        /// Writes the due cost without the division-side guard or mirroring, and notifies only
        /// DueCost.
        /// </summary>
        public void SetDueCost(decimal cost)
        {
            this.dueCost = cost;
            this.OnPropertyChanged(nameof(this.DueCost));
        }
        #endregion

        #region DueAccount
        public AccountIdentifier DueAccount { get => this.dueAccount;
            set
            {
                // Null and an identifier that IsSameAs the current one are ignored, so binding
                // cannot clear the account or raise a redundant notification.
                if (value == null || value.IsSameAs(this.dueAccount))
                {
                    return;
                }

                if (this.DivisionSide == DocumentSideEnum.Due)
                {
                    return;
                }

                this.dueAccount = value;
                this.OnPropertyChanged(nameof(this.DueAccount));
            }
        }

        public void SetDueAccount(AccountIdentifier accountIdentifier)
        {
            this.dueAccount = accountIdentifier;
            this.OnPropertyChanged(nameof(this.DueAccount));
        }
        #endregion

        #region HaveCost
        public decimal HaveCost { get => this.haveCost;
            set
            {
                if (this.DivisionSide == DocumentSideEnum.Have)
                {
                    return;
                }

                this.haveCost = value;

                // A have cost fills the due cost only while the due cost is zero and no division
                // side is set.
                if (this.dueCost == 0 && this.DivisionSide == null)
                {
                    this.dueCost = this.haveCost;
                }

                this.OnPropertyChanged(nameof(this.HaveCost));
                this.OnPropertyChanged(nameof(this.DueCost));
            }
        }

        public void SetHaveCost(decimal cost)
        {
            this.haveCost = cost;
            this.OnPropertyChanged(nameof(this.HaveCost));
        }
        #endregion

        #region HaveAccount

        public AccountIdentifier HaveAccount { get => this.haveAccount;
            set
            {
                if (value == null || value.IsSameAs(this.haveAccount))
                {
                    return;
                }

                if (this.DivisionSide == DocumentSideEnum.Have)
                {
                    return;
                }

                this.haveAccount = value;
                this.OnPropertyChanged(nameof(this.HaveAccount));
                }
            }

        // To method is only for internal usage, if UI work will be needed, code should be prepared to work on wn / ma enum but not account
        // because when value is for ma UI control must still work on ma
        public void SetHaveAccount(AccountIdentifier account)
        {
            this.haveAccount = account;
            this.OnPropertyChanged(nameof(this.HaveAccount));
        }
        #endregion

        public DocumentSideEnum? DivisionSide { get => this.divisionSide;
            set
            {
                this.divisionSide = value;
                this.OnPropertyChanged(nameof(this.DivisionSide));
            }
        }

        public string Error
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Reports an error for HaveAccount or DueAccount only when that account is present and its
        /// IsValid is false; a null account or any other column gives an empty string, meaning no
        /// error.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(HaveAccount) && HaveAccount?.IsValid == false)
                {
                    return "Konto Ma jest niepoprawne";
                }

                if (columnName == nameof(DueAccount) && DueAccount?.IsValid == false)
                {
                    return "Konto Wn jest niepoprawne";
                }

                return string.Empty;
            }
        }
        /// <summary>
        /// Sets both costs through the unguarded setters, so neither DivisionSide nor mirroring
        /// applies.
        /// </summary>
        public void UpdateValues(decimal value)
        {
            this.SetDueCost(value);
            this.SetHaveCost(value);
        }
    }
}
