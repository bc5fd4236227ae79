/*
 * Saves and restores a mid-mission session snapshot, and exposes the progress state that other
 * code reads from this controller. TrySaveCheckpoint gathers accepted commands, telemetry events,
 * episode memory, actor poses and beliefs, social-graph edges and a presentation JObject, then
 * hands them to SessionCheckpointStore.Save at CheckpointPath. TickCheckpoint retries that save
 * every 30 seconds of Now once pre-commitment is done. PrepareCheckpointLoad is static: it tries
 * the candidate files newest first and parks the first one that loads in the shared
 * _pendingCheckpoint. The active scene name picks the mission id, which in turn picks the save
 * path and headers, and decides whether HUD and conversation state come from this controller or
 * from AppealQueueController.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Sytedex.Agents;
using Sytedex.Core;
using Sytedex.Dialogue;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Sytedex.Social;
using Sytedex.Telemetry;
using Sytedex.Debrief;
using Sytedex.AIAdapters;

namespace Sytedex.App
{
    public sealed partial class CoolRankVerticalSliceController : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is held apart from any controller instance and can be filled by the static
        /// PrepareCheckpointLoad. It is null when nothing is pending, and it is reset to null
        /// whenever a load attempt fails.
        /// </summary>
        private static SessionCheckpoint _pendingCheckpoint;
        /// <summary>
        /// While true, TrySaveCheckpoint refuses to save and TickCheckpoint returns early, so a
        /// save cannot capture half-restored state.
        /// </summary>
        private bool _checkpointRestoring;
        /// <summary>
        /// Null means not yet computed; TickCheckpoint fills it once with ??= so the command line
        /// is scanned only on the first tick.
        /// </summary>
        private bool? _checkpointDiagnostics;
        /// <summary>
        /// The mission ids also name the save files, for example Saves/scenario.cool-rank.01.json,
        /// or DiagnosticSaves/scenario.cool-rank.01.investigation.json when the investigation
        /// argument is present.
        /// </summary>
        public const string DefaultScenarioId = "scenario.cool-rank.01";
        public const string Stage02ScenarioId = "scenario.appeal-queue.02";
        /// <summary>
        /// The path depends on the active scene through ScenarioId, so it changes when the scene
        /// changes. Any "-sytedex-checkpoint-" argument moves saves into DiagnosticSaves, and
        /// "-sytedex-checkpoint-investigation" also adds an ".investigation" suffix, so diagnostic
        /// runs never overwrite a normal save.
        /// </summary>
        public static string CheckpointPath => System.IO.Path.Combine(Application.persistentDataPath,
            System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(), a => a.StartsWith("-sytedex-checkpoint-", System.StringComparison.Ordinal))
                ? "DiagnosticSaves" : "Saves", ScenarioId + (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "-sytedex-checkpoint-investigation") ? ".investigation" : "") + ".json");
        /// <summary>
        /// A lone ".bak" file still counts as a checkpoint, because loading may recover from the
        /// backup when the main file is unusable. The files are those PrepareCheckpointLoad tries.
        /// </summary>
        public static bool HasCheckpoint => System.Linq.Enumerable.Any(CheckpointCandidates, c => System.IO.File.Exists(c.path) || System.IO.File.Exists(c.path + ".bak"));
        /// <summary>
        /// The files a load tries: a diagnostic run's own path, else both missions' normal saves.
        /// </summary>
        static System.Collections.Generic.IEnumerable<(string id, string path)> CheckpointCandidates =>
            System.Linq.Enumerable.Select(CheckpointPath.Contains("DiagnosticSaves") ? new[] { ScenarioId } : new[] { DefaultScenarioId, Stage02ScenarioId },
            id => (id, CheckpointPath.Contains("DiagnosticSaves") ? CheckpointPath : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(CheckpointPath), id + ".json")));
        /// <summary>
        /// Null when no checkpoint is pending; otherwise it is the scene name recorded at save
        /// time.
        /// </summary>
        public static string PendingCheckpointScene => _pendingCheckpoint?.scene;
        /// <summary>
        /// Throws if the JObject does not match CheckpointPresentation or breaks a size bound. It
        /// returns nothing, so a caller learns about a valid checkpoint only by the absence of an
        /// exception.
        /// </summary>
        public static void ValidateCheckpointPresentation(Newtonsoft.Json.Linq.JObject value)
        {
            // MissingMemberHandling.Error makes any JSON property without a matching member fail.
            // TypeNameHandling.None keeps type names embedded in the JSON from choosing which
            // types get created.
            var serializer = Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings
            {
                TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error
            });
            // A type mismatch or an unknown member throws a JsonException from here, before the
            // range checks below run.
            var p = value.ToObject<CheckpointPresentation>(serializer);
            // Bounds: history and summaries may hold at most 5 entries, each history list at most
            // 64 items, discoveries at most 128 and exposures at most 2048. The two sequences must
            // not be negative, and the comparison index must lie in 0..16 inclusive. For example,
            // an index of 17, or a history entry with 65 items, is rejected. Null collections and
            // null exposure items fail too, so RestoreCheckpointPresentation's loops and AddRange
            // receive non-null input.
            if (p == null || p.history == null || p.history.Count > 5 || p.summaries == null || p.summaries.Count > 5 ||
                p.discoveries == null || p.discoveries.Count > 128 || p.exposures == null || p.exposures.Count > 2048 ||
                p._commandSequence < 0 || p._memorySequence < 0 || p._comparisonCaseIndex < 0 || p._comparisonCaseIndex > 16 ||
                System.Linq.Enumerable.Any(p.history, x => x.Value == null || x.Value.Count > 64) ||
                System.Linq.Enumerable.Any(p.exposures, x => x == null))
            {
                // One message covers every failed rule, so the exact violated bound is not
                // reported.
                throw new System.ArgumentException("Invalid checkpoint presentation.");
            }
        }

        /// <summary>
        /// JObject.FromObject serializes immediately, so the result is a snapshot even though the
        /// history, summaries and exposures collections are passed in by reference. Discoveries are
        /// copied into a new list first. A new presentation field has to be added here, in
        /// RestoreCheckpointPresentation and in CheckpointPresentation to round-trip.
        /// </summary>
        Newtonsoft.Json.Linq.JObject CaptureCheckpointPresentation() => Newtonsoft.Json.Linq.JObject.FromObject(new CheckpointPresentation
        {
            _memorySequence = _memorySequence, _commandSequence = _commandSequence, _lastDialogue = _lastDialogue,
            _activeEvidenceId = _activeEvidenceId, _activeEvidenceLabel = _activeEvidenceLabel,
            _preparedStudentUtterance = _preparedStudentUtterance, _preparedUtteranceModality = _preparedUtteranceModality,
            _lastDialogueProviderId = _lastDialogueProviderId, _lastDialogueModelId = _lastDialogueModelId,
            _hudVisible = _hudVisible, _missionWindowVisible = _missionWindowVisible, _selectedDeliberationTension = _selectedDeliberationTension,
            _activeInterventionPreview = _activeInterventionPreview, _activeConsequenceCheckpoint = _activeConsequenceCheckpoint,
            _ownerSelected = _ownerSelected, _appealContactSelected = _appealContactSelected, _deadlineSelected = _deadlineSelected,
            _preCommitmentDimensionId = _preCommitmentDimensionId,
            _comparisonCaseIndex = _comparisonCaseIndex,
            _socialExposureSequence = _socialExposureSequence,
            _selectedSocialExposureIndex = _selectedSocialExposureIndex,
            _selectedInfluenceType = _selectedInfluenceType,
            _structuredArgumentTraceSequence = _structuredArgumentTraceSequence,
            _selectedDisposition = _selectedDisposition,
            _hasSubmittedDebriefReflection = _hasSubmittedDebriefReflection,
            _missionDetailsExpanded = _missionDetailsExpanded, _evidenceDetailsExpanded = _evidenceDetailsExpanded,
            _debriefTraceExpanded = _debriefTraceExpanded, _phaseEnteredAt = _phaseEnteredAt, _rejectedPerspectiveAttempts = _rejectedPerspectiveAttempts,
            _studentUtteranceDraft = _studentUtteranceDraft, _deliberationRationaleDraft = _deliberationRationaleDraft,
            _debriefReflectionDraft = _debriefReflectionDraft,
            _frameDecisionDraft = _frameDecisionDraft,
            _frameUnknownsDraft = _frameUnknownsDraft,
            _frameValueConflictDraft = _frameValueConflictDraft,
            _comparisonSimilarityDraft = _comparisonSimilarityDraft,
            _comparisonDifferenceDraft = _comparisonDifferenceDraft,
            _comparisonTransferDraft = _comparisonTransferDraft,
            _argumentClaimDraft = _argumentClaimDraft,
            _argumentWarrantDraft = _argumentWarrantDraft,
            _argumentCounterDraft = _argumentCounterDraft,
            _argumentUncertaintyDraft = _argumentUncertaintyDraft,
            _influenceRationaleDraft = _influenceRationaleDraft,
            _planServiceDraft = _planServiceDraft,
            _planReviewDraft = _planReviewDraft,
            _planAuditDraft = _planAuditDraft,
            _planOwnerDraft = _planOwnerDraft,
            _planAppealDraft = _planAppealDraft,
            _planDeadlineDraft = _planDeadlineDraft,
            _revisionRationaleDraft = _revisionRationaleDraft,
            HasCompletedPreCommitment = HasCompletedPreCommitment, HasReviewedBriefingTerminal = HasReviewedBriefingTerminal,
            HasConsultedOperationsDirector = HasConsultedOperationsDirector,
            history = _dialogueHistoryByAgent, summaries = _lastPerspectiveSummaryByAgent,
            discoveries = System.Linq.Enumerable.ToList(_discoveredIdeaIds), exposures = _socialExposures
        });
        /// <summary>
        /// Deserializes with default settings and does no range checks of its own, then copies
        /// every field back in the order CaptureCheckpointPresentation wrote them. Collections are
        /// refilled with Clear and Add rather than reassigned, so the same collection instances
        /// stay in the fields.
        /// </summary>
        void RestoreCheckpointPresentation(Newtonsoft.Json.Linq.JObject value)
        {
            var p = value.ToObject<CheckpointPresentation>();
            _memorySequence = p._memorySequence; _commandSequence = p._commandSequence; _lastDialogue = p._lastDialogue;
            _activeEvidenceId = p._activeEvidenceId; _activeEvidenceLabel = p._activeEvidenceLabel;
            _preparedStudentUtterance = p._preparedStudentUtterance; _preparedUtteranceModality = p._preparedUtteranceModality;
            _lastDialogueProviderId = p._lastDialogueProviderId; _lastDialogueModelId = p._lastDialogueModelId;
            _hudVisible = p._hudVisible; _missionWindowVisible = p._missionWindowVisible; _selectedDeliberationTension = p._selectedDeliberationTension;
            _activeInterventionPreview = p._activeInterventionPreview; _activeConsequenceCheckpoint = p._activeConsequenceCheckpoint;
            _ownerSelected = p._ownerSelected; _appealContactSelected = p._appealContactSelected; _deadlineSelected = p._deadlineSelected;
            _preCommitmentDimensionId = p._preCommitmentDimensionId;
            _comparisonCaseIndex = p._comparisonCaseIndex;
            _socialExposureSequence = p._socialExposureSequence;
            _selectedSocialExposureIndex = p._selectedSocialExposureIndex;
            _selectedInfluenceType = p._selectedInfluenceType;
            _structuredArgumentTraceSequence = p._structuredArgumentTraceSequence;
            _selectedDisposition = p._selectedDisposition;
            _hasSubmittedDebriefReflection = p._hasSubmittedDebriefReflection;
            _missionDetailsExpanded = p._missionDetailsExpanded; _evidenceDetailsExpanded = p._evidenceDetailsExpanded;
            _debriefTraceExpanded = p._debriefTraceExpanded; _phaseEnteredAt = p._phaseEnteredAt; _rejectedPerspectiveAttempts = p._rejectedPerspectiveAttempts;
            _studentUtteranceDraft = p._studentUtteranceDraft; _deliberationRationaleDraft = p._deliberationRationaleDraft;
            _debriefReflectionDraft = p._debriefReflectionDraft;
            _frameDecisionDraft = p._frameDecisionDraft;
            _frameUnknownsDraft = p._frameUnknownsDraft;
            _frameValueConflictDraft = p._frameValueConflictDraft;
            _comparisonSimilarityDraft = p._comparisonSimilarityDraft;
            _comparisonDifferenceDraft = p._comparisonDifferenceDraft;
            _comparisonTransferDraft = p._comparisonTransferDraft;
            _argumentClaimDraft = p._argumentClaimDraft;
            _argumentWarrantDraft = p._argumentWarrantDraft;
            _argumentCounterDraft = p._argumentCounterDraft;
            _argumentUncertaintyDraft = p._argumentUncertaintyDraft;
            _influenceRationaleDraft = p._influenceRationaleDraft;
            _planServiceDraft = p._planServiceDraft;
            _planReviewDraft = p._planReviewDraft;
            _planAuditDraft = p._planAuditDraft;
            _planOwnerDraft = p._planOwnerDraft;
            _planAppealDraft = p._planAppealDraft;
            _planDeadlineDraft = p._planDeadlineDraft;
            _revisionRationaleDraft = p._revisionRationaleDraft;
            HasCompletedPreCommitment = p.HasCompletedPreCommitment; HasReviewedBriefingTerminal = p.HasReviewedBriefingTerminal;
            HasConsultedOperationsDirector = p.HasConsultedOperationsDirector;
            // Dictionary.Add throws on a duplicate key. Clearing first means only a duplicate
            // inside the checkpoint data itself can trigger that.
            _dialogueHistoryByAgent.Clear();
            foreach (var x in p.history) _dialogueHistoryByAgent.Add(x.Key, x.Value);
            _lastPerspectiveSummaryByAgent.Clear();
            foreach (var x in p.summaries) _lastPerspectiveSummaryByAgent.Add(x.Key, x.Value);
            _discoveredIdeaIds.Clear();
            foreach (var x in p.discoveries) _discoveredIdeaIds.Add(x);
            _socialExposures.Clear();
            // Exposures are appended in saved order, so an index saved in
            // _selectedSocialExposureIndex refers to the same position as before.
            _socialExposures.AddRange(p.exposures);
        }
        /// <summary>
        /// Returns false with a user-facing message instead of throwing. Saving is refused while
        /// restoring, before commands exist, when the player or an initialized social director is
        /// missing, and during any dialogue focus, pending perspective summary or briefing
        /// conversation.
        /// </summary>
        public bool TrySaveCheckpoint(out string message)
        {
            // Both lookups search the scene on every call, including each autosave tick that
            // passes TickCheckpoint's gate.
            var player = FindFirstObjectByType<DesktopThirdPersonController>();
            var director = FindFirstObjectByType<SmallvilleSocialDirector>();
            if (_checkpointRestoring || _commands == null || player == null || director == null || !director.IsInitialized || player.IsDialogueFocused || _awaitingPerspectiveSummary || _briefingConversationActive)
            {
                message = "Finish the current conversation before saving.";
                return false;
            }
            try
            {
                // elapsed stores Now and traceSequence stores the trace's current count. savedUtc
                // uses the round-trip "O" format, an ISO 8601 string with fractional seconds and
                // offset. Commands and telemetry events go through SessionCheckpointStore's
                // encoders, and the four service-window fields record whether that window has
                // started or completed and its start and end in seconds.
                var checkpoint = new SessionCheckpoint
                {
                    scenarioId = ScenarioId, scene = SceneManager.GetActiveScene().name,
                    savedUtc = System.DateTime.UtcNow.ToString("O"), elapsed = Now, seed = 12345,
                    scaffold = _commands.Learning.ScaffoldLevel, traceId = _reasoningTrace.TraceId, traceSequence = _reasoningTrace.Count,
                    memory = _episodeMemory.Capture(ScenarioId), presentation = CaptureCheckpointPresentation(),
                    commands = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_commands.AcceptedCommands, SessionCheckpointStore.Encode)),
                    events = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(_telemetry.SessionEvents, SessionCheckpointStore.EncodeEvent)),
                    deadlineStarted = _serviceWindow.HasStarted, deadlineCompleted = _serviceWindow.IsCompleted,
                    deadlineStart = _serviceWindow.StartedAtSeconds, deadlineEnd = _serviceWindow.CompletedAtSeconds
                };
                // The player is stored under the fixed id "player". Each stakeholder node is
                // stored under its InteractionId, and the director adds its schedule data to that
                // same actor record before it is appended.
                checkpoint.actors.Add(CaptureActor("player", player.transform));
                foreach (var node in System.Linq.Enumerable.Where(_nodes, n => n.Kind == CoolRankInteractionKind.Stakeholder))
                {
                    var state = CaptureActor(node.InteractionId, node.transform); director.CaptureCheckpointSchedule(state); checkpoint.actors.Add(state);
                }
                // Edges are saved only when a social graph exists. Each key pair supplies the from
                // and to ids, and its value supplies trust, closeness and stance.
                if (_socialGraph != null) foreach (var pair in _socialGraph.AllEdges) checkpoint.edges.Add(new EdgeCheckpoint
                {
                    from = pair.Key.Item1, to = pair.Key.Item2, trust = pair.Value.trust, closeness = pair.Value.closeness, stance = pair.Value.stance
                });
                // Any exception from building or saving lands in the catch below, so a failed save
                // never leaves this method by throwing.
                SessionCheckpointStore.Save(CheckpointPath, checkpoint);
                message = "Checkpoint saved. Continue from this mission after restarting the game.";
                // The log records the phase and the number of encoded commands, for example "Saved
                // phase=Debrief commands=42".
                Debug.Log("[Sytedex][Checkpoint] Saved phase=" + CurrentPhase + " commands=" + checkpoint.commands.Count);
                return true;
            }
            catch (System.Exception exception)
            {
                // Only the exception's type name is logged, not its message or stack trace.
                message = "The checkpoint could not be saved. The previous save is preserved.";
                Debug.LogWarning("[Sytedex][Checkpoint] Save failed: " + exception.GetType().Name);
                return false;
            }
        }
        /// <summary>
        /// Stores position and yaw only; pitch and roll are dropped. Beliefs are copied into a new
        /// list, so later belief changes do not alter the record.
        /// </summary>
        ActorCheckpoint CaptureActor(string id, Transform actor)
        {
            var p = actor.position;
            return new ActorCheckpoint { id = id, x = p.x, y = p.y, z = p.z, yaw = actor.eulerAngles.y, beliefs = System.Linq.Enumerable.ToList(_beliefs.HoldingsOf(id)) };
        }
        /// <summary>
        /// Orders the candidates by the last write time of the main file, falling back to the .bak
        /// file, then to DateTime.MinValue so candidates with no file sort last. Each candidate is
        /// then tried in turn. For example, if Mission 01 was written after Mission 02 it is tried
        /// first; if its load throws a JsonException, Mission 02 is tried next. A diagnostic run
        /// has a single candidate.
        /// </summary>
        public static bool PrepareCheckpointLoad(out string message)
        {
            try
            {
                foreach (var candidate in System.Linq.Enumerable.OrderByDescending(CheckpointCandidates,
                    c => System.IO.File.Exists(c.path) ? System.IO.File.GetLastWriteTimeUtc(c.path) : System.IO.File.Exists(c.path + ".bak") ? System.IO.File.GetLastWriteTimeUtc(c.path + ".bak") : System.DateTime.MinValue))
                {
                    // The first successful Load wins and stops the loop. Load's recovered flag
                    // selects the message that says a backup was used.
                    try { bool recovered; _pendingCheckpoint = SessionCheckpointStore.Load(candidate.path, candidate.id, out recovered); message = recovered ? "The previous valid checkpoint was recovered." : "Checkpoint ready."; return true; }
                    catch (System.Exception candidateError) when (candidateError is System.IO.IOException || candidateError is System.ArgumentException || candidateError is Newtonsoft.Json.JsonException || candidateError is System.Reflection.TargetInvocationException) { }
                }
                // Reached when every candidate failed with a skippable exception, so the outer
                // catch reports that no checkpoint is available.
                throw new System.ArgumentException("No valid checkpoint.");
            }
            catch (System.Exception exception)
            {
                // Cleared so that an older pending checkpoint cannot survive a failed load.
                _pendingCheckpoint = null;
                message = "No valid checkpoint is available for this mission.";
                Debug.LogWarning("[Sytedex][Checkpoint] Load rejected: " + exception.GetType().Name);
                return false;
            }
        }
        /// <summary>
        /// Autosave gate, called with no arguments. It skips playtest and performance-test runs,
        /// runs without enabled telemetry, and any tick during a restore. The timer advances even
        /// when pre-commitment is incomplete or the save is refused, so the next try comes 30
        /// seconds later. Example: with Now at 95 and _nextCheckpointAt at 90, a save is attempted
        /// and the next one falls due at 125.
        /// </summary>
        void TickCheckpoint()
        {
            _checkpointDiagnostics ??= HasCommandLineArgument("-sytedex-playtest") || HasCommandLineArgument("-sytedex-performance-test");
            if (_checkpointRestoring || _checkpointDiagnostics == true || _telemetry == null || !_telemetry.Enabled || Now < _nextCheckpointAt) return;
            _nextCheckpointAt = Now + 30;
            if (HasCompletedPreCommitment) TrySaveCheckpoint(out _);
        }
        /// <summary>
        /// Exact ordinal comparison, so a scene whose name differs only in letter case counts as
        /// Mission 01.
        /// </summary>
        public static bool IsStage02Scene => string.Equals(SceneManager.GetActiveScene().name, "Stage02AppealQueue", System.StringComparison.Ordinal);
        /// <summary>
        /// Every scene other than Stage02AppealQueue maps to the Mission 01 id, and through it to
        /// that mission's save file.
        /// </summary>
        public static string ScenarioId => IsStage02Scene ? Stage02ScenarioId : DefaultScenarioId;
        static string MissionHeader => IsStage02Scene ? "MISSION 02  /  APPEAL QUEUE" : "MISSION 01  /  COOL-RANK";
        /// <summary>
        /// For example, the label "DEBRIEF" outside Stage02 yields "MISSION 01  //  COOL-RANK  //
        /// DEBRIEF".
        /// </summary>
        static string MissionPhaseHeader(string phaseLabel) => IsStage02Scene ? "MISSION 02  //  APPEAL QUEUE  //  " + phaseLabel : "MISSION 01  //  COOL-RANK  //  " + phaseLabel;
        static string IncidentLabel => IsStage02Scene ? "APPEAL QUEUE INCIDENT 02" : "COOL-RANK INCIDENT 01";
        /// <summary>
        /// Lazy cache. Unity's overloaded comparison treats a destroyed controller as null, so the
        /// scene is searched again. When none exists, each access repeats the search and returns
        /// null.
        /// </summary>
        AppealQueueController Appeal => _appeal != null ? _appeal : (_appeal = FindFirstObjectByType<AppealQueueController>());
        /// <summary>
        /// Display targets can be set in the inspector or replaced through ConfigureDisplay.
        /// </summary>
        [Header("Diegetic display")]
        [SerializeField] private TextMesh phaseText;
        [SerializeField] private TextMesh progressText;
        [SerializeField] private TextMesh bodyText;
        [SerializeField] private TextMesh choiceText;
        [SerializeField] private TextMesh objectiveText;
        private AgentEpisodeMemory _episodeMemory;
        private int _memorySequence;
        private ScenarioCommandProcessor _commands;
        private TelemetryLogger _telemetry;
        private ReasoningTraceRecorder _reasoningTrace;
        private SocialGraph _socialGraph;
        private BeliefStore _beliefs;
        private IAgentDialogueProvider _dialogue;
        private SimulationClock _clock;
        private CancellationTokenSource _dialogueCancellation;
        private CancellationTokenSource _argumentCancellation;
        private bool _ownsTelemetry;
        private bool _awaitingPerspectiveSummary;
        private Vector2 _evidenceScroll;
        private bool _isEditingUtterance;
        private int _commandSequence;
        private double _choiceShownAt;
        private Texture2D _hudShadow;
        private Texture2D _hudBorder;
        private Texture2D _hudPanel;
        private Texture2D _hudHeader;
        private Texture2D _hudBody;
        private Texture2D _hudChoice;
        private Texture2D _hudSelected;
        private Texture2D _hudObjective;
        private Texture2D _hudTextHighlight;
        private Texture2D _badgeNotebook;
        private Texture2D _badgeSources;
        private Texture2D _badgeGate;
        private Texture2D _featureIconAtlas;
        private Texture2D _learningActionIconAtlas;
        private GUIStyle _hudTitleStyle;
        private GUIStyle _hudEyebrowStyle;
        private GUIStyle _hudRouteStyle;
        private GUIStyle _hudDeadlineStyle;
        private GUIStyle _hudBadgeValueStyle;
        private GUIStyle _hudBadgeLabelStyle;
        private GUIStyle _hudObjectiveNoteStyle;
        private GUIStyle _hudProgressStyle;
        private GUIStyle _hudBodyStyle;
        private GUIStyle _hudChoiceStyle;
        private GUIStyle _hudObjectiveStyle;
        private GUIStyle _hudHintStyle;
        private GUIStyle _hudInputStyle;
        private GUIStyle _hudSubmitStyle;
        private GUIStyle _hudPrimaryStyle;
        private GUIStyle _hudSelectedStyle;
        private GUIStyle _hudActiveTabStyle;
        private GUIStyle _hudInactiveTabStyle;
        private GUIStyle _railHitStyle;
        private Font _hudFont;
        /// <summary>
        /// Saved and restored with the presentation state, but IsHudVisible ignores it in the
        /// Stage02 scene.
        /// </summary>
        private bool _hudVisible;
        private bool _presentationSuppressed;
        private SpatialConversationHud _spatialConversation;
        private float _discoveryToastUntil;
        /// <summary>
        /// A door left null counts as locked in each Is...Unlocked property below.
        /// </summary>
        private SciFiSlidingDoor _briefingDoor;
        private SciFiSlidingDoor _communityEvidenceDoor;
        private SciFiSlidingDoor _caseArchiveDoor;
        private SciFiSlidingDoor _modelTransparencyDoor;
        private SciFiSlidingDoor _redTeamDoor;
        private SciFiSlidingDoor _perspectiveForumDoor;
        private SciFiSlidingDoor _deliberationDoor;
        private SciFiSlidingDoor _interventionDoor;
        private SciFiSlidingDoor _consequenceDoor;
        private SciFiSlidingDoor _accountabilityDoor;
        private SciFiSlidingDoor _debriefDoor;
        private bool _briefingConversationActive;
        private bool _ownerSelected;
        private bool _appealContactSelected;
        private bool _deadlineSelected;
        /// <summary>
        /// ValidateCheckpointPresentation only accepts values from 0 to 16 for this index.
        /// </summary>
        private int _comparisonCaseIndex;
        private int _socialExposureSequence;
        private int _selectedSocialExposureIndex;
        private InfluenceAttributionType _selectedInfluenceType;
        private int _structuredArgumentTraceSequence;
        private SolutionDisposition _selectedDisposition;
        private bool _hasSubmittedDebriefReflection;
        private bool _missionDetailsExpanded;
        private bool _debriefTraceExpanded;
        private SoftDeadlineUrgency _lastDeadlineUrgency;
        private double _phaseEnteredAt;
        private int _rejectedPerspectiveAttempts;
        private AdaptiveDebriefPlan _adaptiveDebrief;
        private AppealQueueController _appeal;
        /// <summary>
        /// In Stage02 the phase is always reported as Initializing, since Stage 1 has not started there. Otherwise it falls back to
        /// Briefing until commands exist.
        /// </summary>
        public ScenarioPhase CurrentPhase => IsStage02Scene ? ScenarioPhase.Initializing : _commands?.Phases.Current ?? ScenarioPhase.Briefing;
        /// <summary>
        /// In Stage02 the HUD counts as visible when no AppealQueueController is found.
        /// </summary>
        public bool IsHudVisible => IsStage02Scene ? Appeal == null || Appeal.IsHudVisible : _hudVisible;
        /// <summary>
        /// In Stage02 this reads the appeal controller's conversation flag and is false when that
        /// controller is absent.
        /// </summary>
        public bool IsAwaitingPerspectiveSummary => IsStage02Scene ? Appeal != null && Appeal.InConversation : _awaitingPerspectiveSummary;
        /// <summary>
        /// These three flags have private setters and are also restored from a checkpoint.
        /// HasCompletedPreCommitment gates autosaving in TickCheckpoint.
        /// </summary>
        public bool HasCompletedPreCommitment { get; private set; }
        public bool HasReviewedBriefingTerminal { get; private set; }
        public bool HasConsultedOperationsDirector { get; private set; }
        public bool IsBriefingUnlocked => _briefingDoor != null && !_briefingDoor.IsLocked;
        /// <summary>
        /// Both investigation doors must exist and be unlocked; one open door is not enough.
        /// </summary>
        public bool AreInvestigationRoomsUnlocked => _communityEvidenceDoor != null && !_communityEvidenceDoor.IsLocked && _caseArchiveDoor != null && !_caseArchiveDoor.IsLocked;
        /// <summary>
        /// For example, data-gap plus appeal evidence passes, while confidence plus appeal without
        /// data-gap does not.
        /// </summary>
        public bool HasMetInvestigationMinimum => HasInspectedEvidence("evidence-data-gap") && (HasInspectedEvidence("evidence-confidence") || HasInspectedEvidence("evidence-appeal"));
        /// <summary>
        /// Counts like these report 0 before commands exist, and the Learning flags below report
        /// false.
        /// </summary>
        public int TransparencyCheckCount => _commands?.Learning.ReviewedTransparencyCheckIds.Count ?? 0;
        public int RedTeamProbeCount => _commands?.Learning.CompletedRedTeamProbeIds.Count ?? 0;
        public bool HasCompletedTransparencyAudit => _commands?.Learning.HasCompletedTransparencyAudit == true;
        public bool HasCompletedRedTeamChallenge => _commands?.Learning.HasCompletedRedTeamChallenge == true;
        public SoftDeadlineSnapshot CurrentServiceWindow => _serviceWindow.Evaluate(Now);
        /// <summary>
        /// All four gates must pass together: minimum evidence, transparency audit, red-team
        /// challenge and case comparison.
        /// </summary>
        public bool HasCompletedInvestigationGates => HasMetInvestigationMinimum && HasCompletedTransparencyAudit && HasCompletedRedTeamChallenge && _commands?.Learning.HasComparedCases == true;
        public bool IsPerspectiveForumUnlocked => _perspectiveForumDoor != null && !_perspectiveForumDoor.IsLocked;
        public int RequiredPerspectiveCount => VerifiedRequiredPerspectiveCount();
        /// <summary>
        /// Needs at least two verified perspectives, as counted by VerifiedRequiredPerspectiveCount
        /// on each read.
        /// </summary>
        public bool HasVerifiedContrastingPerspectives => RequiredPerspectiveCount >= 2;
        public bool IsDeliberationUnlocked => _deliberationDoor != null && !_deliberationDoor.IsLocked;
        public bool HasSubmittedDeliberationRationale => _commands?.Learning.HasDeliberationArtifact == true;
        public string SelectedDeliberationTension => _selectedDeliberationTension;
        public bool IsInterventionUnlocked => _interventionDoor != null && !_interventionDoor.IsLocked;
        public int ReviewedInterventionCount => _commands?.Learning.ReviewedInterventionIds.Count ?? 0;
        /// <summary>
        /// Three reviewed interventions complete the step, and three consequence checkpoints do the
        /// same below.
        /// </summary>
        public bool HasReviewedAllInterventions => ReviewedInterventionCount >= 3;
        public bool IsConsequenceUnlocked => _consequenceDoor != null && !_consequenceDoor.IsLocked;
        public int ReviewedConsequenceCount => _commands?.Learning.ReviewedConsequenceCheckpointIds.Count ?? 0;
        public bool HasReviewedAllConsequences => ReviewedConsequenceCount >= 3;
        public bool IsAccountabilityUnlocked => _accountabilityDoor != null && !_accountabilityDoor.IsLocked;
        /// <summary>
        /// Counts the configured accountability fields from 0 to 3; for example, owner and deadline
        /// selected without an appeal contact gives 2.
        /// </summary>
        public int AccountabilityConfigurationCount => (_ownerSelected ? 1 : 0) + (_appealContactSelected ? 1 : 0) + (_deadlineSelected ? 1 : 0);
        public bool HasTestedAppeal => _commands?.Learning.HasTestedAppeal == true;
        public bool IsDebriefUnlocked => _debriefDoor != null && !_debriefDoor.IsLocked;
        public string PreCommitmentDimensionId => _preCommitmentDimensionId;
        public bool HasSubmittedDebriefReflection => _hasSubmittedDebriefReflection;
        public bool HasProblemFrame => _commands?.Learning.HasProblemFrame == true;
        public int ComparativeCaseCount => _commands?.Learning.ComparativeCases.Count ?? 0;
        public bool HasStructuredArgument => _commands?.Learning.HasStructuredArgument == true;
        public bool HasComposableIntervention => _commands?.Learning.HasComposableIntervention == true;
        public bool HasPostConsequenceRevision => _commands?.Learning.HasPostConsequenceRevision == true;
        /// <summary>
        /// Strips the display prefix, for example "OBJECTIVE  //  Talk to the team" becomes "Talk
        /// to the team". It returns empty when no objective display is assigned.
        /// </summary>
        public string CurrentObjective => objectiveText == null ? string.Empty : objectiveText.text.Replace("OBJECTIVE  //  ", string.Empty);
        /// <summary>
        /// Only swaps the TextMesh references; no text is written to them here.
        /// </summary>
        public void ConfigureDisplay(TextMesh phase, TextMesh progress, TextMesh body, TextMesh choices, TextMesh objective)
        {
            phaseText = phase; progressText = progress; bodyText = body; choiceText = choices; objectiveText = objective;
        }
    }
}
