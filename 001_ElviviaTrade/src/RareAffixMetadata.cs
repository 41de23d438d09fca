using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Elvivia.Trade
{
    internal sealed record RareAffixMod(string Text, string Kind);

    /// <summary>
    /// The affix line of a request file: version 1 for a rare item, version 2 ("fallback") for
    /// magic, unique, normal and viscera items, as TradeQuery in the main program writes them.
    /// </summary>
    internal sealed record RareAffixMetadata(string Language, string Rarity, string ItemClass, IReadOnlyList<RareAffixMod> Mods)
    {
        static readonly string[] Kinds = { "explicit", "implicit", "crafted", "fractured", "enchant" };
        internal bool IsFallback { get; init; }
        internal bool IsViscera { get; init; }

        /// <summary>
        /// A fallback search drops the item's name and type, so it needs a known item class and,
        /// outside viscera, an ordinary rarity.
        /// </summary>
        internal bool ValidFallback() => !IsFallback || ItemClass.Length != 0 &&
            (IsViscera || Rarity is "normal" or "magic" or "rare" or "unique");

        internal static bool TryParse(string json, out RareAffixMetadata? result)
        {
            result = null;
            try
            {
                if (json.Length > 49152 || new JavaScriptSerializer { MaxJsonLength = 49152, RecursionLimit = 8 }
                    .DeserializeObject(json) is not Dictionary<string, object> root) return false;
                int version = root.TryGetValue("version", out var v) && v is int number ? number : 0;
                string rarity = Text(root, "rarity"), language = Text(root, "language"), itemClass = Text(root, "itemClass");
                string category = Text(root, "category");
                // Version 1 is always a rare item; version 2 must say it is the fallback mode.
                if (version == 1 ? rarity != "rare" || root.ContainsKey("mode") : version != 2 || Text(root, "mode") != "fallback")
                    return false;
                if (language is not ("en" or "zh-TW") || rarity is null || itemClass is null ||
                    category is not (null or "" or "viscera" or "viscera.leg") || !root.TryGetValue("mods", out var list) ||
                    list is not object[] rows || rows.Length > 128) return false;
                bool viscera = category is "viscera" or "viscera.leg";
                var mods = new List<RareAffixMod>();
                foreach (var row in rows)
                {
                    if (row is not Dictionary<string, object> mod) return false;
                    string text = Text(mod, "text"), kind = Text(mod, "kind");
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 2048 || text.Any(char.IsControl) ||
                        !(Kinds.Contains(kind) || viscera && kind == "any")) return false;
                    mods.Add(new RareAffixMod(text, kind));
                }
                result = new RareAffixMetadata(language, rarity, itemClass, mods.AsReadOnly()) { IsFallback = version == 2, IsViscera = viscera };
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
        }

        static string Text(Dictionary<string, object> values, string key) =>
            values.TryGetValue(key, out var value) ? value as string : null;
    }
}
