using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elvivia.Trade
{
    /// <summary>
    /// The bundled official stat lists (data/trade-stats-zh.json and data/trade-stats-en.json),
    /// indexed by language, kind and text with every number replaced by "#".
    /// </summary>
    internal sealed class RareAffixCatalog
    {
        internal sealed record Entry(string Id, string Kind, string Text);
        static readonly Regex Number = new Regex(@"[0-9]+(?:\.[0-9]+)?", RegexOptions.CultureInvariant);
        static readonly Regex Spaces = new Regex(@"[ \t]+", RegexOptions.CultureInvariant);
        readonly Dictionary<string, List<Entry>> index = new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);

        internal static RareAffixCatalog LoadBundled(string baseDirectory)
        {
            var catalog = new RareAffixCatalog();
            foreach (var source in new[] { ("zh-TW", "trade-stats-zh.json"), ("en", "trade-stats-en.json") })
            {
                var info = new FileInfo(Path.Combine(baseDirectory, "data", source.Item2));
                if (!info.Exists || info.Length < 10 || info.Length > 16L * 1024 * 1024)
                    throw new InvalidDataException("缺少或無法讀取官方詞綴資料：" + source.Item2);
                catalog.Read(File.ReadAllText(info.FullName, new UTF8Encoding(false, true)), source.Item1);
            }
            return catalog;
        }

        void Read(string json, string language)
        {
            var root = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 24 }.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("result", out var sections) || !(sections is object[] groups))
                throw new InvalidDataException("官方詞綴資料格式無法辨識。");
            foreach (var group in groups.OfType<Dictionary<string, object>>())
            {
                if (!group.TryGetValue("entries", out var entries) || !(entries is object[] rows)) continue;
                foreach (var row in rows.OfType<Dictionary<string, object>>())
                {
                    // Each entry names its kind, as in "explicit.stat_3299347043" of type "explicit".
                    if (!(row.TryGetValue("id", out var id) && id is string statId && row.TryGetValue("text", out var text) &&
                          text is string statText && row.TryGetValue("type", out var type) && type is string kind)) continue;
                    var key = language + "\0" + kind + "\0" + Normalize(statText);
                    if (!index.TryGetValue(key, out var list)) index[key] = list = new List<Entry>();
                    if (!list.Any(e => e.Id == statId)) list.Add(new Entry(statId, kind, statText));
                }
            }
        }

        /// <summary>
        /// Every stat of that kind whose text equals the affix text once the numbers are taken out;
        /// several lines of one affix come joined by "\n".
        /// </summary>
        internal IReadOnlyList<Entry> Match(string language, string kind, string text) =>
            index.TryGetValue(language + "\0" + kind + "\0" + Normalize(text), out var list) ? list : (IReadOnlyList<Entry>)Array.Empty<Entry>();

        /// <summary>
        /// Viscera lines carry no kind, so explicit and implicit stats are both tried.
        /// </summary>
        internal IReadOnlyList<Entry> MatchViscera(string language, string text) =>
            Match(language, "explicit", text).Concat(Match(language, "implicit", text)).ToList();

        static string Normalize(string text) =>
            Spaces.Replace(Number.Replace(text.Replace("\r\n", "\n"), "#"), " ").Trim();
    }
}
