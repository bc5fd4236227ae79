using Sytedex.Telemetry;
using UnityEngine;

namespace Sytedex.App
{
    public sealed partial class SmallvilleSocialDirector : MonoBehaviour
    {
        /// <summary>Logs what an agent starts doing and why, e.g. "walking" from "route-2".</summary>
        private void LogActivity(RoamingAgent agent, string activity, string source)
        {
            _telemetry?.Log(new AgentStateEvent
            {
                scenarioId = CoolRankVerticalSliceController.ScenarioId,
                agentId = agent.Id,
                field = "activity",
                oldValue = string.Empty,
                newValue = activity,
                sourceId = source
            });
        }

        /// <summary>
        /// Logs one spoken line between two agents. The field names the listener the way the
        /// bootstrap names relationship edges, and the source is the line's provenance (provider
        /// id, authored intent or fallback).
        /// </summary>
        private void LogDialogue(RoamingAgent speaker, RoamingAgent listener, string text, string provenance)
        {
            _telemetry?.Log(new AgentStateEvent
            {
                scenarioId = CoolRankVerticalSliceController.ScenarioId,
                agentId = speaker.Id,
                field = "dialogue->" + listener.Id,
                oldValue = string.Empty,
                newValue = text,
                sourceId = provenance
            });
        }
    }
}
