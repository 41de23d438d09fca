/*
 * Turns command-line arguments and request files into validated trade searches and decides which
 * league each search should use. TradeOptions.Parse and TradeRequest.TryParse both send their URL
 * text through TradeUrls.TrySearch, which accepts only HTTPS search URLs on the fixed trade host
 * with a single q parameter holding JSON. RequestTracker keeps the last accepted generation, URL
 * and metadata so that stale or repeated requests are dropped. LeaguePolicy picks a season league
 * from a list, and LeagueSelection either follows that pick or keeps a league the user set, then
 * rewrites incoming searches to use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvivia.Trade;

internal sealed record TradeOptions(TradeSearch Search, int ParentPid, string? RequestPath)
{
    internal static TradeOptions Parse(string[] args)
    {
        if (args.Length != 4 && args.Length != 6)
            throw new ArgumentException("需要 --url <官方交易網址> --parent <AHK PID>，可加 --request <絕對路徑>。");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i += 2)
        {
            // Each flag may appear once. Any unknown flag, or a value placed where a flag is
            // expected, breaks the pairing and is rejected.
            if (args[i] != "--url" && args[i] != "--parent" && args[i] != "--request" || values.ContainsKey(args[i]))
                throw new ArgumentException("命令列參數無效或重複。");
            values.Add(args[i], args[i + 1]);
        }
        if (!values.TryGetValue("--url", out var raw) || !TradeUrls.TrySearch(raw, out var search, out _) ||
            !values.TryGetValue("--parent", out var pidText) || !int.TryParse(pidText, out var pid) || pid <= 0)
            throw new ArgumentException("官方交易網址或 AHK PID 無效。");
        string? requestPath = null;
        if (values.TryGetValue("--request", out var requestText))
        {
            // Only drive-letter paths such as "C:\req.txt" pass. A path starting with a backslash,
            // such as a UNC share, fails.
            if (!Path.IsPathRooted(requestText) || requestText.StartsWith(@"\", StringComparison.Ordinal) ||
                requestText.Length < 3 || requestText[1] != ':')
                throw new ArgumentException("request 必須是本機磁碟的絕對路徑。");
            requestPath = Path.GetFullPath(requestText);
        }
        return new TradeOptions(search, pid, requestPath);
    }
}

internal sealed record TradeSearch(Uri Url, string League, string EncodedQuery, string ItemLabel)
{
    internal TradeSearch WithLeague(string league)
    {
        league = league.Trim();
        if (!TradeUrls.ValidLeague(league, allowEmpty: true)) throw new ArgumentException("聯盟名稱無效。");
        // An empty league gives "/trade/search?q=..." and a named one gives
        // "/trade/search/<escaped league>?q=...". The host is fixed and the already-encoded query
        // is reused unchanged.
        var path = "/trade/search" + (league.Length == 0 ? "" : "/" + Uri.EscapeDataString(league));
        return new TradeSearch(new Uri($"https://pathofexile.tw{path}?q={EncodedQuery}"), league, EncodedQuery, ItemLabel);
    }
}

internal static class TradeUrls
{
    internal static bool TrySearch(string raw, out TradeSearch? search, out string error)
    {
        search = null;
        error = "僅接受台服官方交易搜尋網址。";
        if (!TryHttps(raw, out var uri) || uri.Host != "pathofexile.tw" || uri.Fragment.Length != 0) return false;
        var parts = uri.AbsolutePath.Split('/');
        if ((parts.Length != 3 && parts.Length != 4) || parts[0] != "" || parts[1] != "trade" || parts[2] != "search") return false;
        var league = parts.Length == 4 ? Uri.UnescapeDataString(parts[3]) : "";
        if (!ValidLeague(league, allowEmpty: parts.Length == 3)) return false;
        var query = uri.Query;
        // The query must be exactly one q parameter with well-formed percent escapes. Any '&'
        // means more parameters, and the whole URL is refused.
        if (!query.StartsWith("?q=", StringComparison.Ordinal) || query.Length <= 3 || query.IndexOf('&') >= 0 || !ValidEscapes(query))
            return false;
        var encoded = query.Substring(3);
        if (encoded.Length > 24_000 || !TryItemLabel(encoded, out var label))
        {
            error = "查詢內容必須是含 query 物件的有效 JSON。";
            return false;
        }
        search = new TradeSearch(uri, league, encoded, label);
        error = "";
        return true;
    }

    internal static bool TryHttps(string raw, out Uri uri)
    {
        uri = null!;
        // Cheap text checks run before Uri.TryCreate. Control characters, backslashes, malformed
        // escapes, a non-HTTPS prefix, user info and any port other than 443 all fail.
        if (string.IsNullOrEmpty(raw) || raw.Length > 30_000 || raw.Any(char.IsControl) || raw.IndexOf('\\') >= 0 ||
            !ValidEscapes(raw) || !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(raw, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps ||
            parsed.UserInfo.Length != 0 || parsed.Port != 443) return false;
        // The raw authority text must equal the parsed host, optionally with ":443". This refuses
        // any authority the parser would rewrite into a different host.
        var authority = raw.Substring("https://".Length).Split('/', '?', '#')[0];
        if (!string.Equals(authority, parsed.Host, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(authority, parsed.Host + ":443", StringComparison.OrdinalIgnoreCase))
            return false;
        uri = parsed;
        return true;
    }

    internal static bool CanNavigate(string raw)
    {
        if (!TryHttps(raw, out var uri)) return false;
        if (uri.Host == "pathofexile.tw") return true;
        // Paths are matched either exactly or with a trailing slash, so "/loginx" does not pass as
        // "/login".
        if (uri.Host == "steamcommunity.com")
            return uri.AbsolutePath == "/openid" || uri.AbsolutePath.StartsWith("/openid/", StringComparison.Ordinal) ||
                   uri.AbsolutePath == "/login" || uri.AbsolutePath.StartsWith("/login/", StringComparison.Ordinal) ||
                   uri.AbsolutePath == "/oauth" || uri.AbsolutePath.StartsWith("/oauth/", StringComparison.Ordinal);
        if (uri.Host != "www.pathofexile.com") return false;
        var path = uri.AbsolutePath;
        return path == "/login" || path.StartsWith("/login/", StringComparison.Ordinal) ||
               path == "/account" || path.StartsWith("/account/", StringComparison.Ordinal) ||
               path == "/oauth" || path.StartsWith("/oauth/", StringComparison.Ordinal);
    }

    internal static string NavigationTargetLabel(string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return "(網址格式無法辨識)";
        // Query and fragment are left out. Control characters are stripped and the result is
        // capped at 240 characters.
        var normalized = uri.Scheme + "://" + uri.Host + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath;
        return new string(normalized.Where(c => !char.IsControl(c)).Take(240).ToArray());
    }

    internal static bool ValidLeague(string? value, bool allowEmpty = false)
    {
        // Leagues are limited to 128 characters. "." and ".." are rejected because they would
        // change the path once placed into it.
        if (value is null || value.Length > 128 || (!allowEmpty && value.Trim().Length == 0) || value is "." or "..")
            return false;
        // These characters would split the path, start a query or fragment, or introduce an
        // escape, so none may appear in a league name.
        return !value.Any(c => char.IsControl(c) || c is '/' or '\\' or '?' or '#' or '%' || char.IsSurrogate(c));
    }

    private static bool ValidEscapes(string value)
    {
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] != '%') continue;
            // A '%' needs two hex digits after it. "%4" at the end of the string, or "%zz", fails.
            if (i + 2 >= value.Length || !Uri.IsHexDigit(value[i + 1]) || !Uri.IsHexDigit(value[i + 2])) return false;
            i += 2;
        }
        return true;
    }

    private static bool TryItemLabel(string encoded, out string label)
    {
        label = "物品查價";
        try
        {
            // '+' is turned into a space first because form-style encoding uses it for spaces, and
            // UnescapeDataString does not.
            var json = Uri.UnescapeDataString(encoded.Replace("+", "%20"));
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer
            {
                MaxJsonLength = 24_000,
                RecursionLimit = 32
            };
            // The parse fails unless the JSON root is an object with a "query" object, so any
            // other shape is not a valid search.
            if (serializer.DeserializeObject(json) is not Dictionary<string, object?> root ||
                !root.TryGetValue("query", out var queryValue) ||
                queryValue is not Dictionary<string, object?> query) return false;

            var parts = new List<string>();
            foreach (var key in new[] { "name", "type", "term" })
            {
                // Any of name, type and term that is a non-blank string is joined in that order,
                // with duplicates skipped. For example, name "A" and type "B" give "A · B". With
                // none, the default label stays.
                if (query.TryGetValue(key, out var part) && part is string text && !string.IsNullOrWhiteSpace(text) &&
                    !parts.Contains(text)) parts.Add(text);
            }
            var combined = string.Join(" · ", parts).Trim();
            if (combined.Length != 0)
                label = new string(combined.Select(c => char.IsControl(c) ? ' ' : c).Take(100).ToArray());
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UriFormatException)
        {
            return false;
        }
    }

}

internal sealed record TradeRequest(long Generation, TradeSearch Search)
{
    internal RareAffixMetadata? Affixes { get; init; }
    internal string MetadataJson { get; init; } = "";
    internal static bool TryParse(string text, out TradeRequest? result)
    {
        result = null;
        if (text.Length > 65_536 || Encoding.UTF8.GetByteCount(text) > 65_536) return false;
        // A leading BOM and trailing line breaks are removed. What remains must be a generation
        // line, a URL line and an optional metadata line.
        var parts = text.TrimStart('\uFEFF').TrimEnd('\r', '\n').Replace("\r\n", "\n").Split('\n');
        // The generation must be 1 to 19 plain digits and positive. NumberStyles.None also rules
        // out signs and spaces.
        if (parts.Length is < 2 or > 3 || parts[0].Length is > 19 or 0 || parts[0].Any(c => c is < '0' or > '9') ||
            !long.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var generation) || generation <= 0 ||
            !TradeUrls.TrySearch(parts[1], out var search, out _)) return false;
        RareAffixMetadata? affixes = null;
        if (parts.Length == 3 && !RareAffixMetadata.TryParse(parts[2], out affixes)) return false;
        // MetadataJson keeps the raw third line so RequestTracker can compare it as text.
        result = new TradeRequest(generation, search) { Affixes = affixes, MetadataJson = parts.Length == 3 ? parts[2] : "" };
        return true;
    }

    internal static bool TryRead(string path, out TradeRequest? request)
    {
        request = null;
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length is <= 0 or > 65_536) return false;
            var buffer = new byte[65_537];
            var count = 0;
            int read;
            while (count < buffer.Length && (read = stream.Read(buffer, count, buffer.Length - count)) != 0)
                count += read;
            return count <= 65_536 && TryParse(
                new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(buffer, 0, count), out request);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (DecoderFallbackException) { return false; }
    }
}

internal sealed class RequestTracker
{
    private long? generation;
    private string? url;
    private string? metadata;
    internal bool Accept(TradeRequest request)
    {
        var next = request.Search.Url.AbsoluteUri;
        // An older generation is always refused. A newer one is always accepted, and it replaces
        // all three stored values.
        if (generation.HasValue && request.Generation < generation.Value) return false;
        // The same generation is accepted again only if its URL or metadata changed. For example,
        // generation 5 with an identical URL and metadata a second time returns false.
        if (generation == request.Generation && url == next && metadata == request.MetadataJson) return false;
        generation = request.Generation;
        url = next;
        metadata = request.MetadataJson;
        return true;
    }
}

internal sealed record LeagueEntry(string Id, string Text, string Realm);

internal static class LeaguePolicy
{
    internal static bool IsSeason(LeagueEntry entry)
    {
        // A season must be on the "pc" realm with a non-empty, valid id, and neither its id nor
        // its text may contain any of the listed markers, compared without case.
        if (entry.Realm != "pc" || !TradeUrls.ValidLeague(entry.Id)) return false;
        var text = entry.Id + " " + entry.Text;
        return !new[] { "Standard", "Hardcore", "Ruthless", "SSF", "Solo Self", "標準模式", "專家", "殘暴", "自立", "自力" }
            .Any(marker => text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Entries are checked in their given order and the first match wins. The result is null when
    /// none match.
    /// </summary>
    internal static LeagueEntry? CurrentSeason(IEnumerable<LeagueEntry> entries) => entries.FirstOrDefault(IsSeason);
}

internal sealed class LeagueSelection
{
    internal string? Selected { get; private set; }
    internal bool Automatic { get; private set; } = true;
    /// <summary>
    /// Official season updates are ignored while a manual league is set, until Auto() clears it.
    /// </summary>
    internal void OfficialSeason(string id) { if (Automatic) Selected = id; }
    internal void Auto() { Automatic = true; Selected = null; }
    internal void Manual(string value)
    {
        if (!TradeUrls.ValidLeague(value)) throw new ArgumentException("請輸入有效的聯盟名稱。");
        Automatic = false;
        Selected = value.Trim();
    }
    /// <summary>
    /// Resolve returns null until a league is known, either from the official season or from the
    /// user, so callers cannot build a search without one.
    /// </summary>
    internal TradeSearch? Resolve(TradeSearch incoming) => Selected is null ? null : incoming.WithLeague(Selected);
}
