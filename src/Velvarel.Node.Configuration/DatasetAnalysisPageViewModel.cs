/*
 * Runs a dataset analysis each time the page is activated and turns the byte counts it returns
 * into editable size texts stored on the machine model. CollectDatasetValues gathers the local
 * paths of every sync folder mapping whose direction is not Out and passes them to the analyzer.
 * It converts the returned byte totals to gigabytes and assigns them through the TotalSizeText and
 * RateOfChangeText setters, which parse the text back into the model and re-validate the page. The
 * same analyzer instance is handed to the progress view model, so its skip command can cancel the
 * run, and this page sees that cancellation as OperationCanceledException. AnalysisStarted and
 * AnalysisCompleted are raised around each run that either succeeds or is canceled.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using System.Collections.Generic;
    using log4net;
    using Velvarel.Node.Application;

    public class DatasetAnalysisPageViewModel : ConfigPageViewModel
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DatasetAnalysisPageViewModel));

        public const string TotalSizeTextPropertyName = "TotalSizeText";
        public const string RateOfChangeTextPropertyName = "RateOfChangeText";
        public const string DescriptionTextPropertyName = "DescriptionText";
        public const string EntryFieldsVisiblePropertyName = "EntryFieldsVisible";

        /// <summary>
        /// Shared with progressContent; its IsCompleted and IsCanceled flags drive
        /// EntryFieldsVisible.
        /// </summary>
        private IDatasetAnalyzerService datasetAnalyzer = null;

        private DatasetAnalysisProgressViewModel progressContent;
        private string totalSizeText;
        private string rateOfChangeText;
        private double totalSizeDiscoveredValue = 0;
        private double rateOfChangeDiscoveredValue = 0;

        /// <summary>
        /// Initializes a new instance of the DatasetAnalysisPageViewModel class.
        /// </summary>
        public DatasetAnalysisPageViewModel(IMachineConfigModel model, IDatasetAnalyzerService datasetAnalyzer)
            : base(model)
        {
            DisplayName = Velvarel.Node.Configuration.Properties.Resources.DatasetAnalysisPageName;

            this.datasetAnalyzer = datasetAnalyzer;

            // The progress content gets the same analyzer, so skipping in the progress view
            // cancels the analysis that this page started.
            progressContent = new DatasetAnalysisProgressViewModel(this.datasetAnalyzer);

            TotalSizeMoreInfo = new InfoBubbleViewModel();
            TotalSizeMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
            TotalSizeMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.DataAnalysisPageTotalSizeMoreInfo;

            RateOfChangeMoreInfo = new InfoBubbleViewModel();
            RateOfChangeMoreInfo.InfoType = InfoBubbleViewModel.InfoBubbleType.MoreInfo;
            RateOfChangeMoreInfo.Message = Velvarel.Node.Configuration.Properties.Resources.DataAnalysisPageRateOfChangeMoreInfo;

            // Seeds the texts from the model. Each setter parses its text back into the model and
            // calls EvaluateContext, so afterwards the model holds the parsed form of its own
            // values.
            TotalSizeText = ViewModelUtils.GetDatasizeValueDisplay(Model.DatasetTotalSize);
            RateOfChangeText = ViewModelUtils.GetDatasizeValueDisplay(Model.DatasetRateOfChange);

            EvaluateContext();
        }

        #region Events

        public event EventHandler AnalysisStarted;

        public event EventHandler AnalysisCompleted;

        #endregion

        #region Public Properties

        public override bool BlockingOnActivated
        {
            get { return true; }
        }

        public override string BusyMessage
        {
            get
            {
                return Velvarel.Node.Configuration.Properties.Resources.DataAnalysisPageBusyMessage;
            }
        }

        public override ViewModelBase ProgressContent
        {
            get { return progressContent; }
        }

        public string DescriptionText
        {
            get
            {
                return Velvarel.Node.Configuration.Properties.Resources.AnalyzeDatasetAnalysisCompletedDescription;
            }
        }

        public bool EntryFieldsVisible
        {
            // Hidden while an analysis is running and shown once the analyzer reports that it
            // completed or was canceled. It has no setter, so OnAnalysisStarted and
            // OnAnalysisCompleted re-announce it.
            get { return datasetAnalyzer.IsCompleted || datasetAnalyzer.IsCanceled; }
        }

        public string TotalSizeText
        {
            get
            {
                return this.totalSizeText;
            }

            // Every assignment, including one made from code, writes the parsed size into
            // Model.DatasetTotalSize and re-runs validation, so the model follows whatever the
            // user types.
            set
            {
                this.totalSizeText = value;
                this.OnPropertyChanged(TotalSizeTextPropertyName);

                double result = ViewModelUtils.ConvertDatasizeText(TotalSizeText);
                Model.DatasetTotalSize = result;

                EvaluateContext();
            }
        }

        public InfoBubbleViewModel TotalSizeMoreInfo { get; private set; }

        public string RateOfChangeText
        {
            get
            {
                return this.rateOfChangeText;
            }

            set
            {
                this.rateOfChangeText = value;
                this.OnPropertyChanged(RateOfChangeTextPropertyName);

                double result = ViewModelUtils.ConvertDatasizeText(RateOfChangeText);
                Model.DatasetRateOfChange = result;

                EvaluateContext();
            }
        }

        public InfoBubbleViewModel RateOfChangeMoreInfo { get; private set; }

        #endregion

        #region Private Properties

        private double TotalSizeDiscoveredValue
        {
            get { return totalSizeDiscoveredValue; }
            set { totalSizeDiscoveredValue = value; }
        }

        private double RateOfChangeDiscoveredValue
        {
            get { return rateOfChangeDiscoveredValue; }
            set { rateOfChangeDiscoveredValue = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Every activation starts a fresh analysis. A successful run overwrites values typed
        /// earlier.
        /// </summary>
        public override void OnActivated()
        {
            CollectDatasetValues();
        }

        #endregion

        protected override void EvaluateContext()
        {
            // Applicable only when the node type flags include BackupEnabled. Valid needs a
            // positive total size and a non-negative rate, so a total of 0 blocks the page while a
            // rate of 0 is accepted.
            Applicable = ((Model.NodeTypes & NodeTypes.BackupEnabled) == NodeTypes.BackupEnabled);
            Valid = Model.DatasetTotalSize > 0 && Model.DatasetRateOfChange >= 0;
        }

        #region Private Static Methods

        private static double ConvertByteToGb(long sizeInBytes)
        {
            // Divides by 1024^3 and rounds to one decimal place; for example, 5,368,709,120 bytes
            // gives 5.0 and 1,610,612,736 bytes gives 1.5.
            return Math.Round(sizeInBytes / 1073741824.0, 1);
        }

        private static string GetDisplayValueForCancel(double modelValue)
        {
            // A zero model value is shown as the literal "0" instead of going through the
            // formatter.
            return modelValue == 0 ? "0" : ViewModelUtils.GetDatasizeValueDisplay(modelValue);
        }

        #endregion

        #region Private Methods

        private void CollectDatasetValues()
        {
            // Resets the analyzer before OnAnalysisStarted re-announces EntryFieldsVisible, which
            // reads the analyzer's flags.
            datasetAnalyzer.Reset();
            TotalSizeDiscoveredValue = 0;
            RateOfChangeDiscoveredValue = 0;

            OnAnalysisStarted();

            long payloadSizeInBytes = 0;
            long changeRateInBytes = 0;

            var analysisFolders = new List<string>();

            // Only mappings whose direction is not Out are measured, and the resulting path list
            // may be empty.
            foreach (SyncFolderMapping folder in Model.NodeSettings.Sync.FolderMappings)
            {
                if (folder.Direction != SyncFolderDirection.Out)
                {
                    analysisFolders.Add(folder.LocalPath);
                }
            }

            try
            {
                // If the analysis is canceled, neither setter below is reached, so the model still
                // holds its previous values, which the catch block re-displays and writes back
                // through the setters.
                datasetAnalyzer.AnalyzeDataset(analysisFolders, out payloadSizeInBytes, out changeRateInBytes);

                // A non-zero payload under 107374182 bytes is raised to that floor, so a small
                // dataset never shows as 0.0. For example, 50,000,000 bytes would round to 0.0 but
                // becomes 0.1 here, while exactly 0 bytes stays 0 and then fails validation.
                TotalSizeDiscoveredValue = payloadSizeInBytes != 0 && payloadSizeInBytes < 107374182L ? ConvertByteToGb(107374182L) : ConvertByteToGb(payloadSizeInBytes);
                TotalSizeText = ViewModelUtils.GetDatasizeValueDisplay(TotalSizeDiscoveredValue);

                // The change rate has no floor, so anything under 0.05 GB rounds to 0.0, which
                // EvaluateContext still accepts.
                RateOfChangeDiscoveredValue = ConvertByteToGb(changeRateInBytes);
                RateOfChangeText = ViewModelUtils.GetDatasizeValueDisplay(RateOfChangeDiscoveredValue);
            }
            catch (OperationCanceledException)
            {
                // this exception can be thrown by AnalyzeDataset() when the analysis is canceled
                TotalSizeText = GetDisplayValueForCancel(Model.DatasetTotalSize);
                RateOfChangeText = GetDisplayValueForCancel(Model.DatasetRateOfChange);
            }

            // Reached after success and after cancellation alike. Any other exception from the
            // analyzer skips it and propagates to the caller.
            OnAnalysisCompleted();
        }

        private void OnAnalysisStarted()
        {
            OnPropertyChanged(DescriptionTextPropertyName);
            OnPropertyChanged(EntryFieldsVisiblePropertyName);
            // The delegate is copied to a local before the null check, so a handler removed
            // between the check and the call cannot cause a null invocation.
            var handler = AnalysisStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnAnalysisCompleted()
        {
            OnPropertyChanged(DescriptionTextPropertyName);
            OnPropertyChanged(EntryFieldsVisiblePropertyName);
            // Validation runs again before AnalysisCompleted is raised, so its listeners see the
            // final Valid and Applicable state.
            EvaluateContext();
            var handler = AnalysisCompleted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
