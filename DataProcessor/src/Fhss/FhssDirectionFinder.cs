using System;
using System.Collections.Generic;
using System.Linq;
using DspDataModel;
using Phases;

namespace DataProcessor.Fhss
{
    /// <summary>
    /// Finds the bearings of a band's signals by counting them per sector of the circle.
    /// </summary>
    public static class FhssDirectionFinder
    {
        /// <summary>
        /// Each run of sectors whose count is above the global threshold is one group of bearings;
        /// its direction is the mean of the bearings in its sectors that reach the local threshold.
        /// </summary>
        internal static List<float> CalculateDirections(IReadOnlyList<float> directions, float sector,
            float globalRelativeThreshold, float localRelativeThreshold)
        {
            uint[] chart = CreateChart(directions, sector);
            uint globalThreshold = Utils.GetThreshold(chart, globalRelativeThreshold);

            var result = new List<float>();
            // A run may wrap past 360, so the walk starts after a quiet sector; when every sector
            // is busy the whole circle is one run.
            int start = Math.Max(0, Array.FindIndex(chart, count => count <= globalThreshold));
            var run = new List<int>();
            for (int k = 1; k <= chart.Length; k++)
            {
                int index = (start + k) % chart.Length;
                if (chart[index] > globalThreshold)
                    run.Add(index);

                if (run.Count > 0 && (chart[index] <= globalThreshold || k == chart.Length))
                {
                    uint localThreshold = Utils.GetThreshold(run.Select(i => chart[i]).ToList(), localRelativeThreshold);
                    List<float> groupDirections = directions.Where(d =>
                    {
                        int i = GetSectorIndex(d, sector, chart.Length);
                        return run.Contains(i) && chart[i] >= localThreshold;
                    }).ToList();
                    result.Add(PhaseMath.CalculatePhase(groupDirections));
                    run = new List<int>();
                }
            }

            return result;
        }

        private static uint[] CreateChart(IReadOnlyList<float> directions, float sector)
        {
            var chart = new uint[(int) Math.Ceiling(360 / sector)];
            foreach (float direction in directions)
            {
                chart[GetSectorIndex(direction, sector, chart.Length)]++;
            }

            return chart;
        }

        private static int GetSectorIndex(float direction, float sector, int sectorCount)
        {
            return (int) (PhaseMath.NormalizePhase(direction) / sector) % sectorCount;
        }
    }

    /// <summary>
    /// A band's signals heard from one direction.
    /// </summary>
    internal class DirectionNetwork
    {
        public DirectionNetwork(List<ImpulseSignal> signals, float direction)
        {
            Signals = signals;
            Direction = direction;
            Range = new FrequencyRange(signals.Min(s => s.Signal.FrequencyKhz), signals.Max(s => s.Signal.FrequencyKhz));
        }

        public List<ImpulseSignal> Signals { get; }

        public float Direction { get; }

        public FrequencyRange Range { get; }
    }
}
