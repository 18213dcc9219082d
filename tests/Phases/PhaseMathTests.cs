/*
 * Pins PhaseMath's handling of bearings in degrees: the mean of the densest 30-degree sector and
 * the share of weight it discards, for plain, weighted and amplitude-thresholded readings. It also
 * covers standard deviations and their inversed forms, squared correlation, shortest and signed
 * arcs, and wrapping into 0..360. Most checks run the list and array overloads on the same data
 * and expect the same result.
 */
using System.Collections.Generic;
using System.Linq;
using Phases;
using Xunit;

namespace Tests.Phases
{
    public class PhaseMathTests
    {
        /// <summary>
        /// Comparing through Angle treats 359.995 and 0 as the same bearing, which Assert.Equal
        /// would not.
        /// </summary>
        private static void Near(float expected, float phase) => Assert.True(PhaseMath.Angle(phase, expected) < 0.01f, $"{phase} != {expected}");

        [Fact]
        public void Bearings_of_one_emitter_merge_into_a_weighted_filtered_mean()
        {
            // Sub-scan bearings weighted by amplitude: two strong ones across north, a weak reflection near 105.
            var bearings = new List<PhaseFactor> { new(5, 349.5f), new(5, 10.5f), new(1, 100), new(1, 105), new(1, 110) };

            // 349.5 and 10.5, both weight 5, lie in the 30-degree sector around north and average
            // to 0 across the wrap; 100, 105 and 110 fall outside it.
            Near(0, PhaseMath.CalculatePhase(bearings, 30, out var discarded));
            Assert.Equal(3f / 13, discarded, 4); // factor outside the sector (3) over the factor sum (13)
        }

        [Theory]
        // `inside` whole-degree readings around `centre`, `outside` readings opposite it
        [InlineData(0, 5, 2)]   // < 17 readings: sorted scan, cluster across 0/360
        [InlineData(340, 5, 2)] // < 17 readings, cluster below 360
        [InlineData(0, 15, 5)]  // >= 17 readings: chart, cluster across 0/360
        [InlineData(20, 15, 5)] // >= 17 readings, cluster above 0 (the best window starts at 0)
        public void Filtered_mean_keeps_the_densest_sector(int centre, int inside, int outside)
        {
            // For centre 0, inside 5 and outside 2 this gives 180, 181, 358, 359, 0, 1, 2: mean 0,
            // discarded 2/7.
            var phases = Enumerable.Range(0, outside).Select(i => (centre + 180 + i) % 360f)
                .Concat(Enumerable.Range(-inside / 2, inside).Select(d => PhaseMath.NormalizePhase((float)(centre + d)))).ToList();

            Near(centre, PhaseMath.CalculatePhase(phases, 30, out var discarded));
            Near(centre, PhaseMath.CalculatePhase(phases.ToArray(), 30));
            Assert.Equal((float)outside / phases.Count, discarded, 4);
            // FilterPhases returns only the readings kept, so its count equals inside.
            Assert.Equal(inside, PhaseMath.FilterPhases(phases, 30).Count());
        }

        [Theory]
        // three strong readings around `centre` (the outer ones inside the sector's edge bins), one below
        // the threshold among them, `weak` readings opposite
        [InlineData(0, 5, 10f / 70)]    // 9 readings: sorted scan; clipped amplitude outside / all clipped amplitude
        [InlineData(350, 15, 30f / 90)] // 19 readings: chart; the same share, not over the reading count
        public void Amplitude_weighted_mean_follows_the_strongest_sector(int centre, int weak, float expectedDiscarded)
        {
            const float threshold = -80; // dB
            // For centre 0 the readings are 354.5, 0, 3 and 5.5; the one at 3 is given -85, below
            // the threshold.
            var phases = new List<float> { centre - 5.5f, centre, centre + 3, centre + 5.5f }.Select(PhaseMath.NormalizePhase).ToList();
            var amplitudes = new List<float> { -60, -60, -85, -60 };
            for (var i = 0; i < weak; i++)
            {
                phases.Add((centre + 180 + i) % 360);
                amplitudes.Add(threshold + 2);
            }

            Near(centre, PhaseMath.CalculatePhase(phases, amplitudes, threshold, 30, out var discarded));
            Near(centre, PhaseMath.CalculatePhase(phases.ToArray(), amplitudes.ToArray(), threshold, 30, out var discardedOfArrays));
            // The expected values fit weights of amplitude minus threshold, clipped at 0: three
            // readings at 20 make 60, the -85 one 0, and 5 weak ones at 2 make 10, so 10/70.
            Assert.Equal(expectedDiscarded, discarded, 4);
            Assert.Equal(expectedDiscarded, discardedOfArrays, 4);
        }

        [Fact]
        public void Equal_phases_keep_their_own_amplitudes()
        {
            // the first 10 is at the threshold, the second one strong: the sector at 10 outweighs 200
            var phases = new[] { 10f, 10f, 200f };
            var amplitudes = new[] { -80f, -60f, -70f };

            Near(10, PhaseMath.CalculatePhase(phases, amplitudes, -80, 30, out var discarded));
            Near(10, PhaseMath.CalculatePhase(phases.ToList(), amplitudes.ToList(), -80, 30, out var discardedOfList));
            // Weights 0, 20 and 10: the 200 reading holds 10 of 30 and is discarded.
            Assert.Equal(10f / 30, discarded, 4);
            Assert.Equal(10f / 30, discardedOfList, 4);
        }

