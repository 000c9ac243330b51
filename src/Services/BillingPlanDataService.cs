/*
 * Supplies data for the billing-plan preview, scoped to the month periods of the financial year
 * that the date provider reports as current. One method returns the stored preview records for
 * those months; the other builds column definitions, two per month, for the due (Wn) and have (Ma)
 * amounts.
 */
using System.Collections.Generic;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.DTOs;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories;

namespace Sage.PL.RMK.ApplicationLayer.Services
{
    public sealed class BillingPlanDataService : IBillingPlanDataService
    {
        private readonly IBillingPlanPreviewRecordsRepository billingPlanPreviewRecordsRepository;
        private readonly IPeriodRepository periodRepository;
        private readonly IDateProvider dateProvider;

        public BillingPlanDataService(IBillingPlanPreviewRecordsRepository billingPlanPreviewRecordsRepository, IPeriodRepository periodRepository, IDateProvider dateProvider)
        {
            this.billingPlanPreviewRecordsRepository = billingPlanPreviewRecordsRepository;
            this.periodRepository = periodRepository;
            this.dateProvider = dateProvider;
        }

        public IEnumerable<FK.Api.BusinessLayer.Entities.RMK.BillingPlanRecord> GetPlanDetailsData()
        {
            // The year id is read from the date provider on every call, so each result follows
            // whichever year is current at that moment.
            var currentYearId = this.dateProvider.GetCurrentYearId();
            var allMonthsForCurrentYear = this.periodRepository.ReadMonthPeriodsForFinancialYear(currentYearId);

            return this.billingPlanPreviewRecordsRepository.ReadAllFor(allMonthsForCurrentYear);
        }

        public IEnumerable<AdditionalFieldsDefinition> GetAdditionalFieldsDefinitions()
        {
            var currentYearId = this.dateProvider.GetCurrentYearId();
            var allMonthsForCurrentYear = this.periodRepository.ReadMonthPeriodsForFinancialYear(currentYearId);

            var definitions = new List<AdditionalFieldsDefinition>();
            // Each month yields a Due definition and then a Have definition, with identical Label
            // and Name and the month formatted as yyyy-MM; 12 months give 24 definitions,
            // alternating Due and Have.
            foreach (var month in allMonthsForCurrentYear)
            {
                definitions.Add(new AdditionalFieldsDefinition { Label = $"Wn {month.ToString("yyyy-MM")}", Month = month, Name = $"Wn {month.ToString("yyyy-MM")}", FieldType = FieldType.Due });
                definitions.Add(new AdditionalFieldsDefinition { Label = $"Ma {month.ToString("yyyy-MM")}", Month = month, Name = $"Ma {month.ToString("yyyy-MM")}", FieldType = FieldType.Have });
            }

            return definitions;
        }
    }
}
