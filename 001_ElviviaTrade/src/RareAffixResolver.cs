/*
 * Turns a parsed item's affix lines into trade-site stat filters and rewrites a copied search to
 * use them. Resolve scans metadata.Mods greedily, matching runs of consecutive same-kind lines
 * against the catalog and keeping the widest run that matches. A match with one ID goes into a
 * single "and" group, and a match with several IDs becomes a "count" group that needs at least one
 * of them. The original query JSON is then decoded and its stats are replaced. In the fallback the
 * rest of the query is reduced to its status; otherwise the query is limited to rare rarity. The
 * result is re-encoded, checked through TradeUrls.TrySearch and returned in a RareAffixResult with
 * counts for Summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Elvivia.Trade
{
    // Result of resolving copied affix text back to stat IDs.
    internal sealed record RareAffixResult(TradeSearch Search, int MatchedCount, int TotalCount,
        IReadOnlyList<string> Unmatched, IReadOnlyList<string> Ambiguous)
    {
        internal bool IsFallback { get; init; }
        /// <summary>
        /// Needs at least one line and every line matched, so 3/3 with nothing unmatched is
        /// complete and 0/0 is not.
        /// </summary>
        internal bool Complete => TotalCount > 0 && MatchedCount == TotalCount && Unmatched.Count == 0;
        /// <summary>
        /// Reports matched/total lines, then the number of ambiguous groups, then either the
        /// unmatched count or, when the total is zero, that no affix text was recognised.
        /// </summary>
        internal string Summary => (IsFallback ? "詞綴搜尋：已帶入 " : "金裝詞綴：已帶入 ") + MatchedCount + "/" + TotalCount +
            " 行（只比對詞綴種類，不限制數值）" + (Ambiguous.Count > 0 ? "；同文字詞綴以任一相符比對 " + Ambiguous.Count + " 組" : "") +
            (Unmatched.Count > 0 ? "；另有 " + Unmatched.Count + " 行無法對應，請檢查" : TotalCount == 0 ? "；沒有可辨識的詞綴文字" : "");
    }

    // Adds affix filters to the copied query; outside the fallback the search
    // is also restricted to rare items.
    internal static class RareAffixResolver
    {
        internal static RareAffixResult Resolve(TradeSearch original, RareAffixMetadata metadata, RareAffixCatalog catalog)
        {
            if (original is null || metadata is null || catalog is null) throw new ArgumentNullException();
            if (!metadata.ValidFallback()) throw new System.IO.InvalidDataException("詞綴備援查詢的物品種類或稀有度無效。");
            var filters = new List<object>(); var counts = new List<object>();
            var unmatched = new List<string>(); var ambiguous = new List<string>();
            var counted = new HashSet<string>(StringComparer.Ordinal);
            int matchedLines = 0;
            // The loop body advances i itself, by the matched width or by one for an unmatched
            // line.
            for (int i = 0; i < metadata.Mods.Count;)
            {
                var mod = metadata.Mods[i];
                IReadOnlyList<RareAffixCatalog.Entry> matches = Array.Empty<RareAffixCatalog.Entry>();
                int len = 0; var joined = ""; var matchedText = "";
                // Widths 1 to 6 are all tried, so the longest match wins. If both "A" and "A\nB"
                // match, len ends as 2. The scan stops at a change of Kind or at the end of the
                // list.
                for (int width = 1; width <= 6 && i + width <= metadata.Mods.Count; width++)
                {
                    var part = metadata.Mods[i + width - 1]; if (part.Kind != mod.Kind) break;
                    joined += (width == 1 ? "" : "\n") + part.Text;
                    // Viscera items in the fallback with kind "any" use the separate viscera
                    // matcher.
                    var found = metadata.IsFallback && metadata.IsViscera && mod.Kind == "any"
                        ? catalog.MatchViscera(metadata.Language, joined)
                        : catalog.Match(metadata.Language, mod.Kind, joined);
                    if (found.Count > 0) { matches = found; len = width; matchedText = joined; }
                }
                if (len == 0) { unmatched.Add(mod.Text); i++; continue; }
                // More than 12 candidates is reported as unmatched. All len lines are skipped
                // together and are not added to matchedLines.
                if (matches.Count > 12)
                {
                    // An affix with too many same-text IDs is not a good filter.
                    unmatched.Add(matchedText + "（同文字候選過多）"); i += len; continue;
                }
                matchedLines += len; i += len;
                // The key is the sorted ID set, so a repeated candidate set adds no second filter,
                // although its lines still count as matched.
                var key = string.Join("|", matches.Select(e => e.Id).OrderBy(id => id, StringComparer.Ordinal));
                if (!counted.Add(key)) continue;
                if (matches.Count == 1) filters.Add(Filter(matches[0].Id));
                else
                {
                    // Any one of the same-text IDs may match the item.
                    counts.Add(new Dictionary<string, object>
                    {
                        ["type"] = "count", ["value"] = new Dictionary<string, object> { ["min"] = 1 },
                        ["filters"] = matches.Select(e => Filter(e.Id)).ToArray()
                    });
                    ambiguous.Add(matchedText + "（" + matches.Count + " 個同文字 ID 任一相符）");
                }
            }
            // A fallback with no matched lines returns the original search unchanged.
            if (metadata.IsFallback && matchedLines == 0) return new RareAffixResult(original, 0, metadata.Mods.Count, unmatched.AsReadOnly(), ambiguous.AsReadOnly()) { IsFallback = true };

            var serializer = new JavaScriptSerializer { MaxJsonLength = 24000, RecursionLimit = 32 };
            // Plus signs become %20 first because UnescapeDataString does not turn '+' into a
            // space.
            var rawJson = Uri.UnescapeDataString(original.EncodedQuery.Replace("+", "%20"));
            if (!(serializer.DeserializeObject(rawJson) is Dictionary<string, object> root) ||
                !(root.TryGetValue("query", out var query) && query is Dictionary<string, object> q))
                throw new System.IO.InvalidDataException("原查詢格式無效。");
            // The "and" group comes first even when it is empty; the count groups follow it.
            var stats = new List<object> { new Dictionary<string, object> { ["type"] = "and", ["filters"] = filters.ToArray() } };
            stats.AddRange(counts);
            if (metadata.IsFallback)
            {
                // Only the copied trade status is retained.
                var kept = new Dictionary<string, object>();
                if (q.TryGetValue("status", out var status)) kept["status"] = status;
                q = kept; root["query"] = q;
            }
            else
            {
                // Restrict the copied query to rare items.
                var typeFilters = GetDictionary(GetDictionary(GetDictionary(q, "filters"), "type_filters"), "filters");
                // GetDictionary creates any missing level of filters.type_filters.filters before
                // rarity is set.
                typeFilters["rarity"] = new Dictionary<string, object> { ["option"] = "rare" };
            }
            // Overwrites any stats already present in the copied query.
            q["stats"] = stats.ToArray();
            var encoded = Uri.EscapeDataString(serializer.Serialize(root));
            // The league is added as an escaped path segment only when it is non-empty.
            var prefix = "https://pathofexile.tw/trade/search" + (original.League.Length == 0 ? "" : "/" + Uri.EscapeDataString(original.League));
            if (!TradeUrls.TrySearch(prefix + "?q=" + encoded, out var url, out var err))
                throw new System.IO.InvalidDataException("詞綴查詢超出支援範圍：" + err);
            return new RareAffixResult(url, matchedLines, metadata.Mods.Count, unmatched.AsReadOnly(), ambiguous.AsReadOnly()) { IsFallback = metadata.IsFallback };
        }
        private static Dictionary<string, object> Filter(string id) => new Dictionary<string, object> { ["id"] = id };
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> parent, string key)
        {
            // A missing key, or a value that is not a dictionary, is replaced by a new empty
            // dictionary stored in the parent.
            if (parent.TryGetValue(key, out var v) && v is Dictionary<string, object> d) return d;
            d = new Dictionary<string, object>(); parent[key] = d; return d;
        }
    }

}
