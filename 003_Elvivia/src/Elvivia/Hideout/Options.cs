/*
 * Parses the command line into Options, accepting only the four required flag/value pairs plus an
 * optional interval, each given once, and throwing ArgumentException with a short message on any
 * other input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elvivia.Hideout;

internal sealed record Options(int Pid, int ParentPid, string Output, string Stop, int IntervalMs = 50) {
  internal static Options Parse(string[] args) {
    // Only eight or ten strings pass, which is four or five flag/value pairs, so args[i+1] always
    // exists in the loop below.
    if(args.Length != 8 && args.Length != 10)
      throw new ArgumentException("Expected --pid <pid> --parent <AHKpid> --output <unique state.ini> --stop <stopfile> [--interval <ms>]");
    var values = new Dictionary<string,string>(StringComparer.Ordinal);
    for(var i = 0; i < args.Length; i += 2)
      if(!new[] {"--pid", "--parent", "--output", "--stop", "--interval"}.Contains(args[i]) || values.ContainsKey(args[i]))
        throw new ArgumentException("Invalid or duplicate argument");
      else
        values.Add(args[i], args[i+1]);
    // Both PIDs must parse as positive integers and must differ from each other.
    if(!int.TryParse(values["--pid"], out var processId) || processId <= 0 || !int.TryParse(values["--parent"], out var parent) || parent <= 0 || processId == parent)
      throw new ArgumentException("Invalid selected PID or parent PID");
    if(!Path.IsPathRooted(values["--output"]) || !Path.IsPathRooted(values["--stop"]))
      throw new ArgumentException("Output and stop paths must be absolute");
    var output = Path.GetFullPath(values["--output"]);
    var stop = Path.GetFullPath(values["--stop"]);
    // Paths are compared after GetFullPath and ignoring case, so two spellings of one file that
    // differ in casing or relative segments are rejected.
    if(string.Equals(output, stop, StringComparison.OrdinalIgnoreCase))
      throw new ArgumentException("Output and stop paths must differ");
    var interval = 50;
    if(values.TryGetValue("--interval", out var text)) {
      // An interval of 9 or 5001 throws; when --interval is absent, the 50 ms default is kept.
      if(!int.TryParse(text, out interval) || interval < 10 || interval > 5000)
        throw new ArgumentException("Invalid interval (must be 10..5000 ms)");
    }
    return new Options(processId, parent, output, stop, interval);
  }
}
