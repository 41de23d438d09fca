/*
 * Holds per-language indexes of official item names, read from two bundled JSON files (zh-TW and
 * en), and answers lookups against them. IsKnown checks whether a search's query names an item
 * exactly as listed. TryResolveGem maps a spelling to a single gem identity. TryResolveIdentity
 * maps free text to an official type or name spelling. LoadBundled builds every index once through
 * ReadNames, and later calls only read them. Lookups pass text through the same Normalize used
 * when building, and most indexes compare without case. CategoryFor separately maps an item class
 * text to a trade category id.
 */
namespace Elvivia.Trade {
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class TradeItemCatalog {
    private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches one dot-like mark, with any surrounding spaces, between two non-space characters.
    /// For example "Fire . Ball" becomes "Fire·Ball", while a mark at the very start or end is left
    /// alone because of the lookarounds.
    /// </summary>
    private static readonly Regex GemSeparator = new Regex(@"(?<=\S)\s*[.·・‧]\s*(?=\S)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Built once per process and only read afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> Categories = BuildCategories();
    /// <summary>
    /// Keyed with ordinal comparison, so only the exact strings "zh-TW" and "en" find an entry.
    /// </summary>
    private readonly Dictionary<string, Names> languages = new Dictionary<string, Names>(StringComparer.Ordinal);

    internal static TradeItemCatalog LoadBundled(string baseDirectory) {
        var catalog = new TradeItemCatalog();
        // A missing or bad file throws, so LoadBundled never returns a catalog with only one
        // language.
        foreach (var source in new[] { new { Language = "zh-TW", File = "trade-items-zh.json" }, new { Language = "en", File = "trade-items-en.json" } }) {
            var path = Path.Combine(baseDirectory, "data", source.File);
            var info = new FileInfo(path);
            // The 6 MiB upper bound matches the MaxJsonLength in ReadNames. A UTF-8 file never
            // decodes to more characters than it has bytes, so any accepted file fits that limit.
            if (!info.Exists || info.Length < 10 || info.Length > 6L * 1024 * 1024) {
                throw new InvalidDataException("缺少或無法讀取官方物品名稱資料：" + source.File);
            }
            // The encoding throws on invalid UTF-8 bytes instead of substituting characters. That
            // exception, like the InvalidDataException ones, is left to the caller.
            catalog.languages[source.Language] = ReadNames(File.ReadAllText(path, new System.Text.UTF8Encoding(false, true)), source.Language);
        }
        return catalog;
    }

    /// <summary>
    /// Returns true only when every identity field in the query matches the official data for the
    /// language. Any malformed field makes it false.
    /// </summary>
    internal bool IsKnown(TradeSearch search, string language) {
        Names names;
        if (!languages.TryGetValue(language, out names) || search.EncodedQuery.Length > 24000) {
            return false;
        }
        try {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 24000, RecursionLimit = 32 };
            var payload = Uri.UnescapeDataString(search.EncodedQuery.Replace("+", "%20"));
            var root = serializer.DeserializeObject(payload) as Dictionary<string, object>;
            object queryValue;
            var query = root != null && root.TryGetValue("query", out queryValue)
                ? queryValue as Dictionary<string, object>
                : null;
            if (query == null) {
                return false;
            }
            foreach (var textKey in new[] { "name", "term" }) {
                object raw;
                // A name or term that is present but is not a string, is longer than 1024
                // characters or holds control characters rejects the query.
                if (query.TryGetValue(textKey, out raw) && (!(raw is string text) || text.Length > 1024 || text.Any(char.IsControl))) {
                    return false;
                }
            }
            object rawType;
            if (query.TryGetValue("type", out rawType)) {
                // The object form of type must be exactly {option, discriminator}, both non-empty,
                // with no name or term beside it. It is checked against the raw, unnormalized
                // pairs recorded from gem entries, using ordinal comparison.
                if (rawType is Dictionary<string, object> gemType) {
                    if (gemType.Count != 2 || !gemType.ContainsKey("option") || !gemType.ContainsKey("discriminator")) {
                        return false;
                    }
                    var option = RawIdentity(gemType, "option");
                    var discriminator = RawIdentity(gemType, "discriminator");
                    return option.Length != 0 && discriminator.Length != 0
                        && Identity(query, "name").Length == 0
                        && Identity(query, "term").Length == 0
                        && names.GemVariantPairs.Contains(option + "\0" + discriminator);
                }
                // A string type goes on to the checks below. A type of any other JSON kind, such
                // as a number, rejects the query.
                var rawKnownType = rawType as string;
                if (rawKnownType == null || rawKnownType.Length > 1024 || rawKnownType.Any(char.IsControl)) {
                    return false;
                }
            }
            var name = Identity(query, "name");
            var type = Identity(query, "type");
            var term = Identity(query, "term");
            // A term is checked on its own first, so an unknown term fails even when name or type
            // would match.
            if (term.Length != 0 && !names.Terms.Contains(term)) {
                return false;
            }
            // Name and type together must come from one catalog entry. Name "X" with type "Y"
            // passes only if some entry listed both of them.
            if (name.Length != 0 && type.Length != 0) {
                return names.Pairs.Contains(name + "\0" + type);
            }
            if (name.Length != 0) {
                return names.UniqueNames.Contains(name);
            }
            if (type.Length != 0) {
                return names.Types.Contains(type);
            }
            // Reached only with no name and no type. A term that got this far is already known,
            // and a query with none of the three fields is not known.
            return term.Length != 0;
        } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is UriFormatException) {
            return false;
        }
    }

