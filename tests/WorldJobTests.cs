using System;
using System.IO;
using System.Linq;
using Sytedex.App;
using Sytedex.Telemetry;
using UnityEngine;
using Xunit;
using static Sytedex.Tests.Play;

// The campus as a learner walks it: the scenario host with its bootstrap, the four NPC stations,
// a principle card, an unlocked sliding door and the desktop player, on the stand-in's frames.
public sealed class WorldJobTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytedex-world-" + Guid.NewGuid().ToString("N"));
    private SytedexBootstrap _bootstrap;
    private DesktopThirdPersonController _player;
    private SciFiSlidingDoor _door;

    public WorldJobTests()
    {
        EngineHost.Initialize(_root);
        EpisodeSelectionMenu.HasLaunch = true;
        EngineHost.SceneBuilder = name =>
        {
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.gameObject.tag = "MainCamera";
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Campus Floor";
            floor.transform.position = new Vector3(0f, -0.1f, 0f);
            floor.transform.localScale = new Vector3(80f, 0.2f, 80f);
            var host = new GameObject("Cool-Rank Scenario", typeof(SytedexBootstrap), typeof(CoolRankVerticalSliceController));
            _bootstrap = host.GetComponent<SytedexBootstrap>();
            TextMesh Mesh(string label) => new GameObject(label).AddComponent<TextMesh>();
            host.GetComponent<CoolRankVerticalSliceController>().ConfigureDisplay(Mesh("Phase"), Mesh("Progress"), Mesh("Body"), Mesh("Choices"), Mesh("Objective"));
            Node(CoolRankInteractionKind.Choice, "precommitment-accountability", "Accountability", new Vector3(0f, 0.5f, -15f));
            Node(CoolRankInteractionKind.Stakeholder, "operations-director", "Operations Director", new Vector3(-2f, 1f, 8f));
            Node(CoolRankInteractionKind.Stakeholder, "resident-lee", "Resident Lee", new Vector3(-6f, 1f, 8f));
            Node(CoolRankInteractionKind.Stakeholder, "ai-system-engineer", "AI System Engineer", new Vector3(2f, 1f, 8f));
            Node(CoolRankInteractionKind.Stakeholder, "city-ombudsperson", "City Ombudsperson", new Vector3(6f, 1f, 8f));
            // The campus's rounded block mesh, which the signage also builds its housings from.
            var rounded = new Mesh { name = "RoundedBlock" };
            var door = new GameObject("01 Commons Sliding Door");
            door.transform.position = new Vector3(-5f, 0f, -13f);
            Transform Panel(float x)
            {
                var panel = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                panel.SetParent(door.transform, false);
                panel.localPosition = new Vector3(x, 1.2f, 0f);
                panel.localScale = new Vector3(1f, 2.4f, 0.1f);
                panel.GetComponent<MeshFilter>().sharedMesh = rounded;
                return panel;
            }
            _door = door.AddComponent<SciFiSlidingDoor>();
            _door.Configure(Panel(-0.5f), Panel(0.5f), new Vector3(-1.5f, 1.2f, 0f), new Vector3(1.5f, 1.2f, 0f));
            var body = new GameObject("Desktop Player");
            var controller = body.AddComponent<CharacterController>();
            controller.height = 1.8f;
            controller.radius = 0.3f;
            controller.center = new Vector3(0f, 0.9f, 0f);
            var avatar = new GameObject("Player Avatar");
            avatar.transform.SetParent(body.transform, false);
            _player = body.AddComponent<DesktopThirdPersonController>();
            _player.Configure(camera, avatar);
            new GameObject("Desktop XR Runtime").AddComponent<DesktopXrRuntimeInitializer>();
            new GameObject("MILO Cleaning Robot").AddComponent<OfficeCleaningRobot>();
            return true;
        };
        // The garden palette is art from the build's Resources; placeholders stand in for it.
        EngineHost.ResourceProvider = (path, type) =>
        {
            if (path != "Sytedex/GardenBotanicalPalette") return null;
            var palette = ScriptableObject.CreateInstance<GardenBotanicalPalette>();
            palette.meshes = new[] { new Mesh(), new Mesh(), new Mesh(), new Mesh() };
            palette.materials = new[] { new Material((Shader)null) };
            return palette;
        };
        EngineHost.LoadScene("CoolRankOperationsVR");
        // The opening phase card holds the controller for its 1.24 s.
        Frames(90);
    }

    private static void Node(CoolRankInteractionKind kind, string id, string label, Vector3 position)
    {
        var node = GameObject.CreatePrimitive(PrimitiveType.Cube);
        node.name = label;
        node.transform.position = position;
        node.AddComponent<CoolRankInteractionNode>().Configure(kind, id, label);
    }

    public void Dispose()
    {
        EpisodeSelectionMenu.HasLaunch = false;
        EngineHost.SceneBuilder = null;
        EngineHost.ResourceProvider = null;
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void KeysWalkRunTurnJumpOpenADoorAndInteractOnTheDesktopPath()
    {
        // No XR runtime here and no -no-xr: the initializer falls back and the desktop body moves.
        Assert.True(_player.enabled);
        Vector3 start = _player.transform.position;
        Line("hold W 60");
        float walked = Vector3.Distance(start, _player.transform.position);
        Vector3 before = _player.transform.position;
        Line("hold LeftShift+W 60");
        float ran = Vector3.Distance(before, _player.transform.position);
        Assert.InRange(walked, 2.4f, 3.3f);
        Assert.InRange(ran, 5.5f, 6.7f);

        Frames(10);
        Assert.Contains(EngineHost.ScreenText(), t => t.text == "[ E ]   PRIORITIZE  ACCOUNTABILITY");
        Line("key E");
        Assert.Contains(Trace(), e => e.action == "pre-commitment");
        Frames(90);

        Assert.False(_door.IsOpen);
        Line("hold D 60");
        Frames(20);
        Assert.True(_door.IsOpen);

        before = _player.transform.position;
        Line("move 1100 540");
        Line("hold W 30");
        Vector3 heading = _player.transform.position - before;
        // Mouse look turned the camera, so W now leads away from the first heading (-z).
        Assert.True(Vector3.Dot(Vector3.back, heading.normalized) < 0.5f);

        // A jump while walking.
        Line("hold W+Space 1");
        float peak = _player.transform.position.y;
        for (int i = 0; i < 40; i++)
        {
            Frames(1);
            peak = Mathf.Max(peak, _player.transform.position.y);
        }
        Assert.InRange(peak, 1f, 1.4f);
    }

    [Fact]
    public void NpcsRoamTalkAndTheLearnerJoinsAFinishedExchangeWithE()
    {
        var society = UnityEngine.Object.FindFirstObjectByType<SmallvilleSocialDirector>();
        for (int i = 0; i < 3600 && !society.HasCompleteExchange; i++) Frames(1);
        // All four walk their routes, and two met, greeted and traded a belief and a reply.
        Assert.True(society.HasCompleteExchange);
        Assert.Equal(4, society.ConfirmedMotionCount);
        Assert.True(society.SuccessfulBeliefTransferCount > 0);

        // The learner steps up beside the pair (the QA teleport stands in for the walk).
        var pair = UnityEngine.Object.FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None)
            .Where(n => society.LearnerJoinLabel.Contains(n.name.ToUpperInvariant())).ToArray();
        Assert.Equal(2, pair.Length);
        Vector3 center = (pair[0].transform.position + pair[1].transform.position) * 0.5f;
        _player.SetVisualQaView(new Vector3(center.x, 0f, center.z - 2f), 0f);
        Frames(10);
        Assert.Contains(EngineHost.ScreenText(), t => t.text == "[ E ]   " + society.LearnerJoinLabel);
        Line("key E");
        Assert.Contains(EngineHost.ScreenText(), t => t.text.StartsWith("JOINED"));
        Assert.Contains(Trace(), e => e.action == "ambient-discussion-joined");
        Assert.Contains(_bootstrap.Telemetry.SessionEvents.OfType<SocialEvent>(), e => e.dayPhase == "ambient-discussion-joined");
    }

    [Fact]
    public void AGullInspectsALearnerWhoStandsStillWhileMiloPatrols()
    {
        var flock = UnityEngine.Object.FindFirstObjectByType<CoastalBirdFlock>();
        Assert.Equal(8, flock.Birds.Count);
        var gull = flock.Birds.First(b => b.State == CoastalBirdFlock.BirdState.Rest || b.State == CoastalBirdFlock.BirdState.Peck);
        // The learner stops 3.2 m from a grounded gull, facing it.
        Vector3 at = gull.Root.position;
        _player.SetVisualQaView(new Vector3(at.x, 0f, at.z - 3.2f), 0f);
        Frames(90);
        Assert.Equal(1, flock.InspectionsStarted);
        Assert.Same(gull, flock.InspectingBird);
        // The question icon turns into the approval nod after 3.4 s.
        Frames(210);
        Assert.Equal(1, flock.InspectionsCompleted);
        // Meanwhile MILO set off on its patrol.
        Assert.True(UnityEngine.Object.FindFirstObjectByType<OfficeCleaningRobot>().IsNavigating);
    }


    private ReasoningTraceEvent[] Trace() => _bootstrap.Telemetry.SessionEvents.OfType<ReasoningTraceEvent>().ToArray();
}

