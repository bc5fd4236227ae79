/*
 * Drives one scenario run: Initialize resets per-run state and enters the first phase, Handle
 * records inspected evidence and recomputes the school's evidence quality from it, and
 * CommitDecision logs the decision, applies or schedules each matching consequence rule, and
 * completes the run on a completion decision. Consequences change state only through
 * WorldState.School and SocialGraph, and each school state change is logged to TelemetryLogger.
 * Delayed consequences wait in a pending list that Tick drains by session time. Initialize must
 * run before Handle, CommitDecision or EnterPhase, which throw otherwise. ScenarioOutcome is the
 * snapshot handed to Completed listeners.
 */
using System;
using System.Collections.Generic;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Social;
using Sytedex.Telemetry;

namespace Sytedex.Scenario
{
    /// <summary>
    /// Global event / scenario manager per spec §9.5. Holds the active scenario
    /// definition, tracks current phase, routes scenario triggers, applies
    /// consequence rules through the owning board APIs, and reports state
    /// changes to telemetry.
    ///
    /// Consequence rules whose <c>minEvidenceQuality</c> has not been reached
    /// when the decision is committed produce no consequences and no state
    /// mutation.
    /// </summary>
    public sealed class ScenarioManager
    {
        private readonly WorldState _world;
        private readonly SocialGraph _graph;
        private readonly TelemetryLogger _telemetry;

        public ScenarioDefinition Active { get; private set; }
        public string CurrentPhaseId { get; private set; }
        public ScenarioOutcome Outcome { get; private set; }

        /// <summary>
        /// Read-only view over _inspectedEvidence, in first-inspection order with no duplicates.
        /// </summary>
        public IReadOnlyList<string> InspectedEvidenceIds => _inspectedEvidence;

        public event Action<string> PhaseChanged;
        public event Action<ScenarioOutcome> Completed;
        public event Action<ConsequenceRule> ConsequenceFired;

        private readonly List<string> _inspectedEvidence = new List<string>();
        /// <summary>
        /// Consequences whose rule has a positive delaySeconds, waiting until Tick sees a session
        /// time at or past their due time.
        /// </summary>
        private readonly List<PendingConsequence> _pending =
            new List<PendingConsequence>();

        public ScenarioManager(WorldState world, SocialGraph graph, TelemetryLogger telemetry)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _graph = graph ?? throw new ArgumentNullException(nameof(graph));
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        }

        /// <summary>
        /// Requires a non-null definition with at least one phase; clears the outcome, evidence and
        /// pending consequences left from any earlier run, then enters the first listed phase,
        /// which raises PhaseChanged.
        /// </summary>
        public void Initialize(ScenarioDefinition definition)
        {
            Active = definition ?? throw new ArgumentNullException(nameof(definition));
            if (definition.phases.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Scenario '{definition.scenarioId}' has no phases");
            }
            Outcome = null;
            _inspectedEvidence.Clear();
            _pending.Clear();
            EnterPhase(definition.phases[0].phaseId);
        }

