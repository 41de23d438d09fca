using System;
using System.Diagnostics;
using System.Threading;

namespace Elvivia.Hideout;

internal sealed class PollClock : IPollClock {
  private readonly Stopwatch clock = Stopwatch.StartNew();
  private readonly int waitMs;
  /// <summary>
  /// The 5 ms floor keeps the loop from spinning.
  /// </summary>
  public PollClock(int waitMs = 20) { this.waitMs = Math.Max(5,waitMs); }
  public long Milliseconds => clock.ElapsedMilliseconds;
  public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
  /// <summary>
  /// Returns as soon as the token is canceled, so shutdown is not held for a full wait.
  /// </summary>
  public void Wait(CancellationToken token) { token.WaitHandle.WaitOne(waitMs); }
}

/// <summary>
/// Elapsed time, the current time and a short wait, so a test can drive the monitor's cadence.
/// </summary>
internal interface IPollClock {
  long Milliseconds { get; }
  DateTimeOffset UtcNow { get; }
  void Wait(CancellationToken token);
}
