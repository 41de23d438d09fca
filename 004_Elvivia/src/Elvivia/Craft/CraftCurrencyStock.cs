/*
 * Reads the crafting currency the tool can use from either the current stash page or the character
 * backpack. Read calls the supplied stash or backpack delegate and turns backpack items into
 * stacks. It then keeps only supported ids with quantities from 1 to 1,000,000 and positive screen
 * centres below 2^31. ParseSource, Value and Label map between the source enum, its stored string
 * and a display label. Totals sums the quantities for each id.
 */
namespace Elvivia.Craft;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
enum CurrencySource { Stash, Backpack }
static class CraftCurrencyStock
{
    private const string CurrencyPath = "Metadata/Items/Currency/";
    /// <summary>
    /// Any other string, including null, throws with a message asking the user to pick the source
    /// again.
    /// </summary>
    internal static CurrencySource ParseSource(string? value) => value switch
    {
        "stash" => CurrencySource.Stash,
        "backpack" => CurrencySource.Backpack,
        _ => throw new InvalidDataException("通貨來源無效，請重新選擇背包或倉庫頁。")
    };
    internal static string Label(CurrencySource source) => source switch
    {
        CurrencySource.Stash => "倉庫目前頁面",
        CurrencySource.Backpack => "角色背包",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };
    internal static string Value(CurrencySource source) => source switch
    {
        CurrencySource.Stash => "stash",
        CurrencySource.Backpack => "backpack",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };
    private static bool Supported(string id) => id is
            "CurrencyUpgradeToMagic" or "CurrencyRerollMagic" or
            "CurrencyAddModToMagic" or "CurrencyUpgradeToRare" or
            "CurrencyRerollRare" or "CurrencyUpgradeMagicToRare" or
            "CurrencyConvertToNormal" || IsEssence(id);
    /// <summary>
    /// An essence id needs text after the "CurrencyEssence" prefix and may hold only ASCII letters
    /// or digits, so "CurrencyEssence" alone is rejected.
    /// </summary>
    internal static bool IsEssence(string id) => id.Length > "CurrencyEssence".Length
        && id.StartsWith("CurrencyEssence", StringComparison.Ordinal)
        && id.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z');
    internal static List<CraftCurrency> Read(CurrencySource source,
        Func<List<CraftCurrency>> stash, Func<List<CraftItem>?> backpack) =>
            (source switch
            {
                CurrencySource.Stash => stash(),
                CurrencySource.Backpack => BackpackStacks(backpack()),
                _ => throw new ArgumentOutOfRangeException(nameof(source))
            })
            .Where(c => Supported(c.Metadata) && c.Quantity > 0
                && c.Quantity <= 1_000_000 && c.CenterX > 0 && c.CenterY > 0
                && c.CenterX < 2_147_483_648 && c.CenterY < 2_147_483_648).ToList();
    /// <summary>
    /// A null list yields nothing. Items are visited row by row and then by column. Only 1x1 items
    /// that carry a quantity, sit inside a 12x5 grid and have metadata under the currency path are
    /// kept.
    /// </summary>
    private static IEnumerable<CraftCurrency> BackpackStacks(List<CraftItem>? items)
    {
        if (items is null) yield break;
        foreach (var item in items.OrderBy(i => i.GridY).ThenBy(i => i.GridX))
        {
            if (item.GridX < 0 || item.GridX >= 12
                || item.GridY < 0 || item.GridY >= 5
                || item.Width != 1 || item.Height != 1 || item.Quantity is not { } quantity
                || !item.Metadata.StartsWith(CurrencyPath, StringComparison.Ordinal)) continue;
            // The id is the last path segment, so ".../Currency/CurrencyRerollRare" gives
            // "CurrencyRerollRare".
            var id = item.Metadata.Substring(item.Metadata.LastIndexOf('/') + 1);
            yield return new(id, quantity, item.CenterX, item.CenterY);
        }
    }
    /// <summary>
    /// Ids are grouped ordinally, so ids that differ only in case are counted separately.
    /// </summary>
    internal static Dictionary<string, int> Totals(IEnumerable<CraftCurrency> stacks) =>
        stacks.GroupBy(c => c.Metadata, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Quantity), StringComparer.Ordinal);
}
