using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvivia.Hideout;
using JalbeLio.LocalRuntime;
using Xunit;

public class VitalsReaderTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "elvivia-vitals-" + Guid.NewGuid().ToString("N"));
    public VitalsReaderTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }
    string Output => Path.Combine(folder, "state.ini");
    string Stop => Path.Combine(folder, "stop.flag");
    /// <summary>
    /// Life 500 with 100 reserved exactly fills the maximum of 600.
    /// </summary>
    static readonly VitalValues Full = new VitalValues(500, 600, 100, 40, 80, 0);

    /// <summary>
    /// Only key=value lines are kept, so section headers are dropped. A repeated key would make
    /// ToDictionary throw.
    /// </summary>
    static Dictionary<string, string> Read(string text) => text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
        .Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));

    [Fact]
    public void MalformedArgumentsExitTwo()
    {
        string self = Process.GetCurrentProcess().Id.ToString();
        // Each case must exit 2: missing --stop, parent equal to pid, a negative pid, a relative
        // output path, a stop path that differs from the output only in case, an interval of 5001,
        // and a repeated --pid. None may create the output.
        foreach (var args in new[] {
            new[] { "--pid", "5", "--parent", self, "--output", Output },
            new[] { "--pid", "5", "--parent", "5", "--output", Output, "--stop", Stop },
            new[] { "--pid", "-5", "--parent", self, "--output", Output, "--stop", Stop },
            new[] { "--pid", "5", "--parent", self, "--output", "state.ini", "--stop", Stop },
            new[] { "--pid", "5", "--parent", self, "--output", Output, "--stop", Output.ToUpperInvariant() },
            new[] { "--pid", "5", "--parent", self, "--output", Output, "--stop", Stop, "--interval", "5001" },
            new[] { "--pid", "5", "--pid", self, "--output", Output, "--stop", Stop } })
            Assert.Equal(2, Program.Run(args));
        Assert.False(File.Exists(Output));
    }

    [Fact]
    public void ProcessThatIsNotTheGameEndsWithTheError()
    {
        using (var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            var args = new[] { "--pid", other.Id.ToString(), "--parent", Process.GetCurrentProcess().Id.ToString(), "--output", Output, "--stop", Stop };
            Assert.Equal(1, Program.Run(args));
            var state = Read(File.ReadAllText(Output));
            Assert.Equal("2", state["Sequence"]);
            Assert.Equal("stopped", state["Status"]);
            Assert.Equal("Selected POE identity is unavailable or changed", state["Reason"]);
            Assert.Equal(other.Id.ToString(), state["ProcessId"]);

            // A stop flag present at start ends the run with exit 0. The writer leaves no temp
            // files behind.
            File.WriteAllText(Stop, "");
            Assert.Equal(0, Program.Run(args));
            Assert.Equal("Stop requested", Read(File.ReadAllText(Output))["Reason"]);
            Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
            other.Kill();
        }
    }

    /// <summary>
    /// Each Wait advances exactly 10 ms, so cadence and stop timing are deterministic.
    /// </summary>
    sealed class Clock : IPollClock
    {
        public long Milliseconds { get; private set; }
        public DateTimeOffset UtcNow => new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero).AddMilliseconds(Milliseconds);
        public void Wait(CancellationToken token) { Milliseconds += 10; }
    }

    sealed class Source : IWorldSource
    {
        internal int Polls;
        public HideoutObservation Poll(CancellationToken token)
        {
            Polls++;
            return new HideoutObservation(DateTimeOffset.UtcNow, true, true, "HideoutGrand", null) { Vitals = Full, VitalsError = "" };
        }
        public void Dispose() { }
    }

    static (List<HideoutState> States, int Polls) Monitor(Func<long, bool> parent, Func<long, bool> game, Func<long, bool> stop)
    {
        var clock = new Clock(); var source = new Source(); var states = new List<HideoutState>();
        // body => Task.FromResult(body()) runs each poll inline on the calling thread.
        new MonitorRunner().Run(source, 77, 99, new StateMachine(), states.Add, () => parent(clock.Milliseconds), () => game(clock.Milliseconds),
            () => stop(clock.Milliseconds), new CancellationTokenSource(), clock, body => Task.FromResult(body()), 100, 200);
        return (states, source.Polls);
    }

    [Fact]
    public void MonitorPublishesOnItsCadenceAndStopsForTheOrderedReason()
    {
        // With the stop at 1000 ms, the run expects 10 polls and 5 states with sequences 1 to 5,
        // the last one the stopped state.
        var run = Monitor(t => true, t => true, t => t >= 1000);
        Assert.Equal(5, run.States.Count);
        Assert.Equal(10, run.Polls);
        Assert.Equal("ready", run.States[0].Status);
        Assert.Equal("HideoutGrand", run.States[3].AreaId);
        Assert.Equal(Full, run.States[3].Vitals);
        Assert.Equal(Enumerable.Range(1, 5).Select(i => (long)i), run.States.Select(s => s.Sequence));
        Assert.Equal("Stop requested", run.States.Last().Reason);
        Assert.Equal("stopped", run.States.Last().Status);
        // A stopped state carries no vitals.
        Assert.Null(run.States.Last().Vitals);

        // When the parent and the game exit together, the parent reason wins. When a stop
        // coincides with both exiting, the stop wins.
        Assert.Equal("AutoHotkey parent exited", Monitor(t => t < 300, t => t < 300, t => false).States.Last().Reason);
        Assert.Equal("Selected POE exited", Monitor(t => true, t => t < 300, t => false).States.Last().Reason);
        Assert.Equal("Stop requested", Monitor(t => t < 300, t => t < 300, t => t >= 300).States.Last().Reason);
    }

    [Fact]
    public void StatesFollowTheObservation()
    {
        var machine = new StateMachine();
        var now = DateTimeOffset.UtcNow;
        var hideout = machine.Next(1, 2, new HideoutObservation(now, true, true, "HideoutGrand", null) { Vitals = Full }, now, true, "Waiting for a verified area");
        Assert.Equal(("ready", "HideoutGrand", (bool?)true, Full), (hideout.Status, hideout.AreaId, hideout.IsHideout, hideout.Vitals));
        // A non-hideout area is still ready, with IsHideout false.
        Assert.Equal(("ready", (bool?)false), (machine.Next(1, 2, new HideoutObservation(now, true, false, "1_1_town", null), now, true, "w").Status,
            machine.Next(1, 2, new HideoutObservation(now, true, false, "1_1_town", null), now, true, "w").IsHideout));
        var noArea = machine.Next(1, 2, new HideoutObservation(now, true, null, null, null), now, true, "Waiting for a verified area");
        Assert.Equal(("unverified", "Waiting for a verified area", (string)null), (noArea.Status, noArea.Reason, noArea.AreaId));
        Assert.Equal("Not in game", machine.Next(1, 2, new HideoutObservation(now, false, null, null, null), now, true, "w").Reason);
        // A read error makes the state unverified and drops vitals even when they were read.
        var failed = machine.Next(1, 2, new HideoutObservation(now, null, null, null, "Read failed: x") { Vitals = Full }, now, true, "w");
        Assert.Equal(("unverified", "Read failed: x", (VitalValues)null), (failed.Status, failed.Reason, failed.Vitals));
        // 550 current plus 100 reserved is 650, over the 600 maximum, so the vitals are rejected.
        var invalid = machine.Next(1, 2, new HideoutObservation(now, true, true, "HideoutGrand", null) { Vitals = Full with { LifeCurrent = 550 } }, now, true, "w");
        Assert.Null(invalid.Vitals);
        Assert.Contains("VitalsValid=0", invalid.Render());
        Assert.Contains("LifeCurrent=500\r\nLifeMaximum=600", hideout.Render());
    }

    [Fact]
    public void VitalBounds()
    {
        PlayerVitals Player(int life, int lifeMax, int lifeReserved, int mana, int manaMax) => new PlayerVitals(0x1000, life, lifeMax, lifeReserved, mana, manaMax, 0);
        // 70 + 30 reserved = 100 is accepted, while 71 + 30 = 101 is not. A zero maximum, a
        // maximum of 1,000,001, negative mana or a null address or maximum are also rejected.
        Assert.Equal(new VitalValues(70, 100, 30, 0, 0, 0), VitalValues.From(Player(70, 100, 30, 0, 0)));
        Assert.Null(VitalValues.From(Player(71, 100, 30, 0, 0)));
        Assert.Null(VitalValues.From(Player(0, 0, 0, 0, 0)));
        Assert.Null(VitalValues.From(Player(1, 1_000_001, 0, 0, 0)));
        Assert.Null(VitalValues.From(Player(10, 100, 0, -1, 10)));
        Assert.Null(VitalValues.From(new PlayerVitals(null, 10, 100, 0, 0, 0, 0)));
        Assert.Null(VitalValues.From(new PlayerVitals(0x1000, 10, null, 0, 0, 0, 0)));
    }

    [Fact]
    public void WriterReplacesTheFileWhole()
    {
        var writer = new AtomicStateWriter(Output);
        var machine = new StateMachine();
        var now = DateTimeOffset.UtcNow;
        writer.Write(machine.Next(1, 2, new HideoutObservation(now, true, true, "HideoutGrand", null) { Vitals = Full }, now, true, "w"));
        // The line break in the reason must not start a second [State] section in the rendered
        // file.
        var second = machine.Next(1, 2, null, now, false, "Stop requested\r\n[State]");
        writer.Write(second);
        Assert.Equal(second.Render(), File.ReadAllText(Output));
        Assert.DoesNotContain("\r\n[State]", second.Render().Substring(1));
        // The file is written as UTF-16 little-endian with a byte order mark.
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(Output).Take(2));
        Assert.Empty(Directory.GetFiles(folder, "*.tmp"));
    }
}
