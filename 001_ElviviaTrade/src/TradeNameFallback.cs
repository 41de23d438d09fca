/*
 * Rewrites a trade search's free-text query into a different single-field search. TryExact swaps a
 * bare term for the official type or name spelling the catalog resolves it to. TryCreate takes the
 * first non-blank name text, drops its first word and searches for the rest, using an official
 * spelling when one matches. Both methods decode the URL-encoded JSON query, replace the query
 * with one keeping only status and the new field, re-encode it into a search URL and validate it
 * through TradeUrls.TrySearch. Malformed input yields false with a null search instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Elvivia.Trade {
internal static class TradeNameFallback {
    private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);

    // Replaces a free-text term with the official name or type it resolves to.
    // Returns false if the supplied search is not a bare term.
    internal static bool TryExact(TradeSearch original, TradeItemCatalog catalog, string language, out TradeSearch search, out string exactName) {
        search = null;
        exactName = "";
        // Only the two languages the catalog loads are accepted. Any other value returns false
        // before parsing.
        if (original == null || catalog == null || (language != "zh-TW" && language != "en")
            || original.EncodedQuery.Length > 24000 || !TradeUrls.ValidLeague(original.League, true)) {
            return false;
        }
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 24000, RecursionLimit = 32 };
            var payload = Uri.UnescapeDataString(original.EncodedQuery.Replace("+", "%20"));
            var root = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            object queryValue;
            if (root == null || !root.TryGetValue("query", out queryValue)
                || !(queryValue is Dictionary<string, object> query)) {
                return false;
            }
            object rawTerm;
            if (!query.TryGetValue("term", out rawTerm) || !(rawTerm is string termText)
                || termText.Length > 1024 || termText.Any(char.IsControl)) {
                return false;
            }
            // The term must stand alone. A name or type key, even an empty one, means this is not
            // a bare term search.
            foreach (var conflict in new[] { "name", "type" }) {
                if (query.ContainsKey(conflict)) {
                    return false;
                }
            }
            // Only whitespace is collapsed here. TryResolveIdentity applies full normalization and
            // still prefers the exact spelling.
            var candidate = Spaces.Replace(termText, " ").Trim();
            string key;
            string canonical;
            if (candidate.Length == 0 || !catalog.TryResolveIdentity(candidate, language, out key, out canonical)) {
                return false;
            }
            var exact = new Dictionary<string, object>();
            object status;
            if (query.TryGetValue("status", out status)) {
                exact["status"] = status;
            }
            // The key is "type" or "name", as returned by TryResolveIdentity. A term "  Foo   Bar
            // " that matches the type "Foo Bar" becomes {"type": "Foo Bar"} plus any status.
            exact[key] = canonical;
            // Filters and other query keys are dropped, while the root's other top-level keys are
            // kept.
            root["query"] = exact;
            var exactPath = "https://pathofexile.tw/trade/search" +
                (original.League.Length == 0 ? "" : "/" + Uri.EscapeDataString(original.League)) +
                "?q=" + Uri.EscapeDataString(serializer.Serialize(root));
            if (!TradeUrls.TrySearch(exactPath, out var exactSearch, out _)) {
                return false;
            }
            search = exactSearch;
            exactName = canonical;
            return true;
        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is UriFormatException) {
            return false;
        }
    }

    /// <summary>
    /// Returns false for queries the catalog already knows, for names without an inner space, and
    /// for any malformed input.
    /// </summary>
    internal static bool TryCreate(TradeSearch original, TradeItemCatalog catalog, string language, out TradeSearch search, out string shortenedName) {
        search = null;
        shortenedName = "";
        if (original == null || catalog == null || (language != "zh-TW" && language != "en")
            || original.EncodedQuery.Length > 24000 || !TradeUrls.ValidLeague(original.League, true)) {
            return false;
        }
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 24000, RecursionLimit = 32 };
            var payload = Uri.UnescapeDataString(original.EncodedQuery.Replace("+", "%20"));
            var root = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            object queryValue;
            if (root == null || !root.TryGetValue("query", out queryValue)
                || !(queryValue is Dictionary<string, object> query)) {
                return false;
            }
            var requestedName = "";
            // The first non-blank value in the order term, name, type becomes the requested name.
            // Every present value is still validated, so one bad value rejects the query.
            foreach (var key in new[] { "term", "name", "type" }) {
                object raw;
                if (!query.TryGetValue(key, out raw)) {
                    continue;
                }
                var text = raw as string;
                if (text == null || text.Length > 1024 || text.Any(char.IsControl)) {
                    return false;
                }
                var normalized = Spaces.Replace(text, " ").Trim();
                if (normalized.Length > 1024) {
                    return false;
                }
                if (requestedName.Length == 0 && normalized.Length != 0) {
                    requestedName = normalized;
                }
            }
            // The known-check runs on the whole original query, not on the chosen text alone.
            if (requestedName.Length == 0 || catalog.IsKnown(original, language)) {
                return false;
            }
            // A name without an inner space has nothing to shorten.
            var firstSpace = requestedName.IndexOf(' ');
            if (firstSpace <= 0 || firstSpace == requestedName.Length - 1) {
                return false;
            }
            // Only the first word is removed per call. "Sturdy Iron Helmet" becomes "Iron Helmet".
            var shortened = requestedName.Substring(firstSpace + 1).Trim();
            if (shortened.Length == 0) {
                return false;
            }
            var newQuery = new Dictionary<string, object>();
            object status;
            if (query.TryGetValue("status", out status)) {
                newQuery["status"] = status;
            }
            root["query"] = newQuery;
            var keyName = "term";
            var replacement = shortened;
            string officialKey;
            string officialName;
            // When the shortened text matches an official spelling, it is searched under that key
            // and spelling. Otherwise it stays a term as written.
            if (catalog.TryResolveIdentity(shortened, language, out officialKey, out officialName)) {
                keyName = officialKey;
                replacement = officialName;
            }
            newQuery[keyName] = replacement;
            var encoded = Uri.EscapeDataString(serializer.Serialize(root));
            var path = "https://pathofexile.tw/trade/search" +
                (original.League.Length == 0 ? "" : "/" + Uri.EscapeDataString(original.League)) +
                "?q=" + encoded;
            if (!TradeUrls.TrySearch(path, out var shortenedSearch, out _)) {
                return false;
            }
            search = shortenedSearch;
            // The reported name is whatever went into the query: either the official spelling or
            // the shortened text.
            shortenedName = replacement;
            return true;
        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is UriFormatException) {
            return false;
        }
    }
}
}
