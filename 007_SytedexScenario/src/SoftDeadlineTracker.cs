/*
 * Tracks a soft time budget from a start time and turns any session time into an immutable
 * snapshot of elapsed and remaining seconds, an urgency level and an overrun count, without
 * blocking any action. Start fixes the start once, Evaluate can be called any number of times, and
 * Complete freezes the clock so later evaluations return the same values.
 */
using System;

namespace Sytedex.Scenario
{
    public enum SoftDeadlineUrgency
    {
        Inactive, Open, Advisory, Urgent, Exceeded, Completed
    }

    /// <summary>Immutable timing state. Rendering chooses wording/theme from this data.</summary>
    [Serializable]
    public readonly struct SoftDeadlineSnapshot
    {
        public SoftDeadlineUrgency Urgency { get; }
        public double ElapsedSeconds { get; }
        public double RemainingSeconds { get; }
        public int OpportunityCostUnits { get; }
        public bool IsExceeded => RemainingSeconds <= 0;

        public SoftDeadlineSnapshot(SoftDeadlineUrgency urgency, double elapsedSeconds,
            double remainingSeconds, int opportunityCostUnits)
        {
            Urgency = urgency; ElapsedSeconds = elapsedSeconds;
            RemainingSeconds = remainingSeconds; OpportunityCostUnits = opportunityCostUnits;
        }
    }

    /// <summary>
    /// Tracks a soft lesson deadline without rejecting actions or mutating gameplay.
    /// The same snapshot can therefore be shown, logged, and tested deterministically.
    /// </summary>
    public sealed class SoftDeadlineTracker
    {
        public double BudgetSeconds { get; }
        public double AdvisoryAtRemainingSeconds { get; }
        public double UrgentAtRemainingSeconds { get; }
        public double StartedAtSeconds { get; private set; }
        public double CompletedAtSeconds { get; private set; }
        public bool HasStarted { get; private set; }
        public bool IsCompleted { get; private set; }

        /// <summary>budgetSeconds must be positive; thresholds are clamped.</summary>
        public SoftDeadlineTracker(double budgetSeconds = 240,
            double advisoryAtRemainingSeconds = 120, double urgentAtRemainingSeconds = 45)
        {
            if (budgetSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(budgetSeconds));
            BudgetSeconds = budgetSeconds;
            // Advisory is clamped to 0..budget and urgent to 0..advisory, so urgent never exceeds
            // advisory. Example: budget 240 with advisory 300 gives an advisory threshold of 240.
            AdvisoryAtRemainingSeconds = Clamp(advisoryAtRemainingSeconds, 0, budgetSeconds);
            UrgentAtRemainingSeconds = Clamp(urgentAtRemainingSeconds, 0, AdvisoryAtRemainingSeconds);
        }

        public void Start(double sessionSeconds)
        {
            // Later calls are ignored, so the first start time stands; a negative time starts at
            // 0.
            if (HasStarted) return;
            HasStarted = true;
            StartedAtSeconds = Math.Max(0, sessionSeconds);
        }

        public SoftDeadlineSnapshot Evaluate(double sessionSeconds)
        {
            // Before Start, the snapshot reports Inactive with the full budget remaining.
            if (!HasStarted) return new SoftDeadlineSnapshot(
                SoftDeadlineUrgency.Inactive, 0, BudgetSeconds, 0);
            // Times before the start count as zero elapsed, and after completion the completion
            // time is used whatever sessionSeconds is passed.
            double effectiveNow = IsCompleted ? CompletedAtSeconds : Math.Max(StartedAtSeconds, sessionSeconds);
            double elapsed = Math.Max(0, effectiveNow - StartedAtSeconds);
            double remaining = BudgetSeconds - elapsed;
            // Zero while within budget, then 1 plus one unit per full 30 seconds over. Example:
            // remaining -75 gives 1 + 2 = 3; remaining -0.5 gives 1.
            int age = remaining >= 0 ? 0 : 1 + (int)Math.Floor(-remaining / 30);
            // Checked in order, so completion outranks everything else and exactly zero remaining
            // already counts as Exceeded.
            var urgency = IsCompleted ? SoftDeadlineUrgency.Completed
                : remaining <= 0 ? SoftDeadlineUrgency.Exceeded
                : remaining <= UrgentAtRemainingSeconds ? SoftDeadlineUrgency.Urgent
                : remaining <= AdvisoryAtRemainingSeconds ? SoftDeadlineUrgency.Advisory
                : SoftDeadlineUrgency.Open;
            return new SoftDeadlineSnapshot(urgency, elapsed, remaining, age);
        }

        public SoftDeadlineSnapshot Complete(double sessionSeconds)
        {
            // Completing before Start starts and completes at the same time, giving zero elapsed.
            if (!HasStarted) Start(sessionSeconds);
            // Only the first call sets the completion time; repeat calls return the same snapshot.
            if (!IsCompleted) { IsCompleted = true; CompletedAtSeconds = Math.Max(StartedAtSeconds, sessionSeconds); }
            return Evaluate(CompletedAtSeconds);
        }

        private static double Clamp(double value, double min, double max) =>
            value < min ? min : value > max ? max : value;
    }
}
