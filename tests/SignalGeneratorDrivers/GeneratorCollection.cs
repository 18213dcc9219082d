using Xunit;

namespace Tests.SignalGeneratorDrivers
{
    // The bench stand-in binds port 5025, so the driver tests run one at a time.
    [CollectionDefinition("Generators", DisableParallelization = true)]
    public class GeneratorCollection
    {
    }
}
