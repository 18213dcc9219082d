using System;
using System.Collections.Generic;
using System.Linq;
using DspDataModel.AmplitudeCalulators;

namespace DspDataModel.Data
{
    /// <summary>
    /// The scans of several receivers over several time samples, with their merged spectrum.
    /// </summary>
    public interface IDataScan : IAmplitudeScan
    {
        /// <summary>
        /// The scans by receiver, each in time order.
        /// </summary>
        IReadOnlyList<IReadOnlyList<IReceiverScan>> ReceiverScans { get; }

        /// <summary>
        /// The same receivers with their scans offset..offset+count-1.
        /// </summary>
        IDataScan SubScan(int offset, int count);

        /// <summary>
        /// True when some receiver's scan at that time has a bin from..to above the threshold.
        /// </summary>
        bool IsAnySampleAboveThreshold(int sampleIndex, int from, int to, float threshold);

        /// <summary>
        /// Bins from..to of the first receiver's scans, one list per time sample.
        /// </summary>
        IReadOnlyList<IReadOnlyList<float>> GetAmplitudeBands(int from, int to);
    }

    public class DataScan : IDataScan
    {
        private readonly IAmplitudeCalculator _calculator;
        private float[] _amplitudes;

        public IReadOnlyList<IReadOnlyList<IReceiverScan>> ReceiverScans { get; }

        /// <summary>
        /// The calculator's merge of every held scan, made on first use.
        /// </summary>
        public float[] Amplitudes => _amplitudes ??= _calculator.CalculateAmplitudes(
            ReceiverScans.SelectMany(scans => scans).Select(scan => scan.Amplitudes).ToArray());

        public int Count => Amplitudes.Length;

        public int BandNumber => ReceiverScans[0][0].BandNumber;

        public DataScan(IReadOnlyList<IReceiverScan>[] scansByReceiver, IAmplitudeCalculator calculator)
        {
            ReceiverScans = scansByReceiver;
            _calculator = calculator;
        }

        public IDataScan SubScan(int offset, int count)
        {
            var scans = ReceiverScans.Select(receiverScans => (IReadOnlyList<IReceiverScan>) receiverScans.Skip(offset).Take(count).ToArray());
            return new DataScan(scans.ToArray(), _calculator);
        }

        public bool IsAnySampleAboveThreshold(int sampleIndex, int from, int to, float threshold)
        {
            foreach (var receiverScans in ReceiverScans)
            {
                var amplitudes = receiverScans[sampleIndex].Amplitudes;
                for (var i = from; i <= to; i++)
                {
                    if (amplitudes[i] > threshold)
                        return true;
                }
            }

            return false;
        }

        public IReadOnlyList<IReadOnlyList<float>> GetAmplitudeBands(int from, int to)
        {
            return ReceiverScans[0].Select(scan => (IReadOnlyList<float>) new ArraySegment<float>(scan.Amplitudes, from, to - from + 1)).ToArray();
        }
    }
}
