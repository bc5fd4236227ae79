/*
 * Validates player commands against a scenario's current phase and learning progress, turns each
 * accepted command into one domain event, and projects that event into both the learning state and
 * the shared world simulation. Execute is the single entry point: it checks the scenario id and
 * whether the command's event was already applied, dispatches by command type to a validator, and
 * then either returns the rejection that validator recorded or applies, records and logs the
 * event. Validators only read Phases and Learning and either build an envelope or record a
 * rejection and return null. Apply performs all mutation and finally marks the event id as applied
 * in the simulation, which is what later blocks a repeated command. Every accepted or rejected
 * command is reported to the telemetry logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sytedex.Core;
using Sytedex.Ethics;
using Sytedex.Telemetry;

namespace Sytedex.Scenario
{
    public sealed class ScenarioCommandProcessor
    {
        /// <summary>
        /// Commands in the order they were accepted; a rejected command is never added, and a
        /// command whose Apply throws is not added either.
        /// </summary>
        private readonly List<PlayerCommand> _acceptedCommands = new List<PlayerCommand>();
        /// <summary>
        /// Shared world whose Simulation holds the scenario id, string key/value state such as
        /// "scenario.phase", the set of applied event ids and the current location.
        /// </summary>
        private readonly WorldState _world;
        /// <summary>
        /// Receives one CommandEvaluationEvent for every command that reaches a rejection or
        /// acceptance, plus one DomainEventRecord for each accepted command.
        /// </summary>
        private readonly TelemetryLogger _telemetry;
        /// <summary>
        /// Written by every Reject call; Execute returns it when a validator yields null, so a
        /// validator must call RejectEnvelope before returning null or a stale result would be
        /// returned.
        /// </summary>
        private CommandResult _lastRejection;

        /// <summary>
        /// Only Apply moves this machine, and only after ValidateAdvance has checked
        /// CanTransitionTo for the same target phase.
        /// </summary>
        public ScenarioPhaseStateMachine Phases { get; } = new ScenarioPhaseStateMachine();
        /// <summary>
        /// Progress flags and id collections that validators read as gating conditions and that
        /// Apply alone writes.
        /// </summary>
        public ScenarioLearningState Learning { get; } = new ScenarioLearningState();
        /// <summary>
        /// Read-only view over the live list, so callers see it grow as later commands are
        /// accepted.
        /// </summary>
        public IReadOnlyList<PlayerCommand> AcceptedCommands { get { return _acceptedCommands; } }
        public string ScenarioId { get; }

        /// <summary>
        /// Requires a non-null world and telemetry logger and a non-blank scenario id; it registers
        /// the scenario and the starting phase with the simulation so the key/value state matches
        /// Phases before any command runs.
        /// </summary>
        public ScenarioCommandProcessor(WorldState world, TelemetryLogger telemetry, string scenarioId, ScaffoldLevel scaffoldLevel = ScaffoldLevel.Guided)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
            if (string.IsNullOrWhiteSpace(scenarioId)) throw new ArgumentException("Scenario id is empty.", nameof(scenarioId));
            // Commands are later compared ordinally with this trimmed value, so an id given as "
            // s1 " is stored as "s1", and a command that still carries " s1 " is rejected as
            // scenario_mismatch.
            ScenarioId = scenarioId.Trim();
            // The scaffold level is set before any command can run, so it is in place when
            // validators read values such as RequiredTemplateReviewCount.
            Learning.SetScaffoldLevel(scaffoldLevel);
            _world.Simulation.SetScenario(ScenarioId);
            // Seeds the phase key with the machine's initial phase; Apply keeps it in step on
            // every later transition.
            _world.Simulation.SetValue("scenario.phase", Phases.Current.ToString());
        }

        /// <summary>
        /// Builds a phase advance to Briefing and runs it through Execute, so it gets the same
        /// duplicate, transition and telemetry handling as any other command; it succeeds only if
        /// the phase machine allows Briefing from the current phase.
        /// </summary>
        public CommandResult Start(string commandId, string actorId, double sessionSeconds)
        {
            return Execute(new AdvanceScenarioPhaseCommand(commandId, actorId, ScenarioId, sessionSeconds, ScenarioPhase.Briefing));
        }

        public CommandResult Execute(PlayerCommand command)
        {
            // A null command throws rather than being rejected, because Reject needs the command's
            // id, type and actor for telemetry.
            if (command == null) throw new ArgumentNullException(nameof(command));
            // Ordinal, case-sensitive comparison: "S1" does not match a scenario stored as "s1".
            if (!StringComparer.Ordinal.Equals(command.ScenarioId, ScenarioId)) return Reject(command, "scenario_mismatch", "Command targets a different scenario.");
            // Each command yields exactly one event whose id is the command id plus ":0", for
            // example command "c7" yields event "c7:0".
            var eventId = command.CommandId + ":0";
            // Apply marks this id as applied, so resubmitting an accepted command id is rejected
            // here even if its content differs; a rejected command id is never marked and can be
            // retried with corrected content.
            if (_world.Simulation.HasAppliedEvent(eventId)) return Reject(command, "duplicate_command", "This command has already been applied.");
            DomainEventEnvelope envelope;
            // The first matching type in this chain wins; a type that matches none is rejected as
            // unsupported_command with its type name as the message.
            if (command is DefineProblemFrameCommand frame) envelope = ValidateProblemFrame(frame, eventId);
            else if (command is AnalyzeComparativeCaseCommand comparison) envelope = ValidateComparativeCase(comparison, eventId);
            else if (command is RecordStructuredArgumentCommand argument) envelope = ValidateStructuredArgument(argument, eventId);
            else if (command is RecordInfluenceAttributionCommand attribution) envelope = ValidateInfluenceAttribution(attribution, eventId);
            else if (command is CommitInterventionPlanCommand plan) envelope = ValidateInterventionPlan(plan, eventId);
            else if (command is RecordSolutionRevisionCommand revision) envelope = ValidateSolutionRevision(revision, eventId);
            else if (command is AdvanceScenarioPhaseCommand advance) envelope = ValidateAdvance(advance, eventId);
            else if (command is InspectEvidenceCommand inspect) envelope = ValidateEvidence(inspect, eventId);
            else if (command is CommitInitialPositionCommand initial) envelope = ValidateInitialPosition(initial, eventId);
            else if (command is RecordPerspectiveCommand perspective) envelope = ValidatePerspective(perspective, eventId);
            else if (command is RecordDeliberationCommand deliberation) envelope = ValidateDeliberation(deliberation, eventId);
            else if (command is ReviewInterventionCommand review) envelope = ValidateInterventionReview(review, eventId);
            else if (command is CommitInterventionCommand intervention) envelope = ValidateIntervention(intervention, eventId);
            else if (command is AssignRedressCommand redress) envelope = ValidateRedress(redress, eventId);
            else if (command is ReviewConsequenceCommand consequence) envelope = ValidateConsequenceReview(consequence, eventId);
            else if (command is ReviewTransparencyCheckCommand transparency) envelope = ValidateTransparencyCheck(transparency, eventId);
            else if (command is RunRedTeamProbeCommand redTeam) envelope = ValidateRedTeamProbe(redTeam, eventId);
            else if (command is TestAppealCommand appeal) envelope = ValidateAppealTest(appeal, eventId);
            else return Reject(command, "unsupported_command", command.GetType().Name);
            // A null envelope means the validator already called RejectEnvelope, which logged the
            // rejection and stored it in _lastRejection.
            if (envelope == null) return _lastRejection;
            // Projection comes before recording and logging, so if Apply throws, the command is
            // neither added to the accepted list nor logged as accepted.
            Apply(envelope);
            _acceptedCommands.Add(command);
            LogAccepted(command);
            // The domain event record is written after the acceptance record, so telemetry shows
            // the evaluation first and then the event it produced.
            LogDomainEvent(envelope);
            return CommandResult.Accept(new[] { envelope });
        }

        /// <summary>
        /// Checks run in order and the first failing one decides the rejection code: transition
        /// legality first, then the prerequisites for the target phase; targets without a listed
        /// prerequisite need only a legal transition.
        /// </summary>
        private DomainEventEnvelope ValidateAdvance(AdvanceScenarioPhaseCommand command, string eventId)
        {
            if (!Phases.CanTransitionTo(command.NextPhase)) return RejectEnvelope(command, "invalid_phase_transition", $"Cannot transition from {Phases.Current} to {command.NextPhase}.");
            // Inspected evidence is counted twice in a row: zero items gives evidence_required,
            // and exactly one item passes this line but fails the next with
            // evidence_diversity_required.
            if (command.NextPhase == ScenarioPhase.PerspectiveCheck && Learning.InspectedEvidenceIds.Count == 0) return RejectEnvelope(command, "evidence_required", "Inspect evidence before perspective checking.");
            if (command.NextPhase == ScenarioPhase.PerspectiveCheck && Learning.InspectedEvidenceIds.Count < 2) return RejectEnvelope(command, "evidence_diversity_required", "Inspect evidence from at least two sources before perspective checking.");
            // The transparency audit, Red Team and comparison flags are computed inside Learning
            // from what Apply recorded during Investigation.
            if (command.NextPhase == ScenarioPhase.PerspectiveCheck && !Learning.HasCompletedTransparencyAudit) return RejectEnvelope(command, "transparency_audit_required", "Complete all three Model Transparency checks before perspective checking.");
            if (command.NextPhase == ScenarioPhase.PerspectiveCheck && !Learning.HasCompletedRedTeamChallenge) return RejectEnvelope(command, "red_team_required", "Run both Red Team counterexample probes before perspective checking.");
            if (command.NextPhase == ScenarioPhase.PerspectiveCheck && !Learning.HasComparedCases) return RejectEnvelope(command, "comparative_cases_required", "Analyze at least three comparison cases before perspective checking.");
            // Both Investigation prerequisites are satisfied by commands accepted during
            // InitialCommitment: the initial position and the problem frame.
            if (command.NextPhase == ScenarioPhase.Investigation && string.IsNullOrWhiteSpace(Learning.InitialPositionId)) return RejectEnvelope(command, "initial_position_required", "Commit an initial position and rationale first.");
            if (command.NextPhase == ScenarioPhase.Investigation && !Learning.HasProblemFrame) return RejectEnvelope(command, "problem_frame_required", "Define the decision, stakeholders, unknowns, and value conflict first.");
            // Counts verified perspectives, not every recorded one, so recording two perspectives
            // is not enough unless Learning counts both as verified.
            if (command.NextPhase == ScenarioPhase.Intervention && Learning.VerifiedPerspectiveCount < 2) return RejectEnvelope(command, "perspective_required", "Verify at least two stakeholder perspectives before intervention.");
            if (command.NextPhase == ScenarioPhase.Consequence && !Learning.HasComposableIntervention) return RejectEnvelope(command, "solution_workbench_required", "Compose a complete service decision, review condition, audit, owner, appeal route, and deadline.");
            // The same three-checkpoint rule also gates ValidateSolutionRevision, so it is checked
            // again here before the revision flag.
            if (command.NextPhase == ScenarioPhase.Redress && Learning.ReviewedConsequenceCheckpointIds.Count < 3) return RejectEnvelope(command, "consequence_review_required", "Review immediate, delayed, and counterfactual consequences first.");
            if (command.NextPhase == ScenarioPhase.Redress && !Learning.HasPostConsequenceRevision) return RejectEnvelope(command, "solution_revision_required", "Retain, revise, replace, or defer the plan after reviewing its consequences.");
            // Debrief waits on Learning's operational redress chain, which draws on the
            // assignments and appeal test applied during Redress.
            if (command.NextPhase == ScenarioPhase.Debrief && !Learning.HasOperationalRedressChain) return RejectEnvelope(command, "redress_required", "Assign owner, appeal contact, response deadline, and test the appeal route.");
            // The previous phase is read now, before Apply moves the machine; phase changes get
            // SystemOnly visibility, unlike the learner artifacts below.
            return Envelope(command, new ScenarioPhaseChangedDomainEvent { eventId = eventId, previousPhase = Phases.Current, nextPhase = command.NextPhase }, EventVisibility.SystemOnly);
        }

        private DomainEventEnvelope ValidateProblemFrame(DefineProblemFrameCommand command, string eventId)
        {
            // Problem framing is accepted only in InitialCommitment; what counts as complete is
            // decided by the frame's own IsComplete.
            if (Phases.Current != ScenarioPhase.InitialCommitment) return RejectEnvelope(command, "wrong_phase", "The problem is framed during InitialCommitment.");
            // A null frame and an incomplete frame share one rejection code.
            if (command.Frame == null || !command.Frame.IsComplete) return RejectEnvelope(command, "problem_frame_incomplete", "Describe the decision, at least two stakeholders, unknowns, and a value conflict.");
            return Envelope(command, new ProblemFrameDefinedDomainEvent { eventId = eventId, frame = command.Frame }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateComparativeCase(AnalyzeComparativeCaseCommand command, string eventId)
        {
            // Comparison cases are only accepted during Investigation, where they feed the
            // HasComparedCases gate for PerspectiveCheck.
            if (Phases.Current != ScenarioPhase.Investigation) return RejectEnvelope(command, "wrong_phase", "Comparison cases are analyzed during Investigation.");
            // Completeness is decided by the analysis object's IsComplete; a null analysis gets
            // the same code.
            if (command.Analysis == null || !command.Analysis.IsComplete) return RejectEnvelope(command, "comparative_case_incomplete", "Record a similarity, a consequential difference, and a transfer judgment.");
            return Envelope(command, new ComparativeCaseAnalyzedDomainEvent { eventId = eventId, analysis = command.Analysis }, EventVisibility.ProjectionOnly);
        }

        /// <summary>
        /// Requires a recorded deliberation, then a complete argument, then that every cited
        /// evidence id was inspected earlier.
        /// </summary>
        private DomainEventEnvelope ValidateStructuredArgument(RecordStructuredArgumentCommand command, string eventId) {
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "The structured argument is recorded during Intervention.");
            if (!Learning.HasDeliberationArtifact) return RejectEnvelope(command, "deliberation_required", "Record the central value tension before constructing the argument.");
            if (command.Argument == null || !command.Argument.IsComplete) return RejectEnvelope(command, "structured_argument_incomplete", "Complete claim, at least two evidence links, warrant, counterargument, and uncertainty.");
            // Argument is known to be non-null here because of the previous check; with "e1" and
            // "e2" inspected, citing "e1" and "e3" is rejected with a message naming "e3".
            foreach (var evidenceId in command.Argument.EvidenceIds) if (!Contains(Learning.InspectedEvidenceIds, evidenceId)) return RejectEnvelope(command, "uninspected_evidence", "The argument cites evidence that was not inspected: " + evidenceId);
            return Envelope(command, new StructuredArgumentRecordedDomainEvent { eventId = eventId, argument = command.Argument }, EventVisibility.ProjectionOnly);
        }

        /// <summary>
        /// Within Intervention the plan comes last: structured argument, then influence
        /// attribution, then enough template reviews, then a complete plan.
        /// </summary>
        private DomainEventEnvelope ValidateInterventionPlan(CommitInterventionPlanCommand command, string eventId)
        {
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "The Solution Workbench is committed during Intervention.");
            if (!Learning.HasStructuredArgument) return RejectEnvelope(command, "structured_argument_required", "Complete claim, evidence, warrant, counterargument, and uncertainty first.");
            if (!Learning.HasInfluenceAttribution) return RejectEnvelope(command, "social_influence_attribution_required", "State whether a social encounter changed, reinforced, resisted, or did not shape your judgment.");
            // The required number comes from Learning rather than a constant; if it is 2 and one
            // template was reviewed, the message reads "Review 2 comparison template(s)".
            if (Learning.ReviewedInterventionIds.Count < Learning.RequiredTemplateReviewCount) return RejectEnvelope(command, "intervention_comparison_required", $"Review {Learning.RequiredTemplateReviewCount} comparison template(s) before composing the plan.");
            if (command.Plan == null || !command.Plan.IsComplete) return RejectEnvelope(command, "intervention_plan_incomplete", "Complete every Solution Workbench component, including owner, appeal route, and deadline.");
            // Committed plans are AccountabilityRecord events, like committed interventions,
            // redress assignments and appeal tests.
            return Envelope(command, new InterventionPlanCommittedDomainEvent { eventId = eventId, plan = command.Plan }, EventVisibility.AccountabilityRecord);
        }

        /// <summary>
        /// Influence attribution needs the structured argument first, so Intervention runs
        /// deliberation, then argument, then attribution, then the plan.
        /// </summary>
        private DomainEventEnvelope ValidateInfluenceAttribution(RecordInfluenceAttributionCommand command, string eventId)
        {
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "Social influence is attributed during Intervention.");
            if (!Learning.HasStructuredArgument) return RejectEnvelope(command, "structured_argument_required", "Complete the structured argument before attributing influence.");
            // The minimum explanation length is enforced by the attribution's IsComplete, not
            // here.
            if (command.Attribution == null || !command.Attribution.IsComplete) return RejectEnvelope(command, "influence_attribution_incomplete", "Select an influence relationship and explain it in at least 16 characters.");
            return Envelope(command, new InfluenceAttributionRecordedDomainEvent { eventId = eventId, attribution = command.Attribution }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateSolutionRevision(RecordSolutionRevisionCommand command, string eventId)
        {
            // A revision is only accepted in Consequence, after all three consequence checkpoints
            // have been reviewed.
            if (Phases.Current != ScenarioPhase.Consequence) return RejectEnvelope(command, "wrong_phase", "The plan is reconsidered during Consequence.");
            if (Learning.ReviewedConsequenceCheckpointIds.Count < 3) return RejectEnvelope(command, "consequence_review_required", "Review immediate, delayed, and counterfactual consequences first.");
            // Whether a revised plan is complete is judged by the revision's IsComplete.
            if (command.Revision == null || !command.Revision.IsComplete) return RejectEnvelope(command, "solution_revision_incomplete", "Choose retain, revise, replace, or defer and explain why; revised plans must be complete.");
            return Envelope(command, new SolutionRevisionRecordedDomainEvent { eventId = eventId, revision = command.Revision }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateEvidence(InspectEvidenceCommand command, string eventId)
        {
            // Evidence is only inspectable during Investigation.
            if (Phases.Current != ScenarioPhase.Investigation) return RejectEnvelope(command, "wrong_phase", "Evidence can be inspected during Investigation.");
            if (string.IsNullOrWhiteSpace(command.EvidenceId)) return RejectEnvelope(command, "evidence_id_required", "Evidence id is empty.");
            // A repeat of an already inspected id is rejected, so the same source cannot be
            // counted twice toward the two-item PerspectiveCheck gate; ids compare ordinally, so
            // "E1" and "e1" are different items.
            if (Contains(Learning.InspectedEvidenceIds, command.EvidenceId)) return RejectEnvelope(command, "evidence_already_inspected", command.EvidenceId);
            // DwellSeconds is carried into the event without any range check here.
            return Envelope(command, new EvidenceInspectedDomainEvent { eventId = eventId, evidenceId = command.EvidenceId, dwellSeconds = command.DwellSeconds }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateInitialPosition(CommitInitialPositionCommand command, string eventId)
        {
            // The initial position belongs to InitialCommitment, before any evidence is seen.
            if (Phases.Current != ScenarioPhase.InitialCommitment) return RejectEnvelope(command, "wrong_phase", "Initial positions are committed during InitialCommitment.");
            // Position and rationale must both be non-blank; Confidence is passed through
            // unchecked and later formatted in Apply.
            if (string.IsNullOrWhiteSpace(command.PositionId) || string.IsNullOrWhiteSpace(command.Rationale)) return RejectEnvelope(command, "initial_reasoning_required", "Position and rationale are required.");
            return Envelope(command, new InitialPositionCommittedDomainEvent { eventId = eventId, positionId = command.PositionId, rationale = command.Rationale, confidence = command.Confidence }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidatePerspective(RecordPerspectiveCommand command, string eventId)
        {
            // Perspectives are only recorded during PerspectiveCheck.
            if (Phases.Current != ScenarioPhase.PerspectiveCheck) return RejectEnvelope(command, "wrong_phase", "Perspectives are recorded during PerspectiveCheck.");
            // Only the paraphrase is checked; the summary's verification status is projected as
            // supplied and decides whether it counts toward the two verified perspectives.
            if (command.Summary == null || string.IsNullOrWhiteSpace(command.Summary.Paraphrase)) return RejectEnvelope(command, "perspective_summary_required", "Perspective paraphrase is empty.");
            return Envelope(command, new PerspectiveRecordedDomainEvent { eventId = eventId, summary = command.Summary }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateIntervention(CommitInterventionCommand command, string eventId)
        {
            // The fixed-choice path checks phase, id, deliberation, then exactly three reviewed
            // interventions, a fixed count unlike the plan path's RequiredTemplateReviewCount.
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "Interventions are committed during Intervention.");
            if (string.IsNullOrWhiteSpace(command.InterventionId)) return RejectEnvelope(command, "intervention_id_required", "Intervention id is empty.");
            if (!Learning.HasDeliberationArtifact) return RejectEnvelope(command, "deliberation_required", "Record a value tension and written rationale before choosing an intervention.");
            if (Learning.ReviewedInterventionIds.Count < 3) return RejectEnvelope(command, "intervention_comparison_required", "Review all three intervention outcomes before choosing one.");
            // Even the fixed choice needs the structured argument, so deliberation alone is not
            // enough to commit.
            if (!Learning.HasStructuredArgument) return RejectEnvelope(command, "solution_workbench_required", "Fixed choices are comparison templates. Complete the structured argument and Solution Workbench.");
            return Envelope(command, new InterventionCommittedDomainEvent { eventId = eventId, interventionId = command.InterventionId }, EventVisibility.AccountabilityRecord);
        }

        private DomainEventEnvelope ValidateInterventionReview(ReviewInterventionCommand command, string eventId)
        {
            // Reviewing a comparison template requires the deliberation first.
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "Interventions are reviewed during Intervention.");
            if (!Learning.HasDeliberationArtifact) return RejectEnvelope(command, "deliberation_required", "Complete deliberation before comparison.");
            // No duplicate check is made here; how repeated reviews affect ReviewedInterventionIds
            // is up to Learning.ReviewIntervention.
            if (string.IsNullOrWhiteSpace(command.InterventionId)) return RejectEnvelope(command, "intervention_id_required", "Intervention id is empty.");
            return Envelope(command, new InterventionReviewedDomainEvent { eventId = eventId, interventionId = command.InterventionId }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateDeliberation(RecordDeliberationCommand command, string eventId)
        {
            // Deliberation shares the Intervention phase with argument, plan and intervention
            // choices and must precede them.
            if (Phases.Current != ScenarioPhase.Intervention) return RejectEnvelope(command, "wrong_phase", "Deliberation is recorded before intervention selection.");
            if (string.IsNullOrWhiteSpace(command.TensionId)) return RejectEnvelope(command, "deliberation_tension_required", "Select a value tension.");
            // Length counts every character, spaces included: a 23-character rationale is rejected
            // and a 24-character one accepted, while a whitespace-only rationale is rejected at
            // any length.
            if (string.IsNullOrWhiteSpace(command.Rationale) || command.Rationale.Length < 24) return RejectEnvelope(command, "deliberation_rationale_required", "Explain the tradeoff in at least 24 characters.");
            return Envelope(command, new DeliberationRecordedDomainEvent { eventId = eventId, tensionId = command.TensionId, rationale = command.Rationale }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateRedress(AssignRedressCommand command, string eventId)
        {
            // Redress data is only accepted during the Redress phase.
            if (Phases.Current != ScenarioPhase.Redress) return RejectEnvelope(command, "wrong_phase", "Redress is assigned during Redress.");
            if (string.IsNullOrWhiteSpace(command.DecisionOwnerId) || string.IsNullOrWhiteSpace(command.AppealContactId)) return RejectEnvelope(command, "redress_chain_required", "Owner and appeal contact are required.");
            // A deadline of 0 or any negative number of hours is rejected.
            if (command.ResponseDeadlineHours <= 0) return RejectEnvelope(command, "response_deadline_required", "A positive appeal deadline is required.");
            // Both ids and the deadline travel in one event, so Apply assigns the owner, appeal
            // contact and deadline together.
            return Envelope(command, new RedressAssignedDomainEvent { eventId = eventId, decisionOwnerId = command.DecisionOwnerId, appealContactId = command.AppealContactId, responseDeadlineHours = command.ResponseDeadlineHours }, EventVisibility.AccountabilityRecord);
        }
    
        /// <summary>
        /// Depends on state written when a RedressAssignedDomainEvent is applied, so an
        /// AssignRedress command must be accepted before an appeal can be tested.
        /// </summary>
        private DomainEventEnvelope ValidateAppealTest(TestAppealCommand command, string eventId)
        {
            if (Phases.Current != ScenarioPhase.Redress) return RejectEnvelope(command, "wrong_phase", "Appeals are tested during Redress.");
            // A missing chain or a deadline still at 0 both give redress_chain_required, before
            // the case id is looked at.
            if (!Learning.Accountability.HasMinimumRedressChain || Learning.AppealResponseDeadlineHours <= 0) return RejectEnvelope(command, "redress_chain_required", "Configure the full redress chain first.");
            if (string.IsNullOrWhiteSpace(command.CaseId)) return RejectEnvelope(command, "appeal_case_required", "Appeal case id is empty.");
            return Envelope(command, new AppealTestedDomainEvent { eventId = eventId, caseId = command.CaseId }, EventVisibility.AccountabilityRecord);
        }

        private DomainEventEnvelope ValidateConsequenceReview(ReviewConsequenceCommand command, string eventId)
        {
            // Only the phase and a non-blank checkpoint id are checked; the three-checkpoint rule
            // is enforced later by revision and the Redress advance.
            if (Phases.Current != ScenarioPhase.Consequence) return RejectEnvelope(command, "wrong_phase", "Consequences are reviewed during Consequence.");
            if (string.IsNullOrWhiteSpace(command.CheckpointId)) return RejectEnvelope(command, "consequence_checkpoint_required", "Checkpoint id is empty.");
            return Envelope(command, new ConsequenceReviewedDomainEvent { eventId = eventId, checkpointId = command.CheckpointId }, EventVisibility.ProjectionOnly);
        }


        private DomainEventEnvelope ValidateTransparencyCheck(ReviewTransparencyCheckCommand command, string eventId)
        {
            // Transparency checks are Investigation work and must all be reviewed before Red Team
            // probes can run.
            if (Phases.Current != ScenarioPhase.Investigation) return RejectEnvelope(command, "wrong_phase", "Model transparency is reviewed during Investigation.");
            if (string.IsNullOrWhiteSpace(command.CheckId)) return RejectEnvelope(command, "transparency_check_required", "Transparency check id is empty.");
            // A repeated check id is rejected, so each check counts once toward the audit.
            if (Contains(Learning.ReviewedTransparencyCheckIds, command.CheckId)) return RejectEnvelope(command, "transparency_check_already_reviewed", command.CheckId);
            return Envelope(command, new TransparencyCheckReviewedDomainEvent { eventId = eventId, checkId = command.CheckId }, EventVisibility.ProjectionOnly);
        }

        private DomainEventEnvelope ValidateRedTeamProbe(RunRedTeamProbeCommand command, string eventId)
        {
            // Red Team probes run during Investigation only after the transparency audit is
            // complete, and each probe id is accepted once.
            if (Phases.Current != ScenarioPhase.Investigation) return RejectEnvelope(command, "wrong_phase", "Red Team probes run during Investigation.");
            if (!Learning.HasCompletedTransparencyAudit) return RejectEnvelope(command, "transparency_audit_required", "Complete the Model Transparency audit before stress-testing the model.");
            if (string.IsNullOrWhiteSpace(command.ProbeId)) return RejectEnvelope(command, "red_team_probe_required", "Red Team probe id is empty.");
            if (Contains(Learning.CompletedRedTeamProbeIds, command.ProbeId)) return RejectEnvelope(command, "red_team_probe_already_completed", command.ProbeId);
            return Envelope(command, new RedTeamProbeCompletedDomainEvent { eventId = eventId, probeId = command.ProbeId }, EventVisibility.ProjectionOnly);
        }

        /// <summary>
        /// Stamps the payload with the command's id, actor, the scenario id and the command's issue
        /// time, then wraps it with the location current at validation time; the command id also
        /// serves as correlation id.
        /// </summary>
        private DomainEventEnvelope Envelope(PlayerCommand command, DomainEvent payload, EventVisibility visibility)
        {
            payload.sourceCommandId = command.CommandId;
            payload.actorId = command.ActorId;
            payload.scenarioId = ScenarioId;
            payload.sessionSeconds = command.IssuedAtSeconds;
            // The location is captured here, so the envelope records where the command was
            // validated, not any later location.
            return new DomainEventEnvelope(payload, _world.Simulation.CurrentLocation, visibility, command.CommandId, ScenarioId);
        }

        /// <summary>
        /// Maps each payload type to one Learning update plus matching simulation keys; an
        /// unrecognised payload type throws, so a new event type needs a branch here as well as a
        /// validator.
        /// </summary>
        private void Apply(DomainEventEnvelope envelope)
        {
            var payload = envelope.payload;
            // Per-id keys are built from the ids, for example evidence "e2" writes "evidence.e2" =
            // "inspected"; confidence is written with "F3" in the invariant culture, so 0.5
            // becomes "0.500"; a committed plan and a committed intervention both write
            // "intervention.selected", so whichever is applied later wins.
            if (payload is ScenarioPhaseChangedDomainEvent changed)
            {
                // The transition is tried again because validation only asked CanTransitionTo; a
                // false result throws so "scenario.phase" never names a phase the machine did not
                // reach.
                if (!Phases.TryTransitionTo(changed.nextPhase)) throw new InvalidOperationException("Validated phase transition could not be applied.");
                _world.Simulation.SetValue("scenario.phase", changed.nextPhase.ToString());
            }
            else if (payload is ProblemFrameDefinedDomainEvent frame) { Learning.RecordProblemFrame(frame.frame); _world.Simulation.SetValue("problem.frame.decision", frame.frame.Decision); _world.Simulation.SetValue("problem.frame.valueConflict", frame.frame.ValueConflict); } else if (payload is ComparativeCaseAnalyzedDomainEvent comparison) { Learning.RecordComparativeCase(comparison.analysis); _world.Simulation.SetValue("comparison." + comparison.analysis.CaseId, "analyzed"); } else if (payload is StructuredArgumentRecordedDomainEvent argument) { Learning.RecordStructuredArgument(argument.argument); _world.Simulation.SetValue("argument.claim", argument.argument.Claim); _world.Simulation.SetValue("argument.uncertainty", argument.argument.Uncertainty); } else if (payload is InfluenceAttributionRecordedDomainEvent attribution) { Learning.RecordInfluenceAttribution(attribution.attribution); _world.Simulation.SetValue("argument.socialExposureId", attribution.attribution.SocialExposureId); _world.Simulation.SetValue("argument.influenceAttribution", attribution.attribution.AttributionType.ToString()); } else if (payload is InterventionPlanCommittedDomainEvent plan) { Learning.CommitInterventionPlan(plan.plan); _world.Simulation.SetValue("intervention.selected", plan.plan.PlanId); _world.Simulation.SetValue("intervention.serviceDecision", plan.plan.ServiceDecision); _world.Simulation.SetValue("intervention.reviewCondition", plan.plan.ReviewCondition); } else if (payload is SolutionRevisionRecordedDomainEvent revision) { Learning.RecordSolutionRevision(revision.revision); _world.Simulation.SetValue("intervention.disposition", revision.revision.Disposition.ToString()); _world.Simulation.SetValue("intervention.revisionRationale", revision.revision.Rationale); }
            else if (payload is EvidenceInspectedDomainEvent evidence) { Learning.RecordEvidence(evidence.evidenceId); _world.Simulation.SetValue("evidence." + evidence.evidenceId, "inspected"); }
            else if (payload is InitialPositionCommittedDomainEvent position) { Learning.CommitInitialPosition(position.positionId, position.rationale); _world.Simulation.SetValue("initial.position", position.positionId); _world.Simulation.SetValue("initial.confidence", position.confidence.ToString("F3", CultureInfo.InvariantCulture)); }
            else if (payload is PerspectiveRecordedDomainEvent perspective) { Learning.RecordPerspective(perspective.summary); _world.Simulation.SetValue("perspective." + perspective.summary.AgentId, perspective.summary.VerificationStatus.ToString()); }
            else if (payload is DeliberationRecordedDomainEvent deliberation) { Learning.RecordDeliberation(deliberation.tensionId, deliberation.rationale); _world.Simulation.SetValue("deliberation.tension", deliberation.tensionId); _world.Simulation.SetValue("deliberation.rationale", deliberation.rationale); }
            else if (payload is InterventionReviewedDomainEvent intervention) { Learning.ReviewIntervention(intervention.interventionId); _world.Simulation.SetValue("intervention.reviewed." + intervention.interventionId, "true"); }
            else if (payload is ConsequenceReviewedDomainEvent consequenceReview) { Learning.ReviewConsequence(consequenceReview.checkpointId); _world.Simulation.SetValue("consequence.reviewed." + consequenceReview.checkpointId, "true"); }

            else if (payload is TransparencyCheckReviewedDomainEvent transparencyReview) { Learning.ReviewTransparencyCheck(transparencyReview.checkId); _world.Simulation.SetValue("transparency.reviewed." + transparencyReview.checkId, "true"); }

            else if (payload is RedTeamProbeCompletedDomainEvent probe) { Learning.CompleteRedTeamProbe(probe.probeId); _world.Simulation.SetValue("redteam.completed." + probe.probeId, "true"); }
            else if (payload is AppealTestedDomainEvent) { Learning.MarkAppealTested(); _world.Simulation.SetValue("appeal.tested", "true"); }
            else if (payload is InterventionCommittedDomainEvent committed) { Learning.CommitIntervention(committed.interventionId); _world.Simulation.SetValue("intervention.selected", committed.interventionId); }
            else if (payload is RedressAssignedDomainEvent redress) { Learning.Accountability.Assign(AccountabilityRole.DecisionOwner, redress.decisionOwnerId); Learning.Accountability.Assign(AccountabilityRole.AppealContact, redress.appealContactId); Learning.SetAppealResponseDeadline(redress.responseDeadlineHours); _world.Simulation.SetValue("redress.owner", redress.decisionOwnerId); _world.Simulation.SetValue("redress.appealContact", redress.appealContactId); }
            else throw new InvalidOperationException("No projector for " + payload.GetType().Name + ".");
            // The event id is marked only after projection; a false return means the id was
            // already present and throws rather than silently double-applying.
            if (!_world.Simulation.MarkEventApplied(payload.eventId)) throw new InvalidOperationException("Duplicate event '" + payload.eventId + "'.");
        }

        /// <summary>
        /// Every rejection goes through here: it builds the result, keeps it in _lastRejection for
        /// Execute and logs an unaccepted evaluation with the code and message.
        /// </summary>
        private CommandResult Reject(PlayerCommand command, string code, string message)
        {
            var rejected = CommandResult.Reject(code, message);
            _lastRejection = rejected;
            // The location is read at rejection time and logged as text alongside the command's
            // identity.
            _telemetry.Log(new CommandEvaluationEvent { scenarioId = ScenarioId, commandId = command.CommandId, commandType = command.GetType().Name, actorId = command.ActorId, locationId = _world.Simulation.CurrentLocation.ToString(), accepted = false, rejectionCode = code, rejectionMessage = message });
            return rejected;
        }

        /// <summary>
        /// Lets validators write "return RejectEnvelope(...)"; the null it returns is the signal
        /// Execute uses to return _lastRejection.
        /// </summary>
        private DomainEventEnvelope RejectEnvelope(PlayerCommand command, string code, string message)
        {
            Reject(command, code, message);
            return null;
        }

        private void LogAccepted(PlayerCommand command)
        {
            // The same evaluation record as a rejection but with accepted set to true and no code
            // or message.
            _telemetry.Log(new CommandEvaluationEvent { scenarioId = ScenarioId, commandId = command.CommandId, commandType = command.GetType().Name, actorId = command.ActorId, locationId = _world.Simulation.CurrentLocation.ToString(), accepted = true });
        }

        /// <summary>
        /// Every field except location, correlation id and visibility is read from the payload
        /// fields that Envelope stamped.
        /// </summary>
        private void LogDomainEvent(DomainEventEnvelope envelope)
        {
            _telemetry.Log(new DomainEventRecord
            {
                scenarioId = envelope.payload.scenarioId,
                locationId = envelope.location.ToString(),
                domainEventId = envelope.payload.eventId,
                sourceCommandId = envelope.payload.sourceCommandId,
                domainEventType = envelope.payload.GetType().Name,
                actorId = envelope.payload.actorId,
                correlationId = envelope.correlationId,
                visibility = envelope.visibility.ToString()
            });
        }

        /// <summary>
        /// Linear ordinal scan, case-sensitive and culture-independent, used for all duplicate and
        /// membership checks on Learning's id collections.
        /// </summary>
        private static bool Contains(IReadOnlyCollection<string> values, string target)
        {
            foreach (var value in values) if (StringComparer.Ordinal.Equals(value, target)) return true;
            return false;
        }
    }
}
