/*
 * Decides which inscribed ultimatum items can be processed automatically, and which modifier to
 * pick from a set of offered choices. Item text comes either from a copy or from MemoryText, which
 * rebuilds it from fields read off the item. Classify then rejects protected keywords, malformed
 * headers, missing sacrifices and unclear monster-life lines, and returns a tier from Tiers. Plan
 * runs Classify over a whole list after rejecting duplicate ids or slots, and packs eligible items
 * of one tier into groups of five. Offered modifiers are resolved against the Modifiers table by
 * ResolveChoice and ranked by Choose, using an order that CompleteOrder fills out from
 * DefaultOrder and the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elvivia.Core
{
public static class Ultimatum
{
    /// <summary>
    /// A single '|'-separated string in the form Keywords parses; Keywords(null) and KeywordsText
    /// fall back to it, and any repeated entry is dropped there, ignoring case and keeping the
    /// first.
    /// </summary>
    public const string DefaultKeywords =
        "妄想|不變之|神聖|聖石|Divine|之美|相思|獵首|魔血|醫|明鏡|卡蘭|劑師|獻的|火的|惡魔|七年|弟之|後嗣|紅顏|之樹|冷愛|息內|魔鬼|了兄|罪救|鴻溝|煌寶|" +
        "瀆的|與權|龍之|絕命|欺師|年霉|恆不|扼殺|祖預|暴籠|神感|急躁|啟蒙|神感|尼米|地主|恨鍛|的映|神恩|膛斧|者之刃|刑刃|世主|核|祥之|立不|空虛|軍奮|" +
        "武士|犧牲|偉動|誼小|斯娃|之咒|世士|神判|護理|盡黯|複製|病患|破裂|破裂石";

    /// <summary>
    /// The only monster-life percentages accepted as tiers. Classify returns unknown_tier for any
    /// other value, Plan keeps one bucket per entry in this order, and ItemTier trusts a stored
    /// life value only if it is listed here. Every value in RewardMap is also one of these.
    /// </summary>
    public static readonly int[] Tiers = { 0, 30, 70, 120, 200 };

    /// <summary>
    /// Each tuple becomes one UltModifier, and Sprite is its 1-based position in the array, so
    /// inserting or reordering rows shifts the sprite of every later row. Tiers is display text,
    /// empty when the modifier has none. The two Hidden ids are never added to an order by
    /// AddOrder.
    /// </summary>
    private static List<UltModifier> BuildModifiers()
    {
        return new (string Id, string Name, string Tiers, string Desc)[]
        {
            ("CantLeaveArea", "受限競技場", "", "事件區域更小"),
            ("BuffsExpireFaster", "增益效果失效加速", "", "玩家身上的增益效果失效加快 5 倍"),
            ("UnluckyCrits", "不幸運暴擊", "", "你的暴擊率很不幸；怪物減少承受 50% 來自暴擊的額外傷害"),
            ("PlayerDebuffMinusMaxElementalResistancesModifier", "不潔血脈", "", "玩家 -9% 全元素抗性"),
            ("CannotBlockModifier", "破碎盾牌", "", "你無法格擋"),
            ("ShieldingMonsters", "巨盾怪物", "", "怪物有 50% 攻擊和法術傷害格擋率"),
            ("UnstoppableMonsters", "不可阻擋怪物", "", "怪物不能被緩速或暈眩"),
            ("ResistantMonstersModifier", "禦穿魔物", "", "怪物的元素抗性無法被穿透"),
            ("SiphonedCharges", "虹吸球", "", "每秒失去 1 顆暴擊、狂怒和耐力球；怪物擊中時獲得充能球"),
            ("LessCooldownRecovery", "降低冷卻時間恢復", "", "冷卻時間要 5 倍的時間恢復"),
            ("PreciseMonsters", "精準怪物", "", "怪物擊中不能被閃避"),
            ("ResistantMonsters", "抗性怪物", "", "怪物 +50% 全部抗性"),
            ("DexterousMonsters", "輕巧怪物", "", "怪物壓抑法術傷害和增加 500% 閃避值"),
            ("LessenedReach", "縮小範圍", "", "玩家有 60% 更少範圍效果和投射物速度"),
            ("SharedAuras", "奸詐光環", "", "你影響友方的光環同時影響敵人"),
            ("ScatteredProjectiles", "隨機投射物", "", "你的投射物以隨機方向發射；怪物發射額外投射物"),
            ("ReducedNonCurseAuraModifier", "靈魂衰弱", "", "玩家減少 50% 來自技能的非詛咒光環效果"),
            ("LethalRareMonsters", "致死稀有怪物", "", "稀有怪物有 2 個額外詞綴"),
            ("OverwhelmingMonsters", "鎮壓怪物", "", "怪物擊中鎮壓全部物理傷害減免"),
            ("MonstersAlwayBleedPoisonModifier", "腐爛魔物", "", "怪物擊中時施加中毒和流血"),
            ("SiphoningMonsters", "虹吸怪物", "", "怪物擊中移除 10% 目前能量護盾和魔力"),
            ("OccasionalImpotence", "暫時失效", "", "每 8 秒你和你的召喚物有 2 秒不會造成傷害"),
            ("PrismaticMonsters", "三相怪物", "", "怪物獲得 50% 物理傷害的每種額外元素傷害"),
            ("ChaoticTouch", "褻瀆怪物", "", "怪物造成 80% 物理傷害的附加混沌傷害"),
            ("EscalatingMonsterSpeed", "增加怪物速度", "", "全部怪物每活 1 秒增加 5% 攻擊、施放和移動速度，最多 50%"),
            ("EscalatingDamageTaken", "增加承受傷害", "", "剩下的事件中每秒增加 2% 承受的傷害，最多 50%"),
            ("QuicksandDemonModifier", "迅捷飛沙", "I–IV", "週期性出現緩速飛沙沙坑；高階更大更多，IV 降低 50% 生命回復率"),
            ("FrostInfection", "極凍", "I–IV", "冰凍膿瘡持續出現，靠近時爆炸；高階更多更快並冰緩你"),
            ("ChokingMiasma", "窒息迷霧", "I–IV", "一團雲跟隨你，造成混沌持續傷害；高階更大更快，IV 會緩速"),
            ("Sawblade", "飛刃舞步", "I–IV", "刀刃持續出現並向你發射，擊中造成腐化之血；IV 留下鮮血地面"),
            ("Flamethrower", "憤怒亡者", "I–IV", "持續待在附近會出現噴火骷髏；高階會追著你並快速噴大火"),
            ("PhysicalTotem", "耗力圖騰", "", "無敵圖騰強化敵我物理傷害加成，敵人每秒承受 10% 最大生命和能量護盾的物理傷害"),
            ("ElementalTotem", "耗能圖騰", "", "無敵圖騰強化敵我元素傷害加成，敵人每秒承受 15% 最大生命和能量護盾的物理傷害"),
            ("BloodAltar", "血腥神壇", "I–II", "神壇被一圈鮮血圍繞，造成大量物理持續傷害"),
            ("StormcallerRunes", "風暴喚者符文", "I–IV", "持續待在符文中會召喚致命的雷霆風暴；高階符文更大"),
            ("HinderingFlasks", "阻礙藥劑", "", "使用藥劑使你被阻礙 50%，持續 4 秒"),
            ("CurseAilmentReflection", "異常狀態和詛咒反射", "", "你造成的詛咒和非傷害型異常狀態被反射；怪物不被詛咒影響"),
            ("DeadlyMonsters", "致命怪物", "", "怪物擊中必定暴擊"),
            ("GraveyardDemonModifier", "躁動地面（殭屍）", "I–II", "邪惡之地阻礙玩家，被擊殺的怪物以殭屍復活"),
            ("RestlessDead", "躁動地面（幻影）", "I–II", "邪惡之地阻礙玩家，被擊殺的怪物以幻影復活"),
            ("ReducedRecovery", "減少回復", "I–II", "減少 60%（II：90%）生命、魔力和能量護盾回復率"),
            ("LimitedFlasks", "乾旱", "", "不能獲得藥劑充能"),
            ("LightningDamageFromMana", "魔力消耗的閃電傷害", "", "承受 1000% 魔力消耗的閃電傷害"),
            ("MonsterAppliesRuin", "毀滅", "I–IV", "怪物用特殊能力造成毀滅（高階雙倍、四倍）；到達 7 毀滅時失效"),
            ("RuinGraveyardDemonModifier", "躁動地面（殭屍・毀滅）", "III–IV", "復活的殭屍造成毀滅；IV 另防止恢復生命和能量護盾；到達 7 毀滅時失效"),
            ("RestlessDeadRuin", "躁動地面（幻影・毀滅）", "III–IV", "復活的幻影造成毀滅；到達 7 毀滅時失效"),
            ("Revenant", "毀滅迷蹤", "I–IV", "無敵的陰影跟隨你並造成毀滅；到達 7（III–IV：10）毀滅時失效"),
            ("Upside", "增益詞綴", "", "經驗、稀有度、數量等增益；不列入排序，出現時自動優先"),
            ("EncounterDaemonEffect", "試煉大師", "", "頭目事件；不列入排序，出現時暫停"),
        }.Select((r, i) => new UltModifier
        {
            Id = r.Id,
            Name = r.Name,
            Tiers = r.Tiers,
            Desc = r.Desc,
            Sprite = i + 1,
            Hidden = r.Id == "Upside" || r.Id == "EncounterDaemonEffect"
        }).ToList();
    }

    /// <summary>
    /// Built once when the class is first used; ModifierById, ResolveChoice and CompleteOrder
    /// search it in table order, so the first matching row wins.
    /// </summary>
    public static readonly List<UltModifier> Modifiers = BuildModifiers();

    /// <summary>
    /// Fallback ranking appended by CompleteOrder after the caller's order. Its ids pass through
    /// AddOrder like any other, and visible modifiers not listed here are appended afterwards in
    /// table order.
    /// </summary>
    public static readonly string[] DefaultOrder =
    {
        "CantLeaveArea", "HinderingFlasks", "UnluckyCrits", "DexterousMonsters", "ResistantMonsters",
        "FrostInfection", "UnstoppableMonsters", "ShieldingMonsters", "PreciseMonsters", "OccasionalImpotence",
        "ElementalTotem", "SharedAuras", "BuffsExpireFaster", "PhysicalTotem", "EscalatingMonsterSpeed",
        "LightningDamageFromMana", "SiphoningMonsters", "LessCooldownRecovery", "OverwhelmingMonsters",
        "PrismaticMonsters", "LessenedReach", "DeadlyMonsters", "SiphonedCharges", "Sawblade",
        "StormcallerRunes", "LethalRareMonsters", "MonstersAlwayBleedPoisonModifier", "ScatteredProjectiles",
        "ResistantMonstersModifier", "ReducedNonCurseAuraModifier", "CurseAilmentReflection",
        "QuicksandDemonModifier", "Flamethrower", "ChokingMiasma", "ChaoticTouch",
        "PlayerDebuffMinusMaxElementalResistancesModifier", "EscalatingDamageTaken", "GraveyardDemonModifier",
        "RestlessDead", "ReducedRecovery", "RuinGraveyardDemonModifier", "RestlessDeadRuin", "BloodAltar",
        "Revenant", "MonsterAppliesRuin", "LimitedFlasks", "CannotBlockModifier",
    };

    /// <summary>
    /// Used by Keywords to reject any entry holding an ASCII control character, tab included.
    /// </summary>
    private static readonly Regex ControlChars = new Regex("[\\x00-\\x1F\\x7F]");
    /// <summary>
    /// Covers C0 controls (tab included, but not line feed or carriage return), DEL, C1 controls,
    /// zero-width and direction-formatting characters, and the BOM. Classify applies it only after
    /// stripping one leading BOM, so a BOM anywhere else makes the text invalid.
    /// </summary>
    private static readonly Regex Invisible = new Regex("[\\x00-\\x09\\x0B\\x0C\\x0E-\\x1F\\x7F-\\x9F\u200B-\u200F\u202A-\u202E\u2060-\u206F\uFEFF]");
    /// <summary>
    /// Accepts either an ASCII or a full-width colon; Classify only tests for a match.
    /// </summary>
    private static readonly Regex ItemClassHeader = new Regex("^(Item Class|物品種類)[:：] ?(.+)$");
    private static readonly Regex RarityHeader = new Regex("^(Rarity|稀有度)[:：] ?(.+)$");
    /// <summary>
    /// Classify refuses text where such a header appears after the first separator, so text holding
    /// a second item's headers is not accepted.
    /// </summary>
    private static readonly Regex AnyHeader = new Regex("^(Item Class|物品種類|Rarity|稀有度)[:：]");
    /// <summary>
    /// With Multiline set, this flags a sacrifice line that has no item name: either nothing after
    /// the colon, or only a count such as 'x3'.
    /// </summary>
    private static readonly Regex Sacrifice = new Regex("^需求獻祭[:：]\\s*(?:x\\d+|\\s*)$",
        RegexOptions.Multiline);
    /// <summary>
    /// The whole trimmed line must be a number, a percent sign and the life phrase in Chinese or
    /// English; e.g. '70% more Monster Life' captures '70'.
    /// </summary>
    private static readonly Regex Life = new Regex(@"^([0-9]+)%\s*(?:更多怪物生命|more\s+Monster\s+Life)$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Finds the English phrase anywhere in a line, so a life line that Life rejects still marks
    /// the tier as uncertain.
    /// </summary>
    private static readonly Regex LifeLoose = new Regex("more\\s+monster\\s+life", RegexOptions.IgnoreCase);

    /// 獎勵識別 -> 怪物生命倍率；不在此表的一律視為未知、絕不猜測。
    private static readonly Dictionary<string, int> RewardMap = new Dictionary<string, int>
    {
        { "DoubleDivinationCards1", 0 }, { "DoubleDivinationCards2", 30 },
        { "DoubleDivinationCards3", 70 }, { "DoubleDivinationCards4", 120 },
        { "DoubleDivinationCards5", 200 },
        { "MirrorRare1", 200 },
        { "Unique1", 30 }, { "Unique1_2", 70 },
        { "Unique2", 70 }, { "Unique2_2", 70 }, { "Unique2_3", 120 },
        { "Unique3", 120 }, { "Unique3_2", 70 }, { "Unique3_3", 200 },
        { "Unique4", 30 },
        { "Unique5", 70 },
        { "Unique6", 120 },
        { "Unique7", 200 },
        { "Unique8", 200 },
        { "Unique9", 70 }, { "Unique10", 120 }, { "Unique11", 120 }, { "Unique12", 200 },
        { "CurrencyChaos5", 0 }, { "CurrencyChaos10", 0 }, { "CurrencyChaos20", 30 },
        { "CurrencyBlessed10", 0 }, { "CurrencyBlessed20", 30 },
        { "CurrencyScouring15", 0 }, { "CurrencyScouring30", 30 },
        { "CurrencyFusing10", 0 }, { "CurrencyFusing20", 0 },
        { "CurrencyRegret20", 0 }, { "CurrencyRegret40", 30 },
        { "CurrencyGemcutters5", 0 }, { "CurrencyGemcutters10", 0 }, { "CurrencyGemcutters20", 30 },
        { "CurrencyVaal5", 0 }, { "CurrencyVaal10", 0 }, { "CurrencyVaal20", 30 },
        { "CurrencyRegal5", 0 }, { "CurrencyRegal10", 0 },
        { "CurrencyAwakenedSextant5", 0 }, { "CurrencyAwakenedSextant10", 0 },
        { "CurrencyStackedDeck5", 0 }, { "CurrencyStackedDeck10", 0 },
        { "CurrencyDivine1", 30 }, { "CurrencyDivine4", 70 }, { "CurrencyDivine8", 120 },
        { "CurrencyAncient1", 30 }, { "CurrencyAncient2", 70 }, { "CurrencyAncient4", 70 },
        { "CurrencyAnnulment1", 30 }, { "CurrencyAnnulment4", 70 }, { "CurrencyAnnulment8", 120 },
        { "CurrencyExalted1", 30 }, { "CurrencyExalted4", 0 }, { "CurrencyExalted8", 30 },
        { "CurrencyUnmaking3", 30 }, { "CurrencyUnmaking10", 0 }, { "CurrencyUnmaking20", 30 },
        { "CurrencyHarbinger3", 30 },
        { "CurrencyHorizon10", 0 },
        { "CurrencyVeiledChaos3", 70 },
        { "CurrencyChisel10", 0 }, { "CurrencyChisel20", 0 },
        { "CurrencySacredOrb1", 120 },
        { "CurrencyFracturingOrb1", 120 },
        { "HardModeMirrorRare", 200 },
        { "HardModeCommonUncommon", 30 }, { "HardModeUncommonRare", 70 },
        { "HardModeRareMythic", 120 },
        { "HardModeChanceOrb1", 70 }, { "HardModeChanceOrb2", 120 }, { "HardModeChanceOrb3", 120 },
        { "HardModeAlterationOrb1", 0 }, { "HardModeAlterationOrb2", 30 }, { "HardModeAlterationOrb3", 70 },
        { "HardModeFusingOrb1", 0 }, { "HardModeFusingOrb2", 30 }, { "HardModeFusingOrb3", 70 },
        { "HardModeAlchemyOrb1", 30 }, { "HardModeAlchemyOrb2", 70 }, { "HardModeAlchemyOrb3", 120 },
        { "HardModeChaosOrb1", 70 }, { "HardModeChaosOrb2", 120 },
        { "HardModeVaalOrb1", 70 }, { "HardModeVaalOrb2", 120 },
    };

    // ===== 保留詞 =====

    /// 缺值才用預設；空字串就真的是「沒有保留詞」。
    public static List<string> Keywords(string value = null)
    {
        if (value == null) value = DefaultKeywords;
        var list = new List<string>();
        var seen = new HashSet<string>();
        // Carriage returns are removed before line feeds become separators, so CRLF gives one
        // separator. Example: 'A|a\n B ' gives ['A', 'B'], because 'a' repeats 'A' when case is
        // ignored and the first spelling is kept.
        foreach (string raw in value.Replace("\r", "").Replace("\n", "|").Split('|'))
        {
            string w = raw.Trim(' ', '\t', '\r', '\n', '　');
            if (w == "") continue;
            // A too-long or control-character entry invalidates the whole list instead of being
            // skipped; Classify turns this exception into invalid_keywords.
            if (w.Length > 256 || ControlChars.IsMatch(w)) throw new ArgumentException("保留詞格式無效。");
            if (seen.Add(w.ToLowerInvariant())) list.Add(w);
        }
        return list;
    }

    // ===== 判斷 =====

    private static UltResult Result(string text, string reason, int tier = 0, string matched = "")
    {
        // Tier defaults to 0 and Matched to empty, so every rejection also carries tier 0.
        return new UltResult { Text = text, Reason = reason, Tier = tier, Matched = matched };
    }

    /// 判斷一件物品是否可自動雕刻。
    /// <paramref name="words"/> 必須已由 <see cref="Keywords(string)"/> 整理過。
    public static UltResult Classify(string text, IList<string> words = null)
    {
        // Only spaces and tabs count as blank here, so text made only of line breaks passes this
        // check and later fails as invalid_header.
        if (text == null || text.Trim(' ', '\t') == "") return Result("", "empty");
        if (text.Length > 32768) return Result("", "invalid_text");

        // 只剝開頭一個 BOM
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        // All line endings become '\n' and surrounding spaces and blank lines are cut, so the
        // first line is the first header.
        text = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim(' ', '\n');

        if (words == null)
        {
            // Any exception while building the default list becomes invalid_keywords.
            try { words = Keywords(null); }
            catch { return Result(text, "invalid_keywords"); }
        }
        // The keyword check runs before every format check, so a protected item is reported as
        // protected even if its text would otherwise be rejected. Matching ignores case and has
        // none of KeywordHit's special handling of 啟蒙.
        foreach (string w in words)
        {
            if (text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0)
                return Result(text, "protected", 0, w);
        }

        if (Invisible.IsMatch(text)) return Result(text, "invalid_text");

        string[] lines = text.Split('\n');
        int i = 0;
        // Fewer than four lines cannot hold the rarity header, the base type and the separator.
        if (lines.Length < 4) return Result(text, "invalid_header");
        // The item-class header is optional; the rarity header is required on whichever line comes
        // next.
        if (ItemClassHeader.IsMatch(lines[i].Trim())) i++;
        if (!RarityHeader.IsMatch(lines[i].Trim())) return Result(text, "invalid_header");
        i++;

        string baseType = lines[i].Trim();
        // The Chinese base type must match exactly, while the English one ignores case.
        if (baseType != "最後通牒雕刻" && baseType.ToLowerInvariant() != "inscribed ultimatum")
            return Result(text, "not_ultimatum");
        i++;
        if (lines.Length <= i || lines[i].Trim() != "--------")
            return Result(text, "invalid_header");

        // 沒有獻祭內容的雕刻不送出
        if (Sacrifice.IsMatch(text) || text.Contains("需求獻祭:  x"))
            return Result(text, "missing_sacrifice");

        // Every line after the first separator is scanned. tierMatches collects exact life lines,
        // and looseLife records lines that mention the phrase without matching Life.
        var tierMatches = new List<int>();
        bool looseLife = false;
        for (int idx = i + 1; idx < lines.Length; idx++)
        {
            // No-break and ideographic spaces become plain spaces, and the full-width percent sign
            // becomes '%', so those variants still match Life.
            string l = lines[idx].Replace('\u00A0', ' ').Replace('\u3000', ' ')
                .Trim().Replace("％", "%");
            if (AnyHeader.IsMatch(l)) return Result(text, "invalid_header");
            Match m = Life.Match(l);
            if (m.Success)
            {
                string num = m.Groups[1].Value;
                // More than three digits, or a leading zero, is refused instead of parsed; e.g.
                // '070%' or '1200%' stop here, which also keeps int.Parse within range.
                if (num.Length > 3 || (num.Length > 1 && num[0] == '0'))
                    return Result(text, "unknown_tier");
                tierMatches.Add(int.Parse(num, CultureInfo.InvariantCulture));
            }
            else if (l.Contains("更多怪物生命") || LifeLoose.IsMatch(l)) looseLife = true;
        }
        // Two exact life lines, or one exact line plus a loose mention, cannot be told apart, so
        // the item is refused.
        if (tierMatches.Count > 1 || (tierMatches.Count > 0 && looseLife))
            return Result(text, "ambiguous_tier");
        // No life line at all means eligible at tier 0, but a loose mention alone means the value
        // could not be read.
        if (tierMatches.Count == 0)
            return Result(text, looseLife ? "unknown_tier" : "eligible");
        int tier = tierMatches[0];
        // e.g. '50% more Monster Life' parses, but 50 is not in Tiers, so the result is
        // unknown_tier; '120% 更多怪物生命' returns eligible at tier 120.
        if (!Tiers.Contains(tier)) return Result(text, "unknown_tier");

        return Result(text, "eligible", tier);
    }

    // ===== 物品識別與計畫 =====

    public static string ItemKey(UltItem item)
    {
        // Ids are trimmed. A null, blank or over-256-character id yields empty, which Plan reports
        // as invalid_item.
        string id = (item.Id ?? "").Trim();
        return id != "" && id.Length <= 256 ? id : "";
    }

    public static string SlotKey(UltItem item)
    {
        // Empty means the item has no position, so it takes no part in slot duplicate checks.
        if (!item.HasPosition) return "";
        // NaN, infinity, or a coordinate beyond ±100000 gives the '!invalid' marker, which Plan
        // reports as invalid_position.
        if (double.IsNaN(item.X) || double.IsNaN(item.Y) ||
            Math.Abs(item.X) > 100000 || Math.Abs(item.Y) > 100000) return "!invalid";
        // Round-trip formatting in the invariant culture gives equal coordinates equal keys; e.g.
        // X=3, Y=7 gives '3,7'.
        return item.X.ToString("R", CultureInfo.InvariantCulture) + "," +
               item.Y.ToString("R", CultureInfo.InvariantCulture);
    }

    /// 把一組物品分成「可同送」「保留」「略過」三類。物品識別或背包位置重複者一律略過。
    public static UltPlan Plan(IList<UltItem> items, IList<string> words = null)
    {
        // More than 10000 items throws instead of returning a plan.
        if (items.Count > 10000) throw new ArgumentException("物品清單格式無效。");
        if (words == null) words = Keywords(null);

        var itemCounts = new Dictionary<string, int>();
        var slotCounts = new Dictionary<string, int>();
        // The first pass counts every valid id and slot key, so the second pass can tell whether
        // an item shares either one with another item.
        for (int i = 0; i < items.Count; i++)
        {
            string k = ItemKey(items[i]);
            if (k != "") itemCounts[k] = itemCounts.TryGetValue(k, out int n) ? n + 1 : 1;
            string sk = SlotKey(items[i]);
            if (sk != "" && sk != "!invalid")
                slotCounts[sk] = slotCounts.TryGetValue(sk, out int m) ? m + 1 : 1;
        }

        var byTier = Tiers.ToDictionary(t => t, _ => new List<UltItem>());
        var p = new UltPlan { Total = items.Count };
        for (int j = 0; j < items.Count; j++)
        {
            UltItem item = items[j];
            string k = ItemKey(item);
            string sk = SlotKey(item);
            UltResult r;
            // Checks run in this order: missing id or text, stale data, shared id or slot, invalid
            // position, then Classify. Only the first failure is reported, with empty text, and
            // every copy of a duplicated id or slot is skipped, not just the later ones.
            if (k == "" || item.Text == null) r = Result("", "invalid_item");
            else if (item.Stale) r = Result("", "stale");
            else if (itemCounts[k] > 1 ||
                     (sk != "" && sk != "!invalid" && slotCounts[sk] > 1)) r = Result("", "duplicate");
            else if (sk == "!invalid") r = Result("", "invalid_position");
            else r = Classify(item.Text, words);

            // Eligible items are bucketed by tier; only protected results go to Kept, and every
            // other reason goes to Skipped.
            if (r.Eligible)
            {
                byTier[r.Tier].Add(item);
                p.Eligible++;
            }
            else if (r.Reason == "protected")
            {
                p.Kept.Add((item, r));
                p.Protected++;
            }
            else
            {
                p.Skipped.Add((item, r));
                p.SkippedCount++;
            }
        }

        // Tiers are processed in Tiers order, items in input order, and each tier is cut into full
        // groups of five. e.g. 12 eligible items at tier 70 give two groups, Grouped grows by 10,
        // and two items stay in Remainders[70]. Every tier gets a Remainders entry, empty when
        // nothing is left.
        foreach (int t in Tiers)
        {
            List<UltItem> g = byTier[t];
            int n = g.Count;
            int i = 0;
            while (i + 5 <= n)
            {
                p.Groups.Add((t, g.GetRange(i, 5)));
                p.Grouped += 5;
                i += 5;
            }
            p.Remainders[t] = g.Skip(i).ToList();
            p.Remaining += n - i;
        }
        return p;
    }

    // ===== 顯示 =====

    public static string ReasonText(string reason)
    {
        // Any code not listed here, including null, gets the generic message.
        switch (reason)
        {
            case "empty": return "未取得物品文字";
            case "not_ultimatum": return "不是最後通牒雕刻";
            case "invalid_header": return "物品文字格式未確認";
            case "missing_tier": return "未讀到怪物生命倍率";
            case "unknown_tier": return "不支援的怪物生命倍率";
            case "ambiguous_tier": return "怪物生命倍率不明確";
            case "stale": return "物品資料已過期";
            case "duplicate": return "物品或位置重複";
            case "duplicate_id": return "物品識別重複";
            case "duplicate_slot": return "背包位置重複";
            case "invalid_text": return "物品文字未通過核對";
            case "invalid_keywords": return "保留詞格式無效";
            case "invalid_item": return "物品資料不完整";
            case "memory_unknown": return "記憶體未讀到雕刻內容";
            case "invalid_id": return "物品識別未確認";
            case "invalid_position": return "物品位置未確認";
            case "missing_sacrifice": return "未讀到獻祭品內容";
            default: return "物品資料未通過核對";
        }
    }

    public static string TierName(int tier)
    {
        // e.g. 0 gives '基礎(0%)' and 70 gives '70%'.
        return tier == 0 ? "基礎(0%)" : tier + "%";
    }

    // ===== 記憶體來源 =====

    public static int RewardTier(string rewardId)
    {
        int t;
        // Returns -1 for any id missing from RewardMap, otherwise a value from Tiers.
        return RewardMap.TryGetValue(rewardId, out t) ? t : -1;
    }

    public static int ItemTier(UltItem item)
    {
        // A stored life value is used first, but only when it is all digits and listed in Tiers.
        // e.g. '70' returns 70, while '45' or an empty value falls through to the reward lookup.
        if (Regex.IsMatch(item.TrialLifeTier, @"^\d+$") &&
            int.TryParse(item.TrialLifeTier, out int life) && Tiers.Contains(life)) return life;
        // An empty reward id skips the lookup.
        if (item.TrialRewardId != "")
        {
            int t = RewardTier(item.TrialRewardId);
            if (t >= 0) return t;
        }
        // When neither source gives a tier, the tier is unknown (-1), never guessed as 0.
        return -1;
    }

    /// 把記憶體讀到的結構組回物品文字；讀不到雕刻內容就回空字串。
    public static string MemoryText(UltItem item)
    {
        // 破裂石獎勵缺少的欄位補上預設內容
        if (item.TrialRewardId == "CurrencyFracturingOrb1")
        {
            // These defaults are written onto the passed item itself, so the caller's item keeps
            // them, and TrialKnown stays true after this call.
            if (item.TrialSacrifice == "") item.TrialSacrifice = "破裂石";
            if (item.TrialSacrificeCount == "" || item.TrialSacrificeCount == "0")
                item.TrialSacrificeCount = "1";
            if (item.TrialReward == "") item.TrialReward = "翻倍獻祭的通貨";
            item.TrialKnown = true;
        }

        // No text is built without the known flag, a sacrifice name and a reward.
        if (!item.TrialKnown || item.TrialSacrifice == "" || item.TrialReward == "") return "";
        // The headers, base type and separator match what Classify requires, so rebuilt text goes
        // through the same checks as copied text.
        var sb = new StringBuilder("物品種類: 其它\n稀有度: 通貨\n最後通牒雕刻\n--------\n");
        sb.Append("挑戰: ").Append(item.TrialEncounter).Append("\n")
          .Append("區域等級: ").Append(item.TrialArea).Append('\n')
          .Append("需求獻祭: ").Append(item.TrialSacrifice)
          .Append(" x").Append(item.TrialSacrificeCount).Append('\n')
          .Append("獎勵: ").Append(item.TrialReward).Append('\n').Append("--------");
        // Modifiers are stored comma-separated, and empty pieces, such as those from an empty
        // string, add no line.
        foreach (string mod in item.TrialMods.Split(','))
            if (mod != "") sb.Append('\n').Append(mod);
        int t = ItemTier(item);
        // An unknown tier gives no text, so the item is refused rather than read as tier 0.
        if (t < 0) return "";
        // Tier 0 adds no life line, which Classify reads as tier 0. Any other tier becomes a line
        // that Life matches, e.g. '120% 更多怪物生命'.
        if (t > 0) sb.Append('\n').Append(t).Append("% 更多怪物生命");
        return sb.ToString();
    }

    public static bool IsCandidate(UltItem item)
    {
        // A null item is not a candidate, and the metadata path is compared ignoring case.
        return item != null &&
            item.Metadata.ToLowerInvariant() == "metadata/items/ultimatum/itemisedtrial";
    }

    // ===== 決策 =====

    private static void AddOrder(string id, ref (HashSet<string> seen, List<string> order) a)
    {
        id = id.Trim();
        UltModifier e = ModifierById(id);
        // Blank, unknown and hidden ids are dropped, and seen keeps each id at its first position;
        // the same pair accumulates across every call CompleteOrder makes.
        if (id != "" && e != null && !e.Hidden && a.seen.Add(id)) a.order.Add(id);
    }

    public static UltModifier ModifierById(string id)
    {
        // Exact, case-sensitive id match, returning null when no row has the id.
        return Modifiers.FirstOrDefault(m => m.Id == id);
    }

    /// 依收到的順序，其後補完預設順序與詞綴表。
    public static List<string> CompleteOrder(IEnumerable<string> ids)
    {
        // Example: ['Sawblade', 'Upside', 'x', 'Sawblade'] starts with 'Sawblade', because
        // 'Upside' is hidden, 'x' is unknown and the repeat is ignored. DefaultOrder follows
        // without 'Sawblade', then any visible modifier still missing.
        var a = (seen: new HashSet<string>(), order: new List<string>());
        foreach (string id in ids) AddOrder(id, ref a);
        foreach (string id in DefaultOrder) AddOrder(id, ref a);
        foreach (UltModifier m in Modifiers) AddOrder(m.Id, ref a);
        return a.order;
    }

    public static List<string> SavedOrder(Ini settings)
    {
        // The stored order is used only when the version key reads '3'. Any other version gives an
        // empty string, whose single empty piece AddOrder drops, so the result is the default
        // order.
        string raw = settings.Read("自動通牒", "詞綴順序版本", "1") == "3"
            ? settings.Read("自動通牒", "詞綴順序", "")
            : "";
        return CompleteOrder(raw.Split(','));
    }

    public static List<string> RewardKeywords(string text)
    {
        var list = new List<string>();
        var seen = new HashSet<string>();
        // Line breaks and '|' both separate entries. Unlike Keywords, repeats are removed
        // case-sensitively, and there is no length or control-character check.
        foreach (string raw in Regex.Replace(text, "[\\r\\n]+", "|").Split('|'))
        {
            string w = raw.Trim(' ', '\t', '　');
            if (w != "" && seen.Add(w)) list.Add(w);
        }
        return list;
    }

    public static string KeywordsText(Ini settings)
    {
        string saved = settings.Read("自動通牒", "獎勵關鍵字", "");
        // A blank or whitespace-only setting falls back to DefaultKeywords; otherwise the saved
        // text is returned as stored.
        return saved.Trim() == "" ? DefaultKeywords : saved;
    }

    /// 命中的保留詞；沒命中就回空字串。
    ///
    /// 「啟蒙」只在含「啟蒙輔助」「四級啟蒙」，或不含「啟蒙的」「啟蒙之」時才算命中。
    public static string KeywordHit(string text, IEnumerable<string> keywords)
    {
        // Keywords are tried in the given order, and the first hit is returned.
        if (text == "") return "";
        foreach (string keyword in keywords)
        {
            if (keyword == "") continue;

            if (keyword == "啟蒙")
            {
                // This special case uses case-sensitive Contains, and it either returns or moves
                // to the next keyword without reaching the general match.
                if (!text.Contains("啟蒙輔助") && !text.Contains("四級啟蒙") &&
                    !(text.Contains("啟蒙") && !text.Contains("啟蒙的") && !text.Contains("啟蒙之"))) continue;
                return keyword;
            }

            // Every other keyword matches anywhere in the text, ignoring case.
            if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return keyword;
        }
        return "";
    }

    /// 解析一個抽選槽：先以 id 對照，其次看 rowId，最後才以名稱比對。
    public static Choice ResolveChoice(int index, string id, string rowId, string name,
        string desc, bool gray)
    {
        UltModifier entry = id != "" ? ModifierById(id) : null;
        // A row id containing 'BossTrialMaster' maps to the hidden boss entry when the id did not
        // resolve.
        if (entry == null && rowId != "" && rowId.Contains("BossTrialMaster"))
            entry = ModifierById("EncounterDaemonEffect");
        // A name matches when it equals a table name or begins with one (ignoring case), and the
        // first such row in Modifiers wins.
        if (entry == null && name != "")
            entry = Modifiers.FirstOrDefault(m =>
                name == m.Name || name.StartsWith(m.Name, StringComparison.OrdinalIgnoreCase));

        bool known = true;
        // An unresolved slot with a name or id gets a new entry built from what was read, so it
        // stays Known and can still be chosen, though it has no priority rank; only a slot with
        // neither is marked unknown.
        if (entry == null)
        {
            if (name != "" || id != "")
                entry = new UltModifier
                {
                    Id = id != "" ? id : rowId,
                    Name = name != "" ? name : id,
                    Desc = desc,
                };
            else
                known = false;
        }

        // The name that was read is preferred over the entry's label for display.
        string label = name != "" ? name : (entry != null ? entry.Label : "未知詞綴");
        return new Choice
        {
            Index = index,
            Known = known,
            Entry = entry,
            Id = entry != null ? entry.Id : id,
            RowId = rowId,
            Label = label,
            Gray = gray,
        };
    }

    /// <see cref="Choose"/> 的回傳值。
    public sealed class Choice
    {
        public int Index;
        public bool Known;
        public bool Gray;
        public UltModifier Entry;
        public string Id = "";
        public string RowId = "";
        public string Label = "";
    }

    /// 非灰色、符合設定順位中最高者；「Upside」（增益詞綴）固定第一名。
    public static Choice Choose(IList<Choice> shot, IList<string> priority)
    {
        var prank = new Dictionary<string, int>();
        // Ranks are 1-based positions in priority; a repeated id keeps its last position.
        for (int i = 0; i < priority.Count; i++) prank[priority[i]] = i + 1;

        Choice best = null;
        int bestRank = int.MaxValue;
        foreach (Choice r in shot)
        {
            // Gray, unknown and entry-less slots are never ranked.
            if (r.Gray || !r.Known || r.Entry == null) continue;
            // Upside ranks 0 and beats everything, and a known entry missing from priority ranks
            // 1000000, below every listed one. Ties keep the earlier slot, because only a strictly
            // lower rank replaces best.
            int rank = r.Entry.Id == "Upside" ? 0
                : prank.TryGetValue(r.Entry.Id, out int n) ? n : 1000000;
            if (rank < bestRank)
            {
                best = r;
                bestRank = rank;
            }
        }
        // e.g. priority ['A', 'B'] with A gray and B not gives B at rank 2. When nothing could be
        // ranked, the first non-gray slot is returned even if unknown, or null when every slot is
        // gray or shot is empty.
        return best ?? shot.FirstOrDefault(r => !r.Gray);
    }
}
}
