/*
 * Runs a repeatable lane-sorting round: each packet gets a target lane and a starting lane from a
 * seeded Random, and the player shifts lanes and dispatches, or the packet resolves itself when
 * its flight time runs out. Resolve scores the packet and draws the next one, and the round ends
 * when lives reach zero or elapsed time reaches Duration. The same seed, difficulty and call
 * sequence give the same results.
 */
using System;

namespace Sytedex.Scenario
{
/// <summary>Pure, seeded arcade round.</summary>
public sealed class SignalSortRound
{
    private readonly Random _random;
    private double _elapsed;
    private double _flight;
    public AppealDifficulty Difficulty { get; }
    /// <summary>
    /// Difficulty sets round length, flight time and starting lives: Guided 45 s, 2.8 s and 5
    /// lives; Standard 40 s, 2 s and 4; Challenge 35 s, 1.35 s and 3.
    /// </summary>
    public double Duration => Difficulty == AppealDifficulty.Guided ? 45 : Difficulty == AppealDifficulty.Standard ? 40 : 35;
    public double FlightDuration => Difficulty == AppealDifficulty.Guided ? 2.8 : Difficulty == AppealDifficulty.Standard ? 2 : 1.35;
    public int Lives { get; private set; }
    public int Score { get; private set; }
    public int Combo { get; private set; }
    public int BestCombo { get; private set; }
    public int Hits { get; private set; }
    public int Misses { get; private set; }
    public int Lane { get; private set; }
    public int Target { get; private set; }
    public int LastAward { get; private set; }
    public bool LastCorrect { get; private set; }
    public bool Complete => Lives <= 0 || _elapsed >= Duration;
    public double Remaining => Math.Max(0, Duration - _elapsed);
    public double Progress => Math.Min(1, _flight / FlightDuration);

    public SignalSortRound(AppealDifficulty difficulty, int seed)
    {
        if (!Enum.IsDefined(typeof(AppealDifficulty), difficulty)) throw new ArgumentOutOfRangeException(nameof(difficulty));
        Difficulty = difficulty; Lives = difficulty == AppealDifficulty.Guided ? 5 : difficulty == AppealDifficulty.Standard ? 4 : 3; _random = new Random(seed); NextPacket();
    }

    /// <summary>
    /// Lanes are 0 to 2; an out-of-range lane throws even after the round ends, while a valid one
    /// is then ignored.
    /// </summary>
    public void SelectLane(int lane)
    {
        if (lane < 0 || lane > 2) throw new ArgumentOutOfRangeException(nameof(lane));
        if (!Complete) Lane = lane;
    }

    public void Move(int direction)
    {
        if (direction != -1 && direction != 1) throw new ArgumentOutOfRangeException(nameof(direction));
        // Clamped, so moving past an edge lane leaves the lane unchanged.
        SelectLane(Math.Max(0, Math.Min(2, Lane + direction)));
    }

    /// <summary>A dispatch is one explicit command; expiry is the fallback.</summary>
    public bool Dispatch()
    {
        if (Complete) return false;
        Resolve();
        return true;
    }

    public void Tick(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        while (seconds > 0 && !Complete)
        {
            // Resolve flight expiry and terminal time as ordered events.
            var step = Math.Min(seconds, Math.Min(Duration - _elapsed, FlightDuration - _flight));
            _elapsed += step; _flight += step; seconds -= step;
            // When the round ends in the same step as a flight expires, the round end wins and
            // that packet is not resolved.
            if (_elapsed >= Duration) break;
            if (_flight >= FlightDuration) Resolve();
        }
    }

    private void Resolve()
    {
        LastCorrect = Lane == Target;
        if (LastCorrect)
        {
            Hits++; Combo++; BestCombo = Math.Max(BestCombo, Combo);
            // Base 100, plus 25 per combo step capped at 8 steps, plus up to 50 for dispatching
            // early. Example: the third hit in a row at Progress 0.4 gives 100 + 50 + 30 = 180.
            LastAward = 100 + Math.Min(Combo - 1, 8) * 25 + (int)Math.Floor((1 - Progress) * 50);
            Score += LastAward;
        }
        else { Misses++; Lives--; Combo = 0; LastAward = 0; }
        // No new packet is drawn once the round is over.
        if (!Complete) NextPacket();
    }

    private void NextPacket()
    {
        // The selected lane is redrawn too, so each packet starts in a random lane.
        Target = _random.Next(3); Lane = _random.Next(3); _flight = 0;
    }
}
}
