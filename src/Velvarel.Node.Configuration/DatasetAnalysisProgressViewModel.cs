/*
 * Supplies the text and the skip command shown while a dataset analysis runs. The skip command
 * cancels through the analyzer instance passed in, which the dataset analysis page also holds.
 */
namespace Velvarel.Node.Configuration
{
    using Velvarel.Node.Application;

    public class DatasetAnalysisProgressViewModel : ViewModelBase
    {
        private IDatasetAnalyzerService datasetAnalyzer;

        public DatasetAnalysisProgressViewModel(IDatasetAnalyzerService datasetAnalyzer)
        {
            this.datasetAnalyzer = datasetAnalyzer;
            SkipAnalysisCommand = new ViewModelCommand(SkipAnalysisCommandExecute);
        }

        public IViewModelCommand SkipAnalysisCommand { get; private set; }

        public string DescriptionText
        {
            get
            {
                return Velvarel.Node.Configuration.Properties.Resources.AnalyzeDatasetAnalyzingDescription;
            }
        }

        public string SkipCommandText
        {
            get
            {
                return Velvarel.Node.Configuration.Properties.Resources.AnalyzeDatasetSkipCommandText;
            }
        }

        /// <summary>
        /// Cancel the analysis
        /// </summary>
        private void SkipAnalysisCommandExecute(object param)
        {
            // The page's CollectDatasetValues handles a canceled run by catching
            // OperationCanceledException and keeping the model's previous values.
            datasetAnalyzer.Cancel();
        }
    }
}
