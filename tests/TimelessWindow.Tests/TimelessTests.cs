using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elvivia.Timeless;
using Xunit;

public class TimelessTests
{
    [Fact]
    public void WindowClosesWhenItsParentEnds()
    {
        // Needs a "sleep" program on the PATH to act as the parent.
        using (Process parent = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            // Not awaited; the kill lands while Run blocks this thread.
            Task.Delay(2500).ContinueWith(_ => parent.Kill());
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Program.Run(new[] { "--parent", parent.Id.ToString() }));
            // The 2000 ms floor shows Run waited for the parent instead of returning early.
            Assert.InRange(watch.ElapsedMilliseconds, 2000, 20000);
        }
    }

    [Fact]
    public void BrowserButtonsReachThePolicyAddresses()
    {
        var opened = new System.Collections.Generic.List<Uri>();
        using (var form = new TimelessForm(() => true, () => throw new InvalidOperationException("no engine"), opened.Add))
        {
            form.Show();
            // Shown starts the browser; the failing factory leaves the recovery notice.
            for (int i = 0; i < 50 && !Find(form, "用預設瀏覽器開啟永恆珠寶").Visible; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Find(form, "用預設瀏覽器開啟永恆珠寶").PerformClick();
            Find(form, "瀏覽器開啟").PerformClick();
            // Both buttons open the home address, caught by the delegate instead of a browser.
            Assert.Equal(new[] { TimelessPolicy.Home, TimelessPolicy.Home }, opened);
        }
    }

    /// <summary>
    /// Depth-first; returns the first matching button, or null when none matches.
    /// </summary>
    static Button Find(Control root, string text)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Button button && button.Text == text) return button;
            Button found = Find(child, text);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void ArgumentErrorsExitTwo()
    {
        // No arguments, a missing or non-numeric value, pid 0 and an unknown flag all exit with 2.
        foreach (string[] args in new[] { new string[0], new[] { "--parent" }, new[] { "--parent", "abc" },
            new[] { "--parent", "0" }, new[] { "--pid", "12" } })
            Assert.Equal(2, Program.Run(args));
    }

    [Fact]
    public void LinkRules()
    {
        // Only https on the exact host is internal; user info or a longer host is refused.
        Assert.True(TimelessPolicy.IsInternal("https://poe-timeless-jewels.pages.dev/?jewel=1"));
        Assert.False(TimelessPolicy.IsInternal("http://poe-timeless-jewels.pages.dev/"));
        Assert.False(TimelessPolicy.IsInternal("https://user@poe-timeless-jewels.pages.dev/"));
        Assert.False(TimelessPolicy.IsInternal("https://poe-timeless-jewels.pages.dev.evil.example/"));
        Assert.True(TimelessPolicy.IsExternalLink("https://github.com/some/repo"));
        Assert.False(TimelessPolicy.IsExternalLink("https://poe-timeless-jewels.pages.dev/x"));
        Assert.False(TimelessPolicy.IsExternalLink("javascript:alert(1)"));
        // A non-default port is not an external link.
        Assert.False(TimelessPolicy.IsExternalLink("https://github.com:8443/"));
    }

    [Fact]
    public void BoundsFitAndCentreInTheWorkingArea()
    {
        // 1416 × 939 equals 1400 × 900 plus the 16 × 39 frame, centred: (1616 − 1416) / 2 = 100,
        // (1019 − 939) / 2 = 40.
        Assert.Equal(new Rectangle(100, 40, 1416, 939), TimelessPolicy.InitialBounds(new Rectangle(0, 0, 1616, 1019), new Size(16, 39)));
        // A working area smaller than that is filled exactly.
        Assert.Equal(new Rectangle(10, 20, 1280, 700), TimelessPolicy.InitialBounds(new Rectangle(10, 20, 1280, 700), new Size(16, 39)));
    }
}
