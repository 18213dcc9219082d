/*
 * Detects frequency-hopping networks in a batch of impulse signals. FindNetworks histograms the
 * signal frequencies into busy ranges and drops signals lying near long-lived fixed radio sources
 * from the storage. Within each range it groups the remaining signals by bearing into direction
 * subnetworks and merges those whose frequency spans strongly overlap. Networks too narrow to have
 * a hop step are discarded. Each survivor is summarised with its edge frequencies, middle-ranked
 * bandwidth, snapped step, sub-band count, mean amplitude, bearings and the fixed sources inside
 * its range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DspDataModel;
using DspDataModel.Storages;
using Phases;
using SharpExtensions;


namespace DataProcessor.Fhss
{
    public class FhssProcessor
    {
        /// <summary>
        /// Frequencies less than 50 apart count as the same signal: 1000 and 1049 match, but 1000
        /// and 1050 do not.
        /// </summary>
        internal static bool AreSignalFrequenciesSame(float frequency1, float frequency2)
        {
            return Math.Abs(frequency1 - frequency2) < 50;
        }

        private readonly IRadioSourceStorage _radioSourceStorage;
        private readonly FhssSearchConfig _config;

        public FhssProcessor(IRadioSourceStorage radioSourceStorage)
            : this(radioSourceStorage, Config.Instance.FhssSearchSettings)
        {
        }

        public FhssProcessor(IRadioSourceStorage radioSourceStorage, FhssSearchConfig config)
        {
            _config = config;
            _radioSourceStorage = radioSourceStorage;
        }

        public List<IFhssNetwork> FindNetworks(IReadOnlyList<ImpulseSignal> signals)
        {
            // An empty signal list throws inside FindRanges, because Min and Max of an empty float
            // sequence fail.
            List<float> allFrequencies = signals.Select(s => s.Signal.FrequencyKhz).ToList();

            List<FrequencyRange> ranges = FhssRangeFinder.FindRanges(allFrequencies, _config.RangeSectorKhz,
                _config.RangeRelativeThreshold);

            DateTime now = DateTime.Now;

            TimeSpan lastTimeActiveTimeThreshold = _config.FixedRadioSourceLastUpdateTimeThreshold;
            TimeSpan activeTimeThreshold = _config.FixedRadioSourceTimeThreshold;

            // A source counts as fixed when it was active within the last-update threshold and has
            // broadcast for at least the active-time threshold. Such sources are removed from
            // hopping detection and later attached to the networks that cover them.
            var fixedRadioSources = _radioSourceStorage.GetRadioSources().Where(r =>
                now - r.LastActiveTime() < lastTimeActiveTimeThreshold &&
                r.BroadcastTimeSpan >= activeTimeThreshold).ToList();

            var signalsWoFrs = signals.ToList();
            foreach (var frs in fixedRadioSources)
            {
                // Если в диапазон сигнала попадает радиоисточник - как будто этого радиоисточника не существует.
                signalsWoFrs = signalsWoFrs.Where(s => !AreSignalFrequenciesSame(s.Signal.FrequencyKhz, frs.FrequencyKhz)).ToList();
            }

            // Ranges are built from all signals, including those near fixed sources. Only the
            // remaining signals are assigned to the ranges before grouping by direction.
            List<IFhssNetwork> networks = ranges
                .Select(r => signalsWoFrs.Where(s => r.Contains(s.Signal.FrequencyKhz)).ToList())
                .SelectMany(ProcessNetworkRangeSignals)
                // Signals closer than the step threshold sit on one channel, which has no step.
                .Where(n => n.Range.EndFrequencyKhz - n.Range.StartFrequencyKhz >= _config.StepFrequencyThreshold)
                .Select(n => CreateFhssNetwork(n, fixedRadioSources)).ToList();
            return networks;
        }

        /// <summary>
        /// Flattens the signals of every direction subnetwork. A signal shared by two merged
        /// subnetworks appears twice, so it counts twice in bandwidth, step and amplitude.
        /// </summary>
        private IFhssNetwork CreateFhssNetwork(Network network, IReadOnlyList<IRadioSource> activeRadioSources)
        {
            List<ImpulseSignal> networkSignals = network.Networks.SelectMany(s => s.Signals).ToList();
            // Получаем крайние частоты для сети и округляем
            float startFrequencyKhz =
                (float) Math.Round(networkSignals.Min(s => s.Signal.FrequencyKhz));
            float endFrequencyKhz =
                (float) Math.Round(networkSignals.Max(s => s.Signal.FrequencyKhz));

            List<float> bandwidths = networkSignals.Select(s => s.Signal.BandwidthKhz).ToList();
            // QuickSelect at index Count/2 picks the middle-ranked bandwidth, so a few unusually
            // wide or narrow pulses do not shift it.
            float bandwidth = bandwidths.QuickSelect(bandwidths.Count / 2);
            float step = GetStep(networkSignals, _config.StepFrequencyThreshold);
            // For example, edges 30000 and 30100 with a step of 25 give 4 sub-bands, while a span
            // of 110 would round up to 5.
            int subBandCount = (int) Math.Ceiling((endFrequencyKhz - startFrequencyKhz) / step);
            float averageAmplitude = networkSignals.Average(s => s.Signal.Amplitude);

            List<FixedRadioSource> fixedRadioSources = activeRadioSources
                .Where(r => network.Range.Contains(r.FrequencyKhz)).Select(r =>
                    new FixedRadioSource(r.CentralFrequencyKhz, r.Amplitude, r.Direction, r.GetIntersectionBandwidth()))
                .ToList();

            return new FhssNetwork(startFrequencyKhz, endFrequencyKhz, bandwidth, step, averageAmplitude, 0, subBandCount,
                network.Networks.Select(n => n.Direction), fixedRadioSources);
        }

        /// <summary>
        /// Sorts a copy of the signals by frequency and keeps a frequency only when it lies at
        /// least the threshold above the last kept one. It then takes the gaps between kept
        /// channels and snaps the middle gap to a standard grid. For example, with a threshold of
        /// 5, the frequencies 100, 102, 125, 150 and 176 keep 100, 125, 150 and 176, giving gaps of
        /// 25, 25 and 26 and a step of 25.
        /// </summary>
        private float GetStep(IReadOnlyList<ImpulseSignal> networkSignals, float frequencyThreshold)
        {
            // Throws for three signals or fewer, though the message says fewer than three.
            if (networkSignals.Count <= 3)
                throw new ArgumentException("Can't find step for network with less than 3 signals");
            var sortedSignals = networkSignals.ToList();
            sortedSignals.Sort((s1, s2) => s1.Signal.FrequencyKhz.CompareTo(s2.Signal.FrequencyKhz));

            var signalFrequencies = new List<float>
            {
                sortedSignals[0].Signal.FrequencyKhz
            };

            int index = 1; // смотрим все cтоящие следом сигналы
            while (index < sortedSignals.Count)
            {
                // Each signal is compared with the last kept frequency, not the previous signal,
                // so small gaps cannot chain into a new channel. With a threshold of 5, the
                // frequencies 100, 104 and 108 keep only 100 and 108.
                var deltaFreq = sortedSignals[index].Signal.FrequencyKhz - signalFrequencies[signalFrequencies.Count - 1];

                if (deltaFreq >= frequencyThreshold) // пропускаем все сигналы, которые не попали в порог
                    signalFrequencies.Add(sortedSignals[index].Signal.FrequencyKhz);

                index++;
            }

            // Gaps are written back over the front of the list in place; the last slot holds a
            // stale frequency and is cut off below.
            for (int i = 1; i < signalFrequencies.Count; i++)
            {
                signalFrequencies[i - 1] = signalFrequencies[i] - signalFrequencies[i - 1];
            }

            signalFrequencies.RemoveAt(signalFrequencies.Count - 1);
            signalFrequencies.Sort();

            float step = signalFrequencies.QuickSelect(signalFrequencies.Count / 2);

            return ApproximateStep(step);
        }

        /// <summary>
        /// Returns the first standard step lying within 15% on either side of the measured step;
        /// otherwise it returns the measured step rounded to a whole number. A measured 23 becomes
        /// 25, while 40 lies between 28.75 and 42.5 and so stays 40.
        /// </summary>
        private float ApproximateStep(float step)
        {
            var steps = new[] {6.25f, 12.5f, 25f, 50f, 100f};

            foreach (var possibleStep in steps)
            {
                var min = possibleStep*0.85f;
                var max = possibleStep*1.15f;

                if (step.IsInBounds(min, max))
                {
                    return possibleStep;
                }
            }

            return (float)Math.Round(step);
        }

        /// <summary>
        /// Returns no networks when the range holds fewer than NetworkMinSignalCount signals.
        /// Otherwise it takes candidate bearings from FhssDirectionFinder and gathers the signals
        /// within DirectionSector of each bearing. Each subnetwork big enough to keep joins the
        /// first existing network it overlaps by a factor of at least 0.7, or starts a new network
        /// when none qualifies. Bearings closer together than the sector can claim the same
        /// signals.
        /// </summary>
        private List<Network> ProcessNetworkRangeSignals(IReadOnlyList<ImpulseSignal> signals)
        {
            if (signals.Count < _config.NetworkMinSignalCount)
                return new List<Network>(); // если нет сигналов, то сеть нет смысла обрабатывать

            // определяем кол-во подсетей в сети
            var directions = signals.Select(s => s.Signal.Direction).ToList();
            var sector = _config.DirectionSector;
            List<float> networkDirections = FhssDirectionFinder.CalculateDirections(
                directions, sector,
                _config.DirectionGlobalRelativeThreshold,
                _config.DirectionLocalRelativeThreshold);

            var networks = new List<Network>();

            foreach (float direction in networkDirections)
            {
                List<ImpulseSignal> subNetworkSignals = signals.Where(s => PhaseMath.Angle(s.Signal.Direction, direction) < sector)
                    .ToList();
                if (subNetworkSignals.Count < _config.NetworkMinSignalCount)
                    continue; // если в сети слишком мало сигналов, то не считаем её сетью

                var subNetwork = new DirectionNetwork(subNetworkSignals, direction);

                Network network = networks.FirstOrDefault(n => n.IsInThisNetwork(subNetwork));
                if (network == null)
                    networks.Add(new Network(subNetwork));
                else
                    network.AddToNetwork(subNetwork);
            }

            return networks;
        }
    }

    public static class FhssRangeFinder
    {
        /// <summary>
        /// Cuts the span from the lowest to the highest frequency into sectorKhz-wide bins and
        /// counts the signals in each bin. Each run of bins at or above the count threshold becomes
        /// a range, widened by one bin on both sides and clamped to the observed span. Intersecting
        /// ranges are then merged from left to right, each against the last merged range only.
        /// </summary>
        internal static List<FrequencyRange> FindRanges(IReadOnlyList<float> frequencies, float sectorKhz = 500,
            float relativeThreshold = 0.25f)
        {
            float minFrequency = frequencies.Min();
            float maxFrequency = frequencies.Max();

            uint[] chart = CreateChart(frequencies, sectorKhz, minFrequency, maxFrequency);
            uint threshold = Utils.GetThreshold(chart, relativeThreshold);

            List<FrequencyRange> frequencyRanges = SplitInRanges(chart, threshold).Select(indexRange =>
            {
                // For example, a minimum of 30000, a sector of 500, From 2 and To 5 give a range
                // of 30500 to 33000 before clamping.
                float startFrequencyKhz = minFrequency + (indexRange.From - 1) * sectorKhz;
                float endFrequencyKhz = minFrequency + (indexRange.To + 1) * sectorKhz;
                if (startFrequencyKhz < minFrequency) startFrequencyKhz = minFrequency;
                if (endFrequencyKhz > maxFrequency) endFrequencyKhz = maxFrequency;
                return new FrequencyRange(startFrequencyKhz, endFrequencyKhz);
            }).ToList();
            var resultFrequencyRanges = new List<FrequencyRange> {frequencyRanges[0]};
            for (int i = 1; i < frequencyRanges.Count; i++)
            {
                FrequencyRange last = resultFrequencyRanges.Last();
                if (FrequencyRange.AreIntersected(last, frequencyRanges[i]))
                    resultFrequencyRanges[resultFrequencyRanges.Count - 1] =
                        FrequencyRange.Union(last, frequencyRanges[i]);
                else
                    resultFrequencyRanges.Add(frequencyRanges[i]);
            }

            return resultFrequencyRanges;
        }

        /// <summary>
        /// Yields the start index of each run of bins at or above the threshold, together with the
        /// index of the first bin below it. When the run reaches the end of the chart, that second
        /// index is the chart length. Setting i to that index lets the loop increment skip a bin
        /// already known to be below the threshold.
        /// </summary>
        private static IEnumerable<Range> SplitInRanges(uint[] chart, uint threshold)
        {
            for (int i = 0; i < chart.Length; i++)
            {
                if (chart[i] < threshold)
                    continue;
                int last = FindLastIndex(i);
                yield return new Range(i, last);

                i = last;
            }

            int FindLastIndex(int rangeStartIndex)
            {
                for (int i = rangeStartIndex; i < chart.Length; i++)
                {
                    if (chart[i] < threshold)
                        return i;
                }

                return chart.Length;
            }
        }

        private static uint[] CreateChart(IReadOnlyList<float> frequencies, float sectorKhz, float minFrequency,
            float maxFrequency)
        {
            // The bin count is the span divided by the sector, truncated, plus one, so the top
            // frequency always has a bin. A span of 1200 with a sector of 500 gives 3 bins, and
            // the top frequency lands in index 2.
            int count = (int) ((maxFrequency - minFrequency) / sectorKhz + 1);
            var chart = new uint[count];
            foreach (float freq in frequencies)
            {
                var index = (int) ((freq - minFrequency) / sectorKhz);
                chart[index]++;
            }

            return chart;
        }
    }

    internal class Network
    {
        public Network(DirectionNetwork network)
        {
            AddToNetwork(network);
        }

        public FrequencyRange Range { get; private set; }
        public List<DirectionNetwork> Networks { get; } = new List<DirectionNetwork>();

        public void AddToNetwork(DirectionNetwork network)
        {
            // The first subnetwork sets the range; later ones widen it to the hull of both, even
            // across a gap. Later matches in IsInThisNetwork are tested against this growing hull.
            if (Networks.Count == 0)
                Range = network.Range;
            else
                Range = new FrequencyRange(
                    Math.Min(Range.StartFrequencyKhz, network.Range.StartFrequencyKhz),
                    Math.Max(Range.EndFrequencyKhz, network.Range.EndFrequencyKhz));

            Networks.Add(network);
        }

        public bool IsInThisNetwork(DirectionNetwork network)
        {
            return FrequencyRange.IntersectionFactor(Range, network.Range) >= 0.7f;
        }
    }

    static class Utils
    {
        internal static uint GetThreshold(IReadOnlyList<uint> chart, float relativeThreshold)
        {
            // The index is the truncated product: 20 bins at 0.25 select index 5, which is the
            // sixth-smallest count.
            int selectIndex = (int) (chart.Count * relativeThreshold);
            return chart.QuickSelect(selectIndex);
        }
    }
}
