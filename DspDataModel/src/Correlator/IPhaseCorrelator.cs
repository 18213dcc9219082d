using DspDataModel.Data;

namespace DspDataModel.Correlator
{
    /// <summary>
    /// Finds a signal's bearing from the receivers' pair phases.
    /// </summary>
    public interface IPhaseCorrelator
    {
        DirectionInfo CalculateDirection(float threshold, IDataScan scan, int from, int to);

        void ReloadRadioPathTable(string radioPathTableFilename);
    }

    /// <summary>
    /// A bearing with the quality of its match.
    /// </summary>
    public class DirectionInfo
    {
        /// <summary>
        /// Bearing in degrees.
        /// </summary>
        public float Angle { get; }

        /// <summary>
        /// Score of the best match with the radio path table.
        /// </summary>
        public float Correlation { get; }

        /// <summary>
        /// RMS difference in degrees between the measured and the table's pair phases.
        /// </summary>
        public float StandardDeviation { get; }

        /// <summary>
        /// Share of the phase readings left out by the sector filter.
        /// </summary>
        public float DiscardedPhasesPart { get; }

        /// <summary>
        /// Mean deviation in degrees of the readings that make each pair phase.
        /// </summary>
        public float PhasesDeviation { get; }

        /// <summary>
        /// The 10 measured pair phases.
        /// </summary>
        public float[] Phases { get; }

        public DirectionInfo(float angle, float correlation, float standardDeviation, float discardedPhasesPart, float phasesDeviation, float[] phases)
        {
            Angle = angle;
            Correlation = correlation;
            StandardDeviation = standardDeviation;
            DiscardedPhasesPart = discardedPhasesPart;
            PhasesDeviation = phasesDeviation;
            Phases = phases;
        }
    }
}
