/*
 * Defines an oversight policy asset, created from the editor menu, that an AI system definition
 * references. It holds a purpose text, flags for player override and required rationale, and a
 * list of use conditions stored inline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.AISystems
{
    [CreateAssetMenu(menuName = "Sytedex/AI Ethics/Oversight Policy", fileName = "OVERSIGHT_")]
    public sealed class OversightPolicyDefinition : ScriptableObject
    {
        [SerializeField] string policyId;

        [TextArea]
        [SerializeField] string purpose;

        /// <summary>
        /// Both flags start true on a new asset.
        /// </summary>
        [SerializeField] bool playerMayOverride = true;
        [SerializeField] bool rationaleRequired = true;

        /// <summary>
        /// Each entry is an AIUseCondition serialized inside this asset; the list starts empty, not
        /// null.
        /// </summary>
        [SerializeField] List<AIUseCondition> useConditions = new();

        public string PolicyId => policyId;
        public string Purpose => purpose;
        public bool PlayerMayOverride => playerMayOverride;
        public bool RationaleRequired => rationaleRequired;
        public IReadOnlyList<AIUseCondition> UseConditions => useConditions;
    }
}
