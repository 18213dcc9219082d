/*
 * Builds lists of ImpulseSignal hops on channel grids with bearings scattered about set values,
 * and runs FhssProcessor.FindNetworks over them. A storage of fixed radio sources goes to the
 * processor's constructor. The tests check the network's band, step, sub-band count, bearings and
 * steady transmitters, and grouping of bearings across north. They also check that too few signals
 * or a single channel make no network, that steps snap to a grid, and that bands merge across a
 * single quiet sector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataProcessor.Fhss;
using DspDataModel;
using DspDataModel.Storages;
using Phases;
using Xunit;
using ModulationType = DllDefineModulation.DefineModulationType.ModulationType;

namespace DataProcessorTests
{
    public class FhssProcessorTests
    {
        private class RadioSource : IRadioSource
        {
            /// <summary>
            /// Only the frequency and broadcast time vary between sources. Amplitude, bearing and
            /// bandwidth are fixed values.
            /// </summary>
            public float FrequencyKhz { get; init; }
            public float CentralFrequencyKhz => FrequencyKhz;
            public float Amplitude => -50;
            public float Direction => 120;
            public TimeSpan BroadcastTimeSpan { get; init; }
            public DateTime LastActiveTime() => DateTime.Now;
            public float GetIntersectionBandwidth() => 12;
        }

        private class RadioSourceStorage : IRadioSourceStorage
        {
            public List<IRadioSource> Sources { get; } = new List<IRadioSource>();
            public IEnumerable<IRadioSource> GetRadioSources() => Sources;
        }

        private static ImpulseSignal Impulse(float frequencyKhz, float direction, float bandwidthKhz = 10)
        {
            // Every impulse has a level of -60, which the found network's amplitude reproduces,
            // and a default bandwidth of 10 kHz.
            return new ImpulseSignal(new Signal(frequencyKhz, frequencyKhz, direction, 1, bandwidthKhz, -60, 0, 0, 0, 1, null,
                ModulationType.Unknown, TimeSpan.Zero));
        }

        /// <summary>
        /// Hops on a channel grid: every channel taken `hops` times, bearings scattered by 2 degrees.
        /// </summary>
        private static IEnumerable<ImpulseSignal> Hops(Random random, float startKhz, float stepKhz, int channels, float direction, int hops = 4)
        {
            // Entry i goes to channel i % channels, so each channel gets `hops` entries.
            // Frequencies gain up to 0.5 kHz of jitter and bearings ±2 degrees. For example, 41
            // channels from 30000 kHz in 25 kHz steps span 30000..31000 kHz.
            return Enumerable.Range(0, channels * hops).Select(i => Impulse(
                startKhz + stepKhz * (i % channels) + (float) random.NextDouble() / 2,
                PhaseMath.NormalizePhase(direction + (float) random.NextDouble() * 4 - 2)));
        }

        [Fact]
        public void FindsANetworkWithItsBearingsAndSteadyTransmitters()
        {
            var random = new Random(20);
            var storage = new RadioSourceStorage();
            // Of the two stored sources, only the one at 30510 kHz with a one-minute broadcast is
            // expected among the network's fixed sources; the one-second source at 30810 is not.
            storage.Sources.Add(new RadioSource { FrequencyKhz = 30510, BroadcastTimeSpan = TimeSpan.FromMinutes(1) });
            storage.Sources.Add(new RadioSource { FrequencyKhz = 30810, BroadcastTimeSpan = TimeSpan.FromSeconds(1) });
            // Two transmitters at 45 and 200 degrees share one grid, and 30 wider bursts sit at
            // 30510 kHz. The list is shuffled, so input order must not matter.
            var signals = Hops(random, 30000, 25, 41, 45)
                .Concat(Hops(random, 30000, 25, 41, 200))
                .Concat(Enumerable.Range(0, 30).Select(_ => Impulse(30510, 120, 30)))
                .OrderBy(_ => random.Next()).ToList();

            var network = new FhssProcessor(storage).FindNetworks(signals).Single();

            Assert.Equal(30000, network.StartFrequencyKhz);
            Assert.Equal(31000, network.EndFrequencyKhz);
            Assert.Equal(25, network.StepKhz);
            // 41 channels 25 kHz apart span 1000 kHz, which makes 1000 / 25 = 40 sub-bands.
            Assert.Equal(40, network.SubBandCount);
            Assert.Equal(10, network.BandwidthKhz);
            Assert.Equal(-60, network.Amplitude);
            Assert.Equal(2, network.Directions.Count);
            Assert.True(PhaseMath.Angle(45, network.Directions[0]) < 2);
            Assert.True(PhaseMath.Angle(200, network.Directions[1]) < 2);
            Assert.Equal(30510, network.FixedRadioSources.Single().CentralFrequencyKhz);
        }

        [Fact]
        public void BearingsGroupAcrossNorthAndFewSignalsOrOneChannelMakeNoNetwork()
        {
            var random = new Random(21);
            var network = new FhssProcessor(new RadioSourceStorage()).FindNetworks(Hops(random, 30000, 25, 41, 359).ToList()).Single();

            // Bearings scattered about 359 give values on both sides of north. They must still
            // form one bearing near 359.
            Assert.True(PhaseMath.Angle(359, network.Directions.Single()) < 2);
            // Three channels taken three times, nine signals in all, make no network.
            Assert.Empty(new FhssProcessor(new RadioSourceStorage()).FindNetworks(Hops(random, 30000, 25, 3, 45, 3).ToList()));
            // Many bursts on one channel hop nowhere: no step, no network.
            Assert.Empty(new FhssProcessor(new RadioSourceStorage()).FindNetworks(Enumerable.Range(0, 20).Select(_ => Impulse(50000, 300)).ToList()));
        }

        [Theory]
        [InlineData(24, 25)]
        [InlineData(40, 40)]
        public void StepsSnapToTheStandardGrid(float gridKhz, float stepKhz)
        {
            // With up to 0.5 kHz of jitter, hops 24 kHz apart give a step of 25, while hops 40 kHz
            // apart keep 40.
            var signals = Hops(new Random(22), 30000, gridKhz, 40, 90).ToList();

            Assert.Equal(stepKhz, new FhssProcessor(new RadioSourceStorage()).FindNetworks(signals).Single().StepKhz);
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(3, 2)]
        public void BandsMergeAcrossOneQuietSectorOnly(int quietSectors, int networkCount)
        {
            var random = new Random(23);
            // Two bands of 16 sectors of 500 kHz each.
            var signals = Hops(random, 30000, 25, 320, 90, 1).Concat(Hops(random, 38000 + 500 * quietSectors, 25, 320, 90, 1)).ToList();

            Assert.Equal(networkCount, new FhssProcessor(new RadioSourceStorage()).FindNetworks(signals).Count);
        }
    }
}
