using System.Collections.Generic;

namespace DspDataModel.Data
{
    /// <summary>
    /// Amplitudes in dB, one per bin.
    /// </summary>
    public interface IAmplitudeBand
    {
        float[] Amplitudes { get; }

        int Count { get; }
    }

    public interface IAmplitudeScan : IAmplitudeBand
    {
        int BandNumber { get; }
    }

    /// <summary>
    /// One receiver's scan; phases in degrees 0..360, one per bin.
    /// </summary>
    public interface IReceiverScan : IAmplitudeScan
    {
        float[] Phases { get; }
    }

    /// <summary>
    /// One scan per receiver, taken at the same time.
    /// </summary>
    public interface IFpgaDataScan
    {
        IReadOnlyList<IReceiverScan> Scans { get; }
    }

    public class AmplitudeScan : IAmplitudeScan
    {
        public float[] Amplitudes { get; }

        public int Count => Amplitudes.Length;

        public int BandNumber { get; }

        public AmplitudeScan(float[] amplitudes, int bandNumber)
        {
            Amplitudes = amplitudes;
            BandNumber = bandNumber;
        }
    }

    public class ReceiverScan : AmplitudeScan, IReceiverScan
    {
        public float[] Phases { get; }

        public ReceiverScan(float[] amplitudes, float[] phases, int bandNumber)
            : base(amplitudes, bandNumber)
        {
            Phases = phases;
        }
    }

    public class FpgaDataScan : IFpgaDataScan
    {
        public IReadOnlyList<IReceiverScan> Scans { get; }

        public FpgaDataScan(IReadOnlyList<IReceiverScan> scans)
        {
            Scans = scans;
        }
    }
}
