using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elvivia.Ultimatum;
using Xunit;

/// <summary>
/// xUnit builds one instance per test, so each test gets its own folder, deleted recursively
/// afterwards.
/// </summary>
public class UltimatumReaderTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "elvivia-ultimatum-" + Guid.NewGuid().ToString("N"));
    public UltimatumReaderTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }
    const string Started = "638000000000000000";

    [Fact]
    public void SelfTestPasses()
    {
        // The self-test writes results.txt into the folder, and its last line is the summary.
        Assert.Equal(0, Program.Run(new[] { "--selftest", folder }));
        var last = File.ReadAllLines(Path.Combine(folder, "results.txt")).Last();
        Assert.StartsWith("RESULT ", last);
        Assert.Contains(" passed;", last);
    }

    [Fact]
    public void OneSnapshotPublishesTheGameLookupFailure()
    {
        string output = Path.Combine(folder, "snapshot.ini");
        // Pid 4321 is not the game. The run exits 1 and writes a non-retryable failure with no
        // inventory section.
        Assert.Equal(1, Program.Run(new[] { "--pid", "4321", "--started", Started, "--out", output, "--session", "s_1" }));
        var text = File.ReadAllText(output);
        Assert.Contains("Status=unknown\r\nCode=game_unavailable\r\nRetryable=0\r\n", text);
        Assert.Contains("Session=s_1\r\n", text);
        Assert.DoesNotContain("[Inventory]", text);
        // A relative --out path is rejected with exit 2.
        Assert.Equal(2, Program.Run(new[] { "--pid", "4321", "--started", Started, "--out", "snapshot.ini", "--session", "s_1" }));
        // A --parent of 0 is rejected with exit 2.
        Assert.Equal(2, Program.Run(new[] { "--serve", folder, "--pid", "4321", "--started", Started, "--session", "s", "--parent", "0" }));
    }

    /// <summary>
    /// The server runs on a pool thread. --parentstarted is passed only when given.
    /// </summary>
    Task<int> Serve(Process parent, string parentStarted = null) => Task.Run(() => Program.Run(new[] { "--serve", folder, "--pid", "4321", "--started", Started,
        "--session", "s", "--parent", parent.Id.ToString() }.Concat(parentStarted == null ? new string[0] : new[] { "--parentstarted", parentStarted }).ToArray()));

    /// <summary>
    /// Polls up to 500 × 10 ms, about 5 s, then asserts once more so a late success still counts.
    /// </summary>
    static void WaitFor(Func<bool> condition) { for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10); Assert.True(condition()); }

    string Worker => File.ReadAllText(Path.Combine(folder, "worker.ini"));

    [Fact]
    public void ServerAnswersNewerRequestsUntilStoppedOrOrphaned()
    {
        using (var parent = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            var run = Serve(parent);
            // Each request number n is answered in n.ini with Session=s_n.
            File.WriteAllText(Path.Combine(folder, "request.txt"), "2");
            WaitFor(() => File.Exists(Path.Combine(folder, "2.ini")));
            Assert.Contains("Session=s_2\r\n", File.ReadAllText(Path.Combine(folder, "2.ini")));
            // A replayed or malformed number is not answered.
            File.WriteAllText(Path.Combine(folder, "request.txt"), "1");
            // This negative check relies on 100 ms being enough time for the server to answer if
            // it were going to.
            Thread.Sleep(100);
            Assert.False(File.Exists(Path.Combine(folder, "1.ini")));
            // A trailing line break is still accepted as the number.
            File.WriteAllText(Path.Combine(folder, "request.txt"), "3\r\n");
            WaitFor(() => File.Exists(Path.Combine(folder, "3.ini")));
            File.WriteAllText(Path.Combine(folder, "stop.flag"), "stop");
            Assert.True(run.Wait(5000));
            Assert.Equal(0, run.Result);
            Assert.Contains("Reason=Stop requested", Worker);

            // Both are removed first. Otherwise the new server would stop at once, or the wait
            // below would pass on the old answer.
            File.Delete(Path.Combine(folder, "stop.flag"));
            File.Delete(Path.Combine(folder, "3.ini"));
            run = Serve(parent);
            // A new worker starts from no sequence, so it answers the standing request once it runs.
            WaitFor(() => File.Exists(Path.Combine(folder, "3.ini")));
            parent.Kill();
            Assert.True(run.Wait(5000));
            Assert.Contains("Reason=Parent exited", Worker);
        }
        using (var parent = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            // A parent start time that doesn't match makes the server exit 1 without serving.
            Assert.Equal(1, Serve(parent, "1").Result);
            Assert.Contains("Reason=Parent identity changed", Worker);
            parent.Kill();
        }
    }
}
