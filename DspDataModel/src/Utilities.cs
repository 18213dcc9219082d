/*
 * Maps a band and sample index to a frequency in kHz and back; GetSampleNumber inverts
 * GetFrequencyKhz by rounding to the nearest sample.
 */
using System;

namespace DspDataModel
{
    /// <summary>
    /// Band b starts at 25000 + 30000*b kHz, its samples 3.051944 kHz apart.
    /// </summary>
    public static class Utilities
    {
        public const float FirstBandStartKhz = 25000;

        public const float BandWidthKhz = 30000;

        public const float SampleWidthKhz = 3.051944f;

        public static float GetFrequencyKhz(int bandNumber, int sampleNumber)
        {
            return FirstBandStartKhz + BandWidthKhz * bandNumber + SampleWidthKhz * sampleNumber;
        }

        public static int GetSampleNumber(float frequencyKhz)
        {
            return GetSampleNumber(frequencyKhz, 0);
        }

        public static int GetSampleNumber(float frequencyKhz, int bandNumber)
        {
            // Frequencies below the band start give negative indices. Example: band 1 at 55030.5
            // kHz gives 30.5 / 3.051944 ≈ 9.99, so sample 10; the one-argument overload measures
            // from band 0 and gives 9840.
            return (int) Math.Round((frequencyKhz - FirstBandStartKhz - BandWidthKhz * bandNumber) / SampleWidthKhz);
        }
    }
}
