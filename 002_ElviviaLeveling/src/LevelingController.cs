/*
 * Tracks progress through a leveling guide: the loaded campaign, the selected act and step, the
 * completed step ids, run timers, the game area reported by area reads, and an optional imported
 * PoB build. The constructor loads the bundled campaign and swaps in a saved guide.json when it
 * parses. It then restores progress.json and pob-build.json, recording recoverable failures in
 * LastError instead of throwing. Anything that changes the selected act calls Accumulate first, so
 * running time is charged to the act it ran in. Completion, timer, guide and route changes end in
 * Save, which rewrites progress.json through AtomicWrite. ApplyArea takes each area read,
 * refreshes the area text, can move the selection when FollowArea is set, and returns an arrival
 * notice at most once per visit and step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvivia.Leveling {
internal sealed class LevelingController {
    private readonly string storageDirectory;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Completed step ids, compared ordinally. Each guide swap intersects this set with the new
    /// campaign's ids.
    /// </summary>
    private readonly HashSet<string> completed = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Stored seconds keyed by act Number, not by list position. The running slice is added here
    /// only by Accumulate.
    /// </summary>
    private readonly Dictionary<int, double> actSeconds = new Dictionary<int, double>();
    /// <summary>
    /// Arrival keys of the form "visit:stepId". A key that is already present suppresses a repeat
    /// notice for that visit.
    /// </summary>
    private readonly HashSet<string> arrived = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// A non-empty persistenceBlockReason makes every later Save throw an IOException before it
    /// writes anything.
    /// </summary>
    private string lastKnownArea = "", persistenceBlockReason = "";
    /// <summary>
    /// runningSince marks the start of the slice that Accumulate has not yet added to the totals.
    /// </summary>
    private DateTimeOffset runningSince;
    private double totalSeconds;
    private int gamePid;
    /// <summary>
    /// gamePid and gameStarted identify the game process. A change in either resets visit tracking
    /// in ApplyArea.
    /// </summary>
    private long gameStarted;
    private long visit;
    /// <summary>
    /// Set when LoadProgress could not back up a progress file that holds stale ids. Save retries
    /// the backup before it overwrites that file.
    /// </summary>
    private bool pendingProgressBackup;
    private AreaSnapshot hotkeyConnection;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes. This caps both the profile read size and the serialized
    /// JSON length of a PoB profile.
    /// </summary>
    private const int ProfileLimit = 4 * 1024 * 1024;
    /// <summary>
    /// PobHint rebuilds hints only when Campaign is no longer the same reference as this field.
    /// </summary>
    private CampaignDocument hintedCampaign;
    private Dictionary<string, string> hints = new Dictionary<string, string>();

    internal CampaignDocument Campaign { get; private set; }
    internal bool IsBuiltinGuide { get; private set; } = true;
    internal bool HasBuiltinRoutes { get; private set; }
    internal int ActIndex { get; private set; }
    internal int StepIndex { get; private set; }
    internal LevelingSettings Settings { get; private set; } = new LevelingSettings();
    internal string LastError { get; private set; } = "";
    /// <summary>
    /// Both accessors rely on ActIndex and StepIndex being in range for the current Campaign. Code
    /// that swaps Campaign resets them or reselects a step.
    /// </summary>
    internal CampaignAct SelectedAct { get { return Campaign.Acts[ActIndex]; } }
    internal CampaignStep CurrentStep { get { return SelectedAct.Steps[StepIndex]; } }
    internal int TotalSteps { get { return Campaign.Acts.Sum(a => a.Steps.Count); } }
    internal int CompletedCount { get { return completed.Count; } }
    internal int ActCompletedCount {
        get { return SelectedAct.Steps.Count(s => completed.Contains(s.Id)); }
    }
    internal bool TimerRunning { get; private set; }
    /// <summary>
    /// The running slice is added on read but not stored. While the timer runs, both values grow
    /// without any state changing.
    /// </summary>
    internal TimeSpan TotalElapsed { get { return TimeSpan.FromSeconds(totalSeconds + PendingSeconds()); } }
    internal TimeSpan ActElapsed { get { return TimeSpan.FromSeconds(ActStoredSeconds(SelectedAct.Number) + PendingSeconds()); } }
    internal string AreaId { get; private set; } = "";
    internal bool AreaKnown { get; private set; }
    internal string AreaMessage { get; private set; } = "等待 ELVIVIA 的唯讀區域資料。";
    /// <summary>
    /// Returns 0 unless the last read was ready, even if a process id was recorded earlier.
    /// </summary>
    internal int ConnectedGamePid { get { return AreaKnown ? gamePid : 0; } }
    internal long ConnectedGameStart { get { return gameStarted; } }
    internal int HotkeyGamePid {
        get {
            AreaSnapshot value = hotkeyConnection;
            if (value == null) return 0;
            // Ticks are 100 ns units. A snapshot counts only if it is between 0.1 s in the future
            // and 2.5 s old; a snapshot updated 3 s ago gives 30,000,000 > 25,000,000, so the
            // result is 0.
            long age = clock().UtcDateTime.Ticks - value.UpdatedUtcTicks;
            if (age < -1000000 || age > 25000000) return 0;
            return value.ProcessId;
        }
    }
    internal long HotkeyGameStart { get { return HotkeyGamePid > 0 ? hotkeyConnection.ProcessStartUtcTicks : 0; } }
    /// <summary>
    /// Requires a fresh hotkey connection and a known area. The area must also be a hideout, an id
    /// ending in "_town" (case-insensitive), or the one listed id.
    /// </summary>
    internal bool VendorHotkeyArea {
        get {
            return HotkeyGamePid > 0 && AreaKnown &&
                (hotkeyConnection.IsHideout ||
                 AreaId.EndsWith("_town", StringComparison.OrdinalIgnoreCase) ||
                 AreaId == "1_3_17_1");
        }
    }

    internal LevelingController(string campaignPath, string storageDir, Func<DateTimeOffset> clock = null) {
        // Relative paths are rejected before any file is touched.
        if (!Path.IsPathRooted(campaignPath) || !Path.IsPathRooted(storageDir))
            throw new ArgumentException("攻略和儲存位置必須為完整路徑。");
        storageDirectory = Path.GetFullPath(storageDir);
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // The bundled campaign is read with a 1 MiB cap. A failure here is not caught, so the
        // constructor throws.
        Campaign = GuideCodec.Parse(ReadBounded(campaignPath, 1024 * 1024), "json");
        // Decided from the bundled campaign before any saved guide replaces it. It requires that
        // act 0 has at least one step.
        HasBuiltinRoutes = Campaign.Acts[0].Steps[0].Id.StartsWith("ex-d695-", StringComparison.Ordinal) &&
            BuiltinRoutes.Available;
        string saved = Path.Combine(storageDirectory, "guide.json");
        // If the saved guide fails to load, the bundled campaign stays and IsBuiltinGuide remains
        // true. The file is left on disk.
        if (File.Exists(saved)) {
            try { Campaign = GuideCodec.Parse(ReadBounded(saved, 1024 * 1024), "json"); IsBuiltinGuide = false; }
            catch (Exception ex) when (Recoverable(ex)) { LastError = "自訂攻略無法載入，已使用內建路線；原檔保留。"; }
        }
        string progress = Path.Combine(storageDirectory, "progress.json");
        if (File.Exists(progress)) {
            // Progress is loaded after the guide is chosen, because LoadProgress checks
            // IsBuiltinGuide and validates ids against that campaign.
            try { LoadProgress(ReadBounded(progress, 256 * 1024)); }
            catch (Exception ex) when (Recoverable(ex)) { LastError = "儲存進度無法讀取，已使用預設狀態；原檔保留。"; }
        }
        // LoadPob appends to LastError, so a guide or progress message set above is kept.
        LoadPob();
    }

    internal bool IsCompleted(string id) { return completed.Contains(id); }
    internal void SetCompleted(string id, bool value) {
        // Unknown ids are rejected, so completed only gains ids that exist in the campaign. Save
        // runs even when the flag did not change.
        if (!Campaign.Acts.Any(a => a.Steps.Any(s => s.Id == id))) throw new ArgumentException("找不到該任務。");
        if (value) completed.Add(id); else completed.Remove(id);
        Save();
    }

    internal void SelectAct(int number) {
        // Looks the act up by Number. Accumulate charges the running time to the old act before
        // the switch, and nothing is saved.
        int index = Campaign.Acts.FindIndex(a => a.Number == number);
        if (index < 0) throw new ArgumentException("章節不存在。");
        Accumulate(); ActIndex = index; StepIndex = 0;
    }
    /// <summary>
    /// Stays within the current act, so no time needs to be accumulated.
    /// </summary>
    internal void SelectStep(int index) {
        if (index < 0 || index >= SelectedAct.Steps.Count) throw new ArgumentException("步驟不存在。");
        StepIndex = index;
    }
    /// <summary>
    /// The first match in act order wins. When the id is absent, it returns false and changes
    /// nothing.
    /// </summary>
    internal bool SelectStepById(string id) {
        for (int a = 0; a < Campaign.Acts.Count; a++) {
            int s = Campaign.Acts[a].Steps.FindIndex(step => step.Id == id);
            if (s >= 0) { Accumulate(); ActIndex = a; StepIndex = s; return true; }
        }
        return false;
    }
    /// <summary>
    /// Walks the flattened step list across act boundaries; +1 on an act's last step moves to the
    /// next act's first step. A target outside the list returns false.
    /// </summary>
    internal bool MoveStep(int delta) {
        if (delta == 0) return false;
        var ids = Campaign.Acts.SelectMany(a => a.Steps).ToList();
        int target = ids.FindIndex(s => s.Id == CurrentStep.Id) + delta;
        return target >= 0 && target < ids.Count && SelectStepById(ids[target].Id);
    }

    internal void StartPauseTimer() {
        // Pausing folds the running slice into the totals. Starting only records the start time.
        if (TimerRunning) { Accumulate(); TimerRunning = false; }
        else { runningSince = clock(); TimerRunning = true; }
        Save();
    }
    internal void ResetTimers() {
        // Resetting runningSince makes a running timer count from the reset instead of adding time
        // from before it.
        totalSeconds = 0; actSeconds.Clear(); runningSince = clock(); Save();
    }

    private double PendingSeconds() {
        if (!TimerRunning) return 0;
        // The slice is clamped to between 0 and 31,536,000 s (one year), so a clock that moved
        // backwards adds nothing.
        return Math.Max(0, Math.Min(365.0 * 24 * 60 * 60, (clock() - runningSince).TotalSeconds));
    }
    private double ActStoredSeconds(int number) {
        double value;
        return actSeconds.TryGetValue(number, out value) ? value : 0;
    }
    /// <summary>
    /// Adds the slice to the total and to the selected act, then restarts the slice at now. This
    /// prevents a repeated call from counting the same time twice.
    /// </summary>
    private void Accumulate() {
        if (!TimerRunning) return;
        double pending = PendingSeconds();
        totalSeconds += pending;
        actSeconds[SelectedAct.Number] = ActStoredSeconds(SelectedAct.Number) + pending;
        runningSince = clock();
    }

    internal ArrivalNotice ApplyArea(AreaReadResult result) {
        AreaMessage = result.Message;
        var s = result.Snapshot;
        // The connection is kept for ready or unavailable snapshots with a positive pid and start
        // ticks, even when the area itself is unknown.
        hotkeyConnection = result.Kind != AreaReadKind.Invalid && s != null &&
            (s.Status == "ready" || s.Status == "unavailable") &&
            s.ProcessId > 0 && s.ProcessStartUtcTicks > 0 ? s : null;
        AreaKnown = result.Kind != AreaReadKind.Invalid && s != null && s.Status == "ready";
        // Any read that is not ready clears AreaId and yields no notice.
        if (!AreaKnown || s == null) { AreaId = ""; return null; }
        AreaId = s.AreaId;
        // The display name comes from the first step anywhere whose AreaIds contain the id,
        // compared ordinally.
        string mapped = Campaign.Acts.SelectMany(a => a.Steps).FirstOrDefault(st => st.AreaIds.Contains(AreaId, StringComparer.Ordinal))?.Area;
        AreaMessage = string.IsNullOrWhiteSpace(mapped) ? "目前區域未列入路線。" : "目前區域：" + mapped;
        // Only a New read advances visits and arrivals. Other kinds refresh the area text and
        // then return null.
        if (result.Kind != AreaReadKind.New) return null;
        // A new pid, or the same pid with different start ticks, resets area, visit and arrivals,
        // so old keys cannot block notices in a fresh game.
        if (gamePid != s.ProcessId || gameStarted != s.ProcessStartUtcTicks) {
            gamePid = s.ProcessId; gameStarted = s.ProcessStartUtcTicks;
            lastKnownArea = ""; visit = 0; arrived.Clear();
        }
        // Repeated reads of the same area keep the visit number. Leaving and re-entering an area
        // bumps it, so a notice can fire again.
        bool changed = lastKnownArea != AreaId;
        if (changed) { lastKnownArea = AreaId; visit++; }
        // Follow mode may change CurrentStep here, so the check below uses the relocated step.
        if (changed && Settings.FollowArea) LocateCurrentArea();
        if (!CurrentStep.AreaIds.Contains(AreaId, StringComparer.Ordinal)) return null;
        // For example, "3:" plus the step id. Add returns false for a duplicate, which yields
        // null.
        string key = visit.ToString(CultureInfo.InvariantCulture) + ":" + CurrentStep.Id;
        return arrived.Add(key) ? new ArrivalNotice {
            AreaId = AreaId, AreaName = CurrentStep.Area, StepId = CurrentStep.Id,
            Title = CurrentStep.Title, Detail = CurrentStep.Detail } : null;
    }

    /// <summary>
    /// Stays put if the current step matches the area and is incomplete. Otherwise it prefers
    /// incomplete matches (falling back to all), then the selected act, then steps at or after the
    /// current one, then the nearest. With the current step at index 10 and matches at 8 and 14,
    /// index 14 wins because 8 lies behind.
    /// </summary>
    internal bool LocateCurrentArea() {
        if (!AreaKnown) return false;
        var all = Campaign.Acts.SelectMany(a => a.Steps.Select(step => new { Act = a.Number, Step = step })).ToList();
        int currentIndex = all.FindIndex(x => x.Step.Id == CurrentStep.Id);
        var matches = all
            .Select((x, index) => new { x.Act, x.Step, Index = index })
            .Where(x => x.Step.AreaIds.Contains(AreaId, StringComparer.Ordinal)).ToList();
        if (matches.Count == 0) return false;
        if (matches.Any(x => x.Step.Id == CurrentStep.Id && !IsCompleted(x.Step.Id))) return true;
        var candidates = matches.Where(x => !IsCompleted(x.Step.Id)).ToList();
        if (candidates.Count == 0) candidates = matches;
        var pick = candidates
            .OrderBy(x => x.Act == SelectedAct.Number ? 0 : 1)
            .ThenBy(x => x.Index < currentIndex ? 1 : 0)
            .ThenBy(x => Math.Abs(x.Index - currentIndex)).First();
        return SelectStepById(pick.Step.Id);
    }

    /// <summary>
    /// The guide is parsed and written before any state changes, so a parse or write failure leaves
    /// memory untouched. If the previous step id is absent from the new guide, the selection stays
    /// at act 0, step 0.
    /// </summary>
    internal void ImportGuide(string text, string format) {
        var parsed = GuideCodec.Parse(text, format);
        string saved = GuideCodec.Export(parsed, "json");
        AtomicWrite(Path.Combine(storageDirectory, "guide.json"), saved);
        string current = CurrentStep.Id;
        Accumulate(); Campaign = parsed; IsBuiltinGuide = false; ActIndex = 0; StepIndex = 0;
        completed.IntersectWith(Campaign.Acts.SelectMany(a => a.Steps).Select(s => s.Id));
        SelectStepById(current); arrived.Clear(); Save();
    }
    internal string ExportGuide(string format) { return GuideCodec.Export(Campaign, format); }

    /// <summary>
    /// Takes backups, snapshots the in-memory state, then applies the route. On any exception it
    /// restores memory and, if progress was already saved, restores or deletes progress.json before
    /// rethrowing. If that restore fails, persistenceBlockReason blocks all later saves.
    /// </summary>
    internal void SelectBuiltinRoute(bool leagueStart, bool library, string bandit) {
        if (!HasBuiltinRoutes) throw new InvalidOperationException("此版本沒有內建路線選項。");
        var candidate = BuiltinRoutes.Load(leagueStart, library, bandit);
        string currentId = CurrentStep.Id; int currentAct = SelectedAct.Number;
        BackupFile("progress.json", "before-route-change");
        string saved = Path.Combine(storageDirectory, "guide.json");
        if (File.Exists(saved)) BackupFile("guide.json", "before-builtin-route");
        string progress = Path.Combine(storageDirectory, "progress.json");
        string originalProgress = File.Exists(progress) ? ReadBounded(progress, 256 * 1024) : null;
        Accumulate();
        var originalCampaign = Campaign; bool wasBuiltin = IsBuiltinGuide;
        int originalAct = ActIndex, originalStep = StepIndex;
        bool originalLeague = Settings.RouteLeagueStart, originalLibrary = Settings.RouteLibrary;
        string originalBandit = Settings.RouteBandit;
        string[] originalCompleted = completed.ToArray();
        var originalActSeconds = actSeconds.ToArray();
        double originalTotal = totalSeconds; DateTimeOffset originalSince = runningSince;
        bool candidateSaved = false;
        try {
            Campaign = candidate; IsBuiltinGuide = true; ActIndex = 0; StepIndex = 0;
            Settings.RouteLeagueStart = leagueStart; Settings.RouteLibrary = library; Settings.RouteBandit = bandit;
            completed.IntersectWith(Campaign.Acts.SelectMany(a => a.Steps).Select(s => s.Id));
            // If the step id is missing from the new route, the same act Number is selected
            // instead.
            if (!SelectStepById(currentId)) SelectAct(currentAct);
            Save(); candidateSaved = true;
            // guide.json is deleted only after the new progress is saved, so the next start uses
            // the built-in route.
            if (File.Exists(saved)) File.Delete(saved);
            arrived.Clear();
        } catch {
            Campaign = originalCampaign; IsBuiltinGuide = wasBuiltin;
            ActIndex = originalAct; StepIndex = originalStep;
            Settings.RouteLeagueStart = originalLeague; Settings.RouteLibrary = originalLibrary; Settings.RouteBandit = originalBandit;
            completed.Clear(); foreach (string item in originalCompleted) completed.Add(item);
            actSeconds.Clear(); foreach (var item in originalActSeconds) actSeconds.Add(item.Key, item.Value);
            totalSeconds = originalTotal; runningSince = originalSince;
            if (candidateSaved) {
                try {
                    if (originalProgress != null) AtomicWrite(progress, originalProgress);
                    else File.Delete(progress);
                } catch (Exception rollbackError) when (Recoverable(rollbackError)) {
                    persistenceBlockReason = "路線切換未完成，暫停儲存以保留原資料；請重新開啟拓荒助手。";
                }
            }
            throw;
        }
    }
    private void BackupFile(string filename, string reason) {
        string file = Path.Combine(storageDirectory, filename);
        if (!File.Exists(file)) return;
        string folder = Path.Combine(storageDirectory, "backups"); Directory.CreateDirectory(folder);
        // The name combines a UTC stamp and a GUID, for example
        // "progress-before-route-change-<stamp>.json". Copy never overwrites an existing backup.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N");
        File.Copy(file, Path.Combine(folder, Path.GetFileNameWithoutExtension(filename) + "-" + reason + "-" + stamp + ".json"), false);
    }

    /// <summary>
    /// The order matters: the block check, then the pending backup retry (a failure throws before
    /// progress.json is overwritten), then Accumulate, then settings validation, then the write.
    /// </summary>
    internal void Save() {
        if (persistenceBlockReason.Length > 0) throw new IOException(persistenceBlockReason);
        if (pendingProgressBackup) { BackupFile("progress.json", "before-route-upgrade"); pendingProgressBackup = false; }
        Accumulate();
        ValidateSettings(Settings);
        // Ids are sorted ordinally for stable output. Act keys are written as invariant strings
        // because JSON object keys are strings.
        var persisted = new Dictionary<string, object> {
            ["schema"] = 1, ["selectedId"] = CurrentStep.Id, ["completed"] = completed.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
            ["totalSeconds"] = totalSeconds, ["actSeconds"] = actSeconds.ToDictionary(p => p.Key.ToString(CultureInfo.InvariantCulture), p => p.Value),
            ["settings"] = Settings };
        AtomicWrite(Path.Combine(storageDirectory, "progress.json"), GuideCodec.Serializer().Serialize(persisted));
    }

    /// <summary>
    /// Everything is parsed into locals first, so a throw before Campaign is assigned leaves state
    /// as it was. Requires schema 1, at most 2500 string ids, and act keys from 1 to 10.
    /// </summary>
    private void LoadProgress(string text) {
        var root = GuideCodec.Object(GuideCodec.Serializer().DeserializeObject(text));
        if (GuideCodec.Int(root, "schema") != 1) throw new ArgumentException("進度版本無效。");
        var saved = GuideCodec.Array(root, "completed", 2500).Select(v => v as string ?? throw new ArgumentException()).ToList();
        double seconds = NonnegativeSeconds(root["totalSeconds"]);
        var parsedActSeconds = GuideCodec.Object(root["actSeconds"]);
        var parsedSeconds = new Dictionary<int, double>();
        foreach (var item in parsedActSeconds) {
            int number;
            if (!int.TryParse(item.Key, out number) || number < 1 || number > 10) throw new ArgumentException();
            parsedSeconds.Add(number, NonnegativeSeconds(item.Value));
        }
        string settingsText = GuideCodec.Serializer().Serialize(root["settings"]);
        var settings = GuideCodec.Serializer().Deserialize<LevelingSettings>(settingsText) ?? throw new ArgumentException();
        ValidateSettings(settings);
        string selected = GuideCodec.Text(root, "selectedId", 80, false, false);
        // For a built-in guide with route options, the route recorded in the saved settings is
        // loaded in place of the current campaign.
        var candidate = IsBuiltinGuide && HasBuiltinRoutes
            ? BuiltinRoutes.Load(settings.RouteLeagueStart, settings.RouteLibrary, settings.RouteBandit)
            : Campaign;
        var validIds = new HashSet<string>(candidate.Acts.SelectMany(a => a.Steps).Select(s => s.Id), StringComparer.Ordinal);
        // If the backup fails, pendingProgressBackup stays true. Save then retries the backup and
        // throws if it still fails, before overwriting the file.
        if (!validIds.Contains(selected) || saved.Any(item => !validIds.Contains(item))) {
            pendingProgressBackup = true;
            try {
                BackupFile("progress.json", "before-route-upgrade");
                pendingProgressBackup = false;
                LastError = "路線已更新；舊勾選進度已備份，計時與介面設定保留。";
            } catch (Exception backupError) when (Recoverable(backupError)) {
                LastError = "舊進度暫時無法備份；備份成功前不會覆寫原檔。";
            }
        }
        Campaign = candidate;
        // Ids missing from the chosen campaign are dropped.
        completed.Clear(); foreach (string item in saved) if (validIds.Contains(item)) completed.Add(item);
        totalSeconds = seconds; actSeconds.Clear(); foreach (var p in parsedSeconds) actSeconds[p.Key] = p.Value;
        Settings = settings;
        if (!SelectStepById(selected)) {
            // Matches an optional "ex-<alnum>-" prefix, then "a", an act number from 1 to 10 (a
            // leading zero is allowed) and a dash; "a03-x" selects act 3. SelectAct throws if no
            // act has that number.
            var legacyMatch = System.Text.RegularExpressions.Regex.Match(selected,
                @"^(?:ex-[a-z0-9]+-)?a(10|0?[1-9])-", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (legacyMatch.Success) SelectAct(int.Parse(legacyMatch.Groups[1].Value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Conversion failures become an ArgumentException. The allowed range is 0 to 157,680,000 s
    /// (five years).
    /// </summary>
    private static double NonnegativeSeconds(object value) {
        double seconds; try { seconds = Convert.ToDouble(value, CultureInfo.InvariantCulture); } catch { throw new ArgumentException("計時資料無效。"); }
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 5.0 * 365 * 24 * 60 * 60) throw new ArgumentException("計時資料無效。");
        return seconds;
    }
    private static void ValidateSettings(LevelingSettings settings) {
        // An overlay position missing either value, or outside 0..1, clears both values instead of
        // throwing. Every other setting out of range throws.
        if (!settings.TabOverlayX.HasValue || !Between(settings.TabOverlayX.GetValueOrDefault(), 0, 1) ||
            !settings.TabOverlayY.HasValue || !Between(settings.TabOverlayY.GetValueOrDefault(), 0, 1)) {
            settings.TabOverlayX = null; settings.TabOverlayY = null; }
        if (!Between(settings.BackgroundOpacity, .05, 1) || !Between(settings.FontSize, 10, 36) ||
            !Between(settings.WindowLeft, -100000, 100000) || !Between(settings.WindowTop, -100000, 100000) ||
            !Between(settings.WindowWidth, 280, 8000) || !Between(settings.WindowHeight, 180, 8000) ||
            !BuiltinRoutes.ValidBandit(settings.RouteBandit) || settings.ImagePaths == null ||
            settings.ImagePaths.Count > 30 || settings.ImagePaths.Any(s => s == null || s.Length > 2048 || s.Any(char.IsControl)))
            throw new ArgumentException("介面設定超出可用範圍。");
    }
    /// <summary>
    /// The bounds are inclusive, and NaN or infinity always fails.
    /// </summary>
    private static bool Between(double value, double min, double max) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max; }
    /// <summary>
    /// Lists the exception types that the load and rollback paths catch; all other types propagate.
    /// </summary>
    private static bool Recoverable(Exception error) {
        return error is IOException || error is UnauthorizedAccessException || error is ArgumentException ||
               error is InvalidOperationException || error is KeyNotFoundException || error is FormatException || error is OverflowException;
    }
    private static string ReadBounded(string path, int maximum) {
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
            // The stream length is checked before any read. The decoder throws on invalid UTF-8
            // and honours a byte order mark.
            if (stream.Length > maximum) throw new ArgumentException("檔案超過大小限制。");
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
        }
    }
    /// <summary>
    /// Writes to a unique temp file beside the target with CreateNew, flushes it to disk, then
    /// replaces or moves it into place. The finally block removes a leftover temp file.
    /// </summary>
    private static void AtomicWrite(string path, string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal PobBuild ImportedPob { get; private set; }
    internal PobSkillSet SelectedPobSet { get; private set; }
    internal event Action PobChanged;
    private string ProfilePath { get { return Path.Combine(storageDirectory, "pob-build.json"); } }

    /// <summary>
    /// Returns an empty string when no build is loaded. Hints are rebuilt lazily after Campaign is
    /// replaced.
    /// </summary>
    internal string PobHint(CampaignStep step) {
        if (ImportedPob == null || SelectedPobSet == null) return "";
        if (!ReferenceEquals(hintedCampaign, Campaign)) {
            hints = PobGemGuide.BuildHints(ImportedPob, SelectedPobSet, Campaign);
            hintedCampaign = Campaign;
        }
        string value;
        return hints.TryGetValue(step.Id, out value) ? value : "";
    }

    private sealed class Profile { public int Version { get; set; } public int SkillSetId { get; set; } public PobBuild Build { get; set; } }
    private static PobSkillSet SelectPobSet(PobBuild build, int id) {
        // Checks the whole skill tree for nulls before looking up the id, so later hint building
        // does not meet null sets, groups or gems.
        if (build.SkillSets == null || build.SkillSets.Any(set => set == null || set.Groups == null ||
            set.Groups.Any(group => group == null || group.Gems == null || group.Gems.Any(gem => gem == null))))
            throw new ArgumentException("PoB 技能資料不完整。");
        return build.SkillSets.FirstOrDefault(set => set.Id == id) ?? throw new ArgumentException("找不到選取的技能組。");
    }
    private void LoadPob() {
        if (!File.Exists(ProfilePath)) return;
        try {
            var serializer = GuideCodec.Serializer(); serializer.MaxJsonLength = ProfileLimit;
            var profile = serializer.Deserialize<Profile>(ReadBounded(ProfilePath, ProfileLimit));
            if (profile == null || profile.Version != 1 || profile.Build == null) throw new ArgumentException();
            // ImportedPob is assigned only after the set is found, so a failure leaves both
            // properties null.
            SelectedPobSet = SelectPobSet(profile.Build, profile.SkillSetId);
            ImportedPob = profile.Build;
        } catch (Exception ex) when (Recoverable(ex)) {
            LastError = (LastError + " PoB 資料無法讀取，可從「匯入我的 PoB」重新匯入。").Trim();
        }
    }
    /// <summary>
    /// A null build deletes the profile and clears both properties. Set selection, hint building
    /// and the size check all run before the file write, so an exception leaves the old build in
    /// place.
    /// </summary>
    internal void SetPob(PobBuild build, int skillSetId) {
        PobSkillSet set = build == null ? null : SelectPobSet(build, skillSetId);
        var newHints = build == null || set == null ? new Dictionary<string, string>() : PobGemGuide.BuildHints(build, set, Campaign);
        if (build == null) { if (File.Exists(ProfilePath)) File.Delete(ProfilePath); }
        else {
            var profile = new Profile { Version = 1, SkillSetId = skillSetId, Build = build };
            var serializer = GuideCodec.Serializer(); serializer.MaxJsonLength = ProfileLimit;
            string text = serializer.Serialize(profile);
            // Measured in UTF-8 bytes against the same cap that LoadPob uses when reading.
            if (Encoding.UTF8.GetByteCount(text) > ProfileLimit)
                throw new ArgumentException("這份 PoB 的技能資料太大，請精簡後再匯入。");
            AtomicWrite(ProfilePath, text);
        }
        ImportedPob = build; SelectedPobSet = set; hints = newHints;
        hintedCampaign = Campaign;
        // Raised only after all state, including the hint cache tied to the current Campaign, has
        // been updated.
        PobChanged?.Invoke();
    }
}

}
