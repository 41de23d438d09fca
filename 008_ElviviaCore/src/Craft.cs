/*
 * Holds the logic behind a crafting helper that hands the actual crafting to an external worker
 * process. Ticked rules are saved as "|"-delimited records and read back from them. They are
 * checked for valid bounds and selection limits, turned into a readable stop summary, and
 * serialized by BuildPlan into key=value plan text plus a signature. The worker is started through
 * RuntimeLicense and writes its results to INI files, which ParseList and ParseDiag read back into
 * display data. HistoryAdd, Stats and DoneSound keep attempt history, a cached list of stat texts
 * and a completion sound under a per-user LocalApplicationData folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Elvivia.Core
{
    public static class Craft
    {
        public sealed class PlanInput
        {
            /// <summary>
            /// Copied unchanged into the plan's Targets line.
            /// </summary>
            public string Targets = "";
            /// <summary>
            /// BuildPlan accepts only "stash" or "backpack" and throws on anything else.
            /// </summary>
            public string CurrencySource = "stash";
            /// <summary>
            /// Need, MaxOrbs, MinQuant, NeedPrefix and NeedSuffix stay as raw text; a blank value
            /// means the default that BuildPlan writes (1, 50, 0, 0, 0).
            /// </summary>
            public string Need = "";
            public string MaxOrbs = "";
            public bool Step, UseAug, UseTransmute, Shift;
            /// <summary>
            /// Holds "magic", "rare", "map" or "essence:&lt;id&gt;", as produced by ModeKey.
            /// </summary>
            public string Mode = "magic";
            public List<CraftRule> Rules = new List<CraftRule>();
            public string MinQuant = "", NeedPrefix = "", NeedSuffix = "";
        }
        /// <summary>
        /// Combines the process id with a fresh GUID, so two running instances never share a
        /// WorkDir.
        /// </summary>
        private static readonly string runId = Process.GetCurrentProcess().Id + "-" + Guid.NewGuid().ToString("N");
        public static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "CloudCraft"); } }
        public static string WorkDir { get { return Path.Combine(Root, "work", runId); } }
        /// <summary>
        /// ModeKey's indexes 0 to 2 follow this order (magic, rare, map); essence choices start at
        /// index 3.
        /// </summary>
        public static readonly string[] FixedModes = new[] { "洗藍裝：改造／增幅", "洗黃裝：混沌石", "洗地圖：點金／混沌" };

        /// <summary>
        /// For example, "" or "0" gives no limit, "1" gives "T1" and "3" gives "T1~T3".
        /// </summary>
        public static string TierText(string tier) { return tier == "" || tier == "0" ? "不限" : tier == "1" ? "T1" : "T1~T" + tier; }
        public static string Bound(string sign, string value) { return value == "" ? "" : sign + " " + value; }

        /// <summary>
        /// Saved text is several records joined by "||"; splitting on '|' turns each "||" into an
        /// empty field. For a fixed record width of 6, 5 or 4, N records then give N*(count+1)-1
        /// fields. Two 6-field records, for example, give 13 fields, and (13+1)%7 == 0 with fields
        /// 6 and 13... only field 6 separating them. Widths are tried from widest to narrowest, and
        /// a layout is accepted only if every separator slot is empty and every record has
        /// non-empty text.
        /// </summary>
        public static List<string[]> SplitRecords(string saved)
        {
            var records = new List<string[]>();
            if (string.IsNullOrEmpty(saved)) return records;
            string[] fields = saved.Split('|');
            foreach (int count in new[] { 6, 5, 4 })
            {
                if ((fields.Length + 1) % (count + 1) != 0) continue;
                bool ok = true;
                for (int i = count; i < fields.Length; i += count + 1) if (fields[i] != "") { ok = false; break; }
                if (!ok) continue;
                // Takes count fields starting at each record's offset s and skips the separator
                // slot that follows them.
                for (int s = 0; s < fields.Length; s += count + 1) records.Add(fields.Skip(s).Take(count).ToArray());
                if (records.All(r => r[0] != "")) return records;
                records.Clear();
            }
            // Used when no fixed width fits, for example when records of different lengths are
            // mixed; records may then have any field count.
            foreach (string record in Split(saved, "||")) records.Add(record.Split('|'));
            return records;
        }
        /// <summary>
        /// Records with fewer than 4 fields or empty text are dropped. A tier is kept only when it
        /// is all digits and not "0". A 4-field record counts as enabled. The sixth field marks the
        /// rule required ("R") or bad ("B"), ignoring case.
        /// </summary>
        public static List<CraftRule> ParseRules(string saved)
        {
            var rules = new List<CraftRule>();
            foreach (string[] f in SplitRecords(saved))
            {
                if (f.Length < 4 || f[0] == "") continue;
                string role = f.Length >= 6 ? f[5] : "";
                rules.Add(new CraftRule { Text = f[0], Min = f[1], Max = f[2], Tier = Regex.IsMatch(f[3], @"^\d+$") && f[3] != "0" ? f[3] : "", Enabled = f.Length < 5 || f[4] != "0", Required = role.Equals("R", StringComparison.OrdinalIgnoreCase), Bad = role.Equals("B", StringComparison.OrdinalIgnoreCase) });
            }
            return rules;
        }
        /// <summary>
        /// Always writes 6-field records, which SplitRecords reads back with its 6-wide layout; Bad
        /// takes priority over Required when the role is written.
        /// </summary>
        public static string SaveRules(IEnumerable<CraftRule> rules) { return string.Join("||", rules.Select(r => r.Text + "|" + r.Min + "|" + r.Max + "|" + r.Tier + "|" + (r.Enabled ? 1 : 0) + "|" + (r.Bad ? "B" : r.Required ? "R" : ""))); }
        /// <summary>
        /// Ordinal split that keeps empty pieces, including a trailing one; empty or null input
        /// yields no pieces.
        /// </summary>
        private static IEnumerable<string> Split(string s, string sep)
        {
            if (string.IsNullOrEmpty(s)) yield break;
            int start = 0;
            while (true)
            {
                int i = s.IndexOf(sep, start, StringComparison.Ordinal);
                if (i < 0) { yield return s.Substring(start); yield break; }
                yield return s.Substring(start, i - start);
                start = i + sep.Length;
            }
        }

        /// <summary>
        /// A blank bound or a lone "-" counts as valid and means "no limit".
        /// </summary>
        public static bool ValidBound(string value) { double unused; return value.Trim() == "" || value.Trim() == "-" || TryBound(value, out unused); }
        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts a sign, decimals and exponents but
        /// not hex; NaN and infinities are rejected.
        /// </summary>
        private static bool TryBound(string value, out double number) { return double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number); }
        /// <summary>
        /// The format check runs first. The order check applies only when both bounds are real
        /// numbers; min "5" with max "3" fails, min "5" with a blank max passes.
        /// </summary>
        public static string BoundsError(string min, string max)
        {
            if (!ValidBound(min) || !ValidBound(max)) return "最小、最大請填一般數字或留白（可用正負號、小數），不支援十六進位。";
            double lower, upper;
            return TryBound(min, out lower) && TryBound(max, out upper) && lower > upper ? "最小值不能大於最大值，請先修正。" : "";
        }
        /// <summary>
        /// Reports only the first enabled rule with a problem, prefixed by its text; disabled rules
        /// are not checked.
        /// </summary>
        public static string RuleBoundsError(IEnumerable<CraftRule> rules) { foreach (CraftRule rule in rules.Where(r => r.Enabled)) { string error = BoundsError(rule.Min, rule.Max); if (error != "") return "「" + rule.Text + "」" + error; } return ""; }

        public static string EssenceName(string meta)
        {
            // For example, "CurrencyEssenceWrath3" gives name "Wrath" and tier "3". Anything that
            // does not match drops the 15-character "CurrencyEssence" prefix instead, or shows
            // nothing after the label when the id is no longer than that.
            Match m = Regex.Match(meta, @"^CurrencyEssence([A-Za-z]+?)(\d+)$");
            return m.Success ? "精髓 " + m.Groups[1].Value + " 第" + m.Groups[2].Value + "階" : "精髓 " + (meta.Length > 15 ? meta.Substring(15) : "");
        }
        /// <summary>
        /// Removes a leading "Map", "MapKey" or "MapWorlds" (ignoring case) from map ids, so
        /// "MapKeyDesert" becomes "地圖 Desert"; other ids are returned unchanged.
        /// </summary>
        public static string BaseName(string meta) { return meta.StartsWith("Map", StringComparison.OrdinalIgnoreCase) ? "地圖 " + Regex.Replace(meta, "^Map(Key|Worlds)?", "", RegexOptions.IgnoreCase) : meta; }
        /// <summary>
        /// Index 3 maps to essences[0], index 4 to essences[1], and so on. Negative indexes and
        /// indexes past the essence list fall back to "magic".
        /// </summary>
        public static string ModeKey(int index, IReadOnlyList<(string Id, string Score)> essences)
        {
            if (index == 2) return "map";
            if (index == 1) return "rare";
            return index >= 3 && index - 3 < essences.Count ? "essence:" + essences[index - 3].Id : "magic";
        }
        /// <summary>
        /// Only magic mode limits selections: a rule may be ticked while fewer than two are
        /// enabled. A candidate that is already enabled always passes.
        /// </summary>
        public static bool CanEnableRule(string mode, IEnumerable<CraftRule> rules, CraftRule candidate = null) { return mode != "magic" || candidate?.Enabled == true || rules.Count(r => r.Enabled) < 2; }
        public static string SelectionError(string mode, IEnumerable<CraftRule> rules) { if (mode != "magic") return ""; int count = rules.Count(r => r.Enabled); return count <= 2 ? "" : "改造最多選 2 個詞綴。目前選了 " + count + " 個，請取消到最多 2 個。"; }
        /// <summary>
        /// Blank means 1, and text that does not parse returns null. With no positive rules the
        /// result is 0. Zero or negative means all of them, and larger values are capped. With 3
        /// positive rules: "5"→3, "0"→3, "2"→2.
        /// </summary>
        public static int? EffectiveNeed(string value, int positiveCount) { int need; if (!int.TryParse(value == "" ? "1" : value, NumberStyles.Integer, CultureInfo.InvariantCulture, out need)) return null; return positiveCount == 0 ? 0 : need <= 0 ? positiveCount : Math.Min(need, positiveCount); }
        /// <summary>
        /// Bad rules are left out of the positive count. The required-rule note is added only when
        /// fewer than all positives are needed, because needing all of them already covers the
        /// required ones.
        /// </summary>
        public static string StopHeadline(PlanInput plan)
        {
            List<CraftRule> positive = plan.Rules.Where(r => r.Enabled && !r.Bad).ToList();
            int? effective = EffectiveNeed(plan.Need, positive.Count);
            if (!effective.HasValue) return "停止條數無效，請修正設定";
            if (positive.Count == 0)
                return plan.Mode == "map" ? "避開排除條件並符合地圖門檻" : "請先選擇正向詞綴";

            int required = positive.Count(r => r.Required);
            string result = effective == positive.Count
                ? (positive.Count == 1 ? "這一條命中" : positive.Count == 2 ? "兩條都命中" : "全部正向詞綴命中")
                : (effective == 1 ? "任一條命中" : "至少 " + effective + " 條命中");
            return required > 0 && effective < positive.Count ? result + "，且必要詞綴全中" : result;
        }
        public static string StopSummary(PlanInput plan)
        {
            List<CraftRule> rules = plan.Rules.Where(r => r.Enabled).ToList();
            var lines = new List<string>();
            string selection = SelectionError(plan.Mode, rules), bounds = RuleBoundsError(rules);
            if (selection != "") lines.Add("無法開始：" + selection);
            if (bounds != "") lines.Add("無法開始：" + bounds);
            int unusedNumber;
            // Without positive rules, only map mode may start. Even then there must be at least
            // one enabled exclusion rule or a MinQuant that parses to more than zero.
            if (!rules.Any(r => !r.Bad))
                if (plan.Mode != "map" || (rules.Count <= 0 && (!TryPlanNumber(plan.MinQuant, 0, out unusedNumber) || unusedNumber <= 0)))
                    lines.Add("無法開始：請先選擇正向詞綴；洗地圖可只設定排除條件或物品數量門檻。");
            // Every mode except magic, including map, is described as needing a rare item.
            lines.Add("達成條件：" + StopHeadline(plan) + "；物品須為" + (plan.Mode == "magic" ? "藍裝。" : "黃裝。"));
            foreach (CraftRule rule in rules.Where(r => !r.Bad)) lines.Add((rule.Required ? "★ 必要：" : "目標：") + RuleSummary(rule));
            foreach (CraftRule rule in rules.Where(r => r.Bad)) lines.Add("排除：" + RuleSummary(rule) + "（命中此範圍就不算達成）。");
            if (rules.Any(r => r.Required && !r.Bad)) lines.Add("★ 必要詞綴必須全部命中；『任一條』不會取消必要條件。");
            if (rules.Any(r => (!string.IsNullOrWhiteSpace(r.Min) && r.Min.Trim() != "-") || (!string.IsNullOrWhiteSpace(r.Max) && r.Max.Trim() != "-"))) lines.Add("數值含等號，只檢查詞綴第一個數字；留白不限。");
            int prefix, suffix;
            if (TryPlanNumber(plan.NeedPrefix, 0, out prefix) && TryPlanNumber(plan.NeedSuffix, 0, out suffix))
            {
                // Both counts are clamped to 0..3 for display, for example "5" shows as 3. If
                // either one fails to parse, the else branch reports it instead.
                prefix = Math.Max(0, Math.Min(3, prefix)); suffix = Math.Max(0, Math.Min(3, suffix));
                if (prefix > 0 || suffix > 0) lines.Add("另外須命中前綴至少 " + prefix + " 條、後綴至少 " + suffix + " 條（按實際詞綴計算）。");
            }
            else
                lines.Add("前綴／後綴最低數無法解析，請修正設定。");
            if (plan.Mode == "map")
            {
                int quant;
                if (!TryPlanNumber(plan.MinQuant, 0, out quant)) lines.Add("地圖數量門檻無法解析，請修正設定。");
                else if (quant > 0) lines.Add("地圖物品數量至少 " + Math.Min(500, quant) + "%。");
            }
            int maxOrbs;
            if (TryPlanNumber(plan.MaxOrbs, 50, out maxOrbs)) lines.Add("上限：每件最多用 " + Math.Max(1, Math.Min(5000, maxOrbs)) + " 顆通貨（包含蛻變、增幅等）；未達成也會結束該件，批次接續下一件。");
            else
                lines.Add("通貨上限無法解析，請修正最多顆數。");
            lines.Add("單步最多用 1 顆；最後一顆命中仍算達成。移動滑鼠或 Esc 可中止。");
            return string.Join("\n", lines);
        }
        /// <summary>
        /// A blank value parses the fallback instead, so a blank MaxOrbs reads as 50.
        /// </summary>
        private static bool TryPlanNumber(string value, int fallback, out int number) { return int.TryParse(value == "" ? fallback.ToString(CultureInfo.InvariantCulture) : value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number); }
        /// <summary>
        /// Bounds are shown as entered, and blank or "-" bounds are left out. With no bounds and no
        /// tier, the text says values and tiers are unlimited.
        /// </summary>
        private static string RuleSummary(CraftRule rule)
        {
            var parts = new List<string>();
            if (rule.Min.Trim() != "" && rule.Min.Trim() != "-") parts.Add("≥ " + rule.Min);
            if (rule.Max.Trim() != "" && rule.Max.Trim() != "-") parts.Add("≤ " + rule.Max);
            if (rule.Tier != "" && rule.Tier != "0") parts.Add(TierText(rule.Tier));
            return rule.Text + (parts.Count == 0 ? "（數值、階層不限）" : "（" + string.Join("、", parts) + "）");
        }
        public static (string Plan, string Signature) BuildPlan(PlanInput p)
        {
            if (p.CurrencySource != "stash" && p.CurrencySource != "backpack") throw new ArgumentException("請選擇有效的通貨來源。", "CurrencySource");
            var c = new StringBuilder();
            // Blank numeric fields are written as their defaults. An "essence:<id>" mode becomes
            // Mode=essence followed by an Essence=<id> line, removing the 8-character "essence:"
            // prefix.
            c.Append("Targets=").Append(p.Targets).Append("\nCurrencySource=").Append(p.CurrencySource).Append("\nNeed=").Append(p.Need == "" ? "1" : p.Need)
             .Append("\nMaxOrbs=").Append(p.MaxOrbs == "" ? "50" : p.MaxOrbs).Append("\nStep=").Append(p.Step ? 1 : 0).Append("\nUseAug=").Append(p.UseAug ? 1 : 0)
             .Append("\nUseTransmute=").Append(p.UseTransmute ? 1 : 0).Append("\nMode=").Append(p.Mode.StartsWith("essence:", StringComparison.Ordinal) ? "essence\nEssence=" + p.Mode.Substring(8) : p.Mode)
             .Append("\nShift=").Append(p.Shift ? 1 : 0).Append("\nMinQuant=").Append(p.MinQuant == "" ? "0" : p.MinQuant)
             .Append("\nNeedPrefix=").Append(p.NeedPrefix == "" ? "0" : p.NeedPrefix).Append("\nNeedSuffix=").Append(p.NeedSuffix == "" ? "0" : p.NeedSuffix).Append('\n');
            // The signature is the history key. It covers the mode and every ticked rule's text,
            // bounds, tier and role in order, but not Need, MaxOrbs or targets.
            string sig = p.Mode; int n = 0;
            // Rule and Bad lines share one counter, so the keys come out as Rule1, Bad2, Rule3 and
            // so on. Each value starts with "S|", and "|R" is added only for required rules.
            foreach (CraftRule r in p.Rules.Where(x => x.Enabled))
            {
                string prefix = r.Bad ? "Bad" : "Rule";
                string value = "S|" + r.Text + "|" + r.Min + "|" + r.Max + "|" + r.Tier + (r.Required ? "|R" : "");
                c.Append(prefix).Append(++n).Append('=').Append(value).Append('\n'); sig += "；" + prefix + ":" + value;
            }
            return (c.ToString(), sig);
        }

        /// <summary>
        /// Nothing is written or returned when the signature is empty or attempts is not all
        /// digits. The line is appended in UTF-8 without a BOM, and write errors are ignored. The
        /// whole file is then reread and averaged over lines whose signature matches exactly.
        /// </summary>
        public static string HistoryAdd(string signature, string attempts, string file = null)
        {
            if (signature == "" || !Regex.IsMatch(attempts, @"^\d+$")) return "";
            file = file ?? Path.Combine(Root, "history.tsv");
            try { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\t" + attempts + "\t" + signature + "\n", new UTF8Encoding(false)); } catch { }
            long sum = 0; int n = 0; string text = "";
            try { text = File.ReadAllText(file, Encoding.UTF8); } catch { }
            foreach (string line in text.Split('\n'))
            {
                // Splits into at most 3 parts, so a signature containing tabs still compares as
                // one whole field.
                string[] f = line.TrimEnd('\r').Split(new[] { '\t' }, 3);
                if (f.Length == 3 && f[2] == signature && Regex.IsMatch(f[1], @"^\d+$")) { sum += long.Parse(f[1]); n++; }
            }
            // Rounds to one decimal, away from zero: attempts 3 and 4 give "3.5", and attempts 3
            // and 3 give "3".
            return n <= 0 ? "" : "統計：這組條件共達成 " + n + " 次，平均 " + (Math.Round((double)sum / n, 1, MidpointRounding.AwayFromZero)).ToString("0.#", CultureInfo.InvariantCulture) + " 顆";
        }

        private static List<CraftStat> stats;
        /// <summary>
        /// The first keyword found in list order decides the tag, so earlier entries win. Text that
        /// contains both "抗性" and "生命" is tagged "抗性". Text that matches nothing is tagged "其他".
        /// </summary>
        public static string StatTag(string text)
        {
            string[][] tags = new[] { new[]{"附加天賦","星團"}, new[]{"小天賦","星團"}, new[]{"小型天賦","星團"}, new[]{"個天賦","星團"}, new[]{"抗性","抗性"}, new[]{"生命","生命"}, new[]{"魔力","魔力"}, new[]{"能量護盾","護盾"}, new[]{"暴擊","暴擊"}, new[]{"速度","速度"}, new[]{"命中","命中"}, new[]{"護甲","防禦"}, new[]{"閃避","防禦"}, new[]{"格擋","防禦"}, new[]{"力量","屬性"}, new[]{"敏捷","屬性"}, new[]{"智慧","屬性"}, new[]{"全能力","屬性"}, new[]{"技能石等級","技能"}, new[]{"傷害","傷害"}, new[]{"召喚物","召喚"}, new[]{"藥劑","藥劑"}, new[]{"充能","充能"} };
            foreach (string[] t in tags) if (text.IndexOf(t[0], StringComparison.OrdinalIgnoreCase) >= 0) return t[1];
            return "其他";
        }
        /// <summary>
        /// A non-empty result is kept in the static field and reused; an empty result is not kept,
        /// so the next call tries again. The cache file is rebuilt by the worker only when the
        /// worker exists and the cache is missing or older than the data file.
        /// </summary>
        public static async Task<List<CraftStat>> Stats(string baseDir)
        {
            if (stats != null && stats.Count > 0) return stats;
            var list = new List<CraftStat>();
            string data = Path.Combine(baseDir, "data", "trade-stats-zh.json"), cache = Path.Combine(Root, "stats.txt"), worker = WorkerPath(baseDir);
            if (!File.Exists(data)) return list;
            Directory.CreateDirectory(Root);
            if ((!File.Exists(cache) || File.GetLastWriteTime(cache) < File.GetLastWriteTime(data)) && File.Exists(worker)) await Run(baseDir, "--stats \"" + data + "\"", cache);
            // Strips CR and any BOM from each line and drops lines shorter than 4 characters.
            if (File.Exists(cache)) foreach (string line in File.ReadAllText(cache, Encoding.UTF8).Split('\n')) { string s = line.TrimEnd('\r').TrimStart('\uFEFF'); if (s.Length >= 4) list.Add(new CraftStat { Text = s, Tag = StatTag(s) }); }
            if (list.Count > 0) stats = list;
            return list;
        }

        /// <summary>
        /// Every whitespace-separated word must appear in the text, ignoring case, or equal the tag
        /// exactly. An empty query matches every stat.
        /// </summary>
        public static IEnumerable<CraftStat> Filter(IEnumerable<CraftStat> all, string query)
        {
            string[] words = Regex.Replace(query.Trim(), @"\s+", " ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return all.Where(s => words.All(w => s.Text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 || s.Tag.Equals(w, StringComparison.OrdinalIgnoreCase)));
        }
        public static string WorkerPath(string baseDir) { return Path.Combine(baseDir, "CraftWorker.exe"); }
        public static async Task<string> Run(string baseDir, string args, string output)
        {
            // Deleting the old output first keeps a stale file from being taken as this run's
            // result if the worker fails.
            try { File.Delete(output); } catch { }
            // Waits for the worker on a thread-pool task. Start failures are logged and swallowed,
            // and the output path is returned either way, so callers check whether the file
            // exists.
            try { ProcessStartInfo si = new ProcessStartInfo(WorkerPath(baseDir), args + " --out \"" + output + "\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = baseDir }; using (Process p = RuntimeLicense.StartWorker(si, null, null)) await Task.Run(() => p.WaitForExit()); } catch (Exception ex) { Elvivia.Core.Log.Warn("製作專區", "製作模組無法執行：" + ex.Message, ""); }
            return output;
        }
        /// <summary>
        /// Returns the running process without waiting for it; stopFile and
        /// RuntimeLicense.ReleaseCraftInputs are passed through to StartWorker.
        /// </summary>
        public static Process Start(string baseDir, string args, string stopFile) { return RuntimeLicense.StartWorker(new ProcessStartInfo(WorkerPath(baseDir), args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = baseDir }, stopFile, RuntimeLicense.ReleaseCraftInputs); }
        /// <summary>
        /// Every key is read from the [Status] section; fallback is returned when the file is
        /// missing.
        /// </summary>
        public static string Read(string file, string key, string fallback = "") { if (!File.Exists(file)) return fallback; Ini ini = new Ini(file); return ini.Read("Status", key, fallback); }

        /// <summary>
        /// Checks run in order: the file must exist, State must be "listed", and BackpackOpen must
        /// be "1". Each failure returns with only Message set.
        /// </summary>
        public static CraftListResult ParseList(string file)
        {
            var r = new CraftListResult();
            if (!File.Exists(file)) { r.Message = "製作模組沒有回應。"; return r; }
            if (Read(file, "State") != "listed") { r.Message = Read(file, "Message", "未知錯誤"); return r; }
            r.CurrencySource = Read(file, "CurrencySource", "stash");
            if (Read(file, "BackpackOpen", "0") != "1") { r.Message = "背包沒有開啟或無法驗證；請打開背包後再讀取。"; return r; }
            Dictionary<string, string> rar = new Dictionary<string, string> { { "0", "白裝" }, { "1", "藍裝" }, { "2", "黃裝" }, { "3", "傳奇" } };
            int n; int.TryParse(Read(file, "ItemCount", "0"), out n);
            for (int i = 1; i <= n; i++)
            {
                // Limited to 5 parts so the mod text in the last field may itself contain '|'.
                // Field 0 is a position of the form "x,y", field 2 a rarity code and field 3 the
                // base id.
                string[] d = Read(file, "Item" + i, "").Split(new[] { '|' }, 5);
                if (d.Length < 5) continue; string[] pos = d[0].Split(','); int px, py;
                if (pos.Length < 2 || !int.TryParse(pos[0], out px) || !int.TryParse(pos[1], out py)) continue;
                // Zero-based positions are shown one-based, so "0,2" displays as "1 欄 3 列"; rarity
                // codes other than 0 to 3 show as "?".
                string rt; r.Items.Add(new CraftItem { X = px, Y = py, Position = (px + 1) + " 欄 " + (py + 1) + " 列", Rarity = rar.TryGetValue(d[2], out rt) ? rt : "?", Base = BaseName(d[3]), Mods = d[4] });
            }
            int c; int.TryParse(Read(file, "CurrencyCount", "0"), out c);
            // Each entry is "id|count"; entries with a different number of parts are skipped, and
            // a repeated id overwrites the earlier count.
            for (int i = 1; i <= c; i++) { string[] kv = Read(file, "Currency" + i, "").Split('|'); if (kv.Length == 2) r.Currency[kv[0]] = kv[1]; }
            // Essences are the currency ids starting with "CurrencyEssence", sorted by id ignoring
            // case; this list is what ModeKey indexes from 3 onwards.
            foreach (var essence in r.Currency.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) if (essence.Key.StartsWith("CurrencyEssence", StringComparison.OrdinalIgnoreCase)) r.Essences.Add((essence.Key, essence.Value));
            r.Ok = true; return r;
        }
        /// <summary>
        /// Currency ids absent from the list show as "0"; for essences, the count shown is the
        /// number of kinds.
        /// </summary>
        public static string CurrencyText(CraftListResult r, bool rareMode) { Func<string,string> C = id => r.Currency.TryGetValue(id, out var v) ? v : "0"; return rareMode ? "點金 " + C("CurrencyUpgradeToRare") + "・混沌 " + C("CurrencyRerollRare") + "・重鑄 " + C("CurrencyConvertToNormal") + (r.Essences.Count > 0 ? "・精髓 " + r.Essences.Count + " 種" : "") : "蛻變 " + C("CurrencyUpgradeToMagic") + "・改造 " + C("CurrencyRerollMagic") + "・增幅 " + C("CurrencyAddModToMagic"); }
        public static (bool Ok, string Title, string Detail, List<(bool Ok, string Name, string Reason)> Rows) ParseDiag(string file)
        {
            var rows = new List<(bool, string, string)>(); if (!File.Exists(file) || Read(file, "State") != "diag") return (false, "檢測失敗", File.Exists(file) ? Read(file, "Message", "未知錯誤") : "製作模組沒有回應。", rows);
            // Reads the four checks in fixed order. Each value is "pass|name|reason", where "1"
            // means passed; a missing key gives a failing row named after the key. Failed names
            // are collected for the detail text.
            var missing = new List<string>(); string[] names = new[] { "Backpack", "Mods", "Stash", "Cursor" }; foreach (string n in names) { string[] f = Read(file, n, "0|" + n + "|沒有結果").Split(new[] { '|' }, 3); if (f.Length < 3) continue; rows.Add((f[0] == "1", f[1], f[2])); if (f[0] != "1") missing.Add(f[1]); }
            string ok = Read(file, "Ok", "?"), currencySource = Read(file, "CurrencySource", "stash"); bool backpack = currencySource == "backpack"; string where = backpack ? "請打開角色背包，確認要使用的通貨已放入背包。" : "請打開角色背包及存放通貨的倉庫頁。";
            if (missing.Count <= 0) return (true, "檢測：全部正常", "背包裝備、詞綴、" + (backpack ? "背包通貨" : "倉庫通貨") + "及游標都能讀取。", rows);
            // The title uses the file's Ok value as written, and the advice depends on whether
            // currency comes from the backpack or the stash.
            return (false, "檢測：" + ok + " 正常", string.Join("、", missing) + " 讀不到。" + where, rows);
        }

        /// <summary>
        /// Plays the Windows tada.wav when it exists and otherwise falls back to the system
        /// asterisk sound; every error is swallowed.
        /// </summary>
        public static void DoneSound() { try { string wav = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "tada.wav"); if (File.Exists(wav)) { new SoundPlayer(wav).Play(); return; } } catch { } try { SystemSounds.Asterisk.Play(); } catch { } }
    }
}
