/*
 * Balances a list of additional accountings so its due and have sides reach the same total. It
 * sums both sides, and the side with the smaller absolute total receives the difference: the
 * difference is written into the only entry when that entry's side is still zero, and otherwise it
 * is added as a new entry on that side with the opposite cost set to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.RMK.ApplicationLayer.Helpers
{
    public static class DivisionAcccountsHeleper
    {
        public static void UpdateAdditionaAccountingsWhenDivision(System.Collections.ObjectModel.ObservableCollection<AdditionalAccounting> additionalAccountings)
        {
            if (additionalAccountings == null)
            {
                throw new ArgumentNullException(nameof(additionalAccountings));
            }

            // Both sums are taken once, before any change, and the two checks exclude each other,
            // so at most one side is updated; equal absolute sums leave the list unchanged.
            decimal summedDueCost = additionalAccountings.Sum(x => x.DueCost);
            decimal summedHaveCost = additionalAccountings.Sum(x => x.HaveCost);

            if (ShouldHaveCostUpdate(summedDueCost, summedHaveCost))
            {
                UpdateHaveCost(additionalAccountings, summedDueCost, summedHaveCost);
            }

            if (ShouldDueCostUpdate(summedDueCost, summedHaveCost))
            {
                UpdateDueCost(additionalAccountings, summedDueCost, summedHaveCost);
            }
        }

        private static bool ShouldHaveCostUpdate(decimal summedDueCost, decimal summedHaveCost)
        {
            return Math.Abs(summedDueCost) > Math.Abs(summedHaveCost);
        }

        private static bool ShouldDueCostUpdate(decimal summedDueCost, decimal summedHaveCost)
        {
            return Math.Abs(summedHaveCost) > Math.Abs(summedDueCost);
        }

        private static void UpdateHaveCost(IList<AdditionalAccounting> additionalAccountings, decimal summedDueCost, decimal summedHaveCost)
        {
            // Signed difference: due 100 and have 60 add a new have entry of 40; a single entry
            // with due 100 and have 0 gets have 100 set directly; due -100 and have 30 give -130.
            decimal additionalAccountingCost = summedDueCost - summedHaveCost;
            if (additionalAccountings.Count == 1 && additionalAccountings[0].HaveCost == 0)
            {
                additionalAccountings[0].SetHaveCost(additionalAccountingCost);
            }
            else
            {
                // The new entry has no due account and a zero due cost, so it only adds to the
                // have total.
                var item = new AdditionalAccounting { HaveCost = additionalAccountingCost, DivisionSide = DocumentSideEnum.Have, DueAccount = null };
                item.SetDueCost(0);
                additionalAccountings.Add(item);
            }
        }

        private static void UpdateDueCost(IList<AdditionalAccounting> additionalAccountings, decimal summedDueCost, decimal summedHaveCost)
        {
            decimal additionalAccountingCost = summedHaveCost - summedDueCost;

            if (additionalAccountings.Count == 1 && additionalAccountings[0].DueCost == 0)
            {
                additionalAccountings[0].SetDueCost(additionalAccountingCost);
            }
            else
            {
                // Mirror of the have case: no have account and a zero have cost, so only the due
                // total grows.
                var item = new AdditionalAccounting { DueCost = additionalAccountingCost, DivisionSide = DocumentSideEnum.Due, HaveAccount = null };
                item.SetHaveCost(0);
                additionalAccountings.Add(item);
            }
        }
    }
}
