/*
 * Fills the host's IServiceFactory in three groups: data services, then command handlers, then
 * view models. Every registration is a lambda that resolves its dependencies from the container it
 * is given. Each command handler goes through RegisterHandler, which keys it by
 * IBusinessCommandHandler<TCommand> and wraps it in BuisnessExceptionToMessageDecorator. Services
 * taken from the container but not registered here, such as repositories, IDateProvider,
 * ILoginService and IRmkModuleNavigator, must already be there when a registered type is resolved.
 */
using System.Collections.Generic;
using Prism.Events;
using Sage.PL.App.Interfaces.Commands;
using Sage.PL.Common.Interfaces;
using Sage.PL.Company.Interfaces.Services;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Commands.Decorators;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer
{
    /// <summary>
    /// The module's start: the host calls Register when it loads the module, and the module puts
    /// its services, command handlers and view models into the host's container.
    /// </summary>
    public static class RmkModule
    {
        /// <summary>
        /// The lambdas run only when the container invokes them. Resolving any registered type
        /// therefore needs every service in its chain to be registered by then, whether it is
        /// registered here or by the host.
        /// </summary>
        public static void Register(IServiceFactory container)
        {
            // Registered under its interface. The creation, master, accounts and no-document
            // creation view models resolve it through IAccountDataService.
            container.Register<IAccountDataService>(c => new AccountDataService(c.Resolve<IBillingPlanAccountsRepository>(),
                c.Resolve<IBillingPlanCreationRecordsRepository>(), c.Resolve<IDateProvider>(), c.Resolve<IPeriodRepository>(),
                c.Resolve<ICommonLayoutSettingsService>()));
            container.Register<IBillingPlanDataService>(c => new BillingPlanDataService(c.Resolve<IBillingPlanPreviewRecordsRepository>(),
                c.Resolve<IPeriodRepository>(), c.Resolve<IDateProvider>()));
            // With no type argument, the type is inferred from the lambda, so this service is
            // keyed by its concrete class. All six handlers below resolve it by that class.
            container.Register(c => new BillingPlanToUserOperationsHistoryDataService(c.Resolve<IUserOperationsHistoryService>(),
                c.Resolve<ILoginService>(), c.Resolve<IDateProvider>(), c.Resolve<IDocumentRepository>()));
            // Gets the container itself rather than single services. The preview, unit plan, new
            // plan and billing creation view models resolve it by its concrete class.
            container.Register(c => new MessageDispatcher(c));

            // Each handler goes through RegisterHandler rather than container.Register. TCommand
            // is inferred from the handler's IBusinessCommandHandler<TCommand> interface, so the
            // decorator is registered under that interface. Registering a handler directly would
            // leave it unwrapped.
            RegisterHandler(container, c => new BillBillingPlanInstallmentPeriodCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<IBillBillingPlanRepository>(), c.Resolve<BillingPlanToUserOperationsHistoryDataService>()));
            RegisterHandler(container, c => new ConfirmBillingPlansCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<BillingPlanToUserOperationsHistoryDataService>()));
            RegisterHandler(container, c => new CreateBillingPlanCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<BillingPlanToUserOperationsHistoryDataService>()));
            // Unlike the other handlers, the delete handler also takes IDocumentRepository and
            // IRmkModuleNavigator.
            RegisterHandler(container, c => new DeleteBillingPlansCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<BillingPlanToUserOperationsHistoryDataService>(), c.Resolve<IDocumentRepository>(), c.Resolve<IRmkModuleNavigator>()));
            RegisterHandler(container, c => new UnlockBillingPlansCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<BillingPlanToUserOperationsHistoryDataService>()));
            RegisterHandler(container, c => new UpdateBillingPlanCommandHandler(c.Resolve<IBillingPlanRepository>(),
                c.Resolve<BillingPlanToUserOperationsHistoryDataService>()));

            // The view models are registered by their concrete classes. RmkMasterViewModel below
            // resolves this one, the preview view model and the settings view model.
            container.Register(c => new RmkPlanCreationComponentViewModel(c.Resolve<IAccountDataService>(), c.Resolve<IEventAggregator>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(), c.Resolve<IShowMessage>()));
            container.Register(c => new RmkPlanPreviewComponentViewModel(c.Resolve<IBillingPlanDataService>(), c.Resolve<IRmkModuleNavigator>(),
                c.Resolve<IEventAggregator>(), c.Resolve<ICompanyDataService>(), c.Resolve<MessageDispatcher>(), c.Resolve<IShowMessage>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
            container.Register(c => new PlanPreviewSettingsViewModel(c.Resolve<IEventAggregator>(), c.Resolve<IPeriodRepository>(),
                c.Resolve<IDateProvider>(), c.Resolve<ISettingsService>(), c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
            // The command plugins come from whatever the container returns for
            // IEnumerable<ICommandPlugin<RmkCommandModel>>. No plugin is registered in this
            // method.
            container.Register(c => new RmkMasterViewModel(c.Resolve<IEnumerable<ICommandPlugin<RmkCommandModel>>>(),
                c.Resolve<RmkPlanCreationComponentViewModel>(), c.Resolve<RmkPlanPreviewComponentViewModel>(),
                c.Resolve<PlanPreviewSettingsViewModel>(), c.Resolve<IEventAggregator>(), c.Resolve<IRmkModuleNavigator>(),
                c.Resolve<IAccountDataService>(), c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
            container.Register(c => new AccountsViewModel(c.Resolve<IAccountDataService>(), c.Resolve<IEventAggregator>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(), c.Resolve<IDateProvider>(), c.Resolve<IShowMessage>()));
            container.Register(c => new InstallmentsCreationComponentViewModel(c.Resolve<IPeriodRepository>(), c.Resolve<IDateProvider>(),
                c.Resolve<IBillingPlanAccountsRepository>(), c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
            // NewPlanMasterViewModel, EditUnitBillingPlanViewModel and
            // EditGroupBillingPlanViewModel each resolve this view model. Whether they share one
            // instance depends on the lifetime the container gives it.
            container.Register(c => new UnitBillingPlanComponentViewModel(c.Resolve<IRmkModuleNavigator>(), c.Resolve<IBillingPlanRepository>(),
                c.Resolve<MessageDispatcher>(), c.Resolve<IBillingPlanAccountsRepository>(), c.Resolve<IShowMessage>(), c.Resolve<IDateProvider>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(), c.Resolve<IPeriodRepository>(),
                c.Resolve<IBillingPlanDimensioningUIService>()));
            container.Register(c => new NewPlanMasterViewModel(c.Resolve<UnitBillingPlanComponentViewModel>(),
                c.Resolve<InstallmentsCreationComponentViewModel>(), c.Resolve<MessageDispatcher>(), c.Resolve<IShowMessage>(),
                c.Resolve<IPeriodRepository>(), c.Resolve<IEventAggregator>(), c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
            container.Register(c => new EditUnitBillingPlanViewModel(c.Resolve<UnitBillingPlanComponentViewModel>(), c.Resolve<IEventAggregator>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(), c.Resolve<IBillingPlanRepository>()));
            // targetBillingPlan is set by an object initializer, which runs after the constructor
            // returns. The constructor therefore still sees it unset.
            container.Register(c => new EditGroupBillingPlanViewModel(c.Resolve<IPeriodRepository>(), c.Resolve<IDateProvider>(),
                c.Resolve<IBillingPlanAccountsRepository>(), c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(),
                c.Resolve<IShowMessage>())
            {
                targetBillingPlan = c.Resolve<UnitBillingPlanComponentViewModel>()
            });
            container.Register(c => new BillingCreationViewModel(c.Resolve<IDocumentDefinitionRepository>(), c.Resolve<IPeriodRepository>(),
                c.Resolve<IDateProvider>(), c.Resolve<MessageDispatcher>(), c.Resolve<IShowMessage>(), c.Resolve<ICommonLayoutSettingsService>(),
                c.Resolve<ILoginService>()));
            container.Register(c => new BillingPlanWithoutDocumentCreationViewModel(c.Resolve<IRmkModuleNavigator>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>(), c.Resolve<IBillingPlanAccountsRepository>(),
                c.Resolve<IDateProvider>(), c.Resolve<IShowMessage>(), c.Resolve<IAccountDataService>()));
            container.Register(c => new PlanCorrectionViewModel(c.Resolve<IBillingPlanCreationRecordsRepository>(), c.Resolve<IDateProvider>(),
                c.Resolve<ICommonLayoutSettingsService>(), c.Resolve<ILoginService>()));
        }

        /// <summary>
        /// The handler is created through create inside the decorator's lambda. It is built only
        /// when the container invokes that lambda, together with its decorator.
        /// </summary>
        private static void RegisterHandler<TCommand>(IServiceFactory container, System.Func<IServiceFactory, IBusinessCommandHandler<TCommand>> create)
            where TCommand : IBusinessCommand
        {
            // Consumers asking for IBusinessCommandHandler<TCommand> get the decorator, and the
            // bare handler is reachable only through it.
            container.Register<IBusinessCommandHandler<TCommand>>(c => new BuisnessExceptionToMessageDecorator<TCommand>(create(c)));
        }
    }
}
