/*
 * Checks a condition at run time and stops the caller with an InvalidOperationException when it is
 * false.
 */
using System;

namespace DspDataModel
{
    public static class Contract
    {
        /// <summary>
        /// A broken contract throws.
        /// </summary>
        public static void Assert(bool condition)
        {
            if (!condition)
                throw new InvalidOperationException("Contract assertion failed");
        }
    }
}
