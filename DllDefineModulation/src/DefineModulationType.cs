/*
 * Classifies a set of equally long amplitude scans into a modulation type. DefineType turns each
 * scan into a bool array by thresholding it. It then ORs those arrays into one combined mask.
 * Define counts and locates the set positions in that mask and, by their number and spacing,
 * checks what share of individual scans fits a pattern against the accuracy bar. The checks run in
 * a fixed order, and the first one that passes returns, so narrow patterns such as three adjacent
 * impulses are tried before the wider ranges that also contain them.
 */
using System.Collections.Generic;
using System.Linq;

namespace DllDefineModulation
{
    public class DefineModulationType
    {
        /// <summary>
        /// This is the percentage of scans that must match a pattern. Integer division truncates,
        /// so 13 matches out of 19 scans gives 1300 / 19 = 68, which is below 70 and fails.
        /// </summary>
        private static int accuracy = 70;
        public enum ModulationType
        {
            Unknown = -1,
            ZeroImpulses = 0,
            Am2 = 1,
            Am101 = 2,
            Fm2 = 3,
            Chm2 = 4,
            AmFm = 5,
            Chm4 = 6,
            Chm8 = 7,
            Fm = 8,
            Chm = 9,
            ShPS = 10
        }

        /// <summary>
        /// impulsePlace is filled in ascending order, so impulsePlace[0] and Last() are the lowest
        /// and highest set positions of the combined mask.
        /// </summary>
        private static ModulationType Define(bool[] result, List<bool[]> scans)
        {
            var impulsePlace = new List<int>();
            var impulseNumber = GetImpulseNumberInResult(result, impulsePlace);

            if (impulseNumber == 0)
                return ModulationType.ZeroImpulses;

            // With a single combined impulse, the result is Am2 when enough scans have exactly one
            // impulse, at that same position.
            if (impulseNumber == 1)
            {
                var count = 0;
                for (int i = 0; i < scans.Count; i++)
                {
                    if (GetImpulseNumberInScan(scans[i]) == 1 && scans[i][impulsePlace[0]])
                        count++;
                }
                if (count * 100 / scans.Count >= accuracy)
                    return ModulationType.Am2;
                return ModulationType.Unknown;
            }

            if (impulseNumber == 2)
            {
                // Two impulses one gap apart, such as positions 4 and 6, give Am101 when enough
                // scans have exactly both. If not, none of the later ranges admit a count of 2, so
                // the final Unknown is returned.
                if ((impulsePlace[1] - impulsePlace[0]) == 2)
                {
                    var count = 0;
                    for (int i = 0; i < scans.Count; i++)
                    {
                        if (GetImpulseNumberInScan(scans[i]) == 2 && scans[i][impulsePlace[0]] && scans[i][impulsePlace[1]])
                            count++;
                    }
                    if (count * 100 / scans.Count >= accuracy)
                        return ModulationType.Am101;
                }
                else
                {
                    // For any other spacing, the result is Fm2 when enough scans hold both
                    // impulses together. Otherwise it is Chm2 when enough scans hold exactly one
                    // of the two.
                    var count = 0;
                    for (int i = 0; i < scans.Count; i++)
                    {
                        if (GetImpulseNumberInScan(scans[i]) == 2 && scans[i][impulsePlace[0]] && scans[i][impulsePlace[1]])
                            count++;
                    }
                    if (count * 100 / scans.Count >= accuracy)
                        return ModulationType.Fm2;

                    var count1 = 0;
                    for (int i = 0; i < scans.Count; i++)
                    {
                        if (GetImpulseNumberInScan(scans[i]) == 1 && (scans[i][impulsePlace[0]] || scans[i][impulsePlace[1]]))
                            count1++;
                    }
                    if (count1 * 100 / scans.Count >= accuracy)
                        return ModulationType.Chm2;
                    return ModulationType.Unknown;
                }
            }

            if (impulseNumber == 3)
            {
                // Three adjacent positions, such as 5, 6, 7, give AmFm when enough scans show all
                // three. Otherwise control falls through to the Chm4 test below.
                if ((impulsePlace[1] - impulsePlace[0]) == 1 && (impulsePlace[2] - impulsePlace[1]) == 1)
                {
                    var count = 0;
                    for (int i = 0; i < scans.Count; i++)
                    {
                        if (GetImpulseNumberInScan(scans[i]) == 3 && scans[i][impulsePlace[0]] && scans[i][impulsePlace[1]] && scans[i][impulsePlace[2]])
                            count++;
                    }
                    if (count * 100 / scans.Count >= accuracy)
                        return ModulationType.AmFm;
                }
            }

            // The result is Chm4 when enough scans have one impulse lying between the first and
            // last combined position. With exactly one set value, FindForCHM returns that
            // impulse's index.
            if (3 <= impulseNumber && impulseNumber <= 4)
            {
                var count = 0;
                for (int i = 0; i < scans.Count; i++)
                {
                    if (GetImpulseNumberInScan(scans[i]) == 1 && (impulsePlace[0] <= FindForCHM(scans[i]) && FindForCHM(scans[i]) <= impulsePlace.Last()))
                        count++;
                }
                if (count * 100 / scans.Count >= accuracy)
                    return ModulationType.Chm4;
            }

            // This applies the same single-impulse-within-span test to 5 to 8 combined impulses.
            // Counts that fail it continue to the Fm/Chm test.
            if (5 <= impulseNumber && impulseNumber <= 8)
            {
                var count = 0;
                for (int i = 0; i < scans.Count; i++)
                {
                    if (GetImpulseNumberInScan(scans[i]) == 1 && (impulsePlace[0] <= FindForCHM(scans[i]) && FindForCHM(scans[i]) <= impulsePlace.Last()))
                        count++;
                }
                if (count * 100 / scans.Count >= accuracy)
                    return ModulationType.Chm8;
            }

            // Any count from 3 to 99 that is still unresolved is decided here, with no Unknown
            // result possible. It is Fm when enough scans are set across the whole span, including
            // gaps in the combined mask, and otherwise Chm.
            if (3 <= impulseNumber && impulseNumber < 100)
            {
                var count = 0;
                for (int i = 0; i < scans.Count; i++)
                {
                    if (correctPlaces(scans[i], impulsePlace))
                        count++;
                }
                if (count * 100 / scans.Count >= accuracy)
                    return ModulationType.Fm;
                return ModulationType.Chm;
            }

            // The same full-span test on 100 to 1000 impulses gives ShPS. Counts above 1000 fall
            // to Unknown.
            if (100 <= impulseNumber && impulseNumber <= 1000)
            {
                var count = 0;
                for (int i = 0; i < scans.Count; i++)
                {
                    if (correctPlaces(scans[i], impulsePlace))
                        count++;
                }
                if (count * 100 / scans.Count >= accuracy)
                    return ModulationType.ShPS;
                return ModulationType.Unknown;
            }

            return ModulationType.Unknown;
        }

