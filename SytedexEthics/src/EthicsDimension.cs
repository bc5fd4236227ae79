namespace Sytedex.Ethics
{
    /// <summary>
    /// The ethical dimensions a decision option touches and an agent weighs; the names are the
    /// dimensions the Stage 1 controller logs ("fairness", "transparency", ...).
    /// Serialized as an int inside assets, so keep the values stable.
    /// </summary>
    public enum EthicsDimension
    {
        Fairness,
        Transparency,
        Accountability,
        PerspectiveTaking,
        Contestability,
        Uncertainty,
        HumanOversight,
        Redress,
        Feasibility,
        Speed,
        Autonomy,
        Safety,
    }
}
