namespace DspDataModel.AmplitudeCalulators
{
    /// <summary>
    /// How scans of one band are merged into one spectrum.
    /// </summary>
    public enum AmplitudeCalculatorPolicy
    {
        Average,
        Max,
        MinMax
    }

    public interface IAmplitudeCalculator
    {
        /// <summary>
        /// Merges scans, one amplitude array each, into one.
        /// </summary>
        float[] CalculateAmplitudes(float[][] amplitudes);
    }

    public interface IAmplitudeCalculatorFactory
    {
        IAmplitudeCalculator CreateCalculator(AmplitudeCalculatorPolicy policy);
    }

    public static class AmplitudeCalculatorFactoryExtensions
    {
        /// <summary>
        /// The default calculator: Max keeps an intermittent signal visible.
        /// </summary>
        public static IAmplitudeCalculator CreateCalculator(this IAmplitudeCalculatorFactory factory)
        {
            return factory.CreateCalculator(AmplitudeCalculatorPolicy.Max);
        }
    }
}
