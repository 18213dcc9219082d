/*
 * Feeds FPGA scans made by Scans.Create from seeded Random objects into a DataAggregator for
 * receivers 0..4 and checks what it gives back. The checks cover the gathered data scan and its
 * reset on a band change, per-bin maximum spectra, and amplitude merging by policy. They also
 * cover calibration phases found from noise and from a signal stepped across frequencies.
 * ExpectedPairs turns the four phases of pairs (0,1)..(0,4) into all ten pair phases that the
 * calibration results are compared with.
 */
using System;
using System.IO;
using System.Linq;
using DataProcessor;
using DataProcessor.AmplitudeCalculators;
using DspDataModel;
using DspDataModel.AmplitudeCalulators;
using DspDataModel.Data;
using Phases;
using Xunit;

namespace DataProcessorTests
{
    public class DataAggregatorTests
    {
        /// <summary>
        /// Five receivers make ten receiver pairs, which is why the calibration results hold ten
        /// phases per band or step.
        /// </summary>
        private static readonly int[] Receivers = { 0, 1, 2, 3, 4 };

        [Fact]
        public void GathersReceiverScansAndFlushesOnBandChange()
        {
            var random = new Random(1);
            var fpgaScans = Enumerable.Range(0, 3).Select(_ => Scans.Create(random, 2, new Emitter[0])).ToArray();
            var aggregator = new DataAggregator(Receivers, true);
            foreach (var fpgaScan in fpgaScans)
                aggregator.AddScan(fpgaScan);

            Assert.Equal(3, aggregator.DataCount);
            var dataScan = aggregator.GetDataScan();
            Assert.Equal(2, dataScan.BandNumber);
            Assert.Equal(5, dataScan.ReceiverScans.Count);
            // Assert.Same shows that the aggregator keeps the receiver scan objects it was given,
            // indexed by receiver and then by arrival order.
            Assert.Same(fpgaScans[2].Scans[4], dataScan.ReceiverScans[4][2]);
            Assert.Same(fpgaScans[1].Scans[3], aggregator.GetDataScan(1).ReceiverScans[3].Single());

            // A band-3 scan arriving after band-2 ones drops all three earlier scans, leaving a
            // count of one.
            aggregator.AddScan(Scans.Create(random, 3, new Emitter[0]));
            Assert.Equal(1, aggregator.DataCount);
            Assert.Equal(3, aggregator.GetDataScan().BandNumber);
            Assert.All(aggregator.GetDataScan().ReceiverScans, scans => Assert.Single(scans));

            // After Clear the receiver slots still exist but hold no scans.
            aggregator.Clear();
            Assert.Equal(0, aggregator.DataCount);
            Assert.Empty(aggregator.GetDataScan().ReceiverScans[0]);
        }

        [Fact]
        public void WithoutFlushingABandChangeBreaksTheContract()
        {
            var random = new Random(2);
            var aggregator = new DataAggregator(Receivers, false);
            aggregator.AddScan(Scans.Create(random, 2, new Emitter[0]));

            // With false the aggregator throws on a band change instead of starting over.
            Assert.Throws<InvalidOperationException>(() => aggregator.AddScan(Scans.Create(random, 3, new Emitter[0])));
        }

        [Fact]
        public void SpectraKeepEachBinsHighestAmplitude()
        {
            var random = new Random(3);
            var fpgaScans = new[]
            {
                Scans.Create(random, 0, new[] { new Emitter(1000, 2, -40) }),
                Scans.Create(random, 0, new[] { new Emitter(5000, 2, -50) })
            };
            var aggregator = new DataAggregator(Receivers, true);
            foreach (var fpgaScan in fpgaScans)
                aggregator.AddScan(fpgaScan);

            var all = fpgaScans.SelectMany(s => s.Scans).ToArray();
            var spectrum = aggregator.GetSpectrum();
            Assert.Equal(0, spectrum.BandNumber);
            // The whole spectrum takes, for each bin, the highest amplitude among all ten receiver
            // scans of both FPGA scans.
            Assert.Equal(Enumerable.Range(0, Scans.BinCount).Select(i => all.Max(s => s.Amplitudes[i])), spectrum.Amplitudes);

            var spectrums = aggregator.GetSpectrums();
            Assert.Equal(5, spectrums.Count);
            Assert.Equal(Enumerable.Range(0, Scans.BinCount).Select(i => fpgaScans.Max(s => s.Scans[3].Amplitudes[i])), spectrums[3].Amplitudes);

            // A ReceiverScanAggregator fed receiver 1's two scans gives the same per-bin maxima as
            // the aggregator's spectrum for receiver 1.
            var receiverAggregator = new ReceiverScanAggregator(true);
            receiverAggregator.AddScan(fpgaScans[0].Scans[1]);
            receiverAggregator.AddScan(fpgaScans[1].Scans[1]);
            Assert.Equal(spectrums[1].Amplitudes, receiverAggregator.GetSpectrum().Amplitudes);
        }

