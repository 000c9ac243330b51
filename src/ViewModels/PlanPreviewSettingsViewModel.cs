/*
 * Edits the user's plan preview filter, stores it as JSON in a user-level setting, and keeps open
 * instances in step through a Prism event. The constructor subscribes, creates the commit command
 * and loads the stored values, writing defaults on first use. The separate bindable properties
 * hold the state. PreviewSettings packs them into, or unpacks them from, an immutable DTO.
 * CommitSettings saves and broadcasts; other instances save and adopt the values, the sender
 * ignores its own event, and RestoreOriginalValues returns to the values loaded at start.
 */
using Prism.Commands;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Interfaces.Enums;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.RMK.ApplicationLayer.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class PlanPreviewSettingsViewModel : RMKViewModelBase
    {
        readonly IEventAggregator eventAggregator;
        readonly IPeriodRepository periodRepository;
        readonly IDateProvider dateProvider;

        private readonly ISettingsService settingsService;

        ShownBillingKind showBillingKind;
        bool dontShownFullyBilled;
        PeriodsType selectedPeriodType;
        bool dueInstallments;
        bool haveInstallments;

        /// <summary>
        /// Captured only in InitializeSettings. Commits and received events leave it as it is, so
        /// RestoreOriginalValues goes back to the load-time values even after a commit.
        /// </summary>
        private PreviewSettingsDto originalObject;

        /// <summary>
        /// Filled lazily on the first read of PeriodsTypes.
        /// </summary>
        IEnumerable<PeriodsType> periodsTypes;

        public PlanPreviewSettingsViewModel(IEventAggregator eventAggregator, IPeriodRepository periodRepository, IDateProvider dateProvider, ISettingsService settingsService, ICommonLayoutSettingsService commonSettingsService, ILoginService loginService) : base(loginService, commonSettingsService)
        {
            this.eventAggregator = eventAggregator;
            this.periodRepository = periodRepository;
            this.dateProvider = dateProvider;
            this.settingsService = settingsService;

            this.eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Subscribe(OnPreviewSettingsChanged);
            CommitSettingsCommand = new DelegateCommand(CommitSettings);

            // Assigning PreviewSettings here reads PeriodsTypes, so the current year's financial
            // periods are loaded from the repository during construction.
            InitializeSettings();
        }

        public void InitializeSettings()
        {
            const string CREATION_ID = "RMKFilterSettings";

            // On first use, defaults are saved at once, with fully billed plans hidden; they are
            // also the original values.
            if (!settingsService.IsExist(SettingsLevel.User, CREATION_ID))
            {
                PreviewSettings = new PreviewSettingsDto(
                    dontShownFullyBilled: true);
                originalObject = PreviewSettings;
                SaveSettings(PreviewSettings);
            }
            else
            {
                settingsService.ReadSettings(SettingsLevel.User, CREATION_ID, out string value);

                // Newtonsoft fills the get-only properties through the constructor, whose
                // parameter names match them.
                PreviewSettings = JsonConvert.DeserializeObject<PreviewSettingsDto>(value);
                // This reads the getter, which rebuilds the DTO from the properties. A saved
                // period that matches no listed period therefore comes back as null, meaning all
                // periods.
                originalObject = PreviewSettings;
            }
        }

        void SaveSettings(PreviewSettingsDto previewSettings)
        {
            const string CREATION_ID = "RMKFilterSettings";
            settingsService.SaveSettings(SettingsLevel.User, CREATION_ID, JsonConvert.SerializeObject(previewSettings));
        }

        void InitializePeriods()
        {
            short yearId = dateProvider.GetCurrentYearId();
            var finacialPeriods = periodRepository.ReadFinancialPeriods(yearId);
            // The first entry has a null date and stands for all periods. FirstOrDefault fallbacks
            // therefore pick it, followed by one entry per financial period of the current year.
            var periods = new List<PeriodsType> { new PeriodsType(null) };
            periods.AddRange(finacialPeriods.Select(x => new PeriodsType(x)));

            periodsTypes = periods;
        }
        void OnPreviewSettingsChanged(PreviewSettingsChangedArgs obj)
        {
            // Skipping its own event stops the committing instance from saving and applying the
            // same values a second time.
            if (obj.Sender == this)
            {
                return;
            }

            SaveSettings(obj.PreviewSettings);
            PreviewSettings = obj.PreviewSettings;
        }

        void CommitSettings()
        {
            // The values are saved before they are published, so receivers, which save too, never
            // run ahead of this instance's stored value.
            SaveSettings(PreviewSettings);

            var args = new PreviewSettingsChangedArgs(this, PreviewSettings);
            eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Publish(args);
        }

        public DelegateCommand CommitSettingsCommand { get; set; }
        public ShownBillingKind ShownBillingKind
        {
            get => showBillingKind;
            set
            {
                showBillingKind = value;
                OnPropertyChanged("ShownBillingKind");
            }
        }

        public bool DontShownFullyBilled
        {
            get => dontShownFullyBilled;
            set
            {
                dontShownFullyBilled = value;
                OnPropertyChanged("DontShownFullyBilled");
            }
        }

        public IEnumerable<PeriodsType> PeriodsTypes
        {
            get
            {
                if (periodsTypes == null)
                {
                    InitializePeriods();
                }

                return periodsTypes;
            }
            set => periodsTypes = value;
        }

        public PeriodsType SelectedPeriodType
        {
            // With nothing selected, or after a stored period found no match, the getter reports
            // the all-periods entry.
            get => selectedPeriodType ?? PeriodsTypes.FirstOrDefault();
            set
            {
                selectedPeriodType = value;
                OnPropertyChanged("SelectedPeriodType");
            }
        }

        public bool DueInstallments
        {
            get => dueInstallments;
            set
            {
                dueInstallments = value;
                OnPropertyChanged("DueInstallments");
            }
        }

        public bool HaveInstallments
        {
            get => haveInstallments;
            set
            {
                haveInstallments = value;
                OnPropertyChanged("HaveInstallments");
            }
        }

        public PreviewSettingsDto PreviewSettings
        {
            get
            {
                // Each read builds a new DTO, so callers get a snapshot that later property
                // changes do not alter.
                return new PreviewSettingsDto(HaveInstallments,
                        DueInstallments, SelectedPeriodType?.Date,
                        ShownBillingKind, DontShownFullyBilled);
            }
            private set
            {
                ShownBillingKind = value.ShownBillingKind;
                DontShownFullyBilled = value.DontShownFullyBilled;
                // The match uses full DateTime equality against the current year's period dates. A
                // period from another year, or a null, selects no entry and falls back to all
                // periods.
                SelectedPeriodType = PeriodsTypes.FirstOrDefault(x => x.Date == value.Period);
                DueInstallments = value.DueInstallments;
                HaveInstallments = value.HaveInstallments;
            }
        }

        public void RestoreOriginalValues()
        {
            PreviewSettings = originalObject;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Unsubscribe(OnPreviewSettingsChanged);
            }

            base.Dispose(disposing);
        }
    }

    public class PeriodsType
    {
        public PeriodsType(DateTime? date)
        {
            Date = date;
        }

        public DateTime? Date { get;}
        public string Description
        {
            get
            {
                if (Date != null)
                {
                    // The full month name and four-digit year, formatted in the current culture.
                    // Entries without a date get a fixed label instead.
                    return Date.Value.ToString("MMMM yyyy");
                }

                return "Wszystkie okresy";
            }
        }
    }

    /// <summary>
    /// Immutable. By default both installment flags are true, there is no period, all plans are
    /// shown and fully billed ones are included. The first-use defaults change only the last of
    /// these. Each setter returns a changed copy.
    /// </summary>
    public class PreviewSettingsDto
    {
        public PreviewSettingsDto(bool haveInstallments = true, bool dueInstallments = true, DateTime? period = null,
            ShownBillingKind shownBillingKind = ShownBillingKind.ShownAllPlans, bool dontShownFullyBilled = false)
        {
            HaveInstallments = haveInstallments;
            Period = period;
            DueInstallments = dueInstallments;
            ShownBillingKind = shownBillingKind;
            DontShownFullyBilled = dontShownFullyBilled;
        }

        public PreviewSettingsDto SetHaveInstallments(bool value)
        {
            return new PreviewSettingsDto(value, DueInstallments, Period, ShownBillingKind, DontShownFullyBilled);
        }

        public PreviewSettingsDto SetDueInstallments(bool value)
        {
            return new PreviewSettingsDto(HaveInstallments, value, Period, ShownBillingKind, DontShownFullyBilled);
        }

        public bool HaveInstallments { get; }
        public bool DueInstallments { get; }
        public DateTime? Period { get; }
        public ShownBillingKind ShownBillingKind { get; }
        public bool DontShownFullyBilled { get; }
    }
}
