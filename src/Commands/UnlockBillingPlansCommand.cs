/*
 * Unlocks a batch of billing plans with a single repository call and then records the unlock in
 * the user operations history. Unlocking comes first, so the history entry is written only after
 * Unlock returns without throwing. The handler always returns Ok when it completes. Exceptions
 * from the repository or the history service propagate unless a wrapping decorator converts them.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Commands
{
    public sealed class UnlockBillingPlansCommand : IBusinessCommand
    {
        public IEnumerable<BillingPlanId> BillingPlanIds { get; }

        public UnlockBillingPlansCommand(IEnumerable<BillingPlanId> billingPlanIds)
        {
            BillingPlanIds = billingPlanIds;
        }
    }

    public sealed class UnlockBillingPlansCommandHandler : IBusinessCommandHandler<UnlockBillingPlansCommand>
    {
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;

        public UnlockBillingPlansCommandHandler(IBillingPlanRepository billingPlanRepository, BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService)
        {
            this.billingPlanRepository = billingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
        }

        public Envelope Handle(UnlockBillingPlansCommand command)
        {
            billingPlanRepository.Unlock(command.BillingPlanIds.ToList());

            // The original enumerable is passed here rather than the list built above, so a lazy
            // sequence is evaluated a second time.
            billingPlanToUserOperationsHistoryDataService.LogUnlockingPlan(command.BillingPlanIds, billingPlanRepository);

            return Envelope.Ok();
        }
    }
}
