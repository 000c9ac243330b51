/*
 * Drives the module's master view model through a test host: the module opens with no plan
 * component selected and without a command headed "Modyfikuj". Publishing a ComponentChangedEvent
 * on the Prism event aggregator switches the master between its creation and preview components,
 * which then load their rows asynchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.RMK.ApplicationLayer.Enum;
using Sage.PL.RMK.ApplicationLayer.Events;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Xunit;

namespace Sage.PL.RMK.Tests
{
    public class ModuleTests
    {
        [Fact]
        public async Task OpenTheModule_HidesModifyCommandAndSwitchesViews()
        {
            var host = TestHost.Create();
            var master = host.Resolve<RmkMasterViewModel>();
            var events = host.Resolve<IEventAggregator>();

            Assert.DoesNotContain(master.Commands, x => x.HeaderInfo == "Modyfikuj");
            Assert.Equal(5, master.Commands.Count());
            Assert.Null(master.CurrentPlanComponent);

            events.GetEvent<ComponentChangedEvent>().Publish(RmkViewComponentType.Creation);
            Assert.Equal(RmkPlanComponent.Creation, master.CurrentPlanComponent);
            // The creation component loads its accounts after Publish has returned, so the test
            // polls until Accounts is set rather than asserting at once.
            await TestHost.WaitUntil(() => master.RmkPlanCreationComponentViewModel.Accounts != null);
            Assert.Equal(new[] { "640", "640", "640", "640" }, master.RmkPlanCreationComponentViewModel.Accounts.Select(x => x.AccountFullNumber));

            // A plan is created for record 11 before switching, so the preview has that plan's
            // rows to list once IsLoading drops.
            host.CreatePlan(11);
            events.GetEvent<ComponentChangedEvent>().Publish(RmkViewComponentType.Preview);
            Assert.Equal(RmkPlanComponent.Preview, master.CurrentPlanComponent);
            await TestHost.WaitUntil(() => !master.RmkPlanPreviewComponentViewModel.IsLoading);
            Assert.Equal(new[] { "1/11/0", "640" }, master.RmkPlanPreviewComponentViewModel.PlanDetails.Select(x => x.Id));
        }
    }
}
