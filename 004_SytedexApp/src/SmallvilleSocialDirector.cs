/*
 * Runs a small cast of stakeholder NPCs through personal schedules in a Unity scene. After the
 * scene loads it bakes a runtime NavMesh, attaches a NavMeshAgent to each stakeholder node named
 * in AgentOrder and seats each agent at its workstation. A 0.2 s Update tick then does one of two
 * things. During the perspective-check phase it walks two agents to a forum and holds everyone
 * else still. Otherwise it advances each agent's dwell, pantry and route schedule and starts an
 * encounter when two agents come close. An encounter stops the pair, plays a wave or nod, shows an
 * opening line and applies a social influence plan to beliefs, then awaits a generated reply and
 * frees the pair later. Encounter fields, the learner consultation id and each agent's reserved
 * destination tie these paths together, and Initialize must supply the dialogue provider before
 * the startup coroutine can run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sytedex.Dialogue;
using Sytedex.Social;
using Sytedex.Telemetry;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace Sytedex.App
{
    public sealed partial class SmallvilleSocialDirector : MonoBehaviour
    {
            /// <summary>
            /// Holds agents in AgentOrder order, skipping any id whose stakeholder node was not
            /// found; the position in this list sets speed and avoidance priority in
            /// ConfigureNavigation.
            /// </summary>
            private readonly List<RoamingAgent> _agents = new();
            /// <summary>
            /// Keyed by PairKey; the value is the Time.time at which the pair may meet again.
            /// Entries are overwritten on each meeting and never removed.
            /// </summary>
            private readonly Dictionary<string, float> _pairCooldowns = new();
            /// <summary>
            /// The single random source for dwell lengths, pantry choices, route picks and sampling
            /// offsets. It is created in InitializeAfterScene, so schedule code relies on startup
            /// having run; Update returns early until IsInitialized is set.
            /// </summary>
            private System.Random _scheduleRandom;
            private int _scheduleSeed;
            private IAgentDialogueProvider _dialogue;
            private SocialGraph _graph;
            private BeliefStore _beliefs;
            private AgentEpisodeMemory _episodeMemory;
            private AgentSocialReasoner _socialReasoner;
            private TelemetryLogger _telemetry;
            private AmbientSocialHud _ambientHud;
            private CoolRankVerticalSliceController _verticalSlice;
            private Transform _learner;
            /// <summary>
            /// Pairs that have met at least once, keyed by PairKey; a first meeting waves and every
            /// later one nods.
            /// </summary>
            private readonly HashSet<string> _greetedPairs = new();
            /// <summary>
            /// Cancelled and disposed in OnDestroy; its token goes to dialogue generation so a
            /// pending reply is dropped once the director is gone.
            /// </summary>
            private System.Threading.CancellationTokenSource _lifetime;
            /// <summary>
            /// Update runs its body at most once per 0.2 s of game time; this holds the next
            /// allowed time.
            /// </summary>
            private float _nextTick;
            /// <summary>
            /// Zero means no release is scheduled yet; it is set 8 s after the reply appears, and
            /// Update then calls FinishEncounter.
            /// </summary>
            private float _encounterReleaseAt;
            private RoamingAgent _encounterFirst;
            private RoamingAgent _encounterSecond;
            private bool _encounterRunning;
            /// <summary>
            /// The first encounter is held for one fixed pair; this clears when that pair meets or
            /// when a checkpoint is restored.
            /// </summary>
            private bool _firstEncounterPending = true;
            private bool _started;
            /// <summary>
            /// No encounter may start before this time; startup sets it 5 s out and a checkpoint
            /// restore 8 s out.
            /// </summary>
            private float _encountersEnabledAt;
            /// <summary>
            /// Time at which the one-off hub crossing is sent; startup sets it 4.5 s out, just
            /// before encounters open.
            /// </summary>
            private float _forcedDepartureAt;
            private bool _forcedDepartureIssued;
            /// <summary>
            /// Set by TryJoinEncounter so the learner can join a given encounter once; cleared when
            /// an encounter starts or finishes.
            /// </summary>
            private bool _encounterJoinedByLearner;
            /// <summary>
            /// Handle to the fallback NavMesh data added by BuildFallbackNavigationData; OnDestroy
            /// removes it when valid.
            /// </summary>
            private NavMeshDataInstance _fallbackNavMeshInstance;
            private RoamingAgent _forumResident;
            private RoamingAgent _forumOperations;
            /// <summary>
            /// True while at least one forum participant is still walking; Update keeps calling
            /// TickPerspectiveForumStaging until both arrive.
            /// </summary>
            private bool _forumStagingActive;
            private string _encounterOpening = string.Empty;
            private string _encounterResponse = string.Empty;
            /// <summary>
            /// Plan from the social reasoner for the current pair; it may be null, in which case
            /// the opening comes from OpeningLine and no social telemetry is written.
            /// </summary>
            private SocialInfluencePlan _encounterInfluencePlan;
            private string _activeSocialExposureId = string.Empty;
            private string _activeSocialPropositionId = string.Empty;
            /// <summary>
            /// Incremented once per encounter dialogue and formatted with D4, so the seventh
            /// exposure becomes social-exposure-ambient-0007. Restores keep the larger of saved and
            /// current values so ids do not repeat.
            /// </summary>
            private int _socialExposureSequence;
        /// <summary>
        /// Measured from the start of an encounter, not its end.
        /// </summary>
        private const float PairCooldownSeconds = 42f;
        /// <summary>
        /// Minimum horizontal spacing between a new destination and every other agent's reserved
        /// destination or position; it is compared squared.
        /// </summary>
        private const float DestinationSeparation = 1.25f;
        /// <summary>
        /// Used both for the reserved first pair and for every later pair.
        /// </summary>
        public const float EncounterApproachDistance = 2.25f;
            /// <summary>
            /// Id of the agent held by a learner consultation, or null. Schedules, greetings and
            /// new encounters skip this agent while it is set.
            /// </summary>
            private string _learnerConsultationId;
            /// <summary>
            /// Saved before the consultation stops the agent, so EndLearnerConsultation can send it
            /// back to the same point.
            /// </summary>
            private bool _consultationHadDestination;
            private Vector3 _consultationDestination;
            /// <summary>
            /// Creation order of the agents; IsInitialized needs a node for all four ids, and the
            /// list index feeds ConfigureNavigation.
            /// </summary>
            private static readonly string[] AgentOrder =
            {
                "resident-lee",
                "operations-director",
                "ai-system-engineer",
                "city-ombudsperson"
            };
            /// <summary>
            /// Standing points for the two forum participants, 2.9 m apart along x so they face
            /// each other once there.
            /// </summary>
            private static readonly Vector3 ForumResidentTarget = new(-24.45f, 0f, 19f);
            private static readonly Vector3 ForumOperationsTarget = new(-21.55f, 0f, 19f);

            /// <summary>
            /// One point is picked at random per pantry visit and then jittered within 0.32 m.
            /// </summary>
            public static readonly Vector3[] PantryWaypoints =
            {
                new(-11.45f, 0f, 9.75f),
                new(-13.55f, 0f, 8.35f)
            };
        /// <summary>
        /// True only when every id in AgentOrder produced an agent; Update and the staging methods
        /// do nothing otherwise.
        /// </summary>
        public bool IsInitialized { get; private set; }
            /// <summary>
            /// Triangle vertex count of the active NavMesh after the bake and any fallback build;
            /// zero means nothing walkable was built.
            /// </summary>
            public int RuntimeNavMeshVertexCount { get; private set; }
            /// <summary>
            /// Takes one agent out of its schedule to talk with the learner. Any earlier
            /// consultation ends first, so only one agent is held at a time; an unknown id leaves
            /// no consultation active.
            /// </summary>
            public void BeginLearnerConsultation(string id)
            {
                EndLearnerConsultation();
                var agent = FindAgent(id);
                if (agent == null)
                {
                    return;
                }

                // Finishing the encounter frees the partner and clears the HUD before this agent
                // is taken over.
                if (_encounterRunning && (agent == _encounterFirst || agent == _encounterSecond))
                {
                    FinishEncounter();
                }

                _learnerConsultationId = id;
                // Captured before Stop clears the path, so the agent can resume the same walk
                // afterwards.
                _consultationHadDestination = agent.Navigation != null
                                              && agent.Navigation.isOnNavMesh
                                              && agent.Navigation.hasPath;
                if (_consultationHadDestination)
                {
                    _consultationDestination = agent.Navigation.destination;
                }

                // A seated agent has its NavMeshAgent disabled; standing re-enables it so Stop can
                // act on it before the talking pose is applied.
                EnsureStanding(agent);
                Stop(agent);
                SetConversationPose(agent, true, false);
                FaceLearner(agent);
            }

            /// <summary>
            /// Frees the held agent: it is sent back to its saved destination, or given a 1 s dwell
            /// so the next schedule tick picks a new move. Does nothing when no consultation is
            /// active.
            /// </summary>
            public void EndLearnerConsultation()
            {
                if (_learnerConsultationId == null)
                {
                    return;
                }

                var agent = FindAgent(_learnerConsultationId);
                // Cleared before the null check so a missing agent cannot leave the id held.
                _learnerConsultationId = null;
                if (agent == null)
                {
                    return;
                }

                SetIdle(agent);
                agent.Node.SetTalking(false);
                if (_consultationHadDestination)
                {
                    // SendTo stands the agent and checks for a complete path; on failure it sets a
                    // 2 s dwell instead.
                    SendTo(agent, _consultationDestination, "learner-conversation-finished");
                }
                else
                {
                    agent.DwellUntil = Time.time + 1f;
                }
            }
            public int AgentCount => _agents.Count;
            /// <summary>
            /// Counts agents whose motion TickSchedule has confirmed at least once.
            /// </summary>
            public int ConfirmedMotionCount => _agents.Count(agent => agent.HasConfirmedMotion);
            /// <summary>
            /// Longest stretch any agent's walking animation disagreed with its visible movement,
            /// accumulated in TickSchedule.
            /// </summary>
            public float MaximumAnimationMismatchSeconds { get; private set; }
            /// <summary>
            /// Number of navigation stalls longer than 1 s; each stall is counted once until the
            /// agent moves again.
            /// </summary>
            public int CollisionStopCount { get; private set; }
            /// <summary>
            /// Counts both generated and fallback replies.
            /// </summary>
            public int CompletedEncounterCount { get; private set; }

            /// <summary>
            /// Writes one agent's schedule into a checkpoint; position and yaw are not written
            /// here. The remaining dwell is stored relative to now, so DwellUntil 105 at time 100
            /// gives 5, and a dwell already passed gives 0.
            /// </summary>
            public void CaptureCheckpointSchedule(ActorCheckpoint saved)
            {
                var agent = FindAgent(saved.id);
                if (agent == null) return;
                saved.routeIndex = agent.RouteIndex;
                saved.isWorking = agent.IsWorking;
                saved.socialSequence = _socialExposureSequence;
                saved.dwellRemaining = Mathf.Max(0f, agent.DwellUntil - Time.time);
                var nav = agent.Navigation;
                // A destination is saved only while the agent is on the NavMesh with a path; a
                // seated agent has navigation disabled and saves none.
                saved.hasDestination = nav != null && nav.isOnNavMesh && nav.hasPath;
                if (saved.hasDestination)
                {
                    Vector3 destination = nav.destination;
                    saved.destinationX = destination.x;
                    saved.destinationY = destination.y;
                    saved.destinationZ = destination.z;
                }
            }

            /// <summary>
            /// Applies a checkpoint to one agent and also resets director-wide timing. Any
            /// encounter is finished, the reserved first encounter and the forced hub crossing are
            /// skipped, and encounters pause for 8 s.
            /// </summary>
            public void RestoreCheckpointSchedule(ActorCheckpoint saved)
            {
                var agent = FindAgent(saved.id);
                if (agent == null) return;
                if (_encounterRunning) FinishEncounter();
                // Taking the maximum keeps exposure ids rising when several actors are restored in
                // turn.
                _socialExposureSequence = Math.Max(_socialExposureSequence,
                    saved.socialSequence);
                _firstEncounterPending = false;
                _forcedDepartureIssued = true;
                _encountersEnabledAt = Time.time + 8f;
                // Clamped into the route, so a saved index of 12 on an eight-point route becomes
                // 7.
                agent.RouteIndex = Mathf.Clamp(saved.routeIndex, 0,
                    agent.Route.Count - 1);
                // Remaining dwell is limited to 0 to 300 s and re-based on the current time.
                agent.DwellUntil = Time.time + Mathf.Clamp(
                    saved.dwellRemaining, 0f, 300f);
                var position = new Vector3(saved.x, saved.y, saved.z);
                // An explicit isWorking value wins. When it is null, the agent counts as working
                // if it had no destination, was at route index 0 and lies within 5 cm of its
                // workstation.
                if (saved.isWorking ??
                    (!saved.hasDestination && agent.RouteIndex == 0 &&
                     Vector3.Distance(position, agent.Route[0]) < 0.05f))
                {
                    // SetWorking snaps the agent to Route[0]; the saved position and yaw then
                    // override that placement.
                    Stop(agent);
                    SetWorking(agent, true);
                    agent.Node.transform.SetPositionAndRotation(position,
                        Quaternion.Euler(0f, saved.yaw, 0f));
                    return;
                }
                EnsureStanding(agent);
                var nav = agent.Navigation;
                // The agent is warped only if the saved position samples floor-level NavMesh
                // within 1 m; otherwise it stays where it stands with route index and dwell still
                // restored.
                if (nav != null && nav.isOnNavMesh &&
                    TrySampleWalkable(position, 1f, out var sampled))
                {
                    // Clearing the old path first stops the agent from resuming a stale walk after
                    // the warp.
                    nav.ResetPath();
                    nav.Warp(sampled.position);
                    agent.Node.transform.rotation =
                        Quaternion.Euler(0f, saved.yaw, 0f);
                    agent.HasDestination = false;
                    agent.HasReservedDestination = false;
                    SetWorking(agent, false);
                    if (saved.hasDestination)
                    {
                        SendTo(agent, new Vector3(saved.destinationX,
                            saved.destinationY, saved.destinationZ),
                            "checkpoint-resumed");
                    }
                }
            }
            public int SuccessfulBeliefTransferCount { get; private set; }
            /// <summary>
            /// Both depend on the HUD, so they are false until startup has created it.
            /// </summary>
            public bool IsEncounterVisible => _ambientHud != null && _ambientHud.IsVisible;
            public bool HasCompleteExchange => _ambientHud != null && _ambientHud.HasCompleteExchange;
            public NpcMeetingGesture? CurrentMeetingGesture { get; private set; }
            /// <summary>
            /// Returns -1 when either encounter agent is missing, which is the case whenever no
            /// encounter is running.
            /// </summary>
            public float CurrentEncounterDistance =>
                _encounterFirst?.Node == null || _encounterSecond?.Node == null
                    ? -1f
                    : Vector3.Distance(
                        _encounterFirst.Node.transform.position,
                        _encounterSecond.Node.transform.position);
            /// <summary>
            /// False when no encounter is running, because AgentIsStopped rejects a null agent.
            /// </summary>
            public bool EncounterAgentsAreStopped =>
                AgentIsStopped(_encounterFirst) && AgentIsStopped(_encounterSecond);
            public bool EncounterAgentsUseWalkingAnimation =>
                AgentUsesWalkingAnimation(_encounterFirst)
                || AgentUsesWalkingAnimation(_encounterSecond);
            public bool EncounterUsesGreetingAnimation =>
                AgentUsesState(_encounterFirst, "Base Layer.Greet")
                || AgentUsesState(_encounterSecond, "Base Layer.Greet");
            /// <summary>
            /// A nod counts whether the animator plays the affirm state or the gesture controller
            /// nods, matching the two paths in PlayAffirm.
            /// </summary>
            public bool EncounterHasActiveNod =>
                AgentUsesState(_encounterFirst, "Base Layer.Affirm")
                || AgentUsesState(_encounterSecond, "Base Layer.Affirm")
                || _encounterFirst?.ConversationGesture?.IsNodding == true
                || _encounterSecond?.ConversationGesture?.IsNodding == true;
            public bool EncounterHasConversationalHandGesture =>
                _encounterFirst?.ConversationGesture?.AreConversationalHandsActive == true
                || _encounterSecond?.ConversationGesture?.AreConversationalHandsActive == true;
            public bool ArePerspectiveForumAgentsReady =>
                _forumResident?.IsForumReady == true && _forumOperations?.IsForumReady == true;

            /// <summary>
            /// The learner may join only a running, not yet joined encounter whose reply is shown,
            /// from within 3.35 m of the pair's midpoint. With agents at x -1 and 1 the midpoint is
            /// x 0, so a learner 3 m to the side can join.
            /// </summary>
            public bool CanLearnerJoin(Vector3 learnerPosition)
            {
                if (!_encounterRunning || _encounterJoinedByLearner || !HasCompleteExchange
                    || _encounterFirst?.Node == null || _encounterSecond?.Node == null)
                {
                    return false;
                }

                Vector3 center = (_encounterFirst.Node.transform.position
                    + _encounterSecond.Node.transform.position) * 0.5f;
                return Vector3.Distance(learnerPosition, center) <= 3.35f;
            }

            /// <summary>
            /// Label shows both names in upper case, or a generic label when no encounter is
            /// running.
            /// </summary>
            public string LearnerJoinLabel => _encounterFirst != null && _encounterSecond != null
                ? "JOIN  "
                  + _encounterFirst.Name.ToUpperInvariant()
                  + " + "
                  + _encounterSecond.Name.ToUpperInvariant()
                : "JOIN DISCUSSION";

            /// <summary>
            /// Joins at most once per encounter. It records the join with the vertical slice and
            /// writes a social event with the player as speaker and the first agent as listener.
            /// </summary>
            public bool TryJoinEncounter(Vector3 learnerPosition)
            {
                if (!CanLearnerJoin(learnerPosition))
                {
                    return false;
                }

                _encounterJoinedByLearner = true;
                _ambientHud?.ShowJoined();
                _verticalSlice?.RecordAmbientDiscussionJoin(
                    _encounterFirst.Id,
                    _encounterFirst.Name,
                    _encounterSecond.Id,
                    _encounterSecond.Name,
                    _encounterOpening,
                    _encounterResponse,
                    _activeSocialExposureId,
                    _activeSocialPropositionId);
                // The transferred list names one priority proposition per agent, built from the
                // agent ids.
                _telemetry?.Log(new SocialEvent
                {
                    scenarioId = CoolRankVerticalSliceController.ScenarioId,
                    socialExposureId = _activeSocialExposureId,
                    speakerId = "player",
                    listenerId = _encounterFirst.Id,
                    propositionId = _activeSocialPropositionId,
                    dayPhase = "ambient-discussion-joined",
                    locationId = "operations-center-hub",
                    transferredPropositions = new List<string>
                    {
                        $"proposition.{_encounterFirst.Id}.priority",
                        $"proposition.{_encounterSecond.Id}.priority"
                    }
                });

                return true;
            }

            /// <summary>
            /// Stores the dependencies and supplies a fresh belief store and episode memory when
            /// none are given. Seeding happens before the reasoner is built so it plans from seeded
            /// beliefs. The startup coroutine begins here only if the component is active;
            /// otherwise Start begins it.
            /// </summary>
            public void Initialize(
                IAgentDialogueProvider dialogue,
                SocialGraph graph,
                BeliefStore beliefs,
                TelemetryLogger telemetry,
                AgentEpisodeMemory episodeMemory = null)
            {
                _dialogue = dialogue;
                _graph = graph;
                _beliefs = beliefs ?? new BeliefStore();
                _episodeMemory = episodeMemory ?? new AgentEpisodeMemory(128);
                // Runs on every Initialize call, against either the supplied or the new store.
                AgentSocialReasoner.SeedCoolRankBeliefs(_beliefs);
                _socialReasoner = new AgentSocialReasoner(_beliefs, _graph);
                _telemetry = telemetry;
                if (!_started && isActiveAndEnabled)
                {
                    StartCoroutine(InitializeAfterScene());
                }
            }

            /// <summary>
            /// Covers an Initialize that ran while the object was inactive. Without a dialogue
            /// provider nothing starts, so Initialize must still be called.
            /// </summary>
            private void Start()
            {
                if (!_started && _dialogue != null)
                {
                    StartCoroutine(InitializeAfterScene());
                }
            }

            /// <summary>
            /// Guarded by _started so the two entry points run startup once between them.
            /// </summary>
            private IEnumerator InitializeAfterScene()
            {
                if (_started)
                {
                    yield break;
                }

                _started = true;
                _lifetime = new System.Threading.CancellationTokenSource();
                _scheduleSeed = ResolveScheduleSeed();
                _scheduleRandom = new System.Random(_scheduleSeed);
                // Waiting one frame lets other scene objects finish their own setup before they
                // are looked up.
                yield return null;
                _verticalSlice = FindFirstObjectByType<CoolRankVerticalSliceController>();

                CoolRankInteractionNode[] stakeholderNodes = FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None)
                    .Where(node => node.Kind == CoolRankInteractionKind.Stakeholder)
                    .ToArray();
                // The NavMesh must exist before agents are added or warped, since both need an
                // on-mesh position.
                BuildRuntimeNavigation(stakeholderNodes);

                foreach (string agentId in AgentOrder)
                {
                    CoolRankInteractionNode node = stakeholderNodes
                        .FirstOrDefault(item => string.Equals(item.InteractionId, agentId, System.StringComparison.Ordinal));
                    if (node == null)
                    {
                        continue;
                    }

                    var route = BuildDefaultRoute(agentId);
                    // Route[1] is sampled within 3 m for a floor-level standing point; the node
                    // moves there only on success.
                    bool sampledStandPoint = TrySampleWalkable(route[1], 3f, out var stand);
                    if (sampledStandPoint)
                    {
                        node.transform.position = stand.position;
                    }

                    // Reuses an existing NavMeshAgent or adds one.
                    var navigation = node.GetComponent<NavMeshAgent>();
                    if (navigation == null)
                    {
                        navigation = node.gameObject.AddComponent<NavMeshAgent>();
                    }

                    if (navigation == null)
                    {
                        Debug.LogError($"[Sytedex][Smallville] Could not attach NavMeshAgent to {node.name}.");
                        continue;
                    }

                    // The index is the count of agents created so far, so a skipped id leaves no
                    // gap in speeds or priorities.
                    ConfigureNavigation(navigation, _agents.Count);
                    // A warp places the agent on the sampled point even if it was enabled slightly
                    // off the mesh.
                    if (sampledStandPoint && navigation.isOnNavMesh)
                    {
                        navigation.Warp(stand.position);
                    }

                    var animator = node.GetComponentInChildren<Animator>(true);
                    NpcConversationGesture conversationGesture = null;
                    if (animator != null)
                    {
                        conversationGesture = animator.GetComponent<NpcConversationGesture>();
                        if (conversationGesture == null)
                        {
                            conversationGesture = animator.gameObject.AddComponent<NpcConversationGesture>();
                        }
                        conversationGesture.Initialize(animator);
                    }
                    // BaseSpeed is read after ConfigureNavigation so Stop can restore it after
                    // forum walking changes speed. Start dwells are staggered 0.6 s apart: 5, 5.6,
                    // 6.2 and 6.8 s.
                    var agent = new RoamingAgent
                    {
                        Id = agentId,
                        Name = node.DisplayName,
                        Node = node,
                        Navigation = navigation,
                        Animator = animator,
                        ConversationGesture = conversationGesture,
                            BaseSpeed = navigation.speed,
                        Route = route,
                        RouteIndex = 0,
                        DwellUntil = Time.time + 5f + _agents.Count * 0.6f
                    };
                    _agents.Add(agent);
                    // Seats the agent at Route[0] and disables its NavMeshAgent until it next
                    // stands.
                    SetWorking(agent, true);
                }

                _ambientHud = GetComponent<AmbientSocialHud>();
                if (_ambientHud == null)
                {
                    _ambientHud = gameObject.AddComponent<AmbientSocialHud>();
                }

                var player = FindFirstObjectByType<DesktopThirdPersonController>();
                // The HUD uses the player's gameplay camera, or Camera.main when no player
                // controller is found.
                _ambientHud.Initialize(player != null ? player.GameplayCamera : Camera.main);
                // Avatar transform first, then the controller's own transform; a null learner
                // turns off greetings and learner facing.
                _learner = player != null && player.PlayerAvatar != null
                    ? player.PlayerAvatar.transform
                    : player != null ? player.transform : null;

                IsInitialized = _agents.Count == AgentOrder.Length;
                _encountersEnabledAt = Time.time + 5f;
                // The hub crossing is sent 0.5 s before encounters open, so the reserved pair is
                // already walking toward each other.
                _forcedDepartureAt = Time.time + 4.5f;
                if (!IsInitialized)
                {
                    Debug.LogWarning($"[Sytedex][Smallville] Expected 4 agents, found {_agents.Count}.");
                }
                else
                {
                    Debug.Log($"[Sytedex][Smallville] Four personal schedules and proximity encounters are active. Roaming seed={_scheduleSeed}.");
                }
            }

            /// <summary>
            /// Each 0.2 s tick greets the learner when near. It then either handles the
            /// perspective-check phase, or runs encounters and per-agent schedules. A time scale of
            /// zero freezes all of it.
            /// </summary>
            private void Update()
            {
                if (Time.timeScale == 0f || !IsInitialized || Time.time < _nextTick)
                {
                    return;
                }

                // SetWalking and RotateTowardMovement size their steps on this 0.2 s period.
                _nextTick = Time.time + 0.2f;
                bool performingWalkUp = _verticalSlice != null
                    && _verticalSlice.CurrentPhase == Scenario.ScenarioPhase.PerspectiveCheck;
                TryGreetLearner();

                if (performingWalkUp)
                {
                    if (_encounterRunning)
                    {
                        FinishEncounter();
                    }

                    // Staging starts once per phase. When both participants arrive the flag drops
                    // and ArePerspectiveForumAgentsReady holds it off, so later ticks fall through
                    // to PauseAll.
                    if (!_forumStagingActive && !ArePerspectiveForumAgentsReady)
                    {
                        StagePerspectiveForumAgents();
                    }

                    if (_forumStagingActive)
                    {
                        TickPerspectiveForumStaging();
                        return;
                    }

                    // Stop does not clear IsForumReady, so pausing the arrived pair keeps them
                    // ready.
                    PauseAll();
                    return;
                }

                if (_encounterRunning)
                {
                    // Facing is refreshed each tick so the pair stays turned toward each other
                    // while talking.
                    FaceEachOther(_encounterFirst, _encounterSecond);
                    // A zero release time means the reply has not arrived, so the encounter stays
                    // open.
                    if (_encounterReleaseAt > 0f && Time.time >= _encounterReleaseAt)
                    {
                        FinishEncounter();
                    }
                }

                // Once, shortly after entry, release the blocking pair into the hub.
                if (!_forcedDepartureIssued && Time.time >= _forcedDepartureAt)
                {
                    // The flag is set before sending, so a rejected path is not retried; SendTo
                    // gives that agent a 2 s dwell instead.
                    _forcedDepartureIssued = true;
                    SendTo(FindAgent("operations-director"), new Vector3(-0.45f, 0f, 3.5f), "scheduled-hub-crossing");
                    SendTo(FindAgent("ai-system-engineer"), new Vector3(0.45f, 0f, 3.5f), "scheduled-hub-crossing");
                }

                if (!_encounterRunning && Time.time >= _encountersEnabledAt)
                {
                    TryStartEncounter();
                }

                // Encounter agents skip their schedule until FinishEncounter releases them with a
                // dwell.
                foreach (var agent in _agents)
                {
                    if (agent != _encounterFirst && agent != _encounterSecond)
                    {
                        TickSchedule(agent);
                    }
                }
            }

            /// <summary>
            /// Advances one agent's schedule. A consulting agent only faces the learner, and a
            /// greeting agent is left to its coroutine. A walking agent gets animation, motion
            /// checks and stall checks. An arriving agent picks a dwell and sits or idles, and when
            /// the dwell ends the agent goes to the pantry or a new route point.
            /// </summary>
            private void TickSchedule(RoamingAgent agent)
            {
                if (agent != null && agent.Id == _learnerConsultationId)
                {
                    FaceLearner(agent);
                    return;
                }

                if (agent.IsGreeting)
                {
                    return;
                }

                var navigation = agent?.Navigation;
                if (navigation == null)
                {
                    return;
                }

                // Moving means a path is pending or the remaining distance exceeds stopping
                // distance plus 0.08 m. With stopping distance 0.16 a remaining 0.2 m counts as
                // arrived, since 0.2 is not above 0.24.
                bool hasActivePath = navigation.enabled && navigation.isOnNavMesh
                    && (navigation.pathPending || navigation.remainingDistance > navigation.stoppingDistance + 0.08f);
                bool visiblyMoving = hasActivePath && HasVisibleLocomotion(navigation);
                RotateTowardMovement(agent);
                // Motion is confirmed once per agent, the first time speed exceeds 0.2 m/s
                // (squared 0.04) on a settled path.
                if (visiblyMoving && !agent.HasConfirmedMotion && !navigation.pathPending
                    && navigation.velocity.sqrMagnitude > 0.04f)
                {
                    agent.HasConfirmedMotion = true;
                    Debug.Log($"[Sytedex][Smallville] Motion confirmed for {agent.Id}: "
                              + $"speed={navigation.velocity.magnitude:F2}m/s.");
                }

                SetWalking(agent, visiblyMoving);
                bool usesWalkingAnimation = AgentUsesWalkingAnimation(agent);
                // Adds Time.deltaTime while visible movement and the walking animation disagree,
                // and resets once they agree.
                if (visiblyMoving != usesWalkingAnimation)
                {
                    agent.AnimationMismatchDuration += Time.deltaTime;
                    MaximumAnimationMismatchSeconds = Mathf.Max(
                        MaximumAnimationMismatchSeconds,
                        agent.AnimationMismatchDuration);
                }
                else
                {
                    agent.AnimationMismatchDuration = 0f;
                }

                // A stall is an active, settled path with speed under 0.1 m/s (squared 0.01); it
                // is counted once it lasts over 1 s.
                if (hasActivePath && !navigation.pathPending && navigation.velocity.sqrMagnitude < 0.01f)
                {
                    if (agent.BlockedSince <= 0f)
                    {
                        agent.BlockedSince = Time.time;
                    }

                    if (!agent.BlockCounted && Time.time - agent.BlockedSince > 1f)
                    {
                        agent.BlockCounted = true;
                        CollisionStopCount++;
                        Debug.LogWarning($"[Sytedex][MotionQA] Navigation stall for {agent.Id}.");
                    }
                }
                else
                {
                    agent.BlockedSince = 0f;
                    agent.BlockCounted = false;
                }

                if (hasActivePath)
                {
                    return;
                }

                // HasDestination still set with no active path means the agent just arrived.
                if (navigation.enabled && navigation.isOnNavMesh && agent.HasDestination)
                {
                    agent.HasDestination = false;
                    agent.HasReservedDestination = false;
                    // Next's upper bound is exclusive, so pantry dwell is 5 to 8 s, workstation
                    // dwell 7 to 10 s and other points 2.5 to 4.5 s.
                    float dwell = agent.IsInPantry
                        ? 5f + _scheduleRandom.Next(0, 4)
                        : agent.RouteIndex == 0 ? 7f + _scheduleRandom.Next(0, 4) : 2.5f + _scheduleRandom.Next(0, 3);
                    agent.DwellUntil = Time.time + dwell;
                    // Only the workstation seats the agent, which teleports it onto Route[0];
                    // every other stop idles on the spot.
                    if (agent.RouteIndex == 0 && !agent.IsInPantry)
                    {
                        SetWorking(agent, true);
                    }
                    else
                    {
                        SetIdle(agent);
                    }

                    LogActivity(agent, agent.IsInPantry ? "pantry-break" : "dwelling", $"route-{agent.RouteIndex}");
                    return;
                }

                if (Time.time < agent.DwellUntil)
                {
                    return;
                }

                // This only changes the pose; TrySendTo stands the agent up again before pathing.
                SetWorking(agent, false);
                // A 24% chance sends a non-pantry agent to the pantry; an agent leaving the pantry
                // goes straight to a route point.
                if (!agent.IsInPantry && _scheduleRandom.NextDouble() < 0.24d)
                {
                    agent.IsInPantry = true;
                    SendToRandomizedPantryPoint(agent);
                    return;
                }

                agent.IsInPantry = false;
                int routeIndex = ChooseNextRouteIndex(agent);
                // Recording the previous index lets the next pick avoid an immediate return.
                agent.PreviousRouteIndex = agent.RouteIndex;
                agent.RouteIndex = routeIndex;
                SendToRandomizedRoutePoint(agent, $"random-route-{agent.RouteIndex}");
            }

            /// <summary>
            /// Finishes any encounter, stops every agent and sends the two forum participants to
            /// their targets. It returns true only if both paths were accepted. Staging turns on if
            /// either was, so later ticks can retry the other.
            /// </summary>
            public bool StagePerspectiveForumAgents()
            {
                if (!IsInitialized)
                {
                    return false;
                }

                if (_encounterRunning)
                {
                    FinishEncounter();
                }

                _forumResident = FindAgent("resident-lee");
                _forumOperations = FindAgent("operations-director");
                if (_forumResident == null || _forumOperations == null)
                {
                    return false;
                }

                foreach (var agent in _agents)
                {
                    Stop(agent);
                }

                _forumResident.IsForumReady = false;
                _forumOperations.IsForumReady = false;
                bool residentSent = SendToForum(_forumResident, ForumResidentTarget, "perspective-forum-resident");
                bool operationsSent = SendToForum(_forumOperations, ForumOperationsTarget, "perspective-forum-operations");
                _forumStagingActive = residentSent || operationsSent;
                return residentSent && operationsSent;
            }

            /// <summary>
            /// Works like SendTo, but also resets the stall-progress tracking and scales walking
            /// speed to path length. A 36 m path gives 2.0, clamped up to 2.2 m/s; a 45 m path
            /// gives 2.5 m/s.
            /// </summary>
            private bool SendToForum(RoamingAgent agent, Vector3 destination, string source)
            {
                EnsureStanding(agent);
                if (!MoveTo(agent, destination, out var resolvedDestination))
                {
                    Debug.LogWarning($"[Sytedex][Forum] Path rejected for {agent?.Id ?? "missing-agent"} " +
                                     $"from {agent?.Node?.transform.position.ToString() ?? "unknown"} to {destination}.");
                    return false;
                }

                agent.HasDestination = true;
                agent.HasReservedDestination = true;
                agent.ReservedDestination = resolvedDestination;
                agent.IsForumReady = false;
                agent.ForumLastProgressAt = Time.time;
                agent.ForumLastProgressPosition = agent.Node.transform.position;
                if (agent.Navigation != null)
                {
                    // Scale pace to the path length, kept within a calm walking band.
                    float pathLength = PathLength(agent.Navigation.path);
                    agent.Navigation.speed = Mathf.Clamp(pathLength / 18f, 2.2f, 2.6f);
                }
                SetWorking(agent, false);
                LogActivity(agent, "walking-to-forum", source);
                Debug.Log($"[Sytedex][Forum] {agent.Id} walking from {agent.Node.transform.position} "
                          + $"to resolved destination {resolvedDestination}; path {PathLength(agent.Navigation.path):0.0} m "
                          + $"at {agent.Navigation.speed:0.00} m/s.");
                return true;
            }

            /// <summary>
            /// Sums the straight segments between path corners; a path with fewer than two corners
            /// has length 0.
            /// </summary>
            private static float PathLength(NavMeshPath path)
            {
                if (path?.corners == null || path.corners.Length < 2)
                {
                    return 0f;
                }

                float length = 0f;
                for (int i = 1; i < path.corners.Length; i++)
                {
                    length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                }

                return length;
            }

            /// <summary>
            /// Keeps non-forum agents stopped each tick. Once both participants report arrival it
            /// stops them, turns them toward each other and ends staging.
            /// </summary>
            private void TickPerspectiveForumStaging()
            {
                foreach (var agent in _agents)
                {
                    if (agent != _forumResident && agent != _forumOperations)
                    {
                        Stop(agent);
                    }
                }

                bool residentReady = TickForumParticipant(_forumResident, ForumResidentTarget, "perspective-forum-resident-retry");
                bool operationsReady = TickForumParticipant(_forumOperations, ForumOperationsTarget, "perspective-forum-operations-retry");
                if (!residentReady || !operationsReady)
                {
                    return;
                }

                Stop(_forumResident);
                Stop(_forumOperations);
                FaceEachOther(_forumResident, _forumOperations);
                _forumStagingActive = false;
                LogActivity(_forumResident, "forum-ready", "perspective-forum");
                LogActivity(_forumOperations, "forum-ready", "perspective-forum");
            }

            /// <summary>
            /// Returns true only once the agent is within arrival distance of its reserved
            /// destination, or of the target when none is reserved. Arrival distance is the larger
            /// of 0.65 and stopping distance plus 0.25; with stopping distance 0.16 that is 0.65 m.
            /// </summary>
            private bool TickForumParticipant(RoamingAgent agent, Vector3 target, string retrySource)
            {
                if (agent?.Node == null)
                {
                    return false;
                }

                if (agent.IsForumReady)
                {
                    return true;
                }

                Vector3 destination = agent.HasReservedDestination ? agent.ReservedDestination : target;
                float arrivalDistance = agent.Navigation == null
                    ? 0.65f
                    : Mathf.Max(0.65f, agent.Navigation.stoppingDistance + 0.25f);
                if (Vector3.Distance(agent.Node.transform.position, destination) <= arrivalDistance)
                {
                    agent.IsForumReady = true;
                    Debug.Log($"[Sytedex][Forum] {agent.Id} arrived at {agent.Node.transform.position}.");
                    Stop(agent);
                    return true;
                }

                // An agent that lost its destination, for example through Stop, is sent again; a
                // second rejection leaves it waiting for the next tick.
                if (!agent.HasDestination && !SendToForum(agent, target, retrySource))
                {
                    return false;
                }

                var navigation = agent.Navigation;
                bool hasActivePath = navigation != null
                    && navigation.enabled
                    && navigation.isOnNavMesh
                    && (navigation.pathPending || navigation.hasPath);

                // Progress means moving at least 8 cm since the last mark. With no progress and
                // either no path or 2.5 s without movement, the route is rebuilt from scratch.
                if (Vector3.Distance(agent.Node.transform.position, agent.ForumLastProgressPosition) >= 0.08f)
                {
                    agent.ForumLastProgressPosition = agent.Node.transform.position;
                    agent.ForumLastProgressAt = Time.time;
                }
                else if (!hasActivePath || Time.time - agent.ForumLastProgressAt >= 2.5f)
                {
                    if (Vector3.Distance(agent.Node.transform.position, destination) > arrivalDistance)
                    {
                        Debug.LogWarning($"[Sytedex][Forum] Replanning stalled route for {agent.Id} at "
                                         + $"{agent.Node.transform.position}; target {destination}, hasPath={hasActivePath}.");
                        Stop(agent);
                        SendToForum(agent, target, retrySource);
                        return false;
                    }
                }

                // Uses the same remaining-distance test as TickSchedule to decide the walking
                // animation.
                bool moving = hasActivePath
                              && (navigation.pathPending || navigation.remainingDistance > navigation.stoppingDistance + 0.08f);
                RotateTowardMovement(agent);
                SetWalking(agent, moving && HasVisibleLocomotion(navigation));
                return false;
            }

            /// <summary>
            /// Picks the next route index at random, excluding the current and previous points; if
            /// that leaves nothing, only the current point is excluded. Routes under two points
            /// return 0. With eight points, current 3 and previous 1, candidates 0, 2, 4, 5, 6 and
            /// 7 become eight entries, so index 0 is chosen 2 times in 8.
            /// </summary>
            private int ChooseNextRouteIndex(RoamingAgent agent)
            {
                if (agent?.Route == null || agent.Route.Count < 2)
                {
                    return 0;
                }

                var candidates = new List<int>(agent.Route.Count);
                for (int i = 0; i < agent.Route.Count; i++)
                {
                    if (i != agent.RouteIndex && i != agent.PreviousRouteIndex)
                    {
                        candidates.Add(i);
                    }
                }

                if (candidates.Count == 0)
                {
                    for (int i = 0; i < agent.Route.Count; i++)
                    {
                        if (i != agent.RouteIndex)
                        {
                            candidates.Add(i);
                        }
                    }
                }

                // The workstation and the last route point are weighted double.
                var weightedCandidates = new List<int>(candidates.Count * 3);
                foreach (int index in candidates)
                {
                    weightedCandidates.Add(index);
                    if (index == 0 || index == agent.Route.Count - 1)
                    {
                        weightedCandidates.Add(index);
                    }
                }

                return weightedCandidates[_scheduleRandom.Next(weightedCandidates.Count)];
            }

            /// <summary>
            /// Sends the agent to a random point in a disc around its current route point. The
            /// radius is 0.28 m at the workstation, 0.85 m at the last point and 0.55 m elsewhere.
            /// Up to seven samples are tried before deferring.
            /// </summary>
            private void SendToRandomizedRoutePoint(RoamingAgent agent, string source)
            {
                var center = agent.Route[agent.RouteIndex];
                float radius = agent.RouteIndex == 0
                    ? 0.28f
                    : agent.RouteIndex == agent.Route.Count - 1 ? 0.85f : 0.55f;
                for (int attempt = 0; attempt < 7; attempt++)
                {
                    float angle = (float)(_scheduleRandom.NextDouble() * Math.PI * 2.0);
                    // The square root spreads samples evenly over the disc's area instead of
                    // bunching them near the centre.
                    float distance = radius * Mathf.Sqrt((float)_scheduleRandom.NextDouble());
                    var candidate = center + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    if (TrySendTo(agent, candidate, $"{source}-sample-{attempt + 1}"))
                    {
                        return;
                    }
                }

                // A crowded destination is not a failed route; the agent
                // waits briefly and picks again on a later tick.
                agent.HasDestination = false;
                // The dwell lasts 1.2 to 2.7 s. RouteIndex already names the deferred point, so
                // the next pick excludes it.
                agent.DwellUntil = Time.time + 1.2f + (float)_scheduleRandom.NextDouble() * 1.5f;
                LogActivity(agent, "destination-deferred", $"{source}-crowded");
            }

            /// <summary>
            /// Picks one pantry waypoint and tries four jittered points within 0.32 m. On failure
            /// the pantry flag clears, so the next attempt goes to a route point.
            /// </summary>
            private void SendToRandomizedPantryPoint(RoamingAgent agent)
            {
                var center = PantryWaypoints[_scheduleRandom.Next(PantryWaypoints.Length)];
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    float angle = (float)(_scheduleRandom.NextDouble() * Math.PI * 2.0);
                    float distance = 0.32f * Mathf.Sqrt((float)_scheduleRandom.NextDouble());
                    var candidate = center + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    if (TrySendTo(agent, candidate,
                        $"random-pantry-visit-sample-{attempt + 1}"))
                    {
                        return;
                    }
                }

                agent.IsInPantry = false;
                agent.HasDestination = false;
                agent.DwellUntil = Time.time + 1.5f;
                LogActivity(agent, "destination-deferred", "pantry-crowded");
            }

            /// <summary>
            /// Stands the agent, rejects a crowded point, then needs MoveTo to accept a complete
            /// path. The reservation stores the requested point, while SendTo stores the
            /// NavMesh-sampled point.
            /// </summary>
            private bool TrySendTo(RoamingAgent agent, Vector3 destination, string source)
            {
                EnsureStanding(agent);
                if (IsDestinationCrowded(agent, destination, DestinationSeparation))
                {
                    return false;
                }

                if (!MoveTo(agent, destination))
                {
                    return false;
                }

                agent.HasDestination = true;
                agent.HasReservedDestination = true;
                agent.ReservedDestination = destination;
                SetWorking(agent, false);
                LogActivity(agent, "walking", source);
                return true;
            }

            /// <summary>
            /// Compares squared horizontal distance to every other agent's reserved destination, or
            /// its position if none is reserved. With separation 1.25 the limit is 1.5625, so
            /// another agent 1.2 m away (1.44) makes the point crowded.
            /// </summary>
            private bool IsDestinationCrowded(RoamingAgent requester, Vector3 destination, float separation)
            {
                float minimumMetres = separation * separation;
                foreach (var other in _agents)
                {
                    if (other == requester || other?.Node == null)
                    {
                        continue;
                    }

                    Vector3 otherPosition = other.HasReservedDestination
                        ? other.ReservedDestination
                        : other.Node.transform.position;
                    // Heights are flattened so only horizontal distance counts.
                    otherPosition.y = destination.y;
                    if ((otherPosition - destination).sqrMagnitude < minimumMetres)
                    {
                        return true;
                    }
                }

                return false;
            }

            private void TryStartEncounter()
            {
                // The first encounter is reserved for the operations director
                // and the engineer once they come within approach distance.
                if (_firstEncounterPending)
                {
                    var operations = FindAgent("operations-director");
                    var engineer = FindAgent("ai-system-engineer");
                    // Zones and cooldowns are not checked here, and returning early keeps every
                    // other pair from meeting until this pair has met.
                    if (operations != null && engineer != null
                        && Vector3.Distance(operations.Node.transform.position, engineer.Node.transform.position)
                            <= EncounterApproachDistance)
                    {
                        _firstEncounterPending = false;
                        StartEncounter(operations, engineer);
                    }
                    return;
                }

                // Pairs are scanned in list order, and the first pair that is in a shared zone,
                // off cooldown and within approach distance starts the encounter.
                for (int i = 0; i < _agents.Count; i++)
                {
                    for (int j = i + 1; j < _agents.Count; j++)
                    {
                        var first = _agents[i];
                        var second = _agents[j];
                        if (!IsSharedConversationZone(first.Node.transform.position)
                            || !IsSharedConversationZone(second.Node.transform.position))
                        {
                            continue;
                        }

                        string pairKey = PairKey(first.Id, second.Id);
                        if (_pairCooldowns.TryGetValue(pairKey, out float nextAllowed) && Time.time < nextAllowed)
                        {
                            continue;
                        }

                        if (Vector3.Distance(first.Node.transform.position, second.Node.transform.position)
                            > EncounterApproachDistance)
                        {
                            continue;
                        }

                        StartEncounter(first, second);
                        return;
                    }
                }
            }

            /// <summary>
            /// Starts an encounter unless one is already running or either agent is in a learner
            /// consultation. It records the gesture, greeting and cooldown, stops and turns the
            /// pair, and hands off to the greeting coroutine.
            /// </summary>
            private void StartEncounter(RoamingAgent first, RoamingAgent second)
            {
                if (_encounterRunning || first == null || second == null
                    || first.Id == _learnerConsultationId || second.Id == _learnerConsultationId)
                {
                    return;
                }

                // The reasoner may name either agent as speaker; a null reasoner gives a null
                // plan.
                SocialInfluencePlan plan = _socialReasoner?.Plan(first.Id, second.Id);
                if (plan != null && StringComparer.Ordinal.Equals(plan.speakerId, second.Id))
                {
                    // The planned speaker opens the exchange.
                    (first, second) = (second, first);
                }

                string pairKey = PairKey(first.Id, second.Id);
                // Membership is read before the pair is added, so the first meeting waves and
                // later meetings nod.
                var meetingGesture = SelectMeetingGesture(_greetedPairs.Contains(pairKey));
                CurrentMeetingGesture = meetingGesture;
                _greetedPairs.Add(pairKey);
                _pairCooldowns[pairKey] = Time.time + PairCooldownSeconds;
                _encounterRunning = true;
                _encounterFirst = first;
                _encounterSecond = second;
                _encounterInfluencePlan = plan;
                _encounterReleaseAt = 0f;
                _encounterJoinedByLearner = false;
                _encounterResponse = string.Empty;
                Stop(first);
                Stop(second);
                FaceEachOther(first, second);
                StartCoroutine(PlayMeetingGreeting(first, second, meetingGesture));
            }

            /// <summary>
            /// Plays staggered gestures with real-time delays, then keeps the pair facing for 1.05
            /// s after a wave or 0.82 s after a nod. The dialogue starts only if this same
            /// encounter is still running.
            /// </summary>
            private IEnumerator PlayMeetingGreeting(RoamingAgent first, RoamingAgent second, NpcMeetingGesture greeting)
            {
                SetIdle(first);
                SetIdle(second);

                if (greeting == NpcMeetingGesture.Wave)
                {
                    PlayWave(first);
                    yield return new WaitForSecondsRealtime(0.18f);
                    PlayWave(second);
                }
                else
                {
                    PlayAffirm(first);
                    yield return new WaitForSecondsRealtime(0.12f);
                    PlayAffirm(second);
                }

                float gestureEnds = Time.time + (greeting == NpcMeetingGesture.Wave ? 1.05f : 0.82f);
                while (_encounterRunning && Time.time < gestureEnds)
                {
                    FaceEachOther(first, second);
                    yield return null;
                }

                if (!_encounterRunning || first != _encounterFirst || second != _encounterSecond)
                {
                    yield break;
                }

                BeginEncounterDialogue(first, second);
            }

            /// <summary>
            /// Speed and Talking are zeroed so the locomotion and talk states do not fight the
            /// greeting cross-fade.
            /// </summary>
            private static void PlayWave(RoamingAgent agent)
            {
                if (agent?.Animator == null || agent.Animator.runtimeAnimatorController == null)
                {
                    return;
                }

                agent.Animator.SetFloat("Speed", 0f);
                agent.Animator.SetBool("Talking", false);
                agent.Animator.CrossFade("Base Layer.Greet", 0.1f);
            }

            /// <summary>
            /// Uses the animator's affirm state when it has one, or a 0.82 s nod from the gesture
            /// controller otherwise.
            /// </summary>
            private static void PlayAffirm(RoamingAgent agent)
            {
                if (agent?.Animator == null || agent.Animator.runtimeAnimatorController == null)
                {
                    return;
                }

                agent.Animator.SetFloat("Speed", 0f);
                agent.Animator.SetBool("Talking", false);
                const string affirmState = "Base Layer.Affirm";
                int affirmHash = Animator.StringToHash(affirmState);
                if (agent.Animator.HasState(0, affirmHash))
                {
                    agent.Animator.CrossFadeInFixedTime(affirmHash, 0.1f, 0);
                }
                else
                {
                    // Without an affirm state the gesture controller nods
                    // on top of the existing pose.
                    agent.ConversationGesture?.TriggerNod(0.82f);
                }
            }

            /// <summary>
            /// Runs the spoken exchange and is not awaited by its caller. It shows the opening
            /// line, records memory and telemetry, and applies the influence plan to beliefs. It
            /// then awaits the listener's reply from the dialogue provider, using an authored
            /// baseline whenever generation gives nothing usable or throws.
            /// </summary>
            private async void BeginEncounterDialogue(RoamingAgent first, RoamingAgent second)
            {
                if (!_encounterRunning || first != _encounterFirst || second != _encounterSecond)
                {
                    return;
                }

                SetConversationRoles(first, second);
                // Pre-increment makes the first exposure id end in 0001.
                string exposureId = $"social-exposure-ambient-{++_socialExposureSequence:D4}";
                _activeSocialExposureId = exposureId;
                _activeSocialPropositionId = _encounterInfluencePlan?.propositionId ?? string.Empty;
                // The Stage 02 scene uses the authored line at the speaker's position in AgentIds.
                // Other scenes use the grounded line for the planned proposition, hedged when the
                // plan's mode is hedge, or OpeningLine when there is no plan.
                string opening = CoolRankVerticalSliceController.IsStage02Scene
                    ? Scenario.AppealQueueContent.Lines[Array.IndexOf(
                        Scenario.AppealQueueContent.AgentIds, first.Id)]
                    : _encounterInfluencePlan == null
                        ? OpeningLine(first.Id, second.Id)
                        : Social.AgentSocialReasoner.GroundedLine(
                            first.Id,
                            _encounterInfluencePlan.propositionId,
                            _encounterInfluencePlan.communicationMode == "hedge");
                _encounterOpening = opening;
                _ambientHud.ShowOpening(first.Name, first.Node.transform, opening, second.Name, second.Node.transform);
                RememberExchange(first, second, $"{exposureId}-opening", opening);
                LogDialogue(first, second, opening, "authored-social-intent");
                // The listener's belief is captured before the plan is applied, so telemetry can
                // compare before and after; with no belief store an empty snapshot is used.
                var listenerBefore = _beliefs?.Capture(second.Id, _activeSocialPropositionId)
                                     ?? new BeliefSnapshot();
                BeliefHolding applied = null;
                bool transferred = _socialReasoner != null
                    && _socialReasoner.Apply(_encounterInfluencePlan,
                        UnityEngine.Time.timeAsDouble, out applied);
                // The transfer count rises only when Apply reports success.
                if (transferred)
                {
                    SuccessfulBeliefTransferCount++;
                }
                // Any plan that Apply did not transfer is logged with the outcome already-known.
                if (_encounterInfluencePlan != null)
                {
                    var listenerAfter = _beliefs.Capture(second.Id, _activeSocialPropositionId);
                    _telemetry?.Log(new SocialEvent
                    {
                        scenarioId = CoolRankVerticalSliceController.ScenarioId,
                        socialExposureId = _activeSocialExposureId,
                        speakerId = first.Id,
                        listenerId = second.Id,
                        propositionId = _activeSocialPropositionId,
                        dayPhase = "ambient-roaming",
                        locationId = "operations-center-hub",
                        socialIntent = _encounterInfluencePlan.communicationMode,
                        propagationOutcome = transferred ? "belief-acquired" : "already-known",
                        influenceStrength = _encounterInfluencePlan.influenceStrength,
                        speakerCertainty = _encounterInfluencePlan.speakerCertainty,
                        listenerKnewBefore = listenerBefore.knows,
                        listenerCertaintyBefore = listenerBefore.certainty,
                        listenerCertaintyAfter = listenerAfter.certainty,
                        listenerDistortionBefore = listenerBefore.distortion,
                        listenerDistortionAfter = listenerAfter.distortion,
                        beliefSubjectAgentId = second.Id,
                        agentKnewBefore = listenerBefore.knows,
                        agentKnowsAfter = listenerAfter.knows,
                        agentCertaintyBefore = listenerBefore.certainty,
                        agentCertaintyAfter = listenerAfter.certainty,
                        agentDistortionBefore = listenerBefore.distortion,
                        agentDistortionAfter = listenerAfter.distortion,
                        transferredPropositions = transferred
                            ? new List<string> { _encounterInfluencePlan.propositionId }
                            : new List<string>()
                    });
                }

                // The authored reply is the fallback for empty generated text and for any
                // exception other than cancellation.
                string baseline = CoolRankVerticalSliceController.IsStage02Scene
                    ? Scenario.AppealQueueContent.Lines[Array.IndexOf(
                        Scenario.AppealQueueContent.AgentIds, second.Id)]
                    : ResponseBaseline(second.Id, first.Id);
                try
                {
                    // Trust toward the speaker defaults to 0.5 when there is no social graph.
                    var request = new DialogueRequest
                    {
                        agentId = second.Id,
                        characterProfileSummary = Profile(second.Id),
                        currentEmotion = "professionally engaged",
                        currentLocation = "shared-cool-rank-operations-center",
                        scenarioId = CoolRankVerticalSliceController.ScenarioId,
                        playerUtterance = opening,
                        authoredBaseline = baseline,
                        maxResponseSentences = 3,
                        relationshipWithPlayer = _graph?.EdgeOf(second.Id, first.Id).trust ?? 0.5f
                    };
                    // Adds the listener's beliefs and episode memory about the speaker and the
                    // active proposition to the request.
                    AgentDialogueContext.Populate(
                        request, _beliefs, _episodeMemory, first.Id,
                        _activeSocialPropositionId, _episodeMemory.Now);
                    var token = _lifetime.Token;
                    var response = await _dialogue.GenerateResponseAsync(request, token);
                    // While the game is paused the reply waits, checking cancellation on each
                    // yield.
                    while (Time.timeScale == 0f)
                    {
                        token.ThrowIfCancellationRequested();
                        await System.Threading.Tasks.Task.Yield();
                    }

                    token.ThrowIfCancellationRequested();
                    // A reply is dropped if the encounter ended or a newer exposure replaced it
                    // during the await.
                    if (!_encounterRunning || second != _encounterSecond
                        || _activeSocialExposureId != exposureId)
                    {
                        return;
                    }
                    string spoken = string.IsNullOrWhiteSpace(response?.spokenText)
                        ? baseline
                        : response.spokenText.Trim();
                    _encounterResponse = spoken;
                    _ambientHud.ShowResponse(spoken);
                    SetConversationRoles(second, first);
                    RememberExchange(second, first, $"{exposureId}-response", spoken);
                    LogDialogue(second, first, spoken, response?.providerId ?? "local");
                    // Trust changes below 0.0001 are ignored, and larger ones are clamped to plus
                    // or minus 0.08, so a delta of 0.2 applies as 0.08.
                    if (response != null && Math.Abs(response.trustDelta) > 0.0001f)
                    {
                        _graph?.ApplyTrustDelta(second.Id, first.Id,
                            Mathf.Clamp(response.trustDelta, -0.08f, 0.08f),
                            string.IsNullOrWhiteSpace(response.requestId) ? "ambient-dialogue" : response.requestId);
                    }

                    CompletedEncounterCount++;
                    // Update finishes the encounter once this time passes.
                    _encounterReleaseAt = Time.time + 8f;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception)
                {
                    // The fallback is shown only if the same exposure is still running.
                    Debug.LogWarning($"[Sytedex][Smallville] Ambient dialogue fallback: {exception.Message}");
                    if (_encounterRunning && _activeSocialExposureId == exposureId)
                    {
                        _ambientHud.ShowResponse(baseline);
                        _encounterResponse = baseline;
                        SetConversationRoles(second, first);
                        RememberExchange(second, first, $"{exposureId}-response", baseline);
                        LogDialogue(second, first, baseline, "local-exception-fallback");
                        CompletedEncounterCount++;
                        _encounterReleaseAt = Time.time + 8f;
                    }
                }
            }

            /// <summary>
            /// Clears all encounter state and the HUD, then frees the pair with staggered dwells.
            /// The first agent waits 1.8 s and the second 3.2 s, each plus a random 0 to 1 s, so
            /// they leave apart. Returns at once when no encounter is running.
            /// </summary>
            private void FinishEncounter()
            {
                if (!_encounterRunning)
                {
                    return;
                }

                var first = _encounterFirst;
                var second = _encounterSecond;
                _encounterRunning = false;
                _encounterFirst = null;
                _encounterSecond = null;
                _encounterReleaseAt = 0f;
                _encounterJoinedByLearner = false;
                _encounterOpening = string.Empty;
                _encounterResponse = string.Empty;
                _encounterInfluencePlan = null;
                CurrentMeetingGesture = null;
                _ambientHud?.Clear();
                ReleaseAfterEncounter(first, 1.8f);
                ReleaseAfterEncounter(second, 3.2f);
            }

            /// <summary>
            /// Clears destination, reservation and pantry flag so TickSchedule treats the agent as
            /// dwelling, then idles it until the dwell ends.
            /// </summary>
            private void ReleaseAfterEncounter(RoamingAgent agent, float delay)
            {
                if (agent == null)
                {
                    return;
                }

                agent.HasDestination = false;
                agent.HasReservedDestination = false;
                agent.IsInPantry = false;
                agent.DwellUntil = Time.time + delay + (float)_scheduleRandom.NextDouble();
                SetIdle(agent);
            }

            /// <summary>
            /// Returns true inside any of four regions: two axis-aligned strips, a central box and
            /// a 4.2 m circle. For example (0, 0, 3.5) lies in the central box, and (-14, 0, 24) is
            /// 3 m from the circle's centre.
            /// </summary>
            private static bool IsSharedConversationZone(Vector3 position)
            {
                bool operationsCenter = Mathf.Abs(position.x) <= 8.8f && position.z >= -4f && position.z <= 6.4f;
                bool mainLobby = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(-14f, 21f)) <= 4.2f;
                bool southConnector = Mathf.Abs(position.x + 17f) <= 2.4f && position.z >= -10f && position.z <= 22f;
                bool southPromenade = Mathf.Abs(position.x - 18f) <= 2.4f && position.z >= -10f && position.z <= 22f;
                return operationsCenter || mainLobby || southConnector || southPromenade;
            }

            /// <summary>
            /// Builds the NavMesh at runtime. It adds a temporary floor collider, marks every
            /// non-floor collider Not Walkable and turns off moving blockers. It then bakes from
            /// physics colliders, switching to fallback data when needed. Afterwards it destroys
            /// the floor and turns the blockers back on.
            /// </summary>
            private void BuildRuntimeNavigation(CoolRankInteractionNode[] stakeholderNodes)
            {
                // A temporary floor collider spans the office. Stakeholders,
                // doors, robots and character controllers are disabled for
                // the bake and re-enabled afterwards.
                Physics.SyncTransforms();
                var disabledBlockers = new List<Collider>();

                var floor = new GameObject("Runtime Navigation Floor");
                floor.transform.SetParent(transform, false);
                floor.transform.position = new Vector3(0f, -0.06f, 6.2f);
                var walkable = floor.AddComponent<BoxCollider>();
                walkable.size = new Vector3(58f, 0.12f, 50f);
                // Syncing again makes the new floor collider visible to the bake.
                Physics.SyncTransforms();

                int notWalkable = NavMesh.GetAreaFromName("Not Walkable");
                // The modifiers stay on the colliders after the bake.
                foreach (var collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
                {
                    // Any collider with Floor in its name keeps its walkable area.
                    if (collider == null || collider.name.Contains("Floor"))
                    {
                        continue;
                    }

                    var modifier = collider.GetComponent<NavMeshModifier>();
                    if (modifier == null)
                    {
                        modifier = collider.gameObject.AddComponent<NavMeshModifier>();
                    }

                    if (modifier == null)
                    {
                        continue;
                    }

                    modifier.overrideArea = true;
                    modifier.area = notWalkable;
                    modifier.applyToChildren = false;
                }

                // Stakeholder, door, robot and character-controller colliders are switched off so
                // they do not carve holes into the mesh, and are tracked for re-enabling.
                foreach (var node in stakeholderNodes)
                {
                    var collider = node.GetComponent<Collider>();
                    if (collider != null && collider.enabled)
                    {
                        collider.enabled = false;
                        disabledBlockers.Add(collider);
                    }
                }

                foreach (var door in FindObjectsByType<SciFiSlidingDoor>(FindObjectsSortMode.None))
                {
                    foreach (var collider in door.GetComponentsInChildren<Collider>(true))
                    {
                        if (!collider.enabled)
                        {
                            continue;
                        }

                        collider.enabled = false;
                        disabledBlockers.Add(collider);
                    }
                }

                foreach (var robot in FindObjectsByType<OfficeCleaningRobot>(FindObjectsSortMode.None))
                {
                    foreach (var collider in robot.GetComponents<Collider>())
                    {
                        if (!collider.enabled)
                        {
                            continue;
                        }

                        collider.enabled = false;
                        disabledBlockers.Add(collider);
                    }
                }

                foreach (var controller in FindObjectsByType<CharacterController>(FindObjectsSortMode.None))
                {
                    if (!controller.enabled)
                    {
                        continue;
                    }

                    controller.enabled = false;
                    disabledBlockers.Add(controller);
                }

                // Bake from physics colliders; if nothing walkable results, or
                // in the Stage 02 scene, build the fallback data instead.
                var navigation = gameObject.GetComponent<NavMeshSurface>();
                if (navigation == null)
                {
                    navigation = gameObject.AddComponent<NavMeshSurface>();
                }

                if (navigation == null)
                {
                    Debug.LogError("[Sytedex][Smallville] Could not attach NavMeshSurface; roaming disabled.");
                    foreach (var collider in disabledBlockers)
                    {
                        if (collider != null)
                        {
                            collider.enabled = true;
                        }
                    }
                    return;
                }

                navigation.collectObjects = CollectObjects.All;
                navigation.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
                // Removing earlier data keeps a repeated bake from stacking on a previous one.
                navigation.RemoveData();
                navigation.BuildNavMesh();
                // The triangulation vertex count is used to check whether the bake produced
                // anything walkable.
                RuntimeNavMeshVertexCount = NavMesh.CalculateTriangulation().vertices.Length;
                // The Stage 02 scene uses the fallback data even when the bake succeeded.
                if (RuntimeNavMeshVertexCount == 0
                    || CoolRankVerticalSliceController.IsStage02Scene)
                {
                    navigation.RemoveData();
                    BuildFallbackNavigationData(walkable);
                }
                RuntimeNavMeshVertexCount = NavMesh.CalculateTriangulation().vertices.Length;
                if (RuntimeNavMeshVertexCount == 0)
                {
                    Debug.LogError("[Sytedex][Smallville] Runtime NavMesh build produced no walkable vertices.");
                }
                else
                {
                    Debug.Log($"[Sytedex][Smallville] Runtime NavMesh ready: {RuntimeNavMeshVertexCount} vertices.");
                }
                // Destroy takes effect at the end of the frame, after the NavMesh data has already
                // been built.
                Destroy(floor);
                foreach (var collider in disabledBlockers)
                {
                    if (collider != null)
                    {
                        collider.enabled = true;
                    }
                }
            }

            /// <summary>
            /// Builds NavMesh data from explicit sources: the temporary floor box as walkable area
            /// 0, plus a Not Walkable modifier box for each enabled collider in a body-height band.
            /// Stage 02 adds its corridor floors. The data is registered with the NavMesh system
            /// directly.
            /// </summary>
            private void BuildFallbackNavigationData(BoxCollider navigationFloorCollider)
            {
                var sources = new List<NavMeshBuildSource>();
                sources.Add(new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Box,
                    transform = Matrix4x4.TRS(navigationFloorCollider.bounds.center,
                        Quaternion.identity, Vector3.one),
                    size = navigationFloorCollider.bounds.size,
                    area = 0
                });

                foreach (var collider in FindObjectsByType<Collider>(FindObjectsSortMode.None))
                {
                    if (collider == null || collider == navigationFloorCollider || !collider.enabled
                        || collider.name.Contains("Floor")
                        || collider.GetComponentInParent<SciFiSlidingDoor>() != null)
                    {
                        continue;
                    }

                    var bounds = collider.bounds;
                    // Skips colliders thinner than 0.22 m, starting above 1.4 m or ending below
                    // 0.18 m; a collider spanning 0 to 0.75 m becomes a blocker.
                    if (bounds.size.y < 0.22f || bounds.min.y > 1.4f || bounds.max.y < 0.18f)
                    {
                        continue;
                    }

                    sources.Add(new NavMeshBuildSource
                    {
                        shape = NavMeshBuildSourceShape.ModifierBox,
                        transform = Matrix4x4.TRS(bounds.center, Quaternion.identity, Vector3.one),
                        size = bounds.size,
                        area = NavMesh.GetAreaFromName("Not Walkable")
                    });
                }

                if (CoolRankVerticalSliceController.IsStage02Scene)
                {
                    // Stage 02 also walks its dedicated corridor floors.
                    foreach (var corridorFloor in FindObjectsByType<BoxCollider>(
                        FindObjectsSortMode.None))
                    {
                        if (corridorFloor != null && corridorFloor.enabled
                            && (corridorFloor.name == "South connector Floor"
                                || corridorFloor.name == "South promenade Floor"))
                        {
                            sources.Add(new NavMeshBuildSource
                            {
                                shape = NavMeshBuildSourceShape.Box,
                                transform = Matrix4x4.TRS(
                                    corridorFloor.bounds.center, Quaternion.identity,
                                    Vector3.one),
                                size = corridorFloor.bounds.size,
                                area = 0
                            });
                        }
                    }
                }

                // Build settings of agent type 0 are used.
                var settings = NavMesh.GetSettingsByID(0);
                // The Stage 02 bounds extend 74 m in z around z -3, to take in the corridor
                // floors; the default bounds cover 52 m around z 6.2.
                var buildBounds = CoolRankVerticalSliceController.IsStage02Scene
                    ? new Bounds(new Vector3(0f, 2f, -3f), new Vector3(60f, 8f, 74f))
                    : new Bounds(new Vector3(0f, 2f, 6.2f), new Vector3(60f, 8f, 52f));
                var data = NavMeshBuilder.BuildNavMeshData(
                    settings, sources, buildBounds, Vector3.zero, Quaternion.identity);
                if (data != null)
                {
                    // The instance is kept so OnDestroy can remove this data.
                    _fallbackNavMeshInstance = NavMesh.AddNavMeshData(data);
                }
            }

            /// <summary>
            /// Speed rises 0.08 per index (1.80, 1.88, 1.96, 2.04 m/s) and avoidance priority by 10
            /// (35 to 65), so agents differ slightly in pace and in who gives way. Rotation is
            /// turned off because this class turns the nodes itself.
            /// </summary>
            private static void ConfigureNavigation(NavMeshAgent nav, int index)
            {
                nav.speed = 1.8f + index * 0.08f;
                nav.acceleration = 5.2f;
                nav.angularSpeed = 270f;
                nav.radius = 0.28f;
                nav.height = 1.72f;
                nav.stoppingDistance = 0.16f;
                nav.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
                nav.avoidancePriority = 35 + index * 10;
                nav.autoBraking = true;
                nav.updateRotation = false;
            }

            /// <summary>
            /// Paths the agent to a point and reserves the sampled destination. On rejection it
            /// clears HasDestination, sets a 2 s dwell and logs the source.
            /// </summary>
            private void SendTo(RoamingAgent agent, Vector3 destination, string source)
            {
                EnsureStanding(agent);
                if (!MoveTo(agent, destination, out var resolvedDestination))
                {
                    if (agent != null)
                    {
                        agent.HasDestination = false;
                        agent.DwellUntil = Time.time + 2f;
                        LogActivity(agent, "path-rejected", source);
                        Debug.LogWarning($"[Sytedex][Smallville] Complete path rejected for {agent.Id}: {source}.");
                    }
                    return;
                }

                agent.HasDestination = true;
                agent.HasReservedDestination = true;
                agent.ReservedDestination = resolvedDestination;
                SetWorking(agent, false);
                LogActivity(agent, "walking", source);
            }

            private static bool MoveTo(RoamingAgent agent, Vector3 destination)
            {
                return MoveTo(agent, destination, out _);
            }

            /// <summary>
            /// Samples the destination within 1.8 m, rejects any sample at or above 0.25 m height,
            /// and requires a complete path. The precomputed path is set on the agent, and the
            /// sampled point is returned as the resolved destination.
            /// </summary>
            private static bool MoveTo(RoamingAgent agent, Vector3 destination, out Vector3 resolvedDestination)
            {
                resolvedDestination = destination;
                if (agent?.Navigation == null || !agent.Navigation.isOnNavMesh)
                {
                    return false;
                }

                // Destinations must sample onto floor-level walkable area.
                if (NavMesh.SamplePosition(destination, out var navMeshPoint, 1.8f, NavMesh.AllAreas))
                {
                    bool floorTarget = navMeshPoint.position.y < 0.25f;
                    if (!floorTarget)
                    {
                        return false;
                    }

                    // An authored point can be a valid floor sample yet
                    // still separated from the requester by geometry. Require
                    // a complete walkable path before publishing a destination;
                    // otherwise callers would replan the same dead end forever.
                    var path = new NavMeshPath();
                    if (!agent.Navigation.CalculatePath(navMeshPoint.position, path)
                        || path.status != NavMeshPathStatus.PathComplete)
                    {
                        return false;
                    }

                    // Unpausing is needed because Stop leaves isStopped set.
                    agent.Navigation.isStopped = false;
                    agent.Navigation.SetPath(path);
                    resolvedDestination = navMeshPoint.position;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Halts the agent and clears its path, velocity, destination and reservation. It
            /// restores the base speed altered by forum walking and drops the walking animation.
            /// Accepts a null agent.
            /// </summary>
            private static void Stop(RoamingAgent agent)
            {
                if (agent?.Navigation != null && agent.Navigation.isOnNavMesh)
                {
                    agent.Navigation.isStopped = true;
                    agent.Navigation.ResetPath();
                    agent.Navigation.velocity = Vector3.zero;
                }

                if (agent != null)
                {
                    agent.HasDestination = false;
                    agent.HasReservedDestination = false;
                    if (agent.Navigation != null && agent.BaseSpeed > 0f)
                    {
                        agent.Navigation.speed = agent.BaseSpeed;
                    }
                }

                SetWalking(agent, false);
            }

            /// <summary>
            /// Turns each agent 25% of the way toward the other per call; repeated calls converge.
            /// Agents closer than 0.1 m are not turned.
            /// </summary>
            private static void FaceEachOther(RoamingAgent first, RoamingAgent second)
            {
                if (first?.Node == null || second?.Node == null)
                {
                    return;
                }

                Vector3 toward = second.Node.transform.position - first.Node.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude < 0.01f)
                {
                    return;
                }

                first.Node.transform.rotation = Quaternion.Slerp(first.Node.transform.rotation,
                    Quaternion.LookRotation(toward), 0.25f);
                second.Node.transform.rotation = Quaternion.Slerp(second.Node.transform.rotation,
                    Quaternion.LookRotation(-toward), 0.25f);
            }

            /// <summary>
            /// Drives the locomotion animation from real velocity. The target is velocity over
            /// speed, clamped to 0..1, so 1.5 m/s at speed 2.0 gives 0.75. The smoothed value moves
            /// up to 0.96 per tick while walking and 1.5 when stopping. State cross-fades happen
            /// only when the moving flag changes.
            /// </summary>
            private static void SetWalking(RoamingAgent agent, bool moving)
            {
                if (agent == null)
                {
                    return;
                }

                if (moving)
                {
                    ClearConversationPose(agent);
                }

                bool changed = agent.WasMoving != moving;
                agent.WasMoving = moving;
                if (moving)
                {
                    agent.IsWorking = false;
                }

                if (agent.Animator == null || agent.Animator.runtimeAnimatorController == null)
                {
                    return;
                }

                float target = moving && agent.Navigation != null
                    ? Mathf.Clamp01(agent.Navigation.velocity.magnitude / Mathf.Max(0.1f, agent.Navigation.speed))
                    : 0f;
                // SetWalking runs once per 0.2 s tick, so smoothing and damping step by the tick.
                agent.SmoothedLocomotion = Mathf.MoveTowards(
                    agent.SmoothedLocomotion,
                    target,
                    (moving ? 4.8f : 7.5f) * 0.2f);
                // Playback speeds up to 1.45 times at full locomotion.
                agent.Animator.speed = moving
                    ? Mathf.Lerp(1f, 1.45f, agent.SmoothedLocomotion)
                    : 1f;
                agent.Animator.SetFloat("Speed", agent.SmoothedLocomotion, 0.06f, 0.2f);
                if (moving && changed)
                {
                    agent.Animator.CrossFadeInFixedTime("Base Layer.Walk", 0.1f, 0);
                }
                else if (!moving && changed && !agent.IsWorking)
                {
                    agent.Animator.CrossFadeInFixedTime("Base Layer.Idle", 0.12f);
                }
            }

            /// <summary>
            /// Needs an enabled, unpaused agent on the NavMesh moving at least 0.08 m/s, which is
            /// 0.0064 squared.
            /// </summary>
            private static bool HasVisibleLocomotion(NavMeshAgent navigation)
            {
                if (navigation == null || !navigation.enabled || !navigation.isOnNavMesh || navigation.isStopped)
                {
                    return false;
                }

                // Velocity is the authority. NavMesh desiredVelocity can
                // remain briefly non-zero while local avoidance/acceleration
                // collapses, which otherwise creates a false walk animation.
                return navigation.velocity.sqrMagnitude >= 0.0064f;
            }

            /// <summary>
            /// Turns the node toward the desired velocity by at most angularSpeed times one tick,
            /// so 270 deg/s gives 54 degrees per tick. Desired speeds under 0.1 m/s are ignored.
            /// </summary>
            private static void RotateTowardMovement(RoamingAgent agent)
            {
                if (agent?.Node == null || agent.Navigation == null || !agent.Navigation.enabled)
                {
                    return;
                }

                Vector3 direction = agent.Navigation.desiredVelocity;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.01f)
                {
                    return;
                }

                var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
                agent.Node.transform.rotation = Quaternion.RotateTowards(
                    agent.Node.transform.rotation, rotation,
                    agent.Navigation.angularSpeed * 0.2f);
            }

            /// <summary>
            /// Working disables the NavMeshAgent and seats the node at Route[0] with identity
            /// rotation. Not working only changes the animation; EnsureStanding is what re-enables
            /// navigation.
            /// </summary>
            private static void SetWorking(RoamingAgent agent, bool working)
            {
                if (agent == null)
                {
                    return;
                }

                ClearConversationPose(agent);
                agent.IsWorking = working;
                agent.WasMoving = false;
                if (working)
                {
                    if (agent.Navigation != null && agent.Navigation.enabled)
                    {
                        // The path can only be reset while the agent is on the NavMesh.
                        if (agent.Navigation.isOnNavMesh)
                        {
                            agent.Navigation.ResetPath();
                        }

                        agent.Navigation.enabled = false;
                    }

                    agent.Node.transform.SetPositionAndRotation(agent.Route[0], Quaternion.identity);
                }

                if (agent.Animator != null && agent.Animator.runtimeAnimatorController != null)
                {
                    agent.Animator.SetFloat("Speed", 0f);
                    agent.Animator.CrossFade(working ? "Base Layer.SittingWork" : "Base Layer.Idle", 0.18f);
                }
            }

            /// <summary>
            /// Stands a seated agent back up. It does nothing if navigation is missing or already
            /// enabled. Otherwise it samples the agent's office stand point within 1.8 m, then
            /// Route[1] within 3 m. The node moves before the agent is re-enabled so it attaches at
            /// that point.
            /// </summary>
            private static void EnsureStanding(RoamingAgent agent)
            {
                var navigation = agent?.Navigation;
                if (navigation == null || navigation.enabled)
                {
                    return;
                }

                var point = OfficeStandPosition(agent.Id);
                bool restored = TrySampleWalkable(point, 1.8f, out var place)
                    || TrySampleWalkable(agent.Route[1], 3f, out place);
                if (restored)
                {
                    agent.Node.transform.position = place.position;
                    navigation.enabled = true;
                    if (navigation.isOnNavMesh)
                    {
                        navigation.Warp(place.position);
                    }
                }
                else
                {
                    // With no sample the agent keeps navigation disabled, and MoveTo will reject
                    // its paths.
                    Debug.LogWarning($"[Sytedex][Smallville] No valid stand point for {agent.Id}; remaining seated.");
                    return;
                }

                agent.Node.transform.rotation = Quaternion.identity;
                agent.IsWorking = false;
            }

            /// <summary>
            /// Clears the talking pose and the working and moving flags, and cross-fades to idle.
            /// </summary>
            private static void SetIdle(RoamingAgent agent)
            {
                if (agent == null)
                {
                    return;
                }

                ClearConversationPose(agent);
                agent.IsWorking = false;
                agent.WasMoving = false;
                if (agent.Animator != null && agent.Animator.runtimeAnimatorController != null)
                {
                    agent.Animator.SetFloat("Speed", 0f);
                    agent.Animator.CrossFade("Base Layer.Idle", 0.16f);
                }
            }

            /// <summary>
            /// The speaker talks with hands active; the listener listens with folded arms.
            /// </summary>
            private static void SetConversationRoles(RoamingAgent speaker, RoamingAgent listener)
            {
                SetConversationPose(speaker, true, false);
                SetConversationPose(listener, false, true);
            }

            /// <summary>
            /// Applies a talking or listening pose. Folded arms come from the animator's
            /// ListenFolded state when it exists, and from the gesture controller only when it does
            /// not. The hash is computed once here and reused for the check and the cross-fade.
            /// </summary>
            private static void SetConversationPose(RoamingAgent agent, bool speaking, bool armsFolded)
            {
                if (agent == null)
                {
                    return;
                }

                agent.WasMoving = false;
                agent.IsWorking = false;
                int foldedHash = Animator.StringToHash("Base Layer.ListenFolded");
                // Prefer the authored clip. Only fall back to the gesture
                // controller if the animator has no folded-arms state.
                bool usesFoldedState = agent.Animator != null
                    && agent.Animator.HasState(0, foldedHash);
                agent.ConversationGesture?.SetArmsFolded(armsFolded && !usesFoldedState);
                agent.ConversationGesture?.SetConversationalHands(speaking);

                if (agent.Animator == null || agent.Animator.runtimeAnimatorController == null)
                {
                    return;
                }

                agent.Animator.SetFloat("Speed", 0f);
                agent.Animator.SetBool("Talking", speaking);
                if (speaking)
                {
                    agent.Animator.CrossFadeInFixedTime("Base Layer.Talk", 0.16f);
                }
                else if (armsFolded && usesFoldedState)
                {
                    agent.Animator.CrossFadeInFixedTime(foldedHash, 0.16f);
                }
                else
                {
                    agent.Animator.CrossFadeInFixedTime("Base Layer.Idle", 0.16f);
                }
            }

            /// <summary>
            /// Turns off gesture-controller arms and hands and the Talking flag without changing
            /// the animator state.
            /// </summary>
            private static void ClearConversationPose(RoamingAgent agent)
            {
                if (agent == null)
                {
                    return;
                }

                agent.ConversationGesture?.SetArmsFolded(false);
                agent.ConversationGesture?.SetConversationalHands(false);
                if (agent.Animator != null && agent.Animator.runtimeAnimatorController != null)
                {
                    agent.Animator.SetBool("Talking", false);
                }
            }

            /// <summary>
            /// Stands and stops every agent not mid-greeting, so greetings can finish, and idles
            /// those that were walking or seated. Also clears the HUD.
            /// </summary>
            private void PauseAll()
            {
                foreach (var agent in _agents)
                {
                    if (!agent.IsGreeting)
                    {
                        EnsureStanding(agent);
                        Stop(agent);
                        if (agent.WasMoving || agent.IsWorking)
                        {
                            SetIdle(agent);
                        }
                    }
                }

                _ambientHud?.Clear();
            }

            /// <summary>
            /// Seated agents within 2.45 m of the learner greet, except the consulting agent, those
            /// already greeting and those still on cooldown.
            /// </summary>
            private void TryGreetLearner()
            {
                if (_learner == null)
                {
                    return;
                }

                foreach (var agent in _agents)
                {
                    if (agent.Id == _learnerConsultationId)
                    {
                        continue;
                    }

                    if (!agent.IsWorking || agent.IsGreeting || Time.time < agent.GreetingCooldownUntil)
                    {
                        continue;
                    }

                    if (Vector3.Distance(agent.Node.transform.position, _learner.position) <= 2.45f)
                    {
                        StartCoroutine(GreetLearner(agent));
                    }
                }
            }

            /// <summary>
            /// Plays the sitting-exit state for 0.72 s of real time, then stands the agent, stops
            /// it and greets while facing the learner for 1.15 s. It ends with a 6 s idle dwell.
            /// IsGreeting makes TickSchedule and PauseAll leave the agent alone meanwhile.
            /// </summary>
            private IEnumerator GreetLearner(RoamingAgent agent)
            {
                agent.IsGreeting = true;
                // The 14 s cooldown starts when the greeting begins.
                agent.GreetingCooldownUntil = Time.time + 14f;
                if (agent.Animator != null && agent.Animator.runtimeAnimatorController != null)
                {
                    agent.Animator.SetFloat("Speed", 0f);
                    agent.Animator.CrossFade("Base Layer.SittingExit", 0.12f);
                }

                yield return new WaitForSecondsRealtime(0.72f);
                EnsureStanding(agent);
                Stop(agent);
                FaceLearner(agent);
                if (agent.Animator != null && agent.Animator.runtimeAnimatorController != null)
                {
                    agent.Animator.CrossFade("Base Layer.Greet", 0.1f);
                }

                float greetingEnds = Time.time + 1.15f;
                while (Time.time < greetingEnds)
                {
                    FaceLearner(agent);
                    yield return null;
                }

                SetIdle(agent);
                agent.DwellUntil = Time.time + 6f;
                agent.IsGreeting = false;
                LogActivity(agent, "greeted-learner", "proximity-greeting");
            }

            /// <summary>
            /// Does nothing without a learner or when the learner is within 0.1 m horizontally.
            /// </summary>
            private void FaceLearner(RoamingAgent agent)
            {
                if (_learner == null || agent?.Node == null)
                {
                    return;
                }

                Vector3 toward = _learner.position - agent.Node.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f)
                {
                    // Repeated interpolation keeps the agent aimed at the
                    // moving avatar.
                    agent.Node.transform.rotation = Quaternion.Slerp(agent.Node.transform.rotation,
                        Quaternion.LookRotation(toward), 0.3f);
                }
            }

            /// <summary>
            /// Ordinal id match; returns null for an unknown id.
            /// </summary>
            private RoamingAgent FindAgent(string id)
            {
                return _agents.FirstOrDefault(agent => string.Equals(agent.Id, id, StringComparison.Ordinal));
            }

            /// <summary>
            /// Writes the same line into both agents' episode memory with the speaker as source, so
            /// each can recall it later.
            /// </summary>
            private void RememberExchange(RoamingAgent speaker, RoamingAgent listener, string eventId, string line)
            {
                // Exchanges without a proposition leave a weaker memory trace.
                float strength = string.IsNullOrEmpty(_activeSocialPropositionId) ? 0.3f : 0.8f;
                _episodeMemory.Observe(speaker.Id, eventId, speaker.Id,
                    _activeSocialPropositionId, line, _episodeMemory.Now, strength);
                _episodeMemory.Observe(listener.Id, eventId, speaker.Id,
                    _activeSocialPropositionId, line, _episodeMemory.Now, strength);
            }

            /// <summary>
            /// Orders the ids so the key is the same either way round: resident-lee with
            /// city-ombudsperson gives city-ombudsperson|resident-lee.
            /// </summary>
            private static string PairKey(string first, string second)
            {
                return string.CompareOrdinal(first, second) < 0 ? $"{first}|{second}" : $"{second}|{first}";
            }

        public enum NpcMeetingGesture { Wave = 0, Nod = 1 }

        /// <summary>
        /// Wave for a first meeting, nod afterwards.
        /// </summary>
        public static NpcMeetingGesture SelectMeetingGesture(bool pairHasMet)
        {
            return pairHasMet ? NpcMeetingGesture.Nod : NpcMeetingGesture.Wave;
        }

        /// <summary>
        /// Diagnostic hook that places two agents side by side in the hub
        /// and starts a normal encounter between them.
        /// </summary>
        public bool TryStageDiagnosticEncounter(string firstAgentId, string secondAgentId)
        {
            if (!IsInitialized)
            {
                return false;
            }

            var first = FindAgent(firstAgentId);
            var second = FindAgent(secondAgentId);
            if (first == null || second == null)
            {
                return false;
            }

            // The same pair already meeting on its own counts as staged; another pair blocks it.
            if (_encounterRunning)
            {
                return (_encounterFirst == first && _encounterSecond == second)
                    || (_encounterFirst == second && _encounterSecond == first);
            }

            EnsureStanding(first);
            EnsureStanding(second);
            // The points are 2.25 m apart, equal to EncounterApproachDistance.
            var firstPoint = new Vector3(-1.125f, 0f, 3.5f);
            var secondPoint = new Vector3(1.125f, 0f, 3.5f);
            if (!WarpToDiagnosticPoint(first, firstPoint) || !WarpToDiagnosticPoint(second, secondPoint))
            {
                return false;
            }

            StartEncounter(first, second);

            return true;
        }

        /// <summary>
        /// Diagnostic-only exchange that shows the authored lines of two
        /// agents without model or navigation waits.
        /// </summary>
        public bool TryStageVisualQaExchange(string firstAgentId, string secondAgentId)
        {
            // Fills the HUD and the stored lines with authored text and sets no encounter state,
            // so the running and join checks are unaffected.
            if (!IsInitialized || _ambientHud == null)
            {
                return false;
            }

            var first = FindAgent(firstAgentId);
            var second = FindAgent(secondAgentId);
            if (first == null || second == null)
            {
                return false;
            }

            EnsureStanding(first);
            EnsureStanding(second);
            if (!WarpToDiagnosticPoint(first, new Vector3(-1.05f, 0f, 3.5f))
                || !WarpToDiagnosticPoint(second, new Vector3(1.05f, 0f, 3.5f)))
            {
                return false;
            }

            Stop(first);
            Stop(second);
            SetIdle(first);
            SetIdle(second);
            FaceEachOther(first, second);

            string opening = OpeningLine(first.Id, second.Id);
            string response = ResponseBaseline(second.Id, first.Id);
            _ambientHud.ShowOpening(first.Name, first.Node.transform, opening, second.Name,
                second.Node.transform);
            _ambientHud.ShowResponse(response);
            _encounterOpening = opening;
            _encounterResponse = response;
            Debug.Log("[Sytedex][VisualQA] Authored ambient exchange staged without model or navigation waits.");
            return true;
        }

        public void FinishDiagnosticEncounter()
        {
            FinishEncounter();
        }

        /// <summary>
        /// Needs an enabled agent on the NavMesh and a sample within 1.5 m; it warps the agent and
        /// sets the transform to the same point.
        /// </summary>
        private static bool WarpToDiagnosticPoint(RoamingAgent agent, Vector3 point)
        {
            if (agent?.Navigation == null || !agent.Navigation.enabled || !agent.Navigation.isOnNavMesh)
            {
                return false;
            }

            if (!NavMesh.SamplePosition(point, out var hit, 1.5f, NavMesh.AllAreas))
            {
                return false;
            }

            agent.Navigation.Warp(hit.position);
            agent.Node.transform.position = hit.position;
            return true;
        }

        /// <summary>
        /// Uses the same under-0.25 m floor rule as MoveTo.
        /// </summary>
        private static bool TrySampleWalkable(Vector3 point, float radius, out NavMeshHit hit)
        {
            return NavMesh.SamplePosition(point, out hit, radius, NavMesh.AllAreas)
                   && hit.position.y < 0.25f;
        }

        /// <summary>
        /// An agent counts as stopped if it is not walking, has no destination, and either has
        /// navigation off or has no path and moves slower than 0.1 m/s.
        /// </summary>
        private static bool AgentIsStopped(RoamingAgent agent)
        {
            if (agent == null || agent.WasMoving || agent.HasDestination)
            {
                return false;
            }

            if (agent.Navigation == null || !agent.Navigation.enabled || !agent.Navigation.isOnNavMesh)
            {
                // Parked/office-working NPCs deliberately leave NavMeshAgent
                // disabled so no pending route keeps them drifting.
                return true;
            }

            return !agent.Navigation.hasPath && agent.Navigation.velocity.sqrMagnitude < 0.01f;
        }

        /// <summary>
        /// The animation counts as walking when the Speed parameter exceeds 0.05 or the Walk state
        /// is playing.
        /// </summary>
        private static bool AgentUsesWalkingAnimation(RoamingAgent agent)
        {
            if (agent?.Animator == null || agent.Animator.runtimeAnimatorController == null)
            {
                return false;
            }

            return agent.Animator.GetFloat("Speed") > 0.05f
                   || agent.Animator.GetCurrentAnimatorStateInfo(0).IsName("Base Layer.Walk");
        }

        private static bool AgentUsesState(RoamingAgent agent, string stateName)
        {
            return agent?.Animator != null && agent.Animator.runtimeAnimatorController != null
                && agent.Animator.GetCurrentAnimatorStateInfo(0).IsName(stateName);
        }

        private int ResolveScheduleSeed()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // A command-line seed such as -sytedex-roaming-seed=42 makes schedules
                // repeatable. Otherwise the seed mixes tick count, instance id and the clock, so
                // each run differs.
                if (args[i].StartsWith("-sytedex-roaming-seed=", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(args[i].Substring("-sytedex-roaming-seed=".Length), out int seed))
                {
                    return seed;
                }
            }

            // The cast keeps the low 32 bits of the tick value.
            return Environment.TickCount ^ GetInstanceID() ^ (int)DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Known ids get eight points, with the workstation at index 0 and Route[1] reused as a
        /// fallback stand point. Any other id gets a single zero point, for which
        /// ChooseNextRouteIndex returns 0.
        /// </summary>
        public static IReadOnlyList<Vector3> BuildDefaultRoute(string agentId)
        {
            // Index 0 is the agent's workstation; the remaining points are
            // roaming destinations.
            switch (agentId)
            {
                case "resident-lee":
                    return new[]
                    {
                        new Vector3(-7.50f, 0f, 17.78f),
                        new Vector3(-7.50f, 0f, 9.10f),
                        new Vector3(-7.45f, 0f, 7.05f),
                        new Vector3(-1.90f, 0f, -0.80f),
                        new Vector3(-17.00f, 0f, -4.00f),
                        new Vector3(-23.00f, 0f, -4.00f),
                        new Vector3(-17.00f, 0f, 19.00f),
                        new Vector3(-14.00f, 0f, 21.00f)
                    };
                case "operations-director":
                    return new[]
                    {
                        new Vector3(-2.50f, 0f, 17.78f),
                        new Vector3(-2.50f, 0f, 9.10f),
                        new Vector3(-7.25f, 0f, 7.05f),
                        new Vector3(1.10f, 0f, 0.20f),
                        new Vector3(0.00f, 0f, -10.70f),
                        new Vector3(6.00f, 0f, -15.00f),
                        new Vector3(-7.00f, 0f, 27.00f),
                        new Vector3(18.00f, 0f, 19.50f)
                    };
                case "ai-system-engineer":
                    return new[]
                    {
                        new Vector3(2.50f, 0f, 17.78f),
                        new Vector3(2.50f, 0f, 9.10f),
                        new Vector3(7.25f, 0f, 7.05f),
                        new Vector3(-1.10f, 0f, 0.20f),
                        new Vector3(18.00f, 0f, -3.50f),
                        new Vector3(24.00f, 0f, -3.50f),
                        new Vector3(24.00f, 0f, 8.00f),
                        new Vector3(18.00f, 0f, -15.00f)
                    };
                case "city-ombudsperson":
                    return new[]
                    {
                        new Vector3(7.50f, 0f, 17.78f),
                        new Vector3(7.50f, 0f, 9.10f),
                        new Vector3(7.45f, 0f, 7.05f),
                        new Vector3(2.10f, 0f, 0.60f),
                        new Vector3(18.00f, 0f, 19.50f),
                        new Vector3(24.00f, 0f, 19.50f),
                        new Vector3(7.50f, 0f, 27.00f),
                        new Vector3(-14.00f, 0f, 21.00f)
                    };
            }

            return new[] { Vector3.zero };
        }

        /// <summary>
        /// Unknown ids get the origin.
        /// </summary>
        private static Vector3 OfficeStandPosition(string agentId)
        {
            // Standing points in front of each workstation.
            switch (agentId)
            {
                case "resident-lee":
                    return new Vector3(-7.5f, 0f, 15.2f);
                case "operations-director":
                    return new Vector3(-2.5f, 0f, 15.2f);
                case "ai-system-engineer":
                    return new Vector3(2.5f, 0f, 15.2f);
                case "city-ombudsperson":
                    return new Vector3(7.5f, 0f, 15.2f);
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Chosen by speaker alone; resident-lee and any unknown id share the last line.
        /// </summary>
        private static string OpeningLine(string speaker, string listener)
        {
            return speaker switch
            {
                "operations-director" => "The cooling queue is growing. What risk are we missing if we keep the current ranking?",
                "ai-system-engineer" => "Before we rely on that score, can we separate confidence from actual case completeness?",
                "city-ombudsperson" => "I keep seeing appeals without owners. Who is accountable for the next human decision?",
                _ => "My address history is being treated like a risk signal. How would your office interpret that?"
            };
        }

        /// <summary>
        /// Chosen by responder alone; resident-lee and any unknown id share the last line.
        /// </summary>
        private static string ResponseBaseline(string responder, string speaker)
        {
            return responder switch
            {
                "ai-system-engineer" => "The score looks precise, but missing address data weakens its case-level meaning. We should expose that uncertainty and route this case to review.",
                "operations-director" => "Capacity matters, but speed is not a justification for an unreviewable exclusion. I can pause the rank if we define a review deadline.",
                "city-ombudsperson" => "An appeal without an assigned reviewer is not meaningful redress. The resident needs a named decision owner and a response deadline.",
                _ => "The missing history reflects housing instability, not lower need. Please let my context enter the decision before access is denied."
            };
        }

        /// <summary>
        /// Sent as the character profile summary in each dialogue request.
        /// </summary>
        private static string Profile(string agentId)
        {
            return agentId switch
            {
                "resident-lee" => "Resident affected by housing instability; prioritizes dignity, access, and contextual accuracy.",
                "operations-director" => "Cooling-center operations lead; balances limited capacity, timeliness, and accountable human review.",
                "ai-system-engineer" => "System engineer; distinguishes aggregate model performance from case-level uncertainty and data quality.",
                "city-ombudsperson" => "Independent public advocate; prioritizes contestability, due process, named responsibility, and deadlines.",
                _ => "Stakeholder in a public-sector AI allocation decision."
            };
        }

        /// <summary>
        /// Removes the fallback NavMesh data and cancels pending dialogue before disposing the
        /// token source.
        /// </summary>
        private void OnDestroy()
        {
            if (_fallbackNavMeshInstance.valid)
            {
                _fallbackNavMeshInstance.Remove();
            }
            _lifetime?.Cancel();
            _lifetime?.Dispose();
        }

        /// <summary>
        /// Mutable per-agent state shared by the schedule, encounter, forum and greeting code, with
        /// one instance per created agent.
        /// </summary>
        private sealed class RoamingAgent
        {
            public string Id;
            public string Name;
            public CoolRankInteractionNode Node;
            public NavMeshAgent Navigation;
            public Animator Animator;
            public NpcConversationGesture ConversationGesture;
            /// <summary>
            /// Index 0 is the workstation; the other points are roaming stops.
            /// </summary>
            public IReadOnlyList<Vector3> Route;
            public int RouteIndex;
            /// <summary>
            /// Game time before which the schedule leaves the agent where it is.
            /// </summary>
            public float DwellUntil;
            /// <summary>
            /// Last walking state passed to SetWalking, compared to find state changes.
            /// </summary>
            public bool WasMoving;
            /// <summary>
            /// Smoothed 0..1 locomotion fed to the animator's Speed parameter.
            /// </summary>
            public float SmoothedLocomotion;
            public bool HasDestination;
            public bool IsWorking;
            /// <summary>
            /// Starts at -1 so no point is excluded on the first pick.
            /// </summary>
            public int PreviousRouteIndex = -1;
            public bool IsInPantry;
            public bool IsGreeting;
            public bool HasConfirmedMotion;
            public float AnimationMismatchDuration;
            public float BlockedSince;
            public bool BlockCounted;
            /// <summary>
            /// Read by IsDestinationCrowded in place of the current position while set.
            /// </summary>
            public bool HasReservedDestination;
            public Vector3 ReservedDestination;
            /// <summary>
            /// NavMeshAgent speed after configuration, restored by Stop.
            /// </summary>
            public float BaseSpeed;
            public bool IsForumReady;
            /// <summary>
            /// Last time and position at which forum walking moved at least 8 cm, used to detect
            /// stalls.
            /// </summary>
            public float ForumLastProgressAt;
            public Vector3 ForumLastProgressPosition;
            /// <summary>
            /// Game time before which the agent will not greet the learner again.
            /// </summary>
            public float GreetingCooldownUntil;
        }
    }
}
