/*
 * Captures the session context attached to telemetry by reading live scene objects: the first
 * AppealQueueController's game and the first CoolRankVerticalSliceController. Without an appeal
 * game it reports Stage1Story, with 3 required records, 2 perspectives and zero capacity.
 */
using System;
using System.Linq;
using Sytedex.Telemetry;

namespace Sytedex.App
{
    internal static class EcdRuntimeContext
    {
        public static EcdContext Capture()
        {
            var appeal = UnityEngine.Object.FindFirstObjectByType<AppealQueueController>()?.Game;
            var coolRank = UnityEngine.Object.FindFirstObjectByType<CoolRankVerticalSliceController>();
            // Origin is diagnostic when any command-line argument contains one of the listed
            // substrings, matched case-sensitively; for example -qa-run counts.
            return new EcdContext
            {
                locale = SytedexLanguage.Code,
                buildVersion = UnityEngine.Application.version,
                origin = Environment.GetCommandLineArgs().Any(a =>
                    a.Contains("playtest") || a.Contains("-qa") ||
                    a.Contains("-sytedex-stage2-") || a.Contains("-sytedex-checkpoint-")) ? "diagnostic" : "player",
                mode = appeal == null ? "Stage1Story" : appeal.Mode.ToString(),
                difficulty = appeal?.Difficulty.ToString() ?? coolRank?.ActiveScaffold ?? "unknown",
                automaticGuidance = appeal?.Difficulty == Sytedex.Scenario.AppealDifficulty.Guided,
                capacity = appeal?.Capacity ?? 0,
                requiredRecords = appeal?.RequiredEvidence ?? 3,
                requiredPerspectives = appeal?.RequiredPerspectives ?? 2
            };
        }
    }
}
