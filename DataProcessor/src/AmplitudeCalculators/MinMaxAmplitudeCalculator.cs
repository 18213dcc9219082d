/*
 * Produces one spectrum that keeps the per-bin peak where a signal stands out and the per-bin
 * minimum everywhere else. Separate max and min envelopes start as copies of the first spectrum
 * and are folded over the rest with SIMD plus a scalar tail. A noise level is then taken from the
 * max envelope and raised by a configured margin. That level decides, bin by bin, which envelope
 * goes into the returned array.
 */
using System.Numerics;
using DspDataModel;
using DspDataModel.AmplitudeCalulators;
using DspDataModel.Data;

namespace DataProcessor.AmplitudeCalculators
{
    public class MinMaxAmplitudeCalculator : IAmplitudeCalculator
    {
        public float[] CalculateAmplitudes(float[][] amplitudes)
        {
            var maxAmplitudes = new float[9831];
            // The two envelopes are separate copies, so folding one never disturbs the other. At
            // least one spectrum is required.
            amplitudes[0].CopyTo(maxAmplitudes, 0);

            var minAmplitudes = new float[9831];
            amplitudes[0].CopyTo(minAmplitudes, 0);

            if (amplitudes.Length > 1)
            {
                for (int i = 1; i < amplitudes.Length; i++)
                {
                    GetMaxAmplitudes(maxAmplitudes, amplitudes[i]);
                    GetMinAmplitudes(minAmplitudes, amplitudes[i]);
                }
            }

            // The level comes from the peak envelope rather than any single spectrum. It is then
            // offset by AdditionalAdaptiveLevel, which is read from the global configuration on
            // every call.
            var noiseLevel = maxAmplitudes.GetNoiseLevel() +
                             Config.Instance.DirectionFindingSettings.AdditionalAdaptiveLevel;

            // Only bins strictly above the level keep their peak. With a level of -60, a bin with
            // max -40 and min -70 returns -40, while a bin with max -65 keeps its minimum.
            for (int i = 0; i < 9831; i++)
            {
                if (maxAmplitudes[i] > noiseLevel)
                {
                    minAmplitudes[i] = maxAmplitudes[i];
                }
            }

            return minAmplitudes;
        }

        private void GetMaxAmplitudes(float[] maxAmplitudes, float[] spectrum)
        {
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

        private void GetMinAmplitudes(float[] minAmplitudes, float[] spectrum)
        {
            // Tail bins past the last whole vector are handled one by one, as in GetMaxAmplitudes
            // but with the comparison reversed.
            int vectorOffset = 9831 / Vector<float>.Count * Vector<float>.Count;

            for (int i = 0; i < vectorOffset; i += Vector<float>.Count)
            {
                Vector<float> minAmplitudesVector = new Vector<float>(minAmplitudes, i);
                Vector<float> spectrumVector = new Vector<float>(spectrum, i);

                Vector.Min(minAmplitudesVector, spectrumVector).CopyTo(minAmplitudes, i);
            }

            for (int amplitudeIndex = vectorOffset; amplitudeIndex < 9831; amplitudeIndex++)
            {
                if (spectrum[amplitudeIndex] < minAmplitudes[amplitudeIndex])
                {
                    minAmplitudes[amplitudeIndex] = spectrum[amplitudeIndex];
                }
            }
        }
    }
}
