/*
 * Makes four synthetic scans of five receivers in band 2, each holding noise plus two emitters. It
 * gathers them in a DataAggregator and prints the signals DataProcessor finds with direction
 * finding on. CreateFpgaDataScan writes each emitter as a seven-bin peak. The peak's phases differ
 * between receivers by the pair phases that GetTablePhases reads from the radio path table row for
 * 100000 kHz and the emitter's bearing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DataProcessor;
using DspDataModel;
using DspDataModel.Data;
using DspDataModel.DataProcessor;
using Phases;

namespace DirectionFinding
{
    /// <summary>
    /// Builds the scans of five receivers holding two emitters whose pair phases are those of the
    /// shipped radio path table at 100000 kHz, and finds their signals with bearings.
    /// </summary>
    public static class Program
    {
        private const int BandNumber = 2;

        public static void Main()
        {
            // A fixed seed makes the noise and phases, and so the printed output, the same on each
            // run.
            var random = new Random(1);
            var emitters = new (float FrequencyKhz, int Direction, float Level)[] { (97000, 45, -40), (103000, 200, -55) };
            var aggregator = new DataAggregator(new[] { 0, 1, 2, 3, 4 }, true);
            for (var i = 0; i < 4; i++)
                aggregator.AddScan(CreateFpgaDataScan(random, emitters));

            // The -80 threshold lies above the -110..-90 noise, so only emitter bins can pass it.
            // These settings match the bearing test, which expects 45 and 200 from emitters built
            // this way.
            var config = new ScanProcessConfig
            {
                UseDirectionFinding = true,
                Threshold = -80,
                DirectionAveragingCount = 2,
                ScanAveragingCount = 2
            };
            foreach (var signal in new DataProcessor.DataProcessor().GetSignals(aggregator.GetDataScan(), config).Signals)
            {
                Console.WriteLine(FormattableString.Invariant(
                    $"{signal.FrequencyKhz:F1} kHz, bandwidth {signal.BandwidthKhz:F1} kHz, level {signal.Amplitude:F1} dB, bearing {signal.Direction:F0}, correlation {signal.Correlation:F2}, {signal.Modulation}"));
            }
        }

        private static IFpgaDataScan CreateFpgaDataScan(Random random, (float FrequencyKhz, int Direction, float Level)[] emitters)
        {
            // Noise of -110..-90 dB with random phases.
            var scans = Enumerable.Range(0, 5).Select(_ => new ReceiverScan(
                Enumerable.Range(0, 9831).Select(__ => -110 + (float) random.NextDouble() * 20).ToArray(),
                Enumerable.Range(0, 9831).Select(__ => (float) random.NextDouble() * 360).ToArray(),
                BandNumber)).ToArray();
            foreach (var emitter in emitters)
            {
                var pairPhases = GetTablePhases(100000, emitter.Direction);
                var centralSample = Utilities.GetSampleNumber(emitter.FrequencyKhz, BandNumber);
                // Levels fall 12 dB per bin from the centre. The -55 dB emitter gives -55, -67,
                // -79 and -91, so its outer bins sink into the noise under the threshold.
                for (var d = -3; d <= 3; d++)
                {
                    // One random phase per bin is shared by all receivers, so only the differences
                    // between receivers carry the bearing.
                    var phase = (float) random.NextDouble() * 360;
                    for (var receiver = 0; receiver < 5; receiver++)
                    {
                        scans[receiver].Amplitudes[centralSample + d] = emitter.Level - Math.Abs(d) * 12;
                        // Receiver 0 minus this receiver gives the table phase of their pair.
                        scans[receiver].Phases[centralSample + d] = PhaseMath.NormalizePhase(phase - (receiver == 0 ? 0 : pairPhases[receiver - 1]));
                    }
                }
            }

            return new FpgaDataScan(scans);
        }

        /// <summary>
        /// The pair phases of a table row: frequency, bearing, then the pairs (0,1), (0,2), ...
        /// </summary>
        private static float[] GetTablePhases(int frequencyKhz, int direction)
        {
            var tableFile = Path.Combine(AppContext.BaseDirectory, Config.Instance.CalibrationSettings.RadioPathTableFilename);
            // The trailing space in the prefix keeps bearing 4 from matching the row of 45, and
            // First throws when no row matches. CreateFpgaDataScan uses only the first four
            // values, the pairs (0,1)..(0,4).
            return File.ReadLines(tableFile).First(line => line.StartsWith($"{frequencyKhz} {direction} "))
                .Split(' ').Skip(2).Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
