namespace Phases
{
    /// <summary>
    /// A phase in degrees with its weight, as the weighted PhaseMath overloads read it.
    /// </summary>
    public interface IPhaseFactor
    {
        float Phase { get; }

        float Factor { get; }
    }
}
