/*
 * Checks DataProcessor.GetSignals on data scans gathered by a DataAggregator from synthetic band-2
 * FPGA scans. The tests vary the emitters and the ScanProcessConfig. They cover the signals found
 * with their frequency, bandwidth, modulation, presence and duration, and limiting to frequency
 * ranges. They also cover bridging short dips, skipping narrow peaks near the threshold, bearings
 * from the radio path table and from a reloaded turned table, and the score chosen by the
 * correlation type.
 */
using System;
using System.IO;
using System.Linq;
using DataProcessor;
using DspDataModel;
using DspDataModel.Data;
using DspDataModel.DataProcessor;
using Phases;
using Xunit;
using ModulationType = DllDefineModulation.DefineModulationType.ModulationType;

namespace DataProcessorTests
{
    public class DataProcessorTests
    {
        private class ScanReadTimer : IScanReadTimer
        {
            /// <summary>
            /// A fixed 10 ms per scan read. The narrow signal, present in three scans, is expected
            /// to last 3 × 10 = 30 ms.
            /// </summary>
            public float ScanReadTimeMs => 10;
        }

        /// <summary>
        /// A data scan as DataAggregator gathers it from FPGA data scans of band 2 (85000 kHz on).
        /// </summary>
        private static IDataScan Gather(Random random, params Emitter[][] emittersByScan)
        {
            // One FPGA scan is made per emitter array, all in band 2 and drawn from the same
            // Random.
            return Gather(emittersByScan.Select(emitters => Scans.Create(random, 2, emitters)).ToArray());
        }

        private static IDataScan Gather(params IFpgaDataScan[] fpgaScans)
        {
            var aggregator = new DataAggregator(new[] { 0, 1, 2, 3, 4 }, true);
            foreach (var fpgaScan in fpgaScans)
                aggregator.AddScan(fpgaScan);
            return aggregator.GetDataScan();
        }

