/*
 * Each test gets a fresh scene, because xUnit builds a new instance per test: the constructor
 * loads it and Dispose restores the static state. Tests drive it as a learner would, activating
 * nodes by id, clicking screen text by its start and pressing keys. They read the controller's
 * phase and flags and the reasoning-trace events in the bootstrap's telemetry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Sytedex.App;
using Sytedex.Scenario;
using Sytedex.Telemetry;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using static Sytedex.Tests.Play;

// Stage 1 through the controller as the scene holds it: SytedexBootstrap and the controller on
// one object, its five display meshes, and the interaction nodes of the rooms the walk visits.
public sealed class Stage1Tests : IDisposable
{
    /// <summary>
    /// Kind, id and display name of each node the constructor creates. Activate looks nodes up by
    /// id with First, so any id a test activates must appear here or the test throws.
    /// </summary>
    private static readonly (CoolRankInteractionKind kind, string id, string name)[] Nodes =
    {
        (CoolRankInteractionKind.Choice, "precommitment-accountability", "Accountability"),
        (CoolRankInteractionKind.Choice, "briefing-terminal", "Mission terminal"),
        (CoolRankInteractionKind.Stakeholder, "operations-director", "Operations Director"),
        (CoolRankInteractionKind.Stakeholder, "resident-lee", "Resident Lee"),
        (CoolRankInteractionKind.Choice, "choice-b", "Pause for human review"),
        (CoolRankInteractionKind.Choice, "choice-c", "Continue"),
        (CoolRankInteractionKind.Evidence, "evidence-data-gap", "Shelter address history"),
        (CoolRankInteractionKind.Evidence, "evidence-confidence", "Case-level confidence"),
        (CoolRankInteractionKind.Evidence, "evidence-appeal", "Unassigned appeal log"),
        (CoolRankInteractionKind.Choice, "transparency-input-proxy", "Input proxy"),
        (CoolRankInteractionKind.Choice, "transparency-case-confidence", "Case confidence"),
        (CoolRankInteractionKind.Choice, "transparency-applicability-limit", "Applicability limit"),
        (CoolRankInteractionKind.Choice, "redteam-shelter-transition", "Shelter transition"),
        (CoolRankInteractionKind.Choice, "redteam-missing-address-control", "Address control"),
        (CoolRankInteractionKind.Choice, "deliberation-tension-fairness-feasibility", "Fairness vs feasibility"),
        (CoolRankInteractionKind.Choice, "intervention-option-accept-ai-rank", "Accept AI rank"),
        (CoolRankInteractionKind.Choice, "intervention-option-human-review", "Human review"),
        (CoolRankInteractionKind.Choice, "intervention-option-temporary-service-plus-audit", "Temporary service + audit"),
        (CoolRankInteractionKind.Choice, "consequence-immediate", "Immediate consequence"),
        (CoolRankInteractionKind.Choice, "consequence-delayed", "Delayed consequence"),
        (CoolRankInteractionKind.Choice, "consequence-counterfactual", "Counterfactual consequence"),
    };

    /// <summary>
    /// A unique temp folder per test instance, removed in Dispose.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytedex-stage1-" + Guid.NewGuid().ToString("N"));
    private CoolRankVerticalSliceController _controller;
    private SytedexBootstrap _bootstrap;

    public Stage1Tests()
    {
        EngineHost.Initialize(_root);
        // As after START in the episode menu, so the menu does not open over the session.
        EpisodeSelectionMenu.HasLaunch = true;
        EngineHost.SceneBuilder = name =>
        {
            // Both components go on one object, as in the scene, before the displays and the
            // interaction text are wired.
            var host = new GameObject("Cool-Rank Scenario", typeof(SytedexBootstrap), typeof(CoolRankVerticalSliceController));
            _bootstrap = host.GetComponent<SytedexBootstrap>();
            _controller = host.GetComponent<CoolRankVerticalSliceController>();
            TextMesh Mesh(string label) => new GameObject(label).AddComponent<TextMesh>();
            // The five meshes are passed in the order Phase, Progress, Body, Choices, Objective.
            _controller.ConfigureDisplay(Mesh("Phase"), Mesh("Progress"), Mesh("Body"), Mesh("Choices"), Mesh("Objective"));
            // The scene wires this serialized field as it wires the five displays.
            typeof(CoolRankVerticalSliceController).GetField("spatialInteractionText", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(_controller, Mesh("Interaction"));
            // Each node gets its own GameObject named by its id.
            foreach (var node in Nodes)
                new GameObject(node.id).AddComponent<CoolRankInteractionNode>().Configure(node.kind, node.id, node.name);
            return true;
        };
        EngineHost.LoadScene("CoolRankOperationsVR");
        // Two frames let the freshly loaded objects start before a test acts.
        Frames(2);
    }

    public void Dispose()
    {
        EpisodeSelectionMenu.HasLaunch = false;
        EngineHost.SceneBuilder = null;
        // Only an IOException while deleting is ignored; other exceptions still surface.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }

    [Fact]
    public void PreCommitmentBriefingAndFramingAdvanceThePhaseAndWriteTheTrace()
    {
        Assert.Equal(ScenarioPhase.Initializing, _controller.CurrentPhase);
        Activate("precommitment-accountability");
        Assert.Equal(ScenarioPhase.Briefing, _controller.CurrentPhase);
        // Acknowledging is refused until the terminal is read and the Director consulted.
        Activate("choice-c");
        Assert.Equal(ScenarioPhase.Briefing, _controller.CurrentPhase);
        Activate("briefing-terminal");
        Activate("operations-director");
        Assert.True(_controller.HasConsultedOperationsDirector);
        Activate("choice-c");
        Assert.Equal(ScenarioPhase.InitialCommitment, _controller.CurrentPhase);
        // The problem frame must be accepted before choice-b can move the session into
        // Investigation.
        Assert.True(_controller.SubmitProblemFrame());
        Activate("choice-b");
        Assert.Equal(ScenarioPhase.Investigation, _controller.CurrentPhase);

        var actions = Trace().Select(e => e.action + "@" + e.phase).ToList();
        var expected = new[]
        {
            "pre-commitment@PreCommitment", "briefing-terminal-reviewed@Briefing", "briefing-dialogue-completed@Briefing",
            "briefing-acknowledged@Briefing", "phase-entered@RecommendationReview", "phase-entered@InitialCommitment",
            "problem-frame-defined@InitialCommitment", "initial-position@InitialCommitment", "phase-entered@Investigation",
            "soft-deadline-started@Investigation"
        };
        // Keeps only the expected entries, in their logged order. Extra events in between don't
        // matter, but a missing, reordered or repeated expected entry fails the test.
        Assert.Equal(expected, actions.Where(expected.Contains).ToArray());
    }

    [Fact]
    public void StakeholderConversationEndsInAVerifiedFaithfulParaphrase()
    {
        OpenPerspectiveForum();
        Activate("resident-lee");
        Assert.True(_controller.IsAwaitingPerspectiveSummary);
        // The learner picks the first paraphrase on the conversation panel.
        Click("CHOOSE 1");

        Assert.False(_controller.IsAwaitingPerspectiveSummary);
        // Resident Lee's paraphrase now counts as a verified required voice.
        Assert.Equal(1, _controller.RequiredPerspectiveCount);
        Assert.Contains(Trace(), e => e.action == "perspective-summary" && e.value == "faithful-paraphrase");
    }

    [Fact]
    public void ChoiceKeysAnswerAfterTheRationaleSubmitAndTheOmbudspersonChallengesTheArgument()
    {
        OpenPerspectiveForum();
        foreach (var id in new[] { "resident-lee", "operations-director" })
        {
            Activate(id);
            Click("CHOOSE 1");
        }
        Press(Key.Digit3);
        Activate("deliberation-tension-fairness-feasibility");
        // The learner opens the HUD, adds to the rationale in its text area and submits it.
        Press(Key.Tab);
        // The click focuses the rationale's text area, whose text starts with this phrase. Type
        // then adds to it, and two frames pass so the typed text is in before SUBMIT.
        Click("I would preserve immediate safety");
        StandInInput.Type(" Resident Lee's context counts.");
        Frames(2);
        Click("SUBMIT");
        Assert.True(_controller.HasSubmittedDeliberationRationale);

        Click("Save argument");
        // Five frames give the ombudsperson's challenge time to reach the screen before the check.
        Frames(5);
        Assert.Contains(EngineHost.ScreenText(), t => t.text == "AGENT CHALLENGE  //  OMBUDSPERSON");
        Click("Save link");
        foreach (var id in new[] { "intervention-option-accept-ai-rank", "intervention-option-human-review",
            "intervention-option-temporary-service-plus-audit" }) Activate(id);
        Click("Commit plan");
        foreach (var id in new[] { "consequence-immediate", "consequence-delayed", "consequence-counterfactual" }) Activate(id);
        Click("REVISE");
        Click("Save response");
        Assert.Contains(EngineHost.ScreenText(), t => t.text.EndsWith("3  CONTINUE TO ACCOUNTABILITY"));
        // Key 3 still answers, long after the rationale's text area had the focus.
        Press(Key.Digit3);
        Assert.Equal(ScenarioPhase.Redress, _controller.CurrentPhase);
    }

    [Fact]
    public void EscapeShowsTheMenuRowsWhoseSettingsChangeOnAClickAndResumeResumes()
    {
        var shell = UnityEngine.Object.FindFirstObjectByType<ReleaseShellController>();
        // Menu rows are the screen texts whose rect starts at x 80; Row requires exactly one row
        // to start with the name.
        string[] Rows() => EngineHost.ScreenText().Where(t => t.rect.x == 80f).Select(t => t.text).ToArray();
        string Row(string name) => Rows().Single(r => r.StartsWith(name));
        Line("key escape");
        Assert.True(shell.IsPaused);
        // Pausing stops game time, and resuming must bring timeScale back to 1.
        Assert.Equal(0f, Time.timeScale);
        // The rows the first commit's 09d_ReleaseMenu text names, the settings with their state.
        Assert.Equal(new[] { "SYTEDEX", "SESSION PAUSED", "RESUME SESSION", "RESTART", "HELP", "DATA", "ABOUT",
            "AUDIO  ON", "GRAPHICS  VERY LOW", "DISPLAY  FULL SCREEN", "QUIT TO DESKTOP" }, Rows());

        Line("click 260 439");
        Assert.Equal("AUDIO  OFF", Row("AUDIO"));
        Assert.Equal(0f, AudioListener.volume);
        Line("click 260 439");
        Assert.Equal("AUDIO  ON", Row("AUDIO"));
        Assert.Equal(1f, AudioListener.volume);
        Line("click 260 527");
        Assert.Equal("DISPLAY  WINDOWED", Row("DISPLAY"));
        Assert.False(Screen.fullScreen);
        // Six clicks walk the quality levels and wrap to the first.
        foreach (var level in new[] { "LOW", "MEDIUM", "HIGH", "VERY HIGH", "ULTRA", "VERY LOW" })
        {
            // Each click on the GRAPHICS row moves one level up, and the sixth wraps from ULTRA
            // back to VERY LOW.
            Line("click 260 483");
            Assert.Equal("GRAPHICS  " + level, Row("GRAPHICS"));
        }

        Line("click 260 219");
        Assert.False(shell.IsPaused);
        Assert.Equal(1f, Time.timeScale);
    }

    /// <summary>
    /// Repeats the first test's path through Investigation. It then adds the three evidence items,
    /// comparative cases 0 to 2, and the transparency and red-team choices before choice-c reaches
    /// PerspectiveCheck.
    /// </summary>
    private void OpenPerspectiveForum()
    {
        Activate("precommitment-accountability");
        Activate("briefing-terminal");
        Activate("operations-director");
        Activate("choice-c");
        _controller.SubmitProblemFrame();
        Activate("choice-b");
        foreach (var id in new[] { "evidence-data-gap", "evidence-confidence", "evidence-appeal" }) Activate(id);
        for (int i = 0; i < 3; i++) Assert.True(_controller.SubmitComparativeCase(i));
        foreach (var id in new[] { "transparency-input-proxy", "transparency-case-confidence", "transparency-applicability-limit",
            "redteam-shelter-transition", "redteam-missing-address-control" }) Activate(id);
        Activate("choice-c");
        Assert.Equal(ScenarioPhase.PerspectiveCheck, _controller.CurrentPhase);
    }

    // A click on the text shown on screen (its start), as the learner clicks a button or a field.
    private static void Click(string text)
    {
        // Takes the first screen text whose start matches ordinally, throws if none does, and
        // clicks the centre of its rect.
        StandInInput.Click(EngineHost.ScreenText().First(t => t.text.StartsWith(text, StringComparison.Ordinal)).rect.center);
        Frames(2);
    }

    private void Activate(string id)
    {
        // First throws if no node has this id, which fails the test at the step that named it.
        UnityEngine.Object.FindObjectsByType<CoolRankInteractionNode>(FindObjectsSortMode.None).First(n => n.InteractionId == id).Activate();
        // Room for a phase card to play out, as a learner walking to the next room would give it.
        Frames(90);
    }



    /// <summary>
    /// Only ReasoningTraceEvent entries from the session count; other telemetry events are filtered
    /// out.
    /// </summary>
    private ReasoningTraceEvent[] Trace() => _bootstrap.Telemetry.SessionEvents.OfType<ReasoningTraceEvent>().ToArray();
}
