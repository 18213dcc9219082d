namespace Settings
{
    /// <summary>
    /// Signal detection and direction finding settings.
    /// </summary>
    public class DirectionFindingSettings
    {
        /// <summary>
        /// Margin in dB above the noise level that a bin's peak must pass to count as a signal.
        /// </summary>
        public float AdditionalAdaptiveLevel { get; set; } = 10;

        /// <summary>
        /// Runs narrower than this width in kHz are narrow signals.
        /// </summary>
        public float StraightSignalWidthKhz { get; set; } = 10;

        /// <summary>
        /// A narrow signal must start this many dB above the detection threshold.
        /// </summary>
        public float LowStraightSignalThreshold { get; set; } = 6;

        /// <summary>
        /// Dips of fewer points below the threshold do not split a signal.
        /// </summary>
        public int SignalsGapPointCount { get; set; } = 3;
    }

    /// <summary>
    /// Calibration settings.
    /// </summary>
    public class CalibrationSettings
    {
        /// <summary>
        /// The radio path table; a relative name is looked up beside the program.
        /// </summary>
        public string RadioPathTableFilename { get; set; } = "RadioPathTable.txt";
    }
}
