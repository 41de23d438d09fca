/*
 * Validates the arguments and writes an initializing state. It then opens the parent and the
 * selected game process, confirms the game's identity by its creation time, and hands control to
 * MonitorRunner until it stops. The exit code is 2 for bad arguments, 0 for a normal stop, and 1
 * for any failure, after a best-effort stopped state is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using JalbeLio.LocalRuntime;

namespace Elvivia.Hideout;

internal static class Program {
  internal static int Run(string[] args) {
    Options options;
    try { options = Options.Parse(args); } catch { return 2; }
    var writer = new AtomicStateWriter(options.Output);
    var state = new StateMachine();
    long processTicks = 0;
    using var cancellation = new CancellationTokenSource();
    IWorldSource? source = null;
    MonitorRunner? runner = null;
    try {
      writer.Write(state.Next(options.Pid, 0, null, DateTimeOffset.UtcNow, true, "Initializing read-only connection"));
      using(var parent = ProcessLifetime.Open(options.ParentPid, true))
      using(var process = ProcessLifetime.Open(options.Pid, false)) {
        processTicks = process.CreationUtcTicks;
        if(File.Exists(options.Stop)) {
          writer.Write(state.Next(options.Pid, processTicks, null, DateTimeOffset.UtcNow, false, "Stop requested"));
          return 0;
        }
        var candidate = LocalGameSession.ListCandidates().SingleOrDefault(x => x.ProcessId == options.Pid);
        // The candidate must match both the PID and the creation ticks, so a reused PID now held
        // by a newer process is rejected.
        if(candidate is null || candidate.CreatedAtUtc.UtcTicks != processTicks)
          throw new InvalidOperationException("Selected POE identity is unavailable or changed");
        var session = LocalGameSession.OpenSelected(candidate);
        source = new GameWorldSource(session);
        if(session.Process.CreationTimeUtc.UtcTicks != processTicks)
          throw new InvalidOperationException("Selected POE identity changed");
        runner = new MonitorRunner();
        runner.Run(source, options.Pid, processTicks, state, writer.Write, parent.IsAlive, process.IsAlive,
          () => File.Exists(options.Stop), cancellation, new PollClock(Math.Min(options.IntervalMs / 2, 20)), pollInterval: options.IntervalMs, publishInterval: options.IntervalMs);
        return 0;
      }
    } catch(Exception exception) {
      cancellation.Cancel();
      // This write is wrapped in its own try, so a failing writer cannot replace exit code 1 with
      // an exception.
      try { writer.Write(state.Next(options.Pid, processTicks, null, DateTimeOffset.UtcNow, false, exception.Message)); } catch {}
      return 1;
    } finally {
      // Cancel/await the background read before releasing the game handle.
      cancellation.Cancel();
      var pending = runner?.Pending;
      if(pending is not null) {
        try { pending.Wait(1500); } catch {}
      }
      // The source is disposed only when no read is still running after waiting up to 1.5 s;
      // otherwise it is left open.
      if(pending is null || pending.IsCompleted) source?.Dispose();
    }
  }
}
