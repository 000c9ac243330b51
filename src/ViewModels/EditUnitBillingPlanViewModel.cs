/*
 * Wraps a UnitBillingPlanComponentViewModel for editing one billing plan. UpdateBillingPlan saves
 * through the component, publishes a PreviewRecordsChangedEventHandler event with this view model
 * as sender, and then reads the plan's dimension status from the repository. It raises
 * IncompleteDimensioningMessageDone when dimensions exist but the required ones are not set.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using System;

    using Prism.Events;

    using Sage.PL.Common.Interfaces;
    using Sage.PL.FK.Api.Interfaces.Events;
    using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
    using Sage.PL.Users.Interfaces.Services;

    public class EditUnitBillingPlanViewModel : RMKViewModelBase
    {
        #region services
        private readonly IEventAggregator eventAggregator;

        private readonly IBillingPlanRepository billingPlanRepository;
        #endregion

        #region events
        public event EventHandler IncompleteDimensioningMessageDone;
        #endregion
        #region properties
        public UnitBillingPlanComponentViewModel Vm { get; private set; }
        #endregion
        public EditUnitBillingPlanViewModel(
            UnitBillingPlanComponentViewModel vm,
            IEventAggregator eventAggregator,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService,
            IBillingPlanRepository billingPlanRepository)
            : base(loginService, commonSettingsService)
        {
            this.Vm = vm;
            this.eventAggregator = eventAggregator;
            this.billingPlanRepository = billingPlanRepository;
        }

        /// <summary>
        /// Write-only; forwards the flag to the wrapped component, whose ReadOnly UpdateBillingPlan
        /// checks.
        /// </summary>
        public bool ReadOnly
        {
            set { this.Vm.ReadOnly = value; }
        }

        private void IncompleteDimensioningMessageExecute()
        {
            // Raised with null event args.
            if (this.IncompleteDimensioningMessageDone != null)
            {
                this.IncompleteDimensioningMessageDone(this, null);
            }
        }

        public void UpdateBillingPlan()
        {
            // Saving in read-only mode throws rather than returning, so callers must not offer
            // saving while ReadOnly is set.
            if (this.Vm.ReadOnly)
            {
                throw new Exception("Zapis w trybie tylko do odczytu.");
            }
            this.Vm.UpdateBillingPlan();
            this.eventAggregator.GetEvent<PreviewRecordsChangedEventHandler>().Publish(new PreviewRecordsChangedArgs(this));
            var status = this.billingPlanRepository.ReadDimensionsStatus(this.Vm.BillingPlan.BillingPlanId);
            if (status.areDimensions && !status.areRequiredDimensionsSet)
            {
                this.IncompleteDimensioningMessageExecute();
            }
        }

        /// <summary>
        /// Disposes the wrapped component along with this view model and clears the reference, so
        /// Vm is null afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            this.Vm.Dispose();
            this.Vm = null;
        }
    }
}
