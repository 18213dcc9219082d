using System;
using Settings;

namespace DspDataModel
{
    /// <summary>
    /// The station's settings, with plain defaults.
    /// </summary>
    public class Config
    {
        public static Config Instance { get; } = new Config();

        public DirectionFindingSettings DirectionFindingSettings { get; set; } = new DirectionFindingSettings();

        public CalibrationSettings CalibrationSettings { get; set; } = new CalibrationSettings();

        public FhssSearchConfig FhssSearchSettings { get; set; } = new FhssSearchConfig();
    }

    /// <summary>
    /// Frequency-hopping network search settings.
    /// </summary>
    public class FhssSearchConfig
    {
        /// <summary>
        /// Width of the sectors in which signal frequencies are counted.
        /// </summary>
        public float RangeSectorKhz { get; set; } = 500;

        /// <summary>
        /// Rank (0..1) of the sector count that a busy sector must reach.
        /// </summary>
        public float RangeRelativeThreshold { get; set; } = 0.25f;

        /// <summary>
        /// A steady radio source must have been active within this time.
        /// </summary>
        public TimeSpan FixedRadioSourceLastUpdateTimeThreshold { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A steady radio source must have been broadcasting at least this long.
        /// </summary>
        public TimeSpan FixedRadioSourceTimeThreshold { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Frequencies closer than this (kHz) are one channel.
        /// </summary>
        public float StepFrequencyThreshold { get; set; } = 5;

        /// <summary>
        /// Fewest signals that make a network.
        /// </summary>
        public int NetworkMinSignalCount { get; set; } = 10;

        /// <summary>
        /// Width in degrees of a group of bearings.
        /// </summary>
        public float DirectionSector { get; set; } = 10;

        /// <summary>
        /// Rank (0..1) of the bearing chart count that a bearing sector must pass.
        /// </summary>
        public float DirectionGlobalRelativeThreshold { get; set; } = 0.5f;

        /// <summary>
        /// Rank (0..1) of a group's sector counts that its sectors must reach.
        /// </summary>
        public float DirectionLocalRelativeThreshold { get; set; } = 0.5f;
    }
}
