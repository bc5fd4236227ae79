using System;
using System.Collections.Generic;
using UnityEngine;

namespace Sytedex.Social
{
    /// <summary>
    /// Designer-facing ScriptableObject deciding whether a belief passes from speaker to listener.
    /// <para/>The bond (relationship closeness) and the proposition (whether this kind of belief
    /// may travel at all) gate the transfer; <c>distortionPerHop</c> accumulates across a chain of hops.
    /// </summary>
    [CreateAssetMenu(menuName = "Sytedex/Propagation Rule", fileName = "PropagationRule")]
    public sealed class PropagationRule : ScriptableObject
    {
        public string propositionId;

        [Range(0, 1)] public float minCloseness = 0.3f;
        [Range(0, 1), Tooltip("Distortion added per secondhand hop.")] public float distortionPerHop = 0.15f;
        [Tooltip("Agent ids that never pass this on (e.g. counselor bound by confidentiality).")]
        public List<string> excludedSpeakers = new List<string>();

        /// <summary>Returns the holding the listener gains, or null if this rule does not transfer it.</summary>
        public BeliefHolding TryTransfer(string speakerId, BeliefHolding speakerHolding, RelationshipEdge speakerToListener, double sessionSeconds)
        {
            if (speakerHolding == null) return null;
            if (speakerHolding.propositionId != propositionId) return null;
            if (excludedSpeakers.Contains(speakerId)) return null;
            if (speakerToListener == null || speakerToListener.closeness < minCloseness) return null;

            return new BeliefHolding
            {
                propositionId = propositionId,
                distortion = Math.Clamp(speakerHolding.distortion + distortionPerHop, 0f, 1f),
                learnedFrom = speakerId,
                learnedAtSessionSeconds = sessionSeconds,
                certainty = Math.Clamp(speakerHolding.certainty * (1f - distortionPerHop), 0f, 1f),
            };
        }
    }
}
