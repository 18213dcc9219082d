/*
 * Holds the data that describe frequency-hopping networks and what was heard inside them.
 * ImpulseSignal wraps one detected signal as a candidate hop. FhssNetwork is a read-only record of
 * a network's band, channel step, amplitude, bearings and steady transmitters, behind the
 * IFhssNetwork interface. FixedRadioSource records one steady transmitter with its frequency,
 * amplitude, bearing and bandwidth. All values are set once in the constructors and only read
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;

namespace DspDataModel
{
    /// <summary>
    /// A signal heard as a short impulse, a candidate hop of a network.
    /// </summary>
    public class ImpulseSignal
    {
        public ISignal Signal { get; }

        /// <summary>
        /// The signal is kept by reference.
        /// </summary>
        public ImpulseSignal(ISignal signal)
        {
            Signal = signal;
        }
    }

    public interface IFhssNetwork
    {
        float StartFrequencyKhz { get; }

        float EndFrequencyKhz { get; }

        float BandwidthKhz { get; }

        float StepKhz { get; }

        float Amplitude { get; }

        /// <summary>
        /// The network's number, 0 until one is given.
        /// </summary>
        int Id { get; }

        int SubBandCount { get; }

        IReadOnlyList<float> Directions { get; }

        IReadOnlyList<FixedRadioSource> FixedRadioSources { get; }
    }

    /// <summary>
    /// Every property is read-only and set only by the constructor.
    /// </summary>
    public class FhssNetwork : IFhssNetwork
    {
        public float StartFrequencyKhz { get; }

        public float EndFrequencyKhz { get; }

        public float BandwidthKhz { get; }

        public float StepKhz { get; }

        public float Amplitude { get; }

        public int Id { get; }

        public int SubBandCount { get; }

        public IReadOnlyList<float> Directions { get; }

        public IReadOnlyList<FixedRadioSource> FixedRadioSources { get; }

        public FhssNetwork(float startFrequencyKhz, float endFrequencyKhz, float bandwidthKhz, float stepKhz, float amplitude, int id,
            int subBandCount, IEnumerable<float> directions, IReadOnlyList<FixedRadioSource> fixedRadioSources)
        {
            StartFrequencyKhz = startFrequencyKhz;
            EndFrequencyKhz = endFrequencyKhz;
            BandwidthKhz = bandwidthKhz;
            StepKhz = stepKhz;
            Amplitude = amplitude;
            Id = id;
            SubBandCount = subBandCount;
            // ToArray runs the sequence once, so a lazy query is evaluated here and later changes
            // to its source do not show in Directions.
            Directions = directions.ToArray();
            // The list is kept as given, so changes the caller makes to it show through this
            // network.
            FixedRadioSources = fixedRadioSources;
        }
    }

    /// <summary>
    /// A steady transmitter inside a network's band.
    /// </summary>
    public class FixedRadioSource
    {
        public float CentralFrequencyKhz { get; }

        public float Amplitude { get; }

        public float Direction { get; }

        public float BandwidthKhz { get; }

        /// <summary>
        /// Frequency and bandwidth are in kHz and the bearing in degrees, as in ISignal.
        /// </summary>
        public FixedRadioSource(float centralFrequencyKhz, float amplitude, float direction, float bandwidthKhz)
        {
            CentralFrequencyKhz = centralFrequencyKhz;
            Amplitude = amplitude;
            Direction = direction;
            BandwidthKhz = bandwidthKhz;
        }
    }
}
