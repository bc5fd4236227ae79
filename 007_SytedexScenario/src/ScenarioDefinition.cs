/*
 * Holds the authoring data for one scenario as a Unity asset that the editor's Create menu can
 * make. The asset lists agents, phases, evidence, decision points, consequence rules, dialogue
 * scripts and belief seeds. The nested Serializable classes describe phases, decision points and
 * their options, and Unity saves them inline within the asset.
 */
using System;
using System.Collections.Generic;
using Sytedex.Ethics;
using Sytedex.Dialogue;
using UnityEngine;

namespace Sytedex.Scenario
{
    [CreateAssetMenu(menuName = "Sytedex/Scenario Definition", fileName = "ScenarioDefinition")]
    public sealed class ScenarioDefinition : ScriptableObject
    {
        public string scenarioId;
        public string title;
        [TextArea] public string synopsis;
        [Tooltip("Decision id that completes the scenario when committed.")]
        public string completionDecisionId;
        /// <summary>
        /// Every list starts empty rather than null, so a newly created asset can be iterated
        /// before anything is filled in.
        /// </summary>
        public List<string> stakeholderAgentIds = new List<string>();
        public List<ScenarioPhaseDef> phases = new List<ScenarioPhaseDef>();
        public List<EthicalEvidence> availableEvidence = new List<EthicalEvidence>();
        public List<DecisionPointDef> decisionPoints = new List<DecisionPointDef>();
        public List<ConsequenceRule> consequenceRules = new List<ConsequenceRule>();
        public List<DialogueScriptAsset> dialogueScripts = new List<DialogueScriptAsset>();
        [Tooltip("Proposition ids seeded into agents' belief stores at init (agentId:propositionId).")]
        public List<string> initialBeliefSeeds = new List<string>();
    }

    [Serializable]
    public sealed class ScenarioPhaseDef
    {
        public string phaseId;
        public string objectiveText;
        [Tooltip("Optional: seconds after phase start when a timed event fires (0 = none).")]
        public double timedEventSeconds;
        public string timedEventId = "";
    }

    [Serializable]
    public sealed class DecisionPointDef
    {
        public string decisionPointId;
        public string prompt;
        public List<DecisionOptionDef> options = new List<DecisionOptionDef>();
        [Tooltip("If true, the UI collects a stated rationale + confidence before committing.")]
        public bool collectRationale = true;
    }

    [Serializable]
    public sealed class DecisionOptionDef
    {
        public string decisionId;
        public string label;
        /// <summary>
        /// The ethics dimensions tagged on this option; an option may have none.
        /// </summary>
        public List<EthicsDimension> dimensions = new List<EthicsDimension>();
    }
}
