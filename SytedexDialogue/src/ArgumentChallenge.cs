using System.Threading;
using System.Threading.Tasks;

namespace Sytedex.Dialogue
{
    /// <summary>
    /// A request to challenge the learner's structured argument. The argument's parts are copied
    /// into fields (its evidence into knownEvidence) by the constructor that takes the Scenario
    /// StructuredArgument, which sits beside that type in 007_SytedexScenario.
    /// </summary>
    public partial class ArgumentChallengeRequest : DialogueRequest
    {
        public string claim;
        public string warrant;
        public string counterargument;
        public string uncertainty;
    }

    public enum ArgumentChallengeStatus
    {
        NotRequested,
        Accepted,
        Rejected
    }

    /// <summary>A provider's structured challenge; rubricScore runs from 0 to 100.</summary>
    public sealed class ArgumentChallengeResponse
    {
        public ArgumentChallengeStatus status;
        public bool meaningChanged;
        public string unsupportedClaim;
        public string weakestMissingEvidenceId;
        public string counterargumentId;
        public int challengeLevel;
        public string challengeQuestion;
        public string insufficiencyReason;
        public string refinement;
        public int rubricScore;
    }

    /// <summary>The challenge as shown to the learner, or the empty packet before one is accepted.</summary>
    public sealed class StructuredChallengePacket
    {
        public bool MeaningChanged { get; }
        public string UnsupportedClaim { get; }
        public string WeakestMissingEvidenceId { get; }
        public string CounterargumentId { get; }
        public int ChallengeLevel { get; }
        public string ChallengeQuestion { get; }
        public string InsufficiencyReason { get; }
        public string Refinement { get; }
        public int RubricScore { get; }

        public StructuredChallengePacket(bool meaningChanged, string unsupportedClaim, string weakestMissingEvidenceId, string counterargumentId,
            int challengeLevel, string challengeQuestion, string insufficiencyReason, string refinement, int rubricScore)
        {
            MeaningChanged = meaningChanged;
            UnsupportedClaim = unsupportedClaim ?? string.Empty;
            WeakestMissingEvidenceId = weakestMissingEvidenceId ?? string.Empty;
            CounterargumentId = counterargumentId ?? string.Empty;
            ChallengeLevel = challengeLevel;
            ChallengeQuestion = challengeQuestion ?? string.Empty;
            InsufficiencyReason = insufficiencyReason ?? string.Empty;
            Refinement = refinement ?? string.Empty;
            RubricScore = rubricScore;
        }

        public static StructuredChallengePacket NotRequested() =>
            new StructuredChallengePacket(false, string.Empty, string.Empty, string.Empty, 0, string.Empty, string.Empty, string.Empty, 0);
    }

    /// <summary>
    /// The controller's argument-challenge state: the last status and packet it accepted, and the
    /// last exchange sent through ChallengeAsync.
    /// </summary>
    public sealed class ArgumentChallengeSession
    {
        public ArgumentChallengeStatus Status { get; set; } = ArgumentChallengeStatus.NotRequested;
        public StructuredChallengePacket Packet { get; set; } = StructuredChallengePacket.NotRequested();
        public DialogueExchangeRecord LastRecord { get; private set; }

        public async Task<ArgumentChallengeResponse> ChallengeAsync(IStructuredDialogueProvider provider, ArgumentChallengeRequest request, CancellationToken cancellationToken)
        {
            var response = await provider.ChallengeAsync(request, cancellationToken);
            LastRecord = new DialogueExchangeRecord { request = request, response = response };
            return response;
        }
    }
}
