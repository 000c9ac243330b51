// Stand-in for the host program itself: builds the container over the in-memory data, registers
// the host's services and views, and loads the module by calling RmkModule.Register.
using System.Collections.Generic;
using Prism.Events;
using Sage.PL.App.Interfaces.Commands;
using Sage.PL.Common.Interfaces;
using Sage.PL.Company.Interfaces.Services;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.Host
{
    public class StandInHost
    {
        public StandInHost(HostData data)
        {
            Data = data;
            Container = new ServiceFactory();
            Messages = new MessagesStandIn();
            Navigator = new ModuleNavigatorStandIn(Container);
            Dimensioning = new DimensioningStandIn(data);

            var events = new EventAggregator();
            var services = new HostServices(data);
            var plans = new BillingPlanRepository(data);
            var documents = new DocumentRepository(data);
            var accounts = new BillingPlanAccountsRepository(data);
            var creationRecords = new BillingPlanCreationRecordsRepository(data);
            var periods = new PeriodRepository(data);
            var commands = new List<ICommandPlugin<RmkCommandModel>>
            {
                new CommandPlugin("Dodaj"), new CommandPlugin("Modyfikuj"), new CommandPlugin("Usuń"), new CommandPlugin("Zatwierdź"),
                new CommandPlugin("Odblokuj"), new CommandPlugin("Rozlicz")
            };

            Container.Register<IEventAggregator>(_ => events);
            Container.Register<IDateProvider>(_ => services);
            Container.Register<ILoginService>(_ => services);
            Container.Register<IUserOperationsHistoryService>(_ => services);
            Container.Register<ICompanyDataService>(_ => services);
            Container.Register<ISettingsService>(_ => services);
            Container.Register<ICommonLayoutSettingsService>(_ => services);
            Container.Register<IBillingPlanRepository>(_ => plans);
            Container.Register<IBillBillingPlanRepository>(_ => plans);
            Container.Register<IBillingPlanPreviewRecordsRepository>(_ => plans);
            Container.Register<IDocumentRepository>(_ => documents);
            Container.Register<IDocumentDefinitionRepository>(_ => documents);
            Container.Register<IBillingPlanAccountsRepository>(_ => accounts);
            Container.Register<IBillingPlanCreationRecordsRepository>(_ => creationRecords);
            Container.Register<IPeriodRepository>(_ => periods);
            Container.Register<IShowMessage>(_ => Messages);
            Container.Register<IRmkModuleNavigator>(_ => Navigator);
            Container.Register<IBillingPlanDimensioningUIService>(_ => Dimensioning);
            Container.Register<IEnumerable<ICommandPlugin<RmkCommandModel>>>(_ => commands);

            RmkModule.Register(Container);
        }

        public HostData Data { get; }
        public IServiceFactory Container { get; }
        public MessagesStandIn Messages { get; }
        public ModuleNavigatorStandIn Navigator { get; }
        public DimensioningStandIn Dimensioning { get; }
    }
}
