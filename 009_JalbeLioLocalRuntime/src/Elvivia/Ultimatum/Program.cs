using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using JalbeLio.LocalRuntime;

namespace Elvivia.Ultimatum;

internal static class Program
{
    /// <summary>
    /// "--selftest &lt;folder&gt;" runs the offline checks, "--serve" answers numbered requests in a
    /// folder, and otherwise one snapshot goes to --out. Argument errors exit with 2.
    /// </summary>
    internal static int Run(string[] args)
    {
        if (args.Length == 2 && args[0] == "--selftest") return Tests.Run(args[1]);
        try
        {
            if (args.Contains("--serve")) return Server.Run(ServerOptions.Parse(args));
            var options = Options.Parse(args);
            return Server.Answer(options, null) ? 0 : 1;
        }
        catch (ArgumentException) { return 2; }
    }
}

/// <summary>
/// One snapshot request: the selected game's pid and start ticks, where the answer goes and the
/// session token it must carry.
/// </summary>
internal sealed record Options(int Pid, long Started, string Output, string Session)
{
    private static readonly Regex SessionText = new("^[A-Za-z0-9_]{1,128}$");

    internal static Options Parse(string[] args)
    {
        var values = Pairs(args, new[] { "--pid", "--started", "--out", "--session" }, 8);
        if (!int.TryParse(values["--pid"], out var pid) || pid <= 0 || !long.TryParse(values["--started"], out var started) || started <= 0)
            throw new ArgumentException("Invalid process identity");
        if (!Path.IsPathRooted(values["--out"])) throw new ArgumentException("Output path must be absolute");
        return new Options(pid, started, values["--out"], CheckSession(values["--session"]));
    }

    internal static string CheckSession(string value) =>
        SessionText.IsMatch(value) ? value : throw new ArgumentException("Invalid session");

    /// <summary>
    /// Flag and value pairs, each flag known and given once; the count must be one of those allowed.
    /// </summary>
    internal static Dictionary<string, string> Pairs(string[] args, string[] known, params int[] counts)
    {
        if (args == null || !counts.Contains(args.Length)) throw new ArgumentException("Unexpected argument count");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i += 2)
            if (!known.Contains(args[i]) || values.ContainsKey(args[i])) throw new ArgumentException("Invalid or duplicate argument");
            else values.Add(args[i], args[i + 1]);
        return values;
    }
}

/// <summary>
/// The persistent worker: its folder, the selected game, the session and the parent it serves.
/// A parent start time that is not given is captured when the worker starts.
/// </summary>
internal sealed record ServerOptions(string Directory, int Pid, long Started, string Session, uint Parent, long? ParentStarted)
{
    internal static ServerOptions Parse(string[] args)
    {
        var values = Options.Pairs(args, new[] { "--serve", "--pid", "--started", "--session", "--parent", "--parentstarted" }, 10, 12);
        if (new[] { "--serve", "--pid", "--started", "--session", "--parent" }.Any(key => !values.ContainsKey(key))) throw new ArgumentException("Missing argument");
        var probe = Options.Parse(new[] { "--pid", values["--pid"], "--started", values["--started"], "--out", values["--serve"], "--session", values["--session"] });
        if (!uint.TryParse(values["--parent"], out var parent) || parent == 0 || parent > int.MaxValue) throw new ArgumentException("Invalid parent");
        long? parentStarted = null;
        if (values.TryGetValue("--parentstarted", out var text))
            parentStarted = long.TryParse(text, out var ticks) && ticks > 0 ? ticks : throw new ArgumentException("Invalid parent start");
        return new ServerOptions(values["--serve"], probe.Pid, probe.Started, probe.Session, parent, parentStarted);
    }

    /// <summary>
    /// Request n is answered in "n.ini" with the session "&lt;session&gt;_n".
    /// </summary>
    internal Options Request(long sequence) =>
        new(Pid, Started, Path.Combine(Directory, sequence + ".ini"), Session + "_" + sequence);
}

internal static class Server
{
    /// <summary>
    /// The next request number: plain digits without a leading zero, above the last one and at
    /// most 10000; anything else gives 0.
    /// </summary>
    internal static long ParseSequence(string text, long last)
    {
        var value = (text ?? "").Trim();
        return Regex.IsMatch(value, "^[1-9][0-9]{0,4}$") && long.Parse(value) is var n && n <= 10000 && n > last ? n : 0;
    }

    /// <summary>
    /// Answers each newer number written to request.txt until stop.flag appears or the parent
    /// exits, then records why in worker.ini.
    /// </summary>
    internal static int Run(ServerOptions options)
    {
        string request = Path.Combine(options.Directory, "request.txt"), stop = Path.Combine(options.Directory, "stop.flag");
        string reason = "Parent unavailable";
        LocalGameSession? game = null;
        try
        {
            using var parent = Elvivia.Hideout.ProcessLifetime.Open((int)options.Parent, true);
            if (options.ParentStarted is long started && parent.CreationUtcTicks != started) { reason = "Parent identity changed"; return 1; }
            long last = 0;
            while (true)
            {
                if (File.Exists(stop)) { reason = "Stop requested"; return 0; }
                if (!parent.IsAlive()) { reason = "Parent exited"; return 0; }
                long next = ParseSequence(ReadRequest(request), last);
                if (next > 0) { last = next; Answer(options.Request(next), ref game); }
                else Thread.Sleep(10);
            }
        }
        catch (InvalidOperationException) { return 1; }
        finally
        {
            game?.Dispose();
            try { Protocol.Write(Path.Combine(options.Directory, "worker.ini"), "[Worker]\r\nReason=" + Protocol.Clean(reason) + "\r\n"); } catch (IOException) { }
        }
    }

    static string ReadRequest(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    internal static bool Answer(Options options, LocalGameSession? game)
    {
        try { return Answer(options, ref game); }
        finally { game?.Dispose(); }
    }

    /// <summary>
    /// Writes one answer: the snapshot, or the failure with its code. The game stays open between
    /// requests unless a failure says it is gone.
    /// </summary>
    static bool Answer(Options options, ref LocalGameSession? game)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            game ??= Open(options);
            Protocol.Write(options.Output, Protocol.Render(options, SnapshotReader.Read(game, CancellationToken.None), "", "", false, 0));
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            var failure = exception as SnapshotReadException ?? new SnapshotReadException("read_failed", false, exception.Message);
            if (!failure.Retryable) { game?.Dispose(); game = null; }
            Protocol.Write(options.Output, Protocol.RenderError(options, failure, watch.ElapsedMilliseconds));
            return false;
        }
    }

    static LocalGameSession Open(Options options)
    {
        var candidate = LocalGameSession.ListCandidates().SingleOrDefault(c => c.ProcessId == options.Pid && c.CreatedAtUtc.UtcDateTime.Ticks == options.Started)
            ?? throw new SnapshotReadException("game_unavailable", false, "選定的 POE 已關閉或程序身分已變更。");
        return LocalGameSession.OpenSelected(candidate);
    }
}