    /// <summary>
    /// Resolves only when the normalized text maps to exactly one gem identity. Text shared by two
    /// variants is treated as unresolved.
    /// </summary>
    internal bool TryResolveGem(string value, string language, out TradeGemIdentity gem) {
        gem = null;
        Names names;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsControl)
            || !languages.TryGetValue(language, out names)) {
            return false;
        }
        try {
            List<TradeGemIdentity> candidates;
            if (!names.Gems.TryGetValue(NormalizeGem(value, language), out candidates) || candidates.Count != 1) {
                return false;
            }
            gem = candidates[0];
            return true;
        } catch (ArgumentException) {
            return false;
        }
    }

    // Resolves a spelling only after it has appeared in the vendored official item list.
    // The returned value is the exact spelling supplied in that official dataset.
    internal bool TryResolveIdentity(string value, string language, out string key, out string canonical) {
        key = "";
        canonical = "";
        Names names;
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsControl)
            || !languages.TryGetValue(language, out names)) {
            return false;
        }
        try {
            var normalized = Normalize(value);
            // Types are tried before names, so text that is both a type and a name resolves under
            // the key "type".
            foreach (var source in new[] {
                new { Key = "type", Index = names.CanonicalTypes },
                new { Key = "name", Index = names.CanonicalNames }
            }) {
                List<string> spellings;
                if (source.Index.TryGetValue(normalized, out spellings)) {
                    // An exact ordinal spelling is preferred. Otherwise a single recorded spelling
                    // is used. For example, input "abc" whose key holds "ABC" and "Abc" matches
                    // neither, so the next index is tried.
                    var match = spellings.FirstOrDefault(candidate => candidate == value);
                    if (match == null && spellings.Count == 1) {
                        match = spellings[0];
                    }
                    if (match != null) {
                        key = source.Key;
                        canonical = match;
                        return true;
                    }
                }
            }
        } catch (ArgumentException) {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Expects a root object whose "result" is an array of sections, each with an "entries" array.
    /// A section without one throws, while an entry that is not an object is skipped.
    /// </summary>
    private static Names ReadNames(string json, string language) {
        var root = new JavaScriptSerializer { MaxJsonLength = 6 * 1024 * 1024, RecursionLimit = 24 }.DeserializeObject(json) as Dictionary<string, object>;
        object resultValue;
        var sections = root != null && root.TryGetValue("result", out resultValue) ? resultValue as object[] : null;
        if (sections == null) {
            throw new InvalidDataException("官方物品名稱資料格式無法辨識。");
        }
        var names = new Names();
        var entryCount = 0;
        foreach (var sectionValue in sections) {
            var section = sectionValue as Dictionary<string, object>;
            object entriesValue;
            var entries = section != null && section.TryGetValue("entries", out entriesValue) ? entriesValue as object[] : null;
            if (entries == null) {
                throw new InvalidDataException("官方物品名稱清單格式無效。");
            }
            var isGems = section.TryGetValue("id", out var sectionId) && sectionId is string sectionName && sectionName == "gem";
            foreach (var rawEntry in entries) {
                // The 50000 cap counts every entry across all sections, skipped ones included.
                if (++entryCount > 50000) {
                    throw new InvalidDataException("官方物品名稱數量超出限制。");
                }
                var entry = rawEntry as Dictionary<string, object>;
                if (entry == null) {
                    continue;
                }
                var type = Identity(entry, "type");
                var name = Identity(entry, "name");
                var text = Identity(entry, "text");
                // An entry without a usable type adds nothing, even if it has a name or text.
                if (type.Length != 0) {
                    names.Types.Add(type);
                    names.Terms.Add(type);
                    AddCanonical(names.CanonicalTypes, type, RawIdentity(entry, "type"));
                    if (name.Length != 0) {
                        names.UniqueNames.Add(name);
                        names.Pairs.Add(name + "\0" + type);
                        names.Terms.Add(name);
                        // The combined "name type" text is recorded so that a term search for the
                        // full item name counts as known.
                        names.Terms.Add(name + " " + type);
                        AddCanonical(names.CanonicalNames, name, RawIdentity(entry, "name"));
                    }
                    if (text.Length != 0) {
                        names.Terms.Add(text);
                    }
                    if (isGems) {
                        var hasDiscriminator = entry.ContainsKey("disc");
                        var discriminator = RawIdentity(entry, "disc");
                        // A "disc" key holding an empty or unusable value drops the entry from the
                        // gem index only. Its type and name were already recorded above.
                        if (hasDiscriminator && discriminator.Length == 0) {
                            continue;
                        }
                        var rawSearchText = RawIdentity(entry, "text");
                        // A variant with a discriminator needs its own text, since its bare type
                        // would collide with the base gem's spelling.
                        if (rawSearchText.Length == 0 && discriminator.Length != 0) {
                            continue;
                        }
                        var rawType = RawIdentity(entry, "type");
                        var searchText = rawSearchText.Length != 0 ? rawSearchText : rawType;
                        if (!string.IsNullOrWhiteSpace(rawType) && !string.IsNullOrWhiteSpace(searchText)) {
                            var gem = new TradeGemIdentity(rawType, discriminator, searchText);
                            var normalized = NormalizeGem(searchText, language);
                            List<TradeGemIdentity> candidates;
                            if (!names.Gems.TryGetValue(normalized, out candidates)) {
                                names.Gems[normalized] = candidates = new List<TradeGemIdentity>();
                            }
                            // Only an identical identity is deduplicated. Distinct gems sharing
                            // one normalized spelling stay as separate candidates, which
                            // TryResolveGem then refuses.
                            if (!candidates.Any(candidate => candidate.Type == gem.Type && candidate.Discriminator == gem.Discriminator && candidate.DisplayName == gem.DisplayName)) {
                                candidates.Add(gem);
                            }
                            if (discriminator.Length != 0) {
                                names.GemVariantPairs.Add(rawType + "\0" + discriminator);
                            }
                        }
                    }
                }
            }
        }
        // A file whose entries all lack a type is rejected like a malformed one.
        if (names.Types.Count == 0) {
            throw new InvalidDataException("沒有可用的官方物品名稱。");
        }
        return names;
    }

    /// <summary>
    /// Keeps each distinct raw spelling once per normalized key, in first-seen order, for
    /// TryResolveIdentity's exact-match pass.
    /// </summary>
    private static void AddCanonical(Dictionary<string, List<string>> index, string key, string spelling) {
        List<string> spellings;
        if (!index.TryGetValue(key, out spellings)) {
            index[key] = spellings = new List<string>();
        }
        if (!spellings.Contains(spelling)) {
            spellings.Add(spelling);
        }
    }

    /// <summary>
    /// Every index ignores case except GemVariantPairs, which must match the raw option and
    /// discriminator exactly.
    /// </summary>
    private sealed class Names {
        internal readonly HashSet<string> Types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> UniqueNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Pairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> Terms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, List<string>> CanonicalTypes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, List<string>> CanonicalNames = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, List<TradeGemIdentity>> Gems = new Dictionary<string, List<TradeGemIdentity>>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> GemVariantPairs = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns "" for a missing key, a non-string value, more than 1024 characters or any control
    /// character, so callers treat all of these as absent.
    /// </summary>
    private static string RawIdentity(Dictionary<string, object> values, string key) {
        object raw;
        return values.TryGetValue(key, out raw) && raw is string text && text.Length <= 1024 && !text.Any(char.IsControl) ? text : "";
    }

    private static string Identity(Dictionary<string, object> values, string key) {
        return Normalize(RawIdentity(values, key));
    }

    private static string Normalize(string value) {
        // NFKC folds compatibility forms such as full-width letters before whitespace runs
        // collapse. For example "  Ａ   b " becomes "A b".
        return Spaces.Replace(value.Normalize(NormalizationForm.FormKC), " ").Trim();
    }

    private static string NormalizeGem(string value, string language) {
        var normalized = Normalize(value);
        // Dot-like separators are unified only for zh-TW. English names keep their punctuation as
        // written.
        return language == "zh-TW" ? GemSeparator.Replace(normalized, "·") : normalized;
    }

    // The trade category describes static item metadata only.  It cannot contain
    // a character, guild, host or scan result.
    internal static string CategoryFor(string itemClass) {
        // Null or an unlisted class gives "", and the lookup ignores case after normalization.
        if (itemClass == null) {
            return "";
        }
        string category;
        return Categories.TryGetValue(Normalize(itemClass), out category) ? category : "";
    }

    private static Dictionary<string, string> BuildCategories() {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Later calls overwrite an alias that was already added, so each alias maps to the last id
        // given for it.
        void Add(string id, string[] aliases) {
            foreach (var alias in aliases) {
                result[alias] = id;
            }
        }
        Add("viscera", new[] { "臟器", "Viscera" });
        Add("accessory.ring", new[] { "戒指", "Rings" });
        Add("accessory.amulet", new[] { "項鍊", "項鏈", "Amulets" });
        Add("accessory.belt", new[] { "腰帶", "Belts" });
        Add("accessory.trinket", new[] { "飾品", "Trinkets" });
        Add("armour.chest", new[] { "胸甲", "Body Armours", "Body Armors" });
        Add("armour.boots", new[] { "鞋子", "Boots" });
        Add("armour.gloves", new[] { "手套", "Gloves" });
        Add("armour.helmet", new[] { "頭盔", "Helmets" });
        Add("armour.shield", new[] { "盾", "Shields" });
        Add("armour.quiver", new[] { "箭袋", "Quivers" });
        Add("jewel", new[] { "珠寶", "Jewels" });
        Add("jewel.abyss", new[] { "深淵珠寶", "Abyss Jewels" });
        Add("jewel.cluster", new[] { "星團珠寶", "Cluster Jewels" });
        // Several flask class spellings, in both languages, all map to the one flask category.
        Add("flask", new[] { "藥劑", "Flasks", "生命藥劑", "魔力藥劑", "混合藥劑", "功能藥劑", "Life Flasks", "Mana Flasks", "Hybrid Flasks", "Utility Flasks", "Critical Utility Flasks" });
        Add("map", new[] { "地圖", "Maps" });
        Add("weapon.bow", new[] { "弓", "Bows" });
        Add("weapon.claw", new[] { "爪", "Claws" });
        Add("weapon.basedagger", new[] { "匕首", "Daggers" });
        Add("weapon.runedagger", new[] { "符文匕首", "Rune Daggers" });
        Add("weapon.oneaxe", new[] { "單手斧", "One Hand Axes" });
        Add("weapon.basesword", new[] { "單手劍", "One Hand Swords" });
        Add("weapon.rapier", new[] { "細劍", "Thrusting One Hand Swords" });
        Add("weapon.basemace", new[] { "單手錘", "單手鎚", "One Hand Maces" });
        Add("weapon.sceptre", new[] { "權杖", "Sceptres" });
        Add("weapon.basestaff", new[] { "長杖", "Staves" });
        Add("weapon.warstaff", new[] { "戰杖", "Warstaves" });
        Add("weapon.twoaxe", new[] { "雙手斧", "Two Hand Axes" });
        Add("weapon.twomace", new[] { "雙手錘", "雙手鎚", "Two Hand Maces" });
        Add("weapon.twosword", new[] { "雙手劍", "Two Hand Swords" });
        Add("weapon.wand", new[] { "法杖", "Wands" });
        Add("weapon.rod", new[] { "魚竿", "Fishing Rods" });
        return result;
    }
}
}
