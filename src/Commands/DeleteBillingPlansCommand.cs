/*
 * Deletes billing plans one id at a time. For each id the repository first decides whether
 * deletion is allowed. A deletable plan is recorded in the user operations history and then
 * removed. A plan that is not deletable causes a validation message naming its parent document,
 * and the loop moves on to the next id. A refusal never stops the remaining ids from being
 * processed.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Commands
{
    public sealed class DeleteBillingPlansCommand : IBusinessCommand
    {
        public IEnumerable<BillingPlanId> BillingPlanIds { get; }

        public DeleteBillingPlansCommand(IEnumerable<BillingPlanId> billingPlanIds)
        {
            BillingPlanIds = billingPlanIds;
        }
    }

    public sealed class DeleteBillingPlansCommandHandler : IBusinessCommandHandler<DeleteBillingPlansCommand>
    {
        private readonly IBillingPlanRepository billingPlanRepository;
        private readonly BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService;
        private IDocumentRepository documentRepository;
        private IRmkModuleNavigator rmkModuleNavigator;

        public DeleteBillingPlansCommandHandler(IBillingPlanRepository billingPlanRepository, BillingPlanToUserOperationsHistoryDataService billingPlanToUserOperationsHistoryDataService,
                                                IDocumentRepository documentRepository, IRmkModuleNavigator rmkModuleNavigator)
        {
            this.billingPlanRepository = billingPlanRepository;
            this.billingPlanToUserOperationsHistoryDataService = billingPlanToUserOperationsHistoryDataService;
            this.documentRepository = documentRepository;
            this.rmkModuleNavigator = rmkModuleNavigator;
        }

        public Envelope Handle(DeleteBillingPlansCommand command)
        {
            // ToList enumerates the incoming sequence once, so the loop works on a fixed snapshot
            // of ids.
            foreach (var billingPlanId in command.BillingPlanIds.ToList())
            {
                if (billingPlanRepository.CanDeleteBillingPlan(billingPlanId))
                {
                    // History is written before Delete and is given the repository, so it runs
                    // while the plan is still stored.
                    billingPlanToUserOperationsHistoryDataService.LogDeletingPlan(new[] { billingPlanId }, billingPlanRepository);

                    billingPlanRepository.Delete(billingPlanId);
                }
                else
                {
                    // Note the argument order, parent year id first and parent document id second;
                    // the document supplies the name and date shown to the user.
                    DocumentDTO documentDto = documentRepository.ReadDocumentByIdAndYearId(billingPlanId.ParentDocumentYearId, billingPlanId.ParentDocumentId);
                    rmkModuleNavigator.ShowRMKDeletingFalseValidationMessage(documentDto.Name, documentDto.DocumentDate);
                }
            }

            // Ok is returned even when some or all plans were refused, so callers learn of
            // refusals only through the messages shown above.
            return Envelope.Ok();
        }
    }
}
