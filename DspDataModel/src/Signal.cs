using System;
using System.Collections.Generic;
using System.Linq;
using Phases;
using SignalModulation = DllDefineModulation.DefineModulationType.ModulationType;

namespace DspDataModel
{
    /// <summary>
    /// A signal found in a scan.
    /// </summary>
    public interface ISignal
    {
        /// <summary>
        /// The refined frequency of the signal's peak.
        /// </summary>
        float FrequencyKhz { get; }

        /// <summary>
        /// The frequency of the middle of the signal's bins.
        /// </summary>
        float CentralFrequencyKhz { get; }

        /// <summary>
        /// Bearing in degrees.
        /// </summary>
        float Direction { get; }

        float Correlation { get; }

        float BandwidthKhz { get; }

        /// <summary>
        /// Peak amplitude in dB.
        /// </summary>
        float Amplitude { get; }

        float StandardDeviation { get; }

        float DiscardedPhasesPart { get; }

        float PhasesDeviation { get; }

        /// <summary>
        /// Share of the time samples (0..1) in which the signal rose above the threshold.
        /// </summary>
        float Presence { get; }

        /// <summary>
        /// The 10 receiver pair phases, or null.
        /// </summary>
        float[] Phases { get; }

        SignalModulation Modulation { get; }

        TimeSpan Duration { get; }
    }

    public class Signal : ISignal
    {
        public float FrequencyKhz { get; }

        public float CentralFrequencyKhz { get; }

        public float Direction { get; }

        public float Correlation { get; }

        public float BandwidthKhz { get; }

        public float Amplitude { get; }

        public float StandardDeviation { get; }

        public float DiscardedPhasesPart { get; }

        public float PhasesDeviation { get; }

        public float Presence { get; }

        public float[] Phases { get; }

        public SignalModulation Modulation { get; }

        public TimeSpan Duration { get; }

        public Signal(float frequencyKhz, float centralFrequencyKhz, float direction, float correlation, float bandwidthKhz,
            float amplitude, float standardDeviation, float discardedPhasesPart, float phasesDeviation, float presence,
            float[] phases, SignalModulation modulation, TimeSpan duration)
        {
            FrequencyKhz = frequencyKhz;
            CentralFrequencyKhz = centralFrequencyKhz;
            Direction = direction;
            Correlation = correlation;
            BandwidthKhz = bandwidthKhz;
            Amplitude = amplitude;
            StandardDeviation = standardDeviation;
            DiscardedPhasesPart = discardedPhasesPart;
            PhasesDeviation = phasesDeviation;
            Presence = presence;
            Phases = phases;
            Modulation = modulation;
            Duration = duration;
        }

        /// <summary>
        /// Joins the signals of one emitter found in several sub-scans into one signal.
        /// </summary>
        /// <param name="signals">Sub-scan signals sorted by central frequency</param>
        /// <param name="threshold">Detection threshold; amplitudes above it weigh the bearings</param>
        /// <param name="directionAveragingCount">Number of sub-scans</param>
        /// <param name="calculateHighQualityPhases">Average the pair phases across sub-scans</param>
        public static List<ISignal> MergeSubScanSignals(IReadOnlyList<ISignal> signals, float threshold,
            int directionAveragingCount, bool calculateHighQualityPhases)
        {
            var result = new List<ISignal>();
            var emitterSignals = new List<ISignal>();
            foreach (var signal in signals)
            {
                // Sub-scan signals of one emitter lie within half a bandwidth of each other.
                if (emitterSignals.Count > 0 && !AreOfOneEmitter(emitterSignals[emitterSignals.Count - 1], signal))
                {
                    result.Add(Merge(emitterSignals, threshold, directionAveragingCount, calculateHighQualityPhases));
                    emitterSignals.Clear();
                }

                emitterSignals.Add(signal);
            }

            if (emitterSignals.Count > 0)
                result.Add(Merge(emitterSignals, threshold, directionAveragingCount, calculateHighQualityPhases));

            return result;
        }

        private static bool AreOfOneEmitter(ISignal signal1, ISignal signal2)
        {
            return Math.Abs(signal1.CentralFrequencyKhz - signal2.CentralFrequencyKhz) <=
                   Math.Max(signal1.BandwidthKhz, signal2.BandwidthKhz) / 2;
        }

        private static Signal Merge(IReadOnlyList<ISignal> signals, float threshold, int directionAveragingCount,
            bool calculateHighQualityPhases)
        {
            var strongest = signals.OrderByDescending(s => s.Amplitude).First();
            var amplitudes = signals.Select(s => s.Amplitude).ToArray();
            var direction = PhaseMath.CalculatePhase(signals.Select(s => s.Direction).ToArray(), amplitudes, threshold,
                PhaseMath.Sector, out var discardedPhasesPart);

            var phases = strongest.Phases;
            if (calculateHighQualityPhases && signals.All(s => s.Phases != null))
            {
                phases = Enumerable.Range(0, phases.Length)
                    .Select(i => PhaseMath.CalculatePhase(signals.Select(s => s.Phases[i]).ToArray(), amplitudes, threshold))
                    .ToArray();
            }

            return new Signal(
                signals.Average(s => s.FrequencyKhz),
                signals.Average(s => s.CentralFrequencyKhz),
                direction,
                signals.Average(s => s.Correlation),
                signals.Average(s => s.BandwidthKhz),
                strongest.Amplitude,
                signals.Average(s => s.StandardDeviation),
                discardedPhasesPart,
                signals.Average(s => s.PhasesDeviation),
                signals.Sum(s => s.Presence) / directionAveragingCount,
                phases,
                strongest.Modulation,
                TimeSpan.FromTicks(signals.Sum(s => s.Duration.Ticks)));
        }
    }
}
