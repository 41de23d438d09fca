/*
 * Runs the monitor loop: at most one background read at a time goes through schedule, and its
 * finished result replaces the last observation. Meanwhile a state built from that observation is
 * published on its own cadence. Pending stays visible so the caller can wait for a read still
 * running after the loop ends. Ending the loop cancels the token and publishes a stopped state
 * with its reason.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Elvivia.Hideout;

internal sealed class MonitorRunner {
  internal Task<HideoutObservation>? Pending { get; private set; }
  internal void Run(IWorldSource source, int pid, long processTicks, StateMachine state, Action<HideoutState> publish,
    Func<bool> parentAlive, Func<bool> gameAlive, Func<bool> stopRequested, CancellationTokenSource cancellation, IPollClock clock,
    Func<Func<HideoutObservation>,Task<HideoutObservation>>? schedule = null, int pollInterval = 1000, int publishInterval = 1000) {
    // Publish/observe from one cadence. Only an overlapping read is discarded—never
    // an otherwise healthy heartbeat. The first read starts immediately and may run
    // while the initial unverified state is published.
    schedule ??= body => Task.Run(body);
    long nextPoll = 0, nextPublish = publishInterval;
    HideoutObservation? observation = null;
    while(!cancellation.IsCancellationRequested && parentAlive() && gameAlive() && !stopRequested()) {
      // A faulted or canceled read becomes an observation that carries the error, so the next
      // publish reports it instead of ending the loop.
      if(Pending is { IsCompleted: true }) {
        try { observation = Pending.GetAwaiter().GetResult(); }
        catch(OperationCanceledException) { observation = new HideoutObservation(clock.UtcNow, null, null, null, "Read canceled"); }
        catch(Exception exception) { observation = new HideoutObservation(clock.UtcNow, null, null, null, "Read failed: "+exception.Message); }
        Pending = null;
      }
      var elapsed = clock.Milliseconds;
      // With pollInterval 1000, a read started at 0 ms lets the next one start no sooner than 1000
      // ms, and only after the first has finished.
      if(Pending is null && elapsed >= nextPoll) {
        nextPoll = elapsed + pollInterval;
        Pending = schedule(() => source.Poll(cancellation.Token));
      }
      if(elapsed >= nextPublish) {
        publish(state.Next(pid, processTicks, observation, clock.UtcNow, true, "Waiting for a verified area"));
        nextPublish = elapsed + publishInterval;
      }
      clock.Wait(cancellation.Token);
    }
    // The checks run in this order, so a stop file is reported ahead of a dead parent or game.
    var reason = stopRequested() ? "Stop requested" : !parentAlive() ? "AutoHotkey parent exited" : !gameAlive() ? "Selected POE exited" : "Read canceled";
    cancellation.Cancel();
    publish(state.Next(pid, processTicks, null, clock.UtcNow, false, reason));
  }
}
