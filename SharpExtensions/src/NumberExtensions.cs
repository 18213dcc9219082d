namespace SharpExtensions
{
    public static class NumberExtensions
    {
        /// <summary>
        /// True when min &lt;= value &lt;= max.
        /// </summary>
        public static bool IsInBounds(this float value, float min, float max)
        {
            return min <= value && value <= max;
        }

        /// <summary>
        /// The value clamped to [min, max].
        /// </summary>
        public static int ToBounds(this int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
