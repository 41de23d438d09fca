/*
 * Launches and manages helper processes next to the main program: a timeless jewel window, a
 * leveling overlay fed by an INI state file, and a trade-price worker fed by a request file. Each
 * child is tracked by its Process object plus the OS start time, so a recycled PID never counts as
 * the same child. For leveling, a one-second dispatcher timer rewrites the state file from the
 * selected game process and its area. TradeCapture watches raw key events for Ctrl+C on the
 * focused game window and polls the clipboard every 50 ms until new Unicode text appears and the
 * keys are released. It then parses that text and writes a request for the trade worker, while a
 * generation counter voids any in-flight request on every start, stop or fresh C press.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace Elvivia.Core {
    public sealed class Tools {
        const string TimelessTitle = "CSOOO專業輔助 — 永恆珠寶（繁體中文）";
        const string LevelingTitle = "CSOOO專業輔助 — 拓荒助手";
        readonly Engine engine;
        /// <summary>
        /// Start ticks are read right after launch; Alive compares them to the live process so a
        /// reused PID reads as exited.
        /// </summary>
        Process timeless; long timelessStarted;
        Process leveling; long levelingStarted;
        /// <summary>
        /// statePath stays empty until OpenLeveling runs, which makes WriteState a no-op before
        /// then; sequence grows by one on every write.
        /// </summary>
        string statePath = ""; string session = ""; long sequence;
        readonly DispatcherTimer publish = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Each tick stops the timer once the overlay has exited, otherwise republishes the state
        /// file.
        /// </summary>
        public Tools(Engine engine) { this.engine = engine; publish.Tick += (_, __) => { if (!Alive(leveling, levelingStarted)) { publish.Stop(); return; } WriteState(); }; }
        /// <summary>
        /// Any exception, such as one from HasExited or the start-time lookup, is treated as not
        /// alive.
        /// </summary>
        static bool Alive(Process p, long started) { try { return p != null && !p.HasExited && Win32.ProcessStartTicks(unchecked((uint)p.Id)) == started; } catch { return false; } }
        /// <summary>
        /// Walks every top-level window and keeps the first whose owner PID and exact title both
        /// match; returning false from the callback ends the walk. Returns IntPtr.Zero while the
        /// child has not yet created its window.
        /// </summary>
        static IntPtr FindWindow(Process p, string title) { var found = IntPtr.Zero; Win32.EnumWindows((h, _) => { uint pid; Win32.GetWindowThreadProcessId(h, out pid); if (pid == p.Id && Win32.WindowText(h) == title) { found = h; return false; } return true; }, IntPtr.Zero); return found; }
        /// <summary>
        /// Shows the window (SW_SHOW), restores it if minimized (SW_RESTORE), then tries to bring
        /// it to the foreground.
        /// </summary>
        static void Bring(IntPtr hwnd) { Win32.ShowWindow(hwnd, 5); if (Win32.IsIconic(hwnd)) Win32.ShowWindow(hwnd, 9); Win32.SetForegroundWindow(hwnd); }
        /// <summary>
        /// Returns a message for the caller to show; an empty string means an existing window was
        /// found and focused.
        /// </summary>
        public string OpenTimeless() {
            if (engine.Applying || !engine.ConnectionAllowsFeatures) return "請先連接 POE，再開啟永恆珠寶工具";
            try {
                // A live child is never relaunched; if its window is not up yet the caller is told
                // to wait.
                if (Alive(timeless, timelessStarted)) { var hwnd = FindWindow(timeless, TimelessTitle); if (hwnd == IntPtr.Zero) return "永恆珠寶視窗正在啟動，請稍候"; Bring(hwnd); return ""; }
                var exe = Path.Combine(engine.BaseDir, "TimelessWindow.exe");
                if (!File.Exists(exe)) throw new InvalidOperationException("永恆珠寶元件不完整，請重新開啟新版 EXE");
                // The child is given this process's PID through --parent.
                timeless = RuntimeLicense.StartWorker(new ProcessStartInfo(exe, "--parent " + Process.GetCurrentProcess().Id) { UseShellExecute = false, WorkingDirectory = engine.BaseDir }, null, null);
                // A null process leaves the start ticks at 0, and Alive then reports false.
                timelessStarted = timeless != null ? Win32.ProcessStartTicks(unchecked((uint)timeless.Id)) : 0;
                return "已開啟程式內的永恆珠寶工具（繁體中文）";
            } catch (Exception e) { return "無法開啟永恆珠寶工具：" + e.Message; }
        }
        /// <summary>
        /// Only hides the window with SW_HIDE; the process keeps running and OpenTimeless can show
        /// it again.
        /// </summary>
        public void HideTimeless() { if (!Alive(timeless, timelessStarted)) return; var hwnd = FindWindow(timeless, TimelessTitle); if (hwnd != IntPtr.Zero) Win32.ShowWindow(hwnd, 0); }
        /// <summary>
        /// Pure formatter for the INI text. Example: connected with a known area "1_1_town" gives
        /// Status=ready with that AreaId, the given IsHideout and UpdatedUtcTicks=updated;
        /// connected with an unknown area gives Status=unavailable, empty AreaId, IsHideout=0 and
        /// UpdatedUtcTicks=nowTicks; not connected gives Status=disconnected with ProcessId=0 and
        /// ProcessStartUtcTicks=0.
        /// </summary>
        public static string BuildState(AreaDecision area, bool connected, uint pid, long started, int parentPid, string session, long sequence, long nowTicks, string isHideout, long updated) {
            var status = connected ? "unavailable" : "disconnected"; var areaId = ""; var isHideoutValue = "0"; var publishedTicks = nowTicks;
            // The pattern allows only 1 to 128 letters, digits and _ . / -, so an area id can
            // never carry a line break or '=' into the INI text.
            if (connected && area != null && area.Known && Regex.IsMatch(area.Area, @"^[A-Za-z0-9_./-]{1,128}$")) { status = "ready"; areaId = area.Area; isHideoutValue = isHideout; publishedTicks = updated; }
            return "[State]\r\nProtocol=1\r\nSession=" + session + "\r\nParentProcessId=" + parentPid + "\r\nSequence=" + sequence + "\r\nUpdatedUtcTicks=" + publishedTicks + "\r\nStatus=" + status + "\r\nProcessId=" + unchecked((uint)(connected ? unchecked((int)pid) : 0)) + "\r\nProcessStartUtcTicks=" + (connected ? started : 0) + "\r\nAreaId=" + areaId + "\r\nIsHideout=" + isHideoutValue + "\r\n";
        }
        /// <summary>
        /// Passing true forces a disconnected record whatever the engine state is.
        /// </summary>
        void WriteState(bool disconnected = false) {
            // No target when forced disconnected or when the connection no longer allows features.
            if (statePath == "") return; var target = disconnected || !engine.ConnectionAllowsFeatures ? null : engine.Selected;
            uint pid = unchecked((uint)(target != null ? unchecked((int)target.Pid) : 0)); long started = target != null ? target.Started : 0;
            AreaDecision area = null; var hideout = "0"; long updated = 0;
            // IsHideout is copied as read; UpdatedUtcTicks falls back to 0 when it is missing or
            // does not parse.
            if (target != null) { var snap = engine.Reader.Snapshot(target); if (snap.Read) { area = ReadonlyReader.ValidateArea(snap.Values, pid, started, Win32.UtcTicksNow()); string value; hideout = snap.Values.TryGetValue("IsHideout", out value) ? value : "0"; string update; long.TryParse(snap.Values.TryGetValue("UpdatedUtcTicks", out update) ? update : "0", out updated); } }
            // Checked again after the snapshot: if the selection changed meanwhile, the record is
            // written as disconnected.
            var current = target != null && engine.ConnectionAllowsFeatures && ReferenceEquals(engine.Selected, target);
            // Incremented before writing, so a failed write still consumes a number.
            sequence++;
            var data = BuildState(area, current, pid, started, Process.GetCurrentProcess().Id, session, sequence, Win32.UtcTicksNow(), hideout, updated);
            var next = statePath + ".tmp";
            // The full text goes to a .tmp file first and is then moved over statePath, so the
            // path never holds a half-written file, although it is briefly absent between delete
            // and move. Write errors are swallowed so the timer keeps running.
            try { File.WriteAllText(next, data, new UTF8Encoding(false)); if (File.Exists(statePath)) File.Delete(statePath); File.Move(next, statePath); }
            catch { try { File.Delete(next); } catch { } }
        }
        public string OpenLeveling(LevelingView view = LevelingView.Route) {
            if (engine.Applying || !engine.ConnectionAllowsFeatures) return "請先連接 POE，再開啟拓荒助手";
            try {
                // With a live overlay, state is republished and the timer restarted; a message
                // 0x8043 carries wParam 2 for the Pob view and 0 otherwise before the window is
                // raised.
                if (Alive(leveling, levelingStarted)) { WriteState(); publish.Start(); var hwnd = FindWindow(leveling, LevelingTitle); if (hwnd == IntPtr.Zero) return "拓荒助手正在啟動，請稍候"; Win32.PostMessage(hwnd, 0x8043u, new IntPtr(view == LevelingView.Pob ? 2 : 0), IntPtr.Zero); Bring(hwnd); return ""; }
                var exe = Path.Combine(engine.BaseDir, "LevelingOverlay.exe");
                if (!File.Exists(exe)) throw new InvalidOperationException("拓荒元件不完整，請重新開啟新版 EXE");
                // Cleared first so a failed launch leaves no earlier process tracked.
                leveling = null; levelingStarted = 0;
                // Each launch gets a new session id and its own temp directory.
                session = Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
                var directory = Path.Combine(Path.GetTempPath(), "ELVIVIA-Leveling-" + session); Directory.CreateDirectory(directory);
                // sequence resets to 0 and the first file (sequence 1) is written before the child
                // starts, so the file exists when the child looks for it.
                statePath = Path.Combine(directory, "state.ini"); sequence = 0; WriteState();
                var viewArg = view == LevelingView.Pob ? " --pob" : "";
                // The state path and session are quoted on the command line; " --pob" is appended
                // only for the Pob view.
                leveling = RuntimeLicense.StartWorker(new ProcessStartInfo(exe, "--parent " + Process.GetCurrentProcess().Id + " --state \"" + statePath + "\" --session \"" + session + "\"" + viewArg) { UseShellExecute = false, WorkingDirectory = engine.BaseDir }, null, null);
                levelingStarted = leveling != null ? Win32.ProcessStartTicks(unchecked((uint)leveling.Id)) : 0;
                publish.Start();
                return view == LevelingView.Pob ? "已開啟 PoB 匯入" : "已開啟拓荒助手";
            }
            catch (Exception e) { publish.Stop(); return "無法開啟拓荒助手：" + e.Message; }
        }
        /// <summary>
        /// Stops publishing, writes one last disconnected record so the overlay can see it, then
        /// hides the window without ending the process.
        /// </summary>
        public void StopLeveling() { publish.Stop(); WriteState(true); if (!Alive(leveling, levelingStarted)) return; var hwnd = FindWindow(leveling, LevelingTitle); if (hwnd != IntPtr.Zero) Win32.ShowWindow(hwnd, 0); }
    }

    public sealed class TradeCapture {
        /// <summary>
        /// generation is bumped on every start, stop and fresh C press; a Request is valid only
        /// while its Id still equals it.
        /// </summary>
        public bool Enabled; readonly Engine engine; int generation;
        /// <summary>
        /// cDown marks C as held so auto-repeat downs are ignored; ctrlLeft and ctrlRight follow
        /// hook events, and hooked keeps the hook subscribed at most once.
        /// </summary>
        bool cDown; bool ctrlLeft; bool ctrlRight; bool busy; bool hooked;
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// fault is set by the key handler and, on the next tick, reported and turned into a Stop.
        /// </summary>
        string fault = ""; public string LastReason = "";
        Request pending;
        /// <summary>
        /// requestGeneration counts requests written to the current requestPath and resets when a
        /// new worker directory is made.
        /// </summary>
        Process worker; long workerStarted; string requestPath = ""; int requestGeneration;
        [DllImport("user32.dll")] static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll", SetLastError = true)] static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")] static extern bool CloseClipboard();
        [DllImport("user32.dll")] static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("kernel32.dll")] static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool GlobalUnlock(IntPtr h);
        /// <summary>
        /// A request moves from "copy" (waiting for new clipboard text) to "release" (text stored,
        /// waiting for keys up) before it is submitted.
        /// </summary>
        sealed class Request {
            public int Id; public IntPtr Hwnd; public uint Pid; public long Started; public uint Baseline;
            public long StartedAt; public long CopyDeadline; public long ReleaseDeadline;
            public string Phase = "copy"; public string Raw = ""; public string CopyReason = "";
            public uint Sequence; public IntPtr Owner; public uint OwnerPid;
        }
        public bool Running { get; private set; }
        /// <summary>
        /// Masks TickCount to 0..int.MaxValue; deadlines are computed in long, so adding 1500 or
        /// 5000 cannot overflow.
        /// </summary>
        static long Now { get { unchecked { return Environment.TickCount & int.MaxValue; } } }
        /// <summary>
        /// The high bit of GetAsyncKeyState means the key is down right now.
        /// </summary>
        static bool KeyDown(int vk) { return (Win32.GetAsyncKeyState(vk) & 0x8000) != 0; }
        /// <summary>
        /// Enabled is read from settings with "1" as the default.
        /// </summary>
        public TradeCapture(Engine engine) { this.engine = engine; Enabled = engine.Settings.Read("物品查價", "Enabled", "1") == "1"; timer.Tick += (_, __) => Dispatch(); }
        public void Start() {
            // When any precondition fails, Start becomes a Stop.
            if (!Enabled || engine.Preview || !engine.ConnectionAllowsFeatures || engine.Hook == null) { Stop(); return; }
            // Seeds cDown from the real C state so a C already held at start is not taken as a new
            // press.
            if (Running) return; generation++; pending = null; fault = ""; ctrlLeft = ctrlRight = false; cDown = KeyDown(0x43);
            // The handler is never removed; OnKey checks Running instead, so Stop leaves it
            // subscribed but inert.
            if (!hooked) { hooked = true; engine.Hook.RawKey += OnKey; }
            Running = true; timer.Start();
        }
        /// <summary>
        /// Bumping generation voids any request still in flight.
        /// </summary>
        public void Stop() { timer.Stop(); Running = false; generation++; pending = null; }
        void OnKey(int vk, bool down, bool up, bool injected, bool extended) {
            try {
            if (!Running || injected) return;
            // 0xA2 is left Ctrl, 0xA3 right Ctrl, and generic 0x11 counts as right when the
            // extended flag is set.
            if (vk == 0xA2 || vk == 0xA3 || vk == 0x11) { var right = vk == 0xA3 || (vk == 0x11 && extended); if (down || up) { if (right) ctrlRight = down; else ctrlLeft = down; } return; }
            if (vk != 0x43) return;
            if (up) { cDown = false; return; }
            // Ignores repeats while C is held, so only the first down of a press starts a request.
            if (!down || cDown) return;
            var target = engine.Selected;
            var shortcut = Enabled && !engine.Preview && !engine.Applying && target != null && Win32.GetForegroundWindow() == target.Hwnd;
            // The clipboard sequence at the moment of Ctrl+C becomes the baseline; later reads
            // need a different number, so only a copy made after the press is accepted.
            var baseline = shortcut && (ctrlLeft || ctrlRight) ? Win32.GetClipboardSequenceNumber() : 0u;
            // Alt, Shift or either Windows key make it another shortcut, so no request starts.
            var modified = KeyDown(0x12) || KeyDown(0x10) || KeyDown(0x5B) || KeyDown(0x5C);
            // Every fresh C press drops the pending request, even when no new one follows.
            cDown = true; generation++; pending = null;
            // A baseline of 0 means no sequence was taken, so nothing is started.
            if (!shortcut || (!ctrlLeft && !ctrlRight) || modified || target == null || target.Pid == 0 || target.Started == 0 || baseline == 0) return;
            var now = Now;
            // The request takes the new generation as its Id and has 1500 ms to see the copy.
            pending = new Request { Id = generation, Hwnd = target.Hwnd, Pid = target.Pid, Started = target.Started,
                Baseline = baseline, StartedAt = now, CopyDeadline = now + 1500 };
            LastReason = "等待遊戲原生物品複製";
            } catch { pending = null; fault = "Ctrl+C 觀察中斷，請重新開啟查價功能"; }
        }
        (bool foreground, bool enabled, bool under) Context() {
            // First flag: game selected and usable; second: game is foreground; third: cursor over
            // its client area.
            var target = engine.Selected;
            if (!Enabled || engine.Preview || engine.Applying || target == null || !Game.IsValid(target)) return (false, false, false);
            if (Win32.GetForegroundWindow() != target.Hwnd) return (true, false, false);
            Win32.RECT client; Win32.GetClientRect(target.Hwnd, out client); Win32.POINT origin = new Win32.POINT();
            Win32.ClientToScreen(target.Hwnd, ref origin); Win32.POINT cursor; Win32.GetCursorPos(out cursor);
            // GetAncestor with GA_ROOT accepts a point over a child window of the game.
            var hit = Win32.WindowFromPoint(cursor); var tree = hit != IntPtr.Zero ? Win32.GetAncestor(hit, 2) : IntPtr.Zero;
            // The client rectangle is moved to screen coordinates through its origin before the
            // cursor is tested.
            var inside = cursor.X >= origin.X && cursor.Y >= origin.Y && cursor.X < origin.X + client.Right && cursor.Y < origin.Y + client.Bottom && (hit == target.Hwnd || tree == target.Hwnd);
            return (true, true, inside);
        }
        /// <summary>
        /// Example: StartedAt 1000 and CopyDeadline 2500; in the copy phase a check at 2600 fails
        /// and the request is dropped as expired.
        /// </summary>
        bool Matches(Request r, bool releasePhase) {
            var target = engine.Selected;
            var now = Now; var deadline = releasePhase ? r.ReleaseDeadline : r.CopyDeadline;
            var context = Context();
            return context.foreground && target != null && r.Hwnd == target.Hwnd &&
                r.Pid == target.Pid && r.Started == target.Started && context.enabled && context.under &&
                now >= r.StartedAt && !(now > deadline);
        }
        bool IsCurrent(Request r) { return Running && ReferenceEquals(pending, r); }
        /// <summary>
        /// Returns the clipboard owner window and its process id, or zero for both when there is no
        /// owner.
        /// </summary>
        static (IntPtr hwnd, uint pid) Owner() { var hwnd = Win32.GetClipboardOwner(); uint pid = 0; if (hwnd != IntPtr.Zero) Win32.GetWindowThreadProcessId(hwnd, out pid); return (hwnd, pid); }
        /// <summary>
        /// Accepts text owned by a window of the game process, or ownerless text with pid 0; an
        /// expected pid of 0 always fails.
        /// </summary>
        static bool OwnerAllowed(IntPtr hwnd, uint owner, uint expected) { return expected != 0 && ((hwnd != IntPtr.Zero && owner == expected) || (hwnd == IntPtr.Zero && owner == 0)); }
        /// <summary>
        /// Needs both the hook flags and the live key state to show C and every Ctrl key up.
        /// </summary>
        bool KeysReleased() { return !cDown && !ctrlLeft && !ctrlRight && !KeyDown(0x43) && !KeyDown(0x11) && !KeyDown(0xA2) && !KeyDown(0xA3); }
        /// <summary>
        /// Retry defaults to true, so a plain failed read lets Dispatch poll again next tick.
        /// </summary>
        sealed class Read { public bool Ok; public bool OwnerlessValidated; public uint Sequence; public IntPtr Owner; public uint OwnerPid; public bool Retry = true; public string Text = ""; public string Reason = "等待本次物品複製"; }
        Read ReadClipboard(Request r) {
            var result = new Read();
            if (!IsCurrent(r)) return result;
            if (!Matches(r, r.Phase == "release")) { result.Retry = false; result.Reason = "查價已取消：遊戲焦點或連接已變更"; return result; }
            var before = Win32.GetClipboardSequenceNumber();
            var beforeOwner = Owner();
            // An unchanged sequence means the game has not copied yet; keep waiting.
            if (before == 0 || before == r.Baseline) return result;
            // The reason is stored in CopyReason so a later timeout reports it, but polling
            // continues.
            if (!OwnerAllowed(beforeOwner.hwnd, beforeOwner.pid, r.Pid)) { result.Reason = "查價未讀取：剪貼簿被其他程序接管（PID " + beforeOwner.pid + "），請再按 Ctrl+C"; r.CopyReason = result.Reason; return result; }
            // Format 13 is CF_UNICODETEXT; if the clipboard is busy the read is retried next tick.
            if (!IsClipboardFormatAvailable(13) || !OpenClipboard(IntPtr.Zero)) return result;
            var locked = IntPtr.Zero;
            try {
                var owner = Owner();
                // Re-checked after opening so the read matches the change seen above.
                if (Win32.GetClipboardSequenceNumber() != before || owner.hwnd != beforeOwner.hwnd || owner.pid != beforeOwner.pid) return result;
                var handle = GetClipboardData(13);
                var bytes = handle != IntPtr.Zero ? GlobalSize(handle).ToUInt64() : 0UL;
                // Allows an even byte count from 2 to 65536, which is at most 32768 UTF-16 units.
                if (bytes < 2 || bytes > 65536 || bytes % 2 != 0) { result.Retry = false; result.Reason = "查價未讀取：物品文字大小或格式不符"; return result; }
                var pointer = GlobalLock(handle);
                if (pointer == IntPtr.Zero) return result;
                locked = handle;
                // Scans for the terminating null; length equal to max means no terminator was
                // found within the block.
                var max = unchecked((int)(bytes / 2)); var length = 0;
                while (length < max && Marshal.ReadInt16(pointer, length * 2) != 0) length++;
                if (length == 0 || length == max) { result.Retry = false; result.Reason = "查價未讀取：物品文字為空或未完整結束"; return result; }
                var text = Marshal.PtrToStringUni(pointer, length);
                var afterOwner = Owner();
                if (Win32.GetClipboardSequenceNumber() != before || afterOwner.hwnd != beforeOwner.hwnd || afterOwner.pid != beforeOwner.pid) return result;
                result = new Read { Ok = true, Text = text, Sequence = before, Owner = beforeOwner.hwnd, OwnerPid = beforeOwner.pid, Reason = "", Retry = false };
            } finally { if (locked != IntPtr.Zero) GlobalUnlock(locked); CloseClipboard(); }
            // Ownerless text is accepted only if it parses as item text.
            if (beforeOwner.hwnd == IntPtr.Zero) { try { TradeQuery.Parse(result.Text); } catch { return new Read { Retry = false, Reason = "查價未讀取：本次複製不是完整的 POE 物品文字" }; } result.OwnerlessValidated = true; }
            var afterRead = Owner();
            // A final check after closing the clipboard drops the read if anything changed during
            // it.
            if (!IsCurrent(r) || Win32.GetClipboardSequenceNumber() != before || afterRead.hwnd != beforeOwner.hwnd || afterRead.pid != beforeOwner.pid || !Matches(r, r.Phase == "release")) return new Read { Retry = false, Reason = "複製期間狀態已改變，請再按 Ctrl+C" };
            return result;
        }
        /// <summary>
        /// Stores a good read and enters the release phase; the 5000 ms release deadline is set
        /// only on the first copy-to-release move, so later re-reads keep it.
        /// </summary>
        bool StoreText(Request r, Read result) {
            if (!ReferenceEquals(pending, r) || !Running || !result.Ok) return false;
            var now = Now; var deadline = r.Phase == "release" ? r.ReleaseDeadline : r.CopyDeadline;
            // The sequence, owner, time and text rules are checked again here; text is capped at
            // 32767 characters.
            if (now < r.StartedAt || now > deadline || result.Sequence == 0 || result.Sequence == r.Baseline || !OwnerAllowed(result.Owner, result.OwnerPid, r.Pid) ||
                (result.Owner == IntPtr.Zero && !result.OwnerlessValidated) ||
                result.Text == "" || result.Text.Length > 32767) return false;
            if (r.Phase == "copy") r.ReleaseDeadline = now + 5000;
            r.Phase = "release"; r.Raw = result.Text; r.Sequence = result.Sequence; r.Owner = result.Owner; r.OwnerPid = result.OwnerPid; r.CopyReason = "";
            return true;
        }
        void Cancel(Request r, string reason) { if (!IsCurrent(r)) return; pending = null; LastReason = reason; if (reason != "") engine.Say(reason); }
        /// <summary>
        /// Runs every 50 ms; busy keeps a tick from running while an earlier one is still inside.
        /// </summary>
        void Dispatch() {
            if (!Running || busy) return;
            if (fault != "") { var message = fault; Stop(); engine.Say(message); return; }
            var r = pending; if (r == null) return;
            busy = true;
            try {
                if (!Matches(r, r.Phase == "release")) {
                    var expired = Now > (r.Phase == "release" ? r.ReleaseDeadline : r.CopyDeadline);
                    // An expired request reports the stored copy reason if there is one, otherwise
                    // a generic timeout.
                    Cancel(r, expired ? (r.CopyReason != "" ? r.CopyReason : "查價逾時，請懸停物品後重新按 Ctrl+C 並放開按鍵") : "查價已取消：遊戲焦點或連接已變更"); return;
                }
                var owner = Owner();
                // The clipboard is read in the copy phase, and again in release whenever its
                // sequence or owner moved away from what was stored.
                if (r.Phase == "copy" || Win32.GetClipboardSequenceNumber() != r.Sequence || owner.hwnd != r.Owner || owner.pid != r.OwnerPid) {
                    var read = ReadClipboard(r);
                    if (!IsCurrent(r)) return;
                    if (!read.Ok) { if (!read.Retry) Cancel(r, read.Reason); return; }
                    if (!StoreText(r, read)) { Cancel(r, "查價逾時或複製已更新，請再按 Ctrl+C"); return; }
                }
                // Nothing is submitted while C or a Ctrl key is still down.
                if (!KeysReleased()) return;
                owner = Owner(); var sequence = Win32.GetClipboardSequenceNumber();
                if (!Matches(r, true) || sequence != r.Sequence || owner.hwnd != r.Owner || owner.pid != r.OwnerPid || !IsCurrent(r) || generation != r.Id) return;
                // pending is cleared before Submit so one request can be submitted at most once.
                pending = null; if (generation != r.Id || !Running) return;
                var submitted = Submit(r.Raw, r.Id);
                if (Running && generation == r.Id) LastReason = submitted ? "本次物品已交給查價" : "本次複製未提交查價";
            } catch (Exception e) {
                var message = "查價複製讀取失敗：" + e.Message;
                if (IsCurrent(r)) Cancel(r, message); else if (Running && generation == r.Id) engine.Say(message);
            }
            finally { busy = false; }
        }
        /// <summary>
        /// requestId 0, used by direct Submit calls, skips the capture-state checks.
        /// </summary>
        bool PublishAllowed(int requestId) { return requestId == 0 || (Enabled && !engine.Preview && !engine.Applying && Running && generation == requestId && engine.CanUseGame(engine.PoeHwnd)); }
        public bool Submit(string raw, int requestId = 0) {
            if (!Enabled || engine.Preview || engine.Applying) return false;
            try {
                var target = engine.PoeHwnd; if (!engine.CanUseGame(target)) return false;
                var item = TradeQuery.Parse(raw);
                // Game and generation are checked again after parsing.
                if (!Enabled || !engine.CanUseGame(target) || (requestId != 0 && (!Running || generation != requestId))) return false;
                if (!Publish(item.Url, requestId, item.AffixMetadataJson)) return false;
                var label = item.Name + (item.Type != "" && item.Type != item.Name ? "（" + item.Type + "）" : "");
                engine.Say("已開啟物品查價：" + label + "；預設最新一般賽季");
                return true;
            } catch (Exception e) { engine.Say("未開啟查價：" + e.Message); return false; }
        }
        bool WorkerAlive() { try { return worker != null && !worker.HasExited && Win32.ProcessStartTicks(unchecked((uint)worker.Id)) == workerStarted; } catch { return false; } }
        bool Publish(string url, int requestId, string metadata) {
            TradeQuery.RequestPayload(url, 1, metadata);
            if (!PublishAllowed(requestId)) return false;
            var worker = Path.Combine(engine.BaseDir, "TradeWindow15.exe");
            if (!File.Exists(worker)) throw new InvalidOperationException("查價元件不完整，請關閉工具後重新開啟 CSOOO專業輔助.exe");
            var alive = WorkerAlive();
            if (!alive) {
                // A dead worker gets a new directory named from this PID and the current tick, and
                // the request count restarts.
                var directory = Path.Combine(Path.GetTempPath(), "POE-Trade-" + Process.GetCurrentProcess().Id + "-" + Now);
                Directory.CreateDirectory(directory);
                requestPath = Path.Combine(directory, "request.txt"); requestGeneration = 0;
            }
            requestGeneration++;
            var payload = TradeQuery.RequestPayload(url, requestGeneration, metadata);
            var next = requestPath + ".tmp";
            try {
                // The request file is written with a UTF-8 BOM, unlike the state file.
                File.WriteAllText(next, payload, new UTF8Encoding(true));
                if (!PublishAllowed(requestId)) { File.Delete(next); return false; }
                if (File.Exists(requestPath)) File.Delete(requestPath);
                File.Move(next, requestPath);
            } catch { try { File.Delete(next); } catch { } throw; }
            // A running worker picks up the new file; only a new launch receives the URL on its
            // command line.
            if (alive) return true;
            if (!PublishAllowed(requestId)) return false;
            this.worker = RuntimeLicense.StartWorker(new ProcessStartInfo(worker, "--url \"" + url + "\" --parent " + Process.GetCurrentProcess().Id + " --request \"" + requestPath + "\"") { UseShellExecute = false, WorkingDirectory = engine.BaseDir }, null, null);
            workerStarted = this.worker != null ? Win32.ProcessStartTicks(unchecked((uint)this.worker.Id)) : 0;
            return true;
        }
        /// <summary>
        /// Saves the setting, stops capture, then starts again only when enabled.
        /// </summary>
        public void SaveEnabled(bool want) { engine.Settings.WriteBatch(new[] { ("物品查價", "Enabled", want ? "1" : "0") }, "trade"); Stop(); Enabled = want; if (want) Start(); }
    }
}
