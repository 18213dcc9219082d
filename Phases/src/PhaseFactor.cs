/*
 * Stores a settable factor and phase as a value type implementing IPhaseFactor.
 */
namespace Phases
{
    public struct PhaseFactor : IPhaseFactor
    {
        /// <summary>
        /// Chaining to this() zero-initialises the struct before its auto-properties are assigned.
        /// </summary>
        public PhaseFactor(float factor, float phase) : this()
        {
            Factor = factor;
            Phase = phase;
        }
        public float Factor { get; set; }
        public float Phase { get; set; }
        /// <summary>
        /// Both values print with two decimals, so phase 0.5 shows as 0.50.
        /// </summary>
        public override string ToString() => $"Phase: {Phase:F2}, Factor: {Factor:F2}";
    }



}
