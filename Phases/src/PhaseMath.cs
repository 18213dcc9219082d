/*
 * Finds the dominant direction in a set of angles in degrees and computes circular statistics over
 * them. A CalculatePhase call first picks the window of `sector` degrees that holds the most
 * readings, the most summed Factor, or the most amplitude above a threshold. It then averages only
 * the angles inside that window as unit vectors, weighted where weights are given. Short float
 * lists are sorted and scanned with a circular two-pointer walk. Longer lists and IPhaseFactor
 * inputs are binned into 360 one-degree buckets and swept with a sliding sum. Sine and cosine come
 * from tables built once in the static constructor, and float charts are rented from the shared
 * pool and returned by the filter that rented them.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Phases
{
    /// <summary>
    /// All members are static and share the two lookup tables and the pool set up by the static
    /// constructor, so the tables are built once per process before the first call.
    /// </summary>
    public static class PhaseMath
    {
        /// <summary>
        /// Default window width in degrees for every overload that takes no sector argument. It is
        /// public and writable, so assigning it changes the result of all those calls. In the chart
        /// paths a width of 30 covers the 31 one-degree bins from the start bin to start + 30.
        /// </summary>
        public static int Sector = 30;
        /// <summary>
        /// Table resolution: 100 entries per degree, so Sin and Cos work in 0.01-degree steps after
        /// truncating angle * 100.
        /// </summary>
        private const int AngleStepMultiplier = 100;
        /// <summary>
        /// 36100 entries cover 0 up to just under 361 degrees. The extra 100 entries let an angle
        /// slightly above 360, such as 360.5 (index 36050), still find a table value.
        /// </summary>
        private const int SinArrayLength = 360 * AngleStepMultiplier + 100;

        /// <summary>
        /// Entry i holds the value at i / 100 degrees, converted to radians as i * PI / (180 *
        /// 100). For example, i = 4500 is 45 degrees and stores about 0.7071 in both tables.
        /// </summary>
        static PhaseMath()
        {
            SinArray = new float[SinArrayLength];
            CosArray = new float[SinArrayLength];

            for (var i = 0; i < SinArrayLength; i++)
                SinArray[i] = (float) Math.Sin((i * Math.PI) / (180 * AngleStepMultiplier));

            for (var i = 0; i < SinArrayLength; i++)
                CosArray[i] = (float)Math.Cos((i * Math.PI) / (180 * AngleStepMultiplier));

            // The shared pool is process-wide, so a rented chart must not be touched after it is
            // handed back.
            FloatArrayPool = ArrayPool<float>.Shared;
        }

        private static readonly float[] SinArray;
        private static readonly float[] CosArray;
        /// <summary>
        /// The float chart builders rent from this pool, and the filter that called them returns
        /// the chart once its window sweep has finished reading it.
        /// </summary>
        private static readonly ArrayPool<float> FloatArrayPool;

        #region CalculatePhase(float | IPhaseFactor)

        /// <summary>
        /// Convenience overloads from here down fill in the default Sector and drop the discarded
        /// fraction, and they end in one of the full overloads that take `out float
        /// discardedPhasesPart`.
        /// </summary>
        public static float CalculatePhase(IReadOnlyList<float> phases)
        {
            return CalculatePhase(phases, Sector);
        }

        public static float CalculatePhase(float[] phases)
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, Sector, out discardedPhasesPart);
        }

        public static float CalculatePhase(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold)
        {
            return CalculatePhase(phases, amplitudes, threshold, Sector);
        }

        public static float CalculatePhase(float[] phases, float[] amplitudes, float threshold)
        {
            return CalculatePhase(phases, amplitudes, threshold, Sector);
        }

        public static float CalculatePhase<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            return CalculatePhase(phases, Sector);
        }

        public static float CalculatePhase(IReadOnlyList<float> phases, int sector)
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, sector, out discardedPhasesPart);
        }

        public static float CalculatePhase(float[] phases, int sector)
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// Works in two steps: the bounds-returning FilterPhases picks the window, then
        /// AveragePhase averages only the readings inside those inclusive bounds. For an empty list
        /// the window is the whole circle and no vectors are added, so Atan2(0, 0) gives 0.
        /// </summary>
        public static float CalculatePhase(IReadOnlyList<float> phases, int sector, out float discardedPhasesPart)
        {
            int filteredPhasesStart;
            int filteredPhasesEnd;

            FilterPhases(phases, sector, out discardedPhasesPart, out filteredPhasesStart, out filteredPhasesEnd);

            return AveragePhase(phases, filteredPhasesStart, filteredPhasesEnd);
        }

        public static float CalculatePhase(float[] phases, int sector, out float discardedPhasesPart)
        {
            int filteredPhasesStart;
            int filteredPhasesEnd;

            FilterPhases(phases, sector, out discardedPhasesPart, out filteredPhasesStart, out filteredPhasesEnd);

            return AveragePhase(phases, filteredPhasesStart, filteredPhasesEnd);
        }

        public static float CalculatePhase<T>(IReadOnlyList<T> phases, int sector)
            where T : struct, IPhaseFactor
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// FilterPhases&lt;T&gt; returns a lazy Where sequence that AveragePhase enumerates, so the
        /// input is read twice. A single reading is returned as is, since averaging it would
        /// truncate it to the table's 0.01-degree step and scale it by Factor.
        /// </summary>
        public static float CalculatePhase<T>(IReadOnlyList<T> phases, int sector, out float discardedPhasesPart)
            where T : struct, IPhaseFactor
        {
            var filteredPhasesAndFactors = FilterPhases(phases, sector, out discardedPhasesPart);

            if (phases.Count == 1)
                return phases[0].Phase;

            return AveragePhase(filteredPhasesAndFactors);
        }

        public static float CalculatePhase(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int sector)
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, amplitudes, threshold, sector, out discardedPhasesPart);
        }

        public static float CalculatePhase<T>(T[] phases)
            where T : struct, IPhaseFactor
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, Sector, out discardedPhasesPart);
        }

        public static float CalculatePhase<T>(T[] phases, int sector)
            where T : struct, IPhaseFactor
        {
            float discardedPhasesPart;

            return CalculatePhase<T>(phases, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// Unlike the list overload, the filter here yields only the window bounds. The weighted
        /// average then walks the array itself and skips readings outside the bounds.
        /// </summary>
        public static float CalculatePhase<T>(T[] phases, int sector, out float discardedPhasesPart)
            where T : struct, IPhaseFactor
        {
            int filteredPhasesStart;
            int filteredPhasesEnd;

            FilterPhaseFactors(phases, sector, out discardedPhasesPart, out filteredPhasesStart, out filteredPhasesEnd);

            if (phases.Length == 1)
                return phases[0].Phase;

            return AveragePhase(phases,filteredPhasesStart, filteredPhasesEnd);
        }

        public static float CalculatePhase(float[] phases, float[] amplitudes, float threshold, int sector)
        {
            float discardedPhasesPart;

            return CalculatePhase(phases, amplitudes, threshold, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// The window is chosen by clipped amplitude, and the average takes only readings whose
        /// amplitude is strictly above threshold and whose phase lies in the window, weighted by
        /// amplitude minus threshold. The amplitudes list is indexed per phase, so it must be at
        /// least as long as phases.
        /// </summary>
        public static float CalculatePhase(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int sector, out float discardedPhasesPart)
        {
            int filteredPhasesStart;
            int filteredPhasesEnd;

            FilterPhases(phases, amplitudes, threshold, sector, out discardedPhasesPart, out filteredPhasesStart, out filteredPhasesEnd);

            return AveragePhase(phases, amplitudes, threshold, filteredPhasesStart, filteredPhasesEnd);
        }

        public static float CalculatePhase(float[] phases, float[] amplitudes, float threshold, int sector, out float discardedPhasesPart)
        {
            int filteredPhasesStart;
            int filteredPhasesEnd;

            FilterPhases(phases, amplitudes, threshold, sector, out discardedPhasesPart, out filteredPhasesStart, out filteredPhasesEnd);

            return AveragePhase(phases, amplitudes, threshold, filteredPhasesStart, filteredPhasesEnd);
        }

        #endregion

        #region FilterPhases(float | IPhaseFactor)

        public static IEnumerable<float> FilterPhases(IReadOnlyList<float> phases)
        {
            return FilterPhases(phases, Sector);
        }

        public static IEnumerable<float> FilterPhases(IReadOnlyList<float> phases, int sector)
        {
            float discardedPhasesPart;

            return FilterPhases(phases, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// The returned sequence is a lazy Where that captures the bounds, so it reads the list
        /// when it is enumerated, not when this method returns.
        /// </summary>
        public static IEnumerable<float> FilterPhases(IReadOnlyList<float> phases, int sector, out float discardedPhasesPart)
        {
            int sectorStart;
            int sectorEnd;

            FilterPhases(phases, sector, out discardedPhasesPart, out sectorStart, out sectorEnd);

            return phases.Where(p => IsAngleInSector(p, sectorStart, sectorEnd));
        }

        /// <summary>
        /// Sorts phases ascending and carries each phase's amplitude along, clipped as amplitude
        /// minus threshold with a floor of 0. Each pass scans the whole list for the smallest value
        /// above the last one placed. With phases [20, 10, 20], amplitudes [5, 2, 7] and threshold
        /// 3, the result is [10, 20, 20] with amplitudes [0, 2, 4].
        /// </summary>
        private static float[] GetSortedPhasesAndAmplitudes(IReadOnlyList<float> phases, IReadOnlyList<float> inputAmplitudes, float threshold, out float[] amplitudes)
        {
            var filteredPhases = new float[phases.Count];
            amplitudes = new float[phases.Count];
            // Starting at float.MinValue lets the first pass accept any phase, negative ones
            // included.
            var lastProcessedPhase = float.MinValue;
            var count = 0;
            var position = 0;

            // count counts passes, not placed readings. When duplicates exist, the later passes
            // find nothing above the last value, leave minPhaseRepetitions at 0 and add nothing,
            // so the loop still stops after n passes.
            while (count < phases.Count)
            {
                //finding first not processed phase (p > lastProcessedPhase)
                var minPhase = float.MaxValue;
                // The first index holding the minimum is kept so that the amplitude lookup below
                // can start searching from there.
                var minPhaseIndex = 0;
                var minPhaseRepetitions = 0;

                for (var i = 0; i < phases.Count; i++)
                {
                    // Skipping values at or below the last one placed means each distinct value is
                    // handled in one pass, with all its copies placed together.
                    if (phases[i] <= lastProcessedPhase)
                        continue;

                    if (phases[i] < minPhase)
                    {
                        minPhase = phases[i];
                        minPhaseIndex = i;
                        minPhaseRepetitions = 1;
                    }
                    else if (phases[i] == minPhase)
                    {
                        minPhaseRepetitions++;
                    }
                }

                //adding processed phase and it's repetitions
                var index = minPhaseIndex;
                for (var i = 0; i < minPhaseRepetitions; i++)
                {
                    filteredPhases[position] = minPhase;
                    // Each equal phase takes its own amplitude, from the next index holding that
                    // value.
                    while (phases[index] != minPhase)
                        index++;
                    var amplitude = inputAmplitudes[index++] - threshold;
                    amplitudes[position++] = amplitude < 0 ? 0 : amplitude;
                }

                lastProcessedPhase = minPhase;
                count++;
            }

            return filteredPhases;
        }

        /// <summary>
        /// Array twin of the list overload above, with the same ordering, clipping and duplicate
        /// handling.
        /// </summary>
        private static float[] GetSortedPhasesAndAmplitudes(float[] phases, float[] inputAmplitudes, float threshold, out float[] amplitudes)
        {
            var filteredPhases = new float[phases.Length];
            amplitudes = new float[phases.Length];
            var lastProcessedPhase = float.MinValue;
            var count = 0;
            var position = 0;

            while (count < phases.Length)
            {
                //finding first not processed phase (p > lastProcessedPhase)
                var minPhase = float.MaxValue;
                var minPhaseIndex = 0;
                var minPhaseRepetitions = 0;

                for (var i = 0; i < phases.Length; i++)
                {
                    if (phases[i] <= lastProcessedPhase)
                        continue;

                    if (phases[i] < minPhase)
                    {
                        minPhase = phases[i];
                        minPhaseIndex = i;
                        minPhaseRepetitions = 1;
                    }
                    else if (phases[i] == minPhase)
                    {
                        minPhaseRepetitions++;
                    }
                }

                //adding processed phase and it's repetitions
                var index = minPhaseIndex;
                for (var i = 0; i < minPhaseRepetitions; i++)
                {
                    filteredPhases[position] = minPhase;
                    while (phases[index] != minPhase)
                        index++;
                    var amplitude = inputAmplitudes[index++] - threshold;
                    amplitudes[position++] = amplitude < 0 ? 0 : amplitude;
                }

                lastProcessedPhase = minPhase;
                count++;
            }

            return filteredPhases;
        }

        /// <summary>
        /// Scans the sorted readings as a circle with two pointers: i is the window start and
        /// endFirstPhaseIndex is the first reading past the window. sectorAmplitude holds the
        /// clipped amplitude of sorted[i] up to, but not including, that end. The chosen start is
        /// the one with the largest sum, and the strict comparison keeps the earliest start when
        /// sums tie.
        /// </summary>
        private static void FilterSmallPhasesList(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int sector,
            out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            var phasesCount = phases.Count;

            float[] amplitudesSorted;
            var phasesSorted = GetSortedPhasesAndAmplitudes(phases, amplitudes, threshold, out amplitudesSorted);

            // Fewer than two readings, or all readings within sector degrees of each other,
            // discard nothing and return the whole circle 0..360, which IsAngleInSector accepts
            // entirely. The || stops phasesSorted[phasesCount - 1] from being read on an empty
            // list.
            if (phases.Count < 2 || phasesSorted[phasesCount - 1] - phasesSorted[0] <= sector)
            {
                discardedPhasesPart = 0;
                sectorStart = 0;
                sectorEnd = 360;

                return;
            }

            var endFirstPhaseIndex = 1; // in case array is ordered (first element is not in filtered sector)
            // Starting at float.MinValue lets the first window win even when its amplitude sum is
            // 0.
            var maxSectorAmplitude = float.MinValue;
            var maxSectorStartIndex = 0;
            var maxSectorCount = 0;
            var amplitudeSum = 0f;
            // The window for i = 0 begins as [0, 1), so it starts out holding the first reading's
            // amplitude.
            var sectorAmplitude = amplitudesSorted[0];

            for (var i = 0; i < phasesSorted.Length; i++)
            {
                // The total clipped amplitude is gathered in the same pass for the discarded
                // fraction.
                amplitudeSum += amplitudesSorted[i];

                // When the end has caught up with i, the previous subtraction has left the window
                // empty. Adding sorted[i] and stepping the end makes the window [i, i + 1).
                if (i == endFirstPhaseIndex)
                {
                    sectorAmplitude += amplitudesSorted[endFirstPhaseIndex];
                    endFirstPhaseIndex = UpdateIndex(endFirstPhaseIndex, phasesCount);
                }

                // This is the forward distance from the window start to the candidate end. When
                // the end has wrapped below i, 360 is added: a start at 350 with the end at 5
                // gives 360 + 5 - 350 = 15.
                var sectorAngle = i < endFirstPhaseIndex
                    ? phasesSorted[endFirstPhaseIndex] - phasesSorted[i]
                    : 360 + phasesSorted[endFirstPhaseIndex] - phasesSorted[i]; //phase angle

                // The window grows while the next reading is within sector degrees of the start.
                // It stops if the end comes round to i, which means every reading fits.
                while (sectorAngle <= sector && endFirstPhaseIndex != i)
                {
                    sectorAmplitude += amplitudesSorted[endFirstPhaseIndex];
                    endFirstPhaseIndex = UpdateIndex(endFirstPhaseIndex, phasesCount);
                    sectorAngle = i < endFirstPhaseIndex
                        ? phasesSorted[endFirstPhaseIndex] - phasesSorted[i]
                        : 360 + phasesSorted[endFirstPhaseIndex] - phasesSorted[i];
                }

                // An unwrapped window holds end - i readings. A wrapped one holds n - (i - end):
                // with n = 4, i = 3 and end = 1, the window is indices 3 and 0, which is 4 - 2 = 2
                // readings.
                if (i < endFirstPhaseIndex)
                {
                    //subrange
                    if (sectorAmplitude > maxSectorAmplitude)
                    {
                        maxSectorCount = endFirstPhaseIndex - i;
                        maxSectorStartIndex = i;
                        maxSectorAmplitude = sectorAmplitude;
                    }
                }
                else if (sectorAmplitude > maxSectorAmplitude)
                {
                    maxSectorCount = phasesCount - (i - endFirstPhaseIndex);
                    maxSectorStartIndex = i;
                    maxSectorAmplitude = sectorAmplitude;
                }

                // sorted[i] leaves the sum before i moves on, so the sum describes the window that
                // starts at i + 1.
                sectorAmplitude -= amplitudesSorted[i];
            }

            // This is the share of clipped amplitude outside the best window: a total of 10 with
            // 7.5 inside gives 0.25.
            discardedPhasesPart = (amplitudeSum - maxSectorAmplitude) / amplitudeSum;
            // The start bound is truncated (10.7 becomes 10). The end bound is the last reading
            // inside the window, at index (start + count - 1) % n, truncated plus 1 (35.4 becomes
            // 36), so both edge readings pass IsAngleInSector.
            sectorStart = (int)phasesSorted[maxSectorStartIndex];
            sectorEnd = (int) phasesSorted[(maxSectorStartIndex + maxSectorCount - 1) % phasesCount] + 1;
        }

        /// <summary>
        /// Array twin of the weighted small-list scan above, with the same pointer rules and
        /// bounds.
        /// </summary>
        private static void FilterSmallPhasesList(float[] phases, float[] amplitudes, float threshold, int sector,
            out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            var phasesCount = phases.Length;

            float[] amplitudesSorted;
            var phasesSorted = GetSortedPhasesAndAmplitudes(phases, amplitudes, threshold, out amplitudesSorted);

            if (phases.Length < 2 || phasesSorted[phasesCount - 1] - phasesSorted[0] <= sector)
            {
                discardedPhasesPart = 0;
                sectorStart = 0;
                sectorEnd = 360;

                return;
            }

            var endFirstPhaseIndex = 1; // in case array is ordered (first element is not in filtered sector)
            var maxSectorAmplitude = float.MinValue;
            var maxSectorStartIndex = 0;
            var maxSectorCount = 0;
            var amplitudeSum = 0f;
            var sectorAmplitude = amplitudesSorted[0];

            for (var i = 0; i < phasesSorted.Length; i++)
            {
                amplitudeSum += amplitudesSorted[i];

                if (i == endFirstPhaseIndex)
                {
                    sectorAmplitude += amplitudesSorted[endFirstPhaseIndex];
                    endFirstPhaseIndex = UpdateIndex(endFirstPhaseIndex, phasesCount);
                }

                var sectorAngle = i < endFirstPhaseIndex
                    ? phasesSorted[endFirstPhaseIndex] - phasesSorted[i]
                    : 360 + phasesSorted[endFirstPhaseIndex] - phasesSorted[i]; //phase angle

                while (sectorAngle <= sector && endFirstPhaseIndex != i)
                {
                    sectorAmplitude += amplitudesSorted[endFirstPhaseIndex];
                    endFirstPhaseIndex = UpdateIndex(endFirstPhaseIndex, phasesCount);
                    sectorAngle = i < endFirstPhaseIndex
                        ? phasesSorted[endFirstPhaseIndex] - phasesSorted[i]
                        : 360 + phasesSorted[endFirstPhaseIndex] - phasesSorted[i];
                }

                if (i < endFirstPhaseIndex)
                {
                    //subrange
                    if (sectorAmplitude > maxSectorAmplitude)
                    {
                        maxSectorCount = endFirstPhaseIndex - i;
                        maxSectorStartIndex = i;
                        maxSectorAmplitude = sectorAmplitude;
                    }
                }
                else if (sectorAmplitude > maxSectorAmplitude)
                {
                    maxSectorCount = phasesCount - (i - endFirstPhaseIndex);
                    maxSectorStartIndex = i;
                    maxSectorAmplitude = sectorAmplitude;
                }

                sectorAmplitude -= amplitudesSorted[i];
            }

            discardedPhasesPart = (amplitudeSum - maxSectorAmplitude) / amplitudeSum;
            sectorStart = (int)phasesSorted[maxSectorStartIndex];
            sectorEnd = (int) phasesSorted[(maxSectorStartIndex + maxSectorCount - 1) % phasesCount] + 1;
        }

        /// <summary>
        /// Plain sum. The list overload also takes the ArraySegment over a rented chart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float AmplitudeSum(IReadOnlyList<float> amplitudes)
        {
            var sum = 0f;
            for (var i = 0; i < amplitudes.Count; i++)
            {
                sum += amplitudes[i];
            }

            return sum;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float AmplitudeSum(float[] amplitudes)
        {
            var sum = 0f;
            for (var i = 0; i < amplitudes.Length; i++)
            {
                sum += amplitudes[i];
            }

            return sum;
        }

        /// <summary>
        /// Up to 17 readings take the exact sorted scan. Larger lists are binned by whole degree
        /// into a chart of clipped amplitude. The sweep keeps a running sum for the window of bins
        /// s through s + sector (mod 360), adding the bin after the end and removing bin s at each
        /// step.
        /// </summary>
        private static void FilterPhases(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int sector,
            out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            var phasesCount = phases.Count;

            if (phasesCount <= 17)
            {
                FilterSmallPhasesList(phases, amplitudes, threshold, sector, out discardedPhasesPart, out sectorStart, out sectorEnd);
                return;
            }

            // The chart is rented from the pool and must be returned only after the last read of
            // it in the sweep below.
            var phaseChart = PhaseChart(phases, amplitudes, threshold);
            // A rented array can be longer than 360, so the segment limits the sum to the bins
            // that hold data. The sum equals the total clipped amplitude of readings above
            // threshold.
            var amplitudeSum = AmplitudeSum(new ArraySegment<float>(phaseChart, 0, 360));
            var bestSectorStart = 0;
            var maxSectorCharge = float.MinValue;

            var sectorStartTmp = 0;
            // The first window covers bins 0 through sector, for example bins 0..30 (31 bins) for
            // sector 30.
            var sectorEndIndexTmp = (sectorStartTmp + sector) % 360;
            var sectorCountTmp = PhaseCount(phaseChart, sectorStartTmp, sectorEndIndexTmp);

            sectorStartTmp = 0;

            // With sector 30, start 0 scores bins 0..30, then bin 31 is added and bin 0 removed,
            // giving 1..31 for start 1. At start 359 the end has wrapped through UpdateIndex, and
            // the window is 359..29.
            for (; sectorStartTmp < 360; sectorStartTmp++)
            {
                // The strict comparison keeps the earliest start among windows with equal sums.
                if (sectorCountTmp > maxSectorCharge)
                {
                    maxSectorCharge = sectorCountTmp;
                    bestSectorStart = sectorStartTmp;
                }

                var updatedEndIndex = UpdateIndex(sectorEndIndexTmp);
                sectorCountTmp += phaseChart[updatedEndIndex];
                sectorCountTmp -= phaseChart[sectorStartTmp];

                sectorEndIndexTmp = UpdateIndex(sectorEndIndexTmp);
            }

            // Passing true zeroes the array as it goes back, and the chart builders also clear the
            // bins they use after renting.
            FloatArrayPool.Return(phaseChart, true);

            // As in the small-list path, this is a fraction of the total clipped amplitude.
            discardedPhasesPart = (amplitudeSum - maxSectorCharge) / amplitudeSum;
            sectorStart = bestSectorStart;
            // The end bound is start + sector + 1, reduced mod 360. Start 340 with sector 30 gives
            // 11, a wrapping window that IsAngleInSector reads as 340..360 or 0..11.
            sectorEnd = (bestSectorStart + sector + 1) % 360;
        }

        /// <summary>
        /// Array twin of the weighted filter above, with the same 17-reading split and the same
        /// sweep.
        /// </summary>
        private static void FilterPhases(float[] phases, float[] amplitudes, float threshold, int sector,
            out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            var phasesCount = phases.Length;

            if (phasesCount <= 17)
            {
                FilterSmallPhasesList(phases, amplitudes, threshold, sector, out discardedPhasesPart, out sectorStart, out sectorEnd);
                return;
            }

            var phaseChart = PhaseChart(phases, amplitudes, threshold);
            var amplitudeSum = AmplitudeSum(new ArraySegment<float>(phaseChart, 0, 360));
            var bestSectorStart = 0;
            var maxSectorCharge = float.MinValue;

            var sectorStartTmp = 0;
            var sectorEndIndexTmp = (sectorStartTmp + sector) % 360;
            var sectorCountTmp = PhaseCount(phaseChart, sectorStartTmp, sectorEndIndexTmp);

            sectorStartTmp = 0;

            for (; sectorStartTmp < 360; sectorStartTmp++)
            {
                if (sectorCountTmp > maxSectorCharge)
                {
                    maxSectorCharge = sectorCountTmp;
                    bestSectorStart = sectorStartTmp;
                }

                var updatedEndIndex = UpdateIndex(sectorEndIndexTmp);
                sectorCountTmp += phaseChart[updatedEndIndex];
                sectorCountTmp -= phaseChart[sectorStartTmp];

                sectorEndIndexTmp = UpdateIndex(sectorEndIndexTmp);
            }

            FloatArrayPool.Return(phaseChart, true);

            discardedPhasesPart = (amplitudeSum - maxSectorCharge) / amplitudeSum;
            sectorStart = bestSectorStart;
            sectorEnd = (bestSectorStart + sector + 1) % 360;
        }

        /// <summary>
        /// Steps an index round a circle of `bound` slots. UpdateIndex(359) gives 0, UpdateIndex(2,
        /// 4) gives 3 and UpdateIndex(3, 4) gives 0. The sorted scans pass the reading count as the
        /// bound.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int UpdateIndex(int i, int bound = 360)
        {
            return i == bound - 1 ? 0 : i + 1;
        }

        /// <summary>
        /// Fewer than 17 readings take the sorted scan. Otherwise readings are counted per whole
        /// degree in a fresh uint chart, which is not pooled, so nothing is returned here.
        /// </summary>
        private static void FilterPhases(IReadOnlyList<float> phases, int sector, out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            if (phases.Count < 17)
            {
                FilterSmallPhasesList(phases, sector, out discardedPhasesPart, out sectorStart, out sectorEnd);

                return;
            }

            var phaseChart = PhaseChart(phases);

            var bestSectorStart = 0;
            // Starting at 0 is enough, since the window that starts at an occupied bin counts at
            // least one reading.
            uint maxSectorCharge = 0;

            var start = 0;
            var end = (start + sector) % 360;
            var sectorCountTmp = PhaseCount(phaseChart, start, end);

            start = 0;

            for (; start < 360; start++)
            {
                if (sectorCountTmp > maxSectorCharge)
                {
                    maxSectorCharge = sectorCountTmp;
                    bestSectorStart = start;
                }

                var updatedEndIndex = UpdateIndex(end);
                sectorCountTmp += phaseChart[updatedEndIndex];
                sectorCountTmp -= phaseChart[start];

                end = UpdateIndex(end);
            }

            var phasesCount = phases.Count;
            
            // This is the share of readings outside the best window: 20 readings with 15 inside
            // gives 0.25.
            discardedPhasesPart = (float)(phasesCount - maxSectorCharge) / phasesCount;
            sectorStart = bestSectorStart;
            // The +1 keeps readings with a fraction inside the last bin, e.g. 30.5 for start 0, as
            // the weighted paths do.
            sectorEnd = (bestSectorStart + sector + 1) % 360;
        }

        /// <summary>
        /// Copies and sorts the readings with Array.Sort, leaving the input unchanged. It then runs
        /// the same circular two-pointer scan as the weighted version but maximises the number of
        /// readings. For sorted [10, 20, 35, 200] with sector 30, the window from 10 extends past
        /// 20 and 35 (25 &lt;= 30) and stops at 200, so it holds 3 readings.
        /// </summary>
        private static void FilterSmallPhasesList(IReadOnlyList<float> phases, int sector, out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
        {
            var phasesCount = phases.Count;

            var phasesSorted = new float[phases.Count];

            for (var i = 0; i < phases.Count; i++)
            {
                phasesSorted[i] = phases[i];
            }

            Array.Sort(phasesSorted);

            // As in the weighted scan, one reading or a tight cluster returns the whole circle,
            // and the Count check keeps an empty list from indexing phasesSorted[-1].
            if (phases.Count <= 1 || phasesSorted[phasesCount - 1] - phasesSorted[0] <= sector)
            {
                discardedPhasesPart = 0;
                sectorStart = 0;
                sectorEnd = 360;

                return;
            }

            var endFirstPhase = 1; // in case array is ordered (first element is not in filtered sector)
            // Starting at int.MinValue lets the first window counted become the best.
            var maxSectorCount = int.MinValue;
            var maxSectorStartIndex = 0;

            for (var i = 0; i < phasesSorted.Length; i++)
            {
                if (i == endFirstPhase)
                    endFirstPhase = UpdateIndex(endFirstPhase, phasesCount);

                var sectorAngle = i < endFirstPhase
                    ? phasesSorted[endFirstPhase] - phasesSorted[i]
                    : 360 + phasesSorted[endFirstPhase] - phasesSorted[i];

                // Wrapped case with [5, 350] and sector 30: at i = 1 the end wraps to 0, and 360 +
                // 5 - 350 = 15 extends it to 1 = i. The count is then 2 - 0 = 2, so the start is
                // 350, the end is (int)5 + 1 = 6 and nothing is discarded.
                while (sectorAngle <= sector && endFirstPhase != i)
                {
                    //subrange
                    endFirstPhase = UpdateIndex(endFirstPhase, phasesCount);
                    sectorAngle = i < endFirstPhase
                        ? phasesSorted[endFirstPhase] - phasesSorted[i]
                        : 360 + phasesSorted[endFirstPhase] - phasesSorted[i];
                }

                if (i < endFirstPhase)
                {
                    if (endFirstPhase - i > maxSectorCount)
                    {
                        maxSectorCount = endFirstPhase - i;
                        maxSectorStartIndex = i;
                    }
                }
                else if (phasesCount - (i - endFirstPhase) > maxSectorCount)
                {
                    maxSectorCount = phasesCount - (i - endFirstPhase);
                    maxSectorStartIndex = i;
                }
            }

            // For the [10, 20, 35, 200] example, 3 of 4 readings fit, so the fraction is 0.25 with
            // bounds 10 and 36.
            discardedPhasesPart = (float)(phasesCount - maxSectorCount) / phasesCount;
            sectorStart = (int)phasesSorted[maxSectorStartIndex];
            sectorEnd = (int) phasesSorted[(maxSectorStartIndex + maxSectorCount - 1) % phasesCount] + 1;
        }

        public static IEnumerable<T> FilterPhases<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            return FilterPhases(phases, Sector);
        }

        public static IEnumerable<T> FilterPhases<T>(IReadOnlyList<T> phases, int sector)
            where T : struct, IPhaseFactor
        {
            float discardedPhasesPart;

            return FilterPhases(phases, sector, out discardedPhasesPart);
        }

        /// <summary>
        /// All sizes use the 360-bin chart of summed Factor, with no sorted small-list branch. Zero
        /// or one reading returns the input itself with nothing discarded. Otherwise the chart is
        /// rented, swept like the amplitude chart, and returned before the filtered sequence is
        /// built.
        /// </summary>
        public static IEnumerable<T> FilterPhases<T>(IReadOnlyList<T> phases, int sector, out float discardedPhasesPart)
            where T : struct, IPhaseFactor
        {
            // The factor sum is taken before the single-reading check. The result is the share of
            // the total factor outside the window.
            float sumOfFactor = phases.Sum(p => p.Factor);

            var phaseCount = phases.Count;

            if (phaseCount <= 1)
            {
                discardedPhasesPart = 0;

                return phases;
            }

            var phaseChart = PhaseChart(phases);

            var maxChartFromIndex = 0;
            // Starting at float.MinValue means a window is taken even when every bin sum is zero
            // or negative.
            var maxChartSum = float.MinValue;

            var start = 0;
            var end = (start + sector) % 360;
            var sectorCountTmp = PhaseCount(phaseChart, start, end);

            start = 0;

            for (; start < 360; start++)
            {
                if (sectorCountTmp > maxChartSum)
                {
                    maxChartSum = sectorCountTmp;
                    maxChartFromIndex = start;
                }

                var updatedEndIndex = UpdateIndex(end);

                sectorCountTmp += phaseChart[updatedEndIndex];
                sectorCountTmp -= phaseChart[start];

                end = UpdateIndex(end);
            }

            FloatArrayPool.Return(phaseChart, true);

            discardedPhasesPart = (sumOfFactor - maxChartSum) / sumOfFactor;

            int sectorEnd = (maxChartFromIndex + sector + 1) % 360;
            // The Where is lazy and captures the start and end, so it filters the list's contents
            // at the time of enumeration.
            return phases.Where(p => IsAngleInSector(p.Phase, maxChartFromIndex, sectorEnd));
        }

        /// <summary>
        /// Array counterpart of the generic filter, giving bounds instead of a sequence. Zero or
        /// one reading yields the whole circle 0..360.
        /// </summary>
        private static void FilterPhaseFactors<T>(T[] phases, int sector, out float discardedPhasesPart, out int sectorStart, out int sectorEnd)
            where T : struct, IPhaseFactor
        {
            var phaseCount = phases.Length;

            var sumOfFactor = phases.Sum(p => p.Factor);

            if (phaseCount <= 1)
            {
                discardedPhasesPart = 0;
                sectorStart = 0;
                sectorEnd = 360;

                return;
            }

            var phaseChart = PhaseChart(phases);

            var maxChartFromIndex = 0;
            var maxChartSum = float.MinValue;

            var start = 0;
            var end = (start + sector) % 360;
            var sectorCountTmp = PhaseCount(phaseChart, start, end);

            start = 0;

            for (; start < 360; start++)
            {
                if (sectorCountTmp > maxChartSum)
                {
                    maxChartSum = sectorCountTmp;
                    maxChartFromIndex = start;
                }

                var updatedEndIndex = UpdateIndex(end);

                sectorCountTmp += phaseChart[updatedEndIndex];
                sectorCountTmp -= phaseChart[start];

                end = UpdateIndex(end);
            }

            FloatArrayPool.Return(phaseChart, true);

            discardedPhasesPart = (sumOfFactor - maxChartSum) / sumOfFactor;
            sectorStart = maxChartFromIndex;
            sectorEnd = (maxChartFromIndex + sector + 1) % 360;
        }

        #endregion
        #region AveragePhase(float | IPhaseFactor)

        /// <summary>
        /// Circular mean: adds one unit vector per angle and takes the direction of the sum. For
        /// 350 and 10, the sines cancel and the cosines add, so the result is 0, where the
        /// arithmetic mean would be 180.
        /// </summary>
        public static float AveragePhase(IEnumerable<float> phases)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, ref x, ref y);
        }

        /// <summary>
        /// The ref sums go back to the caller so that the statistics methods can detect an
        /// undefined mean. An empty or perfectly balanced input leaves x = y = 0, and Atan2(0, 0)
        /// then gives 0.
        /// </summary>
        private static float AveragePhase(IEnumerable<float> phases, ref double x, ref double y)
        {
            foreach (var phase in phases)
            {
                x += Cos(phase);
                y += Sin(phase);
            }

            // Atan2 gives degrees in (-180, 180], and NormalizePhase moves negatives up, for
            // example -90 to 270.
            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        public static float AveragePhase(float[] phases)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, ref x, ref y);
        }

        private static float AveragePhase(float[] phases, ref double x, ref double y)
        {
            for (var index = 0; index < phases.Length; index++)
            {
                var phase = phases[index];
                x += Cos(phase);
                y += Sin(phase);
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        /// <summary>
        /// from and to are inclusive window bounds as read by IsAngleInSector. Readings outside
        /// them add nothing to the sum.
        /// </summary>
        public static float AveragePhase(IReadOnlyList<float> phases, int from, int to)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, from, to, ref x, ref y);
        }

        private static float AveragePhase(IReadOnlyList<float> phases, int from, int to, ref double x, ref double y)
        {
            for (var index = 0; index < phases.Count; index++)
            {
                var phase = phases[index];
                if (IsAngleInSector(phase, from, to))
                {
                    x += Cos(phase);
                    y += Sin(phase);
                }
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        public static float AveragePhase(float[] phases, int from, int to)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, from, to, ref x, ref y);
        }

        private static float AveragePhase(float[] phases, int from, int to, ref double x, ref double y)
        {
            for (var index = 0; index < phases.Length; index++)
            {
                var phase = phases[index];
                if (IsAngleInSector(phase, from, to))
                {
                    x += Cos(phase);
                    y += Sin(phase);
                }
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        public static float AveragePhase<T>(IEnumerable<T> phases)
            where T : struct, IPhaseFactor
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, ref x, ref y);
        }

        /// <summary>
        /// Each unit vector is scaled by Factor. Angle 0 with Factor 3 and angle 90 with Factor 1
        /// give atan2(1, 3), about 18.4 degrees.
        /// </summary>
        private static float AveragePhase<T>(IEnumerable<T> phases, ref double x, ref double y)
            where T : struct, IPhaseFactor
        {
            foreach (var phase in phases)
            {
                x += Cos(phase.Phase)*phase.Factor;
                y += Sin(phase.Phase)*phase.Factor;
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        public static float AveragePhase<T>(T[] phases, int from, int to)
            where T : struct, IPhaseFactor
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, from, to, ref x, ref y);
        }

        /// <summary>
        /// Same weighting as above, but only readings inside the inclusive window bounds are added.
        /// </summary>
        private static float AveragePhase<T>(T[] phases, int from, int to, ref double x, ref double y)
            where T : struct, IPhaseFactor
        {
            for (var index = 0; index < phases.Length; index++)
            {
                var phase = phases[index];
                if (IsAngleInSector(phase.Phase, from, to))
                {
                    x += Cos(phase.Phase)*phase.Factor;
                    y += Sin(phase.Phase)*phase.Factor;
                }
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        #endregion
        #region AveragePhase(float[] | IPhaseFactor[], threshold)

        public static float AveragePhase(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int from, int to)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, amplitudes, threshold, from, to, ref x, ref y);
        }

        /// <summary>
        /// A reading counts only when its amplitude is strictly above threshold, so a reading
        /// exactly at threshold is left out, as in the amplitude chart. An amplitude of 5 with
        /// threshold 3 weighs 2.
        /// </summary>
        private static float AveragePhase(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, int from, int to, ref double x, ref double y)
        {
            for (var index = 0; index < phases.Count; index++)
            {
                var phase = phases[index];
                if (amplitudes[index] > threshold && IsAngleInSector(phase, from, to))
                {
                    var a = amplitudes[index] - threshold;

                    x += Cos(phase)*a;
                    y += Sin(phase)*a;
                }
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        public static float AveragePhase(float[] phases, float[] amplitudes, float threshold, int from, int to)
        {
            double x = 0;
            double y = 0;

            return AveragePhase(phases, amplitudes, threshold, from, to, ref x, ref y);
        }

        private static float AveragePhase(float[] phases, float[] amplitudes, float threshold, int from, int to, ref double x, ref double y)
        {
            for (var index = 0; index < phases.Length; index++)
            {
                var phase = phases[index];
                if (amplitudes[index] > threshold && IsAngleInSector(phase, from, to))
                {
                    var a = amplitudes[index] - threshold;

                    x += Cos(phase)*a;
                    y += Sin(phase)*a;
                }
            }

            return NormalizePhase((float) (Math.Atan2(y, x)* 180 / Math.PI));
        }

        #endregion
        #region Math functions

        /// <summary>
        /// Truncates rather than rounds, so 45.678 reads index 4567, the value at 45.67 degrees.
        /// The angle must lie from 0 to just under 361 for the index to fall inside the table.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Sin(float angle)
        {
            var index = (int)(angle * AngleStepMultiplier);
            return SinArray[index];
        }

        /// <summary>
        /// Same indexing and range as Sin, read from the cosine table.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Cos(float angle)
        {
            var index = (int)(angle * AngleStepMultiplier);
            return CosArray[index];
        }

        /// <summary>
        /// Both bounds are inclusive. When from &lt; to it is a plain range. Otherwise the range
        /// wraps through 360 and 0: from 340 to 11 accepts 345 and 5 but not 200, and from == to
        /// accepts the whole circle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAngleInSector(float angle, int from, int to)
        {
            if (from < to)
                return from <= angle && angle <= to;

            return from <= angle && angle <= 360
                   || 0 <= angle && angle <= to;
        }

        /// <summary>
        /// Integer twin with the same inclusive, wrapping rule.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAngleInSector(int angle, int from, int to)
        {
            if (from < to)
                return from <= angle && angle <= to;

            return from <= angle && angle <= 360
                   || 0 <= angle && angle <= to;
        }

        /// <summary>
        /// Shortest unsigned separation for directions within one turn. Angle(350, 10) is min(340,
        /// 20), which is 20.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float Angle(float direction1, float direction2)
        {
            var angle = Math.Abs(direction1 - direction2);
            var angle2 = 360 - angle;

            return Math.Min(angle, angle2);
        }

        /// <summary>
        /// Signed shortest turn from direction1 to direction2. SignAngle(350, 10) gives -340 + 360
        /// = 20, and SignAngle(10, 350) gives -20. A difference of exactly ±180 is returned
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float SignAngle(float direction1, float direction2)
        {
            var difference = direction2 - direction1;
            if (difference > 180.0f) return difference - 360.0f;
            if (difference < -180.0f) return difference + 360.0f;

            return difference;
        }

        /// <summary>
        /// Integer twin of Angle, with the same min of the difference and 360 minus it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Angle(int direction1, int direction2)
        {
            var angle = Math.Abs(direction1 - direction2);
            var angle2 = 360 - angle;

            return Math.Min(angle, angle2);
        }

        #endregion
        #region NormalizePhase(float)

        /// <summary>
        /// Maps into [0, 360) by repeatedly adding or subtracting 360, so -30 becomes 330, 725
        /// becomes 5 and 360 becomes 0. The number of loop passes grows with the size of the input.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float NormalizePhase(float phase)
        {
            while (phase < 0)
                phase += 360;

            while (phase >= 360)
                phase -= 360;

            return phase;
        }

        /// <summary>
        /// Integer twin with the same wrapping.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int NormalizePhase(int phase)
        {
            while (phase < 0)
                phase += 360;

            while (phase >= 360)
                phase -= 360;

            return phase;
        }

        #endregion
        #region Statistics
        /// <summary>
        /// Returns the squared Pearson coefficient of the paired phases, so an inverse relation
        /// also yields a positive value. Pairs are read by the index of phases1, so phases2 must be
        /// at least as long. With the unwrapping below, the pair (350, 5) becomes (-10, 5).
        /// </summary>
        public static float Correlation(float[] phases1, float[] phases2)
        {
            var n = phases1.Length;

            var sx = 0f;
            var sy = 0f;
            var sxx = 0f;
            var sxy = 0f;
            var syy = 0f;

            for (var i = 0; i < phases1.Length; i++)
            {
                var x = phases1[i];
                var y = phases2[i];

                // A pair at least 240 apart is taken to straddle zero. The larger value is
                // unwrapped as x - 360 so that the pair lands close together before the sums.
                if (Math.Abs(x - y) >= 240)
                {
                    if (x >= 240)
                        x -= 360;
                    else
                        y -= 360;
                }

                sx += x;
                sy += y;
                sxx += x * x;
                sxy += x * y;
                syy += y * y;
            }

            // This is r squared: (n·Σxy − Σx·Σy)² divided by (n·Σx² − (Σx)²)(n·Σy² − (Σy)²),
            // computed in float.
            var corr = (n * sxy - sx * sy) * (n * sxy - sx * sy) / ((n * sxx - sx * sx) * (n * syy - sy * sy));

            return corr;
        }

        /// <summary>
        /// Root-mean-square shortest separation from the circular mean. The mean is truncated to
        /// whole degrees by the int cast, so 45.8 becomes 45. The result is 90 when the mean vector
        /// is near zero. For 350 and 10, the mean is 0 and both separations are 10, giving 10.
        /// </summary>
        public static float StandardDeviation(float[] phases)
        {
            double x = 0;
            double y = 0;
            var averagePhase = (int) AveragePhase(phases, ref x, ref y);

            //undefined average angle;
            if (Math.Abs(x) < 0.000001 && Math.Abs(y) < 0.000001)
                return 90;

            var sd = 0f;

            foreach (var phase in phases)
            {
                var sdo = Angle(phase, averagePhase);
                sd += sdo * sdo;
            }

            return (float) Math.Sqrt(sd / phases.Length);
        }

        /// <summary>
        /// List twin, which accumulates through the IEnumerable overload of AveragePhase.
        /// </summary>
        public static float StandardDeviation(IReadOnlyList<float> phases)
        {
            double x = 0;
            double y = 0;
            var averagePhase = (int) AveragePhase(phases, ref x, ref y);

            //undefined average angle;
            if (Math.Abs(x) < 0.000001 && Math.Abs(y) < 0.000001)
                return 90;

            var sd = 0f;

            foreach (var phase in phases)
            {
                var sdo = Angle(phase, averagePhase);
                sd += sdo * sdo;
            }

            return (float) Math.Sqrt(sd / phases.Count);
        }

        /// <summary>
        /// Weighted by Factor: sqrt(Σ f·d² / Σ f), where d is each reading's shortest separation
        /// from the truncated weighted mean.
        /// </summary>
        public static float StandardDeviation<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            double x = 0;
            double y = 0;
            var averagePhase = (int) AveragePhase(phases, ref x, ref y);

            //undefined average angle;
            if (Math.Abs(x) < 0.000001 && Math.Abs(y) < 0.000001)
                return 90;

            var fact = 0f;
            var sd = 0f;

            foreach (var phase in phases)
            {
                var sdo = Angle(phase.Phase, averagePhase);
                fact += phase.Factor;
                sd += sdo * sdo * phase.Factor;
            }

            return (float) Math.Sqrt(sd / fact);
        }

        /// <summary>
        /// Pairwise RMS of shortest separations over the length of phases1. The pairs (350, 10) and
        /// (0, 0) give sqrt((400 + 0) / 2), about 14.14.
        /// </summary>
        public static float StandardDeviation(float[] phases1, float[] phases2)
        {
            var sd = 0f;
            
            for (var index = 0; index < phases1.Length; index++)
            {
                var a = Angle(phases1[index], phases2[index]);
                sd += a * a;
            }

            return (float) Math.Sqrt(sd / phases1.Length);
        }

        /// <summary>
        /// Maps the pairwise RMS separation, which lies in 0..180, onto 1..0. Identical arrays give
        /// 1, and an RMS of 18 gives 0.9.
        /// </summary>
        public static float InversedSd(float[] phases1, float[] phases2)
        {
            var sd = 0f;
          
            for (var index = 0; index < phases1.Length; index++)
            {
                var a = Angle(phases1[index], phases2[index]);
                sd += a * a;
            }

            return (float) (1 - Math.Sqrt(sd / phases1.Length) / 180);
        }

        /// <summary>
        /// Returns 0 when the mean direction is undefined; otherwise it scores spread around the
        /// truncated mean.
        /// </summary>
        public static float InversedSd(IReadOnlyList<float> phases)
        {
            double x = 0;
            double y = 0;
            var averagePhase = (int) AveragePhase(phases, ref x, ref y);

            //undefined average phase
            if (Math.Abs(x) < 0.000001 && Math.Abs(y) < 0.000001)
                return 0;
            
            return InversedSd(phases, averagePhase);
        }

        /// <summary>
        /// Each separation is measured in units of 90 degrees, so the score is 1 when all readings
        /// match, 0 at an RMS of 90, and down to -1 at 180. Readings all 45 degrees away give 0.5.
        /// </summary>
        public static float InversedSd(IReadOnlyList<float> phases, float averagePhase)
        {
            var sd = 0f;

            foreach (var phase in phases)
            {
                var a = Angle(phase, averagePhase) * (1f / 90);
                sd += a * a;
            }

            return 1 - (float) Math.Sqrt(sd / phases.Count);
        }

        /// <summary>
        /// Factor-weighted counterpart, which also returns 0 when the weighted mean vector is near
        /// zero.
        /// </summary>
        public static float InversedSd<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            double x = 0;
            double y = 0;
            var averagePhase = (int) AveragePhase(phases, ref x, ref y);

            //undefined average angle
            if (Math.Abs(x) < 0.000001 && Math.Abs(y) < 0.000001)
                return 0;

            return InversedSd(phases, averagePhase);
        }

        /// <summary>
        /// Weighted RMS in 90-degree units: 1 - sqrt(Σ f·d² / Σ f).
        /// </summary>
        public static float InversedSd<T>(IReadOnlyList<T> phases, float averagePhase)
            where T : struct, IPhaseFactor
        {
            var sd = 0f;
            float fact = 0f;

            foreach (var phase in phases)
            {
                var diff = Angle(phase.Phase, averagePhase) * (1f / 90); // normalized difference
                sd += (diff * diff) * phase.Factor;
                fact += phase.Factor;
            }

            return 1 - (float) Math.Sqrt(sd / fact);
        }

        #endregion
        #region Phase chart

        /// <summary>
        /// Fresh, unpooled count chart with one bin per whole degree.
        /// </summary>
        private static uint[] PhaseChart(IReadOnlyList<float> phases)
        {
            var chart = new uint[360];
            AddPhasesToChart(phases, chart);

            return chart;
        }

        /// <summary>
        /// Pooled chart, so whoever calls this must return it to FloatArrayPool once it has
        /// finished reading it.
        /// </summary>
        private static float[] PhaseChart<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            // The Rent call can return a longer array, and a newly made one is not zeroed, so the
            // 360 bins read are cleared first.
            var chart = FloatArrayPool.Rent(360);
            Array.Clear(chart, 0, 360);
            AddPhasesToChart(phases, chart);

            return chart;
        }

        private static float[] PhaseChart(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold)
        {
            var chart = FloatArrayPool.Rent(360);
            Array.Clear(chart, 0, 360);
            AddPhasesToChart(phases, amplitudes, threshold, chart);

            return chart;
        }

        /// <summary>
        /// The public builders allocate arrays of exactly 360 that the caller owns, unlike the
        /// pooled private ones.
        /// </summary>
        public static uint[] CreatePhaseChart(IReadOnlyList<float> phases)
        {
            var chart = new uint[360];
            AddPhasesToChart(phases, chart);

            return chart;
        }

        public static float[] CreatePhaseChart<T>(IReadOnlyList<T> phases)
            where T : struct, IPhaseFactor
        {
            var chart = new float[360];
            AddPhasesToChart(phases, chart);

            return chart;
        }

        public static float[] CreatePhaseChart(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold)
        {
            var chart = new float[360];
            AddPhasesToChart(phases, amplitudes, threshold, chart);

            return chart;
        }
        
        #endregion
        #region Phase chart with arrays

        private static float[] PhaseChart<T>(T[] phases)
            where T : struct, IPhaseFactor
        {
            var chart = FloatArrayPool.Rent(360);
            Array.Clear(chart, 0, 360);
            AddPhasesToChart(phases, chart);

            return chart;
        }

        private static float[] PhaseChart(float[] phases, float[] amplitudes, float threshold)
        {
            var chart = FloatArrayPool.Rent(360);
            Array.Clear(chart, 0, 360);
            AddPhasesToChart(phases, amplitudes, threshold, chart);

            return chart;
        }

        #endregion
        #region AddPhasesToChart

        /// <summary>
        /// The bin is the truncated phase, so 12.9 lands in bin 12. Phases must be below 360 for
        /// the index to fit a 360-bin chart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart(IReadOnlyList<float> phases, uint[] chart)
        {
            foreach (var phase in phases)
            {
                var i = (int)phase;
                chart[i]++;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart<T>(IReadOnlyList<T> phases, float[] chart)
            where T : struct, IPhaseFactor
        {
            foreach (var phase in phases)
            {
                var i = (int)phase.Phase;
                chart[i] += phase.Factor;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart(IReadOnlyList<float> phases, IReadOnlyList<float> amplitudes, float threshold, float[] chart)
        {
            for (var index = 0; index < phases.Count; index++)
            {
                var phase = phases[index];
                // Only readings strictly above threshold are added, and each adds its excess over
                // threshold. This matches the weights used by the thresholded AveragePhase.
                if (amplitudes[index] > threshold)
                {
                    var i = (int)phase;
                    chart[i] += amplitudes[index] - threshold;
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart(float[] phases, uint[] chart)
        {
            foreach (var phase in phases)
            {
                var i = (int)phase;
                chart[i]++;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart<T>(T[] phases, float[] chart)
            where T : struct, IPhaseFactor
        {
            foreach (var phase in phases)
            {
                var i = (int)phase.Phase;
                chart[i] += phase.Factor;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPhasesToChart(float[] phases, float[] amplitudes, float threshold, float[] chart)
        {
            for (var index = 0; index < phases.Length; index++)
            {
                var phase = phases[index];
                if (amplitudes[index] > threshold)
                {
                    var i = (int)phase;
                    chart[i] += amplitudes[index] - threshold;
                }
            }
        }

        #endregion
        #region PhaseCount

        /// <summary>
        /// Sums the bins from `from` through `to` inclusive, wrapping past 359 to 0. From 350 to 10
        /// this adds bins 350..359 and 0..10, which is 21 bins. When from equals to, only that one
        /// bin is counted.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint PhaseCount(uint[] chart, int from, int to)
        {
            var count = chart[to];

            for (var i = from; i != to; i++)
            {
                if (i > 359)
                    i = 0;

                count += chart[i];
            }

            return count;
        }

        /// <summary>
        /// Float twin with the same inclusive, wrapping range.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float PhaseCount(float[] chart, int from, int to)
        {
            var count = chart[to];

            for (var i = from; i != to; i++)
            {
                if (i > 359)
                    i = 0;

                count += chart[i];
            }

            return count;
        }
        
        #endregion
    }
}
