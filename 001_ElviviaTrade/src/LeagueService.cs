using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Elvivia.Trade
{
    /// <summary>
    /// Downloads the league list as JSON and reduces it to PC leagues with accepted ids, throwing
    /// rather than ever returning an empty list.
    /// </summary>
    internal static class LeagueService
    {
        /// <summary>
        /// The official league list, unless the ELVIVIA_TRADE_LEAGUES_URL setting points elsewhere.
        /// </summary>
        internal static string Address =>
            Environment.GetEnvironmentVariable("ELVIVIA_TRADE_LEAGUES_URL") ?? "https://pathofexile.tw/api/trade/data/leagues";

        /// <summary>
        /// Returns the parsed leagues or throws; the caller's cancellation and the ten-second limit
        /// both end the awaited calls with an exception.
        /// </summary>
        internal static async Task<IReadOnlyList<LeagueEntry>> FetchAsync(
            CancellationToken token)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(10));
                // The caller's token is replaced by the linked one, so every later await also
                // stops after ten seconds, on top of the client's own Timeout.
                token = deadline.Token;
                // Redirects are not followed, so a 3xx response reaches the status check below and
                // is rejected.
                using (var handler = new HttpClientHandler
                {
                    UseCookies = false, AllowAutoRedirect = false,
                    AutomaticDecompression =
                        DecompressionMethods.GZip | DecompressionMethods.Deflate,
                })
                using (var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(10),
                })
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation(
                        "User-Agent", "ELVIVIA-TradeWindow/1.0");
                    client.DefaultRequestHeaders.TryAddWithoutValidation(
                        "Accept", "application/json");
                    // ResponseHeadersRead lets the status and content type be checked before any
                    // of the body is read.
                    using (var response = await client.GetAsync(Address,
                        HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        // Any status other than 200, or a media type other than exactly
                        // application/json (a missing Content-Type included), is refused with the
                        // numeric status in the message.
                        if (response.StatusCode != HttpStatusCode.OK ||
                            response.Content.Headers.ContentType?.MediaType != "application/json")
                            throw new InvalidOperationException("官方聯盟資料目前無法取得（HTTP " +
                                ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + "）。");
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var bytes = new MemoryStream())
                        {
                            var buffer = new byte[8192];
                            int count;
                            while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token)) != 0)
                            {
                                // The cap is checked before writing, so the buffer never exceeds
                                // 262144 bytes; for example, 260000 bytes already held plus an
                                // 8192-byte chunk throws.
                                if (bytes.Length + count > 256 * 1024)
                                    throw new InvalidDataException("官方聯盟資料超出限定大小。");
                                bytes.Write(buffer, 0, count);
                            }
                            // The decoder is built to throw on invalid UTF-8 bytes instead of
                            // substituting replacement characters.
                            return Parse(new UTF8Encoding(false, true).GetString(bytes.ToArray()));
                        }
                    }
                }
            }
        }
        internal static IReadOnlyList<LeagueEntry> Parse(string json)
        {
            // This bound counts UTF-16 characters before any deserializing, so oversized text
            // passed in directly is refused early.
            if (json.Length > 256 * 1024)
                throw new InvalidDataException("聯盟資料過大。");
            var serializer = new JavaScriptSerializer {
                MaxJsonLength = 256 * 1024,
                RecursionLimit = 16,
            };
            // A top-level value that is not a JSON object yields null here and is reported as an
            // unrecognized format.
            var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null || !root.TryGetValue("result", out object rows) ||
                !(rows is System.Collections.IEnumerable values))
                throw new InvalidDataException("官方聯盟資料格式無法辨識。");

            var entries = new List<LeagueEntry>();
            // Ordinal comparison treats ids differing only in case as distinct, and the first
            // occurrence of an id wins.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int seenRows = 0;
            foreach (var item in values)
            {
                // Every row counts, skipped ones included, so 257 rows throw even if most are
                // invalid.
                if (++seenRows > 256)
                    throw new InvalidDataException("聯盟清單超出限定數量。");
                if (!(item is Dictionary<string, object> row) ||
                    !row.TryGetValue("id", out object idValue) ||
                    !(idValue is string id) || !TradeUrls.ValidLeague(id, false))
                    continue;
                // A missing or non-string realm becomes empty and so fails the "pc" test below.
                string realm = row.TryGetValue("realm", out object realmValue) ?
                    realmValue as string ?? "" : "";
                // A missing or non-string text falls back to the id.
                string text = row.TryGetValue("text", out object textValue) ?
                    textValue as string ?? id : id;
                // Rows are dropped if their display text exceeds 256 characters, their realm is
                // not exactly "pc", or their id repeats.
                if (text.Length > 256 || realm != "pc" || !seen.Add(id))
                    continue;
                entries.Add(new LeagueEntry(id, text, realm));
            }
            // An empty result after filtering is an error, so callers never receive an empty list.
            if (entries.Count == 0)
                throw new InvalidDataException("沒有取得可核對的 PC 聯盟。");
            return entries.AsReadOnly();
        }
    }
}