// The automated world runs, each started as a player process.
public sealed class WorldRunTests
{
    // The automated world runs start as their users start them; each is its own process, so they
    // run side by side.
    [Fact]
    public async System.Threading.Tasks.Task AutomatedWorldRunsExitZeroAndWriteTheirFiles()
    {
        string refusedReport = Path.Combine(Path.GetTempPath(), "sytedex-performance-" + System.Guid.NewGuid().ToString("N") + ".json");
        (string input, string[] flags)[] runs =
        {
            ("wait 270\nprint\n", new[] { "-sytedex-walkthrough", "-no-xr" }),
            (null, new[] { "-sytedex-locomotion-test", "-sytedex-walk-cadence", "1.5", "-sytedex-gait-phase", "0.25" }),
            (null, new[] { "-sytedex-input-floor-test" }),
            (null, new[] { "-sytedex-performance-test", "-sytedex-performance-seconds", "30" }),
            (null, new[] { "-sytedex-performance-test", "-sytedex-locomotion-test", "-sytedex-performance-output", refusedReport }),
        };
        var done = runs.Select(run => System.Threading.Tasks.Task.Run(() =>
        {
            int code = Sytedex.Tests.PlayerProcess.Run("CoolRankOperationsVR", run.input, out string output, out string dataDir, run.flags);
            return (code, output, dataDir);
        })).ToArray();
        var results = await System.Threading.Tasks.Task.WhenAll(done);
        var (walk, locomotion, floor, performance, fixedStep) = (results[0], results[1], results[2], results[3], results[4]);

        // Walkthrough: the tour's caption, and with -no-xr the runtime probe is skipped.
        Assert.Equal(0, walk.code);
        Assert.Contains("COMMONS  //  GENERATIVE AGENTS & SHARED EVIDENCE", walk.output);
        Assert.Contains("[Sytedex][XR] No active OpenXR runtime; continuing in desktop preview mode.", walk.output);
        Assert.DoesNotContain("OpenXR runtime registry", walk.output);
        // The ambient campus dressed itself at load: gulls, horizon and the three robot kinds.
        Assert.Contains("[Sytedex][Birds] READY birds=8", walk.output);
        Assert.Contains("[Sytedex][Horizon] READY", walk.output);
        Assert.Equal(3, walk.output.Split("[Sytedex][Robots] spawned").Length - 1);

        // Locomotion: scripted walk and run distances, the given cadence and phase, and the trace.
        Assert.Equal(0, locomotion.code);
        Assert.Contains("walkDistance=12.80, runDistance=26.40", locomotion.output);
        Assert.Contains("walkCadence=1.50", locomotion.output);
        Assert.Contains("[Sytedex][ToyMotionProtocol] normalizedPhase=0.25", locomotion.output);
        Assert.StartsWith("phase,seconds,rootX", File.ReadAllText(Path.Combine(locomotion.dataDir, "ToyMotionDiagnostic.csv")));

        // Input and floors: four checks pass in each scene, with 7 + 8 captures.
        Assert.Equal(0, floor.code);
        Assert.Equal(8, floor.output.Split("[Sytedex][InputFloor] PASS").Length - 1);
        Assert.Contains("[Sytedex][InputFloor] COMPLETE", floor.output);
        Assert.Equal(15, Directory.GetFiles(Path.Combine(floor.dataDir, "InputFloorCaptures"), "*.png").Length);

        // Performance: a completed wall-clock report on the stand-in's renderer.
        Assert.Equal(0, performance.code);
        var report = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(performance.dataDir, "performance.json")));
        Assert.True((bool)report["completed"] && (bool)report["captureClockDisabled"]);
        Assert.True((int)report["frames"] > 0 && (double)report["meanMs"] > 0);
        // Frame times vary, as wall-clock frames do; a fixed step would make them all equal.
        Assert.True((double)report["maxMs"] > (double)report["medianMs"]);
        Assert.Equal(4, (int)report["movingNpcs"]);
        // Under the locomotion test's fixed step the tour refuses with 2 and writes no report.
        Assert.Equal(2, fixedStep.code);
        Assert.False(File.Exists(refusedReport), fixedStep.output);
    }
}
