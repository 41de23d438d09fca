using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Elvivia.Updates;
using Xunit;

public class StartupTests
{
    [Fact]
    public void HelperSwitchIsHandledBeforeAnythingElse()
    {
        // With a missing or bad token the helper path exits with 2 and never calls the start
        // delegate, which would throw.
        Assert.Equal(2, Elvivia.Startup.Run(new[] { Updater.HelperSwitch, "not-a-token" }, () => throw new InvalidOperationException("started")));
        Assert.Equal(2, Elvivia.Startup.Run(new[] { Updater.HelperSwitch }, () => throw new InvalidOperationException("started")));
    }

    [Fact]
    public void UpdateGateRefusesAnUnsignedReleaseList()
    {
        var stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/server.py")) + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            // The stub prints its port as the first line of its output.
            Environment.SetEnvironmentVariable("ELVIVIA_UPDATE_ORIGIN", "http://127.0.0.1:" + stub.StandardOutput.ReadLine() + "/");
            string shown = "";
            DialogResult result;
            using (var form = new UpdateGateForm())
            {
                // A WinForms timer ticks on the UI thread, so it can read the message and close
                // the form inside Application.Run; the 20 s cap ends the test if the message never
                // appears.
                var timer = new Timer { Interval = 100 };
                var clock = Stopwatch.StartNew();
                timer.Tick += delegate
                {
                    if (form.Message.StartsWith("無法確認") || clock.ElapsedMilliseconds > 20000) { shown = form.Message; timer.Stop(); form.Close(); }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
                result = form.DialogResult;
            }
            Assert.Contains("更新來源簽章驗證失敗", shown);
            Assert.NotEqual(DialogResult.OK, result);
        }
        finally { Environment.SetEnvironmentVariable("ELVIVIA_UPDATE_ORIGIN", null); stub.Kill(); }
    }
}
