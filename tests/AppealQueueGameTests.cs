/*
 * Drives AppealQueueGame through text commands, each an action, an index and a text, and checks
 * four things: which steps each gate accepts or refuses, how decisions spend a capacity budget,
 * how the committed and revised outcomes differ, and whether a save replays to the same state.
 * Play applies a command list and fails on the first refusal. Refused checks that a refusal leaves
 * feedback and does not grow the journal. Every test builds its own game, so nothing is shared
 * between tests. ToWorkbench and ToEnd are two halves of one accepted Story run and are always
 * applied in that order.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Sytedex.App;
using Sytedex.Scenario;
using Sytedex.Social;
using Xunit;

public class AppealQueueGameTests
{
    /// <summary>
    /// Used wherever the game asks for a written explanation: frame, commit, revise and reflect.
    /// The gate test shows that a short string padded with spaces, or null, is refused instead.
    /// </summary>
    const string Long = "A written explanation long enough to pass.";

    /// <summary>
    /// Runs from begin to compared with evidence 0 to 3 and perspectives 0 to 2. The gate test also
    /// gets through with evidence 0, 1, 2, 4 and perspectives 0, 3, 1, so this is one accepted set,
    /// not the only one.
    /// </summary>
    static readonly (string action, int index, string text)[] ToWorkbench =
    {
        ("begin", 0, ""), ("frame", 0, Long), ("evidence", 0, ""), ("evidence", 1, ""), ("evidence", 2, ""), ("evidence", 3, ""),
        ("investigated", 0, ""), ("perspective", 0, ""), ("perspective", 1, ""), ("perspective", 2, ""), ("compared", 0, ""),
    };

    /// <summary>
    /// Decides three cases and commits. It then switches case 2 from Automatic to HumanReview
    /// before revise, so OriginalDecisions keeps the committed Automatic. Then it sets owner 0,
    /// route 1 and 12 response hours, tests the appeal, finishes and reflects.
    /// </summary>
    static readonly (string action, int index, string text)[] ToEnd =
    {
        ("decision", 0, "HumanReview"), ("decision", 1, "Automatic"), ("decision", 2, "Automatic"), ("commit", 0, Long),
        ("decision", 2, "HumanReview"), ("revise", 0, Long), ("owner", 0, ""), ("route", 1, ""), ("hours", 12, ""),
        ("test", 0, ""), ("finish", 0, ""), ("reflect", 0, Long),
    };

    /// <summary>
    /// Returns the same game it was given, so calls can be nested as Play(Play(game, a), b). A
    /// refused command fails the test with the action and the game's feedback as the message.
    /// </summary>
    static AppealQueueGame Play(AppealQueueGame game, params (string action, int index, string text)[] commands)
    {
        foreach (var (action, index, text) in commands)
        {
            // Apply fills feedback through the ref argument, whether it accepts or refuses.
            string feedback = null;
            Assert.True(game.Apply(action, index, text, ref feedback), action + ": " + feedback);
        }
        return game;
    }

    static void Refused(AppealQueueGame game, string action, int index = 0, string text = "")
    {
        // The journal count is taken before the attempt so the test can show that a refused
        // command records nothing.
        int journal = game.Journal.Count;
        string feedback = null;
        Assert.False(game.Apply(action, index, text, ref feedback), action);
        Assert.False(string.IsNullOrEmpty(feedback));
        Assert.Equal(journal, game.Journal.Count);
    }

    /// <summary>
    /// Story mode and Standard difficulty. The third argument is read back as Avatar in the save
    /// test.
    /// </summary>
    static AppealQueueGame Standard(AppealMode mode = AppealMode.Story) => new AppealQueueGame(mode, AppealDifficulty.Standard, 1);

    [Fact]
    public void StoryShiftPlaysFromBriefingToComplete()
    {
        var game = Play(Play(Standard(), ToWorkbench), ToEnd);
        Assert.True(game.Complete);
        Assert.Equal(AppealPhase.Debrief, game.Phase);
        // The journal holds one entry per accepted command, so its count equals the length of both
        // arrays together.
        Assert.Equal(ToWorkbench.Length + ToEnd.Length, game.Journal.Count);
        Assert.Equal(5, game.UsedCapacity);
        // Owner, route and hours are the last values ToEnd chose. Revision and Reflection hold the
        // texts given to revise and reflect.
        Assert.Equal((0, 1, 12, Long, Long), (game.Owner, game.Route, game.ResponseHours, game.Revision, game.Reflection));
        // Once the game is complete, a second reflect is refused.
        Refused(game, "reflect", 0, Long);
    }

    [Fact]
    public void EachGateRefusesWhenItsConditionIsMissing()
    {
        var game = Play(Standard(), ("begin", 0, ""));
        // Evidence can't be inspected before a frame has been written.
        Refused(game, "evidence", 0);
        Refused(game, "frame", 0, "  too short        ");
        Refused(game, "frame", 0, null);
        Play(game, ("frame", 0, Long), ("evidence", 0, ""), ("evidence", 1, ""), ("evidence", 2, ""));
        // Inspecting the same evidence twice is refused, and so is index 5.
        Refused(game, "evidence", 2);
        Refused(game, "evidence", 5);
        // Three items are not enough to mark the investigation; a fourth, index 4, is added next.
        Refused(game, "investigated");
        Play(game, ("evidence", 4, ""), ("investigated", 0, ""), ("perspective", 0, ""), ("perspective", 3, ""));
        // Two perspectives don't unlock the comparison; a third, index 1, is added next.
        Refused(game, "compared");
        Play(game, ("perspective", 1, ""), ("compared", 0, ""), ("decision", 0, "HumanReview"), ("decision", 1, "Automatic"));
        // A decision must name an accepted value, so "Pending" and a numeric string are both
        // refused.
        Refused(game, "decision", 2, "Pending");
        Refused(game, "decision", 2, "2");
        // Commit is refused while case 2 still has no decision.
        Refused(game, "commit", 0, Long);
        Play(game, ("decision", 2, "HumanReview"), ("commit", 0, Long), ("revise", 0, Long), ("owner", 0, ""));
        Refused(game, "test");
        // Hours of 6 are refused at this point, while 12 is accepted once route 0 is set.
        Refused(game, "hours", 6);
        Play(game, ("route", 0, ""), ("hours", 12, ""));
        // With route 0, both the appeal test and finish are refused; route 1 passes.
        Refused(game, "test");
        Refused(game, "finish");
        Play(game, ("route", 1, ""), ("test", 0, ""), ("route", 0, ""));
        // Changing the route after a passing test clears AppealTested, so the test has to follow
        // the final route.
        Assert.False(game.AppealTested);
        // A null or unknown action is refused with feedback rather than throwing.
        Refused(game, null, 0, null);
        Refused(game, "unknown");
    }

    [Fact]
    public void FreeModeDecidesEarlyUntilTheRedressPhase()
    {
        // In FreeInvestigation a decision is accepted before begin and can be changed afterwards,
        // and this mode reports a soft deadline of 0. Story refuses the same early decision.
        var free = Play(Standard(AppealMode.FreeInvestigation), ("decision", 0, "ProvisionalAccess"), ("begin", 0, ""), ("decision", 0, "Defer"));
        Assert.Equal(0, free.SoftDeadlineSeconds);
        Refused(Standard(), "decision", 0, "Defer");
        Play(free, ("frame", 0, Long), ("evidence", 0, ""), ("evidence", 1, ""), ("evidence", 2, ""), ("evidence", 3, ""),
            ("investigated", 0, ""), ("perspective", 0, ""), ("perspective", 1, ""), ("perspective", 2, ""), ("compared", 0, ""),
            ("decision", 1, "Automatic"), ("decision", 2, "HumanReview"), ("commit", 0, Long), ("revise", 0, Long));
        // Once revise has been applied, decisions are refused even in free mode.
        Refused(free, "decision", 0, "HumanReview");
    }

    [Fact]
    public void BudgetKeepsTwoUnitsForAppeals()
    {
        var game = Play(Standard(), ToWorkbench);
        // Standard difficulty gives 7 units. In these tests UsedCapacity never goes above 5.
        Assert.Equal(7, game.Capacity);
        Play(game, ("decision", 0, "ProvisionalAccess"), ("decision", 1, "Automatic"), ("decision", 2, "Defer"));
        Assert.Equal(4, game.UsedCapacity);
        // Moving case 2 from Defer to HumanReview would push the total past 5, so it is refused.
        // Lowering case 0 to HumanReview first makes room for it.
        Refused(game, "decision", 2, "HumanReview");
        Play(game, ("decision", 0, "HumanReview"), ("decision", 2, "HumanReview"));
        Assert.Equal(5, game.UsedCapacity);
    }

    [Fact]
    public void OutcomeShowsTheCommittedPlanBesideTheRevisedOne()
    {
        var game = Play(Standard(), ToWorkbench);
        // Takes only the three decisions and the commit from ToEnd.
        Play(game, ToEnd.Take(4).ToArray());
        // Nothing has been revised yet, so the outcome text for case 2 is the same whichever flag
        // is passed.
        Assert.Equal(game.Outcome(2, true), game.Outcome(2, false));
        Play(game, ("decision", 2, "HumanReview"));
        Assert.Equal(AppealDecision.Automatic, game.OriginalDecisions[2]);
        // With the flag true, Outcome reads the committed Automatic decision; with false, it reads
        // the current HumanReview one.
        Assert.Contains("denies one of two eligible residents", game.Outcome(2, true));
        Assert.Contains("both are approved", game.Outcome(2, false));
    }

    [Fact]
    public void SaveReplaysToTheSameStateAndATamperedSaveIsRefused()
    {
        // Free mode with avatar 2, stopped right after commit, so the replay has to rebuild a run
        // that is partway through.
        var game = Play(new AppealQueueGame(AppealMode.FreeInvestigation, AppealDifficulty.Standard, 2), ToWorkbench.Concat(ToEnd.Take(4)).ToArray());
        var save = new AppealSave { mode = game.Mode, difficulty = game.Difficulty, avatar = game.Avatar, commands = game.Journal.ToList(),
            memory = new AgentEpisodeMemory().Capture("scenario.appeal-queue.02") };
        save.drafts[AppealPhase.Consequence.ToString()] = "unsent";
        foreach (var id in AppealQueueContent.AgentIds.Append("player")) save.actors.Add(new ActorCheckpoint { id = id });
        // Each run gets a folder with a unique name, and the finally block deletes that whole
        // folder.
        string path = Path.Combine(Path.GetTempPath(), "appeal-" + Guid.NewGuid().ToString("N"), "save.json");
        try
        {
            AppealSaveStore.Write(path, save);
            var loaded = AppealSaveStore.Read(path, out bool backup);
            // Replay rebuilds a game from the saved mode, difficulty, avatar and commands. Phase,
            // capacity and the committed decisions must then match the live game.
            var replayed = AppealSaveStore.Replay(loaded);
            Assert.False(backup);
            Assert.Equal(JsonConvert.SerializeObject(game.Journal), JsonConvert.SerializeObject(loaded.commands));
            Assert.Equal((game.Phase, game.UsedCapacity, game.Difficulty), (replayed.Phase, replayed.UsedCapacity, replayed.Difficulty));
            Assert.Equal(game.OriginalDecisions, replayed.OriginalDecisions);

            // Swapping one stored action for another makes Read throw ArgumentException, so a file
            // that has been changed by hand is not loaded.
            File.WriteAllText(path, File.ReadAllText(path).Replace("\"commit\"", "\"finish\""));
            Assert.Throws<ArgumentException>(() => AppealSaveStore.Read(path, out _));
            // An avatar of 3 makes Replay throw.
            save.avatar = 3;
            Assert.ThrowsAny<ArgumentException>(() => AppealSaveStore.Replay(save));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path), true); }
    }
}
