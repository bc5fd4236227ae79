/*
 * Defines an agent's authored data as a Unity asset: identity, role, background, an ethical
 * perspective of weighted dimensions, a schedule and start location, goals, beliefs and two lists
 * of proposition ids that bound what the agent knows. AgentRegistry keys each profile by its
 * agentId and pairs it with a runtime AgentState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Sytedex.Core;
using Sytedex.Ethics;

namespace Sytedex.Agents
{
    [CreateAssetMenu(menuName = "Sytedex/Agent Profile", fileName = "AgentProfile")]
    public sealed class AgentProfile : ScriptableObject
    {
        [Header("Identity")]
        public string agentId;
        public string displayName;
        public AgentRole role;

        [Header("Disposition")]
        [TextArea]
        public string background;

        public AgentEthicalPerspective ethicalPerspective;

        [Header("Routine")]
        public AgentSchedule schedule;
        public SchoolLocationId startLocation;

        public List<string> goals = new List<string>();
        public List<string> beliefs = new List<string>();

        [Header("Knowledge boundaries")]
        [Tooltip("Proposition ids this agent knows at scenario start.")]
        public List<string> initialKnowledge = new List<string>();
        [Tooltip("Proposition ids this agent must NEVER reveal or be treated as knowing (LLM guard).")]
        public List<string> prohibitedKnowledge = new List<string>();
    }

    [Serializable]
    public sealed class AgentEthicalPerspective
    {
        [TextArea]
        public string summary;

        [Tooltip("Dimension weights 0..1: how much this agent prioritizes each dimension.")]
        public List<DimensionWeight> weights = new List<DimensionWeight>();

        [Serializable]
        public struct DimensionWeight
        {
            public EthicsDimension dimension;
            /// <summary>
            /// Range only clamps the value in the Unity inspector, so values set from code can fall
            /// outside 0..1.
            /// </summary>
            [Range(0f, 1f)] public float weight;
        }
    }
}
