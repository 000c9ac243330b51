/*
 * Extension checks that answer yes or no for a whole collection of billing-plan records. The two
 * "all elements" checks return false for a null collection and true for an empty one. The
 * confirmation checks return false for an empty collection.
 */
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    public static class ObservableColectionExtensions
    {
        public static bool IfAllElementsHasDocumentId(this ObservableCollection<BillingPlanRecord> m)
        {
            if (m == null)
                return false;

            return !m.Any(p => !p.DocumentId.HasValue);
        }

        public static bool IfAllElementsAreType(this ObservableCollection<BillingPlanRecord> m, Type t)
        {
            if (m == null)
                return false;

            // Compares exact runtime types, so an instance of a subclass of t does not match.
            return !m.Any(p => p.GetType() != t);
        }

        /// <summary>
        /// A null IsConfirmed counts as not confirmed here and as not unconfirmed below, so both
        /// checks can be false for the same list.
        /// </summary>
        public static bool IfAnyPlanConfirmed(this ObservableCollection<BillingPlanRecord> m) =>
            m.Any(p => p.IsConfirmed.GetValueOrDefault());

        public static bool IfAnyPlanUnconfirmed(this ObservableCollection<BillingPlanRecord> m) =>
            m.Any(p => p.IsConfirmed == false);
    }

}
