/*
 * Shorthand overloads that call the driver setters with forceUpdate false, so cached values send
 * nothing.
 */
namespace SignalGeneratorDrivers
{
    public static class SignalGeneratorDriverExtensions
    {
        public static bool SetFrequency(this ISignalGeneratorDriver self, float frequencyKhz) => self.SetFrequency(frequencyKhz, false);
        
        public static bool SetLevel(this ISignalGeneratorDriver self, float level) => self.SetLevel(level, false);
    }
}
