using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using JalbeLio.LocalRuntime;

namespace Elvivia.Craft
{
    static class Program
    {
        internal static void LogError(string message, string detail = "") { LogWrite("錯誤", message, detail); }
        internal static void LogInfo(string message, string detail = "") { LogWrite("資訊", message, detail); }

        static string LogMode = "";

        static void LogWrite(string level, string message, string detail)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "logs");
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, "elvivia-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
                // Once today's log passes 10 MiB, the rest of the day's messages are dropped.
                if (File.Exists(path) && new FileInfo(path).Length > 10L * 1024L * 1024L) return;
                // Line breaks are flattened so each message stays on one log line. The detail goes
                // on indented lines below it.
                StringBuilder sb = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] [製作模組" + LogMode + "] " + message.Replace("\r", " ").Replace("\n", " ") + "\n");
                if (detail.Trim().Length > 0) sb.Append("    ").Append(detail.Trim().Replace("\r", "").Replace("\n", "\n    ")).Append('\n');
                // IOException is retried five times, 20 ms apart. A sixth failure reaches the
                // outer catch and the entry is lost.
                for (int retry = 0; ; retry++)
                {
                    try { File.AppendAllText(path, sb.ToString(), new UTF8Encoding(false)); break; }
                    catch (IOException) when (retry < 5) { System.Threading.Thread.Sleep(20); }
                }
            }
            catch { }
        }

        internal static int Run(string[] args)
        {
            Dictionary<string, string> opts = new Dictionary<string, string>(StringComparer.Ordinal);
            // Arguments are strictly key/value pairs. A dangling last argument is ignored, a
            // repeated key keeps its last value, and flags such as --selftest still need a value
            // after them.
            for (int i = 0; i + 1 < args.Length; i += 2) opts[args[i]] = args[i + 1];
            string statusPath;
            // Without an absolute status path there is nowhere to report to, so this exits with 2
            // before any status or log is written.
            if (!opts.TryGetValue("--out", out statusPath) || !Path.IsPathRooted(statusPath)) return 2;
            string statsInput;
            if (opts.TryGetValue("--stats", out statsInput)) return Stats(statsInput, statusPath);
            if (opts.ContainsKey("--selftest")) return SelfTest(statusPath);
            Status status = new Status(statusPath) { Mirror = opts.ContainsKey("--plan") || opts.ContainsKey("--stashall") };
            LogMode = opts.ContainsKey("--list") ? "・讀取背包" : opts.ContainsKey("--diag") ? "・功能檢測" : opts.ContainsKey("--stashall") ? "・一鍵存倉" : opts.ContainsKey("--plan") ? "・洗裝" : "";
            try
            {
                // Arguments are read in pairs, so a trailing "--currency-source" with no value
                // would otherwise be dropped silently and the default source used.
                if (args.Length % 2 != 0 && args[args.Length - 1] == "--currency-source") throw new InvalidDataException("缺少通貨來源。");
                CurrencySource source = CraftCurrencyStock.ParseSource(opts.TryGetValue("--currency-source", out string value) ? value : "stash");
                Native.SetThreadDpiAwarenessContext(new IntPtr(-4));
                int pid;
                long started;
                if (!opts.TryGetValue("--pid", out string pidValue) || !int.TryParse(pidValue, out pid)
                    || !opts.TryGetValue("--started", out string startedValue) || !long.TryParse(startedValue, out started))
                    throw new ArgumentException("缺少遊戲程序身分。");
                // Matching both the process id and the creation time keeps a reused process id
                // from attaching to a different game instance.
                ProcessCandidate candidate = LocalGameSession.ListCandidates().SingleOrDefault(
                    v => v.ProcessId == pid && v.CreatedAtUtc.UtcDateTime.Ticks == started)
                    ?? throw new InvalidOperationException("選定的 POE 已關閉或程序身分已變更。");
                using (LocalGameSession game = LocalGameSession.OpenSelected(candidate))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Craft");
                    string cache = Path.Combine(dir, "scan.txt");
                    // The trailing space keeps one id pair from matching a longer one that starts
                    // the same way. The cached address is reused only for this exact process
                    // instance.
                    string wanted = pid.ToString() + " " + started.ToString() + " ";
                    bool restored = false;
                    try
                    {
                        string text = File.Exists(cache) ? File.ReadAllText(cache).Trim() : "";
                        long g;
                        // A missing, stale or unparsable cache, or a rejected restore, falls
                        // through to a full rescan.
                        if (text.StartsWith(wanted, StringComparison.Ordinal) && long.TryParse(text.Substring(wanted.Length), out g))
                            restored = game.CraftRestoreGlobal(g);
                    }
                    catch (IOException) { }
                    LogInfo("已連上 POE PID " + pid + "（結構位置" + (restored ? "沿用快取" : "重新掃描") + "）");
                    if (!restored)
                    {
                        // The scan gets a 12-second cancellation token. A scan that finds no
                        // unique match aborts the run.
                        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                            if (game.ScanRecoveredPoe1TaiwanLayout(false, cts.Token).GameGlobalAddress == null) throw new InvalidOperationException("POE 結構特徵尚未唯一核實。");
                        // A cache that cannot be written only costs a rescan next time.
                        try { Directory.CreateDirectory(Path.GetDirectoryName(cache)); File.WriteAllText(cache, wanted + game.CraftGlobal); } catch (IOException) { }
                    }
                    ModTextCache mods = new ModTextCache(Path.Combine(dir, "mods.tsv"));
                    if (opts.ContainsKey("--list"))
                        return List(game, mods, status, source);
                    if (opts.ContainsKey("--diag"))
                        return Diag(game, status, source);
                    int parent = opts.TryGetValue("--parent", out string parentValue) && int.TryParse(parentValue, out int parsedParent) ? parsedParent : 0;
                    if (opts.TryGetValue("--stashall", out string max))
                    {
                        string stop; int m;
                        return new Runner(game, candidate.ProcessId, mods, status, new Plan(), opts.TryGetValue("--stop", out stop) ? stop : "", parent).StashAll(int.TryParse(max, out m) ? m : 0);
                    }
                    string planPath; string stopKind;
                    if (!opts.TryGetValue("--plan", out planPath) || !opts.TryGetValue("--stop", out stopKind))
                        throw new ArgumentException("缺少製作計畫。");
                    return new Runner(game, candidate.ProcessId, mods, status, Plan.Load(planPath), stopKind, parent).Run();
                }
            }
            catch (Exception ex)
            {
                // The status object is created before the try block, so failures still reach the
                // status file as State=error.
                LogError(ex.Message, "參數：" + string.Join(" ", args) + "\n" + ex.ToString());
                status.Set("State", "error"); status.Set("Message", ex.Message); status.Flush();
                return 1;
            }
        }

        static int Stats(string json, string output)
        {
            // Input is limited to 8 MiB and a nesting depth of 24. The root must be an object
            // whose "result" is an array.
            Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 24 }.DeserializeObject(File.ReadAllText(json, Encoding.UTF8)) as Dictionary<string, object>;
            object result;
            object[] sections;
            if (root == null || !root.TryGetValue("result", out result) || (sections = result as object[]) == null) return 1;
            List<string> lines = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Dictionary<string, object> section in sections.OfType<Dictionary<string, object>>())
            {
                object id;
                if (!section.TryGetValue("id", out id) || !string.Equals(id as string, "explicit", StringComparison.Ordinal)) continue;
                object entries;
                if (!section.TryGetValue("entries", out entries) || !(entries is object[] rows)) continue;
                foreach (Dictionary<string, object> entry in rows.OfType<Dictionary<string, object>>())
                {
                    if (entry.ContainsKey("option")) continue; // genuine option choices are not rollable mods
                    object raw;
                    if (!entry.TryGetValue("text", out raw)) { continue; }
                    // Multi-line stat text is joined with " / ", the same separator hybrid mod
                    // text uses in the self-test.
                    string text = (raw as string)?.Replace("\r", "").Replace("\n", " / ").Trim();
                    // Duplicates are dropped by ordinal comparison, and first-seen order is kept.
                    if (!string.IsNullOrEmpty(text) && seen.Add(text)) lines.Add(text);
                }
            }
            File.WriteAllLines(output, lines, new UTF8Encoding(false));
            // The output file is written even when it is empty, but an empty result returns 1.
            return lines.Count > 0 ? 0 : 1;
        }

        // Deterministic verification of the rule semantics.  No game
        // process is touched.
        static int SelfTest(string output)
        {
            List<string> fails = new List<string>();
            int n = 0;
            Action<bool, string> Expect = (ok, name) => { n++; if (!ok) fails.Add(name); };

            // (部分) local-modifier tag must not break numeric matching.
            Expect(SuffixMatches("S|增加 #% 攻擊速度 (部分)|||", "增加 12% 攻擊速度", 3), "local (部分) tag");
            Expect(SuffixMatches("S|+# 命中值 (部分)|10||", "增加 16% 物理傷害 / +17 命中值", 3), "hybrid line with min");
            Expect(!SuffixMatches("S|+# 命中值 (部分)|20||", "增加 16% 物理傷害 / +17 命中值", 3), "hybrid below min");
            Expect(SuffixMatches("S|+#% 全域暴擊加成|15||2", "+19% 全域暴擊加成", 2), "tier within limit");
            Expect(!SuffixMatches("S|+#% 全域暴擊加成|15||2", "+19% 全域暴擊加成", 5), "tier above limit");
            Expect(!SuffixMatches("S|+# 最大生命|||", "附加 30 至 56 火焰傷害", 3), "unrelated stat");
            Expect(SuffixMatches("S|附加 # 至 # 火焰傷害 (部分)|25||", "附加 30 至 56 火焰傷害", 3), "two numbers, first checked");
            Expect(SuffixMatches("S|1 個附加天賦為嗜血|||", "1 個附加天賦為嗜血", 3), "cluster notable keyword");
            Expect(!SuffixMatches("S|增加 #% 攻擊速度|||", "增加 12% 施放速度", 3), "different stat same shape");
            // A sixth field of "R" marks the rule as required.
            Expect(CraftRule.Parse("S|+# 最大生命||||R").Required && !CraftRule.Parse("S|+# 最大生命||||").Required, "required flag");

            // Advanced-Copy parser over a realistic clipboard.
            var blocks = AdvancedCopy.Parse("物品種類: 單手斧\n--------\n{ 後綴屬性 \"憤怒之\"（階層：5）— 傷害, 攻擊, 暴擊 }\n+19(15-19)% 全域暴擊加成\n--------\n{ 前綴屬性 \"侍從的\"（階層：8）}\n增加 16(15-19)% 物理傷害\n+17(16-20) 命中值\n");
            Expect(blocks.Count == 2 && blocks[0].Kind == "suffix" && blocks[0].Tier == 5 && blocks[0].Text == "+19% 全域暴擊加成", "parse suffix block");
            Expect(blocks.Count == 2 && blocks[1].Kind == "prefix" && blocks[1].Tier == 8 && blocks[1].Text == "增加 16% 物理傷害 / +17 命中值", "parse hybrid prefix");

            // Batch plan format + legacy v1 single-item plan.
            string path = Path.Combine(Path.GetTempPath(), "elvivia-plan-test.txt");
            File.WriteAllText(path, "Mode=map\nTargets=0,0;1,0;2,0\nMaxOrbs=10\nMinQuant=60\nBad1=S|怪物反射 #% 元素傷害|||\nBad2=S|你無法回復或補償生命|||\n", new UTF8Encoding(false));
            Plan bp = Plan.Load(path);
            Expect(bp.Mode == "map" && bp.Targets.Count == 3 && bp.Targets[2].X == 2 && bp.Targets[2].Y == 0 && bp.Bad.Count == 2 && bp.Rules.Count == 0 && bp.MinQuant == 60, "map batch plan");
            Expect(bp.Bad[0].Matches(new ModText("X", "prefix", 0, "x", "怪物反射 18% 元素傷害")) && !bp.Bad[0].Matches(new ModText("X", "prefix", 0, "x", "怪物反射 18% 物理傷害")), "map bad mod match");
            File.WriteAllText(path, "Mode=essence\nGridX=3\nGridY=1\nEssence=CurrencyEssenceGreed4\nRule1=S|+# 最大生命|||\n", new UTF8Encoding(false));
            Plan sp = Plan.Load(path);
            Expect(sp.Mode == "essence" && sp.Essence == "CurrencyEssenceGreed4" && sp.Targets.Count == 1 && sp.Targets[0].X == 3 && sp.Targets[0].Y == 1, "essence single plan");
            File.Delete(path);

            // The first line is "PASS" or "FAIL" with passed/total. Each failed check's name
            // follows on its own CRLF line.
            File.WriteAllText(output, (fails.Count == 0 ? "PASS " : "FAIL ") + (n - fails.Count) + "/" + n + "\r\n" + string.Join("\r\n", fails), new UTF8Encoding(false));
            return fails.Count == 0 ? 0 : 1;
        }

        // Read-only feature probe.  Every step degrades independently, so a
        // field that cannot be read is reported instead of aborting.
        static int Diag(LocalGameSession game, Status status, CurrencySource source)
        {
            int ok = 0, total = 0;
            status.Set("CurrencySource", CraftCurrencyStock.Value(source));

            List<CraftItem> items = null;
            // Each probe catches its own exceptions. A failure is recorded as "0|name|讀不到" plus a
            // key + "Error" entry, and the later probes still run.
            Action<string, string, Func<string>> probe = (key, name, fn) =>
            {
                string value;
                total++;
                try { value = fn(); }
                catch (Exception ex) { value = null; status.Set(key + "Error", ex.Message); }
                status.Set(key, (value != null ? "1|" : "0|") + name + "|" + (value ?? "讀不到"));
                if (value != null) ok++;
            };
            // This probe fills items, and the mod and backpack-currency probes read it, so the
            // order matters.
            probe("Backpack", "背包", () => { if ((items = game.CraftBackpack()) == null) return null; return items.Count + " 件物品"; });
            probe("Mods", "裝備詞綴", () =>
            {
                var armour = items?.Where(i => i.Rarity >= 1 && !i.Metadata.Contains("/Currency/")).ToList();
                if (armour == null) return null;
                if (armour.Count == 0) return "背包沒有藍／黃裝可測（略過）";
                // This needs at least one item whose mods all have ids.
                return armour.Any(i => i.Mods.Count > 0 && i.Mods.All(m => m.Id.Length > 0)) ? armour.Count + " 件可讀" : null;
            });
            probe("Stash", CraftCurrencyStock.Label(source) + "的通貨", () =>
            {
                var map = CraftCurrencyStock.Totals(CraftCurrencyStock.Read(source, game.CraftStashCurrency, () => items));
                // An empty currency map counts as a successful read only for the backpack source
                // with the backpack readable.
                if (map.Count == 0) return source == CurrencySource.Backpack && items != null ? "背包已開啟，目前沒有可用的製作通貨。" : null;
                map.TryGetValue("CurrencyRerollMagic", out int m); map.TryGetValue("CurrencyRerollRare", out int r);
                return map.Count + " 種通貨（改造 " + m + "、混沌 " + r + "）";
            });
            probe("Cursor", "游標狀態", () =>
            {
                byte? state = game.CraftCursorState();
                switch (state)
                {
                    case 2: return "拿著通貨";
                    case 0: return "空手";
                    case null: return null;
                    default: return "狀態 " + state;
                }
            });

            status.Set("State", "diag");
            status.Set("Ok", ok + "/" + total);
            status.Flush();
            return 0;
        }

        static int List(LocalGameSession game, ModTextCache cache, Status status, CurrencySource source)
        {
            List<CraftItem> items = game.CraftBackpack();
            Dictionary<string, int> currency = CraftCurrencyStock.Totals(CraftCurrencyStock.Read(source, game.CraftStashCurrency, () => items));
            status.Set("State", "listed");
            status.Set("CurrencySource", CraftCurrencyStock.Value(source));
            status.Set("BackpackOpen", items == null ? "0" : "1");
            if (items != null)
            {
                string[] kinds = { "/Weapons/", "/Armours/", "/Rings/", "/Amulets/", "/Belts/", "/Jewels/", "/Quivers/", "/Flasks/", "/Maps/" };
                List<CraftItem> found = items.Where(i => i.Rarity >= 0 && kinds.Any(k => i.Metadata.Contains(k))).ToList();
                status.Set("ItemCount", found.Count.ToString(CultureInfo.InvariantCulture));
                for (int index = 0; index < found.Count; index++)
                {
                    CraftItem item = found[index];
                    status.Set(string.Format("Item{0}", index + 1),
                        item.GridX + "," + item.GridY + "|" + item.Width + "x" + item.Height + "|" + item.Rarity + "|" + item.Metadata.Substring(item.Metadata.LastIndexOf('/') + 1) + "|" + Runner.Describe(item.Mods, cache));
                }
            }
            status.Set("CurrencyCount", currency.Count.ToString(CultureInfo.InvariantCulture));
            int ci = 0; foreach (KeyValuePair<string, int> kv in currency) status.Set(string.Format("Currency{0}", ++ci), kv.Key + "|" + kv.Value.ToString(CultureInfo.InvariantCulture));
            status.Flush();
            return 0;
        }


        /// <summary>
        /// This wraps a text as a suffix of the given tier, so rule matching can be tested without
        /// a game.
        /// </summary>
        internal static bool SuffixMatches(string rule, string text, int tier = 3) { return CraftRule.Parse(rule).Matches(new ModText("X", "suffix", tier, "x", text)); }
    }

    sealed class Plan
    {
        internal int Need;
        internal int MaxOrbs = 50;
        internal int NeedPrefix;
        internal int NeedSuffix;
        internal bool UseAug = true;
        internal bool UseTransmute = true;
        internal bool Shift = true;
        internal int MinQuant;
        internal string Mode = "magic";
        internal string Essence = "";
        internal bool Step;
        internal CurrencySource CurrencySource;
        internal List<CraftRule> Rules = new List<CraftRule>();
        internal List<CraftRule> Bad = new List<CraftRule>();
        internal List<(int X, int Y)> Targets = new List<(int X, int Y)>();

        internal static Plan Load(string path)
        {
            // A malformed number throws and fails the whole load. It is not skipped.
            Func<string, int> ParseInt = s => int.Parse(s, CultureInfo.InvariantCulture);
            Plan p = new Plan();
            int oldX = -1, oldY = -1;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Lines with no '=' or a leading '=' are ignored.
                int e = line.IndexOf('=');
                if (e <= 0) continue;
                // Stripping U+FEFF lets a first key that carries a byte order mark still match.
                string k = line.Substring(0, e).Trim().TrimStart('\uFEFF'), v = line.Substring(e + 1).Trim();
                switch (k)
                {
                    case "CurrencySource": p.CurrencySource = CraftCurrencyStock.ParseSource(v); break;
                    case "GridX": oldX = ParseInt(v); break;
                    case "GridY": oldY = ParseInt(v); break;
                    case "Targets":
                        // Targets is "x,y;x,y". A pair without exactly two parts is skipped, but a
                        // non-numeric part throws.
                        string[] pairs = v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string pair in pairs)
                        {
                            string[] part = pair.Split(',');
                            if (part.Length == 2) p.Targets.Add((ParseInt(part[0].Trim()), ParseInt(part[1].Trim())));
                        }
                        break;
                    case "Need": p.Need = ParseInt(v); break;
                    // MaxOrbs is clamped to 1..5000, MinQuant to 0..500 and NeedPrefix/NeedSuffix
                    // to 0..3.
                    case "MaxOrbs": p.MaxOrbs = Math.Max(1, Math.Min(5000, ParseInt(v))); break;
                    case "MinQuant": p.MinQuant = Math.Max(0, Math.Min(500, ParseInt(v))); break;
                    case "Step": p.Step = v == "1"; break;
                    case "UseAug": p.UseAug = v == "1"; break;
                    case "UseTransmute": p.UseTransmute = v == "1"; break;
                    case "Shift": p.Shift = v == "1"; break;
                    // Any unrecognised mode becomes "magic".
                    case "Mode": p.Mode = v == "rare" || v == "map" || v == "essence" ? v : "magic"; break;
                    case "Essence": p.Essence = v; break;
                    case "NeedPrefix": p.NeedPrefix = Math.Max(0, Math.Min(3, ParseInt(v))); break;
                    case "NeedSuffix": p.NeedSuffix = Math.Max(0, Math.Min(3, ParseInt(v))); break;
                    default:
                        // Every key starting with "Rule" or "Bad" is added in file order. Rules
                        // that fail to parse are dropped.
                        if (k.StartsWith("Rule", StringComparison.Ordinal))
                        {
                            CraftRule rule = CraftRule.Parse(v);
                            if (rule != null) p.Rules.Add(rule);
                        }
                        else if (k.StartsWith("Bad", StringComparison.Ordinal))
                        {
                            CraftRule rule = CraftRule.Parse(v);
                            if (rule != null) p.Bad.Add(rule);
                        }
                        break;
                }
            }
            // GridX and GridY are used only when no Targets line produced a target, and only if
            // both are present.
            if (p.Targets.Count == 0 && oldX >= 0 && oldY >= 0) p.Targets.Add((oldX, oldY)); // Version 1 compatibility
            if (p.Targets.Count == 0) throw new InvalidDataException("請至少選擇一件要洗的物品。");
            // Map mode may have no target rules as long as it has a bad-mod list or a quantity
            // minimum.
            if (p.Rules.Count == 0 && (p.Mode != "map" || (p.Bad.Count == 0 && p.MinQuant <= 0))) throw new InvalidDataException("請至少設定一條目標詞綴。");
            if (p.Mode == "essence" && !CraftCurrencyStock.IsEssence(p.Essence)) throw new InvalidDataException("請選擇要用的精髓。");
            return p;
        }
    }
}
