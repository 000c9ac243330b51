/*
 * A period entry holding additional accountings, set up the same way as the automatic variant. Any
 * change inside an accounting is raised as a change under the SelectedAdditionalAccounting name.
 * CopyMe returns a deep copy with a new id and parent id.
 */
using System.Collections.Generic;
using System.Linq;
using Sage.PL.RMK.ApplicationLayer.Utils;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels
{
    public class PeriodOnDemandAdditionalAccounting : BillingPlanInstallmentPeriod
    {
        private AdditionalAccounting selectedAdditionalAccounting;

        /// <summary>
        /// Replacing this collection from outside does not move the ChildChanged subscription made
        /// in the constructor.
        /// </summary>
        public ObservableElementsCollection<AdditionalAccounting> AdditionalAccountings { get; set; }

        public AdditionalAccounting SelectedAdditionalAccounting
        {
            get => selectedAdditionalAccounting;
            set
            {
                selectedAdditionalAccounting = value;
                OnPropertyChanged(nameof(SelectedAdditionalAccounting));
            }
        }

        public PeriodOnDemandAdditionalAccounting(List<AdditionalAccounting> additionalAccountings)
        {
            AdditionalAccountings = new ObservableElementsCollection<AdditionalAccounting>(additionalAccountings);
            AdditionalAccountings.ElementChanged += ChildChanged;
        }

        private void ChildChanged(ObservableElementsCollection<AdditionalAccounting> sender,
            ElementChangedEventArgs<AdditionalAccounting> args)
        {
            // A change to DivisionSide on any element, for example, is raised as
            // "SelectedAdditionalAccounting.DivisionSide", even when that element is not the
            // selected one.
            OnPropertyChanged(nameof(SelectedAdditionalAccounting) + "." + args.ElementChangedArgs.PropertyName);
        }
        /// <summary>
        /// Each accounting and each non-null account identifier is recreated, so edits to the copy
        /// do not reach the source; SelectedAdditionalAccounting starts out null.
        /// </summary>
        public PeriodOnDemandAdditionalAccounting CopyMe(int id, int parentId) =>
            new PeriodOnDemandAdditionalAccounting(new List<AdditionalAccounting>(AdditionalAccountings.Select(x =>
                new AdditionalAccounting(x.DueCost,
                    x.DueAccount == null ? null : new FK.Api.Interfaces.Models.AccountIdentifier(x.DueAccount.Number),
                    x.HaveCost, x.HaveAccount == null ? null : new FK.Api.Interfaces.Models.AccountIdentifier(x.HaveAccount.Number),
                    x.DivisionSide))))
            {
                Id = id,
                ParentId = parentId
            };
    }
}
