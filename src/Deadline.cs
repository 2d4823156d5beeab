using System.Diagnostics;

namespace BelneVo.MemoQ;

/// <summary>A time budget that starts when it is made and covers the whole job.</summary>
public sealed class Deadline(TimeSpan budget)
{
    readonly Stopwatch _clock = Stopwatch.StartNew();

    public TimeSpan Remaining => budget - _clock.Elapsed;

    /// <summary>True while the wait and the reserve kept for later both still fit.</summary>
    public bool Allows(TimeSpan wait, TimeSpan reserve) => wait + reserve <= Remaining;
}
