using System.Collections.Generic;
using System.Linq;
using DllDefineModulation;
using Xunit;
using Type = DllDefineModulation.DefineModulationType.ModulationType;

namespace Tests.DllDefineModulation
{
    public class DefineModulationTypeTests
    {
        // One scan per '|'-separated group; '1' is a bin above the threshold of 0.5, '0' one below.
        private static IReadOnlyList<IReadOnlyList<float>> Scans(string scans) =>
            scans.Split('|').Select(s => (IReadOnlyList<float>)s.Select(c => c == '1' ? 1f : 0f).ToList()).ToList();

        [Fact]
        public void Steady_carrier_in_db_scans_is_Am2()
        {
            // 10 scans of 12 bins: noise near -100 dB, a carrier at bin 5 that fades below -80 dB once,
            // and a noise spike at bin 9 that reaches -80 dB (not above it) once.
            var scans = Enumerable.Range(0, 10).Select(t => (IReadOnlyList<float>)Enumerable.Range(0, 12)
                .Select(bin => bin == 5 && t != 4 ? -42f - t : bin == 9 && t == 7 ? -80f : -100f + (bin + t) % 7).ToList()).ToList();

            Assert.Equal(Type.Am2, DefineModulationType.DefineType(scans, -80f));
        }

        [Theory]
        [InlineData("0000|0000", Type.ZeroImpulses)]
        // one peak: 70 % of the scans must hold it alone (6 of 9, under 67 %, falls short)
        [InlineData("0100|0100|0100|0100|0100|0100|0100|0000|0000|0000", Type.Am2)]
        [InlineData("0100|0100|0100|0100|0100|0100|0000|0000|0000", Type.Unknown)]
        // two peaks two bins apart: both in a scan, else Unknown (no Chm2 fallback)
        [InlineData("00101|00101", Type.Am101)]
        [InlineData("00101|00100|00001", Type.Unknown)]
        // two peaks otherwise: both together (Fm2), or one at a time (Chm2)
        [InlineData("01001|01001", Type.Fm2)]
        [InlineData("01000|00001|01000", Type.Chm2)]
        [InlineData("01001|01001|01000", Type.Unknown)]
        // three adjacent peaks together
        [InlineData("0111|0111", Type.AmFm)]
        // 3..4 or 5..8 peaks, each scan a single one between the outer peaks
        [InlineData("0100000|0001000|0000010", Type.Chm4)]
        [InlineData("1000000000|0010000000|0000100000|0000001000|0000000010", Type.Chm8)]
        // 3..99 peaks: a solid band from first to last peak in 70 % of the scans (Fm), else Chm
        [InlineData("0111110|0111110", Type.Fm)]
        [InlineData("0111|0110|0011", Type.Chm)]
        [InlineData("0101010|0010101|0101010", Type.Chm)]
        public void Peak_patterns_classify(string scans, Type expected)
        {
            Assert.Equal(expected, DefineModulationType.DefineType(Scans(scans), 0.5f));
        }
    }
}
