/*
 * A period entry that owns a collection of additional accountings and re-raises their property
 * changes as changes of its own. CopyMe builds an independent copy: new accounting objects and new
 * account identifiers, under the given id and parent id. The selection is not carried into the
 * copy.
 */
using System.Collections.Generic;
using System.Linq;
using Sage.PL.RMK.ApplicationLayer.Utils;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels
{
    public class PeriodAutomaticAdditionalAccountings : BillingPlanInstallmentPeriod
    {
        private AdditionalAccounting selectedAdditionalAccounting;

        /// <summary>
        /// The setter is public, but ChildChanged stays subscribed only to the collection created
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

        public PeriodAutomaticAdditionalAccountings(List<AdditionalAccounting> additionalAccountings)
        {
            AdditionalAccountings = new ObservableElementsCollection<AdditionalAccounting>(additionalAccountings);
            AdditionalAccountings.ElementChanged += ChildChanged;
        }

        private void ChildChanged(ObservableElementsCollection<AdditionalAccounting> sender,
            ElementChangedEventArgs<AdditionalAccounting> args)
        {
            // The name sent is "SelectedAdditionalAccounting." plus the changed property, for
            // example "SelectedAdditionalAccounting.DueCost", whichever element changed, selected
            // or not.
            OnPropertyChanged(nameof(SelectedAdditionalAccounting) + "." + args.ElementChangedArgs.PropertyName);
        }

        /// <summary>
        /// Account identifiers are rebuilt from their Number and null accounts stay null, so the
        /// copy shares no account objects with the source.
        /// </summary>
        public PeriodAutomaticAdditionalAccountings CopyMe(int id, int parentId) =>
            new PeriodAutomaticAdditionalAccountings(new List<AdditionalAccounting>(AdditionalAccountings.Select(x =>
                new AdditionalAccounting(x.DueCost,
                    x.DueAccount == null ? null : new FK.Api.Interfaces.Models.AccountIdentifier(x.DueAccount.Number),
                    x.HaveCost, x.HaveAccount == null ? null : new FK.Api.Interfaces.Models.AccountIdentifier(x.HaveAccount.Number), x.DivisionSide))))
            {
                Id = id,
                ParentId = parentId
            };
    }
}
