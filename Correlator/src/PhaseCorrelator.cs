using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DspDataModel;
using DspDataModel.Correlator;
using DspDataModel.Data;
using Phases;

namespace Correlator
{
    /// <summary>
    /// Finds a bearing by comparing the 10 receiver pair phases of a signal with the radio path
    /// table's phases of every direction at the nearest frequency.
    /// </summary>
    public class PhaseCorrelator : IPhaseCorrelator
    {
        /// <summary>
        /// How a direction's table phases are scored against the measured ones.
        /// </summary>
        public enum CorrelationType
        {
            Correlation,
            InversedSd
        }

        private readonly BandCalibrationResult _calibration;

        /// <summary>
        /// Rows by frequency in kHz: a direction and its 10 expected pair phases.
        /// </summary>
        private Dictionary<float, List<(float Direction, float[] Phases)>> _radioPathTable;

        public CorrelationType CorrelationProviderType { get; set; } = CorrelationType.InversedSd;

        /// <param name="radioPathTableFilename">The radio path table; a relative name is looked up beside the program</param>
        /// <param name="calibration">Pair phases of the receivers' own paths, taken off the measured ones; null for none</param>
        public PhaseCorrelator(string radioPathTableFilename, BandCalibrationResult calibration)
        {
            _calibration = calibration;
            ReloadRadioPathTable(radioPathTableFilename);
        }

        /// <summary>
        /// Reads a table of rows "frequencyKhz direction phase1 .. phase10"; lines starting with
        /// '#' are comments.
        /// </summary>
        public void ReloadRadioPathTable(string radioPathTableFilename)
        {
            var table = new Dictionary<float, List<(float Direction, float[] Phases)>>();
            foreach (var line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, radioPathTableFilename)))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                    continue;

                var values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => float.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                if (!table.TryGetValue(values[0], out var rows))
                    table[values[0]] = rows = new List<(float Direction, float[] Phases)>();
                rows.Add((values[1], values.Skip(2).ToArray()));
            }

            _radioPathTable = table;
        }

        public DirectionInfo CalculateDirection(float threshold, IDataScan scan, int from, int to)
        {
            var receiverScans = scan.ReceiverScans;
            var phases = new float[10];
            var discardedPhasesPart = 0f;
            var phasesDeviation = 0f;
            var pairIndex = 0;
            // Pairs in the order (0,1),(0,2),(0,3),(0,4),(1,2),...,(3,4).
            for (var i1 = 0; i1 < 5; i1++)
            {
                for (var i2 = i1 + 1; i2 < 5; i2++)
                {
                    var differences = new List<float>();
                    for (var sampleIndex = 0; sampleIndex < receiverScans[i1].Count; sampleIndex++)
                    {
                        var scan1 = receiverScans[i1][sampleIndex];
                        var scan2 = receiverScans[i2][sampleIndex];
                        for (var i = from; i <= to; i++)
                        {
                            if (scan1.Amplitudes[i] > threshold && scan2.Amplitudes[i] > threshold)
                                differences.Add(PhaseMath.NormalizePhase(scan1.Phases[i] - scan2.Phases[i]));
                        }
                    }

                    phases[pairIndex] = PhaseMath.CalculatePhase(differences, PhaseMath.Sector, out var discarded);
                    if (_calibration != null)
                    {
                        var step = Math.Min(_calibration.Phases.Count - 1, (from + to) / 2 * _calibration.Phases.Count / scan.Count);
                        phases[pairIndex] = PhaseMath.NormalizePhase(phases[pairIndex] - _calibration.Phases[step][pairIndex]);
                    }

                    discardedPhasesPart += discarded / phases.Length;
                    phasesDeviation += PhaseMath.StandardDeviation(differences) / phases.Length;
                    pairIndex++;
                }
            }

            var frequencyKhz = Utilities.GetFrequencyKhz(scan.BandNumber, (from + to) / 2);
            var nearestFrequency = _radioPathTable.Keys.OrderBy(f => Math.Abs(f - frequencyKhz)).First();
            var best = _radioPathTable[nearestFrequency][0];
            var bestScore = float.MinValue;
            foreach (var row in _radioPathTable[nearestFrequency])
            {
                var score = CorrelationProviderType == CorrelationType.Correlation
                    ? PhaseMath.Correlation(phases, row.Phases)
                    : PhaseMath.InversedSd(phases, row.Phases);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = row;
                }
            }

            return new DirectionInfo(best.Direction, bestScore, PhaseMath.StandardDeviation(phases, best.Phases),
                discardedPhasesPart, phasesDeviation, phases);
        }
    }
}
