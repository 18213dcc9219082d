/*
 * Turns an AmplitudeCalculatorPolicy value into a calculator object. Callers can use the shared
 * Instance, and each CreateCalculator call returns a new calculator rather than a cached one.
 */
using System;
using DspDataModel.AmplitudeCalulators;

namespace DataProcessor.AmplitudeCalculators
{
    public class AmplitudeCalculatorFactory : IAmplitudeCalculatorFactory
    {
        public static readonly AmplitudeCalculatorFactory Instance = new AmplitudeCalculatorFactory();

        public IAmplitudeCalculator CreateCalculator(AmplitudeCalculatorPolicy policy)
        {
            switch (policy)
            {
                case AmplitudeCalculatorPolicy.Average:
                    return new AverageAmplitudeCalculator();
                case AmplitudeCalculatorPolicy.Max:
                    return new MaxAmplitudeCalculator();
                case AmplitudeCalculatorPolicy.MinMax:
                    return new MinMaxAmplitudeCalculator();
                default:
                    // Any value outside the three handled policies throws here instead of
                    // returning null, for example an integer cast to the enum.
                    throw new ArgumentOutOfRangeException(nameof(policy), policy, null);
            }
        }
    }
}
