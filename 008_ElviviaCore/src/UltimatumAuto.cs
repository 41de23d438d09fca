using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Snap = Elvivia.Core.UltimatumTrade.Snap;

namespace Elvivia.Core
{
    /// <summary>
    /// Automatic ultimatum: while running, reads the encounter panel through UltimatumReader.exe,
    /// picks the best offered modifier by the saved order (Ultimatum.ResolveChoice and Choose), and
    /// clicks it and the accept button in the selected game window.
    /// </summary>
    public sealed class UltimatumAuto
    {
        private readonly Engine engine;
        private Process worker;
        private string dir = "", session = "";
        private int number;
        private string lastChoice = "";
        public bool Running { get; private set; }
        /// <summary>
        /// True while a click sequence is under way; other sends wait for it.
        /// </summary>
        public bool Acting { get; private set; }
        public string State { get; private set; } = "待命";
        /// <summary>
        /// The engine's game checks, asked for this action, and the click at a client point of the
        /// game window; a test hands in its own, as no game runs there.
        /// </summary>
        internal Func<IntPtr, bool, bool> CanUseGame;
        internal Func<IntPtr, double, double, Task> ClickAt;

        public UltimatumAuto(Engine engine) { this.engine = engine; CanUseGame = engine.CanUseGame; ClickAt = SendClick; }

        /// <summary>
        /// Starts the persistent reader for the connected game in its own work folder.
        /// </summary>
        public void ReaderStart()
        {
            ReaderStop();
            var target = engine.Selected;
            if (!engine.ConnectionAllowsFeatures || target == null) return;
            string helper = Path.Combine(engine.BaseDir, "UltimatumReader.exe");
            if (!File.Exists(helper)) return;
            session = Process.GetCurrentProcess().Id + "_" + (Environment.TickCount & int.MaxValue) + "_" + new Random().Next(10000, 99999);
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Ultimatum", "auto", session);
            Directory.CreateDirectory(dir);
            number = 0;
            var self = Process.GetCurrentProcess();
            worker = RuntimeLicense.StartWorker(new ProcessStartInfo(helper, "--pid " + target.Pid + " --started " + target.Started + " --serve \"" + dir +
                "\" --session " + session + " --parent " + self.Id + " --parentstarted " + Win32.ProcessStartTicks((uint)self.Id)) { UseShellExecute = false, CreateNoWindow = true }, Path.Combine(dir, "stop.flag"), null);
        }

        public void ReaderStop()
        {
            if (dir != "") try { File.WriteAllText(Path.Combine(dir, "stop.flag"), "stop"); } catch { }
            try { worker?.Dispose(); } catch { }
            worker = null;
        }

        public async Task Toggle()
        {
            if (Running) { Stop("自動通牒已停止。", "待命"); return; }
            if (!engine.ConnectionAllowsFeatures) { engine.Say("請先連接 POE，再開啟自動通牒"); return; }
            if (engine.UltimatumTradeBusy) { engine.Say("五換一執行中，請先停止。"); return; }
            if (worker == null || worker.HasExited) ReaderStart();
            Running = true; lastChoice = ""; State = "監看中";
            engine.Say("自動通牒已開啟；遇到通牒時會依詞綴順序選擇。Esc 或再按一次快捷鍵停止。");
            try
            {
                while (Running)
                {
                    if (!engine.ConnectionAllowsFeatures) { Stop("遊戲連接已中斷，自動通牒已停止。", "待命"); break; }
                    if (engine.Hook != null && engine.Hook.IsDown(27)) { Stop("使用者按 Esc，自動通牒已停止。", "待命"); break; }
                    var snap = await ReadSnapshot();
                    if (snap != null && Game.IsForeground(engine.Selected.Hwnd)) await Act(snap, Ultimatum.SavedOrder(engine.Settings));
                    await Task.Delay(250);
                }
            }
            catch (Exception ex)
            {
                Log.Error("自動通牒", ex.Message, ex.ToString());
                Stop("自動通牒已停止：" + ex.Message, "錯誤");
            }
            finally { Acting = false; }
        }

        public void Stop(string message, string state)
        {
            Running = false; State = state;
            engine.Say(message);
        }

        public void Shutdown() { Running = false; ReaderStop(); }

