/*
 * Represents a closed span of frequencies in kHz, with checks and combinations of two spans.
 */
using System;

namespace DspDataModel
{
    public class FrequencyRange
    {
        public float StartFrequencyKhz { get; }

        public float EndFrequencyKhz { get; }

        public FrequencyRange(float startFrequencyKhz, float endFrequencyKhz)
        {
            StartFrequencyKhz = startFrequencyKhz;
            EndFrequencyKhz = endFrequencyKhz;
        }

        /// <summary>
        /// Both ends are inside.
        /// </summary>
        public bool Contains(float frequencyKhz)
        {
            return StartFrequencyKhz <= frequencyKhz && frequencyKhz <= EndFrequencyKhz;
        }

        /// <summary>
        /// Ends that touch count as intersecting: [1, 5] and [5, 9] give true.
        /// </summary>
        public static bool AreIntersected(FrequencyRange range1, FrequencyRange range2)
        {
            return range1.StartFrequencyKhz <= range2.EndFrequencyKhz && range2.StartFrequencyKhz <= range1.EndFrequencyKhz;
        }

        /// <summary>
        /// Any gap between the ranges is covered too: [1, 2] and [5, 6] give [1, 6].
        /// </summary>
        public static FrequencyRange Union(FrequencyRange range1, FrequencyRange range2)
        {
            return new FrequencyRange(
                Math.Min(range1.StartFrequencyKhz, range2.StartFrequencyKhz),
                Math.Max(range1.EndFrequencyKhz, range2.EndFrequencyKhz));
        }

        /// <summary>
        /// The share of the narrower range that the two have in common, from 0 to 1.
        /// </summary>
        public static float IntersectionFactor(FrequencyRange range1, FrequencyRange range2)
        {
            // For [0, 10] and [5, 25] this is 10 - 5 = 5 kHz of overlap.
            var intersection = Math.Min(range1.EndFrequencyKhz, range2.EndFrequencyKhz) -
                               Math.Max(range1.StartFrequencyKhz, range2.StartFrequencyKhz);
            if (intersection < 0)
                return 0;

            // In the same example the narrower width is 10, so the factor is 5 / 10 = 0.5; a
            // zero-width range that overlaps gives 1.
            var width = Math.Min(range1.EndFrequencyKhz - range1.StartFrequencyKhz, range2.EndFrequencyKhz - range2.StartFrequencyKhz);
            return width > 0 ? intersection / width : 1;
        }
    }
}