        [Fact]
        public void Factor_overloads_on_arrays_and_a_lone_reading()
        {
            var bearings = new[] { new PhaseFactor(1, 100), new PhaseFactor(4, 354.5f), new PhaseFactor(1, 110), new PhaseFactor(4, 5.5f), new PhaseFactor(1, 120) };

            // 354.5 and 5.5 with weight 4 each average to 0; 100, 110 and 120 with weight 1 each
            // are 3 of the total 11.
            Near(0, PhaseMath.CalculatePhase(bearings, 30, out var discarded));
            Assert.Equal(3f / 11, discarded, 4);
            // A lone reading with factor 0 is expected to come back unchanged even though the
            // weights sum to 0.
            Assert.Equal(42f, PhaseMath.CalculatePhase(new[] { new PhaseFactor(0, 42) }));
            Assert.Equal(42f, PhaseMath.CalculatePhase(new List<PhaseFactor> { new(0, 42) }));
        }

        [Theory]
        [InlineData(new[] { 350f, 10f }, 10f)]
        [InlineData(new[] { 0f, 180f }, 90f)] // no defined mean
        public void StandardDeviation_is_the_rms_arc_from_the_mean(float[] phases, float expected)
        {
            // 350 and 10 have mean 0 and arcs of 10 each, so the rms arc is 10.
            Assert.Equal(expected, PhaseMath.StandardDeviation(phases), 3);
            Assert.Equal(expected, PhaseMath.StandardDeviation(phases.ToList()), 3);
        }

        [Fact]
        public void Weighted_and_paired_deviations()
        {
            var weighted = new List<PhaseFactor> { new(2, 350), new(2, 10), new(1, 0) };

            Assert.Equal(8.9443f, PhaseMath.StandardDeviation(weighted), 3);   // sqrt((2*100 + 2*100) / 5)
            Assert.Equal(0.90062f, PhaseMath.InversedSd(weighted), 4);        // 1 - sqrt(4 / 81 / 5)
            // Pairs (350, 10) and (90, 90) give arcs 20 and 0: sqrt((400 + 0) / 2) = 14.142.
            Assert.Equal(14.1421f, PhaseMath.StandardDeviation(new[] { 350f, 90f }, new[] { 10f, 90f }), 3);
        }

        [Theory]
        [InlineData(new[] { 10f, 20f, 30f, 40f }, new[] { 15f, 25f, 35f, 45f }, 1f)]
        [InlineData(new[] { 10f, 20f, 30f, 40f }, new[] { 40f, 20f, 30f, 10f }, 0.64f)] // r = -0.8, squared: sign lost
        [InlineData(new[] { 340f, 10f, 40f }, new[] { 20f, 40f, 60f }, 1f)]          // 340 unwrapped to -20
        public void Correlation_is_the_squared_pearson_coefficient(float[] a, float[] b, float expected)
        {
            // First row: b is a shifted by 5, so r is 1. Second row: both means are 25, the
            // covariance sum is -400 and each variance sum is 500, so r is -0.8.
            Assert.Equal(expected, PhaseMath.Correlation(a, b), 4);
        }

        [Theory]
        [InlineData(new[] { 350f }, new[] { 10f }, 1 - 20f / 180)]
        public void InversedSd_of_two_series_scales_the_rms_arc_by_180(float[] a, float[] b, float expected)
        {
            // The arc from 350 to 10 is 20, and 1 - 20 / 180 gives about 0.8889.
            Assert.Equal(expected, PhaseMath.InversedSd(a, b), 4);
        }

        [Theory]
        [InlineData(new[] { 350f, 10f }, 1 - 1f / 9)]
        [InlineData(new[] { 0f, 180f }, 0f)] // no defined mean
        public void InversedSd_of_one_series_scales_arcs_from_the_mean_by_90(float[] phases, float expected)
        {
            // Both readings lie 10 from the mean 0, so 1 - 10 / 90 = 8/9.
            Assert.Equal(expected, PhaseMath.InversedSd(phases), 4);
        }

        [Theory]
        [InlineData(350, 10, 20, 20)]
        [InlineData(10, 350, 20, -20)]
        [InlineData(90, 45, 45, -45)]
        [InlineData(0, 180, 180, 180)]
        public void Angle_is_the_shortest_arc_and_SignAngle_its_turn(int a, int b, int angle, int turn)
        {
            Assert.Equal(angle, PhaseMath.Angle((float)a, b));
            // The int overload of Angle is checked against the same numbers as the float one.
            Assert.Equal(angle, PhaseMath.Angle(a, b));
            // The turn is signed from a to b: 350 to 10 turns +20 across north, and an exact
            // opposite counts as +180.
            Assert.Equal(turn, PhaseMath.SignAngle(a, b));
        }

        [Theory]
        [InlineData(-30, 330)]
        [InlineData(725, 5)]
        [InlineData(360, 0)]
        [InlineData(359, 359)]
        public void NormalizePhase_wraps_into_0_to_360(int phase, int expected)
        {
            // Results lie in 0 up to but not including 360, so 360 maps to 0 and 725 to 5.
            Assert.Equal(expected, PhaseMath.NormalizePhase(phase));
            Assert.Equal(expected, PhaseMath.NormalizePhase((float)phase));
        }
    }
}