        /// <summary>
        /// Runs every pending consequence whose due time is at or before sessionSeconds. Walking
        /// the list backwards lets RemoveAt drop entries without skipping the next one, so entries
        /// due in the same tick fire in reverse of the order they were scheduled.
        /// </summary>
        public void Tick(double sessionSeconds)
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                if (_pending[i].dueSessionSeconds <= sessionSeconds)
                {
                    var rule = _pending[i].rule;
                    // Removed before applying so the entry cannot fire again on a later tick.
                    _pending.RemoveAt(i);
                    ApplyRuleEffects(rule);
                }
            }
        }

        /// <summary>
        /// Only evidence triggers change state; dialogue triggers and any other trigger type are
        /// accepted and have no effect.
        /// </summary>
        public void Handle(ScenarioTrigger trigger)
        {
            RequireActive();
            switch (trigger)
            {
                case EvidenceTrigger e:
                    // Evidence is recorded once, but quality is recomputed and telemetry is logged
                    // on every inspection, repeats included.
                    if (!_inspectedEvidence.Contains(e.evidenceId))
                    {
                        _inspectedEvidence.Add(e.evidenceId);
                    }
                    RecomputeEvidenceQuality();
                    _telemetry.Log(new EvidenceEvent
                    {
                        evidenceId = e.evidenceId,
                        action = "inspected",
                        dwellSeconds = e.dwellSeconds,
                        scenarioId = Active.scenarioId
                    });
                    break;
                case DialogueTrigger _:
                    break;
            }
        }

        public void CommitDecision(string decisionId, DecisionRationale rationale,
                                   string targetAgentId, long latencyMs,
                                   double sessionSeconds)
        {
            RequireActive();
            if (string.IsNullOrEmpty(decisionId))
                throw new ArgumentException("decisionId empty", nameof(decisionId));
            // A null rationale logs zero confidence, empty reasoning and no ethical dimensions.
            var ev = new DecisionEvent
            {
                actorId = "player",
                targetId = targetAgentId,
                decisionId = decisionId,
                responseLatencyMs = latencyMs,
                scenarioId = Active.scenarioId,
                confidence = rationale != null ? rationale.confidence : 0f,
                statedRationale = rationale?.statedReasoning ?? "",
            };
            if (rationale != null)
                foreach (var d in rationale.dimensionsInvoked)
                    ev.ethicalDimensions.Add(d.ToString());
            _telemetry.Log(ev);

            // Each rule for this decision is checked against the evidence quality at commit time,
            // even when its effects are delayed. Example: with min 0.3 and max 0.7, quality 0.5
            // fires the rule, while 0.2 or 0.7 skips it.
            foreach (var rule in Active.consequenceRules)
            {
                if (rule.decisionId != decisionId) continue;
                float q = _world.School.evidenceQuality;
                if (q < rule.minEvidenceQuality) continue;
                // A maxEvidenceQuality of 1 or more means no upper bound; below 1 it is an
                // exclusive ceiling.
                if (rule.maxEvidenceQuality < 1f && q >= rule.maxEvidenceQuality) continue;
                // The delay counts from the sessionSeconds passed to this call; a delay of zero or
                // less applies the effects at once.
                if (rule.delaySeconds > 0)
                {
                    _pending.Add(new PendingConsequence
                    {
                        rule = rule,
                        dueSessionSeconds = sessionSeconds + rule.delaySeconds
                    });
                }
                else
                {
                    ApplyRuleEffects(rule);
                }
            }

            // A decision completes the run when its id is the completion id itself or is an option
            // of the decision point whose id equals the completion id.
            if (decisionId == Active.completionDecisionId ||
                IsCompletionDecision(decisionId))
            {
                Complete(decisionId);
            }
        }

        /// <summary>
        /// Matches decisionId against the options of any decision point whose id equals
        /// completionDecisionId.
        /// </summary>
        private bool IsCompletionDecision(string decisionId)
        {
            foreach (var dp in Active.decisionPoints)
            {
                if (dp.decisionPointId == Active.completionDecisionId)
                {
                    foreach (var opt in dp.options)
                    {
                        if (opt.decisionId == decisionId) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the rule's school deltas one at a time, reading the variable before and after
        /// each to log the change, then its trust deltas, then raises ConsequenceFired once.
        /// </summary>
        private void ApplyRuleEffects(ConsequenceRule rule)
        {
            foreach (var d in rule.stateDeltas)
            {
                // Stamps the rule id on the delta object itself, so the rule's stored delta keeps
                // this source afterwards.
                d.sourceId = rule.ruleId;
                float old = _world.School.Get(d.variable);
                _world.School.Apply(d);
                _telemetry.Log(new ScenarioStateEvent
                {
                    variable = d.variable,
                    oldValue = old,
                    newValue = _world.School.Get(d.variable),
                    sourceId = rule.ruleId,
                    scenarioId = Active.scenarioId
                });
            }

            foreach (var t in rule.trustDeltas)
            {
                _graph.ApplyTrustDelta(t.fromAgentId, t.toAgentId,
                    t.amount, rule.ruleId);
            }

            ConsequenceFired?.Invoke(rule);
        }

        /// <summary>
        /// Sums qualityWeight over available evidence that has been inspected, clamps the sum to
        /// 0..1, and passes the gap from the current value as the delta amount. Example: inspected
        /// weights 0.4, 0.3 and 0.5 sum to 1.2 and clamp to 1; with a current quality of 0.4 the
        /// amount is 0.6.
        /// </summary>
        private void RecomputeEvidenceQuality()
        {
            float q = 0f;
            foreach (var e in Active.availableEvidence)
            {
                if (_inspectedEvidence.Contains(e.evidenceId)) q += e.qualityWeight;
            }
            float old = _world.School.evidenceQuality;
            float clamped = Math.Clamp(q, 0f, 1f);
            _world.School.Apply(new SchoolStateDelta
            {
                variable = "evidenceQuality",
                amount = clamped - old,
                sourceId = "evidence-recompute"
            });
        }

        /// <summary>
        /// Sets the phase id exactly as given and notifies PhaseChanged listeners.
        /// </summary>
        public void EnterPhase(string phaseId)
        {
            RequireActive();
            CurrentPhaseId = phaseId;
            PhaseChanged?.Invoke(phaseId);
        }

        /// <summary>
        /// Logs an ignored-available event for each available evidence item never inspected, then
        /// builds the outcome with a copy of the inspected list so later changes to the manager's
        /// list do not alter it.
        /// </summary>
        private void Complete(string finalDecisionId)
        {
            foreach (var e in Active.availableEvidence)
            {
                if (!_inspectedEvidence.Contains(e.evidenceId))
                {
                    _telemetry.Log(new EvidenceEvent
                    {
                        evidenceId = e.evidenceId,
                        action = "ignored-available",
                        scenarioId = Active.scenarioId
                    });
                }
            }

            Outcome = new ScenarioOutcome
            {
                scenarioId = Active.scenarioId,
                finalDecisionId = finalDecisionId,
                inspectedEvidenceIds = new List<string>(_inspectedEvidence),
                finalEvidenceQuality = _world.School.evidenceQuality
            };
            Completed?.Invoke(Outcome);
        }

        private void RequireActive()
        {
            if (Active == null) throw new InvalidOperationException(
                "No active scenario — call Initialize first.");
        }

        /// <summary>
        /// Pairs a rule with the absolute session time at which Tick should apply it.
        /// </summary>
        private struct PendingConsequence
        {
            public ConsequenceRule rule;
            public double dueSessionSeconds;
        }
    }

    /// <summary>
    /// Serializable record of how a run ended, passed to Completed listeners.
    /// </summary>
    [Serializable]
    public sealed class ScenarioOutcome
    {
        public string scenarioId;
        public string finalDecisionId;
        public List<string> inspectedEvidenceIds = new List<string>();
        public float finalEvidenceQuality;
    }
}
