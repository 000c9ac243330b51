/*
 * Applies an edit to a stored billing plan. The handler reads the plan, replaces its correction
 * documents with the ones in the command, replaces its installment periods, saves it, and logs the
 * change. All changes go to the loaded domain object before UpdateBillingPlan persists it. Logging
 * then runs on that same object after the save.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Commands
{
    public sealed class UpdateBillingPlanCommand : IBusinessCommand
    {
        public UpdateBillingPlanCommand(BillingPlanId billingPlanId, IEnumerable<BillingPlanInstallmentPeriod> installmentPeriods, IEnumerable<BillingPlanCorrectionDocument> correctionDocuments)
        {
            BillingPlanId = billingPlanId;
            InstallmentPeriods = installmentPeriods;
            CorrectionDocuments = correctionDocuments;
        }

        public BillingPlanId BillingPlanId { get; }
        public IEnumerable<BillingPlanInstallmentPeriod> InstallmentPeriods { get; }

        public IEnumerable<BillingPlanCorrectionDocument> CorrectionDocuments { get; }
    }

    public sealed class UpdateBillingPlanCommandHandler : IBusinessCommandHandler<UpdateBillingPlanCommand>
    {
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;

        public UpdateBillingPlanCommandHandler(IBillingPlanRepository billingPlanRepository, BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService)
        {
            this.billingPlanRepository = billingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
        }

        public Envelope Handle(UpdateBillingPlanCommand command)
        {
            // The result of Read is used without a null check, so behavior for an unknown id
            // depends on the repository.
            var loadedBillingPlan = billingPlanRepository.Read(command.BillingPlanId);

            // A null list and an empty list are treated alike; both leave the plan with its
            // corrections cleared.
            if (command.CorrectionDocuments != null && command.CorrectionDocuments.Any())
            {
                // Clearing first means the command's list replaces the existing corrections
                // instead of being appended to them.
                loadedBillingPlan.ClearCorrectionDocuments();
                foreach (var correction in command.CorrectionDocuments)
                {
                    loadedBillingPlan.AddAndSetValueOfCorrectionDocument(correction, false);
                }
            }
            else
            {
                loadedBillingPlan.ClearCorrectionDocuments();
            }

            // InstallmentPeriods is passed exactly as given, so a null value is handled by
            // UpdateInstallmentPeriods.
            loadedBillingPlan.UpdateInstallmentPeriods(command.InstallmentPeriods);
            billingPlanRepository.UpdateBillingPlan(loadedBillingPlan);

            billingPlanToUserOperationsHistoryDataService.LogUpdatingPlan(loadedBillingPlan);

            return Envelope.Ok();
        }
    }
}
