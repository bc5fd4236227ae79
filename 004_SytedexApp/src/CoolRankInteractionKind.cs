/*
 * Four categories of interaction used by the cool rank code.
 */
namespace Sytedex.App
{
    public enum CoolRankInteractionKind
    {
        Choice,
        Evidence,
        Stakeholder,
        Discovery
    }
}
