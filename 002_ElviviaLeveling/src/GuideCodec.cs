/*
 * Loads, checks and exports a ten-act campaign guide of steps and regex searches, reads a small
 * key=value area-state file, fetches layout images from an embedded zip, and turns polled key
 * states into overlay actions. BuiltinRoutes picks an embedded JSON route and hands it to
 * GuideCodec.Parse. Markdown input is rebuilt into a CampaignDocument and re-serialized through
 * Export, so both formats pass the same JSON checks. Parse uses AreaSnapshotReader.ValidAreaId for
 * step area IDs. AreaSnapshotReader and ExileHotkeyState each keep state from the previous call,
 * so one instance must be fed its readings in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elvivia.Leveling
{
    /// <summary>
    /// Chooses one embedded route resource from three options and parses it like any user file.
    /// </summary>
    internal static class BuiltinRoutes
    {
        /// <summary>
        /// Checks, with ordinal comparison, that the league, library and kill resource exists; no
        /// other combination is looked up here.
        /// </summary>
        internal static bool Available { get { return typeof(BuiltinRoutes).Assembly.GetManifestResourceNames().Contains("Elvivia.Leveling.routes.campaign-league-library-kill.json", StringComparer.Ordinal); } }
        /// <summary>
        /// Accepts only these four exact, case-sensitive values, so a null or differently cased
        /// value returns false.
        /// </summary>
        internal static bool ValidBandit(string value) { return value == "kill" || value == "alira" || value == "oak" || value == "kraityn"; }
        internal static CampaignDocument Load(bool leagueStart, bool library, string bandit)
        {
            if (!ValidBandit(bandit)) throw new ArgumentException("盜賊選項無效。");
            // Example: leagueStart true, library false and bandit "oak" give
            // "Elvivia.Leveling.routes.campaign-league-skip-oak.json". Because the bandit is
            // checked first, the name can only be one of sixteen combinations.
            string name = "Elvivia.Leveling.routes.campaign-" + (leagueStart ? "league" : "standard") + "-" + (library ? "library" : "skip") + "-" + bandit + ".json";
            // GetManifestResourceStream returns null for a missing resource, and ?? turns that
            // into an exception. That exception is thrown here, outside Parse's try, so it is not
            // rewrapped.
            using (Stream stream = typeof(BuiltinRoutes).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException("缺少內建路線。"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                // Embedded routes get the full Parse validation, including the duplicate-key scan.
                return GuideCodec.Parse(reader.ReadToEnd(), "json");
            }
        }
    }
    /// <summary>
    /// Converts between guide text and CampaignDocument. Parse applies every limit and uniqueness
    /// rule, and Export writes text in a shape that Parse and MarkdownToJson read back.
    /// </summary>
    internal static class GuideCodec
    {
        /// <summary>
        /// A new serializer is built for each call. The 1 MiB JSON limit matches Parse's text cap,
        /// and RecursionLimit bounds nesting depth.
        /// </summary>
        internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024, RecursionLimit = 20 }; }
        internal static CampaignDocument Parse(string text, string format)
        {
            // The length is counted in UTF-16 characters, not bytes.
            if (text == null || text.Length == 0 || text.Length > 1024 * 1024) throw new ArgumentException("攻略檔案為空或超過 1 MB。");
            try
            {
                // Markdown is first rebuilt as JSON, so every check below applies to both formats.
                if (format.Equals("md", StringComparison.OrdinalIgnoreCase) || format.Equals("markdown", StringComparison.OrdinalIgnoreCase)) text = MarkdownToJson(text);
                else if (!format.Equals("json", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("僅支援 JSON 或 Markdown。");
                // Scans the raw text before deserializing, so a key repeated within one object is
                // rejected rather than silently resolved to a single value.
                RejectDuplicateJsonKeys(text);
                // Object rejects any root that did not deserialize to a dictionary, such as an
                // array or a string.
                Dictionary<string, object> root = Object(Serializer().DeserializeObject(text));
                // Keys requires exactly these four keys and no extras.
                Keys(root, "schema", "title", "acts", "searches");
                // Int accepts only a value boxed as int, so a fractional number or a string "1"
                // fails here.
                if (Int(root, "schema") != 1) throw new ArgumentException("攻略版本必須為 1。");
                CampaignDocument output = new CampaignDocument { Title = Text(root, "title", 180, false) };
                // stepIds lives outside the act loop, so a step ID must be unique across the whole
                // document, not just within its act.
                HashSet<string> stepIds = new HashSet<string>(StringComparer.Ordinal); HashSet<int> numbers = new HashSet<int>();
                // Allows at most 10 acts.
                foreach (object rawAct in Array(root, "acts", 10))
                {
                    Dictionary<string, object> rawActObject = Object(rawAct); Keys(rawActObject, "number", "title", "steps");
                    // numbers.Add returns false on a repeat, so a duplicate act number fails with
                    // the same message as an out-of-range one.
                    int number = Int(rawActObject, "number"); if (number < 1 || number > 10 || !numbers.Add(number)) throw new ArgumentException("章節必須是互不重複的 1 至 10。");
                    CampaignAct act = new CampaignAct { Number = number, Title = Text(rawActObject, "title", 180, false) };
                    // Allows at most 250 steps per act.
                    foreach (object rawStep in Array(rawActObject, "steps", 250))
                    {
                        Dictionary<string, object> rawStepObject = Object(rawStep); Keys(rawStepObject, "id", "title", "area", "areaIds", "detail", "optional");
                        // Text has already rejected empty, whitespace-only and control-character
                        // values, so $ cannot match before a trailing newline. The ID is therefore
                        // purely ASCII letters, digits, underscore, dot and hyphen, with no
                        // spaces.
                        string id = Text(rawStepObject, "id", 80, false); if (!Regex.IsMatch(id, "^[A-Za-z0-9_.-]+$") || !stepIds.Add(id)) throw new ArgumentException("每個任務 ID 必須唯一，且只使用英數字、底線、點與連字號。");
                        // Area may be empty. Detail allows up to 6000 characters and may contain
                        // CR, LF and tab.
                        CampaignStep step = new CampaignStep { Id = id, Title = Text(rawStepObject, "title", 180, false), Area = Text(rawStepObject, "area", 180, true), Detail = Text(rawStepObject, "detail", 6000, true, true) };
                        // The value must be a JSON true or false; the string "true" is rejected.
                        object optional = rawStepObject["optional"]; if (!(optional is bool)) throw new ArgumentException("optional 必須是布林值。"); step.Optional = (bool)optional;
                        // Allows up to 20 area IDs. Each must be a string that passes ValidAreaId
                        // with empty disallowed, and must be unique within its step.
                        foreach (object item in Array(rawStepObject, "areaIds", 20))
                        {
                            string areaId = item as string; if (areaId == null || !AreaSnapshotReader.ValidAreaId(areaId) || step.AreaIds.Contains(areaId, StringComparer.Ordinal)) throw new ArgumentException("區域 ID 無效或重複。");
                            step.AreaIds.Add(areaId);
                        }
                        act.Steps.Add(step);
                    }
                    // An act with no steps is rejected.
                    if (act.Steps.Count == 0) throw new ArgumentException("每一章至少要有一個步驟。"); output.Acts.Add(act);
                }
                // There are at most 10 acts, each distinct and numbered 1 to 10, so a count of 10
                // means exactly acts 1 through 10. Sorting makes their order independent of the
                // input order.
                if (output.Acts.Count != 10) throw new ArgumentException("攻略必須包含完整的 1 至 10 章。"); output.Acts.Sort((a, b) => a.Number.CompareTo(b.Number));
                // Allows at most 80 searches.
                foreach (object rawSearch in Array(root, "searches", 80))
                {
                    Dictionary<string, object> rawSearchObject = Object(rawSearch); Keys(rawSearchObject, "name", "pattern", "note");
                    RegexSearch search = new RegexSearch { Name = Text(rawSearchObject, "name", 100, false), Pattern = Text(rawSearchObject, "pattern", 512, false), Note = Text(rawSearchObject, "note", 1500, true, true) };
                    // The Regex is built only to test the pattern and is then discarded. An
                    // invalid pattern throws ArgumentException, which the catch rewraps with the
                    // guide-format prefix.
                    new Regex(search.Pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); output.Searches.Add(search);
                }
                return output;
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is KeyNotFoundException || exception is FormatException || exception is OverflowException || exception is ArgumentException)
            { throw new ArgumentException("攻略格式無效：" + exception.Message, exception); }
        }
        /// <summary>
        /// Mirrors the exact key names and nesting that Parse checks, so exported JSON parses back
        /// unchanged. Markdown is written line by line in the layout that MarkdownToJson reads.
        /// </summary>
        internal static string Export(CampaignDocument document, string format)
        {
            // The key names must stay identical to those passed to Keys in Parse, because
            // MarkdownToJson feeds this JSON straight into Parse.
            var root = new Dictionary<string, object>
            {
                { "schema", 1 }, { "title", document.Title },
                { "acts", document.Acts.Select(a => new { number = a.Number, title = a.Title, steps = a.Steps.Select(s => new { id = s.Id, title = s.Title, area = s.Area, areaIds = s.AreaIds, detail = s.Detail, optional = s.Optional }).ToArray() }).ToArray() },
                { "searches", document.Searches.Select(s => new { name = s.Name, pattern = s.Pattern, note = s.Note }).ToArray() }
            };
            // Serialization runs for both formats, so the serializer's 1 MiB limit also applies to
            // Markdown export.
            string json = Serializer().Serialize(root);
            if (format.Equals("json", StringComparison.OrdinalIgnoreCase)) return json;
            if (!format.Equals("md", StringComparison.OrdinalIgnoreCase) && !format.Equals("markdown", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("僅支援 JSON 或 Markdown。");
            StringBuilder output = new StringBuilder("# " + document.Title + "\n\n");
            foreach (CampaignAct act in document.Acts)
            {
                // Writes "number | title". MarkdownToJson splits at the first " | ", and a numeric
                // left side contains none.
                output.Append("## ").Append(act.Number).Append(" | ").Append(act.Title).Append("\n\n");
                foreach (CampaignStep step in act.Steps)
                {
                    // Step IDs contain no spaces, so the first " | " always falls right after the
                    // ID, even when the title contains " | ".
                    output.Append("### ").Append(step.Id).Append(" | ").Append(step.Title).Append('\n');
                    // These labels must match the prefixes MarkdownToJson recognizes. Valid area
                    // IDs contain no commas, so joining them with commas splits back cleanly.
                    output.Append("地區: ").Append(step.Area).Append("\n區域ID: ").Append(String.Join(",", step.AreaIds)).Append("\n選做: ").Append(step.Optional ? "true" : "false").Append('\n');
                    // Detail is written as quoted lines, followed by a blank line that the reader
                    // skips.
                    Quote(output, step.Detail); output.Append('\n');
                }
            }
            // This exact heading is what switches MarkdownToJson into search mode.
            output.Append("## 搜尋規則\n\n");
            foreach (RegexSearch search in document.Searches)
            {
                // A search heading has no " | " split, and on read the whole heading text becomes
                // the name.
                output.Append("### ").Append(search.Name).Append("\n規則: ").Append(search.Pattern).Append('\n'); Quote(output, search.Note); output.Append('\n');
            }
            return output.ToString();
        }
        /// <summary>
        /// Prefixes every line with "&gt; ", including empty ones. Example: "a\n\nb" becomes "&gt;
        /// a", "&gt; ", "&gt; b", and an empty value becomes a single "&gt; ". The reader keeps
        /// those empty lines because "&gt; " is never blank.
        /// </summary>
        private static void Quote(StringBuilder output, string value) { foreach (string line in value.Replace("\r\n", "\n").Split('\n')) output.Append("> ").Append(line).Append('\n'); }
        /// <summary>
        /// Walks the lines as a state machine tracking the current act, step or search, builds a
        /// CampaignDocument, and returns Export's JSON. Limits and required values are left to
        /// Parse's later checks.
        /// </summary>
        private static string MarkdownToJson(string markdown)
        {
            CampaignDocument document = new CampaignDocument(); CampaignAct currentAct = null; CampaignStep currentStep = null; RegexSearch currentSearch = null; bool searchMode = false; bool title = false; List<string> detail = new List<string>();
            // Flushes the buffered quote lines into the current step's Detail or the current
            // search's Note, then clears the buffer. It runs before each new heading and once at
            // the end. A step with no quote lines gets an empty Detail.
            Action attach = () => { if (currentStep != null) currentStep.Detail = String.Join("\n", detail); if (currentSearch != null) currentSearch.Note = String.Join("\n", detail); detail.Clear(); };
            // After CRLF is normalized, TrimEnd drops a stray trailing CR. Blank lines are
            // skipped, so an empty line inside a quote survives only when written as "> ".
            foreach (string raw in markdown.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.TrimEnd('\r'); if (line.Length == 0) continue;
                // The "# " title may appear only once and only before any act or the search
                // section. Each heading flushes the pending quote first, and acts are rejected
                // once the search section has started.
                if (line.StartsWith("# ", StringComparison.Ordinal)) { if (title || currentAct != null || searchMode) throw new ArgumentException("Markdown 主標題重複或位置錯誤。"); document.Title = line.Substring(2); title = true; }
                else if (line == "## 搜尋規則") { attach(); currentStep = null; currentSearch = null; currentAct = null; if (searchMode) throw new ArgumentException("搜尋規則區段重複。"); searchMode = true; }
                else if (line.StartsWith("## ", StringComparison.Ordinal)) { attach(); currentStep = null; currentSearch = null; if (searchMode) throw new ArgumentException("章節必須放在搜尋規則之前。"); string[] parts = SplitHeading(line.Substring(3)); int number; if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out number)) throw new ArgumentException("章節標題需為 ## 數字 | 名稱。"); currentAct = new CampaignAct { Number = number, Title = parts[1] }; document.Acts.Add(currentAct); }
                else if (line.StartsWith("### ", StringComparison.Ordinal)) { attach(); currentStep = null; currentSearch = null; if (searchMode) { currentSearch = new RegexSearch { Name = line.Substring(4) }; document.Searches.Add(currentSearch); } else { if (currentAct == null) throw new ArgumentException("步驟前必須有章節。"); string[] parts = SplitHeading(line.Substring(4)); currentStep = new CampaignStep { Id = parts[0], Title = parts[1] }; currentAct.Steps.Add(currentStep); } }
                else if (line.StartsWith("> ", StringComparison.Ordinal)) { if (currentStep == null && currentSearch == null) throw new ArgumentException("說明位置錯誤。"); detail.Add(line.Substring(2)); }
                else if (currentStep != null && line.StartsWith("地區: ", StringComparison.Ordinal)) currentStep.Area = line.Substring(4);
                else if (currentStep != null && line.StartsWith("區域ID: ", StringComparison.Ordinal)) currentStep.AreaIds = line.Substring(6).Split(',').Select(s => s.Trim()).Where(s => s.Length != 0).ToList();
                else if (currentStep != null && line.StartsWith("選做: ", StringComparison.Ordinal)) { bool optional; if (!Boolean.TryParse(line.Substring(4), out optional)) throw new ArgumentException("選做需為 true 或 false。"); currentStep.Optional = optional; }
                else if (currentSearch != null && line.StartsWith("規則: ", StringComparison.Ordinal)) currentSearch.Pattern = line.Substring(4);
                else throw new ArgumentException("Markdown 行無法辨識，請沿用匯出格式：" + line.Substring(0, Math.Min(60, line.Length)));
            }
            // The final flush attaches the quote lines of the last step or search.
            attach(); return Export(document, "json");
        }
        /// <summary>
        /// index &lt; 1 rejects a missing separator and an empty left side. Example: "12 | Town |
        /// North" gives "12" and "Town | North".
        /// </summary>
        private static string[] SplitHeading(string text) { int index = text.IndexOf(" | ", StringComparison.Ordinal); if (index < 1) throw new ArgumentException("標題需使用 ID | 名稱。"); return new[] { text.Substring(0, index), text.Substring(index + 3) }; }
        internal static Dictionary<string, object> Object(object raw) { return raw as Dictionary<string, object> ?? throw new ArgumentException("預期 JSON 物件。"); }
        /// <summary>
        /// Keys has already ensured the key exists. A null, non-array or too-long value is
        /// rejected.
        /// </summary>
        internal static object[] Array(Dictionary<string, object> raw, string key, int maximum) { object[] result = raw[key] as object[]; if (result == null || result.Length > maximum) throw new ArgumentException(key + " 陣列無效或過長。"); return result; }
        /// <summary>
        /// When empty is true, empty or whitespace-only text is allowed. Multiline allows only CR,
        /// LF and tab among control characters; every other control character is always rejected.
        /// </summary>
        internal static string Text(Dictionary<string, object> raw, string key, int maximum, bool empty, bool multiline = false) { string value = raw[key] as string; if (value == null || value.Length > maximum || (!empty && String.IsNullOrWhiteSpace(value)) || value.Any(c => Char.IsControl(c) && (!multiline || (c != '\r' && c != '\n' && c != '\t')))) throw new ArgumentException(key + " 文字無效。"); return value; }
        /// <summary>
        /// Requires a value boxed as int.
        /// </summary>
        internal static int Int(Dictionary<string, object> raw, string key) { object value = raw[key]; if (!(value is int)) throw new ArgumentException(key + " 必須為整數。"); return (int)value; }
        /// <summary>
        /// Matching count plus containment of every key means the set is exactly these keys.
        /// </summary>
        private static void Keys(Dictionary<string, object> raw, params string[] keys) { if (raw.Count != keys.Length || keys.Any(k => !raw.ContainsKey(k))) throw new ArgumentException("JSON 欄位不符合攻略格式。"); }

        /// <summary>
        /// Tracks JSON object keys with a stack of sets, one per open brace. A string followed,
        /// after whitespace, by a colon is a key of the innermost object. Example:
        /// {"a":1,"b":{"a":2}} passes because the inner "a" is in its own set, while {"a":1,"a":2}
        /// throws.
        /// </summary>
        private static void RejectDuplicateJsonKeys(string text)
        {
            var scopes = new Stack<HashSet<string>>();
            for (int index = 0; index < text.Length; index++)
            {
                char c = text[index];
                if (c == '{') { scopes.Push(new HashSet<string>(StringComparer.Ordinal)); continue; }
                if (c == '}') { if (scopes.Count > 0) scopes.Pop(); continue; }
                // Braces inside strings never reach the checks above, because this branch consumes
                // the whole string.
                if (c != '"') continue;
                int start = index++;
                while (index < text.Length)
                {
                    // A backslash skips the escaped character, so \" does not end the string.
                    if (text[index] == '\\') { index += 2; continue; }
                    if (text[index] == '"') break;
                    index++;
                }
                int next = index + 1;
                while (next < text.Length && Char.IsWhiteSpace(text[next])) next++;
                // Keys are tracked only inside an object, and a string not followed by a colon is
                // treated as a value.
                if (next < text.Length && text[next] == ':' && scopes.Count > 0)
                {
                    string key = Serializer().Deserialize<string>(text.Substring(start, index - start + 1));
                    if (!scopes.Peek().Add(key)) throw new ArgumentException("JSON 欄位重複：" + key);
                }
            }
        }
    }

    /// <summary>
    /// Holds one accepted area reading. Its defaults are the unavailable state with an empty area.
    /// </summary>
    internal sealed class AreaSnapshot { internal long Sequence { get; set; } internal long UpdatedUtcTicks { get; set; } internal string Status { get; set; } = "unavailable"; internal int ProcessId { get; set; } internal long ProcessStartUtcTicks { get; set; } internal string AreaId { get; set; } = ""; internal bool IsHideout { get; set; } }
    /// <summary>
    /// Pairs the read outcome with the snapshot, which is null for Invalid, and a status message.
    /// </summary>
    internal sealed class AreaReadResult { internal AreaReadKind Kind { get; } internal AreaSnapshot Snapshot { get; } internal string Message { get; } internal AreaReadResult(AreaReadKind kind, AreaSnapshot snapshot, string message) { Kind = kind; Snapshot = snapshot; Message = message; } }
    /// <summary>
    /// Checks a small state file against a fixed session and parent process, and remembers the last
    /// accepted reading. This lets repeated or older sequence numbers be recognized across calls.
    /// </summary>
    internal sealed class AreaSnapshotReader
    {
        private readonly string path; private readonly string session; private readonly int parentPid;
        /// <summary>
        /// lastSequence starts at 0 and accepted sequences start at 1, so the first reading always
        /// takes the new-reading path.
        /// </summary>
        private long lastSequence; private AreaSnapshot lastSnapshot; private string lastText = "";

        internal AreaSnapshotReader(string statePath, int parentPid, string session)
        {
            // Requires an absolute path, a positive parent process ID and a session of 1 to 128
            // characters.
            if (!Path.IsPathRooted(statePath) || parentPid <= 0 || String.IsNullOrEmpty(session) || session.Length > 128) throw new ArgumentException("區域連接參數無效。");
            path = Path.GetFullPath(statePath); this.parentPid = parentPid; this.session = session;
        }

        /// <summary>
        /// Opens the file with read, write and delete sharing, so the writer can keep updating or
        /// replacing it. Sizes from 1 to 8192 bytes are accepted. The strict UTF-8 decoder throws
        /// on bad bytes, and that error, a missing file and a denied access all become an Invalid
        /// result with a waiting message.
        /// </summary>
        internal AreaReadResult Read(DateTimeOffset now)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                { if (stream.Length <= 0 || stream.Length > 8192) return Invalid("區域資料大小無效。"); using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return Parse(reader.ReadToEnd(), now); }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is DecoderFallbackException)
            { return Invalid("等待 ELVIVIA 的唯讀區域資料。"); }
        }

        /// <summary>
        /// Expects one "[State]" section of exactly ten key=value lines. It then checks session
        /// identity, sequence order, status consistency and freshness. Only a New result updates
        /// the stored state, and ArgumentException from Number becomes a format error.
        /// </summary>
        internal AreaReadResult Parse(string text, DateTimeOffset now)
        {
            try
            {
                if (text.Length == 0 || text.Length > 8192) return Invalid("區域資料大小無效。");
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal); bool inState = false;
                foreach (string raw in text.Split('\n'))
                {
                    // The trim also strips a byte order mark, so a leading BOM does not break the
                    // header.
                    string line = raw.Trim(' ', '\t', '\r', '\uFEFF'); if (line.Length == 0) continue;
                    if (line == "[State]") { if (inState) return Invalid("區域資料區段重複。"); inState = true; continue; }
                    // Any line before "[State]", a line without "=", an empty key or a second
                    // bracketed header is rejected. A value may contain "=", since only the first
                    // one splits.
                    int separator = line.IndexOf('='); if (!inState || separator <= 0 || line.StartsWith("[", StringComparison.Ordinal)) return Invalid("區域資料格式無效。");
                    string key = line.Substring(0, separator).Trim(); string value = line.Substring(separator + 1).Trim(); if (values.ContainsKey(key)) return Invalid("區域資料欄位重複。");
                    foreach (char c in value) if (Char.IsControl(c)) return Invalid("區域資料包含無效字元。"); values.Add(key, value);
                }
                string[] required = { "Protocol", "Session", "ParentProcessId", "Sequence", "UpdatedUtcTicks", "Status", "ProcessId", "ProcessStartUtcTicks", "AreaId", "IsHideout" };
                if (values.Count != required.Length) return Invalid("區域資料欄位不完整。"); foreach (string key in required) if (!values.ContainsKey(key)) return Invalid("區域資料欄位不完整。");
                // Number throws on non-digit text, which the catch reports as a format error.
                if (values["Protocol"] != "1" || values["Session"] != session || Number(values["ParentProcessId"]) != parentPid) return Invalid("區域資料不屬於目前的 ELVIVIA 連接。");
                long sequence = Number(values["Sequence"]), updated = Number(values["UpdatedUtcTicks"]), pid = Number(values["ProcessId"]), processStart = Number(values["ProcessStartUtcTicks"]);
                // Number already rules out negatives. The upper bounds keep the int cast below
                // safe and the ticks within DateTime's range.
                if (sequence < 1 || pid > Int32.MaxValue || processStart > DateTime.MaxValue.Ticks || updated > DateTime.MaxValue.Ticks) return Invalid("區域資料數值無效。");
                if (sequence < lastSequence) return Invalid("已忽略過期的區域資料。");
                // A repeated sequence is accepted only when the text is character-for-character
                // identical to the last accepted one. It is then rechecked for freshness against
                // the new now and returned as Same.
                if (sequence == lastSequence)
                {
                    if (text != lastText || lastSnapshot == null) return Invalid("已忽略重複序號的不同資料。");
                    if (!Fresh(lastSnapshot, now)) return Invalid("區域資料已過期；等待更新。"); return new AreaReadResult(AreaReadKind.Same, lastSnapshot, StateMessage(lastSnapshot));
                }
                string status = values["Status"]; if (status != "ready" && status != "unavailable" && status != "disconnected") return Invalid("區域狀態無效。");
                // Only non-ready states may have an empty area, and the check below then requires
                // those states to be empty.
                string area = values["AreaId"]; if (!ValidAreaId(area, status != "ready") || (values["IsHideout"] != "0" && values["IsHideout"] != "1")) return Invalid("區域識別資料無效。");
                // A ready state must carry a positive process ID, process start and update time.
                if (status == "ready" && (pid <= 0 || processStart <= 0 || updated <= 0)) return Invalid("區域程序身分尚未核實。");
                if (status != "ready" && area.Length != 0) return Invalid("未核實狀態不得包含區域。");
                AreaSnapshot snapshot = new AreaSnapshot { Sequence = sequence, UpdatedUtcTicks = updated, Status = status, ProcessId = (int)pid, ProcessStartUtcTicks = processStart, AreaId = area, IsHideout = values["IsHideout"] == "1" };
                // A stale snapshot is not stored, so a later reading with the same sequence is
                // again treated as new.
                if (!Fresh(snapshot, now)) return Invalid("區域資料已過期；等待更新。");
                lastSequence = sequence; lastText = text; lastSnapshot = snapshot; return new AreaReadResult(AreaReadKind.New, snapshot, StateMessage(snapshot));
            }
            catch (ArgumentException) { return Invalid("區域資料格式無效。"); }
        }

        /// <summary>
        /// Non-ready states never expire. For ready, the age must fall between -100 ms and 2500 ms.
        /// Example: an update 2 s old is 20,000,000 ticks and passes, while one 3 s old is
        /// 30,000,000 and fails.
        /// </summary>
        private static bool Fresh(AreaSnapshot snapshot, DateTimeOffset now) { if (snapshot.Status != "ready") return true; long age = now.UtcDateTime.Ticks - snapshot.UpdatedUtcTicks; return age >= -100 * TimeSpan.TicksPerMillisecond && age <= 2500 * TimeSpan.TicksPerMillisecond; }
        private static string StateMessage(AreaSnapshot snapshot) { return snapshot.Status == "ready" ? "區域已連接" : (snapshot.Status == "disconnected" ? "POE 已斷線；到達提示暫停。" : "等待核實目前區域；到達提示暫停。"); }
        private static AreaReadResult Invalid(string message) { return new AreaReadResult(AreaReadKind.Invalid, null, message); }
        /// <summary>
        /// Accepts 1 to 19 ASCII digits. A 19-digit value above Int64.MaxValue, such as
        /// "9999999999999999999", fails TryParse and throws.
        /// </summary>
        private static long Number(string text) { if (text.Length == 0 || text.Length > 19) throw new ArgumentException(); foreach (char c in text) if (c < '0' || c > '9') throw new ArgumentException(); long value; if (!Int64.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) throw new ArgumentException(); return value; }
        internal static bool ValidAreaId(string value, bool emptyAllowed = false)
        {
            // An empty value passes only when emptyAllowed is true. Otherwise up to 128 characters
            // from ASCII letters, digits, underscore, hyphen, slash and dot are allowed.
            if (value.Length == 0) return emptyAllowed; if (value.Length > 128) return false;
            foreach (char c in value) if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '/' || c == '.')) return false;
            return true;
        }
    }

    internal static class ExileLayouts
    {
        /// <summary>
        /// Returns the indexed files whose name starts with the area ID plus a space, ignoring
        /// case, and whose last space-separated token has no underscore. Example: "abc 2.png" is
        /// kept and "abc 2_1.png" is dropped. The result is sorted ordinally.
        /// </summary>
        internal static string[] BuiltInRootClues(string areaId)
        {
            return BuiltInImages.Value.Keys
                .Where(file => file.StartsWith(areaId + " ", StringComparison.OrdinalIgnoreCase) && !LayoutKey(file).Contains("_"))
                .OrderBy(file => file, StringComparer.Ordinal).ToArray();
        }
        /// <summary>
        /// Takes the last space-separated token of the name without its extension, so "abc 2_1.png"
        /// gives "2_1".
        /// </summary>
        internal static string LayoutKey(string file) { return Path.GetFileNameWithoutExtension(file).Split(' ').Last(); }

        /// <summary>
        /// Only indexed file names are read, and the embedded zip is opened again on each call.
        /// OnLoad decodes the whole image during EndInit, so the streams can be disposed
        /// afterwards. Freeze lets the image be used from other threads.
        /// </summary>
        internal static System.Windows.Media.Imaging.BitmapImage ReadImage(string file, int decodeWidth)
        {
            if (!BuiltInImages.Value.ContainsKey(file)) throw new IOException("布局索引找不到這張圖。");
            using (Stream stream = typeof(ExileLayouts).Assembly.GetManifestResourceStream("Elvivia.Leveling.act-layouts.zip") ?? throw new IOException("找不到內建布局圖庫。"))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
            {
                System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry(file) ?? throw new IOException("內建布局圖檔遺失。");
                using (Stream entryStream = entry.Open())
                using (MemoryStream pngStream = new MemoryStream())
                {
                    // The position is rewound so decoding starts at the first copied byte.
                    entryStream.CopyTo(pngStream); pngStream.Position = 0;
                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.DecodePixelWidth = decodeWidth; image.StreamSource = pngStream; image.EndInit(); image.Freeze(); return image;
                }
            }
        }
        /// <summary>
        /// Lazy with its default mode loads the index once, on first use. The dictionary uses the
        /// default case-sensitive comparer, so ReadImage's lookup is case-sensitive even though
        /// BuiltInRootClues matches prefixes ignoring case.
        /// </summary>
        private static readonly Lazy<Dictionary<string, string>> BuiltInImages = new Lazy<Dictionary<string, string>>(delegate()
        {
            using (Stream stream = typeof(ExileLayouts).Assembly.GetManifestResourceStream("Elvivia.Leveling.layout-index.json") ?? throw new IOException("找不到區域布局索引。"))
            using (StreamReader reader = new StreamReader(stream)) { return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd()); }
        });
    }

    /// <summary>
    /// Turns polled key states into a toggled panel, a middle-click press and single-step
    /// scrolling. Presses are detected as edges against the previous sample.
    /// </summary>
    internal sealed class ExileHotkeyState {
        private IntPtr previousWindow; private int previousPid; private long previousStart; private bool previousTab, previousMiddle, previousPageUp, previousPageDown, tabOpen;
        /// <summary>
        /// An edge counts only when the process identity and window match the previous sample and
        /// modified is false. Scroll is -1 for a Page Up press and 1 for a Page Down press.
        /// </summary>
        internal (bool Shown, bool MiddleClick, int Scroll) Sample(IntPtr window, int gamePid, long gameStart, bool tab, bool middle, bool modified, bool tabEnabled, bool middleEnabled, bool pageUp = false, bool pageDown = false) {
            // A gamePid or gameStart of zero or less never matches, so the first sample after any
            // process change cannot trigger anything.
            bool sameProcess = gamePid > 0 && gameStart > 0 && gamePid == previousPid && gameStart == previousStart; bool sameWindow = sameProcess && window != IntPtr.Zero && window == previousWindow && !modified;
            // Example: tab values false, true, true, false, true open the panel at the second
            // sample and close it at the fifth. Disabling tab or a process change closes it.
            if (!sameProcess || !tabEnabled) tabOpen = false; else if (sameWindow && tab && !previousTab) tabOpen = !tabOpen; bool middlePressed = sameWindow && middleEnabled && middle && !previousMiddle; int scroll = 0;
            // Scrolling works only while the panel is open and tab is released. If both page keys
            // are held, scroll is 0.
            if (sameWindow && tabOpen && !tab && pageUp != pageDown) { if (pageUp && !previousPageUp) scroll = -1; if (pageDown && !previousPageDown) scroll = 1; }
            // Previous values are stored on every call, so a key still held after a window switch
            // does not register as a new press.
            previousWindow = window; previousPid = gamePid; previousStart = gameStart; previousTab = tab; previousMiddle = middle; previousPageUp = pageUp; previousPageDown = pageDown;
            // Shown also requires a non-zero window, even when the panel is toggled open.
            return (tabOpen && window != IntPtr.Zero, middlePressed, scroll);
        }
    }
}
