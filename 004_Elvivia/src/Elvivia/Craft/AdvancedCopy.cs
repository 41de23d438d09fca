/*
 * Splits copied item text into named modifier blocks. Parse walks the lines after turning CRLF
 * into LF and trimming each one. A header line starting with a brace closes the previous block and
 * records the new block's prefix, suffix or other kind, its quoted name and an optional tier. The
 * lines that follow are collected until a separator, a blank line or the next header. Collected
 * lines have their parenthesized numeric ranges removed and are joined with " / ".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Elvivia.Craft;
internal static class AdvancedCopy
{
    private static readonly Regex Header = new(@"^\{\s*(?<kind>[^""{}]*?)\s*""(?<name>[^""]+)""(?:\s*[（(]\s*(?:階層|Tier)\s*[：:]\s*(?<tier>\d+)\s*[）)])?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Removes a parenthesized range that follows a digit but keeps the digit, so "+25(20-30)"
    /// becomes "+25".
    /// </summary>
    private static readonly Regex Range = new(@"([0-9])\(\s*[+-]?[0-9]+(?:\.[0-9]+)?(?:\s*-\s*[+-]?[0-9]+(?:\.[0-9]+)?)?\s*\)", RegexOptions.CultureInvariant);

    internal static List<Block> Parse(string raw)
    {
        var blocks = new List<Block>();
        string? kind = null, name = null;
        int tier = 0;
        var lines = new List<string>();
        void Flush()
        {
            // Lines before the first header, or after a separator, are dropped because name is
            // null there.
            if (name is not null)
                blocks.Add(new Block(kind!, tier, name, string.Join(" / ", lines)));
            name = null; lines.Clear();
        }
        foreach (var sourceLine in raw.Replace("\r\n", "\n").Split('\n'))
        {
            var line = sourceLine.Trim();
            var match = Header.Match(line);
            if (match.Success)
            {
                Flush();
                var value = match.Groups["kind"].Value;
                kind = value.Contains("前綴") || value.IndexOf("Prefix", StringComparison.OrdinalIgnoreCase) >= 0 ? "prefix"
                    : value.Contains("後綴") || value.IndexOf("Suffix", StringComparison.OrdinalIgnoreCase) >= 0 ? "suffix" : "other";
                name = match.Groups["name"].Value;
                // A header without a tier gives tier 0.
                tier = match.Groups["tier"].Success ? int.Parse(match.Groups["tier"].Value, CultureInfo.InvariantCulture) : 0;
            }
            else if (name is not null)
            {
                // Lines that start with a parenthesis in either width are skipped rather than kept
                // as text.
                if (line == "--------" || line.Length == 0) Flush();
                else if (!line.StartsWith("(") && !line.StartsWith("（")) lines.Add(Range.Replace(line, "$1"));
            }
        }
        // Closes the last block when the text ends without a separator.
        Flush();
        return blocks;
    }
    internal sealed record Block(string Kind, int Tier, string Name, string Text);
}
