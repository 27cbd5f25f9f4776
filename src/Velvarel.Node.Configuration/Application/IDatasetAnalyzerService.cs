/*
 * Contract for measuring dataset paths, returning total size and daily change through out
 * parameters, with cancel and reset.
 */
using System.Collections.Generic;

namespace Velvarel.Node.Application
{
    public interface IDatasetAnalyzerService
    {
        void AnalyzeDataset(IList<string> datasetPaths, out long totalSize, out long dailyRateOfChange);

        bool IsCompleted { get;}
        bool IsCanceled { get;}

        void Cancel();
        void Reset();
    }
}