        [Fact]
        public void FindsSignalsWithTheirModulationAndPresence()
        {
            var wide = new Emitter(3000, 4, -40);
            var narrow = new Emitter(6000, 0, -50);
            // The wide emitter is in all four scans and the narrow one in only the first three,
            // which gives presences of 1 and 0.75.
            var dataScan = Gather(new Random(10), new[] { wide, narrow }, new[] { wide, narrow }, new[] { wide, narrow }, new[] { wide });
            var processor = new DataProcessor.DataProcessor { ScanReadTimer = new ScanReadTimer() };

            var signals = processor.GetSignals(dataScan, new ScanProcessConfig { Threshold = -80 }).Signals;

            Assert.Equal(2, signals.Count);
            // Signals come in frequency order, so the wide emitter at bin 3000 comes before the
            // narrow one at bin 6000.
            Assert.Equal(Utilities.GetFrequencyKhz(2, 3000), signals[0].FrequencyKhz, 1);
            Assert.Equal(3000, Utilities.GetSampleNumber(signals[0].CentralFrequencyKhz, 2));
            Assert.Equal(-40, signals[0].Amplitude);
            // The triangle crosses -80 a third of a bin outside its 3rd bins on either side.
            Assert.Equal(20f / 3 * Utilities.SampleWidthKhz, signals[0].BandwidthKhz, 1);
            Assert.Equal(ModulationType.Fm, signals[0].Modulation);
            Assert.Equal(1, signals[0].Presence);
            Assert.Equal(Utilities.GetFrequencyKhz(2, 6000), signals[1].FrequencyKhz, 0);
            Assert.Equal(ModulationType.Am2, signals[1].Modulation);
            Assert.Equal(0.75f, signals[1].Presence);
            Assert.Equal(TimeSpan.FromMilliseconds(30), signals[1].Duration);

            // Bins 5900..6100 hold only the narrow emitter, so limiting to this range leaves just
            // that signal.
            var range = new FrequencyRange(Utilities.GetFrequencyKhz(2, 5900), Utilities.GetFrequencyKhz(2, 6100));
            var limited = processor.GetSignals(dataScan, new ScanProcessConfig { Threshold = -80, FrequencyRanges = new[] { range } }).Signals;
            Assert.Equal(6000, Utilities.GetSampleNumber(limited.Single().CentralFrequencyKhz, 2));
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        public void ShortDipsDoNotSplitASignal(int gapBins, int signalCount)
        {
            var fpgaScan = Scans.Create(new Random(11), 2, new[] { new Emitter(4000, 6, -40) });
            // Array.Fill drops bins 4001 to 4000 + gapBins to -100 inside the -40 dB peak on every
            // receiver. A one-bin gap keeps one signal, while two bins split it into two.
            foreach (var scan in fpgaScan.Scans)
                Array.Fill(scan.Amplitudes, -100, 4001, gapBins);
            var dataScan = Gather(fpgaScan);

            var signals = new DataProcessor.DataProcessor().GetSignals(dataScan, new ScanProcessConfig { Threshold = -80 }).Signals;

            Assert.Equal(signalCount, signals.Count);
        }

        [Theory]
        [InlineData(-77, 0)]
        [InlineData(-70, 1)]
        public void NarrowSignalsCloseToTheThresholdAreSkipped(float level, int signalCount)
        {
            // A single-bin peak only 3 dB above the -80 threshold is dropped, while one 10 dB
            // above it is kept.
            var dataScan = Gather(new Random(12), new[] { new Emitter(4000, 0, level) });

            var signals = new DataProcessor.DataProcessor().GetSignals(dataScan, new ScanProcessConfig { Threshold = -80 }).Signals;

            Assert.Equal(signalCount, signals.Count);
        }

        [Fact]
        public void FindsBearingsFromTheRadioPathTable()
        {
            // Both emitters take their pair phases from the 100000 kHz table row, at bearings 45
            // and 200, while sitting at 97000 and 103000 kHz.
            var first = new Emitter(Utilities.GetSampleNumber(97000, 2), 3, -40, Scans.TablePhases(100000, 45));
            var second = new Emitter(Utilities.GetSampleNumber(103000, 2), 3, -50, Scans.TablePhases(100000, 200));
            var random = new Random(13);
            var dataScan = Gather(random, Enumerable.Repeat(new[] { first, second }, 4).ToArray());
            var processor = new DataProcessor.DataProcessor();
            var config = new ScanProcessConfig
            {
                UseDirectionFinding = true,
                Threshold = -80,
                DirectionAveragingCount = 2,
                ScanAveragingCount = 2,
                CalculateHighQualityPhases = true
            };

            var result = processor.GetSignals(dataScan, config);

            // RawSignals holds four entries, while Signals holds just the two emitters with their
            // bearings.
            Assert.Equal(4, result.RawSignals.Count);
            Assert.Equal(new[] { 45f, 200f }, result.Signals.Select(s => s.Direction));
            Assert.All(result.Signals, s => Assert.True(s.Correlation > 0.95f));
            Assert.All(result.Signals, s => Assert.Equal(1, s.Presence));
            var tablePhases = Scans.TablePhases(100000, 45);
            // The phases found for the first signal stay within 3 degrees of each of the table
            // row's ten pair phases.
            Assert.All(Enumerable.Range(0, 10), i => Assert.True(PhaseMath.Angle(tablePhases[i], result.Signals[0].Phases[i]) < 3));

            // A table whose bearings are turned by 90 degrees.
            var turnedTable = Path.GetTempFileName();
            // Comment lines are dropped, and each row keeps its frequency and phases while its
            // bearing moves by +90 mod 360. For example, 45 becomes 135, 200 becomes 290 and 300
            // wraps to 30.
            File.WriteAllLines(turnedTable, File.ReadLines(Path.Combine(AppContext.BaseDirectory, "RadioPathTable.txt"))
                .Where(line => !line.StartsWith("#"))
                .Select(line => line.Split(' '))
                .Select(values => string.Join(" ", new[] { values[0], ((int.Parse(values[1]) + 90) % 360).ToString() }.Concat(values.Skip(2)))));
            processor.ReloadRadioPathTable(turnedTable);
            // After the reload the same phases resolve to bearings turned by 90 degrees.
            Assert.Equal(new[] { 135f, 290f }, processor.GetSignals(dataScan, config).Signals.Select(s => s.Direction));
            File.Delete(turnedTable);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void TheCorrelationTypeSelectsTheScore(int type)
        {
            var emitter = new Emitter(Utilities.GetSampleNumber(100000, 2), 3, -40, Scans.TablePhases(100000, 120));
            var dataScan = Gather(new Random(14), new[] { emitter }, new[] { emitter });
            var processor = new DataProcessor.DataProcessor();
            processor.SetCorrelationType(type);

            var signal = processor.GetSignals(dataScan, new ScanProcessConfig { UseDirectionFinding = true, Threshold = -80 }).Signals.Single();

            var tablePhases = Scans.TablePhases(100000, (int) signal.Direction);
            // The expected score is worked out from the table row at the found bearing, truncated
            // to an integer: type 0 uses Correlation and type 1 uses InversedSd.
            var expected = type == 0 ? PhaseMath.Correlation(signal.Phases, tablePhases) : PhaseMath.InversedSd(signal.Phases, tablePhases);
            Assert.Equal(expected, signal.Correlation, 4);
        }
    }
}
