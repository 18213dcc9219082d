using Xunit;
namespace Tests.Phases
{
    public class PlaceholderTests
    {
        [Fact]
        public void Builds() => Assert.Equal(20f, global::Phases.PhaseMath.Angle(350f, 10f));
    }
}
