/*
 * Defines an appeal policy asset, created from the editor menu, that an AI system definition
 * references. It records whether an affected person may appeal, free-text eligibility, and whether
 * temporary protection and an explanation apply.
 */
using UnityEngine;

namespace Sytedex.AISystems
{
    [CreateAssetMenu(menuName = "Sytedex/AI Ethics/Appeal Policy", fileName = "APPEAL_")]
    public sealed class AppealPolicyDefinition : ScriptableObject
    {
        [SerializeField] string policyId;
        /// <summary>
        /// These three flags default to true, so a new asset grants all three until changed.
        /// </summary>
        [SerializeField] bool availableToAffectedPerson = true;
        [TextArea]
        [SerializeField] string eligibility;
        [SerializeField] bool temporaryProtectionAvailable = true;
        [SerializeField] bool explanationRequired = true;

        public string PolicyId => policyId;
        public bool AvailableToAffectedPerson => availableToAffectedPerson;
        public string Eligibility => eligibility;
        public bool TemporaryProtectionAvailable => temporaryProtectionAvailable;
        public bool ExplanationRequired => explanationRequired;
    }
}
