using System;
using System.Collections.Generic;
using SharpExtensions;

namespace DspDataModel.Data
{
    public static class DataExtensions
    {
        /// <summary>
        /// Each bin's highest amplitude over the scans, in the band of the first.
        /// </summary>
        public static IAmplitudeScan MergeSpectrum(this IReadOnlyList<IReceiverScan> scans)
        {
            var amplitudes = (float[]) scans[0].Amplitudes.Clone();
            for (var i = 1; i < scans.Count; i++)
            {
                var scanAmplitudes = scans[i].Amplitudes;
                for (var j = 0; j < amplitudes.Length; j++)
                {
                    amplitudes[j] = Math.Max(amplitudes[j], scanAmplitudes[j]);
                }
            }

            return new AmplitudeScan(amplitudes, scans[0].BandNumber);
        }

        /// <summary>
        /// The median amplitude: signals take few bins, so the middle one is noise.
        /// </summary>
        public static float GetNoiseLevel(this float[] amplitudes)
        {
            return amplitudes.QuickSelect(amplitudes.Length / 2);
        }
    }
}
