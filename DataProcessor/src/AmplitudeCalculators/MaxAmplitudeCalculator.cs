/*
 * Builds the per-bin peak envelope of several 9831-bin spectra. The first spectrum is copied, then
 * each later one is folded in with a SIMD maximum over whole vectors and a scalar comparison for
 * the leftover bins.
 */
using System.Numerics;
using DspDataModel.AmplitudeCalulators;

namespace DataProcessor.AmplitudeCalculators
{
    public class MaxAmplitudeCalculator : IAmplitudeCalculator
    {
        public float[] CalculateAmplitudes(float[][] amplitudes)
        {
            var maxAmplitudes = new float[9831];
            // At least one spectrum is required; with only one, the result is simply a copy of it.
            amplitudes[0].CopyTo(maxAmplitudes, 0);

            if (amplitudes.Length > 1)
            {
                for (int i = 1; i < amplitudes.Length; i++)
                {
                    GetMaxAmplitudes(maxAmplitudes, amplitudes[i]);
                }
            }

            return maxAmplitudes;
        }

        private void GetMaxAmplitudes(float[] maxAmplitudes, float[] spectrum)
        {
            // With 8-lane vectors this gives 9824, so only bins 9824 to 9830 go through the
            // one-by-one comparison below.
            int vectorOffset = 9831 / Vector<float>.Count * Vector<float>.Count;

            for (int i = 0; i < vectorOffset; i += Vector<float>.Count)
            {
                Vector<float> maxAmplitudesVector = new Vector<float>(maxAmplitudes, i);
                Vector<float> spectrumVector = new Vector<float>(spectrum, i);

                Vector.Max(maxAmplitudesVector, spectrumVector).CopyTo(maxAmplitudes, i);
            }

            for (int amplitudeIndex = vectorOffset; amplitudeIndex < 9831; amplitudeIndex++)
            {
                if (spectrum[amplitudeIndex] > maxAmplitudes[amplitudeIndex])
                {
                    maxAmplitudes[amplitudeIndex] = spectrum[amplitudeIndex];
                }
            }
        }
    }
}