        [Fact]
        public void CalculatorsMergeByPolicy()
        {
            var scans = new[] { Flat(-100), Flat(-90), Flat(-95) };
            scans[0][10] = -20;
            var factory = AmplitudeCalculatorFactory.Instance;

            var average = factory.CreateCalculator(AmplitudeCalculatorPolicy.Average).CalculateAmplitudes(scans);
            var max = factory.CreateCalculator(AmplitudeCalculatorPolicy.Max).CalculateAmplitudes(scans);
            var minMax = factory.CreateCalculator(AmplitudeCalculatorPolicy.MinMax).CalculateAmplitudes(scans);

            // Average of -100, -90 and -95 is -95; at bin 10 it is (-20 - 90 - 95) / 3 = -205/3,
            // about -68.33. Both are checked to three decimals.
            Assert.Equal(-95, average[0], 3);
            Assert.Equal(-205f / 3, average[10], 3);
            Assert.Equal(-90, max[Scans.BinCount - 1]);
            Assert.Equal(-20, max[10]);
            // Noise keeps its minimum; a peak above the noise level plus the adaptive margin stays.
            Assert.Equal(-100, minMax[Scans.BinCount - 1]);
            Assert.Equal(-20, minMax[10]);
            // Policy values outside the enum are rejected when the calculator is made.
            Assert.Throws<ArgumentOutOfRangeException>(() => factory.CreateCalculator((AmplitudeCalculatorPolicy) 7));
        }

        private static float[] Flat(float level) => Enumerable.Repeat(level, Scans.BinCount).ToArray();

        [Fact]
        public void CalibrationOnNoiseGivesThePairPhasesAndRepairsAScatteredBand()
        {
            var random = new Random(4);
            var pairPhases = new[] { 30f, 100f, 200f, 350f };
            var aggregator = new DataAggregator(Receivers, true);
            for (var i = 0; i < 3; i++)
            {
                // Each of the three scans carries the same pair phases in its noise, so a
                // consistent phase can be found for every band.
                var fpgaScan = Scans.Create(random, 0, new Emitter[0], pairPhases);
                // Band 4 of 3000 kHz steps: phases that agree on nothing.
                for (var bin = Utilities.GetSampleNumber(37000); bin < Utilities.GetSampleNumber(40000); bin++)
                {
                    foreach (var scan in fpgaScan.Scans)
                        scan.Phases[bin] = (float) random.NextDouble() * 360;
                }

                aggregator.AddScan(fpgaScan);
            }

            var result = aggregator.GetCalibrationData(3000);

            // GetCalibrationData(3000) gives ten bands. Each band must match all ten expected pair
            // phases within 3 degrees, including the scrambled band 4, and it carries one
            // amplitude per receiver.
            Assert.Equal(10, result.Phases.Count);
            var expected = ExpectedPairs(pairPhases);
            for (var band = 0; band < 10; band++)
            {
                for (var pair = 0; pair < 10; pair++)
                    Assert.True(PhaseMath.Angle(expected[pair], result.Phases[band][pair]) < 3, $"band {band} pair {pair}: {result.Phases[band][pair]} vs {expected[pair]}");
                Assert.True(result.PhaseDeviations[band] < 25);
                Assert.Equal(5, result.Amplitudes[band].Length);
            }
        }

        [Fact]
        public void CalibrationBySignalGivesThePairPhasesOfEachStep()
        {
            var random = new Random(5);
            var pairPhases = new[] { 10f, 120f, 240f, 300f };
            // Step 5 stands out: only the post-processed copy smooths it, not the result.
            var outlierPhases = new[] { 100f, 210f, 330f, 30f };
            var aggregator = new DataAggregator(Receivers, true);
            for (var step = 0; step < 10; step++)
            {
                // Step k places the emitter at 26000 + 3000k kHz. Step 5 lands at 41000 kHz.
                var bin = Utilities.GetSampleNumber(26000 + 3000 * step);
                for (var i = 0; i < 2; i++)
                    aggregator.AddScan(Scans.Create(random, 0, new[] { new Emitter(bin, 1, -30, step == 5 ? outlierPhases : pairPhases) }));
            }

            // The directory is removed first, so the file check below proves that this calibration
            // run wrote afterAverage.txt.
            if (Directory.Exists("TestCalibration"))
                Directory.Delete("TestCalibration", true);

            var result = aggregator.GetCalibrationDataBySignal(26000, 3000, 2);

            for (var step = 0; step < 10; step++)
            {
                var expected = ExpectedPairs(step == 5 ? outlierPhases : pairPhases);
                for (var pair = 0; pair < 10; pair++)
                    Assert.True(PhaseMath.Angle(expected[pair], result.Phases[step][pair]) < 3, $"step {step} pair {pair}: {result.Phases[step][pair]} vs {expected[pair]}");
                // Every receiver's amplitude at each step matches the -30 dB emitter level,
                // rounded to whole decibels.
                Assert.All(result.Amplitudes[step], amplitude => Assert.Equal(-30, amplitude, 0));
            }

            Assert.True(File.Exists(Path.Combine("TestCalibration", "afterAverage.txt")));
        }

        /// <summary>
        /// All 10 pair phases from those of the pairs (0,1)..(0,4).
        /// </summary>
        private static float[] ExpectedPairs(float[] pairPhases)
        {
            // Receiver 0 sits at phase 0 and receiver k at minus the phase of pair (0,k), so
            // receiver 0 minus receiver k gives that pair phase back.
            var receiverPhases = new[] { 0f }.Concat(pairPhases.Select(p => -p)).ToArray();
            // Pairs come in the order (0,1)..(0,4), (1,2)..(1,4), (2,3), (2,4), (3,4), giving
            // 4+3+2+1 = 10. For { 30, 100, 200, 350 }, pair (1,2) is -30 + 100 = 70 and pair (3,4)
            // is -200 + 350 = 150.
            return Enumerable.Range(0, 5)
                .SelectMany(i1 => Enumerable.Range(i1 + 1, 4 - i1).Select(i2 => PhaseMath.NormalizePhase(receiverPhases[i1] - receiverPhases[i2])))
                .ToArray();
        }
    }
}
