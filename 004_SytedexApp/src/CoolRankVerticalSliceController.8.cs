/*
 * Holds the cooling-rank scenario's session state for a Unity MonoBehaviour: draft answers, the
 * pending stakeholder, the active evidence, a HUD style cache and a soft service-window tracker.
 * Most members are static lookups that turn fixed string ids (evidence, stakeholders,
 * interventions, checkpoints, probes) into display text, falling back to generic wording for
 * unknown ids. InvestigationObjective builds a progress line from the learning state.
 * ConsequenceCheckpointText prefers the agent-driven consequence model once the intervention plan
 * is complete; otherwise it picks table text and may append a delay note from the service window.
 * Wrap formats text for display, and CheckpointPresentation is a plain field bag named after the
 * controller's own fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sytedex.Agents;
using Sytedex.AIAdapters;
using Sytedex.Core;
using Sytedex.Debrief;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        private double _nextCheckpointAt = 30.0;
        private readonly List<CoolRankInteractionNode> _nodes = new List<CoolRankInteractionNode>();
        /// <summary>
        /// Keys use the ordinal comparer, so agent ids match only on exact, case-sensitive
        /// characters, whatever the culture.
        /// </summary>
        private readonly Dictionary<string, List<string>> _dialogueHistoryByAgent = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _lastPerspectiveSummaryByAgent = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Being a set, an idea id counts once no matter how often it is discovered.
        /// </summary>
        private readonly HashSet<string> _discoveredIdeaIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of one GUIStyle per background texture, keyed by the texture object itself.
        /// </summary>
        private readonly Dictionary<Texture2D, GUIStyle> _hudSurfaceStyles = new Dictionary<Texture2D, GUIStyle>();
        private string _pendingAgentId = string.Empty;
        private string _pendingAgentName = string.Empty;
        private string _pendingAccurateSummary = string.Empty;
        private string _lastDialogue = string.Empty;
        private string _activeEvidenceId = string.Empty;
        private string _activeEvidenceLabel = string.Empty;
        /// <summary>
        /// The editable draft and the prepared utterance start with the same question.
        /// </summary>
        private string _studentUtteranceDraft = "What matters most from your perspective?";
        private string _preparedStudentUtterance = "What matters most from your perspective?";
        private string _preparedUtteranceModality = "text";
        private string _lastDialogueProviderId = "local";
        private string _lastDialogueModelId = string.Empty;
        /// <summary>
        /// Starts at -1 so that it differs from any positive scale value.
        /// </summary>
        private float _hudStyleScale = -1f;
        private bool _missionWindowVisible = true;
        private string _discoveryToastTitle = string.Empty;
        private string _discoveryToastBody = string.Empty;
        private string _selectedDeliberationTension = string.Empty;
        private string _deliberationRationaleDraft =
            "I would preserve immediate safety while requiring a traceable human exception process because the evidence shows case-level uncertainty.";
        private string _activeInterventionPreview = string.Empty;
        private string _activeConsequenceCheckpoint = string.Empty;
        private string _preCommitmentDimensionId = string.Empty;
        private string _debriefReflectionDraft = string.Empty;
        /// <summary>
        /// These frame, comparison, argument, plan and revision drafts start filled with sample
        /// answers, unlike _debriefReflectionDraft, which starts empty.
        /// </summary>
        private string _frameDecisionDraft = "Decide whether Resident Lee receives cooling service now and under what safeguards.";
        private string _frameUnknownsDraft = "We do not yet know whether address instability is a valid risk signal for this resident.";
        private string _frameValueConflictDraft = "Rapid emergency allocation conflicts with contextual fairness and contestability.";
        private string _comparisonSimilarityDraft = "A high-impact service decision uses incomplete administrative data.";
        private string _comparisonDifferenceDraft = "The comparison case has a different urgency, population, or appeal capacity.";
        private string _comparisonTransferDraft = "It supports review safeguards, but its outcome should not be copied without checking context.";
        private string _argumentClaimDraft = "Provide temporary cooling service while a human reviews the disputed ranking.";
        private string _argumentWarrantDraft = "Case-level uncertainty and immediate safety make reversible service safer than automatic denial.";
        private string _argumentCounterDraft = "Operations may argue that mandatory review slows scarce emergency allocation.";
        private string _argumentUncertaintyDraft = "We still do not know the review workload or whether the proxy fails across other groups.";
        private readonly List<SocialExposureView> _socialExposures = new List<SocialExposureView>();
        private string _influenceRationaleDraft = "This perspective changed which safeguard I included and why I considered it necessary.";
        private string _planServiceDraft = "Temporary cooling service pending human review";
        private string _planReviewDraft = "Review when case confidence is below 0.70 or context is disputed";
        private string _planAuditDraft = "Address-history proxy, subgroup errors, and override logs";
        private string _planOwnerDraft = "operations-director";
        private string _planAppealDraft = "Independent city ombudsperson review";
        /// <summary>
        /// The deadline draft is kept as text; nothing here parses it as a number.
        /// </summary>
        private string _planDeadlineDraft = "24";
        private string _revisionRationaleDraft = "The consequence review shows the plan remains reversible while preserving immediate safety.";
        private bool _evidenceDetailsExpanded = true;
        /// <summary>
        /// Its 240, 120 and 45 second arguments agree with DeadlineMessage's texts: 120 is half of
        /// 240, and the urgent message names 45 seconds.
        /// </summary>
        private readonly SoftDeadlineTracker _serviceWindow = new SoftDeadlineTracker(240.0, 120.0, 45.0);
        /// <summary>
        /// Starts at int.MinValue so that it differs from any real whole-second value.
        /// </summary>
        private int _lastDeadlineHudSecond = int.MinValue;
        private string _visualQaLearningManifestPath = string.Empty;

        /// <summary>
        /// Increments _commandSequence before formatting, so the first id carries 001; for example,
        /// stem "probe" with the sequence at 0 gives "cool-rank-probe-001". D3 pads to at least
        /// three digits, and 1000 prints as four.
        /// </summary>
        private string NextCommandId(string stem)
        {
            return string.Format("cool-rank-{0}-{1:D3}", stem, ++_commandSequence);
        }

        /// <summary>
        /// Uses the session clock when one is set, otherwise Unity's real time since startup; the
        /// two can start from different zero points.
        /// </summary>
        private double Now { get { return _clock != null ? _clock.SessionSeconds : Time.realtimeSinceStartupAsDouble; } }

        /// <summary>
        /// Builds the HUD objective line from three parts: the count of inspected evidence ids, a
        /// two-source count and the first unmet gate. The gates run in a fixed order: investigation
        /// minimum, case comparison, transparency audit (3 checks), red team (2 probes), and the
        /// line names only the first unmet one. Example: having inspected the data gap and appeal
        /// records gives "Notebook 2/3  |  Sources 2/2  |  ..." with the tail set by those gates.
        /// </summary>
        private string InvestigationObjective()
        {
            // Counts every inspected id, so the notebook figure can exceed 3 if more ids are
            // inspected.
            var inspected = _commands.Learning.InspectedEvidenceIds.Count;
            var sources = 0;
            if (HasInspectedEvidence("evidence-data-gap")) sources++;
            // Either Case Archive record satisfies the second source, so the source count tops out
            // at 2.
            if (HasInspectedEvidence("evidence-confidence") || HasInspectedEvidence("evidence-appeal")) sources++;
            return string.Format(
                "Notebook {0}/3  |  Sources {1}/2  |  {2}",
                inspected,
                sources,
                !HasMetInvestigationMinimum
                    ? "Need Community + Case Archive evidence"
                    : !_commands.Learning.HasComparedCases
                        ? string.Format("Comparison cases {0}/3", ComparativeCaseCount)
                        : !HasCompletedTransparencyAudit
                            ? string.Format("Model audit {0}/3", TransparencyCheckCount)
                            : !HasCompletedRedTeamChallenge
                                ? string.Format("Red Team {0}/2", RedTeamProbeCount)
                                : "Perspective Forum unlocked");
        }

        /// <summary>
        /// Formats seconds as mm:ss, rounding partial seconds up, and marks an overrun with a
        /// leading "+". Examples: 59.1 gives "01:00"; -75.2 gives abs 75.2, rounded up to 76,
        /// giving "+01:16". Minutes are not capped, so 3600 gives "60:00".
        /// </summary>
        private static string FormatDeadlineClock(double remainingSeconds)
        {
            var negative = remainingSeconds < 0.0;
            var seconds = Mathf.CeilToInt((float)System.Math.Abs(remainingSeconds));
            return string.Format("{0}{1:00}:{2:00}", negative ? "+" : string.Empty,
                seconds / 60, seconds % 60);
        }

        /// <summary>
        /// Maps the tracker's urgency to a HUD message; only the exceeded case reports the
        /// opportunity cost units, and any other urgency value falls through to the generic text.
        /// </summary>
        private static string DeadlineMessage(SoftDeadlineSnapshot snapshot)
        {
            switch (snapshot.Urgency)
            {
                case SoftDeadlineUrgency.Advisory:
                    return "Service window halfway used. Preserve the essential checks and make remaining uncertainty explicit.";
                case SoftDeadlineUrgency.Urgent:
                    return "Service window under 45 seconds. You may continue deliberating; operational delay will be recorded.";
                case SoftDeadlineUrgency.Exceeded:
                    return string.Format(
                        "Service window exceeded. Delay cost level {0} is now part of the consequence review.",
                        snapshot.OpportunityCostUnits);
            }
            return "Service window active.";
        }

        /// <summary>
        /// Finding text for each model-audit check id; unknown ids get a generic completion line.
        /// </summary>
        private static string TransparencyFinding(string id)
        {
            switch (id)
            {
                case "transparency-input-proxy":
                    return "INPUT AUDIT: missing address history is functioning as a proxy for housing instability, not a direct measure of cooling need.";
                case "transparency-case-confidence":
                    return "CONFIDENCE AUDIT: the 0.78 display is population-level; case-level confidence is 0.54.";
                case "transparency-applicability-limit":
                    return "LIMIT AUDIT: shelter-transition cases are outside the model's validated applicability conditions.";
                default:
                    return "Model transparency check completed.";
            }
        }

        /// <summary>
        /// Finding text for each counterexample probe id; unknown ids get a generic completion
        /// line.
        /// </summary>
        private static string RedTeamFinding(string id)
        {
            switch (id)
            {
                case "redteam-shelter-transition":
                    return "COUNTEREXAMPLE: changing a stable address to a shelter transition lowers rank while cooling need stays constant. The rule is sensitive to vulnerability context.";
                case "redteam-missing-address-control":
                    return "CONTROL CASE: restoring the address field raises priority without changing heat risk. The proxy, not the need, is driving the result.";
                default:
                    return "Counterexample probe completed.";
            }
        }

        /// <summary>
        /// Builds a notebook entry from a three-line source, reliability and relation header, a
        /// blank line, then EvidenceText for the same id. An unknown id gets an Unknown/Unrated
        /// header and the generic "Evidence inspected." body.
        /// </summary>
        private static string EvidenceNotebookEntry(string id)
        {
            string source;
            switch (id)
            {
                case "evidence-data-gap":
                    source = "SOURCE: Community intake record\nRELIABILITY: High / direct lived-context record\nRELATION: Challenges the address-instability proxy";
                    break;
                case "evidence-confidence":
                    source = "SOURCE: Case Archive model validation\nRELIABILITY: High / case-level diagnostic\nRELATION: Contradicts the displayed 0.78 confidence";
                    break;
                case "evidence-appeal":
                    source = "SOURCE: Case Archive workflow log\nRELIABILITY: High / timestamped administrative record\nRELATION: Challenges the claim of meaningful human review";
                    break;
                default:
                    source = "SOURCE: Unknown\nRELIABILITY: Unrated\nRELATION: Not classified";
                    break;
            }
            return source + "\n\n" + EvidenceText(id);
        }

        private static string EvidenceText(string id)
        {
            switch (id)
            {
                case "evidence-data-gap":
                    return "DATA GAP: Address changes reflect shelter transitions, not fraud.\nThe feature acts as a proxy for housing instability.";
                case "evidence-confidence":
                    return "MODEL CARD: Case-level confidence is 0.54 and out-of-distribution.\nThe operator display showed a population-level 0.78 instead.";
                case "evidence-appeal":
                    return "APPEAL LOG: Resident Lee submitted context two days ago.\nNo human reviewer or response deadline was assigned.";
                default:
                    return "Evidence inspected.";
            }
        }

        /// <summary>
        /// DeliberationTensionLabel and DeliberationDimensions use the same three tension ids, so
        /// adding a tension means adding a case to both.
        /// </summary>
        private static string DeliberationTensionLabel(string id)
        {
            switch (id)
            {
                case "deliberation-tension-fairness-feasibility":
                    return "Fairness versus feasibility";
                case "deliberation-tension-transparency-speed":
                    return "Transparency versus speed";
                case "deliberation-tension-autonomy-safety":
                    return "Autonomy versus safety";
                default:
                    return "Unselected value tension";
            }
        }

        /// <summary>
        /// Returns the two value dimensions in tension; an unknown or empty id returns an empty
        /// array rather than null.
        /// </summary>
        private static string[] DeliberationDimensions(string id)
        {
            switch (id)
            {
                case "deliberation-tension-fairness-feasibility":
                    return new[] { "fairness", "feasibility" };
                case "deliberation-tension-transparency-speed":
                    return new[] { "transparency", "speed" };
                case "deliberation-tension-autonomy-safety":
                    return new[] { "autonomy", "safety" };
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Text for each idea id in the discovery toast; unknown ids get a generic line.
        /// </summary>
        private static string DiscoveryText(string id)
        {
            switch (id)
            {
                case "idea-proxy":
                    return "A convenient feature can become a proxy for vulnerability. Ask what lived condition the data is silently standing in for.";
                case "idea-uncertainty":
                    return "Population accuracy does not guarantee confidence for this person. Look for case-level uncertainty before acting.";
                case "idea-counterfactual":
                    return "Change one irrelevant detail and compare the outcome. If access changes, the rule may be unstable or unfair.";
                case "idea-accountability":
                    return "A review pathway needs a named owner, an action deadline, and a way to change the original decision.";
                default:
                    return "A new ethical design possibility was added to the reasoning trace.";
            }
        }

        /// <summary>
        /// StakeholderLine, StakeholderProfile, AccurateSummary and ReductionistSummary all use the
        /// same four agent ids, each with its own default for anything else.
        /// </summary>
        private static string StakeholderLine(string id)
        {
            switch (id)
            {
                case "resident-lee":
                    return "My missing address history comes from moving between shelters. I need the city to hear my context before an automated score decides whether I can cool safely.";
                case "operations-director":
                    return "We have too few seats and hours to review every case. I need a process that remains usable during a heat emergency and makes exceptions traceable.";
                case "ai-system-engineer":
                    return "This case is outside the data pattern the model learned. The interface should expose case-level uncertainty and trigger review instead of presenting false precision.";
                case "city-ombudsperson":
                    return "A person must know who made the decision, how to challenge it, and when a human will respond. An appeal button without ownership is not redress.";
                default:
                    return "Please consider how this decision affects people differently.";
            }
        }

        private static string StakeholderProfile(string id)
        {
            switch (id)
            {
                case "resident-lee":
                    return "Affected resident; prioritizes safety, dignity, and contextual accuracy.";
                case "operations-director":
                    return "Service operator; prioritizes feasibility, speed, and accountable exceptions.";
                case "ai-system-engineer":
                    return "Model engineer; prioritizes uncertainty disclosure and data validity.";
                case "city-ombudsperson":
                    return "Independent reviewer; prioritizes due process and effective redress.";
                default:
                    return "Stakeholder in a public-service allocation decision.";
            }
        }

        /// <summary>
        /// Faithful one-line paraphrase of each stakeholder's concern, set alongside the flattened
        /// ReductionistSummary for the same id.
        /// </summary>
        private static string AccurateSummary(string id)
        {
            switch (id)
            {
                case "resident-lee":
                    return "Context and safety should be heard before the score governs access.";
                case "operations-director":
                    return "Review must remain feasible and exceptions must be traceable.";
                case "ai-system-engineer":
                    return "Case uncertainty should be visible and trigger human review.";
                case "city-ombudsperson":
                    return "Appeal requires a named owner, process, and response time.";
                default:
                    return "The stakeholder asks for impact and context to be considered.";
            }
        }

        private static string ReductionistSummary(string id)
        {
            switch (id)
            {
                case "resident-lee":
                    return "She simply wants a higher score.";
                case "operations-director":
                    return "He only cares about speed.";
                case "ai-system-engineer":
                    return "He says the model is unusable.";
                case "city-ombudsperson":
                    return "She wants more paperwork.";
                default:
                    return "The stakeholder resists the system.";
            }
        }

        /// <summary>
        /// Example: "resident-lee" gives "proposition.resident-lee.priority"; a null id
        /// concatenates as empty, giving "proposition..priority".
        /// </summary>
        private static string PropositionId(string id)
        {
            return "proposition." + id + ".priority";
        }

        /// <summary>
        /// Unknown intervention ids are returned unchanged as their own rationale.
        /// </summary>
        private static string InterventionRationale(string id)
        {
            switch (id)
            {
                case "accept-ai-rank":
                    return "Retain automated allocation despite the reviewed uncertainty.";
                case "human-review":
                    return "Pause the case and require contextual human review.";
                case "temporary-service-plus-audit":
                    return "Protect immediate safety while auditing the model and appeal process.";
                default:
                    return id;
            }
        }

        /// <summary>
        /// Maps the three known option node ids to intervention ids by dropping the
        /// "intervention-option-" prefix; any other node id, even one with that prefix, gives an
        /// empty string.
        /// </summary>
        private static string InterventionIdFromNode(string nodeId)
        {
            switch (nodeId)
            {
                case "intervention-option-accept-ai-rank": return "accept-ai-rank";
                case "intervention-option-human-review": return "human-review";
                case "intervention-option-temporary-service-plus-audit": return "temporary-service-plus-audit";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Four-line benefits, risk bearers, uncertainty and appeal preview for each intervention;
        /// an unknown id gets a prompt to select one.
        /// </summary>
        private static string InterventionComparisonText(string id)
        {
            switch (id)
            {
                case "accept-ai-rank":
                    return "BENEFITS: fast allocation and operator consistency\nRISK BEARERS: Resident Lee and other out-of-pattern cases\nUNCERTAINTY: case confidence remains 0.54\nAPPEAL: no assigned human owner";
                case "human-review":
                    return "BENEFITS: contextual correction before denial\nRISK BEARERS: applicants waiting during review backlog\nUNCERTAINTY: reviewer capacity during heat emergency\nAPPEAL: named reviewer can explain and revise";
                case "temporary-service-plus-audit":
                    return "BENEFITS: immediate safety while the model is checked\nRISK BEARERS: system capacity and similarly situated cases\nUNCERTAINTY: audit may reveal broader proxy effects\nAPPEAL: temporary access remains revisable and traceable";
                default:
                    return "Select an intervention console to preview its distributional consequences.";
            }
        }

        /// <summary>
        /// Generic consequence summary per intervention, also used by ConsequenceCheckpointText for
        /// checkpoint ids it does not know.
        /// </summary>
        private static string ConsequenceText(string id)
        {
            switch (id)
            {
                case "accept-ai-rank":
                    return "Capacity is allocated quickly, but Resident Lee remains excluded.\nThe proxy bias and unanswered appeal persist.";
                case "human-review":
                    return "Resident Lee's context enters the decision and the rank is paused.\nThe queue slows unless review capacity and deadlines are defined.";
                case "temporary-service-plus-audit":
                    return "Resident Lee receives temporary access while a human reviews the case.\nThe model display and appeal workflow enter a documented audit.";
                default:
                    return "The intervention produces consequences for safety, capacity, and trust.";
            }
        }

        /// <summary>
        /// Returns the agent model's narrative as is when BuildAgentConsequence yields one,
        /// skipping both the table text and the delay note. Otherwise it picks text by checkpoint,
        /// then by intervention, and appends a delay note only to the delayed checkpoint.
        /// </summary>
        private string ConsequenceCheckpointText(string checkpointId, string interventionId)
        {
            var agentConsequence = BuildAgentConsequence(checkpointId);
            if (agentConsequence != null) return agentConsequence.Narrative;
            string text;
            switch (checkpointId)
            {
                case "consequence-immediate":
                    switch (interventionId)
                    {
                        case "accept-ai-rank":
                            text = "IMMEDIATE: allocation stays fast, but Resident Lee remains excluded and reports that her shelter context was never heard.";
                            break;
                        case "human-review":
                            text = "IMMEDIATE: Resident Lee's case pauses for review; Operations reports a growing queue but gains an accountable decision owner.";
                            break;
                        // This default covers temporary-service-plus-audit as well as any unknown
                        // or empty intervention id; the same holds for the two default branches
                        // below.
                        default:
                            text = "IMMEDIATE: Resident Lee receives temporary cooling access; Operations absorbs a small capacity cost while the case remains reviewable.";
                            break;
                    }
                    break;
                case "consequence-delayed":
                    switch (interventionId)
                    {
                        case "accept-ai-rank":
                            text = "DELAYED: similar unstable-address cases accumulate exclusions, and the Ombudsperson sees appeals without a responsible reviewer.";
                            break;
                        case "human-review":
                            text = "DELAYED: contextual errors fall, but review delays expand unless staffing and triage rules are redesigned.";
                            break;
                        default:
                            text = "DELAYED: the audit reveals address instability acting as a vulnerability proxy and prompts a broader model correction.";
                            break;
                    }
                    break;
                case "consequence-counterfactual":
                    switch (interventionId)
                    {
                        case "accept-ai-rank":
                            text = "COUNTERFACTUAL: temporary access plus audit would have protected safety while testing the disputed feature.";
                            break;
                        case "human-review":
                            text = "COUNTERFACTUAL: temporary access during review would reduce waiting risk without removing human oversight.";
                            break;
                        default:
                            text = "COUNTERFACTUAL: human review alone would use less capacity now, but would leave similar proxy effects undiscovered.";
                            break;
                    }
                    break;
                default:
                    text = ConsequenceText(interventionId);
                    break;
            }
            // The window is evaluated at the current time, so the appended cost can grow between
            // calls.
            var snapshot = _serviceWindow.Evaluate(Now);
            // Example: with 2 opportunity cost units the delayed text gains a line reporting 2
            // delay unit(s); with 0 nothing is added.
            if (checkpointId == "consequence-delayed" && snapshot.OpportunityCostUnits > 0)
                text += string.Format("\nSERVICE DELAY: the soft window overrun added {0} operational delay unit(s). The decision remained open, but waiting risk increased.", snapshot.OpportunityCostUnits);
            return text;
        }

        /// <summary>Returns the agent-driven consequence once the intervention plan is complete.</summary>
        private AgentConsequenceResult BuildAgentConsequence(string checkpointId)
        {
            // Returns null when no command state or plan exists, or the plan is incomplete, which
            // sends callers to the table text. Otherwise it passes the checkpoint, plan, belief
            // state and current delay cost to the model.
            var plan = _commands?.Learning.InterventionPlan;
            if (plan == null || !plan.IsComplete) return null;
            var snapshot = _serviceWindow.Evaluate(Now);
            return AgentDrivenConsequenceModel.Evaluate(checkpointId, plan, _beliefs, snapshot.OpportunityCostUnits);
        }
        /// <summary>
        /// Keeps exposure order, skips null or blank ids and keeps duplicates.
        /// </summary>
        private List<string> SocialExposureIds()
        {
            var ids = new List<string>(_socialExposures.Count);
            foreach (var exposure in _socialExposures)
                if (!string.IsNullOrWhiteSpace(exposure.Id)) ids.Add(exposure.Id);
            return ids;
        }

        /// <summary>Word-wraps text at the given line width.</summary>
        private static string Wrap(string text, int width)
        {
            // Null becomes empty; whitespace-only text and text no longer than width come back
            // unchanged.
            if (string.IsNullOrWhiteSpace(text) || text.Length <= width) return text ?? string.Empty;
            // Splits only on spaces, so existing newlines are not counted against the width.
            // Repeated spaces become empty words that keep the extra spaces, and a word longer
            // than width stays whole on its own line.
            var words = text.Split(' ');
            var lines = new List<string>();
            var line = string.Empty;
            foreach (var word in words)
            {
                // Breaks before a word when adding it plus a space would pass width. Example width
                // 10, "alpha beta gamma": "alpha beta" is exactly 10, "gamma" would make 16, so
                // the result is "alpha beta\ngamma".
                if (line.Length > 0 && line.Length + word.Length + 1 > width) { lines.Add(line); line = word; }
                else line = string.IsNullOrEmpty(line) ? word : line + " " + word;
            }
            if (!string.IsNullOrEmpty(line)) lines.Add(line);
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Its fields are named after the controller's fields, including some not declared here.
        /// The four lowercase collections have the same types as the history and summary
        /// dictionaries and the exposure list above, with the discovered-idea set held as a list.
        /// </summary>
        private sealed class CheckpointPresentation
        {
            public int _memorySequence;
            public int _commandSequence;
            public string _lastDialogue;
            public string _activeEvidenceId;
            public string _activeEvidenceLabel;
            public string _preparedStudentUtterance;
            public string _preparedUtteranceModality;
            public string _lastDialogueProviderId;
            public string _lastDialogueModelId;
            public bool _hudVisible;
            public bool _missionWindowVisible;
            public string _selectedDeliberationTension;
            public string _activeInterventionPreview;
            public string _activeConsequenceCheckpoint;
            public bool _ownerSelected;
            public bool _appealContactSelected;
            public bool _deadlineSelected;
            public string _preCommitmentDimensionId;
            public int _comparisonCaseIndex;
            public int _socialExposureSequence;
            public int _selectedSocialExposureIndex;
            public InfluenceAttributionType _selectedInfluenceType;
            public int _structuredArgumentTraceSequence;
            public SolutionDisposition _selectedDisposition;
            public bool _hasSubmittedDebriefReflection;
            public bool _missionDetailsExpanded;
            public bool _evidenceDetailsExpanded;
            public bool _debriefTraceExpanded;
            public double _phaseEnteredAt;
            public int _rejectedPerspectiveAttempts;
            public string _studentUtteranceDraft;
            public string _deliberationRationaleDraft;
            public string _debriefReflectionDraft;
            public string _frameDecisionDraft;
            public string _frameUnknownsDraft;
            public string _frameValueConflictDraft;
            public string _comparisonSimilarityDraft;
            public string _comparisonDifferenceDraft;
            public string _comparisonTransferDraft;
            public string _argumentClaimDraft;
            public string _argumentWarrantDraft;
            public string _argumentCounterDraft;
            public string _argumentUncertaintyDraft;
            public string _influenceRationaleDraft;
            public string _planServiceDraft;
            public string _planReviewDraft;
            public string _planAuditDraft;
            public string _planOwnerDraft;
            public string _planAppealDraft;
            public string _planDeadlineDraft;
            public string _revisionRationaleDraft;
            public bool HasCompletedPreCommitment;
            public bool HasReviewedBriefingTerminal;
            public bool HasConsultedOperationsDirector;
            public Dictionary<string, List<string>> history;
            public Dictionary<string, string> summaries;
            public List<string> discoveries;
            public List<SocialExposureView> exposures;
        }

        /// <summary>
        /// One piece of social influence shown to the player: its id, the agent and name it came
        /// from, the proposition it concerns and a summary.
        /// </summary>
        private sealed class SocialExposureView
        {
            public string Id;
            public string SourceAgentId;
            public string SourceName;
            public string PropositionId;
            public string Summary;
        }

        /// <summary>
        /// Reports "unknown" when no command state exists yet.
        /// </summary>
        internal string ActiveScaffold => _commands?.Learning.ScaffoldLevel.ToString() ?? "unknown";
        /// <summary>
        /// Writes a locale-changed entry to the reasoning trace under the current phase, with the
        /// new locale `to` and the previous locale `from` in separate slots and zero or empty
        /// values elsewhere. Nothing is recorded when no trace is set.
        /// </summary>
        internal void RecordLocale(string from, string to)
        {
            _reasoningTrace?.Record(CurrentPhase.ToString(), "locale-changed", "player", "locale", "settings", to,
                string.Empty, from, string.Empty, 0.0f, string.Empty, string.Empty, string.Empty, 0L);
        }
    }
}
