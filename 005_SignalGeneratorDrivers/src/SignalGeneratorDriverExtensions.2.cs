namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Overloads without forceUpdate, so an unchanged value is skipped against the driver's cache.
    /// </summary>
    public static class SignalGeneratorDriverExtensions
    {
        public static bool SetFrequency(this ISignalGeneratorDriver self, float frequencyKhz)
        {
            return self.SetFrequency(frequencyKhz, false);
        }

        public static bool SetLevel(this ISignalGeneratorDriver self, float level)
        {
            return self.SetLevel(level, false);
        }
    }
}
