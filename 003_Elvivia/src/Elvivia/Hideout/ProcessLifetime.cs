using System;
using System.Diagnostics;

namespace Elvivia.Hideout;

/// <summary>
/// One process held by pid and creation time; a pid reused by another process is not alive.
/// Shared by the helpers that follow their parent or the selected game.
/// </summary>
internal sealed class ProcessLifetime : IDisposable {
  readonly Process process;
  internal long CreationUtcTicks { get; }
  ProcessLifetime(Process process, long created) { this.process = process; CreationUtcTicks = created; }

  /// <summary>
  /// Throws when the pid names no running process; parent only chooses which process the message names.
  /// </summary>
  internal static ProcessLifetime Open(int pid, bool parent) {
    string who = parent ? "Parent process" : "Selected process";
    if(pid <= 0) throw new ArgumentOutOfRangeException(nameof(pid), who + " id is invalid");
    Process process;
    try { process = Process.GetProcessById(pid); }
    catch(ArgumentException) { throw new InvalidOperationException(who + " " + pid + " is not running"); }
    try {
      var result = new ProcessLifetime(process, process.StartTime.ToUniversalTime().Ticks);
      if(!result.IsAlive()) throw new InvalidOperationException(who + " " + pid + " has exited");
      return result;
    } catch { process.Dispose(); throw; }
  }

  /// <summary>
  /// Alive means not exited and still the same creation time as when opened.
  /// </summary>
  internal bool IsAlive() {
    try {
      process.Refresh();
      return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == CreationUtcTicks;
    } catch { return false; }
  }

  public void Dispose() { process.Dispose(); }
}
