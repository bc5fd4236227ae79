/*
 * Holds an agent's mutable runtime data, kept apart from the authored profile: emotion and its
 * intensity, current location, activity and animation name, dialogue progress and remembered
 * events. Range01Attribute is a field marker with no members, so nothing in it enforces a 0..1
 * range.
 */
using System;
using System.Collections.Generic;
using Sytedex.Core;

namespace Sytedex.Agents
{
    [Serializable]
    public sealed class AgentState
    {
        /// <summary>
        /// AgentRegistry keys the pair by the profile's agentId and never compares it with this
        /// value.
        /// </summary>
        public string agentId;

        public EmotionalState emotion;
        [Range01] public float emotionIntensity = 0.3f;

        public SchoolLocationId currentLocation;
        public AgentActivity activity = AgentActivity.Idle;
        public string animationState = "Idle";

        public AgentDialogueContext dialogue = new AgentDialogueContext();
        public AgentMemory memory = new AgentMemory();
    }

    [Serializable]
    public sealed class AgentDialogueContext
    {
        public bool inDialogue;
        public string activeDialogueScriptId;
        public string currentNodeId;
        /// <summary>
        /// Nothing in this class clears the list when activeDialogueScriptId changes.
        /// </summary>
        public List<string> visitedNodeIds = new List<string>();
    }

    [Serializable]
    public sealed class AgentMemory
    {
        public const int MaxEntries = 64;
        public List<MemoryEntry> entries = new List<MemoryEntry>();

        [Serializable]
        public struct MemoryEntry
        {
            public string text;
            public string sourceEventId;
            public double sessionSeconds;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class Range01Attribute : Attribute
    {
    }
}
