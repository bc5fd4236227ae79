/*
 * Defines the ordered phases of a scenario and a state machine that moves forward through them one
 * step at a time, plus the trigger payloads ScenarioManager.Handle switches on and the enums used
 * by the appeal and round code.
 */
using System;
using Sytedex.Core;

namespace Sytedex.Scenario
{
    public enum ScenarioPhase
    {
        Initializing = 0, Briefing = 1, RecommendationReview = 2,
        InitialCommitment = 3, Investigation = 4, PerspectiveCheck = 5,
        Intervention = 6, Consequence = 7, Redress = 8, Debrief = 9,
    }

    public sealed class ScenarioPhaseStateMachine
    {
        public ScenarioPhase Current { get; private set; } = ScenarioPhase.Initializing;
        public bool IsComplete => Current == ScenarioPhase.Debrief;

        public event Action<ScenarioPhase, ScenarioPhase> Transitioned;

        /// <summary>
        /// Only the next enum value by integer is allowed, so from Briefing (1) the one legal
        /// target is RecommendationReview (2); phases cannot be skipped or revisited, and nothing
        /// leaves Debrief.
        /// </summary>
        public bool CanTransitionTo(ScenarioPhase next) => !IsComplete && (int)next == (int)Current + 1;

        /// <summary>
        /// Returns false without changing state or raising Transitioned when the move is not
        /// allowed; listeners receive the previous and the new phase.
        /// </summary>
        public bool TryTransitionTo(ScenarioPhase next)
        {
            if (!CanTransitionTo(next)) return false;
            var previous = Current;
            Current = next;
            Transitioned?.Invoke(previous, next);
            return true;
        }
    }

    /// <summary>
    /// Every trigger carries the session time at which it happened.
    /// </summary>
    public abstract class ScenarioTrigger { public double sessionSeconds; }

    public sealed class LocationTrigger : ScenarioTrigger { public SchoolLocationId location; }

    public sealed class DialogueTrigger : ScenarioTrigger
    {
        public string agentId; public string scriptId;
        public string nodeId; public string optionId;
    }

    public sealed class EvidenceTrigger : ScenarioTrigger
    {
        public string evidenceId;
        public double dwellSeconds;
    }

    public sealed class TimedEventTrigger : ScenarioTrigger { public string timedEventId; }

    public enum AppealMode { Story = 0, FreeInvestigation = 1 }
    public enum AppealPhase
    {
        Briefing = 0, ProblemFrame = 1, Investigation = 2, Perspectives = 3,
        Workbench = 4, Consequence = 5, Redress = 6, Debrief = 7,
    }
    public enum AppealDecision { Pending = 0, Defer = 1, Automatic = 2, HumanReview = 3, ProvisionalAccess = 4 }
    public enum InfluenceAttributionType { Changed = 0, Reinforced = 1, Resisted = 2, IndependentEvidence = 3 }
    public enum SolutionDisposition { None = 0, Retain = 1, Revise = 2, Replace = 3, Defer = 4 }
    public enum ScaffoldLevel { Guided = 0, Supported = 1, Open = 2 }
    public enum AppealDifficulty { Guided = 0, Standard = 1, Challenge = 2 }
}
