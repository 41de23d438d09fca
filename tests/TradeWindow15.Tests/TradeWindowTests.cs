using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Elvivia.Trade;
using Xunit;

public class TradeWindowTests
{
    /// <summary>
    /// The JSON query is escaped into the q parameter, so the tests can build links from readable
    /// JSON.
    /// </summary>
    static string Url(string json) => "https://pathofexile.tw/trade/search?q=" + Uri.EscapeDataString(json);
    static readonly string RingUrl = Url("{\"query\":{\"status\":{\"option\":\"online\"},\"type\":\"Coral Ring\"}}");
    /// <summary>
    /// The third mod matches no stat, so the form should report two of three lines carried over and
    /// list that one in its details.
    /// </summary>
    const string RingAffixes = "{\"version\":1,\"rarity\":\"rare\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[" +
        "{\"text\":\"+45 to maximum Life\",\"kind\":\"explicit\"},{\"text\":\"+30% to Fire Resistance\",\"kind\":\"explicit\"}," +
        "{\"text\":\"Grants Level 20 Unknown Skill\",\"kind\":\"explicit\"}]}";
    static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Reads a private field by reflection. If the field is renamed, GetField returns null and the
    /// call throws instead of returning a default.
    /// </summary>
    static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

    static TradeSearch Search(string url) { Assert.True(TradeUrls.TrySearch(url, out var search, out _)); return search; }

    [Fact]
    public void PriceCheckWindowFollowsRequestsAndItsParent()
    {
        // The path climbs four levels from the test output folder. The stub's first stdout line is
        // read as its port, and ReadLine blocks until the stub writes it.
        var stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(Path.Combine(BaseDir, "../../../../stubs/server.py")) + "\" 0")
            { UseShellExecute = false, RedirectStandardOutput = true });
        // This process stands in for the parent. Killing it must close the form and end
        // Application.Run. The 60 s sleep caps the wait if nothing kills it.
        var parent = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        // A fresh file name keeps concurrent runs from reading each other's requests.
        string request = Path.Combine(Path.GetTempPath(), "elvivia-trade-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            // This points the league lookup at the stub. It is set before the form is created.
            Environment.SetEnvironmentVariable("ELVIVIA_TRADE_LEAGUES_URL", "http://127.0.0.1:" + stub.StandardOutput.ReadLine() + "/api/trade/data/leagues");
            // Request format: a sequence number, the search URL and the affix JSON, one per line.
            File.WriteAllText(request, "1\n" + RingUrl + "\n" + RingAffixes + "\n");
            string heading = "", affixes = "", details = "", second = "", resolved = "";
            using (var lifetime = Elvivia.Hideout.ProcessLifetime.Open(parent.Id, true))
            using (var form = new TradeForm(new TradeOptions(Search(RingUrl), parent.Id, request), lifetime.IsAlive))
            {
                // A WinForms timer ticks on the UI thread, so the handler can read the form's
                // controls directly.
                var timer = new Timer { Interval = 100 };
                var clock = Stopwatch.StartNew();
                int step = 0;
                timer.Tick += delegate
                {
                    var head = Field<Label>(form, "heading").Text;
                    // Step 0 waits until the league has resolved and the affixes are matched, then
                    // captures everything the asserts check.
                    if (step == 0 && head.Contains("Settlers") && Field<Label>(form, "affixInfo").Text.Contains("1 行無法對應"))
                    {
                        heading = head; affixes = Field<Label>(form, "affixInfo").Text; details = Field<string>(form, "affixDetailText");
                        resolved = Field<TradeSearch>(form, "resolved").Url.AbsoluteUri;
                        // A higher sequence number with a new URL and no affix line. The form is
                        // expected to switch to this request.
                        File.WriteAllText(request, "2\n" + Url("{\"query\":{\"type\":\"Gold Ring\",\"name\":\"Andvarius\"}}") + "\n");
                        step = 1;
                    }
                    else if (step == 1 && form.Text.StartsWith("Andvarius") && Field<Label>(form, "affixInfo").Text.Contains("名稱已對應官方物品"))
                    {
                        // Killing the parent is the only way this form is expected to close.
                        second = Field<Label>(form, "affixInfo").Text; step = 2; parent.Kill();
                    }
                    else if (clock.ElapsedMilliseconds > 30000) { timer.Stop(); parent.Kill(); }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
            }
            Assert.Equal("Coral Ring   |   新賽季（自動）：Settlers", heading);
            Assert.Contains("金裝詞綴：已帶入 2/3 行", affixes);
            Assert.Contains("Grants Level 20 Unknown Skill", details);
            // The default-browser button opens this search: the league, the rare filter and both stats.
            Assert.StartsWith("https://pathofexile.tw/trade/search/Settlers?q=", resolved);
            Assert.Contains("explicit.stat_3299347043", Uri.UnescapeDataString(resolved));
            Assert.Contains("explicit.stat_3372524247", Uri.UnescapeDataString(resolved));
            Assert.Contains("\"rarity\":{\"option\":\"rare\"}", Uri.UnescapeDataString(resolved));
            Assert.Contains("名稱已對應官方物品", second);
        }
        finally
        {
            // The variable is process-wide and is cleared so later tests don't inherit the stub
            // URL.
            Environment.SetEnvironmentVariable("ELVIVIA_TRADE_LEAGUES_URL", null);
            // The parent has usually been killed already, so any error from a second Kill is
            // ignored.
            try { parent.Kill(); } catch { }
            stub.Kill(); File.Delete(request);
        }
    }

    [Fact]
    public void ManualLeagueSearchesWithoutALeagueServer()
    {
        // Nothing is expected to answer on port 9, so the league lookup fails and the heading
        // shows the failure.
        Environment.SetEnvironmentVariable("ELVIVIA_TRADE_LEAGUES_URL", "http://127.0.0.1:9/api/trade/data/leagues");
        try
        {
            string resolved = null;
            // There is no request file, and the liveness check always returns true. The form
            // closes only through the Dispose in the tick.
            using (var form = new TradeForm(new TradeOptions(Search(RingUrl), Process.GetCurrentProcess().Id, null), () => true))
            {
                var timer = new Timer { Interval = 100 };
                var clock = Stopwatch.StartNew();
                bool applied = false;
                timer.Tick += delegate
                {
                    // The league is typed and applied only once, and only after the failure
                    // message appears.
                    if (!applied && Field<Label>(form, "heading").Text.Contains("無法更新新賽季"))
                    {
                        Field<ComboBox>(form, "league").Text = "Standard";
                        Field<Button>(form, "apply").PerformClick();
                        applied = true;
                    }
                    var search = Field<TradeSearch>(form, "resolved");
                    // On timeout, resolved stays null and the final assert fails.
                    if (search != null || clock.ElapsedMilliseconds > 20000) { resolved = search?.Url.AbsoluteUri; timer.Stop(); form.Dispose(); }
                };
                timer.Start();
                Application.Run(form);
                timer.Dispose();
            }
            // With no affixes, the query stays as given and only the league is added to the path.
            Assert.Equal("https://pathofexile.tw/trade/search/Standard?q=" + Search(RingUrl).EncodedQuery, resolved);
        }
        finally { Environment.SetEnvironmentVariable("ELVIVIA_TRADE_LEAGUES_URL", null); }
    }
}
