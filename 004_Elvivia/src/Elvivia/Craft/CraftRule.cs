/*
 * Parses one filter line into a rule and tests item modifier text against it. Plain lines use the
 * form "keyword >= min T <= tier". Lines starting with "S|" hold a keyword, minimum, maximum and
 * maximum tier separated by pipes, and an optional sixth field "R" marks the rule as Required.
 * Matches first applies the tier limit. It then either matches a template built from a keyword
 * containing "#" or searches for the keyword without regard to case and checks a number against
 * the bounds.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace Elvivia.Craft;
internal sealed record CraftRule(string Keyword, double? Min, double? Max, int? MaxTier, string Source, bool Required = false)
{
    /// <summary>
    /// For "Life &gt;= 40 T&lt;=2" this gives keyword "Life", minimum 40 and tier 2, because the
    /// lazy keyword group leaves the tail to the optional groups.
    /// </summary>
    private static readonly Regex Syntax = new(@"^(?<kw>.+?)(?:\s*>=\s*(?<min>-?\d+(?:\.\d+)?))?(?:\s*[Tt]\s*<=\s*(?<tier>\d+))?\s*$", RegexOptions.CultureInvariant);
    private static readonly Regex Number = new(@"-?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
    private const string NumberPattern = @"([+-]?\d+(?:\.\d+)?)";
    /// <summary>
    /// Built by Template on first use and reused after that.
    /// </summary>
    private Regex? template;

    internal static CraftRule? Parse(string line)
    {
        static double? OptionalNumber(string s) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        line = line.Trim();
        if (line.Length == 0) return null;
        if (!line.StartsWith("S|", StringComparison.Ordinal))
        {
            var match = Syntax.Match(line);
            if (!match.Success) return null;
            var minimum = match.Groups["min"].Success
                ? double.Parse(match.Groups["min"].Value, CultureInfo.InvariantCulture)
                : (double?)null;
            int? tier = match.Groups["tier"].Success
                ? int.Parse(match.Groups["tier"].Value, CultureInfo.InvariantCulture)
                : null;
            var keyword = match.Groups["kw"].Value.Trim();
            return keyword.Length == 0 ? null : new CraftRule(keyword, minimum, null, tier, line);
        }
        var fields = line.Split('|');
        // Only five or six fields with a non-blank keyword are accepted. A blank, non-numeric or
        // non-positive tier field means no tier limit, and a bound that does not parse becomes
        // null.
        if (fields.Length is not 5 and not 6 || fields[1].Trim().Length == 0) return null;
        var maxTier = int.TryParse(fields[4].Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var parsedTier) && parsedTier > 0
            ? parsedTier : (int?)null;
        return new CraftRule(fields[1].Trim(), OptionalNumber(fields[2]), OptionalNumber(fields[3]), maxTier, line, fields.Length == 6 && fields[5].Trim() == "R");
    }

    /// <summary>
    /// Turns the bare keyword into an anchored pattern that ignores case. "+#" or "#" becomes a
    /// signed number capture, a space allows any amount of whitespace, and every other character is
    /// escaped. For example "+# to Life" matches "+35 to Life" and captures 35.
    /// </summary>
    private Regex Template()
    {
        if (template is not null) return template;
        var bare = Bare(Keyword);
        var pattern = new StringBuilder("^");
        for (var i = 0; i < bare.Length; i++)
        {
            if (bare[i] is '+' && i + 1 < bare.Length && bare[i + 1] == '#')
            {
                pattern.Append(NumberPattern); i++;
            }
            else if (bare[i] == '#') pattern.Append(NumberPattern);
            else if (bare[i] == ' ') pattern.Append(@"\s*");
            else pattern.Append(Regex.Escape(bare[i].ToString()));
        }
        return template = new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
    /// <summary>
    /// Removes a parenthesized local marker in either script, so "Armour (Local)" becomes "Armour".
    /// </summary>
    internal static string Bare(string text) => Regex.Replace(text, @"\s*[（(]\s*(?:部分|Local|區域)\s*[）)]", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
    private bool InRange(double v)
    {
        // Both bounds are inclusive, and a null bound leaves that side open.
        return (Min is null || v >= Min.Value) && (Max is null || v <= Max.Value);
    }
    internal bool Matches(ModText text)
    {
        // When a tier limit is set, text with tier 0 or below fails.
        if (MaxTier.HasValue && (text.Tier <= 0 || text.Tier > MaxTier.Value)) return false;
        if (Keyword.Contains("#"))
        {
            // A keyword that contains " / " is matched against the whole joined text. Otherwise
            // each joined line is tried on its own.
            var candidates = Keyword.Contains(" / ") ? new[] { text.Text }
                : text.Text.Split(new[] { " / " }, StringSplitOptions.None);
            foreach (var candidate in candidates)
            {
                var m = Template().Match(candidate.Trim());
                if (!m.Success) continue;
                // With no bounds any template match passes. Otherwise the first capture must parse
                // and lie in range.
                if (Min is null && Max is null || m.Groups.Count > 1
                    && double.TryParse(m.Groups[1].Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var v) && InRange(v)) return true;
            }
            return false;
        }
        foreach (var part in text.Text.Split(new[] { " / " }, StringSplitOptions.None))
        {
            if (part.IndexOf(Keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (Min is null && Max is null) return true;
            // Only the first number in a line that contains the keyword is compared with the
            // bounds.
            var m = Number.Match(part);
            if (m.Success && InRange(double.Parse(m.Value, CultureInfo.InvariantCulture))) return true;
        }
        return false;
    }
}
