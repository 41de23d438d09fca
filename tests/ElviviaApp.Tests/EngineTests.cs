using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Elvivia.CloudLicense;
using Elvivia.Core;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// An engine as the window holds it, without its constructor: that reads settings through the
    /// Windows profile API, which this machine lacks. The calls below touch no field it sets.
    /// </summary>
    static Engine Unlicensed() => (Engine)FormatterServices.GetUninitializedObject(typeof(Engine));

    [Fact]
    public void HotkeysValidateAndApplyWaitsForTheLicence()
    {
        var keys = Engine.DefaultKeys();
        keys["plus"] = "+f8";
        var clean = Engine.ValidateKeys(keys);
        Assert.Equal("+F8", clean["plus"]);
        Assert.Equal("q", clean["skill"]);
        // Ctrl+C is reserved, and the error names it.
        Assert.Contains("Ctrl+C", Assert.Throws<ArgumentException>(() => Engine.ValidateKeys(new Dictionary<string, string>(keys) { ["exit"] = "^c" })).Message);
        Assert.StartsWith("快捷鍵重複", Assert.Throws<ArgumentException>(() => Engine.ValidateKeys(new Dictionary<string, string>(keys) { ["exit"] = "+F8" })).Message);
        // This throws only because F6 is one of the default hotkeys.
        Assert.StartsWith("藥水按鍵和快捷鍵衝突", Assert.Throws<ArgumentException>(() => Engine.ValidateKeys(new Dictionary<string, string>(keys) { ["hp"] = "F6" })).Message);
        // This throws only because "1" is already a default potion key.
        Assert.StartsWith("藥水按鍵重複", Assert.Throws<ArgumentException>(() => Engine.ValidateKeys(new Dictionary<string, string>(keys) { ["mp"] = "1" })).Message);

        var engine = Unlicensed();
        // Everything below relies on the test process holding no licence.
        Assert.False(RuntimeLicense.Allowed);
        // Applying keys checks the connection before anything else.
        Assert.Equal("請先連接 POE，再套用按鍵設定", engine.ApplyKeys(clean));
        string refused = null;
        engine.ConnectionChanged += (connected, message) => refused = message;
        // Without a licence, Connect reports the refusal through ConnectionChanged instead of
        // throwing.
        engine.Connect(new PoeWindow { Pid = 1, Started = 1 });
        Assert.Equal("請先完成雲端授權驗證", refused);
        // Starting a worker is gated on the licence too.
        Assert.Throws<UnauthorizedAccessException>(() => RuntimeLicense.StartWorker(new System.Diagnostics.ProcessStartInfo("true"), null, null));
    }

    [Fact]
    public void PotionAndTimedRowsValidate()
    {
        var engine = Unlicensed();
        var row = new FlaskRow { Slot = "1", Mode = 1, Unit = 1, Interval = "2.5", Threshold = "60" };
        // An empty string means the row is valid.
        Assert.Equal("", engine.ValidatePotion(row));
        Assert.Equal("藥水 1 的數值門檻請輸入 1 到 100%", engine.ValidatePotion(new FlaskRow { Slot = "1", Mode = 1, Unit = 1, Interval = "2", Threshold = "101" }));
        // In mode 0 the threshold is not checked, so "x" passes.
        Assert.Equal("", engine.ValidatePotion(new FlaskRow { Slot = "3", Mode = 0, Unit = 0, Interval = "5", Threshold = "x" }));
        // Full-width digits from a Chinese input method are refused, not parsed.
        Assert.Equal("藥水 1 的數值門檻請輸入 1 到 100%", engine.ValidatePotion(new FlaskRow { Slot = "1", Mode = 1, Unit = 1, Interval = "2", Threshold = "６０" }));
        Assert.Equal("藥水 2 的間隔／冷卻請輸入 0.1 到 3600 秒", engine.ValidatePotion(new FlaskRow { Slot = "2", Mode = 0, Interval = "0.05" }));
        // Both bounds are inclusive; a leading-dot number and negatives are refused.
        Assert.Equal(new[] { true, true, false, false, false }, new[] { "0.1", "3600", "3600.1", ".5", "-1" }.Select(Engine.ValidInterval));
        Assert.Equal("請先連接 POE，再開啟藥水", engine.SetPotion(row, true));
        // A refused enable leaves the row switched off.
        Assert.False(row.Enabled);
        Assert.Equal(("LButton", "左鍵"), (Engine.CanonicalTimed("左鍵"), Engine.TimedDisplay("LButton")));
        // "+" is Shift and "^" is Ctrl; the display puts Ctrl before Shift.
        Assert.Equal("Ctrl+Shift+A", Keys.Display(Keys.Canonical("+^A", true)));
        // Timed keys take no modifiers.
        Assert.Throws<ArgumentException>(() => Engine.CanonicalTimed("^a"));
        // Keywords split on full-width commas, ASCII commas and newlines; entries are trimmed and
        // empty ones dropped.
        Assert.Equal(new[] { "送", "有人要", "收" }, Engine.ParseKeywords("送，有人要\n, 收 ,"));
    }

    [Fact]
    public void SettingsBatchLeavesTheFileWholeWhenAWriteFails()
    {
        string path = Path.Combine(Path.GetTempPath(), "elvivia-settings-" + Guid.NewGuid().ToString("N") + ".ini");
        File.WriteAllText(path, "[設定]\r\n關鍵字=送\r\n");
        try
        {
            var ini = new Ini(path);
            // Without the Windows profile API (kernel32 WritePrivateProfileString) the first write
            // fails here; the batch must then discard its staging copy and keep the old file.
            var error = Record.Exception(() => ini.WriteBatch(new[] { ("設定", "關鍵字", "收"), ("設定", "日誌路徑", "") }));
            // Where the profile API exists the write succeeds, and only the new value is checked.
            if (error == null) { Assert.Equal("收", ini.Read("設定", "關鍵字")); return; }
            Assert.True(error is DllNotFoundException || error is EntryPointNotFoundException || error is IOException);
            Assert.Equal("[設定]\r\n關鍵字=送\r\n", File.ReadAllText(path));
            Assert.False(File.Exists(path + ".all-settings.tmp"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LevelingStateRecord()
    {
        var area = new AreaDecision { Known = true, Allow = true, Area = "1_1_town" };
        string ready = Tools.BuildState(area, true, 4321, 638000000000000000, 99, "s1", 7, 500, "1", 400);
        Assert.Equal("[State]\r\nProtocol=1\r\nSession=s1\r\nParentProcessId=99\r\nSequence=7\r\nUpdatedUtcTicks=400\r\nStatus=ready\r\nProcessId=4321\r\n" +
            "ProcessStartUtcTicks=638000000000000000\r\nAreaId=1_1_town\r\nIsHideout=1\r\n", ready);
        // Disconnected zeroes the process fields and clears the area, whatever process id is
        // passed.
        Assert.Contains("Status=disconnected\r\nProcessId=0\r\nProcessStartUtcTicks=0\r\nAreaId=\r\nIsHideout=0", Tools.BuildState(area, false, 4321, 1, 99, "s1", 8, 500, "1", 400));
        // This area, with Allow unset and a line break in its id, is reported as unavailable
        // rather than written.
        Assert.Contains("Status=unavailable", Tools.BuildState(new AreaDecision { Known = true, Area = "bad\r\nid" }, true, 4321, 1, 99, "s1", 9, 500, "0", 400));
    }

    [Fact]
    public void ReaderRecordsDecideTheArea()
    {
        var values = new Dictionary<string, string> { ["Status"] = "ready", ["ProcessId"] = "4321", ["ProcessStartUtcTicks"] = "77", ["UpdatedUtcTicks"] = "1000000000", ["ObservedUtcTicks"] = "1000000000", ["AreaId"] = "HideoutGrand", ["IsHideout"] = "1" };
        // Ticks are 100 ns, so +10,000,000 is 1 s after the last update, which is still accepted.
        var known = ReadonlyReader.ValidateArea(values, 4321, 77, 1000000000 + 10000000);
        Assert.True(known.Known && known.Allow);
        Assert.Equal("HideoutGrand", known.Area);
        // A different process start time means another game instance, so the record is rejected.
        Assert.False(ReadonlyReader.ValidateArea(values, 4321, 78, 1000000000).Known);
        // 3 s after the update the record is stale.
        Assert.False(ReadonlyReader.ValidateArea(values, 4321, 77, 1000000000 + 30000000).Known);
        // A hung read: republished just now, but the game was last read 3 s ago.
        Assert.False(ReadonlyReader.ValidateArea(new Dictionary<string, string>(values) { ["UpdatedUtcTicks"] = "1030000000" }, 4321, 77, 1000000000 + 30000000).Known);
        // Any status other than ready is refused.
        Assert.False(ReadonlyReader.ValidateArea(new Dictionary<string, string>(values) { ["Status"] = "unverified" }, 4321, 77, 1000000000).Known);
    }

    sealed class Store : ILicenseStore
    {
        SavedIdentity identity = new SavedIdentity { DeviceId = new string('a', 64) };
        public SavedIdentity Load() => identity;
        public void Save(SavedIdentity value) => identity = value;
    }

    sealed class Refusing : ILicenseTransport
    {
        internal int Calls;
        public Task<LicenseResponse> SendAsync(string operation, Dictionary<string, object> body, CancellationToken cancellation)
        { Calls++; return Task.FromResult(new LicenseResponse { HttpStatus = 403, ErrorCode = "LICENSE_DENIED" }); }
        public void Dispose() { }
    }

    [Fact]
    public void LicenceClientStaysClosedAgainstARefusingService()
    {
        var transport = new Refusing();
        using (var client = new CloudLicenseClient(Elvivia.CloudIntegration.CloudBuildConfiguration.Create(), new Store(), transport, null, false))
        {
            Assert.False(client.InitializeAsync().Result);
            Assert.False(client.ActivateAsync("cso-1234").Result);
            // A malformed key is rejected locally and never reaches the service.
            Assert.Equal(0, transport.Calls);
            Assert.False(client.ActivateAsync("CSO" + new string('A', 32)).Result);
            // A key of the right shape is sent exactly once.
            Assert.Equal(1, transport.Calls);
            Assert.False(client.AllowsFeatures);
            Assert.False(client.Snapshot.Allowed);
        }
        // The refusal leaves the shared status unverified.
        Assert.Equal("雲端授權尚未驗證", LicenseStatus.Current().StatusText);
        Assert.Equal("月卡（到期 2027-01-01）；授權即將到期", new LicenseStatus { Name = "月卡", Type = "month", ExpiresDate = "2027-01-01", Warning = "授權即將到期" }.StatusText);
        // A lifetime licence shows no expiry date.
        Assert.Equal("終身使用", new LicenseStatus { Name = "終身使用", Type = "lifetime", ExpiresDate = "2099-01-01" }.StatusText);
    }
}

public class ChatLogTests
{
    static System.Reflection.FieldInfo Field(string name) => typeof(Engine).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    [Fact]
    public void ChatKeywordsArmTheReplyOnlyForWholeMatchingMessages()
    {
        string path = Path.Combine(Path.GetTempPath(), "elvivia-chat-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, "");
        // Only the fields set below are touched by CheckChatLog.
        var engine = (Engine)FormatterServices.GetUninitializedObject(typeof(Engine));
        engine.Keywords = Engine.ParseKeywords("送，有人要");
        Field("<PlusEnabled>k__BackingField").SetValue(engine, true);
        var check = typeof(Engine).GetMethod("CheckChatLog", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        try
        {
            // ReadWrite and Delete sharing let the test append to and delete the file while it is
            // open.
            using (var log = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                Field("chatLog").SetValue(engine, log);
                string other = "2026/12/13 10:00:00 1 a [INFO Client 1] #Other: hello\n";
                // The second line holds the keyword 送 but has no line ending yet.
                File.AppendAllText(path, other + "2026/12/13 10:00:01 1 a [INFO Client 1] #Trader: 免費送地圖");
                check.Invoke(engine, null);
                // Only the complete line is read; it has no keyword, and the unfinished one waits.
                Assert.Null(Field("plusDelay").GetValue(engine));
                // The position counts UTF-8 bytes, not characters, up to the end of the last
                // complete line.
                Assert.Equal((long)Encoding.UTF8.GetByteCount(other), (long)Field("chatPos").GetValue(engine));
                File.AppendAllText(path, "\n");
                check.Invoke(engine, null);
                // Once the line ends it matches, the reply is armed, and the position moves to the
                // end of the file.
                Assert.NotNull(Field("plusDelay").GetValue(engine));
                Assert.Equal(new FileInfo(path).Length, (long)Field("chatPos").GetValue(engine));
            }
        }
        finally { File.Delete(path); }
    }
}
