/*
 * Two parts of the vertical-slice controller. One asks a dialogue service for the ombudsperson's
 * spoken challenge to a structured argument. The other rebuilds a whole session from a saved
 * checkpoint. The challenge cancels any earlier request, waits out a paused game, and drops its
 * result if the argument has been replaced. On any failure it writes an authored-fallback trace
 * entry. The restore coroutine replays saved commands on a fresh world, then restores telemetry,
 * memory, beliefs, social edges, presentation, deadline, door locks, actor schedules and player
 * view. When launched with a verification flag it writes a restore report and screenshot and
 * quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        private async Task RunArgumentChallengeAsync(StructuredArgument argument)
        {
            // Sent as the authored baseline for the model and spoken in place of an empty or
            // whitespace response.
            const string authoredChallenge = "Your plan may protect this resident, but what evidence shows the review trigger will not reproduce the same burden for other groups? Name the uncertainty that would stop deployment.";
            if (argument is null || _dialogue is null)
                return;
            // Only one challenge is in flight at a time: the previous token source is cancelled
            // and disposed before a new one is made.
            _argumentCancellation?.Cancel();
            _argumentCancellation?.Dispose();
            _argumentCancellation = new CancellationTokenSource();
            var cancellation = _argumentCancellation.Token;
            try
            {
                var request = new DialogueRequest
                {
                    agentId = "city-ombudsperson",
                    characterProfileSummary = StakeholderProfile("city-ombudsperson"),
                    currentEmotion = "constructively-skeptical",
                    currentLocation = "deliberation-chamber",
                    scenarioId = ScenarioId,
                    playerUtterance = "Challenge this claim: " + argument.Claim + ". Warrant: " + argument.Warrant + ". Uncertainty: " + argument.Uncertainty,
                    authoredBaseline = authoredChallenge,
                    maxResponseSentences = 2
                };
                // The argument's evidence ids become the ombudsperson's known evidence, so the
                // reply is grounded in what the player cited.
                foreach (var evidenceId in argument.EvidenceIds)
                    request.knownEvidence.Add(evidenceId);

                var response = await _dialogue.GenerateResponseAsync(request, cancellation);
                // While the game is paused with timeScale zero the result is held, yielding each
                // frame but still honouring cancellation.
                while (Time.timeScale == 0f)
                {
                    cancellation.ThrowIfCancellationRequested();
                    await Task.Yield();
                }
                cancellation.ThrowIfCancellationRequested();
                // The result is discarded if the controller was destroyed while awaiting, or if
                // the learning state now holds a different argument object than the one
                // challenged.
                if (this == null || !ReferenceEquals(argument, _commands.Learning.StructuredArgument))
                    return;

                var spoken = string.IsNullOrWhiteSpace(response?.spokenText) ? authoredChallenge : response.spokenText;
                AppendDialogueHistory("city-ombudsperson", $"OMBUDSPERSON CHALLENGE: {spoken}");
                // Provider, model and request ids come from the response, with "local" and empty
                // strings when the response omits them.
                _reasoningTrace?.Record(CurrentPhase.ToString(), "agent-argument-challenge", "city-ombudsperson", "player", "generated-dialogue", spoken, "", "", "", 0f,
                    response?.providerId ?? "local", response?.modelId ?? string.Empty, response?.requestId ?? string.Empty, 0L,
                    argument.EvidenceIds, VerifiedPerspectiveIds(), null, "", 0, "observed", "", null, null);
                _discoveryToastTitle = "OMBUDSPERSON CHALLENGE";
                _discoveryToastBody = "What evidence shows the review trigger will not reproduce the same burden for other groups?";
                // The toast shows for 8 seconds of unscaled time.
                _discoveryToastUntil = Time.unscaledTime + 8f;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception failure)
            {
                // Failures that arrive after cancellation or destruction are ignored. Other
                // failures only log a warning and record the authored fallback in the trace; no
                // dialogue line or toast is added.
                if (cancellation.IsCancellationRequested || this == null)
                    return;
                Debug.LogWarning("[Sytedex] Argument challenge fell back to authored prompt: " + failure.GetType().Name);
                _reasoningTrace?.Record(CurrentPhase.ToString(), "agent-argument-challenge", "city-ombudsperson", "player", "authored-fallback", authoredChallenge, "", "", "", 0f,
                    "", "", "", 0L, argument.EvidenceIds, VerifiedPerspectiveIds(), null, "", 0, "observed", "", null, null);
            }
        }

        private IEnumerator RestorePendingCheckpoint()
        {
            // Takes the pending checkpoint and clears the field first, so each saved checkpoint is
            // applied once.
            var checkpoint = _pendingCheckpoint;
            _pendingCheckpoint = null;
            if (checkpoint is null)
                yield break;
            _checkpointRestoring = true;
            var director = UnityEngine.Object.FindFirstObjectByType<SmallvilleSocialDirector>();
            // Waits frame by frame until the social director, if present, is initialised, because
            // actor schedules are restored into it later.
            while (director != null && !director.IsInitialized)
                yield return null;

            // The checkpoint is checked against this scenario before any live state is replaced.
            SessionCheckpointStore.Validate(checkpoint, ScenarioId);
            _clock.RestoreElapsed(checkpoint.elapsed);
            UnityEngine.Object.FindFirstObjectByType<SytedexBootstrap>()?.RestoreCheckpointClock(checkpoint.elapsed);
            // Scenario state is rebuilt by replay: a new world from the saved seed, then each
            // stored command decoded and executed in saved order.
            _commands = new ScenarioCommandProcessor(new WorldState(checkpoint.seed), _telemetry, ScenarioId, checkpoint.scaffold);
            foreach (var command in checkpoint.commands)
                _commands.Execute(SessionCheckpointStore.Decode(command));
            _telemetry.ImportHistory(checkpoint.events.Select(SessionCheckpointStore.DecodeEvent));
            // The trace recorder continues from the saved trace id and sequence instead of
            // starting fresh.
            _reasoningTrace = new ReasoningTraceRecorder(_telemetry, ScenarioId, checkpoint.traceId, checkpoint.traceSequence);
            _episodeMemory.RestoreInPlace(checkpoint.memory, ScenarioId);
            // Live beliefs and social-graph data are cleared before the saved ones are granted, so
            // nothing from the current session mixes in.
            _beliefs.ClearForCheckpointRestore();
            foreach (var actor in checkpoint.actors)
            {
                foreach (var belief in actor.beliefs)
                    _beliefs.Grant(actor.id, belief);
            }
            _socialGraph?.ClearForCheckpointRestore();
            if (_socialGraph != null)
            {
                foreach (var stored in checkpoint.edges)
                {
                    // Copies the stored trust, closeness and stance onto the edge EdgeOf returns
                    // for each saved pair.
                    var edge = _socialGraph.EdgeOf(stored.from, stored.to);
                    edge.trust = stored.trust;
                    edge.closeness = stored.closeness;
                    edge.stance = stored.stance;
                }
            }
            RestoreCheckpointPresentation(checkpoint.presentation);
            // The service-window deadline is started and completed only if the checkpoint records
            // those steps, using the saved times.
            if (checkpoint.deadlineStarted)
                _serviceWindow.Start(checkpoint.deadlineStart);
            if (checkpoint.deadlineCompleted)
                _serviceWindow.Complete(checkpoint.deadlineEnd);
            // Every door lock is recomputed from restored progress rather than saved directly;
            // each door opens once the step before it is done.
            _briefingDoor?.SetLocked(!HasCompletedPreCommitment);
            SetInvestigationRoomsLocked(CurrentPhase < ScenarioPhase.Investigation);
            _redTeamDoor?.SetLocked(!HasCompletedTransparencyAudit);
            _perspectiveForumDoor?.SetLocked(!HasCompletedInvestigationGates);
            _deliberationDoor?.SetLocked(!HasVerifiedContrastingPerspectives);
            _interventionDoor?.SetLocked(!HasSubmittedDeliberationRationale);
            _consequenceDoor?.SetLocked(string.IsNullOrEmpty(_commands.Learning.InterventionId));
            _accountabilityDoor?.SetLocked(!HasPostConsequenceRevision);
            _debriefDoor?.SetLocked(!HasTestedAppeal);
            foreach (var actor in checkpoint.actors.Where(actor => actor.id != "player"))
                director?.RestoreCheckpointSchedule(actor);
            // Single requires exactly one actor with id "player" in the checkpoint and throws
            // otherwise.
            var player = checkpoint.actors.Single(actor => actor.id == "player");
            UnityEngine.Object.FindFirstObjectByType<DesktopThirdPersonController>()?.SetVisualQaView(new Vector3(player.x, player.y, player.z), player.yaw, 8f);
            _adaptiveDebrief = null;
            ShowCurrentPhase();
            // Evidence reader fields are read from the saved presentation after ShowCurrentPhase,
            // and the body and choice text are written last when the phase is Investigation with
            // evidence open.
            _activeEvidenceId = ((JToken)checkpoint.presentation).Value<string>("_activeEvidenceId");
            _activeEvidenceLabel = ((JToken)checkpoint.presentation).Value<string>("_activeEvidenceLabel");
            if (CurrentPhase == ScenarioPhase.Investigation && !string.IsNullOrEmpty(_activeEvidenceId))
            {
                bodyText.text = EvidenceNotebookEntry(_activeEvidenceId);
                choiceText.text = HasMetInvestigationMinimum
                    ? "INSPECTED: " + _activeEvidenceLabel + "\nEvidence threshold met. Complete Transparency and Red Team gates."
                    : "INSPECTED: " + _activeEvidenceLabel + "\nFind evidence in the other investigation room.";
                SetObjective(InvestigationObjective());
            }
            // The next automatic checkpoint is scheduled 30 seconds after the restore.
            _nextCheckpointAt = Now + 30.0;
            _checkpointRestoring = false;
            _reasoningTrace.Record(CurrentPhase.ToString(), "checkpoint-resumed", "player", "session", "system",
                "Resumed a validated local checkpoint; active conversations restart at a stable boundary.", "", "", "", 0f,
                "", "", "", 0L, null, null, null, "", 0, "observed", "", null, null);
            Debug.Log("[Sytedex][Checkpoint] RESTORED phase=" + CurrentPhase + " commands=" + checkpoint.commands.Count);
            // Without the -sytedex-checkpoint-read flag a restore ends here; the rest is a
            // verification run that writes a report and screenshot and then quits.
            if (!HasCommandLineArgument("-sytedex-checkpoint-read"))
                yield break;

            var presentation = CaptureCheckpointPresentation();
            // The check recaptures presentation and memory observations and compares them
            // structurally with the saved ones.
            var presentationMatches = JToken.DeepEquals(checkpoint.presentation, presentation);
            var memoryMatches = JToken.DeepEquals(JArray.FromObject(checkpoint.memory.observations), JArray.FromObject(_episodeMemory.Capture(ScenarioId).observations));
            // The reader counts as active when no evidence was open or when the body text equals
            // that evidence's notebook entry.
            var readerActive = string.IsNullOrEmpty(_activeEvidenceId) || bodyText.text == EvidenceNotebookEntry(_activeEvidenceId);
            var restoreReport = new
            {
                passed = presentationMatches && memoryMatches && readerActive,
                phase = CurrentPhase.ToString(),
                commandCount = _commands.AcceptedCommands.Count,
                presentationMatches,
                memoryMatches,
                readerActive,
                inspectedEvidence = _commands.Learning.InspectedEvidenceIds.Count,
                transparencyChecks = TransparencyCheckCount,
                redTeamProbes = RedTeamProbeCount,
                debriefSubmitted = HasSubmittedDebriefReflection,
                deadlineElapsedSeconds = _serviceWindow.Evaluate(Now).ElapsedSeconds,
                traceEntries = _reasoningTrace.Count
            };
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "checkpoint-restore-report.json"),
                JsonConvert.SerializeObject(restoreReport, Formatting.Indented));
            // Waits for the end of the frame so the screenshot shows the fully restored view, then
            // allows a second for the capture to be written.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath, "checkpoint-restored.png"));
            yield return new WaitForSecondsRealtime(1f);
            // Exit code 0 means every check passed; 2 means at least one failed.
            Application.Quit(restoreReport.passed ? 0 : 2);
        }
    }
}
