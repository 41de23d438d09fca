/*
 * Turns an existing trade search into a gem search. TryCreate decodes the search's URL-encoded
 * JSON and takes the single non-blank text found under type, term or name. It resolves that text
 * to a gem through TradeItemCatalog.TryResolveGem, or keeps it as a plain term when the original
 * query filters on a gem category. It then replaces the whole query with status, the gem identity
 * and an empty stats group, re-encodes it into a search URL and passes it through
 * TradeUrls.TrySearch. Malformed input yields false with a null search instead of an exception.
 */
namespace Elvivia.Trade {
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

internal static class TradeGemQuery {
    internal static bool TryCreate(TradeSearch original, TradeItemCatalog catalog, string language, out TradeSearch search, out string gemName) {
        search = null;
        gemName = "";
        // Percent-decoding never lengthens the text, so an encoded query of at most 24000
        // characters decodes to JSON that fits the serializer's MaxJsonLength of 24000.
        if (original.EncodedQuery.Length > 24000 || !TradeUrls.ValidLeague(original.League, true)) {
            return false;
        }
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 24000, RecursionLimit = 32 };
            // UnescapeDataString leaves "+" alone, so form-style spaces are turned into "%20"
            // first and then decode to real spaces.
            var payload = Uri.UnescapeDataString(original.EncodedQuery.Replace("+", "%20"));
            var root = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            object queryValue;
            if (root == null || !root.TryGetValue("query", out queryValue)
                || !(queryValue is Dictionary<string, object> query)) {
                return false;
            }
            var requestedName = "";
            // Exactly one key may carry a non-blank text. With type "A" and name "B" both set, the
            // method returns false. A blank value is skipped, but a non-string, over-long or
            // control-character value rejects the whole query.
            foreach (var key in new[] { "type", "term", "name" }) {
                object raw;
                if (!query.TryGetValue(key, out raw)) {
                    continue;
                }
                var text = raw as string;
                if (text == null || text.Length > 1024 || text.Any(char.IsControl)) {
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(text)) {
                    if (requestedName.Length != 0) {
                        return false;
                    }
                    requestedName = text.Trim();
                }
            }
            if (requestedName.Length == 0) {
                return false;
            }
            TradeGemIdentity identity;
            var resolved = catalog.TryResolveGem(requestedName, language, out identity);
            // An unresolved name still goes ahead when the query's category filter marks it as a
            // gem. In that case it is searched as a free-text term below.
            if (!resolved && !HasGemCategory(query)) {
                return false;
            }
            var gemQuery = new Dictionary<string, object>();
            object status;
            if (query.TryGetValue("status", out status)) {
                gemQuery["status"] = status;
            }
            if (resolved) {
                gemName = identity.DisplayName;
                // A gem with a discriminator needs the object form {option, discriminator}.
                // Without one, the type is a bare string.
                gemQuery["type"] = identity.Discriminator.Length != 0
                    ? new Dictionary<string, object> {
                        ["option"] = identity.Type,
                        ["discriminator"] = identity.Discriminator
                    }
                    : (object)identity.Type;
            } else {
                gemName = requestedName;
                gemQuery["term"] = requestedName;
            }
            // The new query is built from scratch, so the original filters and stats are dropped
            // and only an empty "and" stat group is sent.
            gemQuery["stats"] = new object[] { new Dictionary<string, object> { ["type"] = "and", ["filters"] = new object[0] } };
            // Only "query" is replaced. Other top-level keys of the decoded JSON are serialized
            // back unchanged.
            root["query"] = gemQuery;
            var path = "https://pathofexile.tw/trade/search"
                + (original.League.Length == 0 ? "" : "/" + Uri.EscapeDataString(original.League))
                + "?q=" + Uri.EscapeDataString(serializer.Serialize(root));
            if (!TradeUrls.TrySearch(path, out var candidate, out _)) {
                return false;
            }
            // The validated search is copied with ItemLabel set to the gem's display name, or to
            // the raw requested text when nothing resolved.
            search = candidate with { ItemLabel = gemName };
            return true;
        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is UriFormatException) {
            return false;
        }
    }

    /// <summary>
    /// Walks query.filters.type_filters.filters.category.option. A missing key or a wrong type at
    /// any level gives null and so false. Only the three gem option strings count.
    /// </summary>
    private static bool HasGemCategory(Dictionary<string, object> query) {
        object rawFilters;
        var filters = query.TryGetValue("filters", out rawFilters) ? rawFilters as Dictionary<string, object> : null;
        object rawTypeFilters;
        var typeFilters = filters != null && filters.TryGetValue("type_filters", out rawTypeFilters) ? rawTypeFilters as Dictionary<string, object> : null;
        object rawInner;
        var inner = typeFilters != null && typeFilters.TryGetValue("filters", out rawInner) ? rawInner as Dictionary<string, object> : null;
        object rawCategory;
        var category = inner != null && inner.TryGetValue("category", out rawCategory) ? rawCategory as Dictionary<string, object> : null;
        object rawOption;
        var option = category != null && category.TryGetValue("option", out rawOption) ? rawOption as string : null;
        return option == "gem" || option == "gem.activegem" || option == "gem.supportgem";
    }
}
}
