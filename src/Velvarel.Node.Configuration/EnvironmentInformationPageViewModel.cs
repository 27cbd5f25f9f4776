/*
 * Drives a node-configuration page that collects the dataset size, rate of change, business-hours
 * throttle schedule and bandwidth capacity. On activation it runs the injected dataset analyzer
 * synchronously over the folder mappings that are not store-only. It converts the byte counts it
 * gets back to rounded GB text and feeds that text through the same setters the user edits. Those
 * setters write into the shared model and then call EvaluateContext, so Valid is recomputed from
 * the model after every change that affects it. AnalysisStarted and AnalysisCompleted bracket each
 * analysis run, together with change notifications for the properties that depend on the
 * analyzer's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

using Velvarel.Node.Application;
using Velvarel.Node.Configuration.Properties;

namespace Velvarel.Node.Configuration
{
    /// <summary>
    /// A view model that acts as an intermediary between the model and view layers to provide data for
    /// creating the machine's environment information as part of the node configuration.
    /// </summary>
    public class EnvironmentInformationPageViewModel : ConfigPageViewModel
    {
        #region view models

        /// <summary>
        /// Injected analyzer that does the work in CollectDatasetValues; its IsCompleted and
        /// IsCanceled flags also decide EntryFieldsVisible.
        /// </summary>
        private IDatasetAnalyzerService datasetAnalyzer;
        /// <summary>
        /// Built once from the same analyzer instance, so the progress view shown while the page is
        /// busy reports on the run started by CollectDatasetValues.
        /// </summary>
        private DatasetAnalysisProgressViewModel progressContent;

        #endregion

        #region properties

        /// <summary>
        /// Event subscribers can use this to take appropriate action before analysis is invoked.
        /// </summary>
        /// <seealso cref="CollectDatasetValues"/>
        public event EventHandler AnalysisStarted;

        /// <summary>
        /// Event subscribers will be notified when analysis has completed.
        /// </summary>
        public event EventHandler AnalysisCompleted;

        /// <summary>
        /// Dataset analysis must block Activated.
        /// </summary>
        /// <inheritdoc/>
        public override bool BlockingOnActivated
        {
            // Makes activation wait for the synchronous analysis in OnActivated, during which
            // BusyMessage and ProgressContent are presented.
            get { return true; }
        }

        /// <inheritdoc/>
        public override string BusyMessage
        {
            get { return Resources.DataAnalysisPageBusyMessage; }
        }

        /// <inheritdoc/>
        public override ViewModelBase ProgressContent
        {
            get { return this.progressContent; }
        }

        public const string DescriptionTextPropertyName = "DescriptionText";
        public string DescriptionText
        {
            // Returns the same resource text in every state, yet its change is still raised at the
            // start and end of each analysis.
            get { return Resources.AnalyzeDatasetAnalysisCompletedDescription; }
        }

        public const string EntryFieldsVisiblePropertyName = "EntryFieldsVisible";
        public bool EntryFieldsVisible
        {
            // Computed from the analyzer, not stored, so it only updates in the view when
            // OnAnalysisStarted or OnAnalysisCompleted raise its change.
            get { return this.datasetAnalyzer.IsCompleted || this.datasetAnalyzer.IsCanceled; }
        }

        public const string TotalSizeTextPropertyName = "TotalSizeText";
        public string TotalSizeText
        {
            get
            {
                return this.totalSizeText;
            }
            set
            {
                // The raw text is kept as typed; the model gets a parsed GB value, so the text and
                // the model value can differ in form.
                this.totalSizeText = value;

                OnPropertyChanged(TotalSizeTextPropertyName);

                // The setter re-parses the text on every assignment, including assignments from
                // the constructor and CollectDatasetValues, so those paths also overwrite
                // Model.DatasetTotalSize.
                double totalSizeGb = ViewModelUtils.ConvertDatasizeText(TotalSizeText);
                Model.DatasetTotalSize = totalSizeGb;

                // Validity depends on DatasetTotalSize being greater than zero, so it must be
                // recomputed after the model write above.
                EvaluateContext();
            }
        }
        private string totalSizeText;

        public InfoBubbleViewModel TotalSizeMoreInfo { get; private set; }

        public const string RateOfChangeTextPropertyName = "RateOfChangeText";
        public string RateOfChangeText
        {
            get
            {
                return this.rateOfChangeText;
            }
            set
            {
                this.rateOfChangeText = value;

                OnPropertyChanged(RateOfChangeTextPropertyName);

                // Same round trip as TotalSizeText: the text is parsed into GB and stored in the
                // model, and Valid requires this value to be zero or more.
                double rateOfChangeGb = ViewModelUtils.ConvertDatasizeText(RateOfChangeText);
                Model.DatasetRateOfChange = rateOfChangeGb;

                EvaluateContext();
            }
        }
        private string rateOfChangeText;

        public InfoBubbleViewModel RateOfChangeMoreInfo { get; private set; }

        public InfoBubbleViewModel IntroInfo { get; private set; }

        public InfoBubbleViewModel ResourceEvaluationsMoreInfo { get; private set; }

        public const string BusinessHoursStartPropertyName = "BusinessHoursStart";
        public TimeSpan BusinessHoursStart
        {
            get { return Model.NodeSettings.Sync.BusinessHourStartTime.TimeOfDay; }
            set
            {
                // Only the time-of-day components survive; the date part is fixed to 1/1/0001 and
                // milliseconds are dropped, so 08:30:15.500 is stored as 08:30:15, and a span of
                // 1.02:00:00 keeps only its hours component and is stored as 02:00:00.
                Model.NodeSettings.Sync.BusinessHourStartTime = new DateTime(1, 1, 1, value.Hours, value.Minutes, value.Seconds);
                OnPropertyChanged(BusinessHoursStartPropertyName);
                // Raised after the model write so listeners read the new start time.
                Model.OnBandwidthThrottleScheduleChanged();
            }
        }
        public const string BusinessHoursEndPropertyName = "BusinessHoursEnd";
        public TimeSpan BusinessHoursEnd
        {
            get { return Model.NodeSettings.Sync.BusinessHoursEndTime.TimeOfDay; }
            set
            {
                // Same conversion as BusinessHoursStart, applied to the end time.
                Model.NodeSettings.Sync.BusinessHoursEndTime = new DateTime(1, 1, 1, value.Hours, value.Minutes, value.Seconds);
                OnPropertyChanged(BusinessHoursEndPropertyName);
                Model.OnBandwidthThrottleScheduleChanged();
            }
        }
        public const string IsSunCheckedPropertyName = "IsSunChecked";
        public bool IsSunChecked
        {
            // BusinessDays is a flag set; each day checkbox reads its own bit, so several days can
            // be checked at once.
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Sunday) != 0; }
            set
            {
                // The guard skips the model write and both notifications when the checkbox already
                // matches the stored bit.
                if (this.IsSunChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Sunday, IsSunCheckedPropertyName);
                }
            }
        }
        public const string IsMonCheckedPropertyName = "IsMonChecked";
        public bool IsMonChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Monday) != 0; }
            set
            {
                if (this.IsMonChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Monday, IsMonCheckedPropertyName);
                }
            }
        }
        public const string IsTueCheckedPropertyName = "IsTueChecked";
        public bool IsTueChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Tuesday) != 0; }
            set
            {
                if (this.IsTueChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Tuesday, IsTueCheckedPropertyName);
                }
            }
        }
        public const string IsWedCheckedPropertyName = "IsWedChecked";
        public bool IsWedChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Wednesday) != 0; }
            set
            {
                if (this.IsWedChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Wednesday, IsWedCheckedPropertyName);
                }
            }
        }
        public const string IsThuCheckedPropertyName = "IsThuChecked";
        public bool IsThuChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Thursday) != 0; }
            set
            {
                if (this.IsThuChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Thursday, IsThuCheckedPropertyName);
                }
            }
        }
        public const string IsFriCheckedPropertyName = "IsFriChecked";
        public bool IsFriChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Friday) != 0; }
            set
            {
                if (this.IsFriChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Friday, IsFriCheckedPropertyName);
                }
            }
        }
        public const string IsSatCheckedPropertyName = "IsSatChecked";
        public bool IsSatChecked
        {
            get { return (Model.NodeSettings.Sync.BusinessDays & ThrottleDayOfWeek.Saturday) != 0; }
            set
            {
                if (this.IsSatChecked != value)
                {
                    this.SetBusinessDays(value, ThrottleDayOfWeek.Saturday, IsSatCheckedPropertyName);
                }
            }
        }

        public const string IsSyncDesiredPropertyName = "IsSyncDesired";
        public bool IsSyncDesired
        {
            // Tests only the Sync bit, so this is also true when both Sync and Storage are
            // desired.
            get { return (Model.NodeTypesDesired & NodeTypes.Sync) == NodeTypes.Sync; }
        }
        public const string IsStorageDesiredPropertyName = "IsStorageDesired";
        public bool IsStorageDesired
        {
            get { return (Model.NodeTypesDesired & NodeTypes.Storage) == NodeTypes.Storage; }
        }

        public const string IsSymmetricDesiredPropertyName = "IsSymmetricDesired";
        public bool IsSymmetricDesired
        {
            // True only when both bits are set; for example, a value holding just Sync gives Sync,
            // which differs from Sync | Storage, so the result is false.
            get { return (Model.NodeTypesDesired & (NodeTypes.Sync | NodeTypes.Storage)) == (NodeTypes.Sync | NodeTypes.Storage); }
        }

        /// <summary>
        /// GB value from the most recent analysis, cleared to 0 at the start of each run and kept
        /// apart from the user-editable TotalSizeText.
        /// </summary>
        private double TotalSizeDiscoveredValue
        {
            get
            {
                return this.totalSizeDiscoveredValue;
            }
            set
            {
                this.totalSizeDiscoveredValue = value;
            }
        }
        private double totalSizeDiscoveredValue;

        /// <summary>
        /// GB rate of change from the most recent analysis, cleared to 0 at the start of each run.
        /// </summary>
        private double RateOfChangeDiscoveredValue
        {
            get
            {
                return this.rateOfChangeDiscoveredValue;
            }
            set
            {
                this.rateOfChangeDiscoveredValue = value;
            }
        }
        private double rateOfChangeDiscoveredValue;

        public InfoBubbleViewModel BandwidthCapacityIntroInfo { get; private set; }

        /// <summary>
        /// Capacity in kb/s stored directly in the model; it holds -1 when the text could not be
        /// converted, which makes EvaluateContext mark the page invalid.
        /// </summary>
        private int UploadSpeed
        {
            get { return this.Model.NodeSettings.UploadBandwidthCapacity; }
            set
            {
                this.Model.NodeSettings.UploadBandwidthCapacity = value;
                // Notifies the model after each write, even when the converted value is unchanged.
                this.Model.OnBandwidthCapacityChanged();
            }
        }

        private int DownloadSpeed
        {
            get { return this.Model.NodeSettings.DownloadBandwidthCapacity; }
            set
            {
                this.Model.NodeSettings.DownloadBandwidthCapacity = value;
                this.Model.OnBandwidthCapacityChanged();
            }
        }

        public const string UploadTextPropertyName = "UploadText";
        public string UploadText
        {
            get
            {
                return this.uploadText;
            }
            set
            {
                this.uploadText = value;
                OnPropertyChanged(UploadTextPropertyName);

                // Conversion uses whatever units are currently selected, so a text change alone
                // reinterprets the number in those units.
                this.SetUploadSpeed(this.UploadText, this.UploadUnits);
            }
        }
        public const string DownloadTextPropertyName = "DownloadText";
        public string DownloadText
        {
            get
            {
                return this.downloadText;
            }
            set
            {
                this.downloadText = value;
                OnPropertyChanged(DownloadTextPropertyName);

                this.SetDownloadSpeed(this.DownloadText, this.DownloadUnits);
            }
        }
        private string uploadText;
        private string downloadText;

        public const string UploadUnitsPropertyName = "UploadUnits";
        public BandwidthUnits UploadUnits
        {
            get
            {
                return this.uploadUnits;
            }
            set
            {
                // Re-converting only on an actual change avoids rewriting the model and raising
                // the capacity notification for a redundant assignment.
                if (this.UploadUnits != value)
                {
                    this.uploadUnits = value;
                    OnPropertyChanged(UploadUnitsPropertyName);

                    // The existing text is reinterpreted in the new units, for example "2" changes
                    // from 2 kb/s to 2000 kb/s when switching from Kbps to Mbps.
                    this.SetUploadSpeed(this.UploadText, this.UploadUnits);
                }
            }
        }
        public const string DownloadUnitsPropertyName = "DownloadUnits";
        public BandwidthUnits DownloadUnits
        {
            get
            {
                return this.downloadUnits;
            }
            set
            {
                if (this.DownloadUnits != value)
                {
                    this.downloadUnits = value;
                    OnPropertyChanged(DownloadUnitsPropertyName);

                    this.SetDownloadSpeed(this.DownloadText, this.DownloadUnits);
                }
            }
        }
        private BandwidthUnits uploadUnits;
        private BandwidthUnits downloadUnits;

        #endregion properties

        /// <summary>
        /// Order matters here: the dataset texts are assigned after the model exists and read back
        /// from it, so assigning them re-stores the model values after parsing the display form.
        /// </summary>
        public EnvironmentInformationPageViewModel(IMachineConfigModel model, IDatasetAnalyzerService datasetAnalyzer)
            : base(model)
        {
            this.DisplayName = Resources.EnvironmentInformationPageName;

            this.IntroInfo = new InfoBubbleViewModel();
            this.IntroInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Medium;
            this.IntroInfo.Message = Resources.EnvironmentInformationPageIntroMoreInfo;

            this.datasetAnalyzer = datasetAnalyzer;
            this.progressContent = new DatasetAnalysisProgressViewModel(this.datasetAnalyzer);

            this.TotalSizeMoreInfo = new InfoBubbleViewModel();
            this.TotalSizeMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Medium;
            this.TotalSizeMoreInfo.Message = Resources.DataAnalysisPageTotalSizeMoreInfo;

            this.RateOfChangeMoreInfo = new InfoBubbleViewModel();
            this.RateOfChangeMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Medium;
            this.RateOfChangeMoreInfo.Message = Resources.DataAnalysisPageRateOfChangeMoreInfo;

            // Goes through the TotalSizeText setter, which writes the parsed value back into
            // Model.DatasetTotalSize and calls EvaluateContext.
            this.TotalSizeText = ViewModelUtils.GetDatasizeValueDisplay(Model.DatasetTotalSize);
            this.RateOfChangeText = ViewModelUtils.GetDatasizeValueDisplay(Model.DatasetRateOfChange);

            this.BandwidthCapacityIntroInfo = new InfoBubbleViewModel();
            this.BandwidthCapacityIntroInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.Medium;
            this.BandwidthCapacityIntroInfo.Message = Resources.BandwidthCapabilityPageMoreInfo;

            string uploadSpeedText;
            BandwidthUnits uploadUnits;
            // A stored capacity of zero or less is treated as not configured and replaced by a
            // default of 1 Mb/s, which the setters below store as 1000 kb/s.
            if (this.UploadSpeed > 0)
            {
                ViewModelUtils.GetSpeedInfo(this.UploadSpeed, out uploadSpeedText, out uploadUnits);
            }
            else
            {
                uploadSpeedText = "1";
                uploadUnits = BandwidthUnits.Mbps;
            }
            // Text is set before units, so the first conversion uses the field's default units;
            // the UploadUnits assignment then re-converts only if the units differ, leaving the
            // model consistent either way.
            this.UploadText = uploadSpeedText;
            this.UploadUnits = uploadUnits;

            string downloadSpeedText;
            BandwidthUnits downloadUnits;
            if (this.DownloadSpeed > 0)
            {
                ViewModelUtils.GetSpeedInfo(this.DownloadSpeed, out downloadSpeedText, out downloadUnits);
            }
            else
            {
                // The download default is 5 Mb/s, stored as 5000 kb/s.
                downloadSpeedText = "5";
                downloadUnits = BandwidthUnits.Mbps;
            }
            this.DownloadText = downloadSpeedText;
            this.DownloadUnits = downloadUnits;

            // Final evaluation after all fields are set, so Valid reflects the complete initial
            // state.
            this.EvaluateContext();
        }

        /// <summary>
        /// Analyze the files to be synced as early as possible because it's a long running process.
        /// </summary>
        /// <inheritdoc/>
        public override void OnActivated()
        {
            // Runs on each activation, so returning to the page re-analyzes and may replace values
            // typed earlier.
            this.CollectDatasetValues();
        }

        protected override void ModelNodesChanged(object sender, EventArgs e)
        {
            // All three properties are derived from Model.NodeTypesDesired, so any change to it
            // has to re-raise each one.
            OnPropertyChanged(IsSyncDesiredPropertyName);
            OnPropertyChanged(IsStorageDesiredPropertyName);
            OnPropertyChanged(IsSymmetricDesiredPropertyName);
        }

        protected override void EvaluateContext()
        {
            // Business hours and days do not affect validity; only the dataset values and both
            // speeds do, with a zero rate of change allowed but a zero size or speed not.
            this.Valid = Model.DatasetTotalSize > 0 && Model.DatasetRateOfChange >= 0 && this.UploadSpeed > 0 && this.DownloadSpeed > 0;
            this.Applicable = true;
        }

        /// <summary>
        /// Convert bytes to GB units and round to 1 decimal place.
        /// </summary>
        /// <param name="sizeInBytes"></param>
        /// <returns></returns>
        private static double ConvertByteToGb(long sizeInBytes)
        {
            // Divides by 1024 three times and rounds to one decimal place with Math.Round's
            // default banker's rounding; for example 5368709120 bytes gives 5.0, and 107374182
            // bytes gives 0.0999... which rounds to 0.1.
            return Math.Round((sizeInBytes / 1024.0 / 1024.0 / 1024.0), 1); // GB
        }

        private static string GetDisplayValueForCancel(double modelValue)
        {
            // A zero value is shown as "0" rather than passed to the display formatter.
            if (modelValue != 0)
            {
                return ViewModelUtils.GetDatasizeValueDisplay(modelValue);
            }
            return 0.ToString();
        }

        /// <summary>
        /// Shared by all instances; used only to record conversions that overflow int.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(EnvironmentInformationPageViewModel));

        /// <summary>
        /// Convert the value represented as speedText in "units" to an integer representation in kb/s.
        /// </summary>
        /// <param name="speedText">The upload or download speed numeric text.</param>
        /// <param name="units">Whether the text represents mbps or kbps.</param>
        /// <returns>The integer value in kbps, if possible. -1 otherwise.</returns>
        private static int ConvertSpeedInfo(string speedText, BandwidthUnits units)
        {
            int output = -1;
            double speedDouble;
            // double.TryParse without a culture argument uses the current culture, so the decimal
            // separator accepted depends on the machine settings.
            if (!double.TryParse(speedText, out speedDouble))
            {
                return output;
            }
            // Negative input is rejected with -1 rather than being stored as a negative capacity.
            if (speedDouble < 0)
            {
                return output;
            }

            switch (units)
            {
                case BandwidthUnits.Kbps:
                    // No conversion required.
                    break;
                case BandwidthUnits.Mbps:
                    // Bandwidth limits are in kb/s, so convert from Mb/s.
                    speedDouble = speedDouble * 1000d;
                    break;
                default:
                    break;
            }
            try
            {
                // The cast truncates toward zero, so "0.5" Kbps gives 0, which EvaluateContext
                // treats as invalid; values beyond int range, for example 3000000 Mbps = 3e9 kb/s,
                // throw inside checked and leave the result at -1.
                output = checked((int)speedDouble);
            }
            catch (OverflowException e)
            {
                log.ErrorFormat("Caught OverflowException when converting double {0} to int. {1}", speedDouble, e);
            }
            return output;
        }

        private void SetBusinessDays(bool value, ThrottleDayOfWeek day, string propertyChangedName)
        {
            // Sets the day's bit when checked and clears it otherwise; for example Monday|Tuesday
            // with Monday unchecked becomes Tuesday, and the other bits are untouched.
            Model.NodeSettings.Sync.BusinessDays = value ? Model.NodeSettings.Sync.BusinessDays | day
                : Model.NodeSettings.Sync.BusinessDays & ~day;
            OnPropertyChanged(propertyChangedName);
            // Raised after the property change so schedule listeners see the updated day set.
            Model.OnBandwidthThrottleScheduleChanged();
        }

        /// <summary>
        /// Analyze the files to be synced as early as possible because it's a long running process.
        /// </summary>
        private void CollectDatasetValues()
        {
            // 107374182 bytes is the smallest byte count that ConvertByteToGb rounds to 0.1, so
            // very small datasets still show a non-zero size.
            const long minimumTotalSize = 107374182L; // 0.1 GB
            const int defaultTotalSizeGb = 50;

            // The reset and the cleared discovered values come before the started notifications,
            // so EntryFieldsVisible is re-read only after the analyzer is reset.
            this.datasetAnalyzer.Reset();
            this.TotalSizeDiscoveredValue = 0;
            this.RateOfChangeDiscoveredValue = 0;

            this.OnAnalysisStarted();

            long totalSize, rateOfChange;
            // The list may be empty when every mapping is store-only or none exist; it is still
            // passed to the analyzer.
            List<string> paths = new List<string>();

            foreach (SyncFolderMapping folderMapping in Model.NodeSettings.Sync.FolderMappings)
            {
                // Do not count paths of type Store only in dataset analysis.
                if (folderMapping.Direction != SyncFolderDirection.StoreOnly)
                {
                    paths.Add(folderMapping.LocalPath);
                }
            }

            string totalSizeValue = string.Empty;
            string rateOfChangeValue = string.Empty;
            try
            {
                // Called synchronously, which is why BlockingOnActivated is true; exceptions other
                // than OperationCanceledException leave this method before the texts are updated
                // or AnalysisCompleted is raised.
                this.datasetAnalyzer.AnalyzeDataset(paths, out totalSize, out rateOfChange);

                // A non-empty dataset is reported as at least 0.1 GB.
                this.TotalSizeDiscoveredValue = totalSize != 0 && totalSize < minimumTotalSize
                    ? ConvertByteToGb(minimumTotalSize)
                    : ConvertByteToGb(totalSize);
                // A total of exactly zero bytes is not shown as zero: the page falls back to the
                // 50 GB default so it can still be valid.
                if (this.TotalSizeDiscoveredValue > 0)
                {
                    totalSizeValue = ViewModelUtils.GetDatasizeValueDisplay(this.TotalSizeDiscoveredValue);
                }
                else
                {
                    totalSizeValue = defaultTotalSizeGb.ToString();
                }

                // Unlike the total size there is no minimum, so a rate below about 0.05 GB rounds
                // to 0.0 and the text stays empty.
                this.RateOfChangeDiscoveredValue = ConvertByteToGb(rateOfChange);
                if (this.RateOfChangeDiscoveredValue > 0)
                {
                    rateOfChangeValue = ViewModelUtils.GetDatasizeValueDisplay(this.RateOfChangeDiscoveredValue);
                }
            }
            catch (OperationCanceledException)
            {
                // Analysis was canceled - fall back to default values.
                totalSizeValue = defaultTotalSizeGb.ToString();
                // The cancel path supplies defaults for both values (50 GB total, 1 GB rate of
                // change) rather than leaving either empty.
                rateOfChangeValue = 1.ToString();
            }

            // Only update the values that have changed.
            if (this.TotalSizeText != totalSizeValue)
            {
                // Assigning through the setter writes the parsed value into the model and
                // re-evaluates validity; the inequality check avoids that work when the text is
                // unchanged.
                this.TotalSizeText = totalSizeValue;
            }

            if (this.RateOfChangeText != rateOfChangeValue)
            {
                this.RateOfChangeText = rateOfChangeValue;
            }

            // Raised only after both texts have been applied, so subscribers and EvaluateContext
            // see the final model values.
            this.OnAnalysisCompleted();
        }

        private void OnAnalysisStarted()
        {
            OnPropertyChanged(DescriptionTextPropertyName);
            OnPropertyChanged(EntryFieldsVisiblePropertyName);

            // The delegate is copied to a local before the null check so an unsubscribe between
            // the check and the call cannot leave a null invocation.
            var started = this.AnalysisStarted;
            if (started != null)
            {
                started(this, EventArgs.Empty);
            }
        }

        private void OnAnalysisCompleted()
        {
            OnPropertyChanged(DescriptionTextPropertyName);
            // The analyzer is now completed or canceled, so EntryFieldsVisible is re-raised for
            // the view to show the entry fields.
            OnPropertyChanged(EntryFieldsVisiblePropertyName);

            // Re-evaluated here because the text setters may have been skipped when the values
            // were unchanged.
            this.EvaluateContext();

            var completed = this.AnalysisCompleted;
            if (completed != null)
            {
                completed(this, EventArgs.Empty);
            }
        }

        private void SetUploadSpeed(string speedText, BandwidthUnits units)
        {
            // An unparsable, negative or overflowing entry is stored as -1 kb/s and then reported
            // invalid by EvaluateContext.
            this.UploadSpeed = ConvertSpeedInfo(speedText, units);
            EvaluateContext();
        }

        private void SetDownloadSpeed(string speedText, BandwidthUnits units)
        {
            // Same conversion as SetUploadSpeed, for the download capacity; Valid needs both
            // speeds above zero.
            this.DownloadSpeed = ConvertSpeedInfo(speedText, units);
            EvaluateContext();
        }
    }
}
