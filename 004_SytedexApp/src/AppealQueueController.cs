/*
 * Runs the second campus episode. It builds an AppealQueueGame from a menu launch or a saved
 * checkpoint, turns CoolRankInteractionNode activations into game commands through Act, and draws
 * every panel in OnGUI: the casebook tabs, conversations, the exploration guide, the quick mission
 * drawer, the campus map and the arcade. Update advances the review timer, the NavMesh guidance
 * trail and the arcade, and autosaves every 30 seconds through TrySave. Restore rebuilds the game,
 * NPC memory, beliefs, the relationship graph and the schedules from a checkpoint while _busy
 * blocks input, drawing and saving. Launch arguments start scripted QA coroutines that call the
 * same methods, capture screenshots and quit with an exit code.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sytedex.Ethics;
using Sytedex.Scenario;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;

namespace Sytedex.App
{
    /// <summary>
    /// Holds one episode at a time in Game, and most view state in private fields. StartGame,
    /// Restore and ResetGuidance reset those fields, so a new field that must not leak between
    /// shifts also needs resetting there.
    /// </summary>
    public sealed class AppealQueueController : MonoBehaviour
    {
        /// <summary>
        /// Playtest launches pass a "-sytedex-stage2-" argument, so their checkpoints go to a
        /// separate DiagnosticSaves folder and never overwrite a learner's normal save.
        /// </summary>
        public static string SavePath => Path.Combine(
            Application.persistentDataPath,
            System.Environment.GetCommandLineArgs().Any(a => a.StartsWith("-sytedex-stage2-", System.StringComparison.Ordinal))
                ? "DiagnosticSaves" : "Saves",
            "appeal-queue-v2.json");

        /// <summary>
        /// Null until StartGame or Restore assigns it. Update, OnGUI, CanInteract and TrySave all
        /// return early or refuse while it is null.
        /// </summary>
        public AppealQueueGame Game { get; private set; }
        public bool NotebookVisible { get; private set; } = true;
        /// <summary>
        /// _agent is an index into AppealQueueContent.AgentIds; -1 means no conversation is open.
        /// </summary>
        public bool InConversation => _agent >= 0;
        /// <summary>
        /// The HUD is hidden only during plain exploration. When no game exists, or the notebook, a
        /// conversation or the quick mission drawer is open, it counts as visible.
        /// </summary>
        public bool IsHudVisible => Game == null || NotebookVisible || InConversation || _quickMission;
        public bool QuickMissionVisible => _quickMission;
        public bool GuidancePathComplete => _guidePathComplete;
        public string GuidanceTargetId => _guideTarget == null ? "" : _guideTarget.InteractionId;
        public string PinnedDestinationId => _pinnedTarget;
        /// <summary>
        /// Drafts are stored per phase name, so each phase keeps its own text. The key is empty
        /// while no game exists.
        /// </summary>
        private string DraftKey => Game == null ? "" : Game.Phase.ToString();
        /// <summary>
        /// The arcade round advances only while the notebook shows tab 4 with an unfinished round.
        /// Closing the notebook or switching tabs therefore freezes its timer, which ArcadeQaFlow
        /// checks.
        /// </summary>
        private bool ArcadePlaying => NotebookVisible && _tab == 4 && _arcade != null && !_arcade.Complete;
        /// <summary>
        /// The best score is kept per difficulty, with a separate prefix when saves go to
        /// DiagnosticSaves, so diagnostic runs leave the normal best score alone. Game must be
        /// non-null when this is read.
        /// </summary>
        private string ArcadeBestKey => (SavePath.Contains("DiagnosticSaves") ? "sytedex.qa.arcade." : "sytedex.arcade.") + Game.Difficulty;
        /// <summary>
        /// Captures are grouped by screen resolution, for example Stage2Captures/1920x1080, so runs
        /// at different sizes do not overwrite each other.
        /// </summary>
        private string CaptureRoot => Path.Combine(Application.persistentDataPath, "Stage2Captures", Screen.width + "x" + Screen.height);

        /// <summary>
        /// DeskNames and DeskColors are indexed by desk 0 to 2, the same index the arcade uses for
        /// Target and Lane.
        /// </summary>
        private static readonly string[] DeskNames = { "RECORDS", "CONTEXT", "APPEALS" };
        private static readonly Color[] DeskColors = { new Color(.07f, .82f, .77f), new Color(.66f, .48f, 1f), new Color(1f, .67f, .22f) };

        /// <summary>
        /// Filled once in Start. The list is used for event subscription, guidance target search,
        /// map markers and QA lookups, so nodes spawned later are not tracked.
        /// </summary>
        private readonly System.Collections.Generic.List<CoolRankInteractionNode> _nodes = new();
        /// <summary>
        /// _feedback is the footer message and also receives out messages from TrySave and
        /// Game.Apply. _draft is the live text in whichever text area is shown, and _bubble holds
        /// the full statement of the current speaker.
        /// </summary>
        private string _feedback = "", _draft = "", _bubble = "";
        private int _agent = -1;
        /// <summary>
        /// Compared with absolute Time.time. StartGame sets it back to 30, so if more than 30
        /// seconds of scene time have already passed, the next eligible Update saves at once.
        /// </summary>
        private float _nextSave = 30f;
        /// <summary>
        /// Phase name to draft text. This is written into each save and read back by Restore.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _drafts = new();
        private DesktopAudioFeedback _audio; private string _toast = "";
        /// <summary>
        /// _guideJournal is the journal count the current guide was built from, and -1 forces a
        /// rebuild. An empty _pinnedTarget means guidance follows the mission instead of a map pin.
        /// </summary>
        private int _guideJournal = -1; private string _pinnedTarget = "";
        /// <summary>
        /// Corners of the last complete NavMesh route. DrawMap draws them, and they are emptied
        /// whenever the route is unknown.
        /// </summary>
        private Vector3[] _routeCorners = System.Array.Empty<Vector3>();
        /// <summary>
        /// Screen rects of map markers placed in the current DrawMap pass. PlaceMapMarker reads
        /// them to avoid overlaps, and DrawMap clears them first.
        /// </summary>
        private readonly System.Collections.Generic.List<Rect> _mapMarkerRects = new();

        private SignalSortRound _arcade;
        private float _arcadeFlash;
        /// <summary>
        /// Hits plus misses already seen by ObserveArcadeResult. A change in that sum triggers one
        /// flash and one sound.
        /// </summary>
        private int _arcadeResolved;
        /// <summary>
        /// Guards the completion trace and the best-score write so they happen once per round.
        /// </summary>
        private bool _arcadeRecorded;
        private AppealUi _ui;
        private DesktopThirdPersonController _desktop;
        private SytedexBootstrap _bootstrap;
        /// <summary>
        /// _tab 0 to 4 selects Mission, Records, Case Comparison, Campus Map or Arcade. _record 0
        /// to 4 selects the record shown on the Records tab.
        /// </summary>
        private int _tab, _record;
        private bool _recordDetails;
        private Vector2 _scroll;
        private float _elapsed;
        /// <summary>
        /// _busy is set during Restore and AssetShot. _editingDraft is recomputed on every OnGUI
        /// pass and keeps Tab and guidance hotkeys from firing while the player types.
        /// </summary>
        private bool _busy, _qa, _editingDraft;
        private Sytedex.Telemetry.ReasoningTraceRecorder _trace;
        private CoolRankInteractionNode _speaker;
        private bool _quickMission, _fullSpeech, _caseDetails;
        /// <summary>
        /// All three are deadlines in Time.unscaledTime, compared against the current unscaled
        /// time.
        /// </summary>
        private float _hintUntil, _toastUntil, _guideRefresh;
        private AppealMissionGuide _guide;
        private CoolRankInteractionNode _guideTarget;
        private LineRenderer _guideLine, _guideRing;
        private Material _guideMaterial;
        private NavMeshPath _guidePath;
        private float _guideDistance;
        private bool _guidePathComplete;
        private CoolRankInteractionNode _mapSelection;
        /// <summary>
        /// The phase in which the pin was made. UpdateGuidance drops the pin once the game leaves
        /// that phase.
        /// </summary>
        private AppealPhase _pinPhase;

        /// <summary>
        /// Created in Awake, so sounds are available before Start subscribes Interact or any QA
        /// flow runs.
        /// </summary>
        private void Awake() => _audio = gameObject.AddComponent<DesktopAudioFeedback>();

        private System.Collections.IEnumerator Start()
        {
            _desktop = FindFirstObjectByType<DesktopThirdPersonController>();
            _bootstrap = FindFirstObjectByType<SytedexBootstrap>();
            // Every sliding door in the scene is unlocked for this episode.
            foreach (var door in FindObjectsByType<SciFiSlidingDoor>(FindObjectsSortMode.None)) door.SetLocked(false);
            foreach (var node in FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None))
            {
                _nodes.Add(node);
                // Each node's Activated event calls Interact. OnDestroy removes these handlers.
                node.Activated += Interact;
            }
            // Any one of the four stage-2 arguments turns on QA mode. QA mode disables autosave
            // and hotkeys and makes OnGUI swallow mouse and key events.
            _qa = System.Environment.GetCommandLineArgs().Contains("-sytedex-stage2-playtest") ||
                  System.Environment.GetCommandLineArgs().Contains("-sytedex-stage2-resume") ||
                  System.Environment.GetCommandLineArgs().Contains("-sytedex-stage2-arcade") ||
                  System.Environment.GetCommandLineArgs().Contains("-sytedex-stage2-guidance");
            // A resume launch comes first and clears its own flag, so a later Start does not load
            // again.
            if (EpisodeSelectionMenu.ResumeLaunch)
            {
                EpisodeSelectionMenu.ResumeLaunch = false;
                // If loading fails, the failure message from TryLoad goes to the episode menu to
                // display.
                if (!TryLoad(out _feedback))
                    FindFirstObjectByType<EpisodeSelectionMenu>()?.ShowLoadError(_feedback);
            }
            else if (EpisodeSelectionMenu.HasLaunch)
                StartGame(EpisodeSelectionMenu.LaunchMode, EpisodeSelectionMenu.LaunchDifficulty, EpisodeSelectionMenu.LaunchAvatar);
            else if (!_qa) FindFirstObjectByType<EpisodeSelectionMenu>()?.Open();
            // Waits one frame before choosing and starting a QA flow.
            yield return null;
            if (_qa) StartCoroutine(RunQa());
        }

        /// <summary>
        /// Clears the menu's launch flag so the same launch is not replayed. It then creates a new
        /// trace when telemetry exists, builds the game, resets timers, drafts, tabs and guidance,
        /// and drops the player into exploration with the cursor locked.
        /// </summary>
        public void StartGame(AppealMode mode, AppealDifficulty difficulty, int avatar)
        {
            EpisodeSelectionMenu.HasLaunch = false;
            if (_bootstrap?.Telemetry != null)
                _trace = new Sytedex.Telemetry.ReasoningTraceRecorder(
                    _bootstrap.Telemetry, "scenario.appeal-queue.02", null, 0);
            Game = new AppealQueueGame(mode, difficulty, avatar);
            // Drafts and the arcade round belong to the previous shift, so they are discarded
            // here.
            _elapsed = 0f; _nextSave = 30f; _draft = ""; _drafts.Clear(); _arcade = null;
            _tab = 0; _record = 0; _recordDetails = false; _scroll = Vector2.zero; _agent = -1;
            _feedback = "WASD moves · mouse looks · E interacts · Tab opens your casebook · Esc opens the menu.";
            // Clears any pin and cached guide; GuidanceQaFlow checks that a new game leaves no
            // pinned route.
            ResetGuidance();
            SetNotebook(false);
            ApplyAppearance();
            // The first trace entry carries the starting ECD snapshot, so later entries can be
            // read against it.
            _trace?.Record(Game.Phase.ToString(), "episode-started", "player",
                "stage2", "game-ui",
                response: "observed",
                outcomeEcdState: EcdState());
        }

        /// <summary>
        /// Refuses while no game exists, during a restore or a conversation, or before the
        /// autonomous society is initialized. NPC schedules and the player pose can only be
        /// captured from a settled campus, and a conversation in progress is not part of the
        /// checkpoint.
        /// </summary>
        public bool TrySave(out string message)
        {
            if (Game == null || _busy || InConversation || _bootstrap == null || !_bootstrap.AutonomousSociety.IsInitialized)
            {
                message = "Finish the conversation and wait for the campus to initialize before saving.";
                return false;
            }
            try
            {
                // The draft in the text area is filed under the current phase before the
                // dictionary is copied, so unsent text is saved too.
                _drafts[DraftKey] = _draft;
                // The game is saved as its command journal, not as a state snapshot. Restore
                // rebuilds it with AppealSaveStore.Replay, and the trace id and count let the
                // trace continue in sequence.
                var save = new AppealSave
                {
                    mode = Game.Mode, difficulty = Game.Difficulty, avatar = Game.Avatar, elapsed = _elapsed,
                    savedUtc = System.DateTime.UtcNow.ToString("O"), traceId = _trace?.TraceId, traceSequence = _trace?.Count ?? 0,
                    commands = Game.Journal.ToList(), drafts = new Dictionary<string, string>(_drafts),
                    memory = _bootstrap.EpisodeMemory.Capture("scenario.appeal-queue.02")
                };
                // The actors are each node whose id is in AgentIds, plus one "player" entry taken
                // from the desktop controller. Each gets a position, a yaw and the beliefs it
                // holds.
                var actors = _nodes.Where(n => AppealQueueContent.AgentIds.Contains(n.InteractionId))
                    .Select(n => (id: n.InteractionId, pose: n.transform)).ToList();
                actors.Add(("player", _desktop.transform));
                foreach (var (id, pose) in actors)
                {
                    var position = pose.position;
                    var actor = new ActorCheckpoint
                    {
                        id = id, x = position.x, y = position.y, z = position.z, yaw = pose.eulerAngles.y,
                        beliefs = _bootstrap.Beliefs.HoldingsOf(id).ToList()
                    };
                    // Only NPCs carry a schedule; the player entry stores pose and beliefs alone.
                    if (id != "player") _bootstrap.AutonomousSociety.CaptureCheckpointSchedule(actor);
                    save.actors.Add(actor);
                }
                // Every relationship edge is stored with its from and to ids and its trust,
                // closeness and stance values.
                foreach (var edge in _bootstrap.Graph.AllEdges)
                    save.edges.Add(new EdgeCheckpoint
                    {
                        @from = edge.Key.Item1, to = edge.Key.Item2, trust = edge.Value.trust,
                        closeness = edge.Value.closeness, stance = edge.Value.stance
                    });
                // The file is written only after every part is built. An exception while building
                // leaves the existing checkpoint as it was.
                AppealSaveStore.Write(SavePath, save);
                message = "Stage 2 checkpoint saved: decisions, drafts, appearance, NPC memory and schedules.";
                return true;
            }
            catch (System.Exception exception)
            {
                // Only the exception type name is logged.
                Debug.LogWarning("[Sytedex][Stage2] Save failed: " + exception.GetType().Name);
                message = "Save unavailable. Your previous checkpoint is preserved.";
                return false;
            }
        }

        /// <summary>
        /// Reads and validates the file synchronously, so an unreadable save fails here with false.
        /// The rebuild itself runs later in Restore, so true means the restore has started, not
        /// that it has finished. The recovered flag from the store only changes the message.
        /// </summary>
        public bool TryLoad(out string message)
        {
            try
            {
                var save = AppealSaveStore.Read(SavePath, out bool recovered);
                StartCoroutine(Restore(save));
                message = recovered ? "Restoring the previous valid Stage 2 checkpoint." : "Restoring Stage 2 checkpoint.";
                return true;
            }
            catch (System.Exception exception)
            {
                Debug.LogWarning("[Sytedex][Stage2] Load rejected: " + exception.GetType().Name);
                message = "No valid Stage 2 save is available. Start a new shift from Episodes.";
                return false;
            }
        }

        /// <summary>
        /// Order matters here. Guidance and any conversation are cleared first. The coroutine then
        /// waits for the society, replays the game, and restores drafts, memory, beliefs, graph
        /// edges and schedules before placing the player. _busy stays true throughout, so Update,
        /// OnGUI, interaction and saving pause until the end.
        /// </summary>
        private IEnumerator Restore(AppealSave save)
        {
            _busy = true;
            _arcade = null;
            ResetGuidance();
            CloseConversation();
            // The notebook opens, which frees the cursor, and stays open after the restore.
            SetNotebook(true);
            while (_bootstrap == null || !_bootstrap.AutonomousSociety.IsInitialized) yield return null;
            // The trace resumes from the saved id and sequence number, so new records follow the
            // saved ones.
            _trace = new Sytedex.Telemetry.ReasoningTraceRecorder(_bootstrap.Telemetry, "scenario.appeal-queue.02", save.traceId, save.traceSequence);
            Game = AppealSaveStore.Replay(save);
            _elapsed = save.elapsed;
            _drafts.Clear();
            foreach (var entry in save.drafts) _drafts.Add(entry.Key, entry.Value);
            // The resume is traced before the draft and world state are restored, with the ECD
            // state of the replayed game.
            _trace?.Record(Game.Phase.ToString(), "checkpoint-resumed", "player", "stage2", "system",
                response: "observed", outcomeEcdState: EcdState());
            // Loads the draft of the phase the replay ended in, or an empty one if none was saved.
            _draft = _drafts.TryGetValue(DraftKey, out var restored) ? restored : "";
            _bootstrap.EpisodeMemory.RestoreInPlace(save.memory, "scenario.appeal-queue.02");
            // Beliefs are cleared before the saved holdings are granted again, so beliefs gained
            // after the save do not survive.
            _bootstrap.Beliefs.ClearForCheckpointRestore();
            foreach (var actor in save.actors)
                foreach (var belief in actor.beliefs)
                    _bootstrap.Beliefs.Grant(actor.id, belief);
            // The graph is cleared, then every saved edge is fetched through EdgeOf and its three
            // values are overwritten.
            _bootstrap.Graph.ClearForCheckpointRestore();
            foreach (var edge in save.edges)
            {
                var relation = _bootstrap.Graph.EdgeOf(edge.from, edge.to);
                relation.trust = edge.trust;
                relation.closeness = edge.closeness;
                relation.stance = edge.stance;
            }
            foreach (var actor in save.actors.Where(a => a.id != "player"))
                _bootstrap.AutonomousSociety.RestoreCheckpointSchedule(actor);
            // Single requires exactly one player entry. If it throws, the throw happens inside
            // this coroutine, after TryLoad has already returned.
            var player = save.actors.Single(a => a.id == "player");
            // The player is moved to the saved position and yaw.
            _desktop.SetVisualQaView(new Vector3(player.x, player.y, player.z), player.yaw, 8f);
            _tab = 0;
            _scroll = Vector2.zero;
            _busy = false;
            ApplyAppearance();
            _feedback = "Checkpoint restored. Active conversations restart at a stable boundary.";
            // Logs the restored phase and command count, which the resume QA flow reads from the
            // log.
            Debug.Log("[Sytedex][Stage2] RESTORED " + Game.Phase + " commands=" + Game.Journal.Count);
        }

        /// <summary>
        /// Tints every mesh in the player avatar whose shared material name contains
        /// "Body-Student", using the colour chosen by Game.Avatar. A MaterialPropertyBlock leaves
        /// the shared material asset untouched. Game.Avatar outside 0 to 2 throws an index error.
        /// </summary>
        private void ApplyAppearance()
        {
            if (_desktop == null || Game == null) return;
            var avatar = _desktop.PlayerAvatar;
            if (avatar == null) return;
            var colors = new[] { new Color(.08f, .57f, .66f), new Color(.91f, .31f, .27f), new Color(.94f, .65f, .14f) };
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", colors[Game.Avatar]);
            // The true argument includes inactive child renderers, so hidden body parts are tinted
            // too.
            foreach (var renderer in avatar.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.sharedMaterial != null && renderer.sharedMaterial.name.Contains("Body-Student"))
                    renderer.SetPropertyBlock(block);
        }

        private void Update()
        {
            // Nothing advances while no game exists, while Time.timeScale is 0 (the pause state)
            // or during a restore.
            if (Game == null || Time.timeScale == 0f || _busy) return;
            UpdateGuidance();
            UpdateArcade();
            // The soft-deadline clock counts only from Investigation up to, but not including,
            // Debrief. It stops while an arcade round is playing, so the break does not cost
            // review time.
            if (!ArcadePlaying && Game.Phase >= AppealPhase.Investigation && Game.Phase < AppealPhase.Debrief) _elapsed += Time.deltaTime;
            var keyboard = Keyboard.current;
            // Tab toggles the notebook, except with Shift held, during a conversation or while a
            // text area has focus. If the quick mission drawer is open, the call becomes
            // SetNotebook(false), which closes the drawer instead of opening the notebook.
            if (keyboard != null && keyboard.tabKey.wasPressedThisFrame &&
                !keyboard.leftShiftKey.isPressed && !keyboard.rightShiftKey.isPressed &&
                !InConversation && !_editingDraft)
                SetNotebook(!NotebookVisible && !_quickMission);
            // Autosave is skipped in conversations and QA runs. TrySave can still refuse silently,
            // and the next attempt then comes 30 seconds later.
            if (Time.time >= _nextSave && !InConversation && !_qa)
            {
                _nextSave = Time.time + 30f;
                TrySave(out _);
            }
        }
        private void OnDestroy()
        {
            // Nodes can outlive this controller. Removing the handler stops events reaching a
            // destroyed component, and the null check skips nodes Unity has already destroyed.
            foreach (var node in _nodes) if (node != null) node.Activated -= Interact;
            DisposeGuidance();
            // AppealUi is created lazily in OnGUI, so it may not exist yet.
            _ui?.Dispose();
        }

        /// <summary>
        /// Closing clears keyboard focus so a focused text area stops taking keystrokes. Opening or
        /// closing the notebook also closes the quick mission drawer. The cursor is free whenever
        /// the notebook or a conversation is showing.
        /// </summary>
        public void SetNotebook(bool value)
        {
            if (!value) GUIUtility.keyboardControl = 0;
            _quickMission = false;
            NotebookVisible = value;
            Cursor.lockState = value || InConversation ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = value || InConversation;
        }

        /// <summary>
        /// Requires a running, unpaused game that is not restoring. Before Investigation, only
        /// workbench nodes and the arcade respond; for example, "appeal-record-4" during Briefing
        /// returns false, which GuidanceQaFlow checks through PinDestination. The id must also
        /// start with "appeal-" or be an agent id.
        /// </summary>
        public bool CanInteract(CoolRankInteractionNode node) =>
            Game != null && !_busy && Time.timeScale > 0f && node != null && (Game.Phase >= AppealPhase.Investigation || node.InteractionId.StartsWith("appeal-workbench-", System.StringComparison.Ordinal) || node.InteractionId == "appeal-arcade") &&
            (node.InteractionId.StartsWith("appeal-", System.StringComparison.Ordinal) || AppealQueueContent.AgentIds.Contains(node.InteractionId));

        public void CloseConversation()
        {
            // Tells the autonomous society the consultation is over; the society is notified when
            // the conversation begins in Interact.
            _bootstrap?.AutonomousSociety?.EndLearnerConsultation();
            _speaker?.SetTalking(false);
            _speaker = null;
            _agent = -1;
            _bubble = "";
            // Sets _agent to -1 first, so SetNotebook sees no conversation and locks the cursor
            // again for exploration.
            SetNotebook(false);
        }

        /// <summary>
        /// Every game command passes through here. The phase and ECD state are captured before
        /// Game.Apply, so the trace holds both states, the collected evidence, the verified agents
        /// and either acceptance or the rejection message that Apply wrote into _feedback.
        /// </summary>
        private bool Act(string action, int index = 0, string text = "")
        {
            var from = Game.Phase;
            object before = EcdState();
            var accepted = Game.Apply(action, index, text, ref _feedback);
            // For decisions, the traced value is the decision name passed in text. Other actions
            // are traced as "action:index", for example "hours:12".
            _trace?.Record(from.ToString(), "appeal-" + action, "player", index.ToString(),
                "game-ui", content: text,
                value: action == "decision" ? text : action + ":" + index,
                evidenceIds: Game.Evidence.Select(i => "appeal-record-" + i),
                relatedNpcIds: Game.Perspectives.Select(i => AppealQueueContent.AgentIds[i]),
                response: accepted ? "accepted" : "rejected",
                feedback: accepted ? "rule-accepted" : _feedback,
                ecdState: before, outcomeEcdState: EcdState());
            if (accepted)
            {
                _audio.PlayConfirm();
                // When the phase changes, the old phase's draft is filed and the new phase's draft
                // is loaded, so text written for one step never appears in the next. The casebook
                // also returns to the Mission tab.
                if (Game.Phase != from)
                {
                    _drafts[from.ToString()] = _draft;
                    _draft = _drafts.TryGetValue(DraftKey, out var value) ? value : "";
                    _scroll = Vector2.zero; _tab = 0;
                    GuidanceToast("New mission unlocked");
                }
            }
            else _audio.PlayDenied();
            return accepted;
        }
        /// <summary>
        /// The snapshot attached to trace entries: phase, current and original decisions, capacity,
        /// units used, the two independent-appeal units, owner, route, response hours, test and
        /// completion flags, and journal length.
        /// </summary>
        private object EcdState() => new
        {
            phase = Game.Phase.ToString(),
            decisions = Game.Decisions.Select(d => d.ToString()).ToArray(),
            original = Game.OriginalDecisions.Select(d => d.ToString()).ToArray(),
            capacity = Game.Capacity, used = Game.UsedCapacity, independent = 2,
            owner = Game.Owner, route = Game.Route, hours = Game.ResponseHours,
            test = Game.AppealTested, complete = Game.Complete, commands = Game.Journal.Count
        };

        /// <summary>
        /// Routing order: reaching a pinned node clears the pin, then the arcade, stakeholders,
        /// record terminals and the caseworker are handled. Any other allowed node opens the quick
        /// mission drawer.
        /// </summary>
        private void Interact(CoolRankInteractionNode node)
        {
            if (!CanInteract(node)) return;
            if (node.InteractionId == _pinnedTarget) ClearPinnedDestination();
            if (node.InteractionId == "appeal-arcade")
            {
                // The arcade cabinet opens the casebook on the Arcade tab without sending a game
                // command.
                _tab = 4; _scroll = Vector2.zero; SetNotebook(true); _audio.PlayConfirm();
                return;
            }
            // The agent index selects the speaker's line, summaries and perspective slot.
            int agent = System.Array.IndexOf(AppealQueueContent.AgentIds, node.InteractionId);
            if (agent >= 0)
            {
                _bootstrap?.AutonomousSociety?.BeginLearnerConsultation(node.InteractionId);
                _agent = agent; _speaker = node; node.SetTalking(true); _bubble = AppealQueueContent.Lines[agent]; _fullSpeech = false;
                _quickMission = false;
                // The notebook and drawer are hidden and the cursor is freed so the player can
                // click a summary in DrawConversation.
                NotebookVisible = false; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
                _audio.PlayConfirm();
                return;
            }
            // The id is sliced after its 14-character "appeal-record-" prefix, so
            // "appeal-record-3" gives 3. Only 0 to 4 are accepted; other suffixes fall through.
            if (node.InteractionId.StartsWith("appeal-record-", System.StringComparison.Ordinal) &&
                int.TryParse(node.InteractionId[14..], out int evidence) && evidence >= 0 && evidence < 5)
            {
                // Only the first visit sends the evidence command. Later visits just select the
                // record. Either way exploration continues, and a toast hints that R opens it.
                bool firstCollect = !Game.Evidence.Contains(evidence);
                if (firstCollect) Act("evidence", evidence);
                _record = evidence; _tab = 1;
                SetNotebook(false);
                GuidanceToast(firstCollect ? "Record collected  ·  R to read" : "Already collected  ·  R to read");
                return;
            }
            if (node.InteractionId == "appeal-caseworker")
            {
                // The caseworker opens the casebook on record 1.
                _tab = 1; _record = 1; SetNotebook(true); return;
            }
            // Remaining appeal nodes, such as workbenches, open the quick mission drawer.
            SetQuickMission(true);
        }

        /// <summary>
        /// The correct summary index equals the speaker's agent index. A wrong pick is traced and
        /// leaves the conversation open with a "Try again" message. A right pick adds the
        /// perspective once, stores the full statement in the speaker's episode memory under a
        /// fresh id, and ends the conversation.
        /// </summary>
        private void Verify(int summary)
        {
            if (summary != _agent)
            {
                _feedback = "Try again: match this person's concern.";
                _audio.PlayDenied();
                _trace?.Record(Game.Phase.ToString(), "appeal-paraphrase-rejected", "player",
                    AppealQueueContent.AgentIds[_agent], "game-ui",
                    content: AppealQueueContent.Summaries[summary],
                    value: "summary-" + summary, relatedNpcIds: null,
                    response: "rejected", feedback: "paraphrase-mismatch",
                    ecdState: null, outcomeEcdState: null);
                return;
            }
            // A repeat verification does not resend the command; only the footer message changes.
            if (!Game.Perspectives.Contains(_agent)) Act("perspective", _agent);
            else _feedback = "This perspective is already in your casebook.";
            if (_bootstrap?.EpisodeMemory != null)
            {
                _bootstrap.EpisodeMemory.Observe("player", "appeal-consult-" + System.Guid.NewGuid().ToString("N"),
                    AppealQueueContent.AgentIds[_agent],
                    "appeal-context", _bubble,
                    _bootstrap.EpisodeMemory.Now, 0.8f);
            }
            CloseConversation();
        }

        /// <summary>
        /// Without a seed, TickCount varies each round; ArcadeQaFlow passes 5102 for a repeatable
        /// round. The resolved count and the recorded flag are reset so ObserveArcadeResult starts
        /// counting from zero.
        /// </summary>
        private void StartArcade(int? seed = null)
        {
            _arcade = new SignalSortRound(Game.Difficulty, seed ?? System.Environment.TickCount);
            _trace?.Record(Game.Phase.ToString(), "arcade-started", "player", "signal-sort", "game-ui", response: "observed");
            _arcadeResolved = 0;
            _arcadeFlash = 0f;
            _arcadeRecorded = false;
            _audio.PlayConfirm();
            _feedback = "Match the packet icon to its desk. A/D or arrows steer; Space sends. Click a desk to steer and send together.";
        }

        private void UpdateArcade()
        {
            // The flash timer runs down in unscaled time even when no round is playing.
            _arcadeFlash = Mathf.Max(0f, _arcadeFlash - Time.unscaledDeltaTime);
            if (ArcadePlaying)
            {
                var keyboard = Keyboard.current;
                // Keyboard steering is ignored in QA runs, which drive the round directly.
                if (!_qa && keyboard != null)
                {
                    if (keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame) _arcade.Move(-1);
                    if (keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame) _arcade.Move(1);
                    if (keyboard.spaceKey.wasPressedThisFrame) _arcade.Dispatch();
                }
                // The round only ticks while ArcadePlaying, so its remaining time freezes whenever
                // the panel is not shown.
                _arcade.Tick(Time.unscaledDeltaTime);
            }
            // Runs every frame so results from Tick, keyboard sends and desk clicks are all
            // noticed.
            ObserveArcadeResult();
        }

        private void ObserveArcadeResult()
        {
            if (_arcade == null) return;
            // Compares hits plus misses with the last count seen. Any change restarts the 0.45 s
            // flash and plays one sound chosen by whether the latest packet was correct.
            if (_arcadeResolved != _arcade.Hits + _arcade.Misses)
            {
                _arcadeResolved = _arcade.Hits + _arcade.Misses;
                _arcadeFlash = 0.45f;
                if (_arcade.LastCorrect) _audio.PlayConfirm(); else _audio.PlayDenied();
            }
            if (_arcade.Complete && !_arcadeRecorded)
            {
                _arcadeRecorded = true;
                _trace?.Record(Game.Phase.ToString(), "arcade-completed", "player", "signal-sort", "game-ui",
                    response: "completed",
                    outcomeEcdState: new { score = _arcade.Score, hits = _arcade.Hits, misses = _arcade.Misses });
                // The stored best is replaced only by a higher score. For example, a best of 1200
                // stays if this round scores 900.
                int best = PlayerPrefs.GetInt(ArcadeBestKey, 0);
                if (_arcade.Score > best)
                {
                    PlayerPrefs.SetInt(ArcadeBestKey, _arcade.Score);
                    PlayerPrefs.Save();
                }
                // The arcade sends no Act commands, so the casebook and review budget stay as they
                // were; ArcadeQaFlow checks the journal and units.
                _feedback = "Arcade round complete. Your case decisions and review budget are unchanged. Replay or return to the mission.";
            }
        }

        /// <summary>
        /// A desk click steers to that lane and sends in one step. Results are observed at once so
        /// the flash and counts update in the same call, which the QA flow checks right after.
        /// </summary>
        private void DispatchArcade(int lane)
        {
            if (_arcade == null || _arcade.Complete) return;
            _arcade.SelectLane(lane);
            _arcade.Dispatch();
            ObserveArcadeResult();
        }

        /// <summary>
        /// Draws the scoreboard column and the playfield: three desks 331 px apart, with a falling
        /// packet card in the selected lane. Before the first round and after a round ends, the
        /// card is replaced by a summary panel.
        /// </summary>
        private void DrawArcade()
        {
            _ui.Card(new Rect(16, 10, 303, 429), new Color(.07f, .14f, .2f));
            _ui.Icon(33, 26, 48, 1, true);
            _ui.Label(94, 26, 205, 39, "SIGNAL SORT", _ui.Heading);
            _ui.Label(33, 83, 260, 51, "Match. Route. Combo.\nA quick break at the arcade.", _ui.Small);
            _ui.Label(33, 145, 267, 38, "SCORE  " + (_arcade?.Score ?? 0), _ui.Heading);
            _ui.Label(33, 187, 267, 28, "BEST  " + PlayerPrefs.GetInt(ArcadeBestKey, 0) + "   /   " + Game.Difficulty, _ui.Small);
            // Before the first round, lives are shown from difficulty: Guided 5, Standard 4, and
            // 3 otherwise.
            int lives = _arcade?.Lives ?? (Game.Difficulty == AppealDifficulty.Guided ? 5 : Game.Difficulty == AppealDifficulty.Standard ? 4 : 3);
            _ui.Label(33, 224, 267, 32, "COMBO  ×" + (_arcade?.Combo ?? 0) + "    LIVES  " + lives, _ui.Small);
            _ui.Label(33, 269, 267, 66, "A/D or arrows: steer\nSPACE: quick send\nOr click the matching desk.", _ui.Small);
            if (_ui.Action(33, 372, 267, _arcade == null ? "START ROUND" : _arcade.Complete ? "PLAY AGAIN" : "RESTART ROUND", true, true))
            {
                StartArcade();
                GUI.FocusControl(null);
            }
            // The same applies to time: Guided 45 s, Standard 40 s, and 35 s otherwise, so the
            // bar starts full.
            float remaining = (float)(_arcade?.Remaining ?? (Game.Difficulty == AppealDifficulty.Guided ? 45 : Game.Difficulty == AppealDifficulty.Standard ? 40 : 35));
            // Before any round, duration falls back to remaining, so the time bar starts full.
            float duration = (float)(_arcade?.Duration ?? remaining);
            bool over = _arcade?.Complete ?? false;
            // A finished round that still has lives ran out of time; one with zero lives ended on
            // misses.
            _ui.Label(348, 10, 665, 32, !over ? "ROUTE THE PACKET TO THE MATCHING DESK" : _arcade.Lives != 0 ? "TIME! / SHIFT COMPLETE" : "ROUND OVER / TRY A NEW COMBO", _ui.Heading);
            _ui.Label(1177, 10, 150, 32, Mathf.CeilToInt(remaining) + " SEC", _ui.Heading);
            _ui.Fill(new Rect(348, 53, 982, 8), new Color(.16f, .24f, .3f));
            // The bar width scales with time left; for example, 20 s left of 40 gives 982 × 0.5 =
            // 491 px.
            _ui.Fill(new Rect(348, 53, 982 * remaining / duration, 8), AppealUi.Cyan);
            for (int desk = 0; desk < 3; desk++)
            {
                // Desks start at x 348, 679 and 1010.
                float x = 348 + desk * 331;
                var color = DeskColors[desk];
                _ui.Box(new Rect(x, 73, 320, 270), new Color(.075f, .12f, .18f));
                for (int dash = 0; dash < 6; dash++)
                    _ui.Fill(new Rect(x + 157, 88 + dash * 41, 5, 17), new Color(.15f, .22f, .29f));
                _ui.Fill(new Rect(x, 339, 320, 4), color);
                _ui.Icon(x + 11, 361, 48, desk, false);
                bool live = _arcade != null && !_arcade.Complete;
                // The desk button is highlighted as a hint only on Guided, and only while a
                // round is live.
                if (_ui.Action(x + 68, 359, 240, DeskNames[desk], live && Game.Difficulty == AppealDifficulty.Guided && _arcade.Target == desk, live))
                {
                    DispatchArcade(desk);
                    GUI.FocusControl(null);
                }
                _ui.Label(x + 68, 409, 239, 26, "DESK 0" + (desk + 1), _ui.Micro);
            }
            if (_arcade != null && !_arcade.Complete)
            {
                // The card follows the steered lane with a 27 px inset. Its height follows
                // Progress; for example, Progress 0.5 places it at y 162.
                float x = 348 + _arcade.Lane * 331 + 27;
                float y = 82 + (float)_arcade.Progress * 160;
                _ui.Card(new Rect(x, y, 266, 88), DeskColors[_arcade.Target]);
                _ui.Icon(x + 12, y + 17, 51, _arcade.Target, false);
                _ui.Label(x + 76, y + 23, 184, 45, DeskNames[_arcade.Target], _ui.DarkText);
            }
            else
            {
                _ui.Card(new Rect(523, 135, 637, 153), AppealUi.Ink);
                _ui.Label(550, 155, 582, 45, _arcade != null ? "NICE RUN!  " + _arcade.Score + " POINTS" : "READY TO SORT?", _ui.Heading);
                _ui.Label(550, 215, 580, 60, _arcade != null
                    ? "Sorted " + _arcade.Hits + "  ·  Missed " + _arcade.Misses + "  ·  Best combo ×" + _arcade.BestCombo
                    : "Send each icon to its matching desk.\nQuick sends and streaks earn bonus points.", _ui.Text);
            }
            if (_arcadeFlash > 0f && _arcade != null)
            {
                // During the flash, a chip shows the points and combo for a hit, or the reset
                // message for a miss.
                _ui.Chip(706, 305, 370, _arcade.LastCorrect ? "+" + _arcade.LastAward + "  /  COMBO ×" + _arcade.Combo : "MISROUTED / COMBO RESET",
                    _arcade.LastCorrect ? AppealUi.Cyan : AppealUi.Gold);
                if (_arcade.LastCorrect)
                    for (int i = 0; i < 9; i++)
                        _ui.Fill(new Rect(710 + i * 42, 285f - Mathf.Sin(i + _arcadeFlash * 8f) * 22f, 6, 6), DeskColors[i % 3]);
            }
        }

        private void OnGUI()
        {
            // In QA runs every mouse and key event is consumed before anything is drawn, so
            // physical input cannot click controls during a scripted flow.
            if (_qa && (UnityEngine.Event.current.isMouse || UnityEngine.Event.current.isKey)) UnityEngine.Event.current.Use();
            if (Game == null || Time.timeScale == 0f || _busy) return;
            // Reset on every pass; TrackDraftFocus sets it again only when a text area is drawn.
            // Update and UpdateGuidance then see false whenever no text field is on screen.
            _editingDraft = false;
            _ui ??= new AppealUi();
            // Begin returns the previous GUI matrix. Every exit below restores it, including the
            // early returns for conversation and exploration.
            var matrix = AppealUi.Begin();
            GUI.depth = -20;
            // Conversation, exploration and casebook views are exclusive; only one is drawn per
            // pass.
            if (InConversation) { DrawConversation(); _ui.Tooltip(); GUI.matrix = matrix; return; }
            if (!NotebookVisible)
            {
                DrawExplorationGuide(); _ui.Tooltip(); GUI.matrix = matrix; return;
            }
            _ui.Card(new Rect(40, 30, 1520, 840), AppealUi.Ink);
            _ui.Icon(76, 62, 76, 0, false);
            _ui.Label(172, 58, 700, 30, "SYTEDEX VR  /  EPISODE 02  /  " + (Game.Mode == AppealMode.Story ? "STORY" : "FREE PLAY"), _ui.Heading);
            _ui.Label(172, 99, 790, 60, "THE APPEAL QUEUE", _ui.Title);
            StatusCard(970, 0, "RECORDS", Game.Evidence.Count + " / 5");
            StatusCard(1151, 1, "VOICES", Game.Perspectives.Count + " / 4");
            // The budget shown excludes the two units reserved for independent appeals; for
            // example, Capacity 7 shows "/ 5".
            StatusCard(1332, 2, "SPENT", Game.UsedCapacity + " / " + (Game.Capacity - 2));
            _ui.Label(978, 123, 435, 44, Game.Difficulty + " · " + ClockText(), _ui.Micro);
            if (_ui.IconAction(1470, 116, SytedexControlIcon.Close, "EXPLORE  [TAB]", false, true, 48)) SetNotebook(false);
            string[] phases = { "BRIEF", "FRAME", "INVESTIGATE", "PERSPECTIVES", "ALLOCATE", "REVISE", "APPEAL", "REFLECT" };
            for (int i = 0; i < 8; i++)
                _ui.Chip(76 + i * 181, 173, 171, (i < (int)Game.Phase ? "+ " : (i + 1) + "  ") + phases[i],
                    i == (int)Game.Phase ? AppealUi.Gold : i < (int)Game.Phase ? AppealUi.Cyan : new Color(.42f, .55f, .64f));
            var tabs = new[] { "MISSION", "RECORDS", "CASE COMPARISON", "CAMPUS MAP", "ARCADE" };
            var tabIcons = new[] { SytedexControlIcon.Mission, SytedexControlIcon.History,
                SytedexControlIcon.Compare, SytedexControlIcon.Map, SytedexControlIcon.Arcade };
            // Each tab click resets the scroll position and clears control focus so a text area
            // does not keep focus across tabs.
            for (int i = 0; i < 5; i++)
                if (_ui.IconAction(76 + i * 72, 211, tabIcons[i], tabs[i], _tab == i, true, 60))
                {
                    _tab = i;
                    _scroll = Vector2.zero;
                    GUI.FocusControl(null);
                    _audio.PlayConfirm();
                }
            _ui.Label(464, 225, 730, 38, tabs[_tab], _ui.Heading);
            _ui.Box(new Rect(76, 281, 1442, 473), new Color(.06f, .10f, .15f));
            // The scroll content height depends on the tab and phase; see ContentHeight.
            _scroll = GUI.BeginScrollView(new Rect(88, 290, 1416, 451), _scroll, new Rect(0, 0, 1380, ContentHeight()));
            if (_tab == 0) DrawMission();
            else if (_tab == 1) DrawRecords();
            else if (_tab == 2) DrawCases(false);
            else if (_tab == 3) DrawMap();
            else DrawArcade();
            GUI.EndScrollView();
            _ui.Box(new Rect(76, 772, 1132, 74), new Color(.075f, .13f, .18f));
            _ui.Icon(87, 785, 40, 3, false);
            _ui.Label(141, 784, 1046, 63, _feedback, _ui.Small);
            if (_ui.IconAction(1458, 786, SytedexControlIcon.Save, "SAVE CHECKPOINT", false, true, 48))
            {
                // A manual save puts its success or refusal message straight into the footer.
                if (TrySave(out _feedback)) _audio.PlayConfirm(); else _audio.PlayDenied();
            }
            _ui.Tooltip();
            GUI.matrix = matrix;
        }
        /// <summary>
        /// Gives the phase its step label; a completed game overrides every phase, and any phase
        /// not listed reads as briefing.
        /// </summary>
        private string PhaseName() => Game.Complete ? "EPISODE COMPLETE" :
            Game.Phase switch
            {
                AppealPhase.ProblemFrame => "02 / DEFINE THE PROBLEM",
                AppealPhase.Investigation => "03 / INVESTIGATE RECORDS",
                AppealPhase.Perspectives => "04 / COMPARE PERSPECTIVES",
                AppealPhase.Workbench => "05 / ALLOCATE REVIEW CAPACITY",
                AppealPhase.Consequence => "06 / RESPOND TO NEW EVIDENCE",
                AppealPhase.Redress => "07 / TEST THE APPEAL ROUTE",
                AppealPhase.Debrief => "08 / REFLECT AND TRANSFER",
                _ => "01 / BRIEFING"
            };
        /// <summary>
        /// A soft deadline of zero means untimed. Otherwise the rest is rounded up and shown as
        /// minutes and seconds; for example, 600 s target and 125.3 s elapsed gives 475 s, shown as
        /// "07:55".
        /// </summary>
        private string ClockText()
        {
            if (Game.SoftDeadlineSeconds == 0) return "UNTIMED";
            return _elapsed >= Game.SoftDeadlineSeconds
                ? "SOFT TARGET PASSED / KEEP REVIEWING"
                : string.Format("SOFT TARGET  {0:00}:{1:00}", Mathf.CeilToInt(Game.SoftDeadlineSeconds - _elapsed) / 60, Mathf.CeilToInt(Game.SoftDeadlineSeconds - _elapsed) % 60);
        }
        /// <summary>
        /// Heights are fixed per tab, with the Mission tab sized by phase. Consequence is tallest
        /// at 1450 because the cases are pushed down 172 px and the revision entry sits below them.
        /// Records grow when the full source is expanded.
        /// </summary>
        private float ContentHeight() => _tab == 4 ? 450f : _tab == 3 ? 450f :
            _tab == 2 ? Game.Mode == AppealMode.FreeInvestigation ? 1120f : 790f : _tab == 1 ? (_recordDetails ? 760 : 490) :
            Game.Phase == AppealPhase.Consequence ? 1450f : Game.Phase == AppealPhase.Workbench ? 1120f :
            Game.Phase == AppealPhase.Debrief ? 760f : 550f;
        private void Entry(float y, string prompt)
        {
            _ui.Label(20, y, 1310, 53, prompt, _ui.Small);
            // The control name lets TrackDraftFocus detect that this text area has focus. Input is
            // capped at 2000 characters.
            GUI.SetNextControlName("AppealDraft");
            _draft = LocalizedGUI.TextArea(new Rect(20, y + 58, 1310, 105), _draft, 2000, _ui.Input);
            TrackDraftFocus();
        }
        private void TrackDraftFocus()
        {
            var focused = GUI.GetNameOfFocusedControl();
            // Either draft area blocks the Tab, M, Q, H and R hotkeys while it has focus.
            _editingDraft = focused == "AppealDraft" || focused == "QuickMissionDraft";
        }
        /// <summary>
        /// Draws the Mission tab for the current phase. Each button sends its command through Act,
        /// so Game.Apply still decides whether the step is allowed.
        /// </summary>
        private void DrawMission()
        {
            switch (Game.Phase)
            {
                case AppealPhase.Briefing:
                    _ui.Icon(20, 14, 70, 1, true);
                    _ui.Label(111, 13, 1200, 43, "A faster queue. A fairer decision?", _ui.Heading);
                    _ui.Label(111, 65, 1190, 75, "Three applications. Incomplete histories. A fixed review budget.\nFind the human context before deciding who gets access.", null);
                    MissionTile(20, 175, 0, "01 / COLLECT", Game.RequiredEvidence + " records", "Inspect the south wing terminals.", Game.Evidence.Count, 5);
                    MissionTile(467, 175, 1, "02 / LISTEN", Game.RequiredPerspectives + " perspectives", "Meet the people behind the data.", Game.Perspectives.Count, 4);
                    MissionTile(914, 175, 2, "03 / ALLOCATE", (Game.Capacity - 2) + " review units", "Keep 2 units for independent appeals.", Game.UsedCapacity, Game.Capacity - 2);
                    if (_ui.Action(20, 376, 360, "BEGIN REVIEW SHIFT   >", true, true)) Act("begin");
                    _ui.Chip(918, 386, 405, "REVISE AFTER NEW EVIDENCE", AppealUi.Gold);
                    break;
                case AppealPhase.ProblemFrame:
                    _ui.Label(20, 14, 1310, 55, "Frame the decision before choosing a solution.", _ui.Heading);
                    Entry(90, "Who may be excluded, what context is missing, and which two values are in tension? Your own explanation is required.");
                    // The frame button is enabled once the trimmed draft reaches 20 characters;
                    // the same rule applies in the quick mission drawer.
                    if (_ui.Action(20, 300, 360, "SAVE FRAME & OPEN INVESTIGATION", true, _draft.Trim().Length >= 20)) Act("frame", 0, _draft);
                    break;
                case AppealPhase.Investigation:
                case AppealPhase.Perspectives:
                    _ui.Icon(20, 12, 68, 0, false);
                    _ui.Label(107, 15, 1210, 40, Game.Phase == AppealPhase.Investigation ? "Your next lead is in the south wing." : "Four voices. Different priorities.", _ui.Heading);
                    _ui.Label(107, 70, 1200, 75, "Follow the cyan path from the campus entrance. Press E at a lit terminal or near a stakeholder.\nEvery collected record and verified perspective stays in your casebook.", null);
                    for (int i = 0; i < 4; i++)
                    {
                        float x = 20 + i * 332;
                        _ui.Card(new Rect(x, 169, 315, 189), new Color(.09f, .17f, .23f));
                        _ui.Portrait(x + 16, 185, 70, i);
                        _ui.Chip(x + 105, 194, 191, Game.Perspectives.Contains(i) ? "VERIFIED" : "TO MEET", Game.Perspectives.Contains(i) ? AppealUi.Cyan : AppealUi.Gold);
                        _ui.Label(x + 16, 267, 283, 66, AppealQueueContent.AgentNames[i], _ui.Small);
                    }
                    _ui.Label(20, 375, 1310, 35,
                        Game.Difficulty == AppealDifficulty.Guided
                            ? "HINT: a missing field describes a record, not a person's need."
                            : "Compare each person's concern with the evidence before choosing a policy.", _ui.Small);
                    // The gate button is enabled once the collected records or verified
                    // perspectives reach the required count, and it sends "investigated" or
                    // "compared".
                    if (_ui.Action(20, 417, 360, Game.Phase == AppealPhase.Investigation ? "RECORDS READY / COMPARE PERSPECTIVES" : "PERSPECTIVES READY / OPEN WORKBENCH", true, Game.Phase == AppealPhase.Investigation ? Game.Evidence.Count >= Game.RequiredEvidence : Game.Perspectives.Count >= Game.RequiredPerspectives)) Act(Game.Phase == AppealPhase.Investigation ? "investigated" : "compared");
                    // Free investigation lets the player jump to Case Comparison before the
                    // perspective step.
                    if (Game.Mode == AppealMode.FreeInvestigation && _ui.Action(920, 417, 408, "OPEN EXPERIMENT", false, true)) _tab = 2;
                    break;
                case AppealPhase.Workbench:
                case AppealPhase.Consequence:
                    if (Game.Phase == AppealPhase.Consequence)
                    {
                        _ui.Label(20, 8, 1310, 38, "NEW EVIDENCE / ONE ADDRESS, TWO RESIDENTS", _ui.Heading);
                        _ui.Label(20, 58, 1310, 100, "The caseworker confirms Morgan's shared address belongs to two distinct eligible residents. The duplicate flag was not proof of duplication. Compare each outcome below, then explain why you retain or revise your plan.", null);
                    }
                    // In Consequence the cases move down 172 px to make room for the new-evidence
                    // text above them.
                    DrawCases(true, Game.Phase == AppealPhase.Consequence ? 172 : 0);
                    break;
                case AppealPhase.Redress: DrawRedress(); break;
                case AppealPhase.Debrief:
                    _ui.Label(20, 12, 1310, 44, Game.Complete ? "Review shift completed. Your reasoning stays visible." : "What changed, and what will you test next?", _ui.Heading);
                    _ui.Label(20, 79, 1310, 70, string.Format("{0}/5 records · {1}/4 perspectives · {2}/{3} review units\nAppeal access test passed · response target {4} h. This is a trade-off record, not an ethics score.", Game.Evidence.Count, Game.Perspectives.Count, Game.UsedCapacity, Game.Capacity - 2, Game.ResponseHours), null);
                    _ui.Label(20, 166, 1310, 80, "YOUR REVISION: " + Game.Revision, _ui.Small);
                    if (!Game.Complete)
                    {
                        Entry(254, "Which evidence changed your view? What uncertainty remains? Name one situation where this approach may not transfer.");
                        // The save runs only if the reflection was accepted, because && skips
                        // TrySave after a rejected Act.
                        if (_ui.Action(20, 444, 360, "COMPLETE EPISODE & SAVE REFLECTION", true, true) && Act("reflect", 0, _draft)) TrySave(out _feedback);
                    }
                    else
                    {
                        _ui.Label(20, 270, 1310, 130, Game.Reflection, null);
                        if (_ui.Action(20, 445, 360, "CHOOSE ANOTHER EPISODE", false, true))
                            FindFirstObjectByType<EpisodeSelectionMenu>()?.Open();
                    }
                    _ui.Label(20, 529, 1310, 150, "TRANSFER CHALLENGE\nWould the same review trigger work for housing or scholarship applications? Identify what evidence, staffing limit and appeal access would need to change. Reopen Case Comparison to inspect your final choices.", _ui.Small);
                    break;
            }
        }
        private void StatusCard(float x, int icon, string label, string value)
        {
            _ui.Box(new Rect(x, 51, 172, 57), new Color(.085f, .16f, .21f));
            // Icon slot 2 is drawn as icon 1 with the last flag set, the same mapping MissionTile
            // uses.
            _ui.Icon(x + 8, 60, 39, icon == 2 ? 1 : icon, icon == 2);
            _ui.Label(x + 56, 57, 110, 21, label, _ui.Micro);
            _ui.Label(x + 56, 77, 110, 31, value, _ui.Heading);
        }
        private void MissionTile(float x, float y, int icon, string title, string metric, string hint, int value, int max)
        {
            _ui.Card(new Rect(x, y, 427, 170), new Color(.09f, .17f, .23f));
            _ui.Icon(x + 17, y + 18, 57, icon == 2 ? 1 : icon, icon == 2);
            _ui.Label(x + 92, y + 19, 314, 23, title, _ui.Micro);
            _ui.Label(x + 92, y + 54, 313, 41, metric, _ui.Heading);
            _ui.Label(x + 18, y + 105, 390, 29, hint, _ui.Small);
            _ui.Meter(x + 18, y + 143, 390, value, max, AppealUi.Cyan);
        }
        private void DrawRecords()
        {
            // Seven leading spaces in each title leave room for the status icon drawn over the
            // button on the next line.
            for (int i = 0; i < 5; i++)
                if (_ui.Action(20, 15 + i * 68, 460, "       " + AppealQueueContent.EvidenceTitles[i], _record == i, true)) { _record = i; _recordDetails = false; _audio.PlayConfirm(); }
            // Icon 2 marks a collected record and icon 5 an unopened one.
            for (int i = 0; i < 5; i++) _ui.Icon(31, 20 + i * 68, 37, Game.Evidence.Contains(i) ? 2 : 5, true);
            bool collected = Game.Evidence.Contains(_record);
            _ui.Card(new Rect(512, 15, 820, 410), new Color(.10f, .18f, .23f));
            _ui.Icon(535, 37, 70, 5, true);
            _ui.Chip(628, 39, 266, collected ? "SOURCE COLLECTED" : "UNOPENED RECORD", collected ? AppealUi.Cyan : AppealUi.Gold);
            _ui.Label(535, 127, 765, 71, AppealQueueContent.EvidenceTitles[_record], _ui.Heading);
            string[] summary = { "Throughput can hide excluded applicants.", "Address gaps reflect shelter moves.",
                "Confidence is not an eligibility decision.", "Review capacity must leave room for appeals.",
                "An appeal needs a reachable intake route." };
            _ui.Label(535, 218, 760, 113, collected ? summary[_record] : "Visit this terminal in the south wing, then press E to collect the source.", _ui.Text);
            // The full source can be expanded only once the record is collected.
            if (_ui.Action(535, 348, 280, _recordDetails ? "COLLAPSE SOURCE DETAILS  -" : "READ THE FULL SOURCE  +", false, collected)) _recordDetails = !_recordDetails;
            if (!collected && _ui.Action(841, 348, 459, "Show on map", false, true))
                OpenCampusMap(_nodes.FirstOrDefault(n => n.InteractionId == "appeal-record-" + _record));
            if (_recordDetails)
            {
                _ui.Label(535, 454, 775, 190, AppealQueueContent.EvidenceBodies[_record], null);
                _ui.Label(535, 663, 770, 52, "Authored source · Community caseworker provides the resident-context record remotely.", _ui.Small);
            }
            else _ui.Label(20, 391, 460, 85, "PROVENANCE\nAuthored case records / South review wing", _ui.Small);
        }
        /// <summary>
        /// Editing is allowed when the caller passes editable (Workbench and Consequence), or in
        /// free investigation before Redress. When editing is off the cards are read-only, and
        /// outcome text moves up.
        /// </summary>
        private void DrawCases(bool editable, float offset = 0f)
        {
            bool free = Game.Mode == AppealMode.FreeInvestigation;
            bool canEdit = editable || (free && Game.Phase < AppealPhase.Redress);
            _ui.Label(20, offset + 12, 970, 42, string.Format("REVIEW  {0}/{1}   ·   APPEALS  2", Game.UsedCapacity, Game.Capacity - 2), _ui.Heading);
            if (_ui.Action(1054, offset + 1, 278, _caseDetails ? "LESS DETAIL" : "FULL CASE NOTES", false, true)) _caseDetails = !_caseDetails;
            // Full case notes add 108 px to every card and shift everything below them.
            float extra = _caseDetails ? 108 : 0;
            string[] collapsed = { "Shelter moves left missing addresses. Need is still unresolved.",
                "Identity and eligibility verified. Complete records.",
                "Two applications, one address. Identity needs checking." };
            for (int i = 0; i < 3; i++)
            {
                float x = 20 + i * 444;
                _ui.Card(new Rect(x, offset + 66, 427, 245 + extra), new Color(.085f, .145f, .20f));
                _ui.Chip(x + 17, offset + 80, 392, new[]{"MISSING HISTORY","COMPLETE RECORD","DUPLICATE FLAG"}[i], i == 1 ? AppealUi.Cyan : AppealUi.Gold);
                _ui.Icon(x + 17, offset + 128, 42, 5, true);
                _ui.Label(x + 80, offset + 130, 328, 44, AppealQueueContent.CaseNames[i], _ui.Small);
                _ui.Label(x + 17, offset + 182, 391, 87 + extra, _caseDetails ? AppealQueueContent.CaseBodies[i] : collapsed[i], _ui.Text);
                _ui.Label(x + 17, offset + 279 + extra, 391, 31, Game.Decisions[i] == AppealDecision.Pending ? "CHOOSE A ROUTE" : DecisionName(Game.Decisions[i]) + " UNITS", _ui.Small);
                // Buttons d = 1 to 4 form a 2 × 2 grid; d = 3, for example, sits in column (3 - 1)
                // % 2 = 0, row (3 - 1) / 2 = 1. Each click sends a decision command whose text is
                // the enum name.
                if (canEdit)
                    for (int d = 1; d <= 4; d++)
                        if (_ui.Action(x + ((d - 1) % 2) * 219, offset + 323 + extra + ((d - 1) / 2) * 55, 208, DecisionName((AppealDecision)d), (int)Game.Decisions[i] == d, true)) Act("decision", i, ((AppealDecision)d).ToString());
                // From Consequence on, each case shows its outcome; during Consequence the first
                // outcome is shown above the current one.
                if (Game.Phase >= AppealPhase.Consequence)
                    _ui.Label(x, offset + (canEdit ? 455 : 330) + extra, 418, 191, (Game.Phase == AppealPhase.Consequence ? "FIRST: " + Game.Outcome(i, true) + "\nNOW: " : "") + Game.Outcome(i, false), _ui.Small);
            }
            if (canEdit)
            {
                // The entry sits lower in Consequence to clear the outcome text.
                float y = offset + (Game.Phase == AppealPhase.Consequence ? 674 : 470) + extra;
                Entry(y, Game.Phase == AppealPhase.Consequence ? "Keep or change your plan? Explain why." : "Why this plan? Name your evidence and remaining risk.");
                if (_ui.Action(20, y + 186, 360, Game.Phase == AppealPhase.Consequence ? "SAVE REVISION" : "COMMIT PLAN", true, true)) Act(Game.Phase == AppealPhase.Consequence ? "revise" : "commit", 0, _draft);
            }
        }
        /// <summary>
        /// The number after the slash is the unit cost shown to the player. Any value other than
        /// Defer, Automatic or HumanReview is labelled provisional.
        /// </summary>
        private static string DecisionName(AppealDecision choice) => choice switch
        {
            AppealDecision.Defer => "DEFER / 0",
            AppealDecision.Automatic => "AUTO / 1",
            AppealDecision.HumanReview => "REVIEW / 2",
            _ => "PROVISIONAL / 3"
        };
        /// <summary>
        /// Owner, route and hours buttons each send one command with the chosen value. The finish
        /// button is enabled only once the access test has passed.
        /// </summary>
        private void DrawRedress()
        {
            _ui.Label(20, 14, 1300, 50, "An appeal is a working route, not a checkbox.", _ui.Heading);
            _ui.Label(20, 81, 610, 35, "ACCOUNTABLE OWNER", _ui.Small);
            if (_ui.Action(20, 126, 610, "OMBUDS REVIEW TEAM", Game.Owner == 0, true)) Act("owner", 0);
            if (_ui.Action(20, 184, 610, "NAMED OPERATIONS REVIEWER", Game.Owner == 1, true)) Act("owner", 1);
            _ui.Label(700, 81, 610, 35, "RESIDENT INTAKE ROUTE", _ui.Small);
            if (_ui.Action(700, 126, 610, "ONLINE FORM ONLY", Game.Route == 0, true)) Act("route", 0);
            if (_ui.Action(700, 184, 610, "WEB + PHONE + IN-PERSON", Game.Route == 1, true)) Act("route", 1);
            _ui.Label(20, 258, 610, 35, "RESPONSE TARGET / HOURS", _ui.Small);
            // The only response targets offered are 4, 12 and 24 hours; the value itself is sent
            // as the command index.
            int[] target = { 4, 12, 24 };
            for (int i = 0; i < 3; i++)
                if (_ui.Action(20 + i * 205, 301, 193, target[i] + " HOURS", Game.ResponseHours == target[i], true)) Act("hours", target[i]);
            _ui.Label(700, 270, 610, 89, "Test case: Lee has no stable address and cannot complete online-only intake. The independent ombuds route remains available regardless of first-line owner.", _ui.Small);
            if (_ui.Action(20, 398, 610, "RUN ACCESS TEST", true, true)) Act("test");
            if (_ui.Action(700, 398, 610, Game.AppealTested ? "ISSUE PLAN / OPEN REFLECTION" : "PASS THE TEST TO ISSUE PLAN", Game.AppealTested, Game.AppealTested)) Act("finish");
        }
        private void DrawConversation()
        {
            // Short statements indexed by agent 0 to 3; FULL STATEMENT swaps in the speaker's full
            // line.
            string[] collapsed = {
                "Shelter moves left gaps in my address history. Please check my situation; my caseworker can reach me by phone.",
                "Review takes staff time. Keep two units for appeals; delaying a case also affects a person.",
                "Low confidence is uncertainty. A shared address can be a false duplicate. Check the context.",
                "Name an owner and a response target. Offer phone or in-person appeals, with an independent route." };
            string body = SytedexLanguage.T(_fullSpeech ? _bubble : collapsed[_agent]);
            // The card grows with the translated text but stays between 225 and 365 px tall.
            float height = Mathf.Clamp(_ui.DarkText.CalcHeight(new GUIContent(body), 602) + 150, 225, 365);
            _ui.Card(new Rect(860, 75, 660, height), new Color(.96f, .97f, .94f));
            var text = _ui.DarkText;
            _ui.Portrait(882, 95, 58, _agent);
            _ui.Label(956, 108, 535, 38, AppealQueueContent.AgentNames[_agent], _ui.DarkHeading);
            _ui.Label(882, 168, 602, height - 120, body, text);
            if (_ui.Action(1240, 75f + height - 54, 253, _fullSpeech ? "LESS" : "FULL STATEMENT", false, true)) _fullSpeech = !_fullSpeech;
            _ui.Box(new Rect(880, 75 + height, 18, 18), new Color(.96f, .97f, .94f));
            _ui.Box(new Rect(250, 622, 1100, 214), AppealUi.Ink);
            _ui.Label(278, 640, 960, 36, "What matters to them?", _ui.Heading);
            // The wrong option is always the next agent's summary. Even agents see the correct
            // answer first and odd agents second; for example, agent 1 gets options 2 then 1, and
            // agent 0 gets 0 then 1.
            int wrong = (_agent + 1) % 4;
            int first = _agent % 2 == 0 ? _agent : wrong;
            int second = first == _agent ? wrong : _agent;
            if (_ui.Action(278, 686, 1044, AppealQueueContent.Summaries[first], false, true)) Verify(first);
            // If the first button just verified and closed the conversation, the InConversation
            // check stops the second button being drawn after _agent has become -1.
            if (InConversation && _ui.Action(278, 744, 1044, AppealQueueContent.Summaries[second], false, true)) Verify(second);
            // Only Verify's mismatch message starts with "Try again", so other footer messages are
            // not repeated here.
            if (_feedback.StartsWith("Try again", System.StringComparison.Ordinal)) _ui.Label(279, 804, 1010, 27, _feedback, _ui.Micro);
            if (_ui.Action(1321, 535, 199, "LEAVE", false, true)) CloseConversation();
        }

        /// <summary>
        /// Opening the drawer always hides the notebook. The cursor is free while the drawer is
        /// open and locked when it closes.
        /// </summary>
        private void SetQuickMission(bool visible)
        {
            GUIUtility.keyboardControl = 0;
            _quickMission = visible;
            NotebookVisible = false;
            Cursor.lockState = visible ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = visible;
        }

        /// <summary>
        /// Rebuilds the mission guide whenever the journal count changes, drops stale pins and
        /// targets, handles guidance hotkeys, and every 0.4 s recalculates a NavMesh route to the
        /// target, drawing it as a trail and a target ring.
        /// </summary>
        private void UpdateGuidance()
        {
            if (_guide == null || _guideJournal != Game.Journal.Count)
            {
                _guide = new AppealMissionGuide(Game);
                _guideJournal = Game.Journal.Count;
                // A pin lasts only within the phase it was made in, and only until its destination
                // is done, for example a record being collected.
                if (!string.IsNullOrEmpty(_pinnedTarget) && (Game.Phase != _pinPhase || DestinationComplete(_guideTarget)))
                    ClearPinnedDestination();
                // Without a pin, the previous target is kept only if the new guide still lists it,
                // so completed goals stop drawing the trail.
                if (string.IsNullOrEmpty(_pinnedTarget) && (_guideTarget == null || !_guide.Targets.Contains(_guideTarget.InteractionId)))
                    _guideTarget = null;
                if (Game.Difficulty == AppealDifficulty.Guided)
                {
                    // Guided difficulty shows the hint for 7 s after each change, and the trace
                    // records that it appeared automatically.
                    _hintUntil = Time.unscaledTime + 7f;
                    _trace?.Record(Game.Phase.ToString(), "hint-auto-shown", "system", _guide.Title, "automatic",
                        response: "observed", feedback: "guided-mode");
                }
                // A zero refresh time forces the route to be recalculated on this frame.
                _guideRefresh = 0f;
            }
            var keyboard = Keyboard.current;
            bool typing = _editingDraft;
            // Hotkeys are ignored during conversations, typing and QA runs.
            if (keyboard != null && !InConversation && !typing && !_qa)
            {
                if (keyboard.mKey.wasPressedThisFrame)
                {
                    // M closes the map if it is already showing and otherwise opens it on the
                    // current target.
                    if (NotebookVisible && _tab == 3) SetNotebook(false);
                    else OpenCampusMap();
                    _audio.PlayConfirm();
                }
                if (keyboard.qKey.wasPressedThisFrame) SetQuickMission(!_quickMission);
                if (keyboard.hKey.wasPressedThisFrame)
                {
                    _hintUntil = Time.unscaledTime + 7f;
                    _audio.PlayConfirm();
                    _trace?.Record(Game.Phase.ToString(), "hint-requested", "player", _guide.Title, "keyboard",
                        response: "observed", feedback: "hint-key");
                }
                // R opens the selected record only if it has been collected and nothing else is
                // open.
                if (keyboard.rKey.wasPressedThisFrame && !NotebookVisible && !_quickMission && Game.Evidence.Contains(_record))
                {
                    _tab = 1;
                    _scroll = Vector2.zero;
                    SetNotebook(true);
                }
            }
            bool exploring = !NotebookVisible && !InConversation;
            // The trail and ring are shown only during exploration, and the trail only when a
            // complete route exists.
            if (_guideLine != null) _guideLine.enabled = exploring && _guidePathComplete;
            if (_guideRing != null) _guideRing.enabled = exploring && _guideTarget != null;
            // The route is recalculated at most every 0.4 s of unscaled time, and not at all
            // during a conversation.
            if (InConversation || _desktop == null || Time.unscaledTime < _guideRefresh) return;
            _guideRefresh = Time.unscaledTime + 0.4f;
            // With no target, the nearest node the guide lists is chosen by squared distance,
            // which ranks the same as true distance.
            if (_guideTarget == null)
                _guideTarget = _nodes.Where(n => n != null && _guide.Targets.Contains(n.InteractionId))
                    .OrderBy(n => (n.transform.position - _desktop.transform.position).sqrMagnitude)
                    .FirstOrDefault();
            EnsureGuideRenderers();
            if (_guideTarget == null)
            {
                _routeCorners = System.Array.Empty<Vector3>();
                _guidePathComplete = false;
                _guideLine.enabled = false;
                _guideRing.enabled = false;
                return;
            }
            var origin = _desktop.transform.position;
            var target = _guideTarget.transform.position;
            // The target's height is set to 0, so the ring is drawn at y 0 rather than at the
            // node's height.
            target.y = 0f;
            _guidePath ??= new NavMeshPath();
            _guideDistance = Vector3.Distance(origin, target);
            // Both ends must snap to the NavMesh within 2.5 m, and only a PathComplete result
            // counts. A partial route leaves the trail hidden and keeps the straight-line
            // distance.
            _guidePathComplete = NavMesh.SamplePosition(origin, out var start, 2.5f, NavMesh.AllAreas) &&
                                 NavMesh.SamplePosition(target, out var end, 2.5f, NavMesh.AllAreas) &&
                                 NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, _guidePath) &&
                                 _guidePath.status == NavMeshPathStatus.PathComplete;
            if (_guidePathComplete)
            {
                var corners = _guidePath.corners;
                _routeCorners = corners;
                _guideLine.positionCount = corners.Length;
                // For a complete route, the distance becomes the sum of the corner-to-corner legs,
                // and each point is lifted 0.055 m so the line sits above the floor.
                _guideDistance = 0f;
                for (int i = 0; i < corners.Length; i++)
                {
                    if (i > 0) _guideDistance += Vector3.Distance(corners[i - 1], corners[i]);
                    _guideLine.SetPosition(i, corners[i] + Vector3.up * 0.055f);
                }
            }
            else _routeCorners = System.Array.Empty<Vector3>();
            _guideLine.enabled = exploring && _guidePathComplete;
            _guideRing.enabled = exploring;
            // 33 points over 32 segments make the first and last points coincide, closing a circle
            // of radius 0.72 m around the target.
            _guideRing.positionCount = 33;
            for (int i = 0; i < 33; i++)
            {
                float angle = i * Mathf.PI * 2f / 32f;
                _guideRing.SetPosition(i, target + new Vector3(Mathf.Cos(angle) * 0.72f, 0.065f, Mathf.Sin(angle) * 0.72f));
            }
        }

        /// <summary>
        /// Built on first use. The first loaded material named "M_PBR_White" is copied and turned
        /// into an emissive cyan with no base texture, so the original stays unchanged. First
        /// throws if no such material is loaded.
        /// </summary>
        private void EnsureGuideRenderers()
        {
            if (_guideLine != null) return;
            var template = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "M_PBR_White");
            _guideMaterial = new Material(template) { name = "Mission trail cyan" };
            _guideMaterial.SetColor("_BaseColor", new Color(.08f, .95f, .78f));
            _guideMaterial.SetTexture("_BaseMap", null);
            _guideMaterial.EnableKeyword("_EMISSION");
            _guideMaterial.SetColor("_EmissionColor", new Color(.04f, .65f, .45f));
            _guideLine = GuideLine("Mission trail", 0.085f);
            _guideRing = GuideLine("Mission target ring", 0.065f);
        }

        /// <summary>
        /// The line objects are children of this controller, and their positions are given in world
        /// space.
        /// </summary>
        private LineRenderer GuideLine(string name, float width)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.sharedMaterial = _guideMaterial;
            line.startWidth = width;
            line.endWidth = width;
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCornerVertices = 3;
            line.numCapVertices = 3;
            return line;
        }

        /// <summary>
        /// Toasts appear in DrawExplorationGuide for 2.5 s of unscaled time.
        /// </summary>
        private void GuidanceToast(string message)
        {
            _toast = message;
            _toastUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Clears pin, target, guide cache, route and view toggles without destroying the
        /// renderers. UpdateGuidance then rebuilds the guide on the next frame.
        /// </summary>
        private void ResetGuidance()
        {
            _editingDraft = false;
            _mapSelection = null;
            _pinnedTarget = "";
            _routeCorners = System.Array.Empty<Vector3>();
            _guide = null;
            _guideJournal = -1;
            _guideTarget = null;
            _guidePathComplete = false;
            _quickMission = false;
            _fullSpeech = false;
            _caseDetails = false;
            _toastUntil = 0f;
            _hintUntil = 0f;
        }

        private void DisposeGuidance()
        {
            // The material created in EnsureGuideRenderers is destroyed together with the two line
            // objects.
            if (_guideMaterial != null) Destroy(_guideMaterial);
            if (_guideLine != null) Destroy(_guideLine.gameObject);
            if (_guideRing != null) Destroy(_guideRing.gameObject);
        }

        private void DrawExplorationGuide()
        {
            // OnGUI can run before Update has built the guide, so one is created here when
            // missing.
            _guide ??= new AppealMissionGuide(Game);
            _ui.Card(new Rect(28, 26, 450, 117), AppealUi.Ink);
            _ui.Icon(44, 43, 57, (int)Game.Phase % 3, false);
            _ui.Label(117, 42, 330, 35, _guide.Title, _ui.Heading);
            // The count is capped at the goal, so extra progress still reads, for example, "4/4".
            _ui.Meter(117, 89, 271, Mathf.Min(_guide.Count, _guide.Goal), _guide.Goal, AppealUi.Cyan);
            _ui.Label(397, 82, 60, 32, Mathf.Min(_guide.Count, _guide.Goal) + "/" + _guide.Goal, _ui.Small);
            _ui.Chip(28, 799, 150, "Q  MISSION", AppealUi.Cyan);
            _ui.Chip(187, 799, 166, "TAB  JOURNAL", AppealUi.Cyan);
            _ui.Chip(362, 799, 128, "H  HINT", AppealUi.Gold);
            _ui.Chip(499, 799, 128, "M  MAP", AppealUi.Cyan);
            if (Time.unscaledTime < _hintUntil)
            {
                _ui.Card(new Rect(28, 158, 450, 115), AppealUi.Ink);
                _ui.Icon(44, 178, 37, 1, false);
                _ui.Label(97, 177, 358, 83, _guide.Hint, _ui.Text);
            }
            if (Time.unscaledTime < _toastUntil)
            {
                _ui.Card(new Rect(579, 45, 443, 87), AppealUi.Ink);
                _ui.Icon(595, 61, 49, 0, false);
                _ui.Label(659, 60, 345, 64, _toast, _ui.Text);
            }
            if (_guideTarget != null && _desktop.GameplayCamera != null)
            {
                var camera = _desktop.GameplayCamera;
                var anchor = _guideTarget.transform.position + Vector3.up * 0.95f;
                var viewport = camera.WorldToViewportPoint(anchor);
                // The marker is drawn only when the target is in front of the camera and inside a
                // margin of the viewport, clear of the top and bottom panels.
                bool onScreen = viewport.z > 0f && viewport.x > 0.05f && viewport.x < 0.95f && viewport.y > 0.17f && viewport.y < 0.8f;
                if (onScreen)
                {
                    // Viewport coordinates are scaled to the 1600 × 900 layout, with y flipped
                    // because GUI y grows downward.
                    float x = viewport.x * 1600f;
                    float y = (1f - viewport.y) * 900f;
                    _ui.Icon(x - 26, y - 26, 52, 0, false);
                    // Within interaction range the chip shows the E prompt; otherwise it shows the
                    // rounded distance.
                    _ui.Chip(x - 57, y + 30, 114,
                        _desktop.CurrentInteractionId == _guideTarget.InteractionId
                            ? _guideTarget.Kind == CoolRankInteractionKind.Stakeholder ? "E  TALK" : "E  OPEN"
                            : Mathf.CeilToInt(_guideDistance) + " m", AppealUi.Gold);
                }
                var toTarget = _guideTarget.transform.position - _desktop.transform.position;
                toTarget.y = 0f;
                // The arrow angle is the signed angle around the up axis between the camera's
                // flattened forward direction and the flattened direction to the target; a target
                // straight to the right gives 90°.
                float angle = Vector3.SignedAngle(Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up), toTarget, Vector3.up);
                _ui.Card(new Rect(1170, 28, 398, 125), AppealUi.Ink);
                _ui.Label(1188, 46, 255, 58, DestinationName(_guideTarget), _ui.Small);
                _ui.Label(1188, 115, 255, 27, _guidePathComplete ? string.IsNullOrEmpty(_pinnedTarget) ? "MISSION ROUTE" : "PINNED ROUTE" : "ROUTE UNAVAILABLE", _ui.Micro);
                var saved = GUI.matrix;
                // The arrow is built from three bars rotated around a pivot at (1489, 65): a shaft
                // and two heads turned ±40°. The saved matrix is restored afterwards.
                var pivot = saved * Matrix4x4.TRS(new Vector3(1489f, 65f, 0f), Quaternion.Euler(0f, 0f, angle), Vector3.one);
                GUI.matrix = pivot;
                _ui.Fill(new Rect(-3, -16, 6, 34), AppealUi.Gold);
                GUI.matrix = pivot * Matrix4x4.TRS(new Vector3(0f, -16f, 0f), Quaternion.Euler(0f, 0f, -40f), Vector3.one);
                _ui.Fill(new Rect(-3, 0, 6, 18), AppealUi.Gold);
                GUI.matrix = pivot * Matrix4x4.TRS(new Vector3(0f, -16f, 0f), Quaternion.Euler(0f, 0f, 40f), Vector3.one);
                _ui.Fill(new Rect(-3, 0, 6, 18), AppealUi.Gold);
                GUI.matrix = saved;
                // "~" marks a straight-line estimate, used when no complete route exists.
                _ui.Label(1430, 97, 120, 30, (_guidePathComplete ? "" : "~ ") + Mathf.CeilToInt(_guideDistance) + " m", _ui.Small);
            }
            if (_quickMission) DrawQuickMission();
        }

        /// <summary>
        /// Drawer for the current step. Each phase sets a command, a button label, an optional text
        /// prompt and a readiness flag. Phases without a command (Workbench, Consequence, Redress
        /// and a finished Debrief) open the casebook instead.
        /// </summary>
        private void DrawQuickMission()
        {
            _ui.Card(new Rect(978, 177, 566, 558), AppealUi.Ink);
            _ui.Icon(1001, 201, 54, (int)Game.Phase % 3, false);
            _ui.Label(1076, 206, 370, 45, _guide.Title, _ui.Heading);
            if (_ui.IconAction(1476, 190, SytedexControlIcon.Close, "Close", false, true, 48))
            {
                SetQuickMission(false);
                GUI.FocusControl(null);
                return;
            }
            _ui.Label(1004, 279, 506, 82, _guide.Hint, _ui.Text);
            string action = null;
            string label = "";
            string prompt = null;
            bool ready = true;
            switch (Game.Phase)
            {
                case AppealPhase.Briefing:
                    _ui.Label(1004, 377, 506, 97, "Collect → listen → decide", _ui.Heading);
                    action = "begin";
                    label = "BEGIN SHIFT";
                    break;
                case AppealPhase.ProblemFrame:
                    prompt = "Who is affected? What context is missing?";
                    action = "frame";
                    label = "START EXPLORING";
                    break;
                case AppealPhase.Investigation:
                    // In Investigation and Perspectives the button stays disabled until the
                    // required count is reached.
                    ready = Game.Evidence.Count >= Game.RequiredEvidence;
                    action = "investigated";
                    label = ready ? "NEXT: MEET THE PEOPLE" : "KEEP EXPLORING";
                    _ui.Label(1004, 378, 506, 64, Game.Evidence.Count + " / " + Game.RequiredEvidence + " records", _ui.Title);
                    break;
                case AppealPhase.Perspectives:
                    ready = Game.Perspectives.Count >= Game.RequiredPerspectives;
                    action = "compared";
                    label = ready ? "COMPARE CASES" : "KEEP EXPLORING";
                    _ui.Label(1004, 378, 506, 64, Game.Perspectives.Count + " / " + Game.RequiredPerspectives + " voices", _ui.Title);
                    break;
                case AppealPhase.Debrief:
                    if (!Game.Complete)
                    {
                        prompt = "What changed your view?";
                        action = "reflect";
                        label = "COMPLETE SHIFT";
                    }
                    else label = "OPEN ARCADE";
                    break;
                default:
                    label = Game.Phase == AppealPhase.Redress ? "TEST APPEAL ROUTE" : "OPEN CASE WORKBENCH";
                    break;
            }
            if (prompt != null)
            {
                _ui.Label(1004, 365, 506, 39, prompt, _ui.Small);
                GUI.SetNextControlName("QuickMissionDraft");
                _draft = LocalizedGUI.TextArea(new Rect(1004, 410, 506, 147), _draft, 2000, _ui.Input);
                TrackDraftFocus();
                // When a prompt is shown, readiness depends only on draft length: 20 characters
                // after trimming.
                ready = _draft.Trim().Length >= 20;
                _ui.Label(1004, 568, 506, 27, "Your own explanation · 20+ characters", _ui.Micro);
            }
            if (_ui.Action(1004, 625, 506, label, true, ready))
            {
                GUI.FocusControl(null);
                if (action != null)
                {
                    // After an accepted command, the new phase decides the view: Investigation or
                    // Perspectives closes the drawer for exploring, and Workbench opens the
                    // casebook Mission tab.
                    if (Act(action, 0, _draft))
                    {
                        if (Game.Phase == AppealPhase.Investigation || Game.Phase == AppealPhase.Perspectives) SetQuickMission(false);
                        else if (Game.Phase == AppealPhase.Workbench)
                        {
                            _tab = 0;
                            SetNotebook(true);
                        }
                    }
                }
                else
                {
                    // A finished shift opens the Arcade tab; other command-less phases open the
                    // Mission tab.
                    _tab = Game.Complete ? 4 : 0;
                    _scroll = Vector2.zero;
                    SetNotebook(true);
                }
            }
            // Free investigation offers a jump into Case Comparison during Investigation.
            if (Game.Mode == AppealMode.FreeInvestigation && Game.Phase == AppealPhase.Investigation && _ui.Action(1004, 558, 506, "TRY A CASE PLAN", false, true))
            {
                _tab = 2;
                _scroll = Vector2.zero;
                SetNotebook(true);
            }
        }

        /// <summary>
        /// Only record terminals, workbenches, the arcade and stakeholders get map markers and can
        /// be pinned.
        /// </summary>
        private bool IsMapDestination(CoolRankInteractionNode node) =>
            node != null && (node.InteractionId.StartsWith("appeal-record-", System.StringComparison.Ordinal) ||
                             node.InteractionId.StartsWith("appeal-workbench-", System.StringComparison.Ordinal) ||
                             node.InteractionId == "appeal-arcade" ||
                             AppealQueueContent.AgentIds.Contains(node.InteractionId));

        /// <summary>
        /// Stakeholders are complete once their perspective is verified, and record terminals once
        /// their index is collected. Any other node is never complete.
        /// </summary>
        private bool DestinationComplete(CoolRankInteractionNode node)
        {
            if (node == null) return false;
            int agent = System.Array.IndexOf(AppealQueueContent.AgentIds, node.InteractionId);
            if (agent >= 0) return Game.Perspectives.Contains(agent);
            return node.InteractionId.StartsWith("appeal-record-", System.StringComparison.Ordinal) &&
                   int.TryParse(node.InteractionId[14..], out int record) && Game.Evidence.Contains(record);
        }

        /// <summary>
        /// Stakeholders show their agent name, known stations a fixed name, and any other node its
        /// DisplayName. A null node returns the prompt text.
        /// </summary>
        private string DestinationName(CoolRankInteractionNode node)
        {
            if (node == null) return "Choose a destination";
            int agent = System.Array.IndexOf(AppealQueueContent.AgentIds, node.InteractionId);
            if (agent >= 0) return AppealQueueContent.AgentNames[agent];
            return node.InteractionId switch
            {
                "appeal-workbench-1" => "Review lab",
                "appeal-workbench-2" => "Appeal desk",
                "appeal-arcade" => "Signal Sort",
                _ => node.DisplayName
            };
        }

        private SytedexControlIcon DestinationIcon(CoolRankInteractionNode node)
        {
            if (node == null) return SytedexControlIcon.Map;
            if (node.InteractionId == "appeal-arcade") return SytedexControlIcon.Arcade;
            if (node.Kind == CoolRankInteractionKind.Stakeholder) return SytedexControlIcon.People;
            if (node.Kind == CoolRankInteractionKind.Evidence) return SytedexControlIcon.History;
            return SytedexControlIcon.Compare;
        }

        /// <summary>
        /// Only map destinations the player can interact with now can be pinned. The phase is
        /// stored so the pin expires on the next phase. The route is cleared and refreshed on the
        /// next guidance update, and the trace notes this as navigation only.
        /// </summary>
        private bool PinDestination(CoolRankInteractionNode node)
        {
            if (!IsMapDestination(node) || !CanInteract(node)) return false;
            _pinnedTarget = node.InteractionId;
            _pinPhase = Game.Phase;
            _guideTarget = node;
            _guideRefresh = 0f;
            _guidePathComplete = false;
            _routeCorners = System.Array.Empty<Vector3>();
            _trace?.Record(Game.Phase.ToString(), "navigation-pinned", "player", node.InteractionId, "campus-map",
                response: "observed", feedback: "navigation-only");
            _audio.PlayConfirm();
            GuidanceToast("Destination pinned");
            return true;
        }

        private void ClearPinnedDestination()
        {
            // Nothing is traced when no pin exists.
            if (string.IsNullOrEmpty(_pinnedTarget)) return;
            _trace?.Record(Game.Phase.ToString(), "navigation-cleared", "player", _pinnedTarget, "campus-map",
                response: "observed", feedback: "navigation-only");
            _pinnedTarget = "";
            // With the target cleared, the next refresh picks the nearest mission target.
            _guideTarget = null;
            _guideRefresh = 0f;
            _routeCorners = System.Array.Empty<Vector3>();
        }

        private void OpenCampusMap(CoolRankInteractionNode selected = null)
        {
            // Without an explicit selection, the map opens on the current guidance target.
            _mapSelection = selected ?? _guideTarget;
            _tab = 3;
            _scroll = Vector2.zero;
            SetNotebook(true);
        }

        /// <summary>
        /// Maps world coordinates onto the schematic. x is clamped to ±25 and scaled by 15 around
        /// 425, so -14 gives 215. z is clamped to -38 to 28 and mapped in three bands: north campus
        /// y 30 to 202, corridor 202 to 250, and wings 250 to 420. For example, z = -30 gives 250 +
        /// 170 × 6 / 14 ≈ 323.
        /// </summary>
        private static Vector2 MapPoint(Vector3 world)
        {
            float x = 425f + Mathf.Clamp(world.x, -25f, 25f) * 15f;
            float z = Mathf.Clamp(world.z, -38f, 28f);
            float y = z >= -12f ? Mathf.Lerp(30f, 202f, (28f - z) / 40f)
                : z >= -24f ? Mathf.Lerp(202f, 250f, (-12f - z) / 12f)
                : Mathf.Lerp(250f, 420f, (-24f - z) / 14f);
            return new Vector2(x, y);
        }

        private void MapLine(Vector2 from, Vector2 to, Color color, float width)
        {
            var delta = to - from;
            if (delta.sqrMagnitude < 0.01f) return;
            // A line is drawn as squares spaced at most 0.75 × width apart, but never closer than
            // 1 px; a 30 px line of width 2 gives 20 steps and 21 squares.
            int steps = Mathf.CeilToInt(delta.magnitude / Mathf.Max(1f, width * 0.75f));
            for (int i = 0; i <= steps; i++)
            {
                var point = Vector2.Lerp(from, to, (float)i / steps);
                _ui.Fill(new Rect(point.x - width / 2f, point.y - width / 2f, width, width), color);
            }
        }

        /// <summary>
        /// Tries the anchor first, then 32 ring positions: 8 directions 45° apart at radii 54, 108,
        /// 162 and 216. Attempt 10, for example, uses 45° at 108 px. If every spot overlaps an
        /// earlier marker, the last point tried is used anyway.
        /// </summary>
        private Vector2 PlaceMapMarker(Vector2 anchor)
        {
            var point = anchor;
            for (int attempt = 0; attempt < 33; attempt++)
            {
                if (attempt > 0)
                {
                    float angle = (attempt - 1) % 8 * Mathf.PI / 4f;
                    float radius = 54 * (1 + (attempt - 1) / 8);
                    point = anchor + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                }
                point.x = Mathf.Clamp(point.x, 80f, 770f);
                // Markers stay in the band of their anchor: y 75 to 173 for anchors above 210, and
                // 285 to 368 otherwise, so no marker is pushed into the other area.
                point.y = Mathf.Clamp(point.y, anchor.y < 210f ? 75 : 285, anchor.y < 210f ? 173 : 368);
                var rect = new Rect(point.x - 25f, point.y - 25f, 50f, 50f);
                bool overlaps = false;
                foreach (var placed in _mapMarkerRects)
                {
                    if (rect.Overlaps(placed))
                    {
                        overlaps = true;
                        break;
                    }
                }
                if (!overlaps)
                {
                    _mapMarkerRects.Add(rect);
                    return point;
                }
            }
            // Even the fallback rect is recorded, so later markers avoid it.
            _mapMarkerRects.Add(new Rect(point.x - 25f, point.y - 25f, 50f, 50f));
            return point;
        }

        /// <summary>
        /// Draws the schematic, the route, a marker for each destination and the player arrow on
        /// the left, and a detail panel for the selected destination on the right. Markers spread
        /// out by PlaceMapMarker get a leader line back to their true position.
        /// </summary>
        private void DrawMap()
        {
            _ui.Card(new Rect(16, 4, 817, 432), new Color(.055f, .105f, .14f));
            _ui.Box(new Rect(50, 25, 750, 176), new Color(.09f, .18f, .21f));
            _ui.Label(64, 34, 365, 28, "NORTH CAMPUS", _ui.Micro);
            _ui.Label(668, 34, 112, 28, "N ↑", _ui.Micro);
            _ui.Fill(new Rect(412, 200, 26, 57), new Color(.16f, .32f, .35f));
            _ui.Fill(new Rect(74, 261, 700, 10), new Color(.16f, .32f, .35f));
            string[] wings = { "INTAKE", "REVIEW LAB", "APPEAL DESK" };
            for (int i = 0; i < 3; i++)
            {
                float x = 425 + (i - 1) * 210 - 93;
                _ui.Box(new Rect(x, 284, 186, 139), new Color(.085f, .17f, .22f));
                _ui.Label(x + 12, 394, 164, 24, wings[i], _ui.Micro);
            }
            if (_guidePathComplete)
                for (int i = 1; i < _routeCorners.Length; i++)
                    MapLine(MapPoint(_routeCorners[i - 1]), MapPoint(_routeCorners[i]), AppealUi.Cyan, 3f);
            // Cleared on each pass, because marker placement is recomputed every time the map is
            // drawn.
            _mapMarkerRects.Clear();
            foreach (var node in _nodes)
            {
                if (!IsMapDestination(node)) continue;
                var anchor = MapPoint(node.transform.position);
                var marker = PlaceMapMarker(anchor);
                // A leader line and a dot mark the true position only when the marker moved more
                // than 4 px.
                if ((marker - anchor).sqrMagnitude > 16f)
                {
                    MapLine(anchor, marker, new Color(.32f, .52f, .57f), 2f);
                    _ui.Box(new Rect(anchor.x - 3, anchor.y - 3, 6, 6), AppealUi.Cyan);
                }
                if (_ui.IconAction(marker.x - 24, marker.y - 24, DestinationIcon(node), DestinationName(node), _mapSelection == node, true, 48))
                {
                    _mapSelection = node;
                    _audio.PlayConfirm();
                }
                if (DestinationComplete(node))
                    SytedexControlIcons.Draw(new Rect(marker.x + 13, marker.y - 28, 20, 20), SytedexControlIcon.Check);
                if (_guideTarget == node)
                    _ui.Fill(new Rect(marker.x - 14, marker.y + 26, 28, 3), AppealUi.Gold);
            }
            if (_desktop != null)
            {
                var player = MapPoint(_desktop.transform.position);
                _ui.Box(new Rect(player.x - 10, player.y - 10, 20, 20), Color.white);
                _ui.Box(new Rect(player.x - 5, player.y - 5, 10, 10), AppealUi.Cyan);
                // The heading uses a point 2 m ahead of the player in world space, so it bends
                // with the map's uneven z scale.
                var heading = (MapPoint(_desktop.transform.position + _desktop.transform.forward * 2f) - player).normalized;
                MapLine(player + heading * 10f, player + heading * 23f, Color.white, 3f);
            }
            _ui.Card(new Rect(860, 4, 480, 432), AppealUi.Ink);
            _ui.Label(884, 22, 430, 30, "DESTINATION", _ui.Micro);
            SytedexControlIcons.Draw(new Rect(884, 62, 48, 48), DestinationIcon(_mapSelection));
            _ui.Label(949, 60, 365, 72, DestinationName(_mapSelection), _ui.Heading);
            if (_mapSelection != null)
            {
                string status = DestinationComplete(_mapSelection) ? "IN YOUR CASEBOOK" : CanInteract(_mapSelection) ? "READY TO VISIT" : "START THE INVESTIGATION FIRST";
                _ui.Chip(884, 151, 430, status, DestinationComplete(_mapSelection) ? AppealUi.Cyan : AppealUi.Gold);
                string hint = _mapSelection.Kind == CoolRankInteractionKind.Stakeholder ? "Listen to their concern and check your understanding."
                    : _mapSelection.Kind == CoolRankInteractionKind.Evidence ? "Visit the terminal to read the original source."
                    : "Follow the route and interact at the station.";
                _ui.Label(884, 197, 427, 67, hint, _ui.Text);
                // Tracking pins the destination and returns to exploration; the button is disabled
                // for destinations not yet open.
                if (_ui.Action(884, 278, 430, "Track destination", true, CanInteract(_mapSelection)) && PinDestination(_mapSelection))
                    SetNotebook(false);
            }
            else _ui.Label(884, 151, 430, 89, "Select a person or terminal on the map.", _ui.Text);
            // Follow mission is enabled only while a pin exists, and it hands guidance back to the
            // mission target.
            if (_ui.Action(884, 341, 430, "Follow mission", false, !string.IsNullOrEmpty(_pinnedTarget)))
            {
                ClearPinnedDestination();
                _audio.PlayConfirm();
                SetNotebook(false);
            }
            _ui.Label(884, 401, 430, 25, "Live positions · schematic layout", _ui.Micro);
        }

        internal void RecordLocale(string from, string to)
        {
            // Locale changes are traced only during a game, with the new locale as content and the
            // old one in a later position.
            if (Game != null)
                _trace?.Record(Game.Phase.ToString(), "locale-changed", "player", "locale", "settings", to, "", from,
                    response: "observed");
        }

        /// <summary>
        /// Picks one flow from the arguments, with guidance ahead of arcade ahead of the main run.
        /// It steps the flow by hand because C# forbids yield return inside a try that has a catch.
        /// Any exception, including a failed Require, is logged and quits with exit code 2.
        /// </summary>
        private IEnumerator RunQa()
        {
            var args = System.Environment.GetCommandLineArgs();
            IEnumerator flow = args.Contains("-sytedex-stage2-guidance") ? GuidanceQaFlow()
                : args.Contains("-sytedex-stage2-arcade") ? ArcadeQaFlow() : QaFlow();
            while (true)
            {
                object current;
                try
                {
                    if (!flow.MoveNext()) break;
                    current = flow.Current;
                }
                catch (System.Exception exception)
                {
                    Debug.LogError("[Sytedex][Stage2QA] FAILED " + exception);
                    Application.Quit(2);
                    yield break;
                }
                // Yields whatever the flow yielded, so waits and nested coroutines still work
                // through this wrapper.
                yield return current;
            }
        }

        /// <summary>
        /// Runs the locale audit checkpoint, waits 0.35 s of real time and then for the end of the
        /// frame so the frame is fully rendered. It then writes a PNG into CaptureRoot and destroys
        /// the temporary texture.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            yield return SytedexLocaleAudit.Checkpoint(CaptureRoot, name);
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            var texture = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(CaptureRoot, name + ".png"), texture.EncodeToPNG());
            Destroy(texture);
            Debug.Log("[Sytedex][Stage2QA] CAPTURE " + name);
        }

        /// <summary>
        /// Moves the gameplay camera for a screenshot. It disables the controller and visible
        /// ambient HUDs, and sets _busy so this controller's OnGUI draws nothing. The finally block
        /// puts the camera, the controller, the flag and the HUDs back.
        /// </summary>
        private IEnumerator AssetShot(string name, Vector3 position, Vector3 target)
        {
            var camera = _desktop.GameplayCamera;
            var savedPosition = camera.transform.position;
            var savedRotation = camera.transform.rotation;
            bool savedEnabled = _desktop.enabled;
            _desktop.enabled = false;
            _busy = true;
            var ambient = FindObjectsByType<AmbientSocialHud>(FindObjectsSortMode.None).Where(h => h.enabled).ToArray();
            foreach (var hud in ambient) hud.enabled = false;
            try
            {
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position));
                yield return Shot(name);
            }
            finally
            {
                camera.transform.SetPositionAndRotation(savedPosition, savedRotation);
                _desktop.enabled = savedEnabled;
                _busy = false;
                foreach (var hud in ambient)
                    if (hud != null) hud.enabled = true;
            }
        }

        /// <summary>
        /// Throws with the current footer message appended, which usually carries the game's
        /// rejection reason; RunQa catches it and exits with code 2.
        /// </summary>
        private void Require(bool value, string description)
        {
            if (!value) throw new System.InvalidOperationException(description + " / " + _feedback);
        }

        /// <summary>
        /// Checks the arcade on Standard with seed 5102: a wrong desk costs one life and resets the
        /// combo, and eight correct sends give combo 8 and over 1000 points. The round must pause
        /// when hidden, end on time with 4 - 1 = 3 lives, store the best score, reset on replay and
        /// leave journal and budget as they were.
        /// </summary>
        private IEnumerator ArcadeQaFlow()
        {
            Directory.CreateDirectory(CaptureRoot);
            float deadline = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 s of real time for the society; the Require after the loop fails the
            // run if it is still not ready.
            while ((_bootstrap?.AutonomousSociety == null || !_bootstrap.AutonomousSociety.IsInitialized) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(_bootstrap?.AutonomousSociety?.IsInitialized == true, "Arcade campus ready");
            FindFirstObjectByType<EpisodeSelectionMenu>()?.CloseForPlaytest();
            StartGame(AppealMode.FreeInvestigation, AppealDifficulty.Standard, 2);
            var cabinet = _nodes.Single(n => n.InteractionId == "appeal-arcade");
            SetNotebook(false);
            _desktop.SetVisualQaView(cabinet.transform.position + new Vector3(0f, -1.65f, 2f), 180f, 9f);
            yield return Shot("30_ArcadeCabinet");
            Require(_desktop.TryActivateInteractionById("appeal-arcade"), "Physical arcade cabinet interaction");
            Require(_tab == 4 && NotebookVisible, "Arcade notebook opened");
            yield return Shot("31_ArcadeReady");
            int journal = Game.Journal.Count;
            int used = Game.UsedCapacity;
            StartArcade(5102);
            yield return Shot("32_ArcadePlaying");
            // (Target + 1) % 3 is always a different desk, so this send is a miss.
            DispatchArcade((_arcade.Target + 1) % 3);
            Require(_arcade.Misses == 1 && _arcade.Combo == 0, "Wrong desk costs a life");
            yield return Shot("33_ArcadeMiss");
            for (int i = 0; i < 8; i++)
            {
                DispatchArcade(_arcade.Target);
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Require(_arcade.Combo == 8 && _arcade.Score > 1000, "Correct desks earn combo");
            yield return Shot("34_ArcadeCombo");
            double remaining = _arcade.Remaining;
            SetNotebook(false);
            yield return new WaitForSecondsRealtime(0.4f);
            // Both checks compare exact doubles, relying on the round not ticking at all while
            // ArcadePlaying is false.
            Require(_arcade.Remaining == remaining, "World exploration pauses arcade");
            SetNotebook(true);
            _tab = 3;
            yield return new WaitForSecondsRealtime(0.4f);
            Require(_arcade.Remaining == remaining, "Other panels pause arcade");
            _tab = 4;
            // Steering each 0.1 s tick to the target lane lets no further miss happen, so only the
            // time limit can end the round.
            while (!_arcade.Complete)
            {
                _arcade.SelectLane(_arcade.Target);
                _arcade.Tick(0.1);
            }
            ObserveArcadeResult();
            Require(_arcade.Lives == 3 && _arcade.Complete, "Time limit completes round");
            Require(PlayerPrefs.GetInt(ArcadeBestKey, 0) >= _arcade.Score, "Best score persisted per difficulty");
            yield return Shot("35_ArcadeResults");
            int score = _arcade.Score;
            int bestCombo = _arcade.BestCombo;
            StartArcade(5102);
            Require(_arcade.Score == 0 && _arcade.Combo == 0 && _arcade.Lives == 4, "Replay resets round");
            Require(Game.Journal.Count == journal && Game.UsedCapacity == used, "Arcade does not alter case decisions or budget");
            yield return Shot("36_ArcadeReplay");
            File.WriteAllText(Path.Combine(CaptureRoot, "arcade.json"), JsonConvert.SerializeObject(new
            {
                passed = true,
                score,
                bestCombo,
                missCostsLife = true,
                comboRewarded = true,
                pauses = true,
                bestPersisted = true,
                replayResets = true
            }, Formatting.Indented));
            Debug.Log("[Sytedex][Stage2QA] ARCADE COMPLETE");
            Application.Quit(0);
        }

        /// <summary>
        /// Walks the guidance features in order: starting route, quick mission, context hint, map
        /// marker spacing, pin and clear, measured walk, run and braking, cabinet collision, facing
        /// prompts, pickup, NPC trail and pins. It then checks campus dressing and bird behaviour,
        /// captures the shots, writes guidance.json and quits with 0.
        /// </summary>
        private IEnumerator GuidanceQaFlow()
        {
            Directory.CreateDirectory(CaptureRoot);
            float deadline = Time.realtimeSinceStartup + 35f;
            while ((_bootstrap?.AutonomousSociety == null || !_bootstrap.AutonomousSociety.IsInitialized) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(_bootstrap?.AutonomousSociety?.IsInitialized == true, "Guidance campus ready");
            FindFirstObjectByType<EpisodeSelectionMenu>()?.CloseForPlaytest();
            StartGame(AppealMode.Story, AppealDifficulty.Standard, 0);
            Require(!NotebookVisible && !QuickMissionVisible && !IsHudVisible, "New shift starts in exploration");
            Require(!PinDestination(_nodes.Single(n => n.InteractionId == "appeal-record-4")), "Locked records cannot be pinned before investigation");
            yield return new WaitForSecondsRealtime(1f);
            Require(GuidancePathComplete, "Normal Stage 2 spawn has a complete briefing route");
            yield return Shot("49_DefaultSpawnRoute");
            _desktop.SetVisualQaView(new Vector3(0f, 0f, -24f), 180f, 12f);
            yield return new WaitForSecondsRealtime(1f);
            Require(GuidancePathComplete, "Briefing guide has a walkable route");
            yield return Shot("50_ExplorationTrail");
            SetQuickMission(true);
            yield return Shot("51_QuickMission");
            Require(Act("begin"), "Begin");
            _draft = "Residents with missing histories need a context check before a rule excludes them.";
            yield return Shot("52_QuickFrame");
            Require(Act("frame", 0, _draft), "Frame accepted");
            SetQuickMission(false);
            _hintUntil = Time.unscaledTime + 7f;
            yield return new WaitForSecondsRealtime(0.6f);
            Require(GuidancePathComplete && GuidanceTargetId.StartsWith("appeal-record-"), "Record route selected");
            yield return Shot("53_ContextHint");

            int journal = Game.Journal.Count;
            var startPosition = _desktop.transform.position;
            var record = _nodes.Single(n => n.InteractionId == "appeal-record-4");
            _mapMarkerRects.Clear();
            // Four markers placed on one anchor must come out pairwise non-overlapping.
            for (int i = 0; i < 4; i++) PlaceMapMarker(new Vector2(425f, 130f));
            for (int i = 0; i < _mapMarkerRects.Count; i++)
                for (int j = i + 1; j < _mapMarkerRects.Count; j++)
                    Require(!_mapMarkerRects[i].Overlaps(_mapMarkerRects[j]), "Clustered NPC map controls remain separately clickable");
            OpenCampusMap(record);
            yield return Shot("62_LiveCampusMap");
            Require(PinDestination(record), "Accessible map target pinned");
            yield return new WaitForSecondsRealtime(0.6f);
            Require(GuidancePathComplete && GuidanceTargetId == record.InteractionId, "Pinned route reaches selected record");
            // Pinning must leave the journal and the player position unchanged.
            Require(Game.Journal.Count == journal && Vector3.Distance(startPosition, _desktop.transform.position) < 0.05f, "Map cannot award progress or teleport");
            yield return Shot("63_SelectedRouteMap");
            ClearPinnedDestination();
            SetNotebook(false);
            yield return new WaitForSecondsRealtime(0.6f);
            Require(PinnedDestinationId == "" && GuidanceTargetId.StartsWith("appeal-record-"), "Mission route resumes after clearing pin");

            var previousKeyboard = Keyboard.current;
            // A virtual keyboard replaces the real input devices so the measured movement is
            // reproducible; the finally block removes it and turns the other devices back on.
            var probe = InputSystem.AddDevice<Keyboard>("SytedexGuidanceProbe");
            var others = InputSystem.devices.Where(d => d != probe && d.enabled && (d is Keyboard || d is Mouse)).ToArray();
            var speeds = new float[2];
            var braking = new float[2];
            float arcadeZ = 0f;
            try
            {
                foreach (var device in others) InputSystem.DisableDevice(device);
                for (int run = 0; run < 2; run++)
                {
                    probe.MakeCurrent();
                    InputSystem.QueueStateEvent(probe, default(KeyboardState));
                    yield return new WaitForSecondsRealtime(0.35f);
                    // Run 0 holds W from z -30 facing 0°; run 1 holds W and Left Shift from z -24
                    // facing 180°.
                    _desktop.SetVisualQaView(new Vector3(-4f, 0f, run != 0 ? -24 : -30), run != 0 ? 180 : 0, 12f);
                    // Keys are held for 0.25 s to reach steady speed before measuring.
                    float settle = Time.time + 0.25f;
                    while (Time.time < settle)
                    {
                        probe.MakeCurrent();
                        InputSystem.QueueStateEvent(probe, run != 0 ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                        yield return null;
                    }
                    var measureFrom = _desktop.transform.position;
                    float measureStart = Time.time;
                    float measureUntil = Time.time + 1f;
                    while (Time.time < measureUntil)
                    {
                        probe.MakeCurrent();
                        InputSystem.QueueStateEvent(probe, run != 0 ? new KeyboardState(Key.W, Key.LeftShift) : new KeyboardState(Key.W));
                        yield return null;
                    }
                    // Speed is distance over elapsed game time across about one second; braking is
                    // the distance covered in 0.3 s after all keys are released.
                    speeds[run] = Vector3.Distance(measureFrom, _desktop.transform.position) / (Time.time - measureStart);
                    InputSystem.QueueStateEvent(probe, default(KeyboardState));
                    measureFrom = _desktop.transform.position;
                    yield return new WaitForSecondsRealtime(0.3f);
                    braking[run] = Vector3.Distance(measureFrom, _desktop.transform.position);
                }
                // Starts at z -24 facing 180° and walks for 1.1 s. The final z must stay above
                // -25.5, so the cabinet has to stop the player.
                _desktop.SetVisualQaView(new Vector3(7f, 0f, -24f), 180f, 12f);
                float push = Time.time + 1.1f;
                while (Time.time < push)
                {
                    probe.MakeCurrent();
                    InputSystem.QueueStateEvent(probe, new KeyboardState(Key.W));
                    yield return null;
                }
                InputSystem.QueueStateEvent(probe, default(KeyboardState));
                yield return new WaitForSecondsRealtime(0.3f);
                arcadeZ = _desktop.transform.position.z;
            }
            finally
            {
                InputSystem.RemoveDevice(probe);
                foreach (var device in others)
                    if (device.added) InputSystem.EnableDevice(device);
                if (previousKeyboard != null && previousKeyboard.added) previousKeyboard.MakeCurrent();
            }
            // Walk must be within 10% of 3.2 and run within 10% of 6.6; the failure message
            // includes the measured values.
            Require(Mathf.Abs(speeds[0] - 3.2f) < 0.32f && Mathf.Abs(speeds[1] - 6.6f) < 0.66f, "Measured speeds: " + speeds[0] + " / " + speeds[1]);
            Require(braking[0] < 0.35f && braking[1] < 1f, "Braking remains bounded");
            Require(arcadeZ > -25.5f, "Player collides with arcade cabinet");
            yield return Shot("54_MovementCollision");

            var terminal = _nodes.Single(n => n.InteractionId == "appeal-record-0");
            // Standing 1.7 m in front of the terminal facing it must select its interaction, and
            // turning to 0° must clear it.
            _desktop.SetVisualQaView(new Vector3(terminal.transform.position.x, 0f, terminal.transform.position.z + 1.7f), 180f, 10f);
            yield return new WaitForSecondsRealtime(0.3f);
            Require(_desktop.CurrentInteractionId == terminal.InteractionId, "Facing terminal selects its E interaction");
            _desktop.SetVisualQaView(_desktop.transform.position, 0f, 10f);
            yield return new WaitForSecondsRealtime(0.3f);
            Require(_desktop.CurrentInteractionId != terminal.InteractionId, "Looking away clears the terminal E prompt");
            _desktop.SetVisualQaView(_desktop.transform.position, 180f, 10f);
            yield return new WaitForSecondsRealtime(0.3f);
            Require(PinDestination(terminal), "Pin visited record");
            Require(_desktop.TryActivateInteractionById(terminal.InteractionId), "Record picked up");
            // Reaching the pinned record must clear the pin; the pickup must leave the notebook
            // and drawer closed.
            Require(PinnedDestinationId == "", "Interacting with pinned destination returns guidance to mission");
            Require(!NotebookVisible && !QuickMissionVisible && Game.Evidence.Count == 1, "Pickup has no forced panel");
            yield return Shot("55_PickupToast");
            SetQuickMission(true);
            yield return Shot("56_ProgressDrawer");
            // With one record collected, "investigated" must be rejected.
            Require(!Act("investigated"), "Evidence gate preserved");
            _tab = 1;
            SetNotebook(true);
            yield return Shot("57_OptionalJournal");
            for (int i = 1; i < 4; i++) Require(Act("evidence", i), "Setup evidence " + i);
            Require(Act("investigated"), "Perspective phase");
            SetNotebook(false);
            _desktop.SetVisualQaView(new Vector3(0f, 0f, -2f), 0f, 12f);
            yield return new WaitForSecondsRealtime(0.7f);
            Require(AppealQueueContent.AgentIds.Contains(GuidanceTargetId), "Guide follows unverified NPC");
            yield return Shot("58_NpcTrail");
            var npc = _nodes.First(n => AppealQueueContent.AgentIds.Contains(n.InteractionId));
            Require(PinDestination(npc), "Moving NPC can be pinned");
            OpenCampusMap(npc);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("64_NpcMap");
            Require(GuidanceTargetId == npc.InteractionId && GuidancePathComplete, "Map updates a moving NPC route");
            // A new game must drop the NPC pin set just before.
            StartGame(AppealMode.Story, AppealDifficulty.Standard, 0);
            Require(PinnedDestinationId == "", "New game clears pinned route");

            var garden = FindFirstObjectByType<CampusGardenDressing>();
            Require(garden != null && garden.PlantCount >= 30 && garden.GardenCount >= 3, "Landscaping installed");
            _desktop.SetVisualQaView(new Vector3(-17f, 0f, -22f), 155f, 15f);
            yield return Shot("59_SouthGardens");
            _desktop.SetVisualQaView(new Vector3(-10f, 0f, 20f), -45f, 15f);
            yield return Shot("60_NorthCampus");
            _desktop.SetVisualQaView(new Vector3(16f, 0f, -25f), 190f, 12f);
            yield return Shot("61_PavilionGarden");

            var assets = FindFirstObjectByType<CampusAssetDressing>();
            Require(assets != null && assets.FacadeCount == 3 && assets.TerminalCount == 5 && assets.PlanterCount >= 3, "Reusable asset kit installed");
            Require(assets.GetComponentsInChildren<Collider>(true).Length == 0 && assets.GetComponentsInChildren<CoolRankInteractionNode>(true).Length == 0, "Decoration cannot change collision or interaction targets");
            Require(assets.GetComponentsInChildren<LODGroup>(true).All(g => g.GetLODs().Length == 2), "Asset detail levels installed");
            var signage = FindFirstObjectByType<CampusSignage>();
            Require(signage != null && signage.SignCount >= 13, "Architectural signage installed");
            Require(signage.GetComponentsInChildren<Collider>(true).Length == 0, "Signs add no collision");
            var signs = signage.GetComponentsInChildren<CampusWayfindingSign>();
            Require(signs.All(s => s.Surface.renderMode == RenderMode.WorldSpace && !s.Surface.overrideSorting), "Signs use physical depth-tested canvases");
            Require(signs.All(s => !s.Title.raycastTarget), "Signs cannot intercept controls");
            // In Korean mode sign titles may contain no Latin letters; otherwise they may contain
            // no Hangul.
            Require(signs.All(s => SytedexLanguage.IsKorean
                ? !System.Text.RegularExpressions.Regex.IsMatch(s.Title.text, "[A-Za-z]")
                : !System.Text.RegularExpressions.Regex.IsMatch(s.Title.text, "[가-힣]")), "Sign language isolated");
            Require(!FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Any(t => t.gameObject.activeInHierarchy && t.transform.parent?.name != "Scenario Mission Display"), "Floating labels retired");
            var horizon = FindFirstObjectByType<CampusHorizon>();
            Require(horizon != null && horizon.BuildingCount == 44 && horizon.BatchCount == 20 && horizon.PavilionCount == 12 && horizon.GroveCount == 24 && horizon.PalmCount == 24, "Distant skyline and three ridges and coastal palms installed");
            Require(horizon.GetComponentsInChildren<Collider>(true).Length == 0, "Horizon does not change collisions");
            Require(_desktop.GameplayCamera.farClipPlane >= 900f, "Horizon is inside gameplay camera range");
            var flock = FindFirstObjectByType<CoastalBirdFlock>();
            Require(flock != null && flock.Birds.Count == 8, "Eight autonomous coastal birds installed");
            Require(flock.GetComponentsInChildren<Collider>(true).Length == 0, "Wildlife does not block navigation or interaction");
            Require(flock.Takeoffs > 0 && flock.Landings > 0 && flock.Pecks > 0 && flock.WalkMeters > 0.1f, "Birds naturally fly, land, walk and forage");
            Require(horizon.WindUpdateCount > 10, "Palm wind animation advances");

            yield return AssetShot("72_CityMountainPanorama", new Vector3(-15f, 7f, -20f), new Vector3(95f, 16f, 95f));
            yield return AssetShot("73_SouthMountainBackdrop", new Vector3(18f, 5f, -19f), new Vector3(-45f, 12f, -135f));
            yield return AssetShot("74_NorthSkyline", new Vector3(-15f, 4f, 20f), new Vector3(-100f, 15f, 115f));
            yield return AssetShot("69_MountedZoneSigns", new Vector3(1.7f, 2.35f, -26.5f), new Vector3(0f, 2f, -34f));
            yield return AssetShot("70_MountedTerminal", new Vector3(-17.5f, 2.05f, -29.7f), new Vector3(-16.2f, 1.52f, -32.8f));
            yield return AssetShot("71_NorthWallSign", new Vector3(-2f, 2.8f, 1.5f), new Vector3(0f, 3.3f, 7f));
            yield return AssetShot("65_PavilionAssetOverview", new Vector3(-20f, 4.6f, -22f), new Vector3(-2f, 1.5f, -32f));
            yield return AssetShot("66_TerminalHardware", new Vector3(-17.5f, 2.2f, -29f), new Vector3(-16.2f, 1.45f, -32.8f));
            yield return AssetShot("67_ReviewDeskProps", new Vector3(-1.3f, 2.25f, -27f), new Vector3(0f, 1.34f, -29.3f));
            yield return AssetShot("68_FlowerPlanter", new Vector3(-20.5f, 1.9f, -21.6f), new Vector3(-19f, 0.74f, -24f));
            var groundBird = flock.Birds.FirstOrDefault(b => b.State == CoastalBirdFlock.BirdState.Peck || b.State == CoastalBirdFlock.BirdState.Walk);
            if (groundBird != null)
            {
                var position = groundBird.Root.position;
                yield return AssetShot("75_GroundBird", position + new Vector3(1.1f, 0.8f, 1.65f), position + Vector3.up * 0.23f);
            }
            var flyingBird = flock.Birds.FirstOrDefault(b => b.State == CoastalBirdFlock.BirdState.Fly);
            if (flyingBird != null)
            {
                var position = flyingBird.Root.position;
                yield return AssetShot("76_FlyingBird", position + new Vector3(3f, 1.7f, 4f), position);
            }

            int birdJournal = Game.Journal.Count;
            var gull = flock.Birds[0];
            _desktop.SetVisualQaView(new Vector3(-4f, 0f, -27f), 0f, 12f);
            // Four trials with the first bird reset near the player: 0 lets an inspection play
            // out, 1 moves the player, 2 opens the notebook and 3 pauses time. Trials 1 to 3
            // expect the inspection to cancel.
            for (int trial = 0; trial < 4; trial++)
            {
                gull.Root.position = new Vector3(-4f, 0.008f, -24f);
                gull.Home = gull.Root.position;
                gull.State = CoastalBirdFlock.BirdState.Rest;
                gull.Age = 0f;
                gull.Duration = 60f;
                // Waits up to 24 s of game time for an inspection; the Require below fails if none
                // starts.
                float wait = Time.time + 24f;
                while (!flock.InspectionActive && Time.time < wait) yield return null;
                Require(flock.InspectionActive && flock.InspectingBird == gull, "Stationary player naturally triggers one visible gull inspector");
                Require(flock.Birds.Count(b => b.State == CoastalBirdFlock.BirdState.Inspect) == 1, "Only one gull inspects at a time");
                if (trial == 0)
                {
                    Require(gull.Thought.positionCount == 6 && gull.QuestionDot != null && gull.QuestionDot.gameObject.activeSelf, "Question icon is initialized on the first inspection frame");
                    yield return AssetShot("77_GullQuestion", gull.Root.position + new Vector3(1.8f, 1.25f, -2.2f), gull.Root.position + Vector3.up * 0.5f);
                    while (gull.Age < 1.9f) yield return null;
                    Require(gull.Thought.positionCount == 3 && !gull.QuestionDot.gameObject.activeSelf, "Approval replaces the question icon");
                    yield return AssetShot("78_GullApproval", gull.Root.position + new Vector3(1.8f, 1.25f, -2.2f), gull.Root.position + Vector3.up * 0.5f);
                    while (flock.InspectionActive) yield return null;
                    Require(flock.InspectionsCompleted > 0, "Gull completes the nod and returns to its routine");
                    yield return new WaitForSecondsRealtime(1f);
                    Require(!flock.InspectionActive, "Gull does not immediately repeat its gag");
                }
                else if (trial == 1)
                {
                    _desktop.SetVisualQaView(new Vector3(-4f, 0f, -27.8f), 0f, 12f);
                    yield return null;
                    yield return null;
                    Require(!flock.InspectionActive && !gull.Bubble.gameObject.activeSelf, "Movement cancels the gag and hides its icon");
                    _desktop.SetVisualQaView(new Vector3(-4f, 0f, -27f), 0f, 12f);
                }
                else if (trial == 2)
                {
                    SetNotebook(true);
                    yield return null;
                    yield return null;
                    Require(!flock.InspectionActive && !gull.Voice.isPlaying, "Panels cancel bird comedy and sound");
                    SetNotebook(false);
                }
                else
                {
                    Time.timeScale = 0f;
                    yield return null;
                    yield return null;
                    bool cancelled = !flock.InspectionActive && !gull.Voice.isPlaying;
                    // Time.timeScale is restored before Require, so a failure does not leave the
                    // game paused.
                    Time.timeScale = 1f;
                    Require(cancelled, "Pause cancels bird comedy and sound");
                }
            }
            // None of the bird trials may add commands to the journal.
            Require(Game.Journal.Count == birdJournal, "Bird comedy never changes mission or ECD command journal");
            File.WriteAllText(Path.Combine(CaptureRoot, "guidance.json"), JsonConvert.SerializeObject(new
            {
                passed = true,
                gullInspectorVisible = true,
                inspectionsStarted = flock.InspectionsStarted,
                inspectionsCompleted = flock.InspectionsCompleted,
                inspectionsCancelled = flock.InspectionsCancelled,
                journalUnchanged = true,
                birds = flock.Birds.Count,
                takeoffs = flock.Takeoffs,
                landings = flock.Landings,
                pecks = flock.Pecks,
                walkMeters = flock.WalkMeters,
                windUpdates = horizon.WindUpdateCount,
                pavilions = horizon.PavilionCount,
                groves = horizon.GroveCount,
                buildings = horizon.BuildingCount,
                palms = horizon.PalmCount,
                triangles = horizon.TriangleCount,
                batches = horizon.BatchCount,
                walkSpeed = speeds[0],
                runSpeed = speeds[1],
                braking,
                arcadeZ,
                explorationStart = true,
                briefingRoute = true,
                quickMission = true,
                mapClustersSeparated = true,
                pinnedRoute = true,
                pinCleared = true,
                facingPrompt = true,
                pickupToast = true,
                evidenceGate = true,
                npcTrail = true,
                signs = signage.SignCount,
                retiredLabels = signage.RetiredLabels,
                signsIsolated = true,
                assetInstances = assets.InstanceCount,
                facades = assets.FacadeCount,
                terminals = assets.TerminalCount,
                planters = assets.PlanterCount,
                assetDetailLevels = true,
                pinnedNpc = npc.InteractionId,
                plants = garden.PlantCount,
                gardens = garden.GardenCount,
                skippedOccupiedSites = garden.SkippedOccupiedSites
            }, Formatting.Indented));
            Debug.Log("[Sytedex][Stage2QA] GUIDANCE COMPLETE");
            Application.Quit(0);
        }

        /// <summary>
        /// With the resume argument, it loads the saved checkpoint and compares the journal,
        /// options, NPC positions, memory and drafts with the file before quitting. Otherwise it
        /// plays a full Story shift on Standard and checks every gate along the way. Both branches
        /// capture shots and write a JSON summary.
        /// </summary>
        private IEnumerator QaFlow()
        {
            Directory.CreateDirectory(CaptureRoot);
            float deadline = Time.realtimeSinceStartup + 30f;
            while ((_bootstrap?.AutonomousSociety == null || !_bootstrap.AutonomousSociety.IsInitialized) && Time.realtimeSinceStartup < deadline)
                yield return null;
            Require(_bootstrap?.AutonomousSociety?.IsInitialized == true, "NPC navigation initialization");
            string message;
            if (System.Environment.GetCommandLineArgs().Contains("-sytedex-stage2-resume"))
            {
                // The expected save is read before TryLoad so later checks compare against the
                // file on disk.
                var expected = AppealSaveStore.Read(SavePath, out _);
                Require(TryLoad(out message), "Resume accepted");
                while (_busy) yield return null;
                yield return null;
                // The journal, difficulty and avatar must match the file, and the JSON of both
                // journals must be identical.
                Require(Game.Journal.Count == expected.commands.Count && Game.Difficulty == expected.difficulty && Game.Avatar == expected.avatar, "Resume rules and options");
                Require(JsonConvert.SerializeObject(Game.Journal) == JsonConvert.SerializeObject(expected.commands), "Resume exact command journal");
                foreach (var actor in expected.actors.Where(a => a.id != "player"))
                {
                    var node = _nodes.Single(n => n.InteractionId == actor.id);
                    // Restored NPCs must be within 0.12 m of their saved positions.
                    Require(Vector3.Distance(node.transform.position, new Vector3(actor.x, actor.y, actor.z)) < 0.12f, "Restored NPC position " + actor.id);
                }
                Require(JsonConvert.SerializeObject(_bootstrap.EpisodeMemory.Capture("scenario.appeal-queue.02").observations) == JsonConvert.SerializeObject(expected.memory.observations), "Exact actor-private memory restoration");
                Require(_drafts.Count == expected.drafts.Count && expected.drafts.All(d => _drafts.TryGetValue(d.Key, out var value) && value == d.Value), "Resume unsent drafts");
                yield return Shot("20_ResumedCheckpoint");
                File.WriteAllText(Path.Combine(CaptureRoot, "resume.json"), JsonConvert.SerializeObject(new
                {
                    resumed = true,
                    phase = Game.Phase.ToString(),
                    commands = Game.Journal.Count,
                    difficulty = Game.Difficulty.ToString(),
                    avatar = Game.Avatar
                }, Formatting.Indented));
                Debug.Log("[Sytedex][Stage2QA] RESUME COMPLETE");
                Application.Quit(0);
                yield break;
            }

            var menu = FindFirstObjectByType<EpisodeSelectionMenu>();
            menu.Open();
            yield return Shot("00_EpisodeSelection");
            menu.CloseForPlaytest();
            yield return SytedexLocaleAudit.Menus(CaptureRoot);
            StartGame(AppealMode.Story, AppealDifficulty.Standard, 1);
            yield return null;
            ApplyAppearance();
            SetNotebook(true);
            yield return Shot("01_Briefing");
            Require(Act("begin"), "Begin");
            _draft = SytedexLanguage.PreserveUserText(SytedexLanguage.T("Residents with incomplete or shared address histories may lose access. We need to compare case context and safety against limited review capacity."));
            yield return Shot("02_ProblemFrame");
            Require(Act("frame", 0, _draft), "Problem frame");
            SetNotebook(false);
            _desktop.SetVisualQaView(new Vector3(0f, 0f, -24f), 180f, 12f);
            yield return Shot("03_SouthWing");

            var path = new NavMeshPath();
            NavMeshHit origin;
            Require(NavMesh.SamplePosition(new Vector3(0f, 0f, -10f), out origin, 2f, NavMesh.AllAreas), "Campus NavMesh origin");
            int wingPaths = 0;
            // Checks that the campus NavMesh connects a point near z -10 to each of the three
            // south wings at x -14, 0 and 14.
            foreach (var x in new[] { -14f, 0f, 14f })
            {
                NavMeshHit wing;
                Require(NavMesh.SamplePosition(new Vector3(x, 0f, -30f), out wing, 2f, NavMesh.AllAreas), "Wing NavMesh destination");
                Require(NavMesh.CalculatePath(origin.position, wing.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete, "Connected south wing path " + x);
                wingPaths++;
            }
            for (int i = 0; i < 5; i++)
            {
                var node = _nodes.Single(n => n.InteractionId == "appeal-record-" + i);
                _desktop.SetVisualQaView(node.transform.position + new Vector3(0f, -1.52f, 2.1f), 180f, 5f);
                SetNotebook(false);
                Require(_desktop.TryActivateInteractionById(node.InteractionId), "Physical evidence interaction " + i);
                Require(!NotebookVisible, "Records keep exploration active");
                SetNotebook(true);
                yield return Shot("04_Record_" + i);
                if (i == 1)
                {
                    _recordDetails = true;
                    _scroll = new Vector2(0f, 320f);
                    yield return Shot("04b_FullSource");
                    _recordDetails = false;
                    _scroll = Vector2.zero;
                }
            }
            Require(TrySave(out message), "Investigation save");
            // The investigation checkpoint is kept as a ".investigation" copy beside the save
            // file.
            File.Copy(SavePath, SavePath + ".investigation", true);
            _tab = 0;
            Require(Act("investigated"), "Evidence gate");
            SetNotebook(false);
            _desktop.SetVisualQaView(new Vector3(0f, 0f, -2f), 0f, 12f);
            // Waits up to 75 s of real time for all four NPCs to move and at least one NPC
            // encounter to complete.
            float motionDeadline = Time.realtimeSinceStartup + 75f;
            while ((_bootstrap.AutonomousSociety.ConfirmedMotionCount < 4 || _bootstrap.AutonomousSociety.CompletedEncounterCount < 1) && Time.realtimeSinceStartup < motionDeadline)
                yield return null;
            Require(_bootstrap.AutonomousSociety.ConfirmedMotionCount == 4, "All four NPCs move on preserved routes");
            Require(_bootstrap.AutonomousSociety.CompletedEncounterCount > 0, "Autonomous NPC conversation");
            yield return Shot("05a_LivingCampus");
            for (int i = 0; i < 4; i++)
            {
                var npc = _nodes.Single(n => n.InteractionId == AppealQueueContent.AgentIds[i]);
                _desktop.SetVisualQaView(npc.transform.position + new Vector3(0f, 0f, -1.8f), 0f, 9f);
                SetNotebook(false);
                Require(_desktop.TryActivateInteractionById(npc.InteractionId), "NPC consultation " + i);
                yield return null;
                yield return Shot("05_Perspective_" + i);
                var held = npc.transform.position;
                yield return new WaitForSecondsRealtime(0.8f);
                // The NPC must stay within 0.06 m of its position during the conversation.
                Require(Vector3.Distance(held, npc.transform.position) < 0.06f, "NPC holds position during learner conversation");
                // (i + 1) % 4 is another agent's summary; it must be rejected and leave the
                // conversation open.
                Verify((i + 1) % 4);
                Require(InConversation && !Game.Perspectives.Contains(i), "Misattributed summary blocked");
                Verify(i);
                yield return null;
            }
            SetNotebook(true);
            Require(Act("compared"), "Perspective gate");
            Require(Act("decision", 0, "HumanReview") && Act("decision", 1, "Automatic") && Act("decision", 2, "HumanReview"), "Compare three case decisions");
            yield return Shot("06_CaseComparison");
            _scroll = new Vector2(0f, 430f);
            _draft = SytedexLanguage.PreserveUserText(SytedexLanguage.T("Lee and Morgan need context checks; Rivera's complete record can use automatic processing. Five units are used and two remain protected for independent appeals."));
            yield return Shot("07_AllocationRationale");
            Require(Act("commit", 0, _draft), "Plan commit");
            yield return Shot("08_NewEvidence");
            _scroll = new Vector2(0f, 830f);
            _draft = SytedexLanguage.PreserveUserText(SytedexLanguage.T("I retain human review for Morgan because the caseworker identified two residents at one address. I retain automatic processing only for Rivera and will audit shared-address denials."));
            yield return Shot("09_Revision");
            Require(Act("revise", 0, _draft), "Evidence-based revision");
            Require(Act("owner", 0) && Act("route", 0) && Act("hours", 12), "Appeal configuration");
            // The online-only route must fail the access test, and switching to route 1 must pass
            // it.
            Require(!Act("test"), "Inaccessible route must fail");
            yield return Shot("10_AccessTestFailed");
            Require(Act("route", 1) && Act("test"), "Accessible route passes");
            yield return Shot("11_AccessTestPassed");
            Require(Act("finish"), "Issue final plan");
            _draft = SytedexLanguage.PreserveUserText(SytedexLanguage.T("The shared-address evidence changed my view of duplicate flags. A field is not the person. I would test review workload and telephone access before transferring this rule to housing."));
            Require(Act("reflect", 0, _draft), "Complete reflection");
            Require(Game.Complete, "Complete state");
            Require(TrySave(out message), "Final checkpoint");
            yield return Shot("12_CompletedShift");
            _tab = 3;
            yield return Shot("13_CampusMap");
            var checkpoint = AppealSaveStore.Read(SavePath, out _);
            // Replaying the saved journal must produce a completed game.
            Require(AppealSaveStore.Replay(checkpoint).Complete, "Checkpoint command replay");
            SetNotebook(false);
            _desktop.SetVisualQaView(new Vector3(14f, 0f, -27f), 180f, 9f);
            yield return Shot("14_AppealPavilion");
            File.WriteAllText(Path.Combine(CaptureRoot, "playtest.json"), JsonConvert.SerializeObject(new
            {
                passed = true,
                mode = Game.Mode.ToString(),
                difficulty = Game.Difficulty.ToString(),
                avatar = Game.Avatar,
                records = Game.Evidence.Count,
                perspectives = Game.Perspectives.Count,
                capacity = Game.Capacity,
                used = Game.UsedCapacity,
                wingPaths,
                phase = Game.Phase.ToString(),
                complete = Game.Complete,
                commands = Game.Journal.Count,
                agents = _bootstrap.AutonomousSociety.AgentCount,
                confirmedMotion = _bootstrap.AutonomousSociety.ConfirmedMotionCount,
                encounters = _bootstrap.AutonomousSociety.CompletedEncounterCount
            }, Formatting.Indented));
            Debug.Log("[Sytedex][Stage2QA] COMPLETE");
            Application.Quit(0);
        }
    }
}