        private static int GetImpulseNumberInScan(bool[] scan)
        {
            var impulseNumber = 0;
            for (int i = 0; i < scan.Length; i++)
            {
                if (scan[i])
                    impulseNumber++;
            }
            return impulseNumber;
        }

        /// <summary>
        /// Returns the number of set positions and appends each index to impulsePlace as a side
        /// effect. Define passes a fresh empty list.
        /// </summary>
        private static int GetImpulseNumberInResult(bool[] result, List<int> impulsePlace)
        {
            var impulseNumber = 0;
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i])
                {
                    impulsePlace.Add(i);
                    impulseNumber++;
                }
            }
            return impulseNumber;
        }

        /// <summary>
        /// Returns the first set index, or -1 when the scan has none.
        /// </summary>
        private static int FindForCHM(bool[] scan)
        {
            for (int i = 0; i < scan.Length; i++)
                if (scan[i]) return i;
            return -1;
        }

        /// <summary>
        /// True only when every index from the first to the last place, inclusive, is set. For
        /// example, places 2 and 5 require scan[2] through scan[5] to be true.
        /// </summary>
        private static bool correctPlaces(bool[] scan, List<int> places)
        {
            bool result = true;
            for (int i = places[0]; i < places.Last() + 1; i++)
            {
                result &= scan[i];
            }
            return result;
        }


        public static ModulationType DefineType(IReadOnlyList<IReadOnlyList<float>> scans, float threshold)
        {
            var boolScans = new List<bool[]>();
            GetBoolList(scans, threshold, boolScans);
            var result = GetResult(boolScans);
            return Define(result, boolScans);
        }

        private static void GetBoolList(IReadOnlyList<IReadOnlyList<float>> scans, float threshold, List<bool[]> boolScans)
        {
            for (var i = 0; i < scans.Count; ++i)
            {
                // Each array's length is taken from scans[0], so all scans are expected to be that
                // long. Only values strictly above threshold become true.
                var boolScan = new bool[scans[0].Count];
                for (var j = 0; j < scans[0].Count; ++j)
                {
                    if (scans[i][j] > threshold)
                        boolScan[j] = true;
                }
                boolScans.Add(boolScan);
            }
        }

        private static bool[] GetResult(List<bool[]> scans)
        {
            // A position in the result is set when any scan is set there.
            var result = new bool[scans[0].Length];
            for (int i = 0; i < scans[0].Length; i++)
            {
                var f = false;
                for (int j = 0; j < scans.Count; j++)
                {
                    f |= scans[j][i];
                }
                result[i] = f;
            }
            return result;
        }
    }
}
