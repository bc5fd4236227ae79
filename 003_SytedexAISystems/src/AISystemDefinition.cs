/*
 * Defines an AI system as an asset created from the editor menu. It holds identity, purpose text,
 * id lists for inputs, outputs, limitations and prohibited uses, and links to separate oversight
 * and appeal policy assets. Data is kept in private serialized fields and read through getter
 * properties. AIUseCondition is a small serializable record that oversight policies store in a
 * list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.AISystems
{
    [CreateAssetMenu(menuName = "Sytedex/AI Ethics/AI System", fileName = "AI_")]
    public sealed class AISystemDefinition : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField] string systemId;
        [SerializeField] string displayName;

        [Header("Purpose")]
        [TextArea]
        [SerializeField] string intendedUse;

        [TextArea]
        [SerializeField] string deploymentContext;

        [Header("Inputs and Outputs")]
        [SerializeField] List<string> inputFeatureIds = new();
        [SerializeField] List<string> outputIds = new();

        [Header("Known Boundaries")]
        [SerializeField] List<string> limitationPropositionIds = new();
        [SerializeField] List<string> prohibitedUseIds = new();

        [Header("Human Oversight")]
        [SerializeField] OversightPolicyDefinition oversightPolicy;
        [SerializeField] AppealPolicyDefinition appealPolicy;

        public string SystemId => systemId;
        public string DisplayName => displayName;
        public string IntendedUse => intendedUse;
        public string DeploymentContext => deploymentContext;
        /// <summary>
        /// Each getter hands out the underlying list typed as IReadOnlyList, so readers see later
        /// edits to it.
        /// </summary>
        public IReadOnlyList<string> InputFeatureIds => inputFeatureIds;
        public IReadOnlyList<string> OutputIds => outputIds;
        public IReadOnlyList<string> LimitationPropositionIds => limitationPropositionIds;
        public IReadOnlyList<string> ProhibitedUseIds => prohibitedUseIds;
        public OversightPolicyDefinition OversightPolicy => oversightPolicy;
        public AppealPolicyDefinition AppealPolicy => appealPolicy;
    }

    /// <summary>
    /// Serializable lets Unity store each instance inline inside the owning list instead of as its
    /// own asset.
    /// </summary>
    [System.Serializable]
    public sealed class AIUseCondition
    {
        public string conditionId;
        public string description;
        public bool requiresHumanReview;
        public bool requiresDocumentation;
    }
}
