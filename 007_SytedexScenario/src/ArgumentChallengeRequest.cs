using Sytedex.Scenario;

namespace Sytedex.Dialogue
{
    // The constructor that takes a Scenario StructuredArgument. It lives beside that type (in
    // 007) so that the Dialogue folder compiles without Scenario.
    public partial class ArgumentChallengeRequest
    {
        public ArgumentChallengeRequest(string scenarioId, string phase, object snapshot, string providerId, string modelId, string requestId, StructuredArgument argument)
            : base(scenarioId, phase, snapshot, providerId, modelId, requestId)
        {
            claim = argument.Claim;
            warrant = argument.Warrant;
            counterargument = argument.Counterargument;
            uncertainty = argument.Uncertainty;
            knownEvidence.AddRange(argument.EvidenceIds);
        }
    }
}
