/*
 * Carries billing-plan requests as command objects and runs each through its handler: billing one
 * installment period, confirming plans and creating a plan. Every handler first changes data
 * through a billing-plan repository and only then writes to the user-operations history service,
 * which reads plans back from that repository, so the history sees the already changed state.
 * Handlers return an Envelope: Ok on success, or Error with a Polish message.
 */
using Sage.PL.FK.Api.BusinessLayer;

using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.Interfaces.Enums;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Commands
{
    /// <summary>
    /// Inputs for billing one installment period across several plans; only BillingName can be
    /// changed after construction.
    /// </summary>
    public sealed class BillBillingPlanInstallmentPeriodCommand : IBusinessCommand
    {
        public BillBillingPlanInstallmentPeriodCommand(List<BillingPlanId> billingPlanIds, DateTime installmentPeriod, string billingName, DocumentDefinitionDTO selectedDocumentType)
        {
            this.BillingName = billingName;
            this.SelectedDocumentType = selectedDocumentType;
            this.BillingPlanIds = billingPlanIds;
            InstallmentPeriod = installmentPeriod;
        }

        public string BillingName { get; set; }
        public DocumentDefinitionDTO SelectedDocumentType { get; }
        public List<BillingPlanId> BillingPlanIds { get; }
        public DateTime InstallmentPeriod { get; }
    }

    public sealed class BillBillingPlanInstallmentPeriodCommandHandler : IBusinessCommandHandler<BillBillingPlanInstallmentPeriodCommand>
    {
        private readonly IBillBillingPlanRepository billBillingPlanRepository;
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;

        public BillBillingPlanInstallmentPeriodCommandHandler(
            IBillingPlanRepository billingPlanRepository,
            IBillBillingPlanRepository billBillingPlanRepository,
            BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService)
        {
            this.billBillingPlanRepository = billBillingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
            this.billingPlanRepository = billingPlanRepository;
        }


        /// <summary>
        /// Hands the whole billing to the repository in one call and turns its result code into an
        /// Envelope; history is written only after a Sucessfull result.
        /// </summary>
        public Envelope Handle(BillBillingPlanInstallmentPeriodCommand command)
        {
            BillBillingPlanResult result = this.billBillingPlanRepository.BillInstallmentPeriod(command.BillingPlanIds, command.InstallmentPeriod, command.BillingName, command.SelectedDocumentType);

            if (result == BillBillingPlanResult.DocumentNotFound)
            {
                return Envelope.Error("Nie znaleziono rat do rozliczenia.");
            }

            if (result == BillBillingPlanResult.DocumentAlreadyExist)
            {
                return Envelope.Error("Nie znaleziono rat do rozliczenia.");
            }

            // Any result other than the two codes above and Sucessfull ends here as a generic
            // error, so it never reaches the logging step.
            if (result != BillBillingPlanResult.Sucessfull)
            {
                return Envelope.Error("Operacja nie została wykonana.");
            }

            // The logger reads each plan again and looks up the installment whose month equals
            // InstallmentPeriod, so it gets the same ids and period that were just billed.
            this.billingPlanToUserOperationsHistoryDataService.LogBillingPlan(command.BillingPlanIds, this.billingPlanRepository, command.InstallmentPeriod);

            return Envelope.Ok();
        }
    }

    public sealed class ConfirmBillingPlansCommandHandler : IBusinessCommandHandler<ConfirmBillingPlansCommand>
    {
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;

        public ConfirmBillingPlansCommandHandler(IBillingPlanRepository billingPlanRepository, Services.BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService)
        {
            this.billingPlanRepository = billingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
        }

        public Envelope Handle(ConfirmBillingPlansCommand command)
        {
            // Confirms all given plans in one repository call; logging comes second because it
            // reads each plan back and records one CONFIRM entry per id.
            this.billingPlanRepository.Confirm(command.BillingPlanIds);

            this.billingPlanToUserOperationsHistoryDataService.LogConfimingPlan(command.BillingPlanIds, billingPlanRepository);

            return Envelope.Ok();
        }
    }

    /// <summary>
    /// Pairs a new plan with the installment periods to set on it before saving.
    /// </summary>
    public sealed class CreateBillingPlanCommand : IBusinessCommand
    {
        public CreateBillingPlanCommand(BillingPlan billingPlan, IReadOnlyList<BillingPlanInstallmentPeriod> installments)
        {
            this.BillingPlan = billingPlan;
            this.Installments = installments;
        }

        public BillingPlan BillingPlan { get; }
        public IReadOnlyList<BillingPlanInstallmentPeriod> Installments { get; }
    }

    public sealed class ConfirmBillingPlansCommand : IBusinessCommand
    {
        public ConfirmBillingPlansCommand(IEnumerable<BillingPlanId> billingPlanIds)
        {
            // ToList copies the incoming sequence once, so a lazy or later-modified source cannot
            // change which ids the handler confirms and then logs.
            this.BillingPlanIds = billingPlanIds.ToList();
        }

        public IEnumerable<BillingPlanId> BillingPlanIds { get; }
    }

    public sealed class CreateBillingPlanCommandHandler : IBusinessCommandHandler<CreateBillingPlanCommand>
    {
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;

        public CreateBillingPlanCommandHandler(IBillingPlanRepository billingPlanRepository, BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService)
        {
            this.billingPlanRepository = billingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
        }

        public Envelope Handle(CreateBillingPlanCommand command)
        {
            BillingPlan billingPlanToSave = command.BillingPlan;
            // Periods are attached before Create so they are saved with the plan, and before
            // logging because LogCreatingPlan reads the first period and the period count; the
            // command's own BillingPlan instance is modified here.
            billingPlanToSave.UpdateInstallmentPeriods(command.Installments);
            this.billingPlanRepository.Create(billingPlanToSave);

            this.billingPlanToUserOperationsHistoryDataService.LogCreatingPlan(billingPlanToSave);
            return Envelope.Ok();
        }
    }
}
