using System.Collections.Generic;
using DspDataModel.Data;

namespace DspDataModel
{
    /// <summary>
    /// Gathers one receiver's scans of one band.
    /// </summary>
    public interface IReceiverScanAggregator
    {
        IReadOnlyList<IReceiverScan> Scans { get; }

        void AddScan(IReceiverScan scan);

        void Clear();

        IAmplitudeScan GetSpectrum();
    }

    /// <summary>
    /// Gathers the receivers' scans from FPGA data scans.
    /// </summary>
    public interface IDataAggregator
    {
        int DataCount { get; }

        void AddScan(IFpgaDataScan fpgaDataScan);

        void Clear();

        IDataScan GetDataScan();

        IDataScan GetDataScan(int scanIndex);

        BandCalibrationResult GetCalibrationData(float stepKhz);

        BandCalibrationResult GetCalibrationDataBySignal(float startFrequencyKhz, float stepKhz, int scanCount);

        IAmplitudeScan GetSpectrum();

        IReadOnlyList<IDataScan> GetSpectrums();
    }

    /// <summary>
    /// Per calibration step: the 10 receiver pair phases, the amplitudes and the worst pair's
    /// phase deviation.
    /// </summary>
    public class BandCalibrationResult
    {
        public IReadOnlyList<float[]> Phases { get; }

        public IReadOnlyList<float[]> Amplitudes { get; }

        public IReadOnlyList<float> PhaseDeviations { get; }

        public BandCalibrationResult(float[][] phases, float[][] amplitudes, float[] phaseDeviations)
        {
            Phases = phases;
            Amplitudes = amplitudes;
            PhaseDeviations = phaseDeviations;
        }
    }
}
