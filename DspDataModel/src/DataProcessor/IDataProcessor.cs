using System.Collections.Generic;
using DspDataModel.Correlator;
using DspDataModel.Data;

namespace DspDataModel.DataProcessor
{
    /// <summary>
    /// Finds signals in data scans.
    /// </summary>
    public interface IDataProcessor
    {
        void ReloadRadioPathTable(string radioPathTableFilename);

        void SetCorrelationType(int type);

        IPhaseCorrelator PhaseCorrelator { get; }

        IScanReadTimer ScanReadTimer { get; set; }

        ProcessResult GetSignals(IDataScan dataScan, ScanProcessConfig config);
    }

    /// <summary>
    /// How long one scan takes to read; handed in by the caller.
    /// </summary>
    public interface IScanReadTimer
    {
        float ScanReadTimeMs { get; }
    }

    public class ProcessResult
    {
        public IReadOnlyList<ISignal> Signals { get; }

        /// <summary>
        /// The sub-scans' signals before merging, or null.
        /// </summary>
        public IReadOnlyList<ISignal> RawSignals { get; }

        public ProcessResult(IReadOnlyList<ISignal> signals, IReadOnlyList<ISignal> rawSignals)
        {
            Signals = signals;
            RawSignals = rawSignals;
        }
    }

    public class ScanProcessConfig
    {
        public bool UseDirectionFinding { get; set; }

        /// <summary>
        /// Detection threshold in dB.
        /// </summary>
        public float Threshold { get; set; }

        /// <summary>
        /// Where to look for signals; null is the whole band.
        /// </summary>
        public IReadOnlyList<FrequencyRange> FrequencyRanges { get; set; }

        /// <summary>
        /// Number of sub-scans that each give a bearing.
        /// </summary>
        public int DirectionAveragingCount { get; set; } = 1;

        /// <summary>
        /// Number of scans in each sub-scan.
        /// </summary>
        public int ScanAveragingCount { get; set; } = 1;

        public bool CalculateHighQualityPhases { get; set; }
    }
}
