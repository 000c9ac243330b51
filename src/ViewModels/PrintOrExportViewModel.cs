/*
 * Holds a report dialog's print-or-export choices for binding. Only output type and range raise
 * change notifications. GetSettings copies the range and the two export flags into a new settings
 * object, while the output type stays on the view model.
 */
using Sage.PL.Common.Wpf.ViewModel;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    /// <summary>
    /// Drukuj lub Eksportuj
    /// </summary>
    public class PrintOrExportViewModel : ViewModelBase
    {
        public ReportOutputType ReportOutputType
        {
            get => reportOutputType;
            set
            {
                reportOutputType = value;
                OnPropertyChanged("ReportOutputType");
            }
        }

        public ReportRangeType ReportRangeType
        {
            get => reportRangeType;
            set
            {
                reportRangeType = value; OnPropertyChanged("ReportRangeType");
            }
        }

        /// <summary>
        /// These two setters raise no PropertyChanged. Changes made in code will not refresh a
        /// bound view.
        /// </summary>
        public bool OpenFileAfterExport { get => openFileAfterExport; set => openFileAfterExport = value; }
        public bool UseAlternativeExport { get => useAlternativeExport; set => useAlternativeExport = value; }

        private ReportOutputType reportOutputType;
        private ReportRangeType reportRangeType;
        private bool openFileAfterExport;
        private bool useAlternativeExport;

        /// <summary>
        /// Each call returns a new object that reads the backing fields directly.
        /// </summary>
        public PrintOrExportSettings GetSettings()
        {
            return new PrintOrExportSettings
            {
                Range = this.reportRangeType,
                OpenFileAfterExport = this.openFileAfterExport,
                UseAlternativeExport = this.useAlternativeExport
            };
        }
    }


    public class PrintOrExportSettings
    {
        public ReportRangeType Range { get; set; }
        public bool OpenFileAfterExport { get; set; }
        public bool UseAlternativeExport { get; set; }

    }
}
