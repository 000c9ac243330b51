/*
 * Hosts the plan module's master screen. It owns the creation, preview and preview-settings child
 * view models, exposes the command plugins, and tracks which of the two plan components is shown.
 * The constructor stores the children, filters the commands, subscribes to ComponentChangedEvent,
 * passes the settings' PreviewSettings to the preview, and asks the account service to set up
 * accounts if needed. A ComponentChangedEvent reloads the chosen child and then switches
 * CurrentPlanComponent to it. Print or export requests are routed to actions exposed by the
 * preview child, and Dispose unsubscribes, disposes each child and clears the references.
 */
using System.Collections.Generic;
using System.Linq;
using Prism.Commands;
using Prism.Events;
using Sage.PL.App.Interfaces.Commands;
using Sage.PL.Common.Interfaces;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Enum;
using Sage.PL.RMK.ApplicationLayer.Events;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class RmkMasterViewModel : RMKViewModelBase
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IRmkModuleNavigator rmkModuleNavigator;
        private readonly IAccountDataService accountDataService;
        /// <summary>
        /// The RE commands
        /// </summary>
        private IEnumerable<ICommandPlugin<RmkCommandModel>> _commands;
        /// <summary>
        /// Gets or sets the commands.
        /// </summary>
        /// <value>
        /// The RE commands.
        /// </value>
        public IEnumerable<ICommandPlugin<RmkCommandModel>> Commands
        {
            get
            {
                return _commands;
            }
            set
            {
                _commands = value;
                OnPropertyChanged(nameof(Commands));
            }
        }

        /// <summary>
        /// Keeps every injected command, while Commands leaves out the one headed "Modyfikuj".
        /// </summary>
        private IEnumerable<ICommandPlugin<RmkCommandModel>> _allcommands;

        public RmkMasterViewModel(IEnumerable<ICommandPlugin<RmkCommandModel>> commands,
            RmkPlanCreationComponentViewModel rmkPlanCreationComponentViewModel, 
            RmkPlanPreviewComponentViewModel rmkPlanPreviewComponentViewModel, 
            PlanPreviewSettingsViewModel planPreviewSettingsViewModel,
            IEventAggregator eventAggregator, IRmkModuleNavigator rmkModuleNavigator, IAccountDataService accountDataService, ICommonLayoutSettingsService settingsService, ILoginService loginService) : base(loginService, settingsService)
        {
            // Starts with no component; the setter skips the notification here because the value
            // is already null.
            CurrentPlanComponent = null;
            RmkPlanCreationComponentViewModel = rmkPlanCreationComponentViewModel;
            RmkPlanPreviewComponentViewModel = rmkPlanPreviewComponentViewModel;
            PlanPreviewSettingsViewModel = planPreviewSettingsViewModel;
            this.eventAggregator = eventAggregator;
            this.rmkModuleNavigator = rmkModuleNavigator;
            this.accountDataService = accountDataService;
            // Order matters: the children are assigned above before InitializeChildViewModels
            // reads PlanPreviewSettingsViewModel and RmkPlanPreviewComponentViewModel.
            SetCommands(commands);
            InitializeEvents();
            InitializeChildViewModels();
            SetUpStartData();
        }
        private void SetCommands(IEnumerable<ICommandPlugin<RmkCommandModel>> commands)
        {
            _allcommands = commands;
            // Where is lazy, so Commands re-filters _allcommands each time it is enumerated.
            Commands = _allcommands.Where(c => c.HeaderInfo != "Modyfikuj");
        }

        private void SetUpStartData()
        {
            accountDataService.SetUpAccountsIfNeeded();
        }

        private void InitializeChildViewModels()
        {
            // Gives the preview component the settings model's PreviewSettings;
            // PrintOrExportViewModel is created here rather than injected.
            RmkPlanPreviewComponentViewModel.PreviewSettings = PlanPreviewSettingsViewModel.PreviewSettings;
            PrintOrExportViewModel = new PrintOrExportViewModel();
        }

        private RmkPlanComponent? _currentPlanComponent;
        public RmkPlanComponent? CurrentPlanComponent
        {
            get
            {
                return _currentPlanComponent;
            }
            set
            {
                // Notifies only on a real change, so setting the current component again raises
                // nothing.
                if (_currentPlanComponent != value)
                {
                    _currentPlanComponent = value;
                    OnPropertyChanged(nameof(CurrentPlanComponent));
                }
            }
        }

        private RmkPlanCreationComponentViewModel rmkPlanCreationComponentViewModel;
        private RmkPlanPreviewComponentViewModel rmkPlanPreviewComponentViewModel;

        public RmkPlanCreationComponentViewModel RmkPlanCreationComponentViewModel
        {
            get => rmkPlanCreationComponentViewModel; private set
            {
                if (rmkPlanCreationComponentViewModel != value)
                {
                    rmkPlanCreationComponentViewModel = value;
                    OnPropertyChanged(nameof(RmkPlanCreationComponentViewModel));
                }
            }
        }
        public RmkPlanPreviewComponentViewModel RmkPlanPreviewComponentViewModel
        {
            get => rmkPlanPreviewComponentViewModel; private set
            {
                if (rmkPlanPreviewComponentViewModel != value)
                {
                    rmkPlanPreviewComponentViewModel = value;
                    OnPropertyChanged(nameof(RmkPlanPreviewComponentViewModel));
                }
            }
        }

        public PrintOrExportViewModel PrintOrExportViewModel
        { get; private set; }

        public PlanPreviewSettingsViewModel PlanPreviewSettingsViewModel
        { get; private set; }

        /// <summary>
        /// True when the selected creation row has Id 0 and no non-document row in the creation
        /// list names its AccountFullNumber as parent. E.g. a selected "201-1" with Id 0 counts as
        /// an account only if no account row has ParentAccountNumber "201-1".
        /// </summary>
        public bool SelectedCreationDocumentIsAccount =>
            SelectedCreationDocumentRecord != null && SelectedCreationDocumentRecord.Id == 0 &&
            !rmkPlanCreationComponentViewModel.Accounts.Any(x =>
                x.IsCreationDocument() == false && x.ParentAccountNumber == SelectedCreationDocumentRecord.AccountFullNumber);
        /// <summary>
        /// False when nothing is selected or the creation child is gone.
        /// </summary>
        public bool SelectedRecordIsCreationDocument => SelectedCreationDocumentRecord?.IsCreationDocument() ?? false;
        public FK.Api.BusinessLayer.Entities.RMK.DocumentRecord SelectedCreationDocumentRecord => rmkPlanCreationComponentViewModel?.SelectedItem;

        private void InitializeEvents()
        {
            eventAggregator.GetEvent<ComponentChangedEvent>().Subscribe(OnComponentChanged);
        }

        public void UnsubscribeEvents()
        {
            eventAggregator.GetEvent<ComponentChangedEvent>().Unsubscribe(OnComponentChanged);
        }

        /// <summary>
        /// Reloads before switching. The preview's ReloadAsync is not awaited, and the creation
        /// Reload returns at its first await, so either view may appear before its data arrives.
        /// </summary>
        private void OnComponentChanged(RmkViewComponentType type)
        {
            if (type == RmkViewComponentType.Creation)
            {
                RmkPlanCreationComponentViewModel.Reload();
                SwitchToRmkPlanCreationView(); 
            }
            else if (type == RmkViewComponentType.Preview)
            {
                RmkPlanPreviewComponentViewModel.ReloadAsync();
                SwitchToRmkPlanPreviewView();
            }
        }

        public void SwitchToRmkPlanCreationView()
        {
            CurrentPlanComponent = RmkPlanComponent.Creation;
        }

        public void SwitchToRmkPlanPreviewView()
        {
            CurrentPlanComponent = RmkPlanComponent.Preview;
        }

        /// <summary>
        /// Excel passes the full settings to the export action, and Printer passes only the range
        /// type to the print action; other output types and unset actions do nothing.
        /// </summary>
        public void PrintOrExport(PrintOrExportViewModel printOrExportViewModel)
        {
            if (printOrExportViewModel.ReportOutputType == ReportOutputType.Excel)
            {
                rmkPlanPreviewComponentViewModel.ExportToExcelAction?.Invoke(printOrExportViewModel.GetSettings());
            }
            else if (printOrExportViewModel.ReportOutputType == ReportOutputType.Printer)
            {
                rmkPlanPreviewComponentViewModel.PrintDataAction?.Invoke(printOrExportViewModel.ReportRangeType);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribes first so no ComponentChangedEvent reaches children being disposed;
            // base.Dispose runs after the children.
            if (disposing)
            {
                UnsubscribeEvents();

                PlanPreviewSettingsViewModel.Dispose();
                rmkPlanPreviewComponentViewModel.Dispose();
                rmkPlanCreationComponentViewModel.Dispose();
                PrintOrExportViewModel.Dispose();

                PlanPreviewSettingsViewModel = null;
                rmkPlanPreviewComponentViewModel = null;
                rmkPlanCreationComponentViewModel = null;
                PrintOrExportViewModel = null;
            }
            base.Dispose(disposing);
        }
    }
}
