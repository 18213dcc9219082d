/*
 * Combines several spectra of 9831 bins into one per-bin mean. The first spectrum is copied into a
 * new buffer, and each later one is added to it in place using SIMD vectors plus a scalar tail.
 * The total is then scaled by the reciprocal of the spectrum count.
 */
using System.Numerics;
using DspDataModel.AmplitudeCalulators;

namespace DataProcessor.AmplitudeCalculators
{
    public class AverageAmplitudeCalculator : IAmplitudeCalculator
    {
        public float[] CalculateAmplitudes(float[][] amplitudes)
        {
            var averageAmplitudes = new float[9831];
            // At least one spectrum is required, and CopyTo needs the first to hold no more than
            // 9831 values. A single spectrum comes back as an unscaled copy.
            amplitudes[0].CopyTo(averageAmplitudes, 0);

            if (amplitudes.Length > 1)
            {
                for (int i = 1; i < amplitudes.Length; i++)
                {
                    GetSumAmplitudes(averageAmplitudes, amplitudes[i]);
                }

                // Multiplying by 1/n replaces n divisions per bin. For example, three spectra with
                // bin values 3, 6 and 9 sum to 18, and 18 times 1/3 gives 6.
                float value = 1f / amplitudes.Length;
                for (int amplitudeIndex = 0; amplitudeIndex < 9831; amplitudeIndex++)
                {
                    averageAmplitudes[amplitudeIndex] *= value;
                }
            }

            return averageAmplitudes;
        }

        private void GetSumAmplitudes(float[] sumAmplitudes, float[] spectrum)
        {
            // This is the largest multiple of the vector width not above 9831. With 8 lanes it is
            // 9824, so bins 9824 to 9830 fall to the scalar loop below, and every later spectrum
            // must hold at least 9831 values.
            int vectorOffset = 9831 / Vector<float>.Count * Vector<float>.Count;
            for (int i = 0; i < vectorOffset; i += Vector<float>.Count)
            {
                Vector<float> sumVector = new Vector<float>(sumAmplitudes, i);
                Vector<float> spectrumVector = new Vector<float>(spectrum, i);
                Vector<float> summatedVector = sumVector + spectrumVector;
                summatedVector.CopyTo(sumAmplitudes, i);
            }
            for (int amplitudeIndex = vectorOffset; amplitudeIndex < 9831; amplitudeIndex++)
            {
                sumAmplitudes[amplitudeIndex] += spectrum[amplitudeIndex];
            }
        }
    }
}
