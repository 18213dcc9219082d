using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DspDataModel.Data;
using Phases;

namespace DataProcessorTests
{
    /// <summary>
    /// A signal in built scans: a triangle of bins peaking at Level, each receiver's phase shifted
    /// so that the receiver pairs (0,1)..(0,4) differ by PairPhases.
    /// </summary>
    internal record Emitter(int Bin, int HalfWidth, float Level, float[] PairPhases = null);

    internal static class Scans
    {
        public const int BinCount = 9831;

        /// <summary>
        /// Five receivers' scans: noise of -110..-90 dB with random phases (or, for calibration,
        /// phases whose pairs differ by noisePairPhases), plus the emitters.
        /// </summary>
        public static FpgaDataScan Create(Random random, int bandNumber, Emitter[] emitters, float[] noisePairPhases = null)
        {
            var scans = new ReceiverScan[5];
            for (var r = 0; r < 5; r++)
            {
                scans[r] = new ReceiverScan(new float[BinCount], new float[BinCount], bandNumber);
                Array.Fill(scans[r].Amplitudes, float.MinValue);
            }

            for (var i = 0; i < BinCount; i++)
                SetBin(random, scans, i, -110 + (float) random.NextDouble() * 20, noisePairPhases);

            foreach (var emitter in emitters)
            {
                for (var d = -emitter.HalfWidth; d <= emitter.HalfWidth; d++)
                {
                    var level = emitter.Level - Math.Abs(d) * (emitter.Level + 100) / (emitter.HalfWidth + 1);
                    SetBin(random, scans, emitter.Bin + d, level, emitter.PairPhases ?? new float[4]);
                }
            }

            return new FpgaDataScan(scans);
        }

        private static void SetBin(Random random, ReceiverScan[] scans, int bin, float level, float[] pairPhases)
        {
            var phase = (float) random.NextDouble() * 360;
            for (var r = 0; r < 5; r++)
            {
                scans[r].Amplitudes[bin] = Math.Max(scans[r].Amplitudes[bin], level);
                // Receiver 0 minus receiver r gives pair (0,r); a jitter of up to 2 degrees.
                scans[r].Phases[bin] = pairPhases == null
                    ? (float) random.NextDouble() * 360
                    : PhaseMath.NormalizePhase(phase - (r == 0 ? 0 : pairPhases[r - 1]) + (float) random.NextDouble() * 2);
            }
        }

        /// <summary>
        /// The 10 pair phases of a bearing in the shipped radio path table.
        /// </summary>
        public static float[] TablePhases(int frequencyKhz, int direction)
        {
            var row = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "RadioPathTable.txt"))
                .First(line => line.StartsWith($"{frequencyKhz} {direction} "));
            return row.Split(' ').Skip(2).Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
