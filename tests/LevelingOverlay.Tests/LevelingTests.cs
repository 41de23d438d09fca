using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Elvivia.Leveling;
using Xunit;

public class LevelingTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance keeps tests from sharing a store; Dispose removes it with
    /// everything under it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "elvivia-leveling-" + Guid.NewGuid().ToString("N"));
    static readonly string Campaign = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "leveling-campaign.json");
    /// <summary>
    /// The controller reads time only through the () =&gt; now delegate, so tests move the clock by
    /// reassigning this field.
    /// </summary>
    DateTimeOffset now = new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    public LevelingTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    LevelingController Controller() => new LevelingController(Campaign, Path.Combine(folder, "store"), () => now);

    /// <summary>
    /// The state record as the main window's Tools.BuildState writes it.
    /// </summary>
    string State(long sequence, string area, string status = "ready", string session = "s1", long age = 0, int hideout = 0) =>
        "[State]\r\nProtocol=1\r\nSession=" + session + "\r\nParentProcessId=99\r\nSequence=" + sequence + "\r\nUpdatedUtcTicks=" + (now.UtcTicks - age) +
        "\r\nStatus=" + status + "\r\nProcessId=" + (status == "ready" ? 4321 : 0) + "\r\nProcessStartUtcTicks=" + (status == "ready" ? 638000000000000000 : 0) +
        "\r\nAreaId=" + area + "\r\nIsHideout=" + hideout + "\r\n";

    [Fact]
    public void RouteFollowsTheStateFileAndSurvivesARestart()
    {
        string state = Path.Combine(folder, "state.ini");
        var reader = new AreaSnapshotReader(state, 99, "s1");
        var controller = Controller();
        Assert.True(controller.HasBuiltinRoutes && controller.IsBuiltinGuide);
        File.WriteAllText(state, State(1, "1_1_2"));
        var arrival = controller.ApplyArea(reader.Read(now));
        Assert.True(controller.AreaKnown);
        Assert.Equal("目前區域：海岸", controller.AreaMessage);
        Assert.Equal("ex-d695-a01-l004", controller.CurrentStep.Id);
        Assert.Equal("穿過海岸，啟動傳送點", arrival.Title);
        // The same record read again is no new arrival, so no step comes back.
        Assert.Null(controller.ApplyArea(reader.Read(now)));
        Assert.Equal(4321, controller.HotkeyGamePid);

        controller.SetCompleted("ex-d695-a01-l001", true);
        // The timer runs from here to the second StartPauseTimer three fake minutes later; that
        // total must survive the restart.
        controller.StartPauseTimer();
        now = now.AddMinutes(3);
        controller.SelectAct(2);
        controller.StartPauseTimer();
        // A new controller over the same store reloads completion, selected act and elapsed time.
        var restarted = Controller();
        Assert.True(restarted.IsCompleted("ex-d695-a01-l001"));
        Assert.Equal(2, restarted.SelectedAct.Number);
        Assert.Equal(TimeSpan.FromMinutes(3), restarted.TotalElapsed);
        Assert.Throws<ArgumentException>(() => restarted.SetCompleted("no-such-step", true));
    }

    static string ExportCode(string xml)
    {
        var packed = new MemoryStream();
        // Zlib header bytes written by hand, since DeflateStream emits raw deflate only; no
        // checksum trailer is appended.
        packed.WriteByte(0x78); packed.WriteByte(0x9C);
        // leaveOpen is true so packed can still be read after disposing the DeflateStream, which
        // flushes the last block.
        using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true)) { var bytes = Encoding.UTF8.GetBytes(xml); deflate.Write(bytes, 0, bytes.Length); }
        // URL-safe Base64: '+' and '/' swapped for '-' and '_', '=' padding dropped.
        return Convert.ToBase64String(packed.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// Set 2 is active; its disabled gem and disabled skill group must not show among its gems.
    /// </summary>
    const string Build = "<PathOfBuilding><Build className=\"Witch\" ascendClassName=\"Elementalist\" /><Skills activeSkillSet=\"2\">" +
        "<SkillSet id=\"1\" title=\"早期\"><Skill label=\"主技能\"><Gem nameSpec=\"Frostbolt\" /></Skill></SkillSet>" +
        "<SkillSet id=\"2\" title=\"火球\"><Skill label=\"主技能\" enabled=\"true\"><Gem nameSpec=\"Fireball\" gemId=\"Metadata/Items/Gems/SkillGemFireball\" />" +
        "<Gem nameSpec=\"Arcane Surge\" /><Gem nameSpec=\"Flame Dash\" /><Gem nameSpec=\"Frostbolt\" enabled=\"false\" /></Skill><Skill enabled=\"false\"><Gem nameSpec=\"Frostbolt\" /></Skill></SkillSet>" +
        "</Skills></PathOfBuilding>";

    [Fact]
    public void PobExportCodeGivesRouteHintsAndVendorPatterns()
    {
        var build = PobImporter.ImportAsync(ExportCode(Build), CancellationToken.None).Result;
        Assert.Equal(("Witch", "Elementalist", 2), (build.ClassName, build.AscendancyName, build.ActiveSkillSetId));
        Assert.Equal(("女巫", "元素使"), (PobTreeGuide.ClassLabel(build.ClassName), PobTreeGuide.AscendancyLabel(build.AscendancyName)));
        var set = build.SkillSets.Single(s => s.Id == 2);
        Assert.Equal(new[] { "Fireball", "Arcane Surge", "Flame Dash" }, set.Groups.Single().Gems.Select(g => g.Name));

        var controller = Controller();
        controller.SetPob(build, 2);
        string beach = controller.PobHint(controller.Campaign.Acts[0].Steps[1]);
        Assert.Contains("起始海灘可取得「火球」", beach);
        Assert.Contains("海灘寶箱可取得「秘術增強」", beach);
        Assert.Contains("向奈莎購買「烈焰衝刺」", controller.PobHint(controller.Campaign.Acts[0].Steps[2]));
        var vendor = PobGemGuide.VendorGems(build, set);
        // Only the gem bought from the vendor gets a pattern, anchored with ^ and $.
        Assert.Equal(new[] { "\"^(烈焰衝刺)$\"" }, PobGemGuide.VendorPatterns(vendor, "奈莎"));
        // A new controller reads the imported build back from the store.
        Assert.Equal("Witch", Controller().ImportedPob.ClassName);

        // Every class gets its starting gems from the beach.
        var templar = PobImporter.Parse(Build.Replace("Witch", "Templar").Replace("Arcane Surge", "Elemental Proliferation").Replace("Fireball\" gemId=\"Metadata/Items/Gems/SkillGemFireball", "Glacial Hammer"));
        controller.SetPob(templar, 2);
        Assert.Equal("起始海灘可取得「冰霜之錘」\n海灘寶箱可取得「元素擴散」", controller.PobHint(controller.Campaign.Acts[0].Steps[1]));

        // A PoB XML file up to the dialog's 6 MB imports; a larger one is refused unread.
        string file = Path.Combine(folder, "build.xml");
        File.WriteAllText(file, Build.Replace("<Build ", "<!--" + new string('x', 5 * 1024 * 1024) + "--><Build "));
        Assert.Equal("Witch", PobDialog.ReadFile(file).ClassName);
        // The comment alone is 6,291,456 one-byte characters, so the file exceeds 6 MiB by the XML
        // around it.
        File.WriteAllText(file, Build.Replace("<Build ", "<!--" + new string('x', 6 * 1024 * 1024) + "--><Build "));
        Assert.Equal("PoB XML 檔案超過 6 MB。", Assert.Throws<InvalidDataException>(() => PobDialog.ReadFile(file)).Message);
        Assert.Throws<InvalidDataException>(() => PobImporter.Parse("<Other />"));
        Assert.Throws<InvalidDataException>(() => PobImporter.Decode("not base64!"));
        // .Result wraps the failure in AggregateException.
        Assert.Throws<AggregateException>(() => PobImporter.ImportAsync("", CancellationToken.None).Result);
    }

    [Fact]
    public void GuidesRoundTripAndBadGuidesAreRefused()
    {
        var controller = Controller();
        string json = controller.ExportGuide("json");
        // Exporting a parsed export is identical, and markdown parses back to the same JSON.
        Assert.Equal(json, GuideCodec.Export(GuideCodec.Parse(json, "json"), "json"));
        string markdown = controller.ExportGuide("md");
        Assert.Equal(json, GuideCodec.Export(GuideCodec.Parse(markdown, "md"), "json"));
        // Each edit breaks one rule: act 10 renumbered to 9, a duplicated step id, a duplicated
        // JSON key, an unknown format.
        Assert.Throws<ArgumentException>(() => GuideCodec.Parse(json.Replace("\"number\":10", "\"number\":9"), "json"));
        Assert.Throws<ArgumentException>(() => GuideCodec.Parse(json.Replace("ex-d695-a01-l002", "ex-d695-a01-l001"), "json"));
        Assert.Throws<ArgumentException>(() => GuideCodec.Parse(json.Replace("\"schema\":1", "\"schema\":1,\"schema\":1"), "json"));
        Assert.Throws<ArgumentException>(() => GuideCodec.Parse(json, "yaml"));
        // The edit changes part of the first step's title; the imported guide is saved and
        // replaces the built-in one.
        controller.ImportGuide(json.Replace("與獄卒交談", "自訂第一步"), "json");
        Assert.False(Controller().IsBuiltinGuide);
        Assert.Equal("自訂第一步後前往海灘深處", Controller().Campaign.Acts[0].Steps[0].Title);
    }

    [Fact]
    public void StateReaderRejectsStaleReplayedAndForeignRecords()
    {
        var reader = new AreaSnapshotReader("/tmp/unused.ini", 99, "s1");
        Assert.Equal(AreaReadKind.New, reader.Parse(State(5, "1_1_town"), now).Kind);
        // Same sequence with the same content is Same; same sequence with other content, or a
        // lower sequence, is Invalid.
        Assert.Equal(AreaReadKind.Same, reader.Parse(State(5, "1_1_town"), now).Kind);
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(5, "1_1_2"), now).Kind);
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(4, "1_1_2"), now).Kind);
        // A record three seconds old is stale.
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(6, "1_1_2", age: 3 * TimeSpan.TicksPerSecond), now).Kind);
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(7, "1_1_2", session: "other"), now).Kind);
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(8, "1_1_2", "unavailable"), now).Kind);
        // A disconnected record may carry an empty area and still counts as New.
        Assert.Equal(AreaReadKind.New, reader.Parse(State(9, "", "disconnected"), now).Kind);
        // One unknown key invalidates the whole record.
        Assert.Equal(AreaReadKind.Invalid, reader.Parse(State(10, "1_1_2") + "Extra=1\r\n", now).Kind);
        Assert.Equal(AreaReadKind.Invalid, new AreaSnapshotReader(Path.Combine(folder, "missing.ini"), 99, "s1").Read(now).Kind);
    }

    [Fact]
    public void BuiltinRoutesSwitchAndRollBack()
    {
        var controller = Controller();
        // Switching routes must not keep this completion.
        controller.SetCompleted("ex-d695-a03-l003", true);
        controller.SelectBuiltinRoute(false, false, "oak");
        Assert.Equal(("oak", false), (controller.Settings.RouteBandit, controller.Settings.RouteLibrary));
        Assert.False(controller.IsCompleted("ex-d695-a03-l003"));
        Assert.Contains("協助歐克", controller.Campaign.Acts[1].Steps[1].Title);
        Assert.Equal("oak", Controller().Settings.RouteBandit);
        // An unknown bandit choice throws and leaves the current route in place.
        Assert.Throws<ArgumentException>(() => controller.SelectBuiltinRoute(true, true, "nobody"));
        Assert.Equal("oak", controller.Settings.RouteBandit);

        // A save that fails during the switch puts the old route back.
        File.Delete(Path.Combine(folder, "store", "progress.json"));
        // A directory where progress.json should be makes the save throw an IOException.
        Directory.CreateDirectory(Path.Combine(folder, "store", "progress.json"));
        Assert.ThrowsAny<IOException>(() => controller.SelectBuiltinRoute(true, true, "kill"));
        Assert.Equal("oak", controller.Settings.RouteBandit);
        Assert.Contains("協助歐克", controller.Campaign.Acts[1].Steps[1].Title);
    }

    [Fact]
    public void ProgressWithUnknownIdsKeepsTheRestAndBacksUp()
    {
        Directory.CreateDirectory(Path.Combine(folder, "store"));
        var settings = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new LevelingSettings { RouteBandit = "alira" });
        // "old-step" is not in the campaign and "ex-d695-a04-gone" names no step.
        File.WriteAllText(Path.Combine(folder, "store", "progress.json"), "{\"schema\":1,\"selectedId\":\"ex-d695-a04-gone\",\"completed\":[\"ex-d695-a01-l001\",\"old-step\"]," +
            "\"totalSeconds\":60,\"actSeconds\":{\"1\":60},\"settings\":" + settings + "}");
        var controller = Controller();
        // The known id survives and the unknown one is dropped, giving a count of 1.
        Assert.True(controller.IsCompleted("ex-d695-a01-l001"));
        Assert.Equal(1, controller.CompletedCount);
        // The unknown selected id still leads to act 4.
        Assert.Equal(4, controller.SelectedAct.Number);
        Assert.Contains("協助阿莉亞", controller.Campaign.Acts[1].Steps[1].Title);
        Assert.StartsWith("路線已更新", controller.LastError);
        // Loading with dropped ids leaves exactly one backup file.
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "store", "backups")));
        // An unknown schema version is refused as unreadable.
        File.WriteAllText(Path.Combine(folder, "store", "progress.json"), "{\"schema\":2}");
        Assert.StartsWith("儲存進度無法讀取", Controller().LastError);
    }

    [Fact]
    public void VendorHotkeyOnlyWhereVendorsAre()
    {
        string state = Path.Combine(folder, "state.ini");
        var reader = new AreaSnapshotReader(state, 99, "s1");
        var controller = Controller();
        long sequence = 0;
        // Each call writes a higher sequence, so every record is New.
        bool Vendor(string area, int hideout = 0) { File.WriteAllText(state, State(++sequence, area, hideout: hideout)); controller.ApplyArea(reader.Read(now)); return controller.VendorHotkeyArea; }
        Assert.True(Vendor("1_1_town"));
        Assert.False(Vendor("1_1_2"));
        Assert.True(Vendor("1_3_17_1"));
        // A hideout counts only when the record's IsHideout flag is 1, not from the id.
        Assert.True(Vendor("HideoutGrand", 1));
        Assert.False(Vendor("HideoutGrand"));
        // Disconnected turns the hotkey off even with a town id.
        File.WriteAllText(state, State(++sequence, "1_1_town", "disconnected"));
        controller.ApplyArea(reader.Read(now));
        Assert.False(controller.VendorHotkeyArea);
    }

    [Fact]
    public void HotkeyStateEdges()
    {
        var state = new ExileHotkeyState();
        var game = new IntPtr(77);
        // Sample keeps state between calls, so each assertion depends on the ones before it.
        Assert.Equal((false, false, 0), state.Sample(game, 1, 2, true, false, false, true, true).ToTuple().ToValueTuple());
        Assert.True(state.Sample(game, 1, 2, false, false, false, true, true).Shown == false);
        Assert.True(state.Sample(game, 1, 2, true, false, false, true, true).Shown);
        Assert.Equal(1, state.Sample(game, 1, 2, false, false, false, true, true, false, true).Scroll);
        Assert.Equal(0, state.Sample(game, 1, 2, false, false, false, true, true, true, true).Scroll);
        // A held middle button reports one click only; the repeated sample gives false.
        Assert.True(state.Sample(game, 1, 2, false, true, false, true, true).MiddleClick);
        Assert.False(state.Sample(game, 1, 2, false, true, false, true, true).MiddleClick);
        Assert.False(state.Sample(game, 1, 2, false, false, true, true, true).MiddleClick);
        // A changed third argument, or a zero window handle, hides it.
        Assert.False(state.Sample(game, 1, 3, false, false, false, true, true).Shown);
        Assert.False(state.Sample(IntPtr.Zero, 1, 3, true, false, false, true, true).Shown);
    }
}