        /// <summary>
        /// The offered modifiers of an open encounter, in slot order.
        /// </summary>
        internal static List<Ultimatum.Choice> Choices(Snap snap)
        {
            var choices = new List<Ultimatum.Choice>();
            if (UltimatumTrade.Text(snap, "Encounter", "Open") != "1") return choices;
            int count = (int)UltimatumTrade.Number(snap, "Encounter", "Count", 0, 8);
            for (int i = 1; i <= count; i++)
            {
                string section = "Choice" + i;
                string Text(string key) => UltimatumTrade.Text(snap, section, key);
                choices.Add(Ultimatum.ResolveChoice(i, Text("Id"), Text("RowId"), Text("Name"), Text("Desc"), Text("Gray") == "1"));
            }
            return choices;
        }

        internal async Task Act(Snap snap, List<string> order)
        {
            var choices = Choices(snap);
            if (choices.Count == 0) { lastChoice = ""; return; }
            var best = Ultimatum.Choose(choices, order);
            string key = string.Join("|", choices.Select(c => c.Id + ":" + c.Gray));
            // Each offer is answered once; a new set of choices is a new round.
            if (best == null || key == lastChoice) return;
            lastChoice = key;
            Acting = true;
            try
            {
                await Click(snap, "Choice" + best.Index);
                await Task.Delay(150);
                if (UltimatumTrade.Text(snap, "Encounter", "W") != "") await Click(snap, "Encounter");
                State = "已選擇：" + best.Label;
                engine.Say("自動通牒：已選擇「" + best.Label + "」。");
            }
            finally { Acting = false; }
        }

        /// <summary>
        /// Clicks the centre of a section's client rectangle inside the selected window.
        /// </summary>
        private async Task Click(Snap snap, string section)
        {
            var hwnd = engine.PoeHwnd;
            if (!CanUseGame(hwnd, true)) throw new InvalidOperationException("遊戲焦點或連接已改變。");
            double x = UltimatumTrade.Number(snap, section, "X", 0, 20000), y = UltimatumTrade.Number(snap, section, "Y", 0, 20000),
                w = UltimatumTrade.Number(snap, section, "W", 1, 2000), h = UltimatumTrade.Number(snap, section, "H", 1, 2000);
            await ClickAt(hwnd, x + w / 2, y + h / 2);
        }

        /// <summary>
        /// Moves the cursor to a client point of the window and clicks once, behind the licence.
        /// </summary>
        private static async Task SendClick(IntPtr hwnd, double x, double y)
        {
            var origin = new Win32.POINT();
            Win32.ClientToScreen(hwnd, ref origin);
            Win32.SetCursorPos((int)Math.Round(origin.X + x), (int)Math.Round(origin.Y + y));
            await Task.Delay(40);
            RuntimeLicense.Require();
            if (!Keys.MouseEvent(MouseButton.Left, true)) return;
            try { await Task.Delay(40); } finally { Keys.MouseEvent(MouseButton.Left, false); }
        }

        /// <summary>
        /// Asks the reader for the next numbered snapshot; null when it is not ready in time.
        /// </summary>
        private async Task<Snap> ReadSnapshot()
        {
            if (worker == null || worker.HasExited) return null;
            // The reader answers request numbers up to 10000 (Server.ParseSequence); a new session
            // numbers from 1 again.
            if (number >= 10000) ReaderStart();
            if (worker == null) return null;
            number++;
            string path = Path.Combine(dir, number + ".ini"), request = Path.Combine(dir, "request.txt"), pending = request + ".new";
            File.WriteAllText(pending, number.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
            if (File.Exists(request)) File.Delete(request);
            File.Move(pending, request);
            for (int wait = 0; wait < 100 && !File.Exists(path); wait++) await Task.Delay(20);
            if (!File.Exists(path)) return null;
            await Task.Delay(10);
            try
            {
                var snap = UltimatumTrade.ParseIni(File.ReadAllText(path));
                return UltimatumTrade.Text(snap, "State", "Session") == session + "_" + number && UltimatumTrade.Text(snap, "State", "Status") == "ready" ? snap : null;
            }
            finally { try { File.Delete(path); } catch { } }
        }
    }
}
